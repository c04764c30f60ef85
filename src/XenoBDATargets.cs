/*
 * Start reads settings and either disables the component or hooks save stripping, starts a one-off
 * sweep of leftover proxy vessels, and schedules Tick once a second after two seconds. Tick finds
 * loaded vessels that carry MissileFire and ranks hostile creatures by distance to the nearest of
 * them. It keeps the closest MaxTargets, kills the rest and spawns at most two new proxies per
 * call. LateUpdate samples each creature's body-local position and velocity, and FixedUpdate moves
 * the matching proxy vessel using those samples. GPS targets are refreshed on every second Tick;
 * ProceduralLook separately parses procedural appearance settings with clamped counts.
 */
namespace Daltarex
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    // Hostile creatures close to armed vessels get an invisible stand-in vessel (a single "xenoBDATarget" part
    // carrying MissileFire on its own team) that follows the creature, so BDArmory can scan, lock and fire at it.
    // Large or hostile creatures are also published as GPS targets.
    [KSPAddon((KSPAddon.Startup)7, false)]
    public class XenoBDATargets : MonoBehaviour
    {
        /// <summary>
        /// Used both to build the proxy part in Spawn and to recognise proxies in live vessels,
        /// proto snapshots and saved VESSEL nodes.
        /// </summary>
        public const string PartName = "xenoBDATarget";
        public const string TeamName = "Xenofauna";
        /// <summary>
        /// Prefixes proxy vessel names and GPS target names, and is the key under which GPS targets
        /// are replaced.
        /// </summary>
        public const string NamePrefix = "Xeno: ";

        /// <summary>
        /// Cycles 0,1,0,1 in Tick, so GPS runs on every second Tick.
        /// </summary>
        int tick;

        static bool settingsRead;

        /// <summary>
        /// Every XENO_BDA_TARGETS node is applied in turn, so a later node overrides an earlier
        /// one; MaxTargets is then clamped to 0..32, and 0 stops all spawning because Tick requires
        /// MaxTargets &gt; 0.
        /// </summary>
        static void ReadSettings() { foreach (var n in GameDatabase.Instance.GetConfigNodes("XENO_BDA_TARGETS")) { n.TryGetValue("maxTargets", ref MaxTargets); n.TryGetValue("range", ref Range); n.TryGetValue("gpsRange", ref GpsRange); n.TryGetValue("gpsMinSize", ref GpsMinSize); } MaxTargets = Mathf.Clamp(MaxTargets, 0, 32); }
        /// <summary>
        /// Range and GpsRange are distances in world metres; GpsMinSize is compared against the
        /// definition's size.
        /// </summary>
        public static int MaxTargets = 8; public static float Range = 6000f, GpsRange = 40000f, GpsMinSize = 25f;

        /// <summary>
        /// Static so that Find and IsProxy work without an instance; Spawn adds entries, Kill
        /// removes them and OnDestroy clears the map.
        /// </summary>
        static readonly Dictionary<Guid, Proxy> byVessel = new Dictionary<Guid, Proxy>();
        public static Proxy Find(Vessel v) { return v != null && byVessel.Count > 0 && byVessel.TryGetValue(v.id, out Proxy p) ? p : null; }
        /// <summary>
        /// A tracked proxy matches at once; otherwise the root part name decides when part info
        /// exists, and only without it does the check use the name prefix plus a proto part
        /// snapshot named PartName.
        /// </summary>
        public static bool IsProxy(Vessel v) { if (v == null) return false; if (Find(v) != null) return true; return v.rootPart != null && v.rootPart.partInfo != null ? v.rootPart.partInfo.name == PartName : v.vesselName != null && v.vesselName.StartsWith(NamePrefix) && HasProxyPart(v.protoVessel); }
        static bool HasProxyPart(ProtoVessel pv) { return pv != null && pv.protoPartSnapshots != null && pv.protoPartSnapshots.Any(s => s.partName == PartName); }

        /// <summary>
        /// Per-creature record linking health, controller and vessel; lp and lv are the body-local
        /// position and smoothed velocity, heat and rcs the signature values, and ready is set once
        /// Setup has run on the loaded parts.
        /// </summary>
        public class Proxy
        {
            public CreatureHealth h;
            public CreatureController c;
            public Vessel v;
            public float heat, rcs;
            public bool ready;
            public Vector3 lp, lv;
            public float born;

            public bool Airborne { get { return c != null && (c.airborne || c.def.habitat == Habitat.Air); } }
            public bool Splashed { get { return c != null && (c.Swimming || c.def.habitat == Habitat.Water); } }
            public bool Underwater { get { return c != null && c.def.habitat == Habitat.Underwater; } }
            /// <summary>
            /// -1 means "not sampled yet": FixedUpdate does not move the vessel until LateUpdate
            /// has sampled, and LateUpdate computes a velocity only from the second sample onward.
            /// </summary>
            public float sampleT = -1f;
        }

        /// <summary>
        /// Kept in step with the static byVessel map; both change only in Spawn, Kill and
        /// OnDestroy.
        /// </summary>
        readonly Dictionary<CreatureHealth, Proxy> byCreature = new Dictionary<CreatureHealth, Proxy>();
        /// <summary>
        /// Time of the last failed spawn, or of a lost proxy vessel whose creature still lived;
        /// Tick skips respawning such a creature for 20 s.
        /// </summary>
        readonly Dictionary<CreatureHealth, float> failedAt = new Dictionary<CreatureHealth, float>();
        /// <summary>
        /// Keeps a creature's GPS name fixed while it stays listed, so names don't swap between
        /// refreshes.
        /// </summary>
        readonly Dictionary<CreatureHealth, string> gpsNames = new Dictionary<CreatureHealth, string>();
        /// <summary>
        /// Both lists are rebuilt by FindArmed on every Tick.
        /// </summary>
        readonly List<Vector3d> armed = new List<Vector3d>();
        readonly List<object> armedTeams = new List<object>();

        void Start()
        {
            ReadSettings();
            // Without the part or active targeting the component disables itself, which also stops
            // LateUpdate and FixedUpdate; the warning is logged only when BDArmory itself is
            // present.
            if (!BDArmoryCompat.TargetingActive || PartLoader.getPartInfoByName(PartName) == null)
            {
                if (BDArmoryCompat.Active)
                    XenoLog.Warn("BDArmory creature targeting off: " + (PartLoader.getPartInfoByName(PartName) == null ? "part xenoBDATarget not loaded" : "sensor patches missing"));
                enabled = false;
                return;
            }
            GameEvents.onGameStateSave.Add(StripSave);
            StartCoroutine(Sweep());
            InvokeRepeating("Tick", 2f, 1f);
        }

        void OnDestroy()
        {
            GameEvents.onGameStateSave.Remove(StripSave);
            // Iterates a copy because Kill removes entries from byCreature.
            foreach (var p in byCreature.Values.ToList()) Kill(p);
            byCreature.Clear();
            byVessel.Clear();
            ClearGps();
        }

        // remove stand-in vessels that are not ours (e.g. loaded from an older save)
        IEnumerator Sweep()
        {
            while (!FlightGlobals.ready) yield return null;
            yield return new WaitForSeconds(0.5f);
            FlightState fs = HighLogic.CurrentGame != null ? HighLogic.CurrentGame.flightState : null;
            int n = 0;
            if (fs != null)
                foreach (ProtoVessel pv in fs.protoVessels.ToList())
                {
                    // Skips vessels without the proxy part and proxies this component tracks.
                    if (!HasProxyPart(pv) || Find(pv.vesselRef) != null) continue;
                    // A loaded vessel that isn't active is destroyed with Die; the active vessel
                    // or an unloaded one is instead dropped from the flight state's proto list,
                    // which is why that list is iterated as a copy.
                    if (pv.vesselRef != null && pv.vesselRef != FlightGlobals.ActiveVessel) pv.vesselRef.Die();
                    else fs.protoVessels.Remove(pv);
                    n++;
                }
            if (n > 0)
                XenoLog.Info("BDArmory targeting: removed " + n + " stale creature stand-in vessel(s).");
            // Clears GPS targets left under the prefix before any fresh refresh.
            ClearGps();
        }

        // never save a stand-in vessel
        void StripSave(ConfigNode root)
        {
            try
            {
                // Accepts the FLIGHTSTATE node either at the root or nested under GAME.
                ConfigNode fs = root.GetNode("FLIGHTSTATE") ?? (root.GetNode("GAME") != null ? root.GetNode("GAME").GetNode("FLIGHTSTATE") : null);
                if (fs == null) return;
                foreach (ConfigNode vn in fs.GetNodes("VESSEL"))
                    if (vn.GetNodes("PART").Any(pn => pn.GetValue("name") == PartName))
                        fs.RemoveNode(vn);
            }
            catch (Exception e) { XenoLog.Warn("BDArmory targeting save strip: " + e.Message); }
        }

        // a creature is a combat target if its definition says so, or (auto) if it can hurt something
        public static bool Hostile(LifeformDef d)
        {
            // A null setting counts as "auto" and comparison ignores case; any value other than
            // "never" or "always" also falls through to the auto rules.
            string mode = (d.bdaTarget ?? "auto").ToLowerInvariant();
            if (mode == "never") return false;
            if (mode == "always") return true;
            // An attack alone makes a creature hostile only when territorial; aggro, spores, grab
            // or stomp each suffice on their own.
            return d.aggro != null || d.spores != null || d.grab != null || d.stomp != null || (d.attack != null && d.temperament == Temperament.Territorial);
        }

        // loaded armed vessels (checked by module NAME)
        void FindArmed()
        {
            armed.Clear(); armedTeams.Clear();
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                // Proxies are skipped because their own part carries MissileFire and would
                // otherwise count as armed vessels, pulling creatures toward each other's proxies.
                if (v == null || Find(v) != null || IsProxy(v)) continue;
                PartModule mf = null;
                foreach (Part part in v.parts)
                {
                    foreach (PartModule m in part.Modules)
                        if (m.moduleName == "MissileFire") { mf = m; break; }
                    if (mf != null) break;
                }
                if (mf == null) continue;
                armed.Add(v.CoM);
                object team = BDArmoryCompat.TeamOf(mf);
                // Teams are collected without duplicates and without nulls, and later passed to
                // the GPS update.
                if (team != null && !armedTeams.Contains(team)) armedTeams.Add(team);
            }
        }

        /// <summary>
        /// Squared distance avoids a square root; with no armed vessels it returns double.MaxValue,
        /// which no limit passes.
        /// </summary>
        double NearestArmedSqr(Vector3d pos)
        {
            double best = double.MaxValue;
            for (int i = 0; i < armed.Count; i++) { double d = (armed[i] - pos).sqrMagnitude; if (d < best) best = d; }
            return best;
        }

        void Tick()
        {
            try
            {
                if (!FlightGlobals.ready || FlightGlobals.ActiveVessel == null) return;
                // Switching away happens first so the rest of Tick runs with a real active vessel.
                if (IsProxy(FlightGlobals.ActiveVessel)) LeaveProxy();
                FindArmed();
                CelestialBody body = FlightGlobals.currentMainBody;

                // drop stand-ins whose creature is gone or whose vessel was lost (the latter is retried later)
                foreach (Proxy p in byCreature.Values.ToList())
                {
                    // Death, a body change or being ridden all end a creature's proxy.
                    bool gone = p.h == null || p.h.Dead || p.c == null || p.c.body != body || p.c.Ridden;
                    bool lost = p.v == null || p.v.state == Vessel.State.DEAD;
                    if (gone || lost)
                    {
                        // Only a lost vessel with a still-valid creature records a failure, so
                        // respawning waits 20 s.
                        if (lost && !gone) failedAt[p.h] = Time.time;
                        Kill(p);
                    }
                }

                var want = new List<KeyValuePair<CreatureHealth, double>>();
                if (armed.Count > 0 && MaxTargets > 0)
                    foreach (CreatureHealth h in XenoCombat.Living)
                    {
                        if (h == null || h.Dead || h.creature == null || h.creature.body != body || h.creature.Ridden) continue;
                        if (!Hostile(h.creature.def)) continue;
                        // With Range 6000 a new proxy needs a creature within 6000 m of an armed
                        // vessel, while an existing one survives up to 6900 m.
                        double limit = byCreature.ContainsKey(h) ? Range * 1.15 : Range; // hysteresis — no flip at the edge
                        double dsq = NearestArmedSqr(h.Centre);
                        if (dsq < limit * limit) want.Add(new KeyValuePair<CreatureHealth, double>(h, dsq));
                    }
                // Ascending squared distance, so Take(MaxTargets) keeps the nearest; with
                // MaxTargets 8 and 12 candidates the four farthest lose their proxies even if they
                // already had one.
                want.Sort((a, b) => a.Value.CompareTo(b.Value));
                var survivors = new HashSet<CreatureHealth>(want.Take(MaxTargets).Select(kv => kv.Key));
                foreach (Proxy p in byCreature.Values.ToList())
                    if (!survivors.Contains(p.h)) Kill(p);

                // at most two new spawns per tick so a fresh swarm doesn't pop in all at once
                int spawned = 0;
                foreach (CreatureHealth h in survivors)
                {
                    // Creatures past the first two new spawns wait for a later Tick, when they are
                    // still ordered by distance.
                    if (byCreature.ContainsKey(h) || spawned >= 2) continue;
                    float last; if (failedAt.TryGetValue(h, out last) && Time.time - last < 20f) continue; // retry quietly later
                    // A failed spawn is timestamped so the 20 s wait above applies.
                    if (Spawn(h)) spawned++; else failedAt[h] = Time.time;
                }

                // Team and hiding are reapplied every Tick for ready, loaded proxies.
                foreach (Proxy p in byCreature.Values)
                    if (p.ready && p.v != null && p.v.loaded)
                    { KeepTeam(p); Hide(p.v); }

                // Assignment and test in one step: tick alternates 1,0 and GPS runs when it
                // returns to 0.
                if ((tick = (tick + 1) % 2) == 0) UpdateGps(body);
            }
            catch (Exception e) { XenoLog.Warn("BDArmory targeting: " + e.Message); }
        }

        // the vessel itself unloads (saved) once it is more than this far from the player
        static VesselRanges Ranges()
        {
            var r = new VesselRanges();
            // With Range 6000, 6000·1.15 + 3000 = 9900 is raised to the 12000 floor, giving unpack
            // 12000, pack 12500, load 14500 and unload 15000 in every situation.
            float d = Mathf.Max(Range * 1.15f + 3000f, 12000f);
            foreach (VesselRanges.Situation s in new[] { r.prelaunch, r.landed, r.splashed, r.flying, r.subOrbital, r.orbit, r.escaping })
            { s.load = d + 2500f; s.unload = d + 3000f; s.unpack = d; s.pack = d + 500f; }
            return r;
        }

        bool Spawn(CreatureHealth h)
        {
            try
            {
                CreatureController c = h.creature;
                CelestialBody body = c.body;
                Vector3d pos = h.Centre;
                // The creature's centre, in body coordinates, becomes the vessel node's position.
                double lat = body.GetLatitude(pos), lon = body.GetLongitude(pos), alt = body.GetAltitude(pos);
                // The single part needs a flight id unique within the current flight state.
                uint fid = ShipConstruction.GetUniqueFlightID(HighLogic.CurrentGame.flightState);
                ConfigNode[] parts = { ProtoVessel.CreatePartNode(PartName, fid, null) };

                double ut = Planetarium.GetUniversalTime();
                Vector3d rvel = body.getRFrmVel(pos);
                Orbit o = new Orbit();
                // The orbit is built from the centre and the body's rotating-frame velocity at
                // that point, with xzy swizzles as KSP Orbit state vectors expect.
                o.UpdateFromStateVectors((pos - body.position).xzy, rvel.xzy, body, ut);

                ConfigNode discovery = ProtoVessel.CreateDiscoveryNode(DiscoveryLevels.Owned, UntrackedObjectClass.A, double.PositiveInfinity, double.PositiveInfinity);
                ConfigNode vn = ProtoVessel.CreateVesselNode(NamePrefix + c.def.displayName, VesselType.Unknown, o, 0, parts, discovery);
                // Written as flying, neither landed nor splashed, with an explicit lat/lon/alt, so
                // the vessel appears at the creature instead of on the ground.
                vn.SetValue("sit", "FLYING", true);
                vn.SetValue("landed", "False", true);
                vn.SetValue("splashed", "False", true);
                vn.SetValue("lat", lat.ToString("R"), true);
                vn.SetValue("lon", lon.ToString("R"), true);
                vn.SetValue("alt", alt.ToString("R"), true);
                vn.SetValue("hgt", "-1", true);
                vn.SetValue("landedAt", "", true);
                vn.SetValue("prst", "False", true);

                // A null result or null vesselRef returns false, and Tick then records the failure
                // time.
                ProtoVessel pv = HighLogic.CurrentGame.AddVessel(vn);
                Vessel v = pv != null ? pv.vesselRef : null;
                if (v == null) return false;
                // Ranges are set only after the vessel exists.
                v.vesselRanges = Ranges();

                LifeformDef def = c.def;
                // Defaults: heat 330 K; rcs 0.12·size², clamped to 0.2..800 — size 10 gives 12,
                // size 1 gives 0.2 and size 100 is capped at 800.
                var proxy = new Proxy { h = h, c = c, v = v,
                    born = Time.time,
                    heat = def.bdaHeat > 0f ? def.bdaHeat : 330f,
                    rcs = def.bdaRCS > 0f ? def.bdaRCS : Mathf.Clamp(0.12f * def.size * def.size, 0.2f, 800f) };
                // Both maps must be set here, since Kill removes the proxy from each.
                byCreature[h] = proxy;
                byVessel[v.id] = proxy;
                XenoLog.Dbg("BDArmory target stand-in for " + def.displayName + " (rcs " + proxy.rcs.ToString("F1") + " m², heat " + proxy.heat.ToString("F0") + " K)");
                return true;
            }
            catch (Exception e)
            {
                XenoLog.Warn("BDArmory targeting: stand-in spawn failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes the proxy from both maps; the vessel is destroyed unless already dead or active,
        /// and any exception from Die is swallowed so cleanup continues.
        /// </summary>
        void Kill(Proxy p)
        {
            if (p.h != null) byCreature.Remove(p.h);
            if (p.v != null) { byVessel.Remove(p.v.id); try { if (p.v.state != Vessel.State.DEAD && p.v != FlightGlobals.ActiveVessel) p.v.Die(); } catch { } }
        }

        // strip the part back to an invisible, indestructible mark; BDA scan/lock code iterates parts and must keep seeing something
        void Setup(Proxy p)
        {
            Vessel v = p.v;
            // ready stays false, so FixedUpdate calls Setup again on a later step.
            if (v.parts == null || v.parts.Count == 0) return; // not loaded yet
            foreach (Part part in v.parts)
            {
                foreach (Renderer r in part.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                foreach (Collider c in part.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                foreach (CollisionEnhancer ce in part.GetComponentsInChildren<CollisionEnhancer>(true)) ce.enabled = false;
                // Huge crash and heat limits keep the part alive under the temperature FixedUpdate
                // forces on it each step and through any impact.
                part.crashTolerance = 1e6f;
                part.maxTemp = 1e5;
                part.skinMaxTemp = 1e5;
                part.explosionPotential = 0f;
                part.SetHighlightType(Part.HighlightType.Disabled);
            }
            // Hides the proxy's orbit line and map icons.
            if (v.orbitRenderer != null) { v.orbitRenderer.drawIcons = OrbitRendererBase.DrawIcons.NONE; v.orbitRenderer.drawMode = OrbitRendererBase.DrawMode.OFF; }
            // The team is assigned before ready is set, so the first move already carries the
            // creature team.
            KeepTeam(p);
            p.ready = true;
        }

        // keep renderers and colliders off
        static void Hide(Vessel v)
        {
            // Writes only to components that were turned back on, re-hiding anything re-enabled
            // since Setup.
            foreach (Part part in v.parts)
            {
                foreach (Renderer r in part.GetComponentsInChildren<Renderer>(true)) if (r.enabled) r.enabled = false;
                foreach (Collider c in part.GetComponentsInChildren<Collider>(true)) if (c.enabled) c.enabled = false;
                foreach (CollisionEnhancer ce in part.GetComponentsInChildren<CollisionEnhancer>(true)) if (ce.enabled) ce.enabled = false;
            }
        }

        // a stand-in must never stay the active vessel; switch to the nearest real one
        static void LeaveProxy()
        {
            // Prefers the nearest loaded vessel that isn't a proxy, debris or flag.
            Vessel a = FlightGlobals.ActiveVessel; Vessel best = null; double bd = double.MaxValue;
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || v == a || IsProxy(v) || v.vesselType == VesselType.Debris || v.vesselType == VesselType.Flag) continue;
                double d = (v.CoM - a.CoM).sqrMagnitude;
                if (d < bd) { bd = d; best = v; }
            }
            // Otherwise takes the first vessel in the full list that isn't a proxy, flag or space
            // object; with none found, nothing switches.
            if (best == null)
                foreach (Vessel v in FlightGlobals.Vessels)
                    if (v != null && !IsProxy(v) && v.vesselType != VesselType.Flag && v.vesselType != VesselType.SpaceObject) { best = v; break; }
            if (best != null) { XenoLog.Warn("BDArmory targeting: a creature stand-in became the active vessel; switching back to " + best.vesselName); FlightGlobals.ForceSetActiveVessel(best); }
        }

        // keep the stand-in's MissileFire on the creature team
        void KeepTeam(Proxy p)
        {
            // Applied to every MissileFire module on every part of the proxy.
            foreach (Part part in p.v.parts)
                foreach (PartModule m in part.Modules)
                    if (m.moduleName == "MissileFire")
                        BDArmoryCompat.EnsureTeam(m, TeamName);
        }

        // sample each creature's body-local position and smooth its velocity
        void LateUpdate()
        {
            float now = Time.time;
            foreach (Proxy p in byCreature.Values)
            {
                if (p.h == null || p.c == null || p.c.body == null) continue;
                // Sampling in body-local space keeps the body's own rotation from being read as
                // creature motion.
                Vector3 lp = p.c.body.transform.InverseTransformPoint(p.h.Centre);
                if (p.sampleT >= 0f)
                {
                    float dt = now - p.sampleT;
                    if (dt > 0.0001f)
                    {
                        Vector3 v = (lp - p.lp) / dt;
                        // implausible jump — discard it
                        if ((lp - p.lp).sqrMagnitude > 40000f || v.sqrMagnitude > 600f * 600f) v = Vector3.zero;
                        // Exponential smoothing: each sample moves lv halfway, e.g. a stored 10
                        // and a sample of 20 give 15.
                        p.lv = Vector3.Lerp(p.lv, v, 0.5f);
                    }
                }
                p.lp = lp;
                p.sampleT = now;
            }
        }

        // move each loaded stand-in onto the creature's extrapolated position and velocity
        void FixedUpdate()
        {
            foreach (Proxy p in byCreature.Values)
            {
                Vessel v = p.v;
                if (v == null || !v.loaded || p.c == null) continue;
                if (!p.ready) { Setup(p); if (!p.ready) continue; }
                if (p.sampleT < 0f) continue;
                CelestialBody body = p.c.body;
                // Extrapolation is bounded to 0.1 s back and 0.25 s forward from the last sample.
                float dt = Mathf.Clamp(Time.fixedTime - p.sampleT, -0.1f, 0.25f);
                var wp = (Vector3d)body.transform.TransformPoint(p.lp + p.lv * dt);
                // A packed vessel gets only lat/lon/alt; velocity and parts are left alone.
                if (v.packed)
                {
                    v.latitude = body.GetLatitude(wp); v.longitude = body.GetLongitude(wp); v.altitude = body.GetAltitude(wp);
                    continue;
                }
                var wv = (Vector3d)body.transform.TransformVector(p.lv);
                // Rotating-frame velocity is added only when body.inverseRotation is false.
                Vector3d rv = body.inverseRotation ? Vector3d.zero : body.getRFrmVel(wp);
                v.SetPosition(wp);
                // World velocity is the creature's velocity plus surface rotation, minus the
                // Krakensbane frame velocity.
                v.SetWorldVelocity(wv + rv - Krakensbane.GetFrameVelocity());
                foreach (Part part in v.parts)
                {
                    // Angular velocity is zeroed so the part never spins.
                    if (part.rb != null) part.rb.angularVelocity = Vector3.zero;
                    part.skinTemperature = p.heat; part.temperature = p.heat; // heat sources — BDA's thermal signature reads both
                }
            }
        }

        void ClearGps()
        {
            gpsNames.Clear();
            // An empty list replaces every target under the prefix, clearing them.
            if (BDArmoryCompat.GpsAvailable) BDArmoryCompat.SetGpsTargets(NamePrefix, new List<KeyValuePair<string, Vector3d>>(), null);
        }

        void UpdateGps(CelestialBody body)
        {
            if (!BDArmoryCompat.GpsAvailable) return;
            Vector3d origin = FlightGlobals.ActiveVessel.CoM;
            var targets = new List<KeyValuePair<string, Vector3d>>();
            var seen = new HashSet<CreatureHealth>();
            foreach (CreatureHealth h in XenoCombat.Living)
            {
                if (h == null || h.Dead || h.creature == null || h.creature.body != body) continue;
                LifeformDef d = h.creature.def;
                // A non-negative bdaGPS decides explicitly, with only 1 meaning include; a
                // negative one falls back to size ≥ GpsMinSize together with Hostile.
                if (!(d.bdaGPS >= 0 ? d.bdaGPS == 1 : d.size >= GpsMinSize && Hostile(d))) continue;
                // Distance is measured from the active vessel's centre of mass.
                if ((h.Centre - (Vector3)origin).sqrMagnitude > GpsRange * GpsRange) continue;
                string name;
                if (!gpsNames.TryGetValue(h, out name))
                {
                    int i = 1; string b = NamePrefix + d.displayName; name = b;
                    while (gpsNames.Values.Contains(name)) name = b + " " + (++i);
                    gpsNames[h] = name;
                }
                seen.Add(h);
                Vector3d wp = h.Centre;
                targets.Add(new KeyValuePair<string, Vector3d>(name, new Vector3d(
                    body.GetLatitude(wp), body.GetLongitude(wp), body.GetAltitude(wp))));
            }
            // Names of creatures not listed this round are released and may be reused.
            foreach (CreatureHealth h in gpsNames.Keys.ToList()) if (!seen.Contains(h)) gpsNames.Remove(h);
            BDArmoryCompat.SetGpsTargets(NamePrefix, targets, armedTeams);
        }
    }

    public class ProceduralLook
    {
        public BodyPlan bodyPlan = BodyPlan.Quadruped;
        public Color color = new Color(0.55f, 0.5f, 0.4f);
        public Color accentColor = new Color(0.3f, 0.25f, 0.2f);
        public Color glowColor = Color.black;
        public float bodyLength = 1f, bodyWidth = 0.45f, legLength = 0.5f, headSize = 0.3f, tailLength = 0.5f, wingSpan = 2f;
        public int segments = 8, eyes = 2;

        /// <summary>
        /// Unlike ModelInfo.Parse, a null node returns defaults instead of null.
        /// </summary>
        public static ProceduralLook Parse(ConfigNode n)
        {
            var l = new ProceduralLook();
            if (n == null) return l;
            string bp = n.GetValue("bodyPlan");
            // ParseEnum falls back to Quadruped when the text doesn't match.
            if (!string.IsNullOrEmpty(bp)) l.bodyPlan = XenoDatabase.ParseEnum(bp, BodyPlan.Quadruped);
            n.TryGetValue("color", ref l.color);
            n.TryGetValue("accentColor", ref l.accentColor);
            n.TryGetValue("glowColor", ref l.glowColor);
            n.TryGetValue("bodyLength", ref l.bodyLength);
            n.TryGetValue("bodyWidth", ref l.bodyWidth);
            n.TryGetValue("legLength", ref l.legLength);
            n.TryGetValue("headSize", ref l.headSize);
            n.TryGetValue("tailLength", ref l.tailLength);
            n.TryGetValue("wingSpan", ref l.wingSpan);
            n.TryGetValue("segments", ref l.segments);
            n.TryGetValue("eyes", ref l.eyes);
            // Segments end up in 2..24 and eyes in 0..8 whatever the config says.
            l.segments = Mathf.Clamp(l.segments, 2, 24);
            l.eyes = Mathf.Clamp(l.eyes, 0, 8);
            return l;
        }
    }
}
