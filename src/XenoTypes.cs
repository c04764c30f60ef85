/*
 * Shared definitions with no behaviour of their own: enums for creature kinds, states, habitats,
 * temperaments, emission triggers, props, fossils, features, reveal stages and achievements; two
 * plain data structs; and two interfaces. One interface is for animating a rig each step, and one
 * is for taking damage.
 */
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Any is value 0, so a default ActivityTime is Any.
    /// </summary>
    public enum ActivityTime
    {
        Any,
        Day,
        Night,
    }

    public enum BodyPlan
    {
        Quadruped,
        Hexapod,
        Serpent,
        Avian,
        Fish,
        Floater,
        Blob,
    }

    /// <summary>
    /// Member values are implicit and run in order, so inserting a state shifts every later number.
    /// This matters wherever states are stored or compared as ints.
    /// </summary>
    public enum CreatureState
    {
        Idle,
        Wander,
        Alert,
        Flee,
        Approach,
        Follow,
        Sleep,
        Takeoff,
        Glide,
        Landing,
        Attack,
        Burrow,
        Underground,
        Emerge,
        Dive,
        Screech,
        Roar,
        Throw,
        Leap,
        Burst,
        Spent,
        Grab,
        Hold,
        Run,
        Walk,
        Chase,
    }

    public enum EmitWhen
    {
        Always,
        Idle,
        Moving,
        Fleeing,
        Burst,
        Leap,
        Night,
        Provoked,
    }

    public enum FeatureKind
    {
        Geyser,
        Fumarole,
    }

    /// <summary>
    /// kind and variant are plain ints rather than enums, so no range check comes with them.
    /// </summary>
    public struct ForestInstance
    {
        public int kind;
        public int variant;
        public float x;
        public float y;
        public float z;
        public float scale;
        public float yaw;
        public float tilt;
        public float tiltDir;
    }

    public enum ForestProp
    {
        Fern,
        Shrub,
        Sapling,
        Log,
        Rock,
        StreamRock,
        Mushroom,
        Stump,
        Litter,
        Reed,
        Lily,
        /// <summary>
        /// Count is not a prop. It takes the value 11, the number of entries before it.
        /// </summary>
        Count,
    }

    public enum FossilForm
    {
        Shell,
        Bones,
        Trackway,
        Stromatolite,
        Amber,
    }

    public enum Habitat
    {
        Ground,
        Water,
        Underwater,
        Air,
        Flyer,
    }

    public interface ICreatureRig
    {
        void Animate(float dt, float speed, CreatureState state, bool airborne, float actionDuration);
    }

    public interface IXenoDamageable
    {
        bool Dead { get; }
        Vector3 Centre { get; }
        float Radius { get; }
        float ArmorMM { get; }
        void TakeDamage(float dmg, Vector3 point, Vessel source, bool kinetic, string what);
    }

    /// <summary>
    /// Hidden is value 0, so a fresh RevealState starts hidden.
    /// </summary>
    public enum RevealState
    {
        Hidden,
        Hinted,
        Revealed,
    }

    public struct RideInput
    {
        public float throttle;
        public float turn;
        public bool run;
        public bool jump;
        public bool attack;
    }

    /// <summary>
    /// Skittish is value 0 and therefore the default temperament.
    /// </summary>
    public enum Temperament
    {
        Skittish,
        Passive,
        Curious,
        Territorial,
    }

    public enum XenoAchievement
    {
        Discover,
        Capture,
        Analyse,
        Fossil,
        Clade,
        Panspermia,
        LairSurvey,
        ZooKeeping,
    }
}
