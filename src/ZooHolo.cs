/*
 * Drives a floating display: it starts each listed Animation looping on a chosen clip, then every
 * frame spins and bobs its own transform using a random per-instance phase so that copies move out
 * of step. Once a second it measures the camera's distance and switches the renderers and
 * animations on or off together, but only when the near/far state changes.
 */
using UnityEngine;

namespace Daltarex
{
    public class ZooHolo : MonoBehaviour
    {
        public Animation[] anims;
        public string clip;
        public Renderer[] renderers;
        /// <summary>
        /// A random value in [0, 6) that offsets both the spin angle and the bob, so several
        /// displays do not move in sync.
        /// </summary>
        private float phase;
        private float check;
        private bool shown = true;

        private void Start()
        {
            phase = Random.value * 6f;
            if (anims != null)
            {
                foreach (Animation anim in anims)
                {
                    anim.playAutomatically = false;
                    anim.cullingType = AnimationCullingType.BasedOnRenderers;
                    // Uses the named clip when it exists, otherwise falls back to the first state
                    // the Animation enumerates; with no states, nothing plays.
                    AnimationState state = !string.IsNullOrEmpty(clip) ? anim[clip] : null;
                    if (state == null)
                    {
                        foreach (AnimationState first in anim)
                        {
                            state = first;
                            break;
                        }
                    }
                    if (state != null)
                    {
                        state.wrapMode = WrapMode.Loop;
                        anim.Play(state.name);
                    }
                }
            }
        }

        private void Update()
        {
            transform.localRotation = Quaternion.Euler(0f, Time.time * 18f + phase * 57f, 0f);
            Vector3 pos = transform.localPosition;
            // The bob keeps the local height between 0.96 and 1.04.
            pos.y = 1f + Mathf.Sin(Time.time * 1.3f + phase) * 0.04f;
            transform.localPosition = pos;

            check -= Time.deltaTime;
            if (check > 0f) return;
            check = 1f;

            Camera cam = HighLogic.LoadedSceneIsFlight && FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null
                ? FlightCamera.fetch.mainCamera
                : Camera.main;
            // 48400 is 220 squared, so the display counts as near within 220 units of the camera.
            bool near = cam != null && (cam.transform.position - transform.position).sqrMagnitude < 48400f;
            // shown starts true, so the first far check hides everything; with renderers unset,
            // the state is never changed and animations are not toggled either.
            if (near == shown || renderers == null) return;

            shown = near;
            foreach (Renderer r in renderers)
            {
                if (r != null) r.enabled = near;
            }
            if (anims != null)
            {
                foreach (Animation anim in anims)
                {
                    if (anim != null) anim.enabled = near;
                }
            }
        }
    }
}
