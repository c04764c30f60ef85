using UnityEngine;

namespace Daltarex
{
    public class HiveSite : MonoBehaviour
    {
        public string id;
        public HiveDef def;
    }
}
