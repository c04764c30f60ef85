// Stand-in (UnityEngine): skeleton types of this area.
namespace UnityEngine
{
    public class Material : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class Mesh : Object { }
    public class ParticleSystem : Component { }
    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshFilter : Component { }
    public class Camera : Behaviour { }
    public class Shader : Object { }
    public class Light : Behaviour { }
    public class Animation : Behaviour { }
    public class AudioSource : Behaviour { }
    public class AudioClip : Object { }
    public class Font : Object { }
}
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { }
}
