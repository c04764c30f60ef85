using System;
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// When Scatterer's FakeOceanPQS is present under a body's ocean PQS,
    /// stock-ocean quads that are still rendering draw on top of Scatterer's
    /// ocean and z-fight with it. Hide those quads on the current body.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public class OceanQuadGuard : MonoBehaviour
    {
        /// <summary>
        /// Static, so the assembly scan runs once per session for all scenes. looked is set first
        /// so a failed scan is not repeated.
        /// </summary>
        static Type fakeOcean;            // Scatterer's FakeOceanPQS (component, found once)
        static bool looked;
        float next;
        readonly List<PQ> stack = new List<PQ>(64);
        readonly HashSet<string> reported = new HashSet<string>();

        void Start()
        {
            if (!looked)
            {
                looked = true;
                foreach (var asm in AssemblyLoader.loadedAssemblies)
                {
                    if (asm.assembly == null) continue;
                    // Passing false returns null instead of throwing when the type is absent.
                    fakeOcean = asm.assembly.GetType("Scatterer.FakeOceanPQS", false);
                    if (fakeOcean != null) break;
                }
            }
            if (fakeOcean == null) { Destroy(this); return; }   // no Scatterer: nothing to hide behind, nothing to watch
        }

        void Update()
        {
            // Destroy in Start takes effect at the end of the frame, so this can still run once
            // without Scatterer.
            if (fakeOcean == null) return;
            // Unscaled time keeps the half-second pace independent of time warp and pause.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            // Outside flight, the home body is checked.
            CelestialBody b = HighLogic.LoadedSceneIsFlight ? FlightGlobals.currentMainBody : FlightGlobals.GetHomeBody();
            if (b == null || b.pqsController == null) return;
            try
            {
                var sphere = b.pqsController.ChildSpheres;
                if (sphere == null) return;
                foreach (var ocean in sphere)
                {
                    // Only ocean spheres carrying Scatterer's component are touched.
                    if (ocean == null || ocean.GetComponentInChildren(fakeOcean, true) == null) continue;
                    // a PQ's meshRenderer isn't guaranteed to exist while it's
                    // being built — check before poking
                    int hid = HideQuads(ocean);
                    // Add succeeds only the first time per ocean name, so each ocean is logged
                    // once.
                    if (hid > 0 && reported.Add(ocean.name))
                        XenoLog.Info($"Ocean guard: hid {hid} stray stock-ocean quad(s) on {ocean.name} (Scatterer replaces this ocean; BurstPQS had left them switched on)");
                }
            }
            catch (Exception e) { XenoLog.Info("Ocean guard: " + e.Message); Destroy(this); }
        }

        // Walks every quad of the ocean sphere and its sub-nodes and switches
        // off any stock ocean mesh that is still rendering. Runs every half
        // second while a Scatterer ocean is present.
        int HideQuads(PQS ocean)
        {
            if (ocean.quads == null) return 0;
            int hidden = 0;
            // The list is reused each pass, and the walk is depth-first without recursion.
            stack.Clear();
            foreach (var q in ocean.quads) if (q != null) stack.Add(q);
            while (stack.Count > 0)
            {
                var q = stack[stack.Count - 1]; stack.RemoveAt(stack.Count - 1);
                if (q == null) continue;
                // Only renderers actually switched off are counted, so the count drops to 0 once
                // all are hidden.
                if (q.meshRenderer != null && q.meshRenderer.enabled) { q.meshRenderer.enabled = false; hidden++; }
                if (q.subNodes != null) foreach (var s in q.subNodes) if (s != null) stack.Add(s);
            }
            return hidden;
        }
    }
}
