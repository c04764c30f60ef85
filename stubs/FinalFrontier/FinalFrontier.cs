// Stand-in (game mod Final Frontier): ribbons that other mods register, awarded to kerbals and kept per kerbal in the save.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Nereid.FinalFrontier
{
    /// A registered ribbon.
    public class Ribbon
    {
        public string code, texture, name, description;
        public bool first;
        public int prestige;
        public override string ToString() { return name + " (" + code + ")"; }
    }

    /// The interface other mods call (created with its public constructor).
    public class ExternalInterface
    {
        public static readonly Dictionary<string, Ribbon> Ribbons = new Dictionary<string, Ribbon>();
        /// kerbal name -> ribbon codes in the order awarded (the current game's records).
        public static readonly Dictionary<string, List<string>> Awarded = new Dictionary<string, List<string>>();

        public ExternalInterface() { }

        /// Registers a ribbon by its code (a code already registered returns the ribbon it has).
        public object RegisterRibbon(string code, string pathToRibbonTexture, string name, string description, bool first = false, int prestige = 0)
        {
            if (string.IsNullOrEmpty(code)) throw new ArgumentException("ribbon code missing");
            Ribbon r;
            if (Ribbons.TryGetValue(code, out r)) return r;
            r = new Ribbon { code = code, texture = pathToRibbonTexture, name = name, description = description, first = first, prestige = prestige };
            Ribbons[code] = r;
            Debug.Log("[FinalFrontier] ribbon registered: " + r);
            return r;
        }

        public void AwardRibbonToKerbal(object ribbon, ProtoCrewMember kerbal)
        {
            Ribbon r = ribbon as Ribbon;
            if (r == null) throw new ArgumentException("not a Final Frontier ribbon");
            if (kerbal == null) throw new ArgumentNullException("kerbal");
            List<string> l;
            if (!Awarded.TryGetValue(kerbal.name, out l)) Awarded[kerbal.name] = l = new List<string>();
            if (l.Contains(r.code)) return;
            l.Add(r.code);
            Console.WriteLine("[FinalFrontier] " + kerbal.name + " is awarded the ribbon " + r.name + " (" + r.code + ")");
        }

        public bool IsRibbonAwardedToKerbal(object ribbon, ProtoCrewMember kerbal)
        {
            Ribbon r = ribbon as Ribbon;
            List<string> l;
            return r != null && kerbal != null && Awarded.TryGetValue(kerbal.name, out l) && l.Contains(r.code);
        }

        /// Host: the ribbon codes a kerbal holds, in the order awarded.
        public static List<string> RibbonsOf(string kerbalName)
        {
            List<string> l;
            return kerbalName != null && Awarded.TryGetValue(kerbalName, out l) ? new List<string>(l) : new List<string>();
        }
    }

    /// Forgets the ribbons and records of an earlier start (in the same process).
    [KSPAddon(KSPAddon.Startup.Instantly, false)]
    public class FinalFrontierStart : MonoBehaviour
    {
        void Awake() { ExternalInterface.Ribbons.Clear(); ExternalInterface.Awarded.Clear(); }
    }

    /// Keeps the award records in the save (SCENARIO FinalFrontierRecords, one KERBAL node per kerbal).
    [KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.SPACECENTER, GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.EDITOR)]
    public class FinalFrontierRecords : ScenarioModule
    {
        public override void OnLoad(ConfigNode node)
        {
            ExternalInterface.Awarded.Clear();
            foreach (ConfigNode k in node.GetNodes("KERBAL"))
            {
                string n = k.GetValue("name");
                if (string.IsNullOrEmpty(n)) continue;
                ExternalInterface.Awarded[n] = k.GetValues("ribbon").ToList();
            }
        }

        public override void OnSave(ConfigNode node)
        {
            foreach (var kv in ExternalInterface.Awarded)
            {
                ConfigNode k = node.AddNode("KERBAL");
                k.AddValue("name", kv.Key);
                foreach (string c in kv.Value) k.AddValue("ribbon", c);
            }
        }
    }
}
