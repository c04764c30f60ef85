/*
 * Lets an EVA kerbal ride a nearby creature, and separately clears terrain scatters around a lair
 * through reflection. While nobody rides, Update watches the mount key and calls TryMount.
 * TryMount uses FindMountable to pick the nearest eligible creature, freezes the kerbal's
 * rigidbodies, disables its EVA controller and takes an input lock. While riding, Update writes
 * WASD, Shift, Space and the attack key into the mount's input struct, and FixedUpdate and
 * LateUpdate pin the rider to the seat. Dismount undoes all of this, and runs on vessel switches,
 * scene loads, vessel destruction or a packed rider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Ride a creature. A kerbal on EVA near a mount climbs on with the mount key; WASD drives it.
    /// The kerbal is made kinematic, locked from input, and pinned to the mount's seat until they
    /// press the mount key again.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class MountController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object, so
        /// IsRiding always sees the latest controller.
        /// </summary>
        public static MountController Instance { get; private set; }

        /// <summary>
        /// Mount and Rider are set together in TryMount and cleared together in Dismount; Pin,
        /// Update and OnGUI all treat either one being null as "not riding".
        /// </summary>
        public CreatureController Mount { get; private set; }
        public Vessel Rider { get; private set; }

        /// <summary>
        /// The transform the rider is pinned to: the mount's named seat child, or the creature's
        /// root when that child is not found.
        /// </summary>
        Transform seat;
        /// <summary>
        /// The kerbal's EVA controller, disabled for the ride and re-enabled by Dismount.
        /// </summary>
        KerbalEVA eva;

        /// <summary>True while `v` is aboard a mount.</summary>
        public static bool IsRiding(Vessel v) =>
            Instance != null && Instance.Rider != null && Instance.Rider == v;

        Animation kerbalAnim;
        string seatedClip;
        /// <summary>
        /// Dismount removes the lock under this id even when nothing is mounted, so a leftover lock
        /// never outlives a ride.
        /// </summary>
        const string LockId = "DaltarexRide";

        void Awake()
        {
            Instance = this;
            GameEvents.onVesselSwitching.Add(OnSwitching);
            GameEvents.onGameSceneLoadRequested.Add(OnSceneLoad);
            GameEvents.onVesselWillDestroy.Add(OnVesselDestroy);
        }

        void OnDestroy()
        {
            GameEvents.onVesselSwitching.Remove(OnSwitching);
            GameEvents.onGameSceneLoadRequested.Remove(OnSceneLoad);
            GameEvents.onVesselWillDestroy.Remove(OnVesselDestroy);
            // A silent dismount here restores the kerbal's physics and input before the controller
            // goes away.
            Dismount(false);
            if (Instance == this) Instance = null;
        }

        void OnSwitching(Vessel from, Vessel to)
        {
            if (Rider == null) return;
            Dismount(false);
        }

        void OnSceneLoad(GameScenes s)
        {
            if (Rider != null) Dismount(false);
        }

        void OnVesselDestroy(Vessel v)
        {
            // Rider is nulled first, so Dismount only frees the creature and removes the lock, and
            // never repositions or touches the parts of a vessel that is being destroyed.
            if (v == Rider) { Rider = null; Dismount(false); }
        }

        /// <summary>Is this kerbal close enough to a free mount it may ride? `reason` says why not.</summary>
        public static CreatureController FindMountable(Vessel kerbal, out string reason)
        {
            // The nearest rideable, unridden creature wins if it lies within mountRange plus 30%
            // of its size; for example, mountRange 3 and size 10 give a 6 m reach. The sleep,
            // airborne and trait rules are checked only after the nearest one is chosen. A closer
            // creature that fails them therefore hides a farther one that would pass.
            reason = null;
            var W = XenoSpawner.Instance;
            if (W == null || kerbal == null || !kerbal.isEVA) { reason = "Only a kerbal on EVA can ride."; return null; }
            CreatureController best = null;
            double bestD = double.MaxValue;
            Vector3d kp = kerbal.GetWorldPos3D();
            foreach (var c in W.Creatures)
            {
                if (c == null || c.def.mount == null || c.Ridden) continue;
                double d = (c.WorldPos - kp).magnitude;
                if (d <= c.def.mount.mountRange + c.def.size * 0.3 && d < bestD) { bestD = d; best = c; }
            }
            if (best == null) { reason = "Nothing rideable within reach."; return null; }
            var m = best.def.mount;
            if (m.requireAsleep && best.state != CreatureState.Sleep)
            { reason = "The " + best.def.displayName + " is awake. Approach one while it sleeps."; return null; }
            if (best.airborne) { reason = "It's flying."; return null; }
            // The trait test uses the first crew member and ignores letter case; an empty crew
            // fails any required trait.
            var rider = kerbal.GetVesselCrew().Count > 0 ? kerbal.GetVesselCrew()[0] : null;
            if (!string.IsNullOrEmpty(m.requiredTrait) &&
                (rider == null || !string.Equals(rider.trait, m.requiredTrait, StringComparison.OrdinalIgnoreCase)))
            { reason = "Only a " + m.requiredTrait + " can ride a " + best.def.displayName + "."; return null; }
            return best;
        }

        /// <summary>Board `kerbal` onto the free mount nearest the kerbal.</summary>
        public bool TryMount(Vessel kerbal)
        {
            // Only one ride at a time: a call while a rider is set fails without a message.
            if (Rider != null) return false;
            string why;
            var c = FindMountable(kerbal, out why);
            if (c == null) { ScreenMessages.PostScreenMessage(why, 3f, ScreenMessageStyle.UPPER_LEFT); return false; }
            seat = c.FindChildRecursive(c.def.mount.seat) ?? c.transform;
            Mount = c;
            Rider = kerbal;
            // Setting c.rider marks the creature as ridden, which also drops it from
            // FindMountable's candidates.
            c.rider = kerbal;
            eva = kerbal.evaController;
            // Kinematic rigidbodies with collisions off keep physics from moving the kerbal away
            // from where Pin places it every frame.
            foreach (Part p in kerbal.parts)
            {
                if (p.Rigidbody != null)
                {
                    p.Rigidbody.isKinematic = true;
                    p.Rigidbody.detectCollisions = false;
                }
            }
            if (eva != null) eva.enabled = false;
            InputLockManager.SetControlLock(
                ControlTypes.EVA_INPUT | ControlTypes.STAGING | ControlTypes.RCS,
                LockId);
            // Warp drops to 1x on boarding, and Update repeats this every frame while riding.
            if (TimeWarp.CurrentRate > 1f) TimeWarp.SetRate(0, true, true);

            // Use the kerbal's own seated clip, if it has one.
            kerbalAnim = kerbal.rootPart.GetComponentInChildren<Animation>();
            seatedClip = null;
            if (kerbalAnim != null)
            {
                foreach (AnimationState s in kerbalAnim)
                {
                    if (s.name.IndexOf("seat", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        seatedClip = s.name;
                        break;
                    }
                }
            }
            if (seatedClip != null)
            {
                kerbalAnim[seatedClip].wrapMode = WrapMode.Loop;
                kerbalAnim.CrossFade(seatedClip, 0.3f);
            }

            ScreenMessages.PostScreenMessage("<color=#9CF0C8>" + kerbal.vesselName + " climbs onto the " + c.def.displayName + "!</color>",
                4f, ScreenMessageStyle.UPPER_LEFT);
            if (XenoScenario.Instance != null)
                XenoScenario.Instance.RecordObservation(c.def, kerbal.vesselName, ScienceUtil.GetBiomedisplayName(c.body, c.biome));
            return true;
        }

        /// <summary>A clean step off: keep the creature's momentum, put the kerbal on its feet.</summary>
        public void Dismount(bool announce = true)
        {
            // With nothing mounted, the call only removes the lock, so repeated calls do nothing
            // more.
            if (Mount == null && Rider == null) { InputLockManager.RemoveControlLock(LockId); return; }
            var c = Mount;
            var v = Rider;
            // Clearing both fields first makes Update, Pin and OnGUI stop treating the ride as
            // active.
            Mount = null; Rider = null;
            if (c != null) { c.rider = null; c.input = default(RideInput); }
            InputLockManager.RemoveControlLock(LockId);
            if (v == null) return;
            Vector3d pos = v.GetWorldPos3D();
            Vector3 vel = Vector3.zero;
            if (c != null)
            {
                // The step-off point is to the creature's right, a quarter of its size plus 1.2 m
                // away; size 4 gives 2.2 m.
                Vector3 side = c.transform.right * (c.def.size * 0.25f + 1.2f);
                if (!c.airborne)
                {
                    // Step off to the side, onto the ground (or the sea surface).
                    double lat = v.mainBody.GetLatitude(pos + (Vector3d)side, false);
                    double lon = v.mainBody.GetLongitude(pos + (Vector3d)side, false);
                    double terrain = Geo.Terrain(v.mainBody, lat, lon);
                    pos = v.mainBody.GetWorldSurfacePosition(lat, lon,
                        Math.Max(terrain, v.mainBody.ocean ? 0d : terrain) + 0.8);
                }
                else
                {
                    // In the air the kerbal stays where it is and inherits the creature's forward
                    // speed plus its vertical speed along local up.
                    vel = c.transform.forward * c.speed + Geo.Up(c.body, c.WorldPos) * c.vSpeed;
                }
            }
            v.SetPosition(pos);
            foreach (Part p in v.parts)
            {
                if (p.Rigidbody != null)
                {
                    p.Rigidbody.isKinematic = false;
                    p.Rigidbody.detectCollisions = true;
                    // vel stays zero for a ground dismount, so the kerbal starts at rest.
                    p.Rigidbody.velocity = vel;
                    p.Rigidbody.angularVelocity = Vector3.zero;
                }
            }
            if (eva != null) eva.enabled = true;
            if (kerbalAnim != null && seatedClip != null) kerbalAnim.Stop(seatedClip);
            // These references are cleared so a later ride looks them up again for its own kerbal.
            eva = null; kerbalAnim = null; seatedClip = null;
            if (announce)
                ScreenMessages.PostScreenMessage(v.vesselName + " hops off" + (c != null && c.airborne ? " — mid-air!" : "."),
                    3f, ScreenMessageStyle.UPPER_LEFT);
        }

        void Update()
        {
            var av = FlightGlobals.ActiveVessel;
            // A nonzero keyboardControl means an IMGUI text field has focus, so no key is read
            // while the player types.
            bool typing = GUIUtility.keyboardControl != 0;

            if (Rider == null)
            {
                // Boarding is allowed only for an active EVA kerbal, with a mount key bound and
                // EVA input not locked.
                if (!typing && av != null && av.isEVA && XenoSettings.MountKey != KeyCode.None &&
                    Input.GetKeyDown(XenoSettings.MountKey) &&
                    !InputLockManager.IsLocked(ControlTypes.EVA_INPUT))
                    TryMount(av);
                return;
            }
            // A packed rider or a vanished mount ends the ride silently.
            if (Mount == null || Rider == null || Rider.packed) { Dismount(false); return; }
            if (TimeWarp.CurrentRate > 1f) TimeWarp.SetRate(0, true, true);
            // Only the active rider steers or dismounts; Pin keeps the rider placed either way.
            if (av != Rider) return;

            if (!typing)
            {
                if (XenoSettings.MountKey != KeyCode.None && Input.GetKeyDown(XenoSettings.MountKey))
                { Dismount(true); return; }

                // Copying the current input carries jump and attack flags from earlier frames over
                // instead of overwriting them. Throttle and turn are each -1, 0 or 1; W and S held
                // together give 0.
                RideInput ctl = Mount.input;
                ctl.throttle = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
                ctl.turn = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
                ctl.run = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                if (Input.GetKeyDown(KeyCode.Space))
                    ctl.jump = true;
                if (XenoSettings.RideAttackKey != KeyCode.None && Input.GetKeyDown(XenoSettings.RideAttackKey))
                    ctl.attack = true;
                Mount.input = ctl;
            }

            // The seated clip is restarted whenever something else stops it.
            if (kerbalAnim != null && seatedClip != null && !kerbalAnim.IsPlaying(seatedClip))
                kerbalAnim.CrossFade(seatedClip, 0.2f);
        }

        void FixedUpdate()
        {
            Pin();
        }

        void LateUpdate()
        {
            Pin();
        }

        void Pin()
        {
            if (Rider == null || Mount == null || seat == null) return;
            // The position is the seat plus seatOffset rotated into the seat's frame, while the
            // orientation follows the creature's root rather than the seat.
            Vector3 pos = seat.position + seat.rotation * Mount.def.mount.seatOffset;
            Quaternion rot = Mount.transform.rotation;
            Rider.SetPosition(pos);
            Rider.SetRotation(rot);
            // Zeroing velocities every pin keeps the kinematic parts from carrying motion between
            // placements.
            foreach (Part p in Rider.parts)
            {
                if (p.Rigidbody != null)
                {
                    p.Rigidbody.velocity = Vector3.zero;
                    p.Rigidbody.angularVelocity = Vector3.zero;
                }
            }
        }

        // -- HUD ---------------------------------------------------------------------------
        GUIStyle hud;

        void OnGUI()
        {
            if (Rider == null || Mount == null || FlightGlobals.ActiveVessel != Rider) return;
            // The style is built once on the first draw and reused.
            if (hud == null)
                hud = new GUIStyle(HighLogic.Skin.box)
                { richText = true, alignment = TextAnchor.MiddleCenter, fontSize = 12, wordWrap = true };
            var m = Mount;
            string hint;
            if (m.airborne)
            {
                string flaps = string.Empty;
                if (m.def.flight != null)
                {
                    // There is one pip per point of flapStamina, filled for each whole point of
                    // stamina; flapStamina 5 and stamina 2.7 show 2 filled and 3 empty.
                    for (int i = 0; i < m.def.flight.flapStamina; i++)
                        flaps += i < Mathf.FloorToInt(m.stamina) ? "●" : "○";
                }
                hint = string.Format("<b>{0}</b> — gliding  {1:F0} m/s  {2:F0} m above ground  {3:+0.0;-0.0} m/s vertical   flaps {4}\nW dive · S pull up · A/D bank · Space flap · {5} dismount (you will fall!)",
                    m.def.displayName, m.speed, m.HeightAboveGround, m.vSpeed, flaps, XenoSettings.MountKey);
            }
            else
            {
                hint = string.Format("<b>{0}</b> — {1:F1} m/s\nW/S move · A/D turn · Shift run{2}{3} · {4} dismount",
                    m.def.displayName, m.speed,
                    m.IsFlyer ? " · Space take off" : string.Empty,
                    m.def.attack != null ? " · " + XenoSettings.RideAttackKey + " attack" : string.Empty,
                    XenoSettings.MountKey);
            }
            float w = 640f, h = 46f;
            // The 640x46 box is centred horizontally, 90 px above the bottom edge.
            GUI.Box(new Rect((Screen.width - w) / 2f, Screen.height - h - 90f, w, h), hint, hud);
        }
    }

    /// <summary>
    /// Suppresses terrain scatters in a square around a lair by adding the Parallax decal mod to
    /// the body's terrain sphere. Everything is done through reflection, so the code runs without
    /// that assembly and just reports false.
    /// </summary>
    public static class ParallaxCompat
    {
        static Type decalType;
        /// <summary>
        /// looked makes the assembly search run once per session, even when the type is not found.
        /// </summary>
        static bool looked;
        /// <summary>
        /// Keys are body name plus id. Each key is added before any work, so a pair is never
        /// retried, even after a missing mod or a failure.
        /// </summary>
        static readonly HashSet<string> done = new HashSet<string>();

        static Type DecalType()
        {
            if (looked) return decalType;
            looked = true;
            foreach (var la in AssemblyLoader.loadedAssemblies)
            {
                if (la.assembly == null) continue;
                var t = la.assembly.GetType("Parallax.PQS_Mods.PQSMod_MapDecalVertexRemoveScatter", false);
                if (t != null) { decalType = t; break; }
            }
            if (decalType != null) XenoLog.Info("Parallax found: lairs can clear terrain scatters");
            return decalType;
        }

        /// <summary>
        /// Scatter names come from a static dictionary keyed by body name. For each matching entry,
        /// the fastScatters and scatters fields are read and every distinct, non-empty scatterName
        /// is collected. A reflection error is logged and returns whatever was gathered before it.
        /// </summary>
        static List<string> ScatterNames(CelestialBody b, Type decal)
        {
            var names = new List<string>();
            try
            {
                var cfg = decal.Assembly.GetType("Parallax.ConfigLoader");
                var bodies = cfg.GetField("parallaxScatterBodies", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .GetValue(null) as System.Collections.IDictionary;
                if (bodies == null) return names;
                foreach (System.Collections.DictionaryEntry e in bodies)
                {
                    if (e.Key as string != b.name) continue;
                    var cdf = e.Value;
                    foreach (string field in new[] { "fastScatters", "scatters" })
                    {
                        var f = cdf.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        var dict = f != null ? f.GetValue(cdf) : null;
                        // Scatter collections may be dictionaries or plain lists.
                        var vals = dict is System.Collections.IDictionary ? ((System.Collections.IDictionary)dict).Values :
                            dict as System.Collections.IEnumerable;
                        if (vals == null) continue;
                        foreach (var cf in vals)
                        {
                            if (cf == null) continue;
                            var n = cf.GetType().GetField("scatterName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            string s = n != null ? n.GetValue(cf) as string : null;
                            if (!string.IsNullOrEmpty(s) && !names.Contains(s)) names.Add(s);
                        }
                    }
                }
            }
            catch (Exception ex) { XenoLog.Warn("Parallax scatter list: " + ex.Message); }
            return names;
        }

        /// <summary>256x256 greyscale: 0 = inside disc (scatters suppressed), ramping out
        /// over a thin ring.</summary>
        static Texture2D Mask(float discFraction)
        {
            // Texels inside discFraction are black, and outside it they ramp to white over 0.10.
            // With 0.88, rr 0.88 gives 0, 0.93 gives about 0.5 and 0.98 or more gives 1.
            var t = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[256 * 256];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float u = (x + .5f) / 256f * 2f - 1f, v = (y + .5f) / 256f * 2f - 1f;
                    // Chebyshev (square) ring.
                    float rr = Mathf.Max(Mathf.Abs(u), Mathf.Abs(v));
                    float g = Mathf.Clamp01((rr - discFraction) / 0.10f);
                    byte b = (byte)(g * 255f);
                    px[y * 256 + x] = new Color32(b, b, b, 255);
                }
            }
            t.SetPixels32(px);
            t.Apply(false, false);
            return t;
        }

        public static bool ClearAround(CelestialBody b, string id, double lat, double lon,
            double radiusM, Vessel v)
        {
            if (b == null || b.pqsController == null ||
                !done.Add(b.name + "/" + id)) return false; // no terrain / already done
            var decal = DecalType();
            if (decal == null) return false; // not installed — that's fine

            try
            {
                var body = b.pqsController;
                var names = ScatterNames(b, decal);
                if (names.Count == 0) { XenoLog.Info("Parallax: no scatters on " + b.name); return false; }

                var go = new GameObject("XenoScatterMask_" + id);
                go.transform.SetParent(body.transform, false);
                var mod = (PQSMod)go.AddComponent(decal);
                // For radiusM 100 the decal radius is about 113.6 m, so 88% of it is exactly 100
                // m.
                double decalRadius = radiusM / 0.88; // inner disc of the mask sits at 88 %
                decal.GetField("blockedScatters", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(mod, names);
                decal.GetField("radius", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(mod, decalRadius);
                decal.GetField("position", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(mod, (Vector3)b.GetRelSurfaceNVector(lat, lon));
                decal.GetField("angle", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).SetValue(mod, 0f);
                decal.GetField("colorMap", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(mod, Mask(0.88f));

                mod.sphere = body;
                mod.modEnabled = true;
                mod.order = 99998;
                mod.OnSetup();
                // add to the live pipeline
                var modsF = typeof(PQS).GetField("mods", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var cntF = typeof(PQS).GetField("modCount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var mods = new List<PQSMod>(modsF.GetValue(body) as PQSMod[] ?? new PQSMod[0]);
                mods.Add(mod);
                modsF.SetValue(body, mods.ToArray());
                cntF.SetValue(body, mods.Count);

                XenoLog.Info($"Parallax: cleared {names.Count} scatter type(s) within {radiusM:F0} m of {id} ({string.Join(", ", names.ToArray())})");
                // If the camp is near the loaded vessel, rebuild now.
                if (v != null)
                {
                    Vector3d pos = b.GetWorldSurfacePosition(lat, lon, 0);
                    // The rebuild runs only when the vessel is within 30 km of the lair's
                    // sea-level surface point.
                    if ((v.GetWorldPos3D() - pos).magnitude < 30000) body.RebuildSphere();
                }
                return true;
            }
            catch (Exception e)
            { XenoLog.Warn("Could not add a Parallax scatter mask: " + e.Message); return false; }
        }
    }
}
