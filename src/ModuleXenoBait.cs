/*
 * Lets a landed or splashed vessel drop a bait pile a few metres ahead, then for a while pulls
 * nearby creatures that like that bait kind toward the spot. DropBait spends a measure, stores the
 * spot as latitude and longitude, starts the countdown and spawns a visible pile. Update then runs
 * the countdown, opens and closes the hopper lid and shrinks the pile. Every 4 seconds it asks
 * matching creatures within range to walk to a point scattered around the spot. The persisted kind
 * index picks the pile colour, the shown name and the Likes rule.
 */
using UnityEngine;

namespace Daltarex
{
    /// <summary>A drop-able bait hopper that draws wildlife to a spot on the ground.</summary>
    public class ModuleXenoBait : PartModule
    {
        /// <summary>
        /// Stored in the kind field as its integer index 0, 1 or 2, which CycleBait, the pile
        /// colour and Likes all compare against.
        /// </summary>
        public enum BaitKind { Forage, Meat, Nectar }

        [KSPField(isPersistant = true)] public int kind = 0;
        [KSPField] public float range = 400f;
        [KSPField] public float duration = 120f;
        [KSPField] public int maxMeasures = 8;
        /// <summary>
        /// OnStart refills this to maxMeasures in the editor, each DropBait spends one, and Refill
        /// restores it.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Bait left")]
        public int measures = 8;
        [KSPField(guiActive = true, guiName = "Bait")] public string kindName = "Forage";
        [KSPField(guiActive = true, guiName = "Status")] public string status = "ready";

        [KSPField] public string hopperLid = "lid";

        /// <summary>
        /// active counts down the seconds of bait left, from duration to zero; pulse counts down to
        /// the next lure pass; only DropBait sets them and only Update runs them down.
        /// </summary>
        float active, pulse;
        /// <summary>
        /// The bait spot is kept as body latitude and longitude so it stays tied to the surface and
        /// not to a world position.
        /// </summary>
        double baitLat, baitLon;
        GameObject pile;
        Transform lid;
        Quaternion lidRest;

        public override string GetInfo()
        {
            return string.Format("Drops bait that draws wildlife in.\n<b>Range:</b> {0:F0} m\n<b>Lasts:</b> {1:F0} s per measure\n<b>Measures:</b> {2}\nForage for grazers, meat for predators, nectar for flyers.",
                range, duration, maxMeasures);
        }

        public override void OnStart(StartState state)
        {
            if (state == StartState.Editor) measures = maxMeasures;
            kindName = ((BaitKind)kind).ToString();
            lid = part.FindModelTransform(hopperLid);
            // The rest pose is kept so Update can open the lid relative to it and swing it back.
            if (lid != null) lidRest = lid.localRotation;
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Cycle Bait Type")]
        public void CycleBait()
        {
            // Wraps 0 → 1 → 2 → 0, that is Forage, Meat, Nectar, then Forage again.
            kind = (kind + 1) % 3;
            kindName = ((BaitKind)kind).ToString();
        }

        [KSPEvent(guiActive = true, guiName = "Drop Bait")]
        public void DropBait()
        {
            if (measures <= 0) { ScreenMessages.PostScreenMessage("The hopper is empty.", 3f, ScreenMessageStyle.UPPER_LEFT); return; }
            if (!vessel.Landed && !vessel.Splashed)
            { ScreenMessages.PostScreenMessage("Land first: the bait has to reach the ground.", 3f, ScreenMessageStyle.UPPER_LEFT); return; }
            // Dropping while bait is still active spends another measure and restarts the full
            // countdown at the new spot.
            measures--;
            active = duration;
            pulse = 0f;
            // Forward is flattened onto the local horizontal so the spot lies 3 m ahead; if the
            // part faces straight up or down the projection is zero and the spot falls at the part
            // itself.
            Vector3 forward = Vector3.ProjectOnPlane(part.transform.forward, vessel.upAxis).normalized;
            Vector3 baitPos = part.transform.position + forward * 3f;
            baitLat = vessel.mainBody.GetLatitude(baitPos, false);
            baitLon = vessel.mainBody.GetLongitude(baitPos, false);
            // Only one pile exists at a time; the old one is removed before the new one is made.
            if (pile != null) Object.Destroy(pile);
            pile = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(pile.GetComponent<Collider>());
            pile.transform.localScale = new Vector3(0.9f, 0.3f, 0.9f);
            Color c = kind == (int)BaitKind.Forage ? new Color(0.45f, 0.55f, 0.2f)
                    : kind == (int)BaitKind.Meat ? new Color(0.55f, 0.15f, 0.12f)
                    : new Color(0.95f, 0.75f, 0.2f);
            pile.GetComponent<Renderer>().sharedMaterial = ZooMat.Solid(c);
            double bAlt = Geo.Terrain(vessel.mainBody, baitLat, baitLon);
            Vector3 normal;
            bAlt = Geo.GroundAltitude(vessel.mainBody, baitLat, baitLon, bAlt, out normal, 60d);
            // On a body with an ocean the height is raised to at least 0, so bait dropped while
            // splashed sits on the water surface, not on the seabed.
            pile.transform.position = vessel.mainBody.GetWorldSurfacePosition(baitLat, baitLon, System.Math.Max(bAlt, vessel.mainBody.ocean ? 0d : bAlt));
            // worldPositionStays keeps the pile where it was placed while it follows the body's
            // transform.
            pile.transform.SetParent(vessel.mainBody.pqsController != null ? vessel.mainBody.pqsController.transform : vessel.mainBody.transform, true);
            ScreenMessages.PostScreenMessage(kindName + " bait dropped. Wait quietly...", 4f, ScreenMessageStyle.UPPER_LEFT);
        }

        [KSPAction("Drop Bait")]
        public void DropAction(KSPActionParam p) { DropBait(); }

        [KSPEvent(guiActive = false, guiActiveUnfocused = true, externalToEVAOnly = true, unfocusedRange = 4f, guiName = "Refill Hopper")]
        public void Refill()
        {
            measures = maxMeasures;
            ScreenMessages.PostScreenMessage("Hopper refilled.", 3f, ScreenMessageStyle.UPPER_LEFT);
        }

        /// <summary>
        /// A creature counts as a predator if ZooDefs says so or if it has an attack not limited to
        /// when provoked. Any kind other than Meat or Nectar uses the forage rule: non-predators
        /// that are not aquatic.
        /// </summary>
        public static bool Likes(LifeformDef d, int kind)
        {
            bool predator = ZooDefs.IsPredator(d) || (d.attack != null && !d.attack.onlyWhenProvoked);
            switch (kind)
            {
                case (int)BaitKind.Meat: return predator;
                case (int)BaitKind.Nectar: return !predator && ZooDefs.Flying(d);
                default: return !predator && !ZooDefs.Aquatic(d);
            }
        }

        public void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
            // The lid opens 70° only in the first 2 seconds after a drop, while active is above
            // duration − 2, and turns at 140° per second, so a full swing takes 0.5 s.
            if (lid != null)
                lid.localRotation = Quaternion.RotateTowards(lid.localRotation,
                    active > duration - 2f ? lidRest * Quaternion.AngleAxis(-70f, Vector3.right) : lidRest,
                    140f * Time.deltaTime);
            // When the countdown has run out, status shows whether another drop is possible and
            // any leftover pile is removed.
            if (active <= 0f)
            {
                status = measures > 0 ? "ready" : "empty";
                if (pile != null) { Object.Destroy(pile); pile = null; }
                return;
            }
            active -= Time.deltaTime;
            pulse -= Time.deltaTime;
            status = string.Format("baited ({0:F0} s left)", active);
            // The pile stays full size until about 53% of duration is left, then shrinks to 0.2
            // scale; with duration 120 it stays full until about 64 s are left.
            if (pile != null) pile.transform.localScale = new Vector3(0.9f, 0.3f, 0.9f) * Mathf.Clamp01(active / duration * 1.5f + 0.2f);
            // DropBait zeroed pulse, so the first lure pass runs on the frame after a drop and
            // then every 4 seconds.
            if (pulse > 0f) return;
            pulse = 4f;
            XenoSpawner sp = XenoSpawner.Instance;
            if (sp == null) return;
            Vector3d bPos = vessel.mainBody.GetWorldSurfacePosition(baitLat, baitLon, vessel.altitude);
            int drawn = 0;
            foreach (CreatureController c in sp.Creatures)
            {
                if (c == null) continue;
                if (!Likes(c.def, kind) || (c.WorldPos - bPos).magnitude > range) continue;
                // A scatter of a few metres so they do not all stand on one exact spot.
                double lat = baitLat, lon = baitLon;
                Geo.Offset(vessel.mainBody, ref lat, ref lon, Random.Range(-2f, 2f), Random.Range(-2f, 2f));
                // Each lure lasts for the bait time left; only creatures whose Lure call returns
                // true are counted for the status line.
                if (c.Lure(lat, lon, active)) drawn++;
            }
            if (drawn > 0) status = string.Format("{0} drawn in ({1:F0} s left)", drawn, active);
        }

        public void OnDestroy()
        {
            if (pile != null) Object.Destroy(pile);
        }
    }
}
