/*
 * Handles a kerbal's dealings on foot with a nearby settlement, a road caravan or a creature.
 * Update runs every frame while the vessel is an EVA kerbal. It counts down any dig or harvest
 * under way, and every 0.4 s it rescans for the nearest lair, merchant, study point, mining face,
 * workshop, vault, harvestable creature, saddled beast and tunnel, then shows or hides the
 * matching part-menu events. Those events check language stage, town anger, daily caps and
 * inventory room before acting, and record progress as numeric keys in XenoTradeState; keys that
 * include a day index give the daily limits. Trade only opens a window, and OnGUI and DrawTrade
 * then call Buy and Sell against the market it chose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    // A settlement seen from a kerbal on foot: its merchant, its study points, its mining
    // faces, its workshops and its vault. Trading and working here need enough of the local
    // language, or a communicator; stealing from the vault turns the town against you.
    public class ModuleXenoSettlement : PartModule
    {
        /// <summary>
        /// The first crew member in the part, or null when it carries none; Who then falls back to
        /// the vessel's name for every message.
        /// </summary>
        ProtoCrewMember Crew { get { return part.protoModuleCrew != null && part.protoModuleCrew.Count > 0 ? part.protoModuleCrew[0] : null; } }
        string Who { get { return Crew != null ? Crew.name : vessel.vesselName; } }

        /// <summary>
        /// Every message goes to the upper centre of the screen; t is how many seconds it stays up.
        /// </summary>
        void Msg(string s, float t = 4f)
        { ScreenMessages.PostScreenMessage(s, t, ScreenMessageStyle.UPPER_CENTER); }

        /// <summary>
        /// Day number used in the daily-limit keys: the language's own DayIndex when a def is
        /// given, otherwise universal time split into fixed 21600-second days, e.g. UT 50000 gives
        /// day 2. Once the day rolls over, keys built from it change, so yesterday's counters are
        /// simply no longer read.
        /// </summary>
        double Day(LanguageDef d)
        { return d != null ? d.DayIndex(Planetarium.GetUniversalTime()) : Math.Floor(Planetarium.GetUniversalTime() / 21600.0); }

        /// <summary>
        /// Returns null for a null or unknown name; callers pass that null straight on to
        /// XenoTrade.StageReached and Day.
        /// </summary>
        LanguageDef Lang(string name)
        { LanguageDef d; return name != null && XenoLanguages.All.TryGetValue(name, out d) ? d : null; }

        /// <summary>
        /// True when any part stored in the kerbal's inventory has a prefab carrying
        /// ModuleXenoCommunicator; a communicator lets the language gates in Trade, Gather and Work
        /// pass without the needed stage. An exception anywhere in the lookup ends the search with
        /// false.
        /// </summary>
        bool HasCommunicator()
        {
            var inv = XenoTrade.Inventory(part);
            if (inv == null) return false;
            try
            {
                foreach (var name in inv.InventoryPartsList)
                {
                    var info = PartLoader.getPartInfoByName(name);
                    if (info != null && info.partPrefab != null
                        && info.partPrefab.FindModuleImplementing<ModuleXenoCommunicator>() != null)
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Finds a named child of the lair. found tells the caller whether it exists; when it does
        /// not, the lair's own position comes back, so callers must check found before trusting a
        /// distance built from it.
        /// </summary>
        Vector3d SpotPos(LairInstance L, string name, out bool found)
        {
            found = false;
            var t = L.FindChild(name);
            if (t != null) { found = true; return t.position; }
            return L.transform.position;
        }

        // ------------------------------------------------------------------ events
        [KSPEvent(guiActive = true, guiName = "Trade", active = false)]
        public void Trade()
        {
            // Returns when no merchant was found, or when there is neither a settlement nor a
            // caravan to speak for him (&& binds before ||). A caravan uses its own market with no
            // anger check; a settlement merchant refuses while the town is angry. Passing the
            // language gate stores the market and opens the window that OnGUI draws.
            if (merchant == null || sdef == null && caravanRun == null) return;
            var rep = XenoTradeState.Instance;
            MarketDef m;
            if (caravanRun != null)
            {
                // A caravan has no hackable town: its own market speaks for it, with no
                // friends to turn against you.
                if (string.IsNullOrEmpty(caravanRun.def.market) || !XenoTrade.Markets.TryGetValue(caravanRun.def.market, out m))
                { Msg("The caravan's goods are all spoken for."); return; }
            }
            else
            {
                if (rep != null && rep.Angry(sdef.lair))
                { Msg("The merchant covers the wares and turns away: nobody here trades with thieves. (Come back in a few days.)", 6f); return; }
                if (string.IsNullOrEmpty(sdef.market) || !XenoTrade.Markets.TryGetValue(sdef.market, out m))
                { Msg("This merchant has nothing to sell you."); return; }
            }

            var lang = Lang(m.language);
            if (!XenoTrade.StageReached(lang, m.minStage) && !HasCommunicator())
            {
                // Names the stage still needed; StageIndex is clamped at zero so a negative index
                // picks the first stage, and with no language def the raw minStage text is shown
                // instead.
                var lvl = lang != null ? lang.stages[Math.Max(0, XenoTrade.StageIndex(lang, m.minStage))] : null;
                Msg(string.Format("The merchant holds up fingers and coins and says a great deal, but you cannot follow "
                    + "the haggling. Learn more {0} first ({1}), or bring a communicator.",
                    lang != null ? lang.displayName : "of their language", lvl != null ? lvl.displayName : m.minStage), 7f);
                return;
            }

            // Kept in a field so the window goes on drawing this market between rescans; Update
            // closes the window once the merchant is gone or more than 12 m away.
            market = m;
            showTrade = true;
            tradeNote = m.greeting;
            // Marks the market as seen, which lets Paid and Elsewhere quote its prices while
            // trading somewhere else.
            if (rep != null) rep.Set("seen:" + m.name, 1);
        }

        [KSPEvent(guiActive = true, guiName = "Harvest", active = false)]
        public void Harvest()
        {
            // Toggles a harvest: pressing again cancels and grants nothing. Otherwise it checks
            // today's count for this creature against perDay and starts an h.seconds countdown,
            // which Update ticks down, calling FinishHarvest at zero or cancelling if the kerbal
            // walks off.
            if (harvesting != null)
            {   // pressing it again stops, and takes nothing
                harvesting = null;
                if (harvestMsg != null) ScreenMessages.RemoveMessage(harvestMsg);
                Msg("You stop.");
                return;
            }

            var c = harvestTarget;
            if (c == null || c.def.harvest == null) return;
            var st = XenoTradeState.Instance;
            if (st == null) return;
            HarvestInfo h = c.def.harvest;

            // The count is read, not raised, here; it only grows in FinishHarvest, so a harvest
            // abandoned part way costs nothing against perDay.
            if (st.Get(HarvestKey(c), 0) >= h.perDay)
            { Msg("This one has been picked clean today. Come back tomorrow, or find another."); return; }

            harvesting = c;
            harvestLeft = h.seconds;
            // The progress message lasts one second longer than the work, so it is still up when
            // FinishHarvest removes it.
            harvestMsg = ScreenMessages.PostScreenMessage(h.verb + "...", h.seconds + 1f,
                                                          ScreenMessageStyle.UPPER_CENTER);
        }

        // One per creature per (its) day, and gone if the creature moves home.
        string HarvestKey(CreatureController c)
        {
            // Key for one creature on one solar day of its body: its def name, its latitude and
            // longitude to four decimals, and the day index, e.g. a 21600 s day at UT 50000 gives
            // index 2. A body reporting a day of 1 s or less uses 21600 s. Invariant culture keeps
            // the decimal point the same whatever the locale, so the key matches between the check
            // in Harvest and the count in FinishHarvest.
            double len = c.body.solarDayLength > 1 ? c.body.solarDayLength : 21600;
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                 "harvest:{0}:{1:F4}:{2:F4}:{3}",
                                 c.def.name, c.lat, c.lon, Math.Floor(Planetarium.GetUniversalTime() / len));
        }

        void FinishHarvest()
        {
            // The harvest is cleared before anything can fail, so missing state or a full
            // inventory ends the work rather than leaving it running.
            var c = harvesting;
            harvesting = null;
            if (harvestMsg != null) ScreenMessages.RemoveMessage(harvestMsg);
            var st = XenoTradeState.Instance;
            var inv = XenoTrade.Inventory(part);
            if (c == null || st == null || inv == null) return;

            HarvestInfo h = c.def.harvest;
            // The daily count is raised only after Add places at least one item; the lifetime
            // gathered: total grows by the number actually added, which may be less than h.count.
            int n = XenoTrade.Add(inv, h.good, h.count);
            if (n <= 0) { Msg("Your hands are full: you have nowhere to put it."); return; }

            string key = HarvestKey(c);
            st.Set(key, st.Get(key, 0) + 1);
            st.Set("gathered:" + h.good, st.Get("gathered:" + h.good, 0) + n);

            var good = XenoTrade.Good(h.good);
            // With no custom text the line names the good by its display name, or by its raw part
            // name when the good is unknown; %who% in custom text becomes the kerbal's name.
            Msg("<color=#9CF0C8>" + (string.IsNullOrEmpty(h.text)
                    ? Who + " has " + (good != null ? good.displayName : h.good) + "."
                    : h.text.Replace("%who%", Who)) + "</color>", 6f);
            // Harvest, gather, work and buy all end with OnAcquired on the good's def, here
            // possibly the null from XenoTrade.Good.
            XenoTrade.OnAcquired(good, vessel, Who);
        }

        // Open a saddlebeast's panniers. The beast must be standing (or kneeling) close
        // beside this part.
        [KSPEvent(guiActive = true, guiName = "Open saddlebags", active = false)]
        public void Bags()
        {
            // Looks for a saddled beast within 5 m, the same distance Update uses to show this
            // event, and opens its panniers through the shared Saddlebags instance.
            var c = Saddlebags.BagBeastNear(vessel, 5);
            if (c != null && Saddlebags.Instance != null) Saddlebags.Instance.Open(vessel, c);
        }

        [KSPEvent(guiActive = true, guiName = "Walk through the tunnel", active = false)]
        public void Tunnel()
        {
            // Only the active vessel may walk through, and only via the portal found by the last
            // scan.
            if (portal == null || XenoRoads.Instance == null || vessel != FlightGlobals.ActiveVessel) return;
            XenoRoads.Instance.ThroughTunnel(vessel, portal);
        }

        [KSPEvent(guiActive = true, guiName = "Study", active = false)]
        public void Study()
        {
            // Needs a study point in range from the last scan. Studies marked once refuse a second
            // go, and a required trait must match the first crew member's trait, ignoring case.
            // Language studies feed ModuleXenoConverse.Advance with a computed gain and are capped
            // per language day; other studies post their text once to the message system. Either
            // kind may also collect science.
            if (study == null || lair == null) return;
            var rep = XenoTradeState.Instance;
            if (rep == null) return;

            // One key per lair and study point; the suffixes :done, :day and :n hold the once
            // flag, the day last studied and today's count.
            string key = "study:" + lair.def.name + ":" + study.name;
            if (study.once && rep.Get(key + ":done", 0) > 0)
            { Msg("You have already studied " + study.displayName + "."); return; }

            var who = Crew;
            if (!string.IsNullOrEmpty(study.requiredTrait))
            {
                if (who == null || !string.Equals(who.trait, study.requiredTrait, StringComparison.OrdinalIgnoreCase))
                { Msg("Only a " + study.requiredTrait + " can make sense of " + study.displayName + "."); return; }
            }

            // The biome is taken at the kerbal's own position and passed to science collection for
            // both kinds of study.
            string biome = Geo.Biome(vessel.mainBody, vessel.latitude, vessel.longitude);

            if (study.kind == "language")
            {
                var tongue = Lang(study.language);
                if (tongue == null) return;
                if (!XenoTrade.StageReached(tongue, study.minStage))
                {
                    // Clamped at zero like the message in Trade, so a minStage the language does
                    // not list still names its first stage.
                    var lvl = tongue.stages[Math.Max(0, XenoTrade.StageIndex(tongue, study.minStage))];
                    Msg(string.Format("Rows of wedge-and-hook signs. Without more {0} ({1}) they are just marks.",
                        tongue.displayName, lvl.displayName), 6f);
                    return;
                }

                double today = Day(tongue);
                string dayKey = key + ":day";
                // Resets the count when the stored day differs from today, so perDay applies to
                // the current language day only; the default of -1 forces a reset on the first
                // study.
                if (rep.Get(dayKey, -1) != today) { rep.Set(dayKey, today); rep.Set(key + ":n", 0); }
                if (rep.Get(key + ":n", 0) >= study.perDay)
                { Msg("The scholars gently take the tablets away: enough for today."); return; }
                rep.Set(key + ":n", rep.Get(key + ":n", 0) + 1);

                // Everything a translator can do to speed it up: talent, seniority, a communicator.
                bool comm = HasCommunicator();
                // xl is experience level plus two for a communicator. Example: points 10 by a
                // level 2 kerbal with a communicator gives xl 4 and a factor 1 + 0.5 × 4 = 3, so
                // 30; if the trait does not match the language's required trait the communicator
                // halves that to 15, and with neither the gain is zero and the study is refused.
                int xl = (who != null ? who.experienceLevel : 0) + (comm ? 2 : 0);
                // True when the language asks for no trait, or the crew member's trait matches it,
                // ignoring case.
                bool mine = string.IsNullOrEmpty(tongue.requiredTrait)
                         || who != null && string.Equals(who.trait, tongue.requiredTrait, StringComparison.OrdinalIgnoreCase);
                float gain = study.points * (1f + 0.5f * xl) * (mine ? 1f : comm ? 0.5f : 0f);
                if (gain <= 0)
                { Msg("Only a " + tongue.requiredTrait + " (or someone with a communicator) can learn from the tablets."); return; }

                Msg("<color=#C8B08A>" + Who + " spends hours with " + study.displayName + ".</color>", 5f);
                // Set on every successful language study; it only blocks a repeat when the study
                // is marked once.
                rep.Set(key + ":done", 1);
                ModuleXenoConverse.Advance(this, tongue, gain, xl, comm, Who, null);
                if (study.science > 0)
                    XenoScience.Collect(this, "xenoStudy",
                        lair.def.name + "_" + study.name, study.displayName, study.science, biome, study.text, "Field notes stored");
            }
            else
            {
                // The study text reaches the message system only the first time this point is
                // studied, since :done is set just after.
                if (rep.Get(key + ":done", 0) <= 0 && !string.IsNullOrEmpty(study.text)
                    && KSP.UI.Screens.MessageSystem.Instance != null)
                    KSP.UI.Screens.MessageSystem.Instance.AddMessage(new KSP.UI.Screens.MessageSystem.Message(
                        lair.def.displayName + ": " + study.displayName, study.text,
                        KSP.UI.Screens.MessageSystemButton.MessageButtonColor.YELLOW,
                        KSP.UI.Screens.MessageSystemButton.ButtonIcons.MESSAGE), true);
                rep.Set(key + ":done", 1);
                Msg("<color=#C8B08A>" + Who + " studies " + study.displayName + ".</color>", 5f);
                if (study.science > 0)
                    XenoScience.Collect(this, "xenoStudy",
                        lair.def.name + "_" + study.name, study.displayName, study.science, biome, study.text, "Field notes stored");
            }
        }

        [KSPEvent(guiActive = true, guiName = "Gather", active = false)]
        public void Gather()
        {
            // Toggles like Harvest: pressing while digging stops without granting. Checks run in
            // order: town anger, language stage or communicator, today's count for this face, then
            // inventory room, either an empty slot or an existing stack of the good. Passing them
            // only starts a timer; FinishGather grants the goods when Update has counted it down.
            if (digging != null)   // clicking again stops the work
            { digging = null; Msg("You stop."); return; }
            if (gather == null || lair == null) return;
            var rep = XenoTradeState.Instance;
            if (rep == null) return;

            if (rep.Angry(sdef.lair))
            { Msg("Two of them step in front of the face and fold their arms. Not after what you did."); return; }

            var lang = Lang(gather.language);
            if (!XenoTrade.StageReached(lang, gather.minStage) && !HasCommunicator())
            { Msg("They watch you warily. Learn a little more of their language before you help yourself.", 5f); return; }

            double day = Day(lang);
            // One daily key per lair, face and language day; FinishGather rebuilds the same key
            // from the same language to count the finished dig.
            string key = "gather:" + sdef.lair + ":" + gather.name + ":" + day;
            if (rep.Get(key, 0) >= gather.perDay)
            { Msg("A miner takes the pick gently from your hands: the face is worked out for today."); return; }

            var inv = XenoTrade.Inventory(part);
            if (inv == null || (inv.FirstEmptySlot() < 0 && !inv.ContainsPart(gather.good)))
            { Msg("Your hands are full: you have nowhere to put it."); return; }

            // Don't grant the mineral yet: this one takes time, and it can be interrupted.
            digging = gather;
            // At least half a second, matching the divisor Update uses when it turns digLeft into
            // a percentage.
            digLeft = Mathf.Max(0.5f, gather.seconds);
            digMsg = new ScreenMessage("", 2f, ScreenMessageStyle.UPPER_CENTER);
            Msg(Who + ": " + gather.verb.ToLowerInvariant() + "...", 2f);
        }

        void FinishGather()
        {
            // Cleared first so Update stops counting even when granting fails below.
            var g = digging;
            digging = null;
            if (digMsg != null) ScreenMessages.RemoveMessage(digMsg);

            var rep = XenoTradeState.Instance;
            var inv = XenoTrade.Inventory(part);
            if (g == null || rep == null || inv == null || sdef == null) return;

            // Goods are added before anything is counted, so a full inventory leaves today's count
            // unchanged.
            int n = XenoTrade.Add(inv, g.good, g.count);
            if (n <= 0) { Msg("Your hands are full: you have nowhere to put it."); return; }

            double day = Day(Lang(g.language));
            string key = "gather:" + sdef.lair + ":" + g.name + ":" + day;
            rep.Set(key, rep.Get(key, 0) + 1);
            rep.Set("gathered:" + g.good, rep.Get("gathered:" + g.good, 0) + n);
            var got = XenoTrade.Good(g.good);
            Msg("<color=#C8B08A>" + (string.IsNullOrEmpty(g.text)
                ? Who + " has " + (got != null ? got.displayName : g.good) + "."
                : g.text.Replace("%who%", Who)) + "</color>  (" + Math.Max(0, g.perDay - (int)rep.Get(key, 0)) + " more today)", 6f);
            XenoTrade.OnAcquired(got, vessel, Who);
        }

        [KSPEvent(guiActive = true, guiName = "Work", active = false)]
        public void Work()
        {
            // Checks in order: anger, a worker at the station, language, input count, purse, daily
            // cap. Then it takes the inputs, pays the fee and adds the outputs, putting earlier
            // steps back when a later one fails so the kerbal keeps what they came with.
            if (work == null || sdef == null) return;
            var rep = XenoTradeState.Instance;
            var inv = XenoTrade.Inventory(part);
            if (rep == null || inv == null) return;
            var W = work;

            if (rep.Angry(sdef.lair))
            { Msg("The smith turns back to the furnace. Nobody here works for thieves."); return; }

            // No smith there, no fire. Come back during the day.
            if (worker == null)
            {
                // Tells a sleeping worker from an absent one: any creature of the worker variant
                // homed at this lair and not at work counts as asleep, wherever it stands.
                bool asleep = false;
                if (XenoSpawner.Instance != null)
                    foreach (var c in XenoSpawner.Instance.Creatures)
                        if (c != null && c.homeLair == lair && !c.AtWork
                            && string.Equals(c.variant, W.workerVariant, StringComparison.OrdinalIgnoreCase))
                        { asleep = true; break; }
                Msg(asleep
                    ? "The " + W.workerVariant + " has banked the fire and gone to sleep. Come back in the morning."
                    : "Nobody is at the " + W.displayName + " to do it for you. Come back when they are at work.");
                return;
            }

            var lang = Lang(W.language);
            if (!XenoTrade.StageReached(lang, W.minStage) && !HasCommunicator())
            { Msg("The " + W.workerVariant + " looks at what you hold out, then at you, and waits. "
                  + "You cannot explain what you want yet.", 5f); return; }

            var input = XenoTrade.Good(W.input);
            var output = XenoTrade.Good(W.output);
            // Both goods must be known to XenoTrade, or the press does nothing and shows no
            // message.
            if (input == null || output == null) return;

            if (XenoTrade.Count(inv, W.input) < W.inputCount)
            { Msg(string.Format("The {0} wants {1} x {2} for that. You have {3}.",
                W.workerVariant, W.inputCount, input.displayName, XenoTrade.Count(inv, W.input))); return; }

            int gold, silver;
            float worth = XenoTrade.Purse(inv, out gold, out silver);
            // A 0.001 tolerance lets a purse worth exactly the fee pass despite float rounding;
            // the same margin is used on the buy buttons.
            if (worth + 0.001f < W.fee)
            { Msg(string.Format("The fee is {0:F0} silver, and you cannot pay it.", W.fee)); return; }

            double day = Day(lang);
            string key = "work:" + sdef.lair + ":" + W.name + ":" + day;
            if (rep.Get(key, 0) >= W.perDay)
            { Msg("The furnace is full for today. Come back tomorrow."); return; }

            // Pay, then make.
            if (!XenoTrade.Remove(inv, W.input, W.inputCount)) return;
            // When the fee cannot be taken, the inputs already removed are put back.
            if (W.fee > 0 && !XenoTrade.Pay(inv, W.fee))
            { XenoTrade.Add(inv, W.input, W.inputCount); Msg("You cannot pay the fee."); return; }
            int made = XenoTrade.Add(inv, W.output, W.outputCount);
            // With no room for the output, the inputs come back and the fee is refunded rounded to
            // whole coins, e.g. a fee of 2.6 returns 3.
            if (made <= 0)
            {
                XenoTrade.Add(inv, W.input, W.inputCount);
                if (W.fee > 0) XenoTrade.GiveCoins(inv, Mathf.RoundToInt(W.fee));
                Msg("You have nowhere to put it."); return;
            }

            // Today's count and the lifetime made: total rise only after the output is in the
            // inventory.
            rep.Set(key, rep.Get(key, 0) + 1);
            rep.Set("made:" + W.output, rep.Get("made:" + W.output, 0) + made);
            Msg("<color=#FFC080>" + (string.IsNullOrEmpty(W.text)
                ? "The work is done." : W.text.Replace("%who%", Who)) + "</color>", 7f);
            XenoTrade.OnAcquired(output, vessel, Who);
        }

        [KSPEvent(guiActive = true, guiName = "Take gold coins", active = false)]
        public void TakeGold() { Take(true); }

        [KSPEvent(guiActive = true, guiName = "Take silver coins", active = false)]
        public void TakeSilver() { Take(false); }

        /// <summary>
        /// Works only while standing in the vault. The coins left are kept per lair under vaultG:
        /// or vaultS:, starting from the vault's configured amounts on the first take. Each take
        /// moves up to takeGold or takeSilver coins, sets the town's anger to end angerDays body
        /// days from now, and calls the guards.
        /// </summary>
        void Take(bool gold)
        {
            if (!inVault || sdef == null || sdef.vault == null) return;
            var rep = XenoTradeState.Instance;
            if (rep == null) return;
            var v = sdef.vault;

            string key = (gold ? "vaultG:" : "vaultS:") + sdef.lair;
            int have = (int)rep.Get(key, gold ? v.gold : v.silver);
            if (have <= 0)
            { Msg(gold ? "The gold is gone. Only dust and empty chests." : "The silver chests are empty."); return; }

            // Coins are ranked by currency value: gold takes the highest, silver the lowest; with
            // a single coin type both buttons take the same coin.
            var coins = XenoTrade.Goods.Values.Where(g => g.IsCoin).OrderBy(g => g.currency).ToList();
            if (coins.Count == 0) return;
            var coin = gold ? coins[coins.Count - 1] : coins[0];
            int wanted = Math.Min(have, gold ? v.takeGold : v.takeSilver);

            // The vault is reduced by what actually fit, e.g. 40 left, takeGold 10 and room for 6
            // leaves 34.
            int n = XenoTrade.Add(XenoTrade.Inventory(part), coin.part, wanted);
            if (n <= 0) { Msg("Your inventory is full."); return; }
            rep.Set(key, have - n);

            // The reputation penalty and the theft warning apply only when the town was not
            // already angry, but every take pushes the anger deadline out again from the present
            // time.
            bool wasFriend = !rep.Angry(sdef.lair);
            rep.AngerUntil[sdef.lair] = Planetarium.GetUniversalTime()
                + v.angerDays * (vessel.mainBody.solarDayLength > 1 ? vessel.mainBody.solarDayLength : 21600);
            if (wasFriend && Reputation.Instance != null && v.reputationPenalty > 0)
                Reputation.Instance.AddReputation(-v.reputationPenalty, TransactionReasons.None);

            Msg(string.Format("<color=#FFD070>{0} stuffs {1} {2} into a pocket.</color>  ({3} left)",
                Who, n, coin.displayName + (n > 1 ? "s" : ""), have - n), 5f);
            if (wasFriend)
                Msg("<color=#FF7060>Theft! The whole town will remember this.</color>", 6f);

            Alarm(true);
        }

        /// <summary>
        /// Universal time before which the wardens' shout is not repeated.
        /// </summary>
        double nextAlarm;

        void Alarm(bool theft)
        {
            // Provokes every guard-variant creature whose home or current lair is this one, on
            // every call. Update calls this on each 0.4 s scan while the kerbal stands in the
            // vault, so guards are provoked again and again; only the message is limited, to once
            // per 20 s of universal time, and only when some guard answered.
            if (lair == null || sdef == null || sdef.vault == null) return;
            var spawner = XenoSpawner.Instance;
            if (spawner == null) return;

            // Every guard belonging to the lair comes running.
            int arrived = 0;
            foreach (var c in spawner.Creatures)
            {
                if (c == null || c.homeLair != lair && c.lair != lair) continue;
                if (!string.Equals(c.variant, sdef.vault.guardVariant, StringComparison.OrdinalIgnoreCase)) continue;
                c.Provoke(vessel, sdef.vault.aggroTime);
                arrived++;
            }

            if (arrived > 0 && Planetarium.GetUniversalTime() >= nextAlarm)
            {
                nextAlarm = Planetarium.GetUniversalTime() + 20;
                Msg(theft ? "<color=#FF7060>\"Tesh! Tesh! Tahl-dor!\" The wardens are coming.</color>"
                          : "<color=#FF7060>\"Tesh!\" The wardens lower their spears and charge!</color>", 6f);
            }
        }

        // ------------------------------------------------------------------ state
        LairInstance lair;
        /// <summary>
        /// Settlement def found by the lair's def name; null when the nearest lair is not a
        /// settlement.
        /// </summary>
        SettlementDef sdef;
        CreatureController merchant;
        /// <summary>
        /// Whether the shut-stall message has been shown; cleared once no off-shift merchant is
        /// seen nearby, so it shows once per closing.
        /// </summary>
        bool closedSaid;
        StudyDef study;
        GatherDef gather;
        WorkDef work;
        /// <summary>
        /// A creature of the work's worker variant, at work and within 18 m of the station, found
        /// on each scan.
        /// </summary>
        CreatureController worker;

        GatherDef digging;       // a diggable being taken (null when free)
        /// <summary>
        /// Seconds left on the current dig.
        /// </summary>
        float digLeft;
        ScreenMessage digMsg;
        /// <summary>
        /// True while the kerbal is inside the vault radius; it gates the take-coin events.
        /// </summary>
        bool inVault;
        /// <summary>
        /// Whether the doorway warning has been shown on this approach.
        /// </summary>
        bool warned;
        /// <summary>
        /// Countdown to the next rescan, in real frame time.
        /// </summary>
        float uiTimer;

        /// <summary>
        /// Nearest creature with something to harvest, from the last scan; harvesting below is the
        /// one being worked on now and may differ.
        /// </summary>
        CreatureController harvestTarget;
        CreatureController harvesting;
        float harvestLeft;
        ScreenMessage harvestMsg;
        /// <summary>
        /// Set when the merchant found is a road caravan's; Trade then uses its market instead of
        /// the settlement's.
        /// </summary>
        CaravanRun caravanRun;
        RoadPiece portal;

        public void Update()
        {
            // Does nothing outside flight or for a vessel that is not an EVA kerbal, so a crewed
            // craft never scans.
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || !vessel.isEVA) return;

            if (digging != null)
            {
                digLeft -= TimeWarp.deltaTime;
                if (digMsg != null)
                {
                    // Percentage done, e.g. 4 seconds of work with 1 left shows 75%.
                    digMsg.message = string.Format("{0}: {1:P0}", digging.verb,
                                                   Mathf.Clamp01(1f - digLeft / Mathf.Max(0.5f, digging.seconds)));
                    ScreenMessages.PostScreenMessage(digMsg);
                }
                // FinishGather is reached only by running the timer out; the rescan below can drop
                // the dig first if the kerbal leaves the face.
                if (digLeft <= 0) FinishGather();
            }

            if (harvesting != null)
            {
                harvestLeft -= TimeWarp.deltaTime;
                // You do the gathering on your feet - and you cannot walk off with the creature.
                if (harvesting == null
                    || (harvesting.WorldPos - vessel.GetWorldPos3D()).magnitude
                       > harvesting.def.harvest.range + harvesting.def.size * 0.4 + 3)
                { harvesting = null; Msg("You walked away."); }
                else if (harvestLeft <= 0) FinishHarvest();
            }

            // The rest runs every 0.4 s; every found field is cleared and worked out afresh on
            // each scan.
            uiTimer -= Time.deltaTime;
            if (uiTimer > 0) return;
            uiTimer = 0.4f;

            var lm = LairManager.Instance;
            // Nearest loaded lair within 1500 m.
            lair = lm != null ? lm.NearestLoaded(vessel, 1500) : null;
            sdef = null;
            merchant = null;
            study = null;
            gather = null;
            work = null;
            worker = null;
            bool everyoneAsleep = false;

            SettlementDef def;
            if (lair != null && XenoTrade.Settlements.TryGetValue(lair.def.name, out def)) sdef = def;

            var me = vessel.GetWorldPos3D();

            if (sdef != null)
            {
                // A merchant only keeps his stall while he is at work; off-shift he is
                // not there to trade with.
                var spawner = XenoSpawner.Instance;
                // Only merchants within 8 m count; each nearer one found shrinks the limit.
                double bestC = 8;
                if (spawner != null && !string.IsNullOrEmpty(sdef.market))
                    foreach (var c in spawner.Creatures)
                    {
                        if (c == null || c.homeLair != lair || !string.Equals(c.variant, sdef.merchantVariant, StringComparison.OrdinalIgnoreCase)) continue;
                        double d = (c.WorldPos - me).magnitude;
                        if (d >= bestC) continue;
                        // An off-shift merchant closer than the best so far sets everyoneAsleep
                        // but is never chosen.
                        if (!c.AtWork) { everyoneAsleep = true; continue; }   // off-shift, even if home
                        bestC = d; merchant = c;
                    }

                // Pick the nearest study point to us.
                double best = double.MaxValue;
                foreach (var s in sdef.studies)
                {
                    bool found;
                    var wp = SpotPos(lair, s.at, out found);
                    // A study point whose named child is missing is skipped rather than measured
                    // from the lair's centre.
                    if (!found) continue;
                    double d = (wp - me).magnitude;
                    if (d < s.radius && d < best) { best = d; study = s; }
                }

                // The nearest face, and the nearest work-station.
                double bestG = double.MaxValue;
                foreach (var g in sdef.gathers)
                {
                    bool found; var wp = SpotPos(lair, g.at, out found);
                    double d = (wp - me).magnitude;
                    // Faces and stations count only when their named child exists and the kerbal
                    // is inside that spot's own radius.
                    if (found && d < g.radius && d < bestG) { bestG = d; gather = g; }
                }
                double bestW = double.MaxValue;
                foreach (var w in sdef.works)
                {
                    bool found; var wp = SpotPos(lair, w.at, out found);
                    double d = (wp - me).magnitude;
                    if (found && d < w.radius && d < bestW) { bestW = d; work = w; }
                }

                // Work only gets done with the worker there to do it.
                if (work != null && XenoSpawner.Instance != null)
                {
                    bool found; var wp = SpotPos(lair, work.at, out found);
                    // The worker search starts 18 m from the station.
                    double bestWorker = 18;
                    foreach (var c in XenoSpawner.Instance.Creatures)
                        if (c != null && c.homeLair == lair && c.AtWork
                            && string.Equals(c.variant, work.workerVariant, StringComparison.OrdinalIgnoreCase)
                            && (c.WorldPos - wp).magnitude < bestWorker)
                        { bestWorker = (c.WorldPos - wp).magnitude; worker = c; }
                }

                // The vault.
                bool wasInVault = inVault;
                inVault = false;
                if (sdef.vault != null)
                {
                    bool found;
                    var wp = SpotPos(lair, sdef.vault.at, out found);
                    if (found)
                    {
                        double d = (wp - me).magnitude;
                        // Warns once per approach, and only the active vessel; warned clears past
                        // twice the warn radius, so with warnRadius 10 the warning shows inside 10
                        // m and rearms beyond 20 m.
                        if (d < sdef.vault.warnRadius && !warned && vessel == FlightGlobals.ActiveVessel)
                        { warned = true; Msg("<color=#FFB060>A warden steps across the doorway: \"Tesh!\" This room is not for strangers.</color>", 6f); }
                        if (d > sdef.vault.warnRadius * 2) warned = false;
                        inVault = d < sdef.vault.radius;
                        // Calls the guards on every scan while the kerbal is inside.
                        if (inVault) Alarm(false);
                    }
                }
                // The description shows only on the scan where the kerbal first enters.
                if (inVault && !wasInVault && vessel == FlightGlobals.ActiveVessel)
                    Msg("<color=#FFD070>Chests of gold and silver coins, stamped with the smith-kings' marks.</color>", 5f);
            }

            // The road: a merchant who walks between towns stands where he is, so you can stop
            // him and trade before you ever reach a lair. He speaks for his own goods, and has
            // no friends to turn against you.
            caravanRun = null;
            var roads = XenoRoads.Instance;
            // A caravan merchant is looked for only when no settlement merchant was found, within
            // 8 m.
            if (merchant == null && roads != null)
            {
                CaravanRun run;
                var w = roads.CaravanMerchant(me, 8, out run);
                if (w != null) { merchant = w; caravanRun = run; }
            }

            // While the window is open, asks the caravan merchant to hold for 1.5 facing the
            // bearing to the kerbal; each 0.4 s scan renews it.
            if (showTrade && caravanRun != null && merchant != null)
                merchant.HoldForConversation(Geo.Bearing(merchant.body, merchant.lat, merchant.lon,
                                                         vessel.latitude, vessel.longitude), 1.5f);

            // Harvest: the nearest creature that has something to take.
            harvestTarget = null;
            if (XenoSpawner.Instance != null)
            {
                double bestH = double.MaxValue;
                foreach (var c in XenoSpawner.Instance.Creatures)
                {
                    if (c == null || c.def.harvest == null) continue;
                    // Distance is measured to the creature's edge, taken as 0.4 × its size, so a
                    // larger creature can be harvested from farther out.
                    double d = (c.WorldPos - me).magnitude - c.def.size * 0.4;
                    if (d < c.def.harvest.range && d < bestH) { bestH = d; harvestTarget = c; }
                }
            }
            var hb = Events["Harvest"];
            // The event stays up while harvesting even with nothing new in range, so the stop
            // label remains.
            hb.active = harvestTarget != null || harvesting != null;
            if (harvesting != null) hb.guiName = "Stop " + harvesting.def.harvest.verb.ToLowerInvariant();
            else if (harvestTarget != null) hb.guiName = harvestTarget.def.harvest.verb + " (" + harvestTarget.def.displayName + ")";

            // Saddlebags: a saddled beast close by opens.
            var bagBeast = Saddlebags.BagBeastNear(vessel, 5);
            var bb = Events["Bags"];
            bb.active = bagBeast != null;
            if (bagBeast != null) bb.guiName = "Open " + bagBeast.def.displayName + "'s saddlebags";

            // A tunnel mouth within walking distance of where you are standing.
            portal = roads != null ? roads.PortalNear(me) : null;
            var pb = Events["Tunnel"];
            pb.active = portal != null;
            // Label shows the tunnel's length as s1 - s0 of its span.
            if (portal != null) pb.guiName = string.Format("Walk through the tunnel ({0:F0} m)", portal.span.s1 - portal.span.s0);

            var te = Events["Trade"];
            te.active = merchant != null;
            if (merchant != null) te.guiName = caravanRun != null ? "Trade with the caravan" : "Trade with the merchant";
            // Says the stall is shut only once per closing and only to the active vessel.
            if (everyoneAsleep && merchant == null && !closedSaid && vessel == FlightGlobals.ActiveVessel)
            { closedSaid = true; Msg("The stall is shut: its keeper is asleep, or has gone home for the night. Come back by day.", 5f); }
            if (!everyoneAsleep) closedSaid = false;

            var ge = Events["Gather"];
            ge.active = gather != null || digging != null;
            if (digging != null) ge.guiName = "Stop " + digging.verb.ToLowerInvariant();
            else if (gather != null) ge.guiName = gather.verb;
            var we = Events["Work"];
            we.active = work != null;
            if (work != null)
            {
                var w_in = XenoTrade.Good(work.input);
                we.guiName = string.Format("{0} ({1} x {2}{3})", work.verb, work.inputCount,
                                           w_in != null ? w_in.displayName : work.input,
                                           work.fee > 0 ? string.Format(" + {0:F0} silver", work.fee) : "");
            }

            // Walk away from the face and the work stops: nothing granted, nothing counted.
            if (digging != null && gather != digging)
            { digging = null; Msg("You walked away from the face."); }
            // The Study event follows the study point found by this scan.
            var se = Events["Study"];
            se.active = study != null;
            if (study != null) se.guiName = "Study " + study.displayName;
            Events["TakeGold"].active = inVault;
            Events["TakeSilver"].active = inVault;

            // Closes the window once the merchant is gone or more than 12 m away.
            if (showTrade)
                if (merchant == null || (merchant.WorldPos - me).magnitude > 12) showTrade = false;
        }

        // ------------------------------------------------------------------ UI
        bool showTrade;
        /// <summary>
        /// 0 shows what the market sells, 1 what it buys.
        /// </summary>
        int tab;
        Vector2 scroll;
        /// <summary>
        /// Kept across frames so a dragged window stays where it was left.
        /// </summary>
        Rect window = new Rect(120, 100, 600, 560);
        /// <summary>
        /// Last line shown in the window: the greeting from Trade, then the result of each Buy or
        /// Sell.
        /// </summary>
        string tradeNote = "";
        /// <summary>
        /// Chooses the green or amber colour for tradeNote.
        /// </summary>
        bool noteGood;
        /// <summary>
        /// Market chosen when Trade opened the window.
        /// </summary>
        MarketDef market;

        void OnGUI()
        {
            // Draws only for the active vessel; the window id comes from the module's instance id.
            if (!showTrade || market == null || !HighLogic.LoadedSceneIsFlight || vessel != FlightGlobals.ActiveVessel) return;
            GUI.skin = HighLogic.Skin;
            window = GUILayout.Window(GetInstanceID(), window, DrawTrade, market.displayName, GUILayout.Width(600), GUILayout.Height(560));
        }

        /// <summary>
        /// Part name to icon texture, shared by every instance.
        /// </summary>
        static readonly Dictionary<string, Texture> icons = new Dictionary<string, Texture>();

        static Texture Icon(string part)
        {
            Texture t;
            // Null results are cached too, so a part with no icon is not looked up again.
            if (icons.TryGetValue(part, out t)) return t;
            t = null;
            var info = PartLoader.getPartInfoByName(part);
            if (info != null && !string.IsNullOrEmpty(info.partUrl))
            {
                // partUrl is ".../Parts/<pack>/<part>/model" and the icon lives under
                // ".../Parts/@thumbs/<part>_icon".
                var i = info.partUrl.LastIndexOf("Parts/", StringComparison.Ordinal);
                // Keeps everything up to and including "Parts/" (6 characters), e.g.
                // "A/Parts/pack/p/model" becomes "A/Parts/@thumbs/p_icon".
                var url = i < 0 ? null : info.partUrl.Substring(0, i + 6) + "@thumbs/" + part + "_icon";
                if (url != null) t = GameDatabase.Instance.GetTexture(url, false);
            }
            icons[part] = t;
            return t;
        }

        static GUIStyle rich, small, head, price, note, btn;
        void Styles()
        {
            // Built once and shared by every instance, on the first draw.
            if (rich != null) return;
            rich = new GUIStyle(HighLogic.Skin.label) { richText = true, wordWrap = true, fontSize = 13 };
            small = new GUIStyle(rich) { fontSize = 11 };
            head = new GUIStyle(rich) { fontSize = 15, fontStyle = FontStyle.Bold };
            price = new GUIStyle(rich) { fontSize = 14, alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Bold };
            note = new GUIStyle(rich) { fontSize = 13, fontStyle = FontStyle.Italic };
            btn = new GUIStyle(HighLogic.Skin.button) { fontSize = 13, fontStyle = FontStyle.Bold };
        }

        void DrawTrade(int id)
        {
            Styles();
            var inv = XenoTrade.Inventory(part);
            int gold, silver;
            float worth = XenoTrade.Purse(inv, out gold, out silver);
            var rep = XenoTradeState.Instance;
            var lang = Lang(market.language);
            // Stock and sale counts are keyed by the market language's day, so they refill when it
            // rolls over.
            double today = Day(lang);

            // Your purse, as gold and silver pieces
            GUILayout.BeginHorizontal();
            // Gold shows the highest-value coin's icon and silver the cheapest's.
            var g1 = Icon(CoinPart(true));
            var s1 = Icon(CheapestCoin());
            if (g1 != null) GUILayout.Label(g1, GUILayout.Width(28), GUILayout.Height(28));
            GUILayout.Label(string.Format("<b>{0}</b>", gold), head, GUILayout.Width(36));
            if (s1 != null) GUILayout.Label(s1, GUILayout.Width(28), GUILayout.Height(28));
            GUILayout.Label(string.Format("<b>{0}</b>", silver), head, GUILayout.Width(36));
            GUILayout.Label(string.Format("{0}'s purse: worth <b>{1:F0} silver</b>  <size=11>(a gold coin is {2})</size>", Who, worth, GoldValue()), rich);
            GUILayout.EndHorizontal();

            if (!string.IsNullOrEmpty(tradeNote))
                GUILayout.Label((noteGood ? "<color=#B8E8A0>" : "<color=#F0C8A0>") + tradeNote + "</color>", note);

            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            if (GUILayout.Toggle(tab == 0, " Buy (" + market.sells.Count + ") ", btn)) tab = 0;
            // The Sell tab appears only when the market buys something; its count is how many of
            // those goods the kerbal carries.
            if (market.buys.Count > 0 && GUILayout.Toggle(tab == 1, " Sell (" + market.buys.Count(b => XenoTrade.Count(inv, b.part) > 0) + ") ", btn)) tab = 1;
            GUILayout.EndHorizontal();

            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(380));
            if (tab == 0)
            {
                foreach (var o in market.sells)
                {
                    // Per market, good and day; left is the offer's stock minus today's sales.
                    string stockKey = "stock:" + market.name + ":" + o.good + ":" + today;
                    int sold = rep != null ? (int)rep.Get(stockKey, 0) : 0;
                    int left = o.stock - sold;
                    int mine = XenoTrade.Count(inv, o.good);

                    GUILayout.BeginHorizontal(HighLogic.Skin.box);
                    Row(o.good, o.def.displayName,
                        o.def.description + Elsewhere(o.good, o.price),
                        left > 0 ? string.Format("{0} left today{1}", left, mine > 0 ? " - you carry " + mine : "") : "<color=#E08080>sold out until tomorrow</color>");
                    GUILayout.Label(string.Format("{0:F0}<size=11> silver</size>", o.price), price, GUILayout.Width(70));
                    // Buy needs stock left today and a purse worth the price.
                    GUI.enabled = left > 0 && worth + 0.001f >= o.price;
                    if (GUILayout.Button(worth + 0.001f >= o.price ? "Buy" : "Too dear", btn, GUILayout.Width(80), GUILayout.Height(40)))
                        Buy(o, stockKey, sold);
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                }
            }
            else
            {
                // What they buy - and what that is sold for elsewhere.
                foreach (var b in market.buys)
                {
                    string soldKey = "bought:" + market.name + ":" + b.part + ":" + today;
                    int n = rep != null ? (int)rep.Get(soldKey, 0) : 0;
                    int mine = XenoTrade.Count(inv, b.part);
                    // How many more of this good the market takes today, never below zero.
                    int left = Math.Max(0, b.perDay - n);

                    GUILayout.BeginHorizontal(HighLogic.Skin.box);
                    Row(b.part, b.displayName, Paid(b.part, b.price),
                        string.Format("you carry {0}; they will take {1} more today", mine, left));
                    GUILayout.Label(string.Format("{0:F0}<size=11> silver</size>", b.price), price, GUILayout.Width(70));
                    GUILayout.BeginVertical(GUILayout.Width(80));
                    GUI.enabled = mine > 0 && left > 0;
                    if (GUILayout.Button("Sell 1", btn)) Sell(b, soldKey, n, 1);
                    // Sells as many as both the kerbal holds and the market still takes; with
                    // either at zero the buttons are disabled.
                    if (GUILayout.Button("Sell " + Math.Min(mine, left), btn)) Sell(b, soldKey, n, Math.Min(mine, left));
                    GUI.enabled = true;
                    GUILayout.EndVertical();
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.EndScrollView();

            if (GUILayout.Button("Close", btn)) showTrade = false;
            GUI.DragWindow();
        }

        void Row(string part_, string title, string desc, string status)
        {
            // An icon, or a matching gap when none exists, then title, optional description and
            // status stacked beside it.
            var t = Icon(part_);
            if (t != null) GUILayout.Label(t, GUILayout.Width(56), GUILayout.Height(56)); else GUILayout.Space(60);
            GUILayout.BeginVertical();
            GUILayout.Label("<b>" + title + "</b>", rich);
            if (!string.IsNullOrEmpty(desc)) GUILayout.Label(desc, small);
            GUILayout.Label("<size=11><color=#C8C8A0>" + status + "</color></size>", small);
            GUILayout.EndVertical();
        }

        // Where else, among the markets already seen, this is sold, and for how much.
        string Paid(string good, float here)
        {
            // Lists every other market already seen that sells this good, at any price.
            var rep = XenoTradeState.Instance;
            if (rep == null) return "";
            var bits = new List<string>();
            foreach (var other in XenoTrade.Markets.Values)
            {
                if (other == market || rep.Get("seen:" + other.name, 0) <= 0) continue;
                foreach (var o in other.sells)
                    if (o.good == good) bits.Add(string.Format("{0:F0} at {1}", o.price, other.displayName.Split(':')[0].Replace(" market", "")));
            }
            return bits.Count == 0 ? "" : "<color=#A0C8E8>Sold for " + string.Join(", ", bits.ToArray()) + "</color>";
        }

        string Elsewhere(string good, float here)
        {
            // Lists seen markets that buy this good for more than half a silver above this price,
            // e.g. at 10 here, 10.4 is left out and 11 shown.
            var rep = XenoTradeState.Instance;
            if (rep == null) return "";
            var bits = new List<string>();
            foreach (var other in XenoTrade.Markets.Values)
            {
                if (other == market || rep.Get("seen:" + other.name, 0) <= 0) continue;
                foreach (var b in other.buys)
                    if (b.part == good && b.price > here + 0.5f)
                        bits.Add(string.Format("{0:F0} at {1}", b.price, other.displayName.Split(':')[0].Replace(" market", "")));
            }
            return bits.Count == 0 ? "" : "\n<color=#9FD89F>Fetches " + string.Join(", ", bits.ToArray()) + "</color>";
        }

        // What the most valuable coin is worth in silver.
        string GoldValue()
        {
            // Needs at least two coin types; otherwise it shows "-".
            var goldN = XenoTrade.Goods.Values.Where(x => x.IsCoin).OrderBy(x => x.currency).ToList();
            return goldN.Count > 1 ? goldN[goldN.Count - 1].currency.ToString("F0") + " silver" : "-";
        }

        static string CoinPart(bool highest)
        {
            // Empty string when no good is a coin.
            var all = XenoTrade.Goods.Values.Where(x => x.IsCoin).OrderBy(x => x.currency).ToList();
            if (all.Count == 0) return "";
            return highest ? all[all.Count - 1].part : all[0].part;
        }

        void Buy(MarketOffer o, string stockKey, int sold)
        {
            // Checks room, pays, then adds the good; if the add still fails the price is refunded.
            // The day's stock count rises only after the good is in the inventory.
            var inv = XenoTrade.Inventory(part);
            var rep = XenoTradeState.Instance;
            noteGood = false;
            if (inv == null || rep == null) return;
            if (XenoTrade.Room(inv, o.good) < 1)
            { tradeNote = "Your hands are full: you have nowhere to put it."; return; }
            int g0, s0;
            float before = XenoTrade.Purse(inv, out g0, out s0);
            if (!XenoTrade.Pay(inv, o.price))   // gold and silver if you have it, change if not
            { tradeNote = "You cannot afford it."; return; }
            if (XenoTrade.Add(inv, o.good, 1) <= 0)
            {
                // No room after all - give the money back in the cheapest coin.
                int g1, s1;
                float after = XenoTrade.Purse(inv, out g1, out s1);
                // The refund is the drop in purse worth, rounded, paid as that many of the
                // cheapest coin, e.g. 50 before and 38 after gives 12.
                XenoTrade.Add(inv, CheapestCoin(), Mathf.RoundToInt(before - after));
                tradeNote = "It does not fit in your inventory. The merchant hands your coins back.";
                return;
            }
            rep.Set(stockKey, sold + 1);
            int g2, s2;
            XenoTrade.Purse(inv, out g2, out s2);
            noteGood = true;
            tradeNote = string.Format("\"Ena tahl, ena sul.\" The merchant wraps the {0} in a cloth for you. ({1:F0} silver paid; {2} gold and {3} silver left)", o.def.displayName, o.price, g2, s2);
            XenoTrade.OnAcquired(o.def, vessel, Who);
        }

        /// <summary>
        /// True when XenoTrade.Room reports space for at least one of the good.
        /// </summary>
        static bool CanStack(ModuleInventoryPart inv, string good)
        { return XenoTrade.Room(inv, good) > 0; }

        void Sell(MarketBuy b, string key, int got, int n)
        {
            // Removes the goods, asks GiveCoins with its dry-run flag whether the coins fit, then
            // pays for real. Both counts and the lifetime sold: and earned totals rise only after
            // payment.
            var inv = XenoTrade.Inventory(part);
            var rep = XenoTradeState.Instance;
            noteGood = false;
            if (inv == null || rep == null || n <= 0) return;
            // The price is cast to whole silver before multiplying by the count.
            int total = (int)b.price * n;
            if (!XenoTrade.Remove(inv, b.part, n)) { tradeNote = "You fumble in your pack and cannot find it."; return; }
            // Check first that the coins fit, then pay them out.
            if (XenoTrade.GiveCoins(inv, total, true) < total)
            {
                // The goods go back when the dry run says the coins will not fit.
                XenoTrade.Add(inv, b.part, n);
                tradeNote = "You have no room for the coins. Make space in your pack (or your beast's saddlebags) first.";
                return;
            }
            // The real payment may still come out short; any shortfall is added to the note below.
            int paid = XenoTrade.GiveCoins(inv, total, false);
            rep.Set(key, got + n);
            rep.Set("sold:" + b.part, rep.Get("sold:" + b.part, 0) + n);
            rep.Set("earned", rep.Get("earned", 0) + paid);
            noteGood = true;
            tradeNote = n == 1
                ? string.Format("The merchant turns the {0} over and over, then counts out {1} silver.", b.displayName, paid)
                : string.Format("The merchant checks each {0} and counts out {1} silver for the {2}.", b.displayName, paid, n);
            if (paid < total) tradeNote += string.Format(" ({0} silver would not fit in your pack.)", total - paid);
        }

        static string CheapestCoin()
        {
            // The part name of the lowest-value coin, or null when no good is a coin.
            var cheapest = XenoTrade.Goods.Values.Where(x => x.IsCoin).OrderBy(x => x.currency).FirstOrDefault();
            return cheapest != null ? cheapest.part : null;
        }
    }
}
