// Stand-in (game mod BDArmory): teams, the weapon manager (MissileFire), target info with radar signature and flight state,
// radar and heat sensors, and GPS target lists.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BDArmory.Bullets;
using BDArmory.Competition;
using BDArmory.Targeting;
using UnityEngine;

namespace BDArmory.Competition
{
    /// A team, one object per name (so it can key dictionaries); equal by name.
    public class BDTeam
    {
        public string Name;
        public bool Neutral;
        static readonly Dictionary<string, BDTeam> all = new Dictionary<string, BDTeam>();
        BDTeam(string name) { Name = name; Neutral = name == "Neutral"; }
        public static BDTeam Get(string name)
        {
            name = string.IsNullOrEmpty(name) ? "Neutral" : name;
            BDTeam t;
            if (!all.TryGetValue(name, out t)) all[name] = t = new BDTeam(name);
            return t;
        }
        public bool IsEnemy(BDTeam other) { return other != null && !Neutral && !other.Neutral && other.Name != Name; }
        public override bool Equals(object obj) { var o = obj as BDTeam; return o != null && o.Name == Name; }
        public override int GetHashCode() { return Name.GetHashCode(); }
        public override string ToString() { return Name; }
    }
}

namespace BDArmory.Control
{
    /// The weapon manager part module: team, guard mode, and a gun it can fire.
    public class MissileFire : PartModule
    {
        [KSPField(isPersistant = true)] public string teamString = "A";
        [KSPField(isPersistant = true, guiName = "Guard Mode")] public bool guardMode;
        [KSPField] public float gunCaliber = 20f;
        [KSPField] public float gunBulletMass = 0.1f;
        [KSPField] public float gunMuzzleVelocity = 1000f;

        public BDTeam Team { get { return BDTeam.Get(teamString); } set { teamString = value != null ? value.Name : "Neutral"; } }

        public void SetTeamByName(string teamName)
        {
            teamString = string.IsNullOrEmpty(teamName) ? "Neutral" : teamName;
            Debug.Log("[BDArmory] " + (vessel != null ? vessel.vesselName : "weapon manager") + " is on team " + teamString);
        }

        [KSPEvent(guiActive = true, guiName = "Toggle Guard Mode")]
        public void ToggleGuardMode() { guardMode = !guardMode; }

        /// Host: fires the gun from this part at a world point.
        public PooledBullet FireAt(Vector3 worldTarget)
        {
            Vector3 from = part != null ? part.transform.position : transform.position;
            Vector3 dir = worldTarget - from;
            return PooledBullet.FireAt(from + dir.normalized * 2f, dir, vessel, gunCaliber, gunBulletMass, gunMuzzleVelocity);
        }
    }
}

namespace BDArmory.Targeting
{
    /// What sensors know of a vessel: its radar signature and flight state. Sits on the vessel's GameObject.
    public class TargetInfo : MonoBehaviour
    {
        public float radarBaseSignature = -1f;
        public float radarModifiedSignature = -1f;
        public float radarRCSReducedSignature = -1f;
        public float[] radarSignatureMatrix;
        public bool radarBaseSignatureNeedsUpdate = true;
        public bool radarSignatureMatrixNeedsUpdate = true;
        public float radarLockbreakFactor = 1f;

        Vessel vessel;
        public Vessel Vessel { get { return vessel != null ? vessel : (vessel = GetComponent<Vessel>()); } set { vessel = value; } }
        public BDTeam Team { get { var wm = WeaponManager; return wm != null ? wm.Team : null; } }

        public BDArmory.Control.MissileFire WeaponManager
        {
            get
            {
                Vessel v = Vessel;
                if (v == null) return null;
                foreach (Part p in v.parts)
                    foreach (PartModule m in p.Modules)
                        if (m is BDArmory.Control.MissileFire) return (BDArmory.Control.MissileFire)m;
                return null;
            }
        }

        public bool isLandedOrSurfaceSplashed
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { Vessel v = Vessel; return v != null && (v.Landed || v.Splashed); }
        }
        public bool isFlying
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { Vessel v = Vessel; return v != null && !v.Landed && !v.Splashed; }
        }
        public bool isSplashed
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { Vessel v = Vessel; return v != null && v.Splashed; }
        }
        public bool isUnderwater
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { Vessel v = Vessel; return v != null && v.altitude < -5.0; }
        }

        public static TargetInfo For(Vessel v)
        {
            if (v == null) return null;
            TargetInfo ti = v.GetComponent<TargetInfo>();
            if (ti == null) { ti = v.gameObject.AddComponent<TargetInfo>(); ti.vessel = v; }
            return ti;
        }
    }

    /// A GPS target: coordinates (latitude, longitude, altitude) on the current body and a name.
    public class GPSTargetInfo
    {
        public Vector3d gpsCoordinates;
        public string name;
        public Vessel gpsVessel;
        public GPSTargetInfo(Vector3d coords, string name, Vessel vessel = null) { gpsCoordinates = coords; this.name = name; gpsVessel = vessel; }
        public Vector3d worldPos
        {
            get
            {
                if (gpsVessel != null) return gpsVessel.GetWorldPos3D();
                CelestialBody b = FlightGlobals.currentMainBody;
                return b != null ? b.GetWorldSurfacePosition(gpsCoordinates.x, gpsCoordinates.y, gpsCoordinates.z) : gpsCoordinates;
            }
        }
        public override string ToString() { return name + " (" + gpsCoordinates.x.ToString("F4") + ", " + gpsCoordinates.y.ToString("F4") + ", " + gpsCoordinates.z.ToString("F0") + ")"; }
    }
}

namespace BDArmory.Radar
{
    public static class RadarUtils
    {
        /// Radar cross section of a vessel in m²: 5 per part plus 10 per tonne. Fills (and returns) its TargetInfo.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TargetInfo GetVesselRadarCrossSection(Vessel v, bool force = false)
        {
            TargetInfo ti = TargetInfo.For(v);
            if (ti == null) return null;
            if (force || ti.radarBaseSignatureNeedsUpdate || ti.radarBaseSignature < 0f)
            {
                float rcs = 0f;
                foreach (Part p in v.parts) if (p != null) rcs += 5f + 10f * p.mass;
                ti.radarBaseSignature = rcs;
                ti.radarModifiedSignature = rcs;
                ti.radarRCSReducedSignature = rcs;
                ti.radarLockbreakFactor = 1f;
                ti.radarBaseSignatureNeedsUpdate = false;
                ti.radarSignatureMatrixNeedsUpdate = false;
            }
            return ti;
        }

        /// The signature seen from a position (the stand-in ignores the aspect).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetVesselRadarSignatureAtAspect(TargetInfo ti, Vector3 referencePosition)
        {
            if (ti == null) return 0f;
            if (ti.radarModifiedSignature < 0f && ti.Vessel != null) GetVesselRadarCrossSection(ti.Vessel);
            return Mathf.Max(0f, ti.radarModifiedSignature);
        }

        /// Host: the signature a radar at `from` reads for a vessel (cross section, then the aspect query).
        public static float Scan(Vessel v, Vector3 from)
        {
            return GetVesselRadarSignatureAtAspect(GetVesselRadarCrossSection(v), from);
        }
    }
}

namespace BDArmory.UI
{
    /// Forgets the rounds, explosions and GPS targets of an earlier start (in the same process).
    [KSPAddon(KSPAddon.Startup.Instantly, false)]
    public class BDArmoryStart : MonoBehaviour
    {
        void Awake() { PooledBullet.Fired.Clear(); BDArmory.FX.ExplosionFx.Made.Clear(); BDATargetManager.GPSTargets.Clear(); }
    }

    public static class BDATargetManager
    {
        /// GPS targets per team.
        public static Dictionary<BDTeam, List<GPSTargetInfo>> GPSTargets = new Dictionary<BDTeam, List<GPSTargetInfo>>();

        /// The hottest part of a vessel and its temperature (K).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Tuple<float, Part> GetVesselHeatSignature(Vessel v, Vector3 sensorPosition = default(Vector3), float frontAspectModifier = 1f)
        {
            float heat = 0f; Part hottest = null;
            if (v != null)
                foreach (Part p in v.parts)
                {
                    if (p == null) continue;
                    float t = (float)Math.Max(p.temperature, p.skinTemperature);
                    if (hottest == null || t > heat) { heat = t; hottest = p; }
                }
            return Tuple.Create(heat, hottest);
        }

        /// The heat a seeker locks on: the hottest part's temperature.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetVesselHeatTarget(Vessel v, Vector3 sensorPosition = default(Vector3))
        {
            return GetVesselHeatSignature(v, sensorPosition).Item1;
        }

        /// Host: the GPS targets of a team (empty if none).
        public static List<GPSTargetInfo> GPSTargetList(string team)
        {
            List<GPSTargetInfo> l;
            return GPSTargets.TryGetValue(BDTeam.Get(team), out l) ? l : new List<GPSTargetInfo>();
        }
    }
}
