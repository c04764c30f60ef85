// Stand-in (UnityEngine): skeleton types of this area.
namespace UnityEngine
{
    public struct RaycastHit { }
    public class Collider : Component { }
    public class SphereCollider : Collider { }
    public class BoxCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class MeshCollider : Collider { }
    public class Rigidbody : Component { }
    public class Collision { }
}
