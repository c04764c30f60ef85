/*
 * Builds a creature body from a model prefab and plays its legacy Animation clips to match the
 * creature's state. Build instantiates the prefab under a new root object, removes its physics
 * components, widens its skinned bounds, and attaches a ModelRig that holds the ModelInfo and
 * every Animation found. Each frame, Animate maps the state to a clip name and lets the sibling
 * CreatureController refine it (flapping, diving, swimming, overrides, air spit). It then plays
 * that clip on all animations, either as a one-shot scaled to a duration or as a speed-matched
 * loop. PlayDeath switches to the death clip. The fields current, lastState and spitting persist
 * between calls and decide when a clip restarts.
 */
using UnityEngine;

namespace Daltarex
{
    public class ModelRig : MonoBehaviour, ICreatureRig
    {
        private ModelInfo info;
        private Animation[] anims;
        /// <summary>
        /// Name of the clip last requested. Loops are only cross-faded again when this differs from
        /// the new choice.
        /// </summary>
        private string current;
        private CreatureController ctrl;
        /// <summary>
        /// Compared with the incoming state to detect the first frame of a one-shot.
        /// </summary>
        private CreatureState lastState;
        /// <summary>
        /// True while an air spit is running, so the throw clip restarts only on the spit's first
        /// frame.
        /// </summary>
        private bool spitting;

        /// <summary>
        /// Returns null when the prefab is missing, so the caller can use another body. Otherwise
        /// it returns the root, with the model as a child carrying the configured offsets.
        /// </summary>
        public static GameObject Build(LifeformDef def, ModelInfo info, string objName)
        {
            GameObject prefab = GameDatabase.Instance.GetModelPrefab(info.path);
            if (prefab == null) { XenoLog.Warn("Model not found: " + info.path + " (" + objName + "); falling back to procedural body"); return null; }

            GameObject go = new GameObject(objName);
            GameObject body = Object.Instantiate(prefab);
            body.SetActive(true);
            // Passing false keeps local values, so the offsets set below are relative to the root.
            body.transform.SetParent(go.transform, false);
            body.transform.localPosition = info.positionOffset;
            body.transform.localRotation = Quaternion.Euler(info.rotationOffset);
            body.transform.localScale = Vector3.one * info.scale;
            // Removing colliders and rigidbodies leaves the instantiated model purely visual.
            foreach (Collider c in body.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            foreach (Rigidbody rb in body.GetComponentsInChildren<Rigidbody>(true)) Object.Destroy(rb);
            // Skinned meshes cull by their bounds, so inflate the bounds a
            // touch as an animation safety margin.
            foreach (SkinnedMeshRenderer smr in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                smr.updateWhenOffscreen = false;
                Bounds b = smr.localBounds;
                // Expand grows every axis by the amount. A bounds whose size has magnitude 2 gains
                // 1.2 per axis, which is 0.6 on each side.
                b.Expand(b.size.magnitude * 0.6f);
                smr.localBounds = b;
            }

            // A value of zero or less skips translucency. Larger values are clamped to 1.
            if (info.translucent > 0f) XenoTranslucency.Apply(body, Mathf.Clamp01(info.translucent));

            ModelRig rig = go.AddComponent<ModelRig>();
            rig.info = info;
            rig.anims = body.GetComponentsInChildren<Animation>(true);
            // BasedOnRenderers pauses animation while the renderers are unseen, which is why the
            // bounds were widened. Disabling playAutomatically leaves every clip idle until
            // Animate or PlayDeath picks one.
            foreach (Animation a in rig.anims) { a.cullingType = AnimationCullingType.BasedOnRenderers; a.playAutomatically = false; }
            return go;
        }

        public bool PlayDeath()
        {
            if (info == null || string.IsNullOrEmpty(info.dieAnim) || anims == null) return false;
            bool any = false;
            foreach (Animation a in anims)
            {
                AnimationState st = a[info.dieAnim];
                // An Animation lacking the clip is stopped so it does not keep looping its
                // previous clip.
                if (st == null) { a.Stop(); continue; }
                st.wrapMode = WrapMode.ClampForever;
                // Stretches the clip over dieTime, which is floored at 0.1. A 2 s clip with
                // dieTime 4 gets speed 0.5, and ClampForever then holds the last frame.
                st.speed = st.length / Mathf.Max(0.1f, info.dieTime);
                st.time = 0f;
                a.CrossFade(info.dieAnim, 0.15f);
                any = true;
            }
            // Recorded even when no Animation had the clip.
            current = info.dieAnim;
            return any;
        }

        // Non-looping performances run at a rate matching their tuned duration.
        private static bool OneShot(CreatureState s)
        {
            return s == CreatureState.Takeoff || s == CreatureState.Landing || s == CreatureState.Attack
                || s == CreatureState.Burrow || s == CreatureState.Emerge || s == CreatureState.Roar
                || s == CreatureState.Throw || s == CreatureState.Burst || s == CreatureState.Grab;
        }

        /// <summary>
        /// speed is signed horizontal speed. actionDuration sets the length of one-shot states.
        /// </summary>
        public void Animate(float dt, float speed, CreatureState state, bool airborne, float actionDuration)
        {
            float horiz = Mathf.Abs(speed);
            string want;
            switch (state)
            {
                case CreatureState.Sleep: want = info.sleepAnim; break;
                // The ?? fallbacks apply only to null names. An empty name passes through and
                // later plays nothing.
                case CreatureState.Takeoff: want = info.takeoffAnim ?? info.glideAnim; break;
                case CreatureState.Landing: want = info.landAnim ?? info.idleAnim; break;
                case CreatureState.Attack: want = info.attackAnim ?? info.alertAnim; break;
                case CreatureState.Glide: want = info.glideAnim; break;
                case CreatureState.Burrow: want = info.digAnim ?? info.idleAnim; break;
                case CreatureState.Underground: want = info.idleAnim; break;
                case CreatureState.Emerge: want = info.emergeAnim ?? info.idleAnim; break;
                case CreatureState.Dive: want = info.diveAnim; break;
                case CreatureState.Screech: want = info.screechAnim; break;
                case CreatureState.Roar: want = info.roarAnim ?? info.alertAnim; break;
                case CreatureState.Throw: want = info.throwAnim ?? info.attackAnim ?? info.alertAnim; break;
                case CreatureState.Leap: want = info.leapAnim ?? info.fleeAnim ?? info.moveAnim; break;
                case CreatureState.Burst: want = info.burstAnim ?? info.alertAnim; break;
                case CreatureState.Spent: want = info.idleAnim; break;
                case CreatureState.Grab: want = info.grabAnim ?? info.attackAnim ?? info.alertAnim; break;
                case CreatureState.Hold: want = info.holdAnim ?? info.alertAnim; break;
                // Below 0.3 horizontal speed, a grounded fleeing creature shows its alert clip.
                case CreatureState.Flee: want = airborne ? info.glideAnim : (horiz > 0.3f ? info.fleeAnim : info.alertAnim); break;
                case CreatureState.Alert: want = airborne ? info.glideAnim : info.alertAnim; break;
                default: want = airborne ? info.glideAnim : (horiz > 0.3f ? info.moveAnim : info.idleAnim); break;
            }

            if (ctrl == null) ctrl = GetComponent<CreatureController>();
            bool swimming = false;
            if (ctrl != null)
            {
                // Glide becomes flap while climbing faster than 0.4 or while fleeing or alert.
                // Under energy flight, it flaps only during a flap pulse.
                if (airborne && want == info.glideAnim && !string.IsNullOrEmpty(info.flapAnim) &&
                    (ctrl.vSpeed > 0.4f || state == CreatureState.Flee || state == CreatureState.Alert) &&
                    (!ctrl.EnergyFlight || ctrl.FlapPulse > 0f))
                    want = info.flapAnim;
                if (airborne && state == CreatureState.Glide && ctrl.Diving && !string.IsNullOrEmpty(info.diveAnim) && ctrl.FlapPulse <= 0f)
                    want = info.diveAnim;
                // In water, the ground loops are replaced by swim when moving faster than 0.3 and
                // by float otherwise.
                if (ctrl.Swimming && !string.IsNullOrEmpty(info.swimAnim) &&
                    (want == info.moveAnim || want == info.fleeAnim || want == info.idleAnim || want == info.alertAnim))
                {
                    swimming = true;
                    want = horiz > 0.3f ? info.swimAnim : info.floatAnim;
                }
            }

            // Behaviours may author directly in the clip vocabulary.
            if (ctrl != null && !string.IsNullOrEmpty(ctrl.AnimOverride) && !OneShot(state))
                want = ctrl.AnimOverride;

            // Read before lastState is overwritten, so it is true only on the first frame of a new
            // one-shot state.
            bool enter = OneShot(state) && state != lastState;
            lastState = state;

            // -1 means no spit. Spitting is only considered while airborne.
            float spit = ctrl != null && airborne ? ctrl.AirSpitProgress : -1f;
            if (spit >= 0f && !string.IsNullOrEmpty(info.throwAnim) && anims != null)
            {
                bool start = !spitting;
                spitting = true;
                foreach (Animation ani in anims)
                {
                    AnimationState stp = ani[info.throwAnim];
                    if (stp == null) continue;
                    stp.wrapMode = WrapMode.ClampForever;
                    // Stretches the throw clip over the spore wind-up time, floored at 0.1 s.
                    stp.speed = stp.length / Mathf.Max(0.1f, ctrl.def.spores.airWindup);
                    if (start) { ani.Stop(info.throwAnim); stp.time = 0f; ani.CrossFade(info.throwAnim, 0.1f); }
                }
                current = info.throwAnim;
                // Returning here skips the normal clip choice for as long as the spit lasts.
                return;
            }
            spitting = false;

            // With no clip name, nothing plays, but the name is still stored.
            if (string.IsNullOrEmpty(want) || anims == null) { current = want; return; }
            foreach (Animation a in anims)
            {
                AnimationState st = a[want];
                if (st == null) continue;
                if (OneShot(state))
                {
                    // One-shot performance, restarted on entering the state.
                    st.wrapMode = WrapMode.ClampForever;
                    // A 1.5 s clip with actionDuration 0.75 plays at speed 2. Durations of 0.01 or
                    // less play at normal speed.
                    st.speed = actionDuration > 0.01f ? st.length / actionDuration : 1f;
                    if (enter) { a.Stop(want); st.time = 0f; a.CrossFade(want, 0.12f); }
                }
                else
                {
                    st.wrapMode = WrapMode.Loop;
                    float clipRef = swimming && want == info.swimAnim ? info.swimAnimSpeed
                        : (want == info.fleeAnim && info.fleeAnimSpeed > 0f ? info.fleeAnimSpeed
                        : (want == info.moveAnim && info.moveAnimSpeed > 0f ? info.moveAnimSpeed : 0f));
                    // With clipRef 2, a horiz of 4 gives speed 2 and a horiz of 10 is clamped to
                    // 2.5. Negative speed plays the clip backwards, and a clipRef of 0 plays at
                    // speed 1.
                    st.speed = clipRef > 0f ? Mathf.Clamp(horiz / clipRef, 0.3f, 2.5f) * Mathf.Sign(speed == 0 ? 1f : speed) : 1f;
                    // Sleep blends in over 0.8 s and other loops over 0.3 s.
                    if (current != want || !a.isPlaying) a.CrossFade(want, want == info.sleepAnim ? 0.8f : 0.3f);
                }
            }
            // Stored after the loop so the next frame can tell whether the clip changed.
            current = want;
        }
    }
}
