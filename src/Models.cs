namespace Daltarex
{
    public enum Habitat { Ground, Water, Underwater, Air, Flyer }
    public enum ActivityTime { Any, Day, Night }

    /// <summary>Silhouette scrapbook state.</summary>
    public enum RevealState { Hidden, Hinted, Revealed }
    /// <summary>
    /// Per-rig animation interface, called after the generic pass.
    /// <paramref name="state"/> and <paramref name="airborne"/> are the per-frame
    /// locomotion results (same values the generic pass uses), so rigs never need
    /// a handle back to CreatureController animation internals.
    /// </summary>
    public interface ICreatureRig
    {   void Animate(float dt, float speed, CreatureState state, bool airborne, float actionDuration);
    }
    public enum Temperament { Skittish, Passive, Curious, Territorial }
    public enum BodyPlan { Quadruped, Hexapod, Serpent, Avian, Fish, Floater, Blob }
    public enum EmitWhen { Always, Idle, Moving, Fleeing, Burst, Leap, Night, Provoked }
    /// <summary>
    /// States are grouped by use; the order only matters if code relies on numeric values.
    /// </summary>
    public enum CreatureState
    {
        Idle, Wander, Alert, Flee, Approach, Follow, Sleep,
        Takeoff, Glide, Landing,    // aerial lifecycle
        Attack,                     // combat
        Burrow, Underground, Emerge,// emergence/submergence
        Dive,                       // aquatic dive
        Screech, Roar, Throw, Leap, Burst, // action states
        Spent
    }

    /// <summary>Player input for a ridden creature.</summary>
    public struct RideInput { public float throttle, turn; public bool run, jump, attack; }
}
