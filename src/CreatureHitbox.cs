using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Links a hitbox collider's object to the damageable target it belongs to.
    /// </summary>
    public class CreatureHitbox : MonoBehaviour
    {

        public IXenoDamageable target;
        /// <summary>
        /// Null when the target is not a CreatureHealth. Setting it replaces the target.
        /// </summary>
        public CreatureHealth health { get { return target as CreatureHealth; } set { target = value; } }
    }
}
