/*
 * Creates a creature body by cloning a model prefab and plays its named animation clips to match
 * the creature's state. Build looks up the prefab by the path in ModelInfo and returns null if
 * none is found. Otherwise it wraps a clone under a new root, removes physics components from the
 * clone, pads the skinned bounds, and attaches a ModelRig holding the ModelInfo and every
 * Animation component found. Animate is then called each frame. It maps the state to a clip name
 * and may swap in a flap or swim clip using the CreatureController on the same object. It
 * cross-fades that clip on every Animation that has it.
 */
using UnityEngine;

namespace Daltarex
{
    // Instantiates the source model prefab at runtime and drives its animation clips by name
    // according to the creature's state.
    public class ModelRig : MonoBehaviour, ICreatureRig
    {
        /// <summary>
        /// Clip names and speed references for this model; set only by Build, so a ModelRig added
        /// any other way has no clip names.
        /// </summary>
        ModelInfo info;
        Animation[] anims;
        /// <summary>
        /// Name of the clip most recently chosen, which may be null or empty; a looping clip is
        /// only cross-faded again when this differs or the animation has stopped.
        /// </summary>
        string current;
        /// <summary>
        /// Looked up lazily on the first Animate call, and again on any later call while it is
        /// still null.
        /// </summary>
        CreatureController ctrl;
        /// <summary>
        /// State from the previous Animate call, used to restart a one-shot clip only on the frame
        /// its state begins.
        /// </summary>
        CreatureState lastState;

        public static GameObject Build(LifeformDef def, ModelInfo info, string objName)
        {
            var prefab = GameDatabase.Instance.GetModelPrefab(info.path);
            if (prefab == null)
            {
                XenoLog.Warn("Model not found: " + info.path + " (" + objName + "); falling back to procedural body");
                return null;
            }

            var root = new GameObject(objName);
            var model = Object.Instantiate(prefab);
            model.SetActive(true);
            model.transform.SetParent(root.transform, false);
            model.transform.localPosition = info.positionOffset;
            model.transform.localRotation = Quaternion.Euler(info.rotationOffset);
            model.transform.localScale = Vector3.one * info.scale;

            // Object.Destroy is deferred to the end of the frame, so these components are gone
            // before the clone next simulates, which keeps the model purely visual.
            foreach (var c in model.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            foreach (var rb in model.GetComponentsInChildren<Rigidbody>(true)) Object.Destroy(rb);
            foreach (var s in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // With this off, Unity culls using the stored localBounds instead of recomputing
                // them from the pose, so the padded bounds below are what decide visibility.
                s.updateWhenOffscreen = false;
                // Pad the bounds to keep animated meshes in view.
                var b = s.localBounds;
                // Bounds.Expand grows the size by the amount, so a 1×1×1 box (magnitude about
                // 1.73) grows by about 1.04 to about 2.04 on each axis.
                b.Expand(b.size.magnitude * 0.6f);
                s.localBounds = b;
            }

            var rig = root.AddComponent<ModelRig>();
            rig.info = info;
            rig.anims = model.GetComponentsInChildren<Animation>(true);
            // Nothing plays until Animate picks a clip, and animation stops updating while none of
            // its renderers are visible.
            foreach (var a in rig.anims) { a.cullingType = AnimationCullingType.BasedOnRenderers; a.playAutomatically = false; }
            return root;
        }

        /// <summary>
        /// States whose clip plays once, held on its last frame and stretched to the action's
        /// duration; all other states loop.
        /// </summary>
        static bool OneShot(CreatureState s)
        {
            return s == CreatureState.Takeoff || s == CreatureState.Landing || s == CreatureState.Attack ||
                   s == CreatureState.Burrow || s == CreatureState.Emerge || s == CreatureState.Roar ||
                   s == CreatureState.Throw || s == CreatureState.Burst;
        }

        public void Animate(float dt, float speed, CreatureState state, bool airborne, float actionDuration)
        {
            string clip;
            float moving = Mathf.Abs(speed);
            // The ?? fallbacks only skip null names; an empty name is kept here and later skips
            // playback.
            switch (state)
            {
                case CreatureState.Sleep: clip = info.sleepAnim; break;
                case CreatureState.Takeoff: clip = info.takeoffAnim ?? info.glideAnim; break;
                case CreatureState.Landing: clip = info.landAnim ?? info.idleAnim; break;
                case CreatureState.Attack: clip = info.attackAnim ?? info.alertAnim; break;
                case CreatureState.Glide: clip = info.glideAnim; break;
                case CreatureState.Burrow: clip = info.digAnim ?? info.idleAnim; break;
                case CreatureState.Underground: clip = info.idleAnim; break;
                case CreatureState.Emerge: clip = info.emergeAnim ?? info.idleAnim; break;
                case CreatureState.Dive: clip = info.diveAnim; break;
                case CreatureState.Screech: clip = info.screechAnim; break;
                case CreatureState.Roar: clip = info.roarAnim ?? info.alertAnim; break;
                case CreatureState.Throw: clip = info.throwAnim ?? info.attackAnim ?? info.alertAnim; break;
                case CreatureState.Leap: clip = info.leapAnim ?? info.fleeAnim ?? info.moveAnim; break;
                case CreatureState.Burst: clip = info.burstAnim ?? info.alertAnim; break;
                case CreatureState.Spent: clip = info.idleAnim; break;
                case CreatureState.Flee: clip = airborne ? info.glideAnim : (moving > 0.3f ? info.fleeAnim : info.alertAnim); break;
                case CreatureState.Alert: clip = airborne ? info.glideAnim : info.alertAnim; break;
                default: clip = airborne ? info.glideAnim : (moving > 0.3f ? info.moveAnim : info.idleAnim); break;
            }

            if (ctrl == null) ctrl = GetComponent<CreatureController>();
            bool swimming = false;
            // These overrides apply only when a CreatureController is present on the same object.
            if (ctrl != null)
            {
                // Use flap only while actually climbing/holding altitude; otherwise gliding.
                if (airborne && clip == info.glideAnim && !string.IsNullOrEmpty(info.flapAnim))
                {
                    if (ctrl.vSpeed > 0.4f || state == CreatureState.Flee || state == CreatureState.Alert)
                        clip = info.flapAnim;
                }
                if (ctrl.Swimming && !string.IsNullOrEmpty(info.swimAnim))
                {
                    // Only ground locomotion clips become swim clips; one-shot, sleep and glide
                    // clips are left alone. If floatAnim is null or empty the creature shows no
                    // new clip while still in water.
                    if (clip == info.moveAnim || clip == info.fleeAnim || clip == info.idleAnim || clip == info.alertAnim)
                    {
                        swimming = true;
                        clip = moving > 0.3f ? info.swimAnim : info.floatAnim;
                    }
                }
            }

            // Computed before lastState is overwritten; lastState is updated even when the method
            // returns early below.
            bool restart = OneShot(state) && state != lastState;
            lastState = state;
            if (string.IsNullOrEmpty(clip) || anims == null) { current = clip; return; }

            foreach (var a in anims)
            {
                var st = a[clip];
                // Each Animation only plays clips it contains; a missing clip is skipped for that
                // component.
                if (st == null) continue;
                if (OneShot(state))
                {
                    st.wrapMode = WrapMode.ClampForever;
                    // Stretch/squash the action clip so it fits the declared state duration.
                    st.speed = actionDuration > 0.01f ? st.length / actionDuration : 1f;
                    // Stopping and rewinding first makes a repeated one-shot start from frame 0
                    // instead of fading into its held last frame.
                    if (restart) { a.Stop(clip); st.time = 0f; a.CrossFade(clip, 0.12f); }
                }
                else
                {
                    st.wrapMode = WrapMode.Loop;
                    // fwd is the movement speed at which the clip plays at normal rate; 0 means no
                    // reference, giving a fixed speed of 1. swimAnimSpeed is used even when not
                    // positive, so zero or negative also gives speed 1.
                    float fwd = swimming && clip == info.swimAnim ? info.swimAnimSpeed :
                                clip == info.fleeAnim && info.fleeAnimSpeed > 0 ? info.fleeAnimSpeed :
                                clip == info.moveAnim && info.moveAnimSpeed > 0 ? info.moveAnimSpeed : 0f;
                    // Example: moving 1.2 with fwd 0.6 gives ratio 2, clamped to 0.3..2.5, then
                    // signed, so a negative speed plays the clip backward; speed 0 counts as
                    // forward.
                    st.speed = fwd > 0 ? Mathf.Clamp(moving / fwd, 0.3f, 2.5f) * Mathf.Sign(speed == 0 ? 1f : speed) : 1f;
                    if (current != clip || !a.isPlaying)
                        a.CrossFade(clip, clip == info.sleepAnim ? 0.8f : 0.3f);
                }
            }
            current = clip;
        }
    }
}
