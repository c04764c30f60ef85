/*
 * Keeps trade numbers and per-lair anger deadlines in the saved game as a scenario module active
 * in flight, the space center and the tracking station. A static Instance points at the live
 * module. Vessel recovery events are passed to XenoTrade.OnRecovered. OnLoad rebuilds both tables
 * from the NUM and ANGER nodes, and OnSave writes them back.
 */
using System.Collections.Generic;
using System.Globalization;
using KSP.UI.Screens;
using UnityEngine;

namespace Daltarex
{
    [KSPScenario(ScenarioCreationOptions.AddToAllGames,
                 GameScenes.FLIGHT, GameScenes.SPACECENTER, GameScenes.TRACKSTATION)]
    public class XenoTradeState : ScenarioModule
    {
        /// <summary>
        /// Get returns def for a key that is not present.
        /// </summary>
        public readonly Dictionary<string, double> Num = new Dictionary<string, double>();
        /// <summary>
        /// Maps a lair name to the universal time at which its anger ends.
        /// </summary>
        public readonly Dictionary<string, double> AngerUntil = new Dictionary<string, double>();

        public static XenoTradeState Instance { get; private set; }

        public override void OnAwake()
        {
            base.OnAwake();
            Instance = this;
            GameEvents.onVesselRecovered.Add(OnRecovered);
        }
        private void OnDestroy()
        {
            GameEvents.onVesselRecovered.Remove(OnRecovered);
            // Instance is cleared only if it still points here, so a newer module that has already
            // set itself is not wiped.
            if (Instance == this) Instance = null;
        }
        private void OnRecovered(ProtoVessel pv, bool quick)
        {
            XenoTrade.OnRecovered(pv);
        }

        public double Get(string k, double def = 0.0)
        {
            double v;
            return Num.TryGetValue(k, out v) ? v : def;
        }
        public void Set(string k, double v) { Num[k] = v; }
        /// <summary>
        /// This is true only before the stored time: with 5000 stored, UT 4999 gives true and UT
        /// 5000 gives false. A null lair or a missing entry gives false.
        /// </summary>
        public bool Angry(string lair)
        {
            double ut;
            return lair != null && AngerUntil.TryGetValue(lair, out ut)
                   && Planetarium.GetUniversalTime() < ut;
        }

        public override void OnLoad(ConfigNode node)
        {
            // Clearing first keeps entries from a previously loaded save from surviving.
            Num.Clear(); AngerUntil.Clear();
            ConfigNode sub = node.GetNode("NUM");
            if (sub != null)
                foreach (ConfigNode.Value v in sub.values)
                {
                    double d;
                    // Values that fail to parse are skipped silently.
                    if (double.TryParse(v.value, NumberStyles.Float,
                                        CultureInfo.InvariantCulture, out d))
                        Num[v.name] = d;
                }
            sub = node.GetNode("ANGER");
            if (sub != null)
                foreach (ConfigNode.Value v in sub.values)
                {
                    double d;
                    if (double.TryParse(v.value, NumberStyles.Float,
                                        CultureInfo.InvariantCulture, out d))
                        AngerUntil[v.name] = d;
                }
        }
        public override void OnSave(ConfigNode node)
        {
            ConfigNode sub = node.AddNode("NUM");
            foreach (KeyValuePair<string, double> kv in Num)
                sub.AddValue(kv.Key, kv.Value.ToString("R", CultureInfo.InvariantCulture));
            sub = node.AddNode("ANGER");
            foreach (KeyValuePair<string, double> kv in AngerUntil)
                sub.AddValue(kv.Key, kv.Value.ToString("R", CultureInfo.InvariantCulture));
        }
    }
}
