// Stand-in (UnityEngine): skeleton types of this area.
namespace UnityEngine
{
    public class Object { }
    public class GameObject : Object { }
    public class Component : Object { }
    public class Transform : Component { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public enum PrimitiveType { }
    public enum KeyCode { }
    public static class Debug { }
}
