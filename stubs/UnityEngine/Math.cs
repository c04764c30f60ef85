// Stand-in (UnityEngine): skeleton types of this area.
namespace UnityEngine
{
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Vector4 { }
    public struct Quaternion { }
    public struct Color { }
    public struct Color32 { }
    public struct Rect { }
    public struct Matrix4x4 { }
    public struct GradientColorKey { }
    public struct GradientAlphaKey { }
    public class Gradient { }
    public static class Mathf { }
}
