// Stand-in (UnityEngine): skeleton types of this area.
namespace UnityEngine
{
    public class GUIStyle { }
}
