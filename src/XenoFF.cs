/*
 * Defines ribbons from XENO_RIBBON config nodes, registers them with Final Frontier through
 * reflection, and awards them to kerbals. At main-menu start the bridge finds the Final Frontier
 * ExternalInterface type, binds its register, award and award-check methods, and registers each
 * parsed XenoRibbonDef. The bridge destroys itself if that type is absent, if binding fails, or if
 * no ribbon registers. After that, each achievement event is tested per crew member with Earned.
 * Once a flight, tracking station or space centre scene loads, a delayed sweep tests every stored
 * record with QualifiesFromRecord.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

namespace Daltarex
{
    // ---------------------------------------------------------------
    // XENO_RIBBON { code, texture, name, description, trigger = <XenoAchievement>,
    //   count = 1                     // distinct records required
    //   body = X     filter           // events and records on this body only
    //   percent = P                   // lifeform trigger: P% of the known lifeforms
    //                                 //  (of the body, if one is given)
    //   subject = Name filter         // this exact species/feature
    //   worldFirst = true|false       // only on a first-ever event, never from the record
    //   newToSave = true              // only on an event new to this savegame
    //   prestige = N }
    // ---------------------------------------------------------------
    public class XenoRibbonDef
    {
        public string code, texture, name, description;
        public int prestige;
        public XenoAchievement trigger;
        /// <summary>
        /// Zero or negative counts are treated as 1 by MeetsThreshold.
        /// </summary>
        public int count = 1;
        public string body = "";
        /// <summary>
        /// Only read for the Discover trigger; when above 0 it replaces count.
        /// </summary>
        public float percent;
        public string subject = "";
        public bool worldFirst, newToSave;
        /// <summary>
        /// Holds the object returned by RegisterRibbon; Award ignores a def whose value is still
        /// null.
        /// </summary>
        public object ffRibbon = null;

        /// <summary>
        /// Returns null when code, texture or name is missing, when the code has a space, or when
        /// trigger is missing or is not a XenoAchievement name; matching is case-insensitive.
        /// </summary>
        public static XenoRibbonDef Parse(ConfigNode n)
        {
            var d = new XenoRibbonDef
            {
                code = n.GetValue("code"), texture = n.GetValue("texture"), name = n.GetValue("name"),
                description = n.GetValue("description") ?? "", body = n.GetValue("body") ?? "",
                subject = n.GetValue("subject") ?? ""
            };
            if (string.IsNullOrEmpty(d.code) || string.IsNullOrEmpty(d.texture) || string.IsNullOrEmpty(d.name)) return null;
            if (d.code.IndexOf(' ') >= 0) { XenoLog.Warn($"XENO_RIBBON {d.code}: codes cannot contain spaces"); return null; }
            string t = n.GetValue("trigger");
            try { d.trigger = (XenoAchievement)Enum.Parse(typeof(XenoAchievement), t, true); }
            catch { XenoLog.Warn($"XENO_RIBBON {d.code}: unknown trigger '{t}'"); return null; }
            // Optional values keep their field defaults when the node lacks them.
            n.TryGetValue("prestige", ref d.prestige); n.TryGetValue("count", ref d.count);
            n.TryGetValue("percent", ref d.percent); n.TryGetValue("worldFirst", ref d.worldFirst);
            n.TryGetValue("newToSave", ref d.newToSave);
            return d;
        }

        // Instant check for one event.
        public bool Earned(XenoAchievementEvent e, KerbalXenoRecord r)
        {
            if (e.kind != trigger) return false;
            if (worldFirst && !e.firstEver) return false;
            if (newToSave && !e.newToSave) return false;
            // An empty body or subject filter matches any event; when set, the match ignores case.
            if (body.Length > 0 && !string.Equals(body, e.body, StringComparison.OrdinalIgnoreCase)) return false;
            if (subject.Length > 0 && !string.Equals(subject, e.subject, StringComparison.OrdinalIgnoreCase)) return false;
            // A worldFirst ribbon is earned from the event alone and never looks at the record;
            // any other ribbon also needs the record to reach its threshold.
            return worldFirst || MeetsThreshold(r);
        }

        // For the catch-up sweep over the recorded crews
        public bool QualifiesFromRecord(KerbalXenoRecord r)
        {
            // Ribbons tied to a first-ever or new-to-save event can't be rebuilt from a record, so
            // the sweep never grants them.
            if (worldFirst || newToSave || r == null) return false;        // can only fire on an event
            // With a subject, the sweep only asks whether the record holds that subject under the
            // trigger; count and percent are not checked.
            if (subject.Length > 0) return r.Has(trigger, subject);
            return MeetsThreshold(r);
        }

        private bool MeetsThreshold(KerbalXenoRecord r)
        {
            if (r == null) return false;
            int n = r.Count(trigger, body);
            // For example, 12 known lifeforms at percent 30 gives ceil(3.6) = 4 discoveries; with
            // an empty pool the ribbon is never earned.
            if (trigger == XenoAchievement.Discover && percent > 0)
            {
                int pool = body.Length > 0 ? XenoDatabase.Lifeforms.Values.Count(l => string.Equals(l.body, body, StringComparison.OrdinalIgnoreCase))
                                           : XenoDatabase.Lifeforms.Count;
                return pool > 0 && n >= Mathf.CeilToInt(pool * percent / 100f);
            }
            return n >= Math.Max(1, count);
        }
    }

    // ---------------------------------------------------------------
    // Final Frontier bridge: registers daltarex ribbons from XENO_RIBBON config
    // nodes and awards them to every crew member of an achievement event.
    // ---------------------------------------------------------------
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class XenoFFBridge : MonoBehaviour
    {
        /// <summary>
        /// True only after at least one ribbon registered successfully.
        /// </summary>
        public static bool Active { get; private set; }
        public static readonly List<XenoRibbonDef> Ribbons = new List<XenoRibbonDef>();

        private static object ff;
        /// <summary>
        /// mIsAwarded may stay null; only register and award are required.
        /// </summary>
        private static MethodInfo mRegister, mAward, mIsAwarded;

        private void Start()
        {
            // Keeps the bridge and its event subscriptions alive across scene loads.
            DontDestroyOnLoad(this);
            Type api = null;
            // Final Frontier is optional: look its interface up by reflection
            foreach (var la in AssemblyLoader.loadedAssemblies)
            {
                if (la.assembly == null || la.name != "FinalFrontier") continue;
                api = la.assembly.GetType("Nereid.FinalFrontier.ExternalInterface");
                if (api != null) break;
            }
            if (api == null)
            {
                XenoLog.Info("Final Frontier not installed: daltarex ribbons disabled");
                Destroy(this);
                return;
            }
            try
            {
                // Needs a public parameterless constructor on the interface type; every reflected
                // call goes through this instance.
                ff = Activator.CreateInstance(api);
                mRegister = api.GetMethod("RegisterRibbon", new[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(bool), typeof(int) });
                mAward = api.GetMethod("AwardRibbonToKerbal", new[] { typeof(object), typeof(ProtoCrewMember) });
                mIsAwarded = api.GetMethod("IsRibbonAwardedToKerbal", new[] { typeof(object), typeof(ProtoCrewMember) });
                if (mRegister == null || mAward == null) throw new MissingMethodException("Final Frontier ExternalInterface API not as expected");
            }
            catch (Exception e)
            {
                XenoLog.Error("Final Frontier bridge failed to start: " + e.Message);
                Destroy(this);
                return;
            }

            // Registration must follow method binding, because it invokes mRegister.
            LoadAndRegister();
            Active = Ribbons.Count > 0;
            if (!Active) { Destroy(this); return; }

            XenoEvents.OnAchievement += OnAchievement;
            // Catch-up sweep: award anything the roster already qualifies for
            GameEvents.onLevelWasLoadedGUIReady.Add(OnSceneReady);
        }

        private void OnDestroy()
        {
            XenoEvents.OnAchievement -= OnAchievement;
            GameEvents.onLevelWasLoadedGUIReady.Remove(OnSceneReady);
        }

        private static void LoadAndRegister()
        {
            // Clearing first stops a second load from adding duplicate entries.
            Ribbons.Clear();
            var codes = new HashSet<string>();
            foreach (var cfg in GameDatabase.Instance.GetConfigs("XENO_RIBBON"))
            {
                var d = XenoRibbonDef.Parse(cfg.config);
                if (d == null) { XenoLog.Warn("Skipping malformed XENO_RIBBON in " + cfg.url); continue; }
                // The first node with a given code wins, and later nodes with that code are
                // skipped.
                if (!codes.Add(d.code)) { XenoLog.Warn("Duplicate XENO_RIBBON code " + d.code + " in " + cfg.url); continue; }
                // A missing texture only logs a warning; the ribbon is still registered.
                if (!GameDatabase.Instance.ExistsTexture(d.texture))
                    XenoLog.Warn($"Ribbon {d.code}: texture {d.texture} not found");
                try
                {
                    // The ribbon's worldFirst flag fills the bool parameter of RegisterRibbon.
                    d.ffRibbon = mRegister.Invoke(ff, new object[] { d.code, d.texture, d.name, d.description, d.worldFirst, d.prestige });
                    if (d.ffRibbon != null) Ribbons.Add(d);
                }
                catch (Exception e) { XenoLog.Error("Registering ribbon " + d.code + " failed: " + (e.InnerException ?? e).Message); }
            }
            XenoLog.Info("Registered " + Ribbons.Count + " daltarex ribbons with Final Frontier");
        }

        private static bool IsAwarded(XenoRibbonDef d, ProtoCrewMember k)
        {
            if (mIsAwarded == null) return false;
            // A missing method, an exception or a non-bool result all count as not awarded, which
            // lets Award go ahead.
            try { return (bool)mIsAwarded.Invoke(ff, new object[] { d.ffRibbon, k }); } catch { return false; }
        }

        private static void Award(XenoRibbonDef d, ProtoCrewMember k)
        {
            // The check against Final Frontier keeps the event path and the sweep from granting
            // the same ribbon twice.
            if (k == null || d.ffRibbon == null || IsAwarded(d, k)) return;
            try
            {
                mAward.Invoke(ff, new object[] { d.ffRibbon, k });
                XenoLog.Info($"Ribbon '{d.name}' awarded to {k.name}");
                // The on-screen notice appears only in flight; other scenes only log the award.
                if (HighLogic.LoadedSceneIsFlight)
                    ScreenMessages.PostScreenMessage("<color=#E8C76A>" + k.name + " earned the " + d.name + " ribbon</color>", 5f, ScreenMessageStyle.UPPER_LEFT);
            }
            catch (Exception e) { XenoLog.Error("Awarding ribbon " + d.code + " failed: " + (e.InnerException ?? e).Message); }
        }

        // Every crew member of the event is checked against their own record.
        private static void OnAchievement(XenoAchievementEvent e)
        {
            var scen = XenoScenario.Instance;
            if (scen == null || e.crew.Count == 0) return;
            foreach (var k in e.crew)
            {
                if (k == null) continue;
                // The record may be null, which still lets worldFirst ribbons through but fails
                // every threshold check.
                var r = scen.RecordFor(k.name);
                foreach (var d in Ribbons)
                    if (d.Earned(e, r)) Award(d, k);
            }
        }

        private void OnSceneReady(GameScenes s)
        {
            // Other scenes get no sweep.
            if (s == GameScenes.FLIGHT || s == GameScenes.TRACKSTATION || s == GameScenes.SPACECENTER)
                StartCoroutine(CatchUp());
        }

        private System.Collections.IEnumerator CatchUp()
        {
            // Waits two seconds of scaled game time before reading the scenario and roster.
            yield return new WaitForSeconds(2f);
            var scen = XenoScenario.Instance;
            if (scen == null || HighLogic.CurrentGame == null) yield break;
            // Iterates a snapshot of the record values rather than the live dictionary.
            foreach (var r in scen.Records.Values.ToArray())
            {
                ProtoCrewMember k = null;
                // A record whose name the roster lookup rejects is skipped, because the exception
                // is swallowed and k stays null.
                try { k = HighLogic.CurrentGame.CrewRoster[r.name]; } catch { }
                if (k == null) continue;
                foreach (var d in Ribbons)
                    if (d.QualifiesFromRecord(r)) Award(d, k);
            }
        }
    }

}
