using System;
using System.Linq;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.Rendering;

namespace Daltarex
{
    /// <summary>One kept animal.</summary>
    public class ZooResident
    {
        public string id;                // stable key
        public string species;           // LifeformDef.name (kept so the catalogue can refuse what no longer exists)
        /// <summary>
        /// Null also counts as in quarantine, since InQuarantine tests IsNullOrEmpty.
        /// </summary>
        public string enclosure = "";    // "" = in quarantine
        public string origin = "";       // where it was taken from ("Pryle, Serpent Islet")
        public string caughtBy = "";     // who took it
        public double arrivedUT = 0;
        /// <summary>
        /// Far in the past, so a new arrival can be studied at once, whatever the cooldown.
        /// </summary>
        public double lastStudyUT = -1e12;
        public float lowDays;     // quarantine: how long this animal has been staying off its feed (-> a welfare verdict)
        public double bornUT = -1;          // juveniles: when they arrived as a youngster ("1 Day" marker)
        public double matureUT = -1;        // juveniles: when they reach adulthood, per the catalogue times
        public float wellbeing = 70f;       // drifts: fed -> up, hungry -> down, sleeping -> up
        /// <summary>
        /// Null when species is unset or no longer in the database; callers must filter these out.
        /// </summary>
        public LifeformDef Def { get { LifeformDef d; return species != null && XenoDatabase.Lifeforms.TryGetValue(species, out d) ? d : null; } }
        public bool InQuarantine { get { return string.IsNullOrEmpty(enclosure); } }
    }
}
