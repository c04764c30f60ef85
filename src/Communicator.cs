/*
 * Runs timed conversations between an EVA Kerbal and the nearest creature whose lifeform has a
 * language, and turns each finished session into comprehension points, stage breakthroughs,
 * science and gifts. Converse checks range, creature state, town anger and the daily session cap,
 * then stores the partner, language and carried communicator. Update advances the session each
 * frame, ends it on distance or fleeing, and calls CompleteSession when the time is up.
 * CompleteSession works out the gain and passes it to the static Advance, which other callers may
 * also use and which enforces stage requirements. LanguageUI reads the same per-language record to
 * show progress in a lifeform panel.
 */
using System;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

namespace Daltarex
{
    // Stand next to a creature that has a language and hold the conversation until the session completes. Each session
    // adds to the comprehension of that language. Sessions are limited per local day, go faster with crew experience
    // and a carried communicator, and only the required trait (or a communicator) makes progress at all.
    public class ModuleXenoConverse : PartModule
    {
        /// <summary>
        /// Shared by every instance and used only to vary which phrase is spoken.
        /// </summary>
        static readonly System.Random rnd = new System.Random();

        /// <summary>
        /// Session state: partner and lang are non-null only while a conversation runs. comm is the
        /// communicator found when the session started, and CompleteSession reuses it instead of
        /// searching the inventory again.
        /// </summary>
        CreatureController partner;
        LanguageDef lang;
        ModuleXenoCommunicator comm;
        /// <summary>
        /// progress and duration are seconds of scaled game time. phraseTimer counts down to the
        /// next spoken phrase, and uiTimer throttles the button and status refresh to twice a
        /// second.
        /// </summary>
        float progress, duration, phraseTimer, uiTimer;
        /// <summary>
        /// One message object is reused every frame, so the progress line updates in place instead
        /// of stacking.
        /// </summary>
        ScreenMessage progressMsg;

        /// <summary>
        /// Made visible only while a speaker is within search distance; Update fills it with the
        /// language name, its percentage and a communicator tag.
        /// </summary>
        [KSPField(guiActive = false, guiName = "Language")] public string languageStatus = "";

        /// <summary>
        /// The first crew member of the part, which on EVA is the Kerbal. When it is null,
        /// experience counts as zero and the vessel name stands in as the speaker.
        /// </summary>
        ProtoCrewMember Crew => part.protoModuleCrew != null && part.protoModuleCrew.Count > 0 ? part.protoModuleCrew[0] : null;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            if (HighLogic.LoadedSceneIsFlight)
                progressMsg = new ScreenMessage("", 1.2f, ScreenMessageStyle.UPPER_LEFT);
        }

        // A communicator counts when the Kerbal carries one in the inventory.
        ModuleXenoCommunicator Communicator()
        {
            try
            {
                // The inventory lists part names, so each one is resolved to its loaded part info
                // and the prefab's communicator module is returned. Its fields are the part's
                // configured values, and the search stops at the first match.
                var inv = part.FindModuleImplementing<ModuleInventoryPart>();
                if (inv == null)
                    return null;
                foreach (string name in inv.InventoryPartsList)
                {
                    var ap = PartLoader.getPartInfoByName(name);
                    if (ap == null || ap.partPrefab == null)
                        continue;
                    var m = ap.partPrefab.FindModuleImplementing<ModuleXenoCommunicator>();
                    if (m != null)
                        return m;
                }
            }
            catch (Exception e)
            {
                // Any exception during the lookup is logged and treated as carrying no
                // communicator.
                XenoLog.Dbg("Inventory check failed: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Scans spawned creatures on the vessel's body that are not underground and whose lifeform
        /// has a language, and returns the closest one within maxDist. When none qualifies it
        /// returns null, leaves d null and leaves dist at double.MaxValue.
        /// </summary>
        CreatureController NearestSpeaker(double maxDist, out LanguageDef d, out double dist)
        {
            d = null;
            dist = double.MaxValue;
            CreatureController best = null;
            var spawner = XenoSpawner.Instance;
            if (spawner == null || XenoLanguages.All.Count == 0)
                return null;
            Vector3d me = vessel.GetWorldPos3D();
            foreach (var c in spawner.Creatures)
            {
                if (c == null || c.body != vessel.mainBody || c.state == CreatureState.Underground)
                    continue;
                LanguageDef ld = XenoLanguages.For(c.def);
                if (ld == null)
                    continue;
                double dd = (c.WorldPos - me).magnitude;
                if (dd <= maxDist && dd < dist)
                {
                    dist = dd;
                    best = c;
                    d = ld;
                }
            }
            return best;
        }

        /// <summary>
        /// Example: a level 2 Kerbal carrying a communicator with levelBonus 1 counts as level 3.
        /// This level shortens the session, raises the gain, and is compared with stage minimum
        /// levels.
        /// </summary>
        int EffectiveLevel(ModuleXenoCommunicator m) => (Crew != null ? Crew.experienceLevel : 0) + (m != null ? m.levelBonus : 0);

        /// <summary>
        /// A language with no required trait counts everyone as trained; otherwise the crew trait
        /// must match, ignoring case.
        /// </summary>
        bool Trained(LanguageDef d) => string.IsNullOrEmpty(d.requiredTrait)
            || (Crew != null && string.Equals(Crew.trait, d.requiredTrait, StringComparison.OrdinalIgnoreCase));

        [KSPEvent(guiActive = true, guiName = "Converse", active = false)]
        public void Converse()
        {
            // The same event toggles: pressing it during a session ends that session with no gain.
            if (partner != null)
            {
                EndSession("Conversation ended.");
                return;
            }
            LanguageDef d;
            double dist;
            // The search reaches 60 m whatever the language's range is, so a speaker farther away
            // than range is still found and the player is told how far to walk.
            CreatureController c = NearestSpeaker(60, out d, out dist);
            if (c == null)
            {
                Msg("Nobody here to talk to.");
                return;
            }
            if (dist > d.range)
            {
                Msg("Walk closer first (" + dist.ToString("F0") + " m; conversations need " + d.range.ToString("F0") + " m)."); return;
            }
            // Each refusal posts a message and stores no session state. The checks run in this
            // order, so a sleeping creature that is out of range gets the range message.
            if (c.state == CreatureState.Flee)
            {
                Msg("They are keeping their distance. Wait for them to calm down."); return;
            }
            if (c.state == CreatureState.Sleep)
            {
                Msg("They are asleep. Let them be until morning."); return;
            }
            if (c.IsVillager && !c.AtWork)
            {
                Msg("They are on their way home for the night, and only wave."); return;
            }
            var trade = XenoTradeState.Instance;
            if (trade != null && c.homeLair != null && trade.Angry(c.homeLair.def.name))
            {
                Msg("They turn their backs, tendrils flat. Nobody in this town will talk to thieves - not for a few days.");
                return;
            }
            if (c.Provoked)
            {
                Msg("This one is not in the mood for talking!");
                return;
            }
            var X = XenoLinguistics.Instance;
            if (X == null)
                return;
            var rec = X.Rec(d);
            double day = d.DayIndex(Planetarium.GetUniversalTime());
            // When the day index differs from the stored one, the daily session count and the set
            // of creatures spoken to are reset before the cap is checked.
            if (rec.day != day)
            {
                rec.day = day;
                rec.sessionsToday = 0;
                rec.spokeToday.Clear();
            }
            comm = Communicator();
            // With a communicator the daily cap is the larger of the two limits, so a communicator
            // never lowers it.
            int cap = comm != null ? Math.Max(d.sessionsPerDay, comm.sessionsPerDay) : d.sessionsPerDay;
            if (rec.sessionsToday >= cap)
            {
                Msg("The " + c.def.displayName + " have had enough of strangers for today (" + cap + " conversations). Try again tomorrow.");
                return;
            }
            var scen = XenoScenario.Instance;
            string who = Crew != null ? Crew.name : vessel.vesselName;
            // Talking to an undiscovered species also records it as observed in the vessel's
            // current biome.
            if (scen != null && !scen.IsDiscovered(c.def))
                scen.RecordObservation(c.def, who, ScienceUtil.GetBiomedisplayName(vessel.mainBody, Geo.Biome(vessel.mainBody, vessel.latitude, vessel.longitude)), null);
            partner = c;
            lang = d;
            progress = 0;
            // The first phrase comes two seconds in; later ones follow the interval that Update
            // sets.
            phraseTimer = 2;
            int lvl = EffectiveLevel(comm);
            // Example: sessionTime 60 at effective level 2 gives 60 / 1.5 = 40 s, and a
            // communicator with speedMultiplier 2 halves that to 20 s. Multipliers below 1 are
            // raised to 1, so a communicator never slows a session.
            duration = d.sessionTime / (1 + 0.25f * lvl) / (comm != null ? Mathf.Max(1, comm.speedMultiplier) : 1);
            Msg(comm != null ? "The communicator chirps and starts listening..." : who + " greets the " + c.def.displayName + " and starts to listen.");
        }

        static void Msg(string s, float t = 4) => ScreenMessages.PostScreenMessage(s, t, ScreenMessageStyle.UPPER_LEFT);

        void EndSession(string why)
        {
            // Clearing the partner is what stops Update advancing the session. A null or empty
            // reason ends it silently, as CompleteSession uses it.
            partner = null;
            lang = null;
            if (progressMsg != null)
                ScreenMessages.RemoveMessage(progressMsg);
            if (!string.IsNullOrEmpty(why))
                Msg(why, 3);
        }

        // A fragment relevant to how far the Kerbal has come, with a translation that is only there if they have
        // already earned that much understanding.
        void SayPhrase()
        {
            var X = XenoLinguistics.Instance;
            if (lang == null || X == null)
                return;
            // have is the index of the highest stage the points reach, and it may be -1. pick is
            // that stage, or the next one with a 35% chance, kept within the list; the stage
            // spoken is then drawn evenly from pick and up to two stages below it. Example: have 3
            // gives pick 3 or 4, and then a stage from 1 to 3 or from 2 to 4.
            int have = lang.StageAt(X.Points(lang));
            int pick = Math.Min(lang.stages.Count - 1, have + (rnd.NextDouble() < 0.35 ? 1 : 0));
            if (pick < 0)
                pick = 0;
            int lo = Math.Max(0, pick - 2);
            int st = lo + rnd.Next(pick - lo + 1);
            var stage = lang.stages[st];
            if (stage.phrases.Count == 0)
                return;
            var p = stage.phrases[rnd.Next(stage.phrases.Count)];
            // A translation is shown only for a stage already reached and only when the phrase has
            // one; otherwise "(?)" is shown.
            bool understood = st <= have && !string.IsNullOrEmpty(p.Value);
            ScreenMessages.PostScreenMessage("<color=#8FE3D0><i>\"" + p.Key + "\"</i></color>"
                + (understood ? "  <color=#C8C8C8>(" + p.Value + ")</color>" : "  <color=#808080>(?)</color>"),
                5.0f, ScreenMessageStyle.UPPER_CENTER);
        }

        void CompleteSession()
        {
            // The partner and language are copied first because EndSession clears those fields.
            var creature = partner;
            var d = lang;
            EndSession(null);
            var X = XenoLinguistics.Instance;
            if (X == null || d == null)
                return;
            var rec = X.Rec(d);
            var m = comm;
            int lvl = EffectiveLevel(m);
            bool trained = Trained(d);
            string who = Crew != null ? Crew.name : vessel.vesselName;
            // The session counts against the daily cap even when it earns nothing.
            rec.sessionsToday++;
            rec.sessions++;
            if (string.IsNullOrEmpty(rec.firstSpeaker))
                rec.firstSpeaker = who;
            // what they managed, and how much progress it bought
            float gain = d.pointsPerSession * (1 + 0.5f * lvl);
            if (m != null)
                gain *= m.progressMultiplier;
            // An untrained speaker with no communicator earns zero, which leads to the message
            // below; with a communicator, its untrainedFactor scales the gain.
            if (!trained)
                gain *= m != null ? m.untrainedFactor : 0.0f;
            int id = creature != null ? creature.GetInstanceID() : 0;
            // The creature's instance id marks it as spoken to today, so a second session with the
            // same creature that day is scaled by repeatFactor.
            if (!rec.spokeToday.Add(id))
                gain *= d.repeatFactor;
            // a primer in the inventory boosts the gain
            GoodDef primer = null;
            // The first good flagged as a primer that the inventory holds multiplies the gain by 1
            // plus its primerBonus, and only when there is a gain to boost.
            var inv = XenoTrade.Inventory(part);
            if (inv != null)
                foreach (var od in XenoTrade.Goods.Values)
                    if (od.utility == "primer" && XenoTrade.Count(inv, od.part) > 0)
                    {
                        primer = od;
                        break;
                    }
            if (primer != null && gain > 0)
                gain *= 1 + primer.primerBonus;
            if (gain <= 0)
            {
                Msg(who + " trades gestures and names with the " + (creature != null ? creature.def.displayName : "locals")
                    + ", but only a " + d.requiredTrait + " could make sense of it - or someone carrying a communicator.", 6);
                return;
            }
            // The dialogue result adds a fraction on top of the gain: fb 0.2 turns 8 points into
            // 9.6.
            float fb = XenoDialogues.OnSession(this, creature, d, who);
            Advance(this, d, gain * (1 + fb), lvl, m != null, who, m);
        }

        // Adds comprehension to a language, stopping short of a stage the Kerbal is not yet able to reach, and hands out
        // the messages, science and gifts of every stage newly reached.
        public static void Advance(PartModule pm, LanguageDef d, float gain, int lvl, bool hasComm, string who,
            ModuleXenoCommunicator m = null)
        {
            var X = XenoLinguistics.Instance;
            if (X == null || d == null || gain <= 0)
                return;
            var rec = X.Rec(d);
            if (string.IsNullOrEmpty(rec.firstSpeaker))
                rec.firstSpeaker = who;
            float before = rec.points;
            // Comprehension never goes above 100 points.
            float cap = Mathf.Min(100f, before + gain);
            // the progress cap: a stage may need a minimum Kerbal level or a surveyed settlement
            string block = null;
            for (int i = 0; i < d.stages.Count; i++)
            {
                var st = d.stages[i];
                // Only stages whose threshold lies above the current points and at or below the
                // new total are checked, in list order. The first one blocked by level or by a
                // missing survey stops the scan.
                if (!(st.at > before + 0.001f && st.at <= cap))
                    continue;
                if (lvl < st.minLevel)
                    block = "Further progress (" + st.displayName + ") needs a level " + st.minLevel + " " + d.requiredTrait
                        + (hasComm ? "" : " or a communicator") + ".";
                else if (st.requiresSurvey && !XenoLanguages.SettlementSurveyed(d))
                    block = "To reach " + st.displayName + ", survey one of their settlements first: the inscriptions are the key.";
                if (block != null)
                {
                    // A blocked stage holds the points half a point below its threshold, but never
                    // lowers them. Example: 18 points plus a gain of 10, toward a stage at 25 that
                    // needs level 3, ends at 24.5 for a level 1 Kerbal.
                    cap = Mathf.Max(before, st.at - 0.5f);
                    break;
                }
            }
            rec.points = cap;
            int had = rec.stageReached;
            // had is the stage already recorded as reached and now is the stage the new points
            // reach; the loop below handles each index between them.
            int now = d.StageAt(rec.points);
            Msg("<color=#8FE3D0>" + d.displayName + ": comprehension " + rec.points.ToString("F0") + "%</color>", 5);
            if (block != null)
                Msg(block, 7);
            var sv = pm.vessel;
            string where = Geo.Biome(sv.mainBody, sv.latitude, sv.longitude);
            // a communicator records the session, one recording per stage reached
            if (m != null && m.recordingScience > 0)
                XenoScience.Collect(pm, "xenoLinguistics", d.name + "_rec" + Math.Max(0, now), d.displayName + " recording",
                    m.recordingScience, where, "Hours of " + d.displayName + " speech with the speaker's crown postures on video, phrase-matched by the communicator.",
                    "Recording stored");
            // every stage newly reached
            for (int i = had + 1; i <= now; i++)
            {
                var s = d.stages[i];
                // Set on each pass, so the record names the latest stage handled.
                rec.stageReached = i;
                string body = "<b>" + d.displayName + ": " + s.displayName + "</b>\n\n" + s.text;
                if (s.phrases.Count > 0)
                    body += "\n\n" + string.Join("\n", s.phrases.Select(p => "<i>" + p.Key + "</i> - " + p.Value).ToArray());
                if (MessageSystem.Instance != null)
                    MessageSystem.Instance.AddMessage(new MessageSystem.Message(
                        (i == d.stages.Count - 1 ? "Language deciphered: " : "Language breakthrough: ") + d.displayName, body,
                        MessageSystemButton.MessageButtonColor.GREEN, MessageSystemButton.ButtonIcons.COMPLETE), true);
                Msg("<color=#7CFC9A>Breakthrough: " + s.displayName + "</color>", 6);
                if (s.science > 0)
                    XenoScience.Collect(pm, "xenoLinguistics", d.name + "_" + s.name, d.displayName + ": " + s.displayName,
                        s.science, where, s.text, "Linguistic notes stored");
                // a stage may come with a gift, put into the Kerbal's inventory
                if (!string.IsNullOrEmpty(s.gift))
                {
                    var gd = XenoTrade.Good(s.gift);
                    // took is how many of the gift the inventory accepted; nothing is announced
                    // when it is zero.
                    int took = XenoTrade.Add(XenoTrade.Inventory(pm.part), s.gift, s.giftCount);
                    if (took > 0)
                    {
                        Msg("<color=#FFD070>They press " + took + " " + (gd != null ? gd.displayName + (took > 1 ? "s" : "") : s.gift)
                            + " into " + who + "'s hands. \"Ena tahl, ena sul\" - a gift, and a debt.</color>", 7);
                        XenoTrade.OnAcquired(gd, pm.vessel, who);
                    }
                }
            }
            // The scenario is recomputed only when a new stage was reached.
            if (now > had && XenoScenario.Instance != null)
                XenoScenario.Instance.Recompute(true);
        }

        public void Update()
        {
            // Runs only for an EVA vessel in flight, so conversations need a Kerbal on foot.
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || !vessel.isEVA)
                return;
            if (partner != null)
            {
                if (partner == null || partner.gameObject == null)
                {
                    EndSession("They walked off.");
                    return;
                }
                double gap = (partner.WorldPos - vessel.GetWorldPos3D()).magnitude;
                // holdRange governs an ongoing session, while range applies only when starting
                // one.
                if (gap > lang.holdRange)
                {
                    EndSession("Too far away - the conversation is lost.");
                    return;
                }
                if (partner.state == CreatureState.Flee)
                {
                    EndSession("Something startled them. The conversation is over.");
                    return;
                }
                // Called every frame of the session with the bearing from the creature to the
                // Kerbal.
                partner.HoldForConversation(Geo.Bearing(partner.body, partner.lat, partner.lon, vessel.latitude, vessel.longitude), 1.5f);
                // TimeWarp.deltaTime puts the session on game time, so it finishes sooner under
                // physics warp.
                progress += TimeWarp.deltaTime;
                phraseTimer -= TimeWarp.deltaTime;
                if (phraseTimer <= 0)
                {
                    // Phrases come every quarter of the session length, held between 3 and 9 s: a
                    // 40 s session speaks every 9 s and a 20 s one every 5 s.
                    phraseTimer = Mathf.Clamp(duration / 4f, 3f, 9f);
                    SayPhrase();
                }
                progressMsg.message = "Conversing with the " + partner.def.displayName + ": "
                    + Mathf.Clamp01(progress / Mathf.Max(1f, duration)).ToString("P0");
                ScreenMessages.PostScreenMessage(progressMsg);
                if (progress >= duration)
                    CompleteSession();
            }
            // The button and status are refreshed twice a second on real time, independent of the
            // session clock.
            uiTimer -= Time.deltaTime;
            if (uiTimer > 0)
                return;
            uiTimer = 0.5f;
            LanguageDef d;
            double dist;
            CreatureController nearby = NearestSpeaker(60, out d, out dist);
            var ev = Events["Converse"];
            // During a session the button reads End Conversation, whatever speaker is nearby.
            if (partner != null)
            {
                ev.active = true;
                ev.guiName = "End Conversation";
                return;
            }
            ev.active = nearby != null;
            Fields["languageStatus"].guiActive = nearby != null;
            if (nearby == null)
                return;
            var scen = XenoScenario.Instance;
            bool known = scen != null && scen.IsDiscovered(nearby.def);
            string name = known ? nearby.def.displayName : "the strangers";
            // The species name appears only once it is discovered. A speaker beyond its language's
            // range gets a label with the distance instead.
            ev.guiName = dist <= d.range ? "Converse with " + name : "Converse (walk closer: " + dist.ToString("F0") + " m)";
            var X = XenoLinguistics.Instance;
            languageStatus = X == null ? ""
                : d.displayName + " " + X.Points(d).ToString("F0") + "%" + (Communicator() != null ? " [communicator]" : "");
        }
    }

    // A lifeform's language progress and the stage notes learned so far.
    public static class LanguageUI
    {
        public static void Draw(LifeformDef l, GUIStyle wrap, GUIStyle small)
        {
            var d = XenoLanguages.For(l);
            var X = XenoLinguistics.Instance;
            if (d == null || X == null)
                return;
            float pts = X.Points(d);
            // have is -1 before the first stage, so no stage name is shown and the next stage
            // listed is index 0.
            int have = d.StageAt(pts);
            GUILayout.Space(6);
            GUILayout.Label("<b>Language:</b> " + d.displayName + "  -  " + pts.ToString("F0") + "% understood"
                + (have >= 0 ? " (" + d.stages[have].displayName + ")" : ""), small);
            // Past the last stage there is no next one, and the language reads as fully
            // deciphered.
            if (have + 1 < d.stages.Count)
            {
                var nx = d.stages[have + 1];
                GUILayout.Label("<color=#A0A0A0>Next: " + nx.displayName + " at " + nx.at.ToString("F0") + "% (needs a level "
                    + nx.minLevel + " " + d.requiredTrait + (nx.requiresSurvey ? " and a surveyed settlement" : "") + ")</color>", small);
            }
            else
                GUILayout.Label("<color=#7CFC9A>Fully deciphered.</color>", small);
            // Shows the notes of every reached stage, in list order.
            for (int i = 0; i <= have; i++)
            {
                var s = d.stages[i];
                if (!string.IsNullOrEmpty(s.text))
                    GUILayout.Label("<b>" + s.displayName + ".</b> " + s.text, wrap);
            }
        }
    }
}
