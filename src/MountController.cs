/*
 * Lets an EVA kerbal ride a creature. A key press in Update calls TryMount, which picks the
 * nearest eligible creature through FindMountable, freezes the kerbal's rigidbodies, disables its
 * EVA module, locks EVA input and starts a seated animation. While riding, Update writes keyboard
 * state into the mount's input, and Pin, run from both FixedUpdate and LateUpdate, snaps the
 * kerbal onto the seat. Dismount undoes the physics, EVA, animation and input changes. Vessel
 * switches, scene loads, the rider's destruction and this controller's own destruction all end the
 * ride through Dismount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Ride a mount. Approach one from an EVA kerbal and press the mount key;
    /// the kerbal climbs aboard and the creature carries them — W/S to move,
    /// A/D to turn, Shift to run, Space to jump or take off, the ride attack
    /// key to attack, and the mount key again to dismount. Mounts with bags
    /// offer a Saddlebags button on the HUD.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class MountController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points here, so destroying an
        /// older instance cannot wipe a newer one.
        /// </summary>
        public static MountController Instance { get; private set; }

        /// <summary>
        /// Mount and Rider are set together in TryMount and cleared together in Dismount; Update
        /// dismounts if either is null while a ride is active.
        /// </summary>
        public CreatureController Mount { get; private set; }
        public Vessel Rider { get; private set; }

        /// <summary>
        /// The seat child named by the mount definition, or the creature's own transform when no
        /// such child exists; Pin does nothing while it is null.
        /// </summary>
        private Transform seat;
        private KerbalEVA eva;
        private Animation kerbalAnim;
        /// <summary>
        /// Null when no seated clip was found; Update's replay and Dismount's Stop both skip in
        /// that case.
        /// </summary>
        private string seatedClip;

        /// <summary>
        /// One id covers EVA input, SAS and staging, so the single RemoveControlLock in Dismount
        /// lifts all three.
        /// </summary>
        private const string LockId = "DaltarexRide";

        /// <summary>
        /// Compares against the single active ride, so it is false for every vessel when no
        /// controller exists.
        /// </summary>
        public static bool IsRiding(Vessel v) => Instance != null && Instance.Rider != null && Instance.Rider == v;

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
            // Runs even with no ride, because Dismount's early branch still removes the control
            // lock.
            Dismount(false);
            if (Instance == this) Instance = null;
        }

        void OnSwitching(Vessel from, Vessel to) { if (Rider != null) Dismount(false); }
        void OnSceneLoad(GameScenes s) { if (Rider != null) Dismount(false); }
        /// <summary>
        /// Rider is cleared first so Dismount releases the creature and the lock but returns before
        /// moving or touching the parts of a vessel being destroyed.
        /// </summary>
        void OnVesselDestroy(Vessel v) { if (v == Rider) { Rider = null; Dismount(false); } }

        // --------- mounting ---------

        /// <summary>The saddle check: the nearest free mount within reach of
        /// an EVA kerbal, or null with the reason why none can be ridden.</summary>
        public static CreatureController FindMountable(Vessel kerbal, out string reason)
        {
            reason = null;
            var spawner = XenoSpawner.Instance;
            if (spawner == null || kerbal == null || !kerbal.isEVA)
            { reason = "Only a kerbal on EVA can ride."; return null; }

            CreatureController best = null;
            double bestDist = double.MaxValue;
            Vector3d kpos = kerbal.GetWorldPos3D();
            foreach (var c in spawner.Creatures)
            {
                // Skips creatures with no mount block and those already carrying a rider.
                if (c == null || c.def.mount == null || c.Ridden) continue;
                double d = (c.WorldPos - kpos).magnitude;
                // Reach is mountRange plus 30% of body size; with mountRange 2 and size 4 a
                // creature counts up to 3.2 m away.
                if (d > c.def.mount.mountRange + c.def.size * 0.3) continue;
                if (d < bestDist) { bestDist = d; best = c; }
            }
            // The checks below apply only to the nearest candidate: if it is awake or flying, null
            // is returned even when a farther creature would qualify.
            if (best == null) { reason = "Nothing rideable within reach."; return null; }
            var m = best.def.mount;
            if (m.requireAsleep && best.state != CreatureState.Sleep)
            { reason = "The " + best.def.displayName + " is awake. Approach one while it sleeps."; return null; }
            if (best.airborne) { reason = "It's flying."; return null; }
            // Only the first crew member's trait is checked, case-insensitively.
            var krider = kerbal.GetVesselCrew().Count > 0 ? kerbal.GetVesselCrew()[0] : null;
            if (!string.IsNullOrEmpty(m.requiredTrait))
            {
                if (krider == null || !string.Equals(krider.trait, m.requiredTrait, StringComparison.OrdinalIgnoreCase))
                {
                    reason = "Only a " + m.requiredTrait + " can ride a " + best.def.displayName + ".";
                    return null;
                }
            }
            return best;
        }

        public bool TryMount(Vessel kerbal)
        {
            // Only one ride exists at a time.
            if (Rider != null) return false;
            CreatureController best = FindMountable(kerbal, out string reason);
            if (best == null) { ScreenMessages.PostScreenMessage(reason, 3f, ScreenMessageStyle.UPPER_LEFT); return false; }

            var m = best.def.mount;
            seat = best.FindChildRecursive(m.seat) ?? best.transform;
            Mount = best; Rider = kerbal;
            // The creature's own link to its rider, cleared again in Dismount.
            best.rider = kerbal;

            eva = kerbal.evaController;
            // Kinematic, non-colliding bodies keep physics from fighting Pin's repositioning and
            // from colliding with the mount.
            foreach (Part p in kerbal.parts)
                if (p.Rigidbody != null) { p.Rigidbody.isKinematic = true; p.Rigidbody.detectCollisions = false; }
            if (eva != null) eva.enabled = false;

            InputLockManager.SetControlLock(ControlTypes.EVA_INPUT | ControlTypes.SAS | ControlTypes.STAGING, LockId);
            // Warp is dropped to 1x here and again every frame by Update while the ride lasts.
            if (TimeWarp.CurrentRate > 1f) TimeWarp.SetRate(0, true, true);

            // Seated pose: find whichever Animation in the kerbal's model holds
            // the seated clip. The EVA module's own seated clip is tried first;
            // a name scan for "seat"/"sit" is the fallback when that clip isn't
            // on the model.
            kerbalAnim = null; seatedClip = null;
            string want = null;
            // Any exception while reading the EVA module's clip name is swallowed, leaving want
            // null so only the name scan is used.
            try { if (eva != null && eva.Animations != null && eva.Animations.seatIdle != null) want = eva.Animations.seatIdle.animationName; } catch { }
            foreach (var a in kerbal.rootPart.GetComponentsInChildren<Animation>(true))
            {
                // The preferred clip wins on the first Animation that holds it; otherwise the
                // first state on that Animation whose name contains "seat" or "sit".
                if (!string.IsNullOrEmpty(want) && a[want] != null) { kerbalAnim = a; seatedClip = want; break; }
                foreach (AnimationState st in a)
                    if (st.name.IndexOf("seat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        st.name.IndexOf("sit", StringComparison.OrdinalIgnoreCase) >= 0)
                    { kerbalAnim = a; seatedClip = st.name; break; }
                if (kerbalAnim != null) break;
            }
            // With no seated clip any Animation is still taken, so Stop freezes the walking pose
            // and the warning can list the available clip names.
            if (kerbalAnim == null) kerbalAnim = kerbal.rootPart.GetComponentInChildren<Animation>();
            if (kerbalAnim != null)
            {
                kerbalAnim.Stop();
                if (seatedClip != null)
                {
                    AnimationState st = kerbalAnim[seatedClip];
                    st.wrapMode = WrapMode.Loop;
                    // Layer 10 at full weight puts the loop above clips on lower layers.
                    st.layer = 10;
                    st.weight = 1f;
                    kerbalAnim.Play(seatedClip, PlayMode.StopAll);
                }
                else XenoLog.Warn("Mount: no seated clip on the kerbal (" + string.Join(", ", kerbalAnim.Cast<AnimationState>().Select(a => a.name).ToArray()) + ")");
            }

            ScreenMessages.PostScreenMessage("<color=#9CF0C8>" + kerbal.vesselName + " climbs onto the " + best.def.displayName + "!</color>", 4f, ScreenMessageStyle.UPPER_LEFT);
            // Climbing aboard also counts as observing the creature.
            if (XenoScenario.Instance != null)
                XenoScenario.Instance.RecordObservation(best.def, kerbal.vesselName, ScienceUtil.GetBiomedisplayName(best.body, best.biome), null);
            return true;
        }

        public void Dismount(bool announce = true)
        {
            // With no ride there is nothing to undo except a possibly lingering lock.
            if (Mount == null && Rider == null)
            {
                InputLockManager.RemoveControlLock(LockId);
                return;
            }
            var m = Mount; var r = Rider;
            // Cleared before anything else so Pin and Update stop acting on this ride at once.
            Mount = null; Rider = null;
            // Resetting input stops the creature carrying on with the last throttle and turn.
            if (m != null) { m.rider = null; m.input = default; }

            InputLockManager.RemoveControlLock(LockId);
            if (r == null) return;

            // On the ground the kerbal steps off to the side onto the terrain;
            // in the air the kerbal keeps the mount's velocity and falls.
            Vector3d pos = r.GetWorldPos3D();
            Vector3 vel = Vector3.zero;
            if (m != null)
            {
                // For a size 4 mount the kerbal lands 4 × 0.25 + 1.2 = 2.2 m along the mount's
                // right side.
                Vector3 hop = m.transform.right * (m.def.size * 0.25f + 1.2f);   // the hop-off side: out and away from it
                if (!m.airborne)
                {
                    double lat = r.mainBody.GetLatitude(pos + (Vector3d)hop), lon = r.mainBody.GetLongitude(pos + (Vector3d)hop);
                    double alt = Geo.Terrain(r.mainBody, lat, lon);
                    // On an ocean body a terrain height below sea level is raised to 0, then 0.8 m
                    // is added; for example terrain at -12 m puts the kerbal at 0.8 m.
                    pos = r.mainBody.GetWorldSurfacePosition(lat, lon, Math.Max(alt, r.mainBody.ocean ? 0 : alt) + 0.8);
                }
                else vel = m.transform.forward * m.speed + Geo.Up(m.body, m.WorldPos) * m.vSpeed;
            }
            // The position is set before the rigidbodies go dynamic again.
            r.SetPosition(pos);
            foreach (Part p in r.parts)
                if (p.Rigidbody != null)
                {
                    p.Rigidbody.isKinematic = false; p.Rigidbody.detectCollisions = true;
                    // On the ground vel is zero; in the air it is the mount's forward speed plus
                    // its vertical speed along local up.
                    p.Rigidbody.velocity = vel; p.Rigidbody.angularVelocity = Vector3.zero;
                }
            if (eva != null) eva.enabled = true;
            if (kerbalAnim != null && seatedClip != null) kerbalAnim.Stop(seatedClip);
            eva = null; kerbalAnim = null; seatedClip = null;
            if (announce) ScreenMessages.PostScreenMessage(r.vesselName + " hops off" + (m != null && m.airborne ? " — mid-air!" : "."), 3f, ScreenMessageStyle.UPPER_LEFT);
        }

        // --------- per-frame ---------

        void Update()
        {
            Vessel a = FlightGlobals.ActiveVessel;
            // While an IMGUI control has keyboard focus, no ride key is read.
            bool typing = GUIUtility.keyboardControl != 0;

            if (Rider == null)
            {
                if (!typing && a != null && a.isEVA && XenoSettings.MountKey != KeyCode.None
                    && Input.GetKeyDown(XenoSettings.MountKey) && !InputLockManager.IsLocked(ControlTypes.EVA_INPUT))
                    TryMount(a);
                return;
            }
            // A packed rider also ends the ride silently.
            if (Mount == null || Rider == null || Rider.packed) { Dismount(false); return; }
            if (TimeWarp.CurrentRate > 1f) TimeWarp.SetRate(0, true, true);

            // When another vessel is active, input is not read and the mount keeps whatever input
            // it last held.
            if (a != Rider) return;
            if (!typing)
            {
                if (XenoSettings.MountKey != KeyCode.None && Input.GetKeyDown(XenoSettings.MountKey))
                    { Dismount(true); return; }

                // The input is copied, edited and written back as a whole.
                RideInput ri = Mount.input;
                // W and S together cancel to 0, keeping throttle in -1..1; turn works the same way
                // with D and A.
                ri.throttle = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
                ri.turn = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
                ri.run = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                // Jump and attack are only ever set here, on the key-down frame, never cleared.
                if (Input.GetKeyDown(KeyCode.Space)) ri.jump = true;
                if (XenoSettings.RideAttackKey != KeyCode.None && Input.GetKeyDown(XenoSettings.RideAttackKey)) ri.attack = true;
                Mount.input = ri;
            }

            // keep the passenger seated; if anything stopped the seated clip,
            // play it again
            if (kerbalAnim != null && seatedClip != null && !kerbalAnim.IsPlaying(seatedClip))
                kerbalAnim.Play(seatedClip, PlayMode.StopAll);
        }

        /// <summary>
        /// Pinning after each physics step and again before each render keeps the kerbal on the
        /// seat whatever moved the mount in between.
        /// </summary>
        void FixedUpdate() { Pin(); }
        void LateUpdate() { Pin(); }

        void Pin()
        {
            if (Rider == null || Mount == null || seat == null) return;
            // The offset is turned into the seat's frame, but the kerbal's rotation follows the
            // mount's body, not the seat bone.
            Vector3 pos = seat.position + seat.rotation * Mount.def.mount.seatOffset;
            Quaternion rot = Mount.transform.rotation;
            Rider.SetPosition(pos);
            Rider.SetRotation(rot);
            foreach (Part p in Rider.parts)
                if (p.Rigidbody != null) { p.Rigidbody.velocity = Vector3.zero; p.Rigidbody.angularVelocity = Vector3.zero; }
        }

        /// <summary>
        /// Built on the first OnGUI call and reused after that.
        /// </summary>
        GUIStyle hud;

        void OnGUI()
        {
            if (Rider == null || Mount == null || FlightGlobals.ActiveVessel != Rider) return;
            if (hud == null)
                hud = new GUIStyle(HighLogic.Skin.box) { richText = true, alignment = TextAnchor.MiddleCenter, fontSize = 12, wordWrap = true };

            var m = Mount;
            string line;
            // The aloft HUD: airspeed, height, vertical speed, path angle,
            // flap stamina and stall state. Dive trades height for speed,
            // pull up trades it back.
            if (m.airborne)
            {
                string wings = "";
                if (m.def.flight != null)
                    for (int i = 0; i < m.def.flight.flapStamina; i++) wings += i < Mathf.FloorToInt(m.stamina) ? "●" : "○";
                // Only one state word shows, in the order stall, then overspeed, then diving.
                string state = m.Stalling ? "  <color=#FF6050><b>STALL</b></color>"
                             : m.Overspeed ? "  <color=#80D0FF><b>OVERSPEED</b></color>"
                             : m.Diving ? "  <color=#C0E0FF>diving</color>" : "";
                // The updraft note is added only when ridge lift exceeds 0.3.
                if (m.RidgeLift > 0.3f) state += $"  <color=#A0FFA0>updraft +{m.RidgeLift:F1}</color>";
                string speedCap = m.def.flight != null ? $" / {m.def.flight.maxSpeed:F0}" : "";
                line = $"<b>{m.def.displayName}</b> — airspeed {m.Airspeed:F0}{speedCap} m/s  {m.HeightAboveGround:F0} m above ground  {m.vSpeed:+0.0;-0.0} m/s vertical  path {m.PathAngle:+0;-0}°   flaps {wings}{state}\nW dive (trades height for speed) · S pull up / flare · A/D bank · Space flap · {XenoSettings.MountKey} dismount (you will fall!)";
            }
            else
                line = $"<b>{m.def.displayName}</b> — {m.speed:F1} m/s\nW/S move · A/D turn · Shift run{(m.IsFlyer ? " · Space take off" : "")}{(m.def.attack != null ? " · " + XenoSettings.RideAttackKey + " attack" : "")} · {XenoSettings.MountKey} dismount";

            // The box is wider in the air to fit the flight readout and sits 90 px above the
            // screen's bottom edge.
            float w = m.airborne ? 820f : 640f, h = 46f;
            GUI.Box(new Rect((Screen.width - w) / 2, Screen.height - h - 90, w, h), line, hud);

            if (m.def.mount.bags > 0 && Saddlebags.Instance != null)
            {
                // The button sits 8 px right of the HUD box, at the same height.
                if (GUI.Button(new Rect((Screen.width + w) / 2 + 8, Screen.height - h - 90, 110, h), "Saddlebags"))
                    Saddlebags.Instance.Open(Rider, m);
            }
        }
    }
}
