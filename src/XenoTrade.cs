/*
 * Loads the alien trade configuration from the game database into static lookups, and offers
 * helpers for counting, adding and removing stacked parts in a kerbal or vessel inventory. Load
 * fills goods first, because markets and settlements check their goods against that table. The
 * coin helpers GiveCoins and Pay are built on Add, Remove and Count, and each Add or Remove ends
 * by firing the inventory-changed event. OnAcquired and OnRecovered turn goods on the kit or on a
 * recovered vessel into discoveries, revealed settlements, reputation and science.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// XENO_GOOD / XENO_MARKET / XENO_SETTLEMENT / XENO_DIALOGUE configs, inventory plumbing,
    /// and the alien currency.
    /// </summary>
    public static class XenoTrade
    {
        /// <summary>
        /// Goods keyed by part name; when two configs name the same part, the later one replaces
        /// the earlier.
        /// </summary>
        public static readonly Dictionary<string, GoodDef> Goods = new Dictionary<string, GoodDef>();
        /// <summary>
        /// Markets keyed by their config name; a later duplicate name replaces the earlier entry.
        /// </summary>
        public static readonly Dictionary<string, MarketDef> Markets = new Dictionary<string, MarketDef>();
        /// <summary>
        /// Settlements keyed by lair name; a later duplicate lair replaces the earlier entry.
        /// </summary>
        public static readonly Dictionary<string, SettlementDef> Settlements = new Dictionary<string, SettlementDef>();
        /// <summary>
        /// Dialogues are a plain list, so entries that share a name are all kept.
        /// </summary>
        public static readonly List<DialogueDef> Dialogues = new List<DialogueDef>();

        /// <summary>
        /// Splits a config value on commas or semicolons and trims each piece, e.g. "a; b,c" gives
        /// ["a","b","c"].
        /// </summary>
        static string[] List(string s)
        {
            // Null or empty input gives an empty array, so evidenceFor on a loaded good is never
            // null.
            return string.IsNullOrEmpty(s) ? new string[0]
                : s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                   .Select(x => x.Trim()).ToArray();
        }

        /// <summary>
        /// Rebuilds every table from scratch; it must run before any lookup, and calling it again
        /// does not pile up duplicates.
        /// </summary>
        public static void Load()
        {
            // Clearing comes before the database check, so without a database all tables end up
            // empty rather than stale.
            Goods.Clear(); Markets.Clear(); Settlements.Clear(); Dialogues.Clear();
            if (GameDatabase.Instance == null) return;
            foreach (var c in GameDatabase.Instance.GetConfigs("XENO_GOOD"))
            {
                var n = c.config;
                var g = new GoodDef { part = n.GetValue("part") };
                // A good with no part name cannot be keyed and is skipped.
                if (string.IsNullOrEmpty(g.part)) continue;
                g.displayName = n.GetValue("displayName") ?? g.part;
                g.body = n.GetValue("body"); g.description = n.GetValue("description") ?? "";
                g.utility = n.GetValue("utility") ?? "";
                g.specimen = n.GetValue("specimen");
                // Numeric fields keep their default value when the key is absent from the config.
                n.TryGetValue("currency", ref g.currency); n.TryGetValue("reputation", ref g.reputation);
                n.TryGetValue("science", ref g.science); n.TryGetValue("scienceCap", ref g.scienceCap);
                n.TryGetValue("labScience", ref g.labScience); n.TryGetValue("primerBonus", ref g.primerBonus);
                n.TryGetValue("evidence", ref g.evidence);
                g.evidenceFor = List(n.GetValue("evidenceFor"));
                // An unset or non-positive cap defaults to five times the per-artifact science,
                // e.g. science 2 gives a cap of 10.
                if (g.scienceCap <= 0) g.scienceCap = g.science * 5f;
                // The body may match by either name field; it stays null when no bodies are loaded
                // or none match, and SubmitRecoveryScience then falls back to the home body.
                g.celestialBody = FlightGlobals.Bodies == null ? null
                    : FlightGlobals.Bodies.FirstOrDefault(b => b.name == g.body || b.bodyName == g.body);
                Goods[g.part] = g;
            }
            foreach (var c in GameDatabase.Instance.GetConfigs("XENO_MARKET"))
            {
                var n = c.config;
                var m = new MarketDef { name = n.GetValue("name") };
                if (string.IsNullOrEmpty(m.name)) continue;
                m.displayName = n.GetValue("displayName") ?? m.name;
                m.language = n.GetValue("language");
                m.minStage = n.GetValue("minStage");
                m.greeting = n.GetValue("greeting") ?? "";
                foreach (var s in n.GetNodes("SELL"))
                {
                    var o = new MarketOffer { good = s.GetValue("good") };
                    s.TryGetValue("price", ref o.price); s.TryGetValue("stock", ref o.stock);
                    // An offer whose good is not among the goods loaded above is dropped with a
                    // warning; when found, the GoodDef is stored in o.def.
                    if (o.good != null && Goods.TryGetValue(o.good, out o.def)) m.sells.Add(o);
                    else XenoLog.Warn("Market " + m.name + ": unknown good " + o.good);
                }
                foreach (var b in n.GetNodes("BUY"))
                {
                    var o = new MarketBuy { part = b.GetValue("part") };
                    o.displayName = b.GetValue("displayName") ?? o.part;
                    b.TryGetValue("price", ref o.price); b.TryGetValue("perDay", ref o.perDay);
                    // A buy entry is kept only when its part exists in the part loader; otherwise
                    // it is dropped without a warning.
                    if (!string.IsNullOrEmpty(o.part) && PartLoader.getPartInfoByName(o.part) != null) m.buys.Add(o);
                }
                Markets[m.name] = m;
            }
            foreach (var c in GameDatabase.Instance.GetConfigs("XENO_SETTLEMENT"))
            {
                var n = c.config;
                var s = new SettlementDef { lair = n.GetValue("lair"), market = n.GetValue("market") };
                if (string.IsNullOrEmpty(s.lair)) continue;
                // When the key is missing, merchantVariant keeps the default set by SettlementDef.
                s.merchantVariant = n.GetValue("merchantVariant") ?? s.merchantVariant;
                var v = n.GetNode("VAULT");
                if (v != null)
                {
                    // Fields left out of the VAULT node keep the defaults set by VaultDef.
                    var d = new VaultDef();
                    d.at = v.GetValue("at") ?? d.at;
                    d.guardVariant = v.GetValue("guardVariant") ?? d.guardVariant;
                    v.TryGetValue("radius", ref d.radius); v.TryGetValue("warnRadius", ref d.warnRadius);
                    v.TryGetValue("angerDays", ref d.angerDays);
                    v.TryGetValue("reputationPenalty", ref d.reputationPenalty);
                    v.TryGetValue("aggroTime", ref d.aggroTime);
                    v.TryGetValue("gold", ref d.gold); v.TryGetValue("silver", ref d.silver);
                    v.TryGetValue("takeGold", ref d.takeGold); v.TryGetValue("takeSilver", ref d.takeSilver);
                    s.vault = d;
                }
                foreach (var t in n.GetNodes("STUDY"))
                {
                    var d = new StudyDef { name = t.GetValue("name") };
                    // Studies without a name are skipped; the name also serves as the default
                    // location.
                    if (string.IsNullOrEmpty(d.name)) continue;
                    d.displayName = t.GetValue("displayName") ?? d.name;
                    d.at = t.GetValue("at") ?? d.name;
                    d.kind = t.GetValue("kind") ?? d.kind;
                    d.language = t.GetValue("language");
                    d.minStage = t.GetValue("minStage");
                    d.text = t.GetValue("text") ?? "";
                    d.requiredTrait = t.GetValue("requiredTrait") ?? "";
                    t.TryGetValue("radius", ref d.radius);
                    t.TryGetValue("points", ref d.points); t.TryGetValue("science", ref d.science);
                    t.TryGetValue("perDay", ref d.perDay); t.TryGetValue("once", ref d.once);
                    s.studies.Add(d);
                }
                foreach (var t in n.GetNodes("GATHER"))
                {
                    var d = new GatherDef { name = t.GetValue("name"), good = t.GetValue("good") };
                    // A gather needs both a name and a good; entries missing either are skipped.
                    if (string.IsNullOrEmpty(d.name) || string.IsNullOrEmpty(d.good)) continue;
                    d.displayName = t.GetValue("displayName") ?? d.name;
                    d.at = t.GetValue("at") ?? d.name;
                    d.verb = t.GetValue("verb") ?? d.verb;
                    d.text = t.GetValue("text") ?? "";
                    d.language = t.GetValue("language");
                    d.minStage = t.GetValue("minStage");
                    t.TryGetValue("radius", ref d.radius);
                    t.TryGetValue("seconds", ref d.seconds); t.TryGetValue("perDay", ref d.perDay);
                    t.TryGetValue("count", ref d.count);
                    // Unlike a market offer, a gather with an unknown good is still kept; it only
                    // gets a warning.
                    if (!Goods.ContainsKey(d.good)) XenoLog.Warn("Settlement " + s.lair + ": GATHER " + d.name + " gives unknown good " + d.good);
                    s.gathers.Add(d);
                }
                foreach (var t in n.GetNodes("WORK"))
                {
                    var d = new WorkDef { name = t.GetValue("name"), input = t.GetValue("input"), output = t.GetValue("output") };
                    // A work entry needs a name, an input and an output good.
                    if (string.IsNullOrEmpty(d.name) || string.IsNullOrEmpty(d.input) || string.IsNullOrEmpty(d.output)) continue;
                    d.displayName = t.GetValue("displayName") ?? d.name;
                    d.at = t.GetValue("at") ?? d.name;
                    d.verb = t.GetValue("verb") ?? d.verb;
                    d.workerVariant = t.GetValue("workerVariant") ?? d.workerVariant;
                    d.text = t.GetValue("text") ?? "";
                    d.language = t.GetValue("language");
                    d.minStage = t.GetValue("minStage");
                    t.TryGetValue("radius", ref d.radius); t.TryGetValue("fee", ref d.fee);
                    t.TryGetValue("inputCount", ref d.inputCount); t.TryGetValue("outputCount", ref d.outputCount);
                    t.TryGetValue("perDay", ref d.perDay);
                    // Unknown input or output goods only trigger a warning, and the work entry is
                    // still added.
                    if (!Goods.ContainsKey(d.input) || !Goods.ContainsKey(d.output)) XenoLog.Warn("Settlement " + s.lair + ": WORK " + d.name + " uses an unknown good");
                    s.works.Add(d);
                }
                Settlements[s.lair] = s;
            }
            foreach (var c in GameDatabase.Instance.GetConfigs("XENO_DIALOGUE"))
            {
                var n = c.config;
                var d = new DialogueDef {
                    name = n.GetValue("name"), language = n.GetValue("language"), variant = n.GetValue("variant"),
                    lair = n.GetValue("lair"), minStage = n.GetValue("minStage"),
                    greeting = n.GetValue("greeting") ?? "", before = n.GetValue("before") ?? "" };
                // A dialogue without a name or variant is skipped; one with no ENTRY nodes is
                // still added with an empty entry list.
                if (string.IsNullOrEmpty(d.name) || string.IsNullOrEmpty(d.variant)) continue;
                foreach (var e in n.GetNodes("ENTRY"))
                {
                    var o = new DialogueEntry { title = e.GetValue("title") ?? "", text = e.GetValue("text") ?? "",
                        gift = e.GetValue("gift"), minStage = e.GetValue("minStage") };
                    e.TryGetValue("science", ref o.science); e.TryGetValue("points", ref o.points);
                    e.TryGetValue("giftCount", ref o.giftCount);
                    d.entries.Add(o);
                }
                Dialogues.Add(d);
            }
            // The summary is logged only when at least one definition was loaded.
            if (Goods.Count + Markets.Count + Settlements.Count + Dialogues.Count > 0)
                XenoLog.Info("Trade: " + Goods.Count + " goods, " + Markets.Count + " markets, " + Settlements.Count + " settlements, " + Dialogues.Count + " dialogues");
        }

        public static GoodDef Good(string part)
        {
            // Returns null for a null part or one that is not a trade good.
            GoodDef g; return part != null && Goods.TryGetValue(part, out g) ? g : null;
        }

        /// <summary>Evidence for <paramref name="target"/> from analysed alien artifacts.</summary>
        public static int EvidenceFor(string target)
        {
            // Adds up the evidence of every good that lists the target and whose artifact has been
            // analysed; e.g. two such goods worth 3 and 2 give 5. With no scenario the result is
            // 0.
            var sc = XenoScenario.Instance;
            if (sc == null) return 0;
            int s = 0;
            foreach (var g in Goods.Values)
            {
                if (g.evidenceFor.Length == 0 || Array.IndexOf(g.evidenceFor, target) < 0) continue;
                // Analysis is looked up by the key "artifact:" plus the part name.
                if (sc.Analysed.Contains("artifact:" + g.part)) s += g.evidence;
            }
            return s;
        }

        // ------------------ language stages ------------------
        public static int StageIndex(LanguageDef d, string stage)
        {
            // Gives the stage's position in the language's stage list, or -1 for a missing
            // language, an empty name or an unknown stage.
            if (d == null || string.IsNullOrEmpty(stage)) return -1;
            for (int i = 0; i < d.stages.Count; i++) if (d.stages[i].name == stage) return i;
            return -1;
        }
        public static bool StageReached(LanguageDef d, string stage)
        {
            // No language or no stage means no gate, so the check passes.
            if (d == null || string.IsNullOrEmpty(stage)) return true;
            var sc = XenoLinguistics.Instance; int need = StageIndex(d, stage);
            // An unknown stage name also passes. A known stage needs the linguistics instance, and
            // the stage reached at the current points must be at or past the required index;
            // without that instance the check fails.
            return need < 0 || (sc != null && d.StageAt(sc.Points(d)) >= need);
        }

        // ------------------ inventory plumbing ------------------
        public static ModuleInventoryPart Inventory(Part p)
        { return p == null ? null : p.FindModuleImplementing<ModuleInventoryPart>(); }

        /// <summary>
        /// Sums the quantities of every slot holding the part, counting a slot with zero or
        /// negative quantity as 1.
        /// </summary>
        public static int Count(ModuleInventoryPart inv, string part)
        {
            if (inv == null || string.IsNullOrEmpty(part)) return 0;
            int n = 0;
            // Any exception while reading the slots makes the whole count 0.
            try { for (int i = 0; i < inv.storedParts.Count; i++) { var s = inv.storedParts.At(i); if (s != null && s.partName == part) n += Math.Max(1, s.quantity); } }
            catch { return 0; }
            return n;
        }

        /// <summary>Whether the kit holds any good that matches <paramref name="pred"/>.</summary>
        public static bool Has(ModuleInventoryPart inv, Func<GoodDef, bool> pred)
        {
            // Checks the parts listed in the inventory against the predicate; exceptions are
            // swallowed and the result is false.
            if (inv == null) return false;
            try { foreach (var part in inv.InventoryPartsList) { var g = Good(part); if (g != null && pred(g)) return true; } }
            catch { }
            return false;
        }

        /// <summary>
        /// Removes n of a part across its stacks, returning true only when the final count is
        /// exactly n lower than before. n of zero or less succeeds without touching anything.
        /// </summary>
        public static bool Remove(ModuleInventoryPart inv, string part, int n)
        {
            if (n <= 0) return true;
            // Combined quantity across every stack holding this part.
            int have = Count(inv, part);
            // Refuses up front when the stacks hold fewer than n in total, so a partial removal is
            // never started for that reason.
            if (inv == null || have < n) return false;
            int left = n;
            try
            {
                // Smallest stacks go first, so partial stacks are used up before full ones; e.g.
                // stacks of 2 and 5 minus 4 clears the 2 and leaves 3.
                var slots = Slots(inv)
                    .Where(s => s != null && s.partName == part)
                    .OrderBy(s => s.quantity).ToList();
                foreach (var s in slots)
                {
                    if (left <= 0) break;
                    // Treats quantity as at least 1, the same way Count does, so the two agree on
                    // single parts.
                    int q = Math.Max(1, s.quantity);
                    int take = Math.Min(left, q);
                    // A stack is shrunk when some remain, and its slot is cleared when the whole
                    // stack is taken.
                    bool ok = q - take > 0
                        ? inv.UpdateStackAmountAtSlot(s.slotIndex, q - take, s.variantName)
                        : inv.ClearPartAtSlot(s.slotIndex);
                    // Only a successful slot call counts toward the removal.
                    if (ok) left -= take;
                }
            }
            catch (Exception e) { XenoLog.Warn("Inventory remove failed: " + e.Message); }
            // A recount checks the outcome instead of trusting the slot calls.
            if (Count(inv, part) != have - n)
            {
                // A stack we could not shrink through the slot calls — take the rest through the
                // module's own call.
                int more = Count(inv, part) - (have - n);
                // The fallback runs only when too many remain; if fewer remain than expected,
                // nothing is put back.
                if (more > 0) { try
                {
                    inv.RemoveNPartsFromInventory(part, more, false);
                }
                catch { } }
            }
            // The change event fires even when the removal fell short.
            Changed(inv);
            return Count(inv, part) == have - n;
        }

        /// <summary>Snapshot of the kit's occupied slots.</summary>
        public static List<StoredPart> Slots(ModuleInventoryPart inv)
        {
            // Builds a new list of the occupied slots, so callers can iterate it while clearing or
            // updating slots.
            var list = new List<StoredPart>();
            if (inv != null) for (int i = 0; i < inv.storedParts.Count; i++) { var s = inv.storedParts.At(i); if (s != null) list.Add(s); }
            return list;
        }

        /// <summary>Tell KSP the kit's contents changed by firing onModuleInventoryChanged.</summary>
        public static void Changed(ModuleInventoryPart inv)
        {
            // Skipped when the module has no part, and exceptions from listeners are swallowed.
            try { if (inv != null && inv.part != null) GameEvents.onModuleInventoryChanged.Fire(inv); }
            catch { }
        }

        // ------------------ stock-storage helpers ------------------
        public static int StackSize(string part)
        {
            // Gives the stack limit from the part prefab's cargo module, at least 1; an unknown
            // part or one without a cargo module gives 1.
            var ap = PartLoader.getPartInfoByName(part);
            var cargo = ap != null && ap.partPrefab != null ? ap.partPrefab.FindModuleImplementing<ModuleCargoPart>() : null;
            return cargo != null ? Math.Max(1, cargo.stackableQuantity) : 1;
        }

        /// <summary>A stack of this part with room left; stacks with a capacity of 1 are
        /// never topped up.</summary>
        private static bool HasRoom(StoredPart sp, string part)
        { return sp != null && sp.partName == part && sp.stackCapacity > 1 && sp.quantity < sp.stackCapacity; }

        /// <summary>
        /// Gives the free room for a part: the space left in its partial stacks plus every empty
        /// slot filled to a full stack. E.g. one stack at 3 of 5 and two empty slots with stack
        /// size 5 gives 2 + 10 = 12.
        /// </summary>
        public static int Room(ModuleInventoryPart inv, string part)
        {
            // An unknown part has no room at all.
            if (inv == null || PartLoader.getPartInfoByName(part) == null) return 0;
            int room = 0, empties = 0;
            try
            {
                foreach (var s in Slots(inv)) if (HasRoom(s, part)) room += s.stackCapacity - s.quantity;
                for (int i = 0; i < inv.InventorySlots; i++) if (!inv.storedParts.ContainsKey(i)) empties++;
            }
            catch { }
            // An exception partway through keeps whatever room and empty slots were tallied before
            // it.
            return room + empties * StackSize(part);
        }

        /// <summary>Put up to <paramref name="n"/> more of <paramref name="part"/> on the kit:
        /// top up existing stacks first, then fill empty slots. Returns how many were actually stored.</summary>
        public static int Add(ModuleInventoryPart inv, string part, int n)
        {
            // Gives 0 for a missing inventory, a non-positive count or an unknown part.
            if (inv == null || n <= 0 || PartLoader.getPartInfoByName(part) == null) return 0;
            int done = 0;
            try
            {
                // Partial stacks are topped up before new slots are used, the fullest first.
                foreach (var s in Slots(inv).Where(x => HasRoom(x, part)).OrderByDescending(x => x.quantity).ToList())
                {
                    if (done >= n) break;
                    // Each top-up is limited by both what is still owed and the stack's free room.
                    int take = Math.Min(n - done, s.stackCapacity - s.quantity);
                    if (take > 0 && inv.UpdateStackAmountAtSlot(s.slotIndex, s.quantity + take, s.variantName)) done += take;
                }
                int per = StackSize(part);
                while (done < n)
                {
                    // Each empty slot gets one part, and then its quantity is raised to at most
                    // the stack size.
                    int slot = inv.FirstEmptySlot();
                    if (slot < 0) break;
                    if (!inv.StoreCargoPartAtSlot(part, slot)) break;
                    done++;
                    // E.g. n = 7 with stack size 5: the first slot gets 1 and is raised to 5 (done
                    // 5), the second gets 1 (done 6) and is raised to 2 (done 7).
                    int take = Math.Min(n - done, per - 1);
                    // If raising the quantity fails, only the single stored part is counted.
                    if (take > 0 && inv.UpdateStackAmountAtSlot(slot, 1 + take, "")) done += take;
                }
            }
            catch (Exception e) { XenoLog.Warn("Inventory add failed: " + e.Message); }
            // The change event fires even when nothing was stored.
            Changed(inv);
            return done;
        }

        /// <summary>Pay out an amount in alien coins, biggest coin first.
        /// checkOnly=true just reports whether the kit has room for all of it (nothing paid out):
        /// it returns the full amount if so, otherwise 0.</summary>
        public static int GiveCoins(ModuleInventoryPart inv, int value, bool checkOnly = false)
        {
            // Coins are sorted from the highest value down; coins with zero or negative value are
            // left out.
            var coins = Goods.Values.Where(g => g.IsCoin && g.currency > 0f)
                .OrderByDescending(g => g.currency).ToList();
            if (inv == null || coins.Count == 0 || value <= 0) return 0;
            // Break the amount into the biggest possible pieces.
            int left = value;
            int paidOut = 0;
            var plan = new List<KeyValuePair<GoodDef, int>>();
            // Greedy split: with coins worth 10, 5 and 1, a value of 27 becomes two 10s, one 5 and
            // two 1s. A remainder no coin fits into, e.g. 2 when the smallest coin is 5, is
            // dropped.
            for (int i = 0; i < coins.Count; i++)
            {
                // Coin values are rounded to whole numbers, and a coin that rounds to 0 is
                // skipped.
                int c = Mathf.RoundToInt(coins[i].currency);
                if (c <= 0) continue;
                int use = left / c;
                if (use > 0) { plan.Add(new KeyValuePair<GoodDef, int>(coins[i], use)); left -= use * c; }
            }
            // The check adds up empty slots and the new slots each coin type needs once its
            // partial stacks are full, and answers all or nothing.
            if (checkOnly)
            {
                int needSlots = 0, emptySlots = 0;
                try { for (int i = 0; i < inv.InventorySlots; i++) if (!inv.storedParts.ContainsKey(i)) emptySlots++; } catch { }
                foreach (var p in plan)
                {
                    int room = 0;
                    foreach (var s in Slots(inv))
                        if (HasRoom(s, p.Key.part)) room += s.stackCapacity - s.quantity;
                    int missing = Math.Max(0, p.Value - room);
                    int per = StackSize(p.Key.part);
                    // Ceiling division: 7 coins still missing with a stack size of 5 need 2 slots.
                    needSlots += (missing + per - 1) / per;
                }
                return needSlots <= emptySlots ? value : 0;
            }
            // The result is the coins actually stored times their rounded value, so it can fall
            // short of the value asked for when the kit fills up or a remainder was dropped.
            foreach (var p in plan) paidOut += Add(inv, p.Key.part, p.Value) * Mathf.RoundToInt(p.Key.currency);
            return paidOut;
        }

        /// <summary>Value of the alien coins on the kit; coins worth 5 or more count as gold,
        /// the rest as silver.</summary>
        public static float Purse(ModuleInventoryPart inv, out int gold, out int silver)
        {
            // Each coin type adds its count times its value, and types worth 5 or more go into the
            // gold tally.
            gold = silver = 0;
            float value = 0f;
            foreach (var g in Goods.Values)
            {
                if (!g.IsCoin) continue;
                int n = Count(inv, g.part);
                if (n <= 0) continue;
                value += n * g.currency;
                if (g.currency >= 5f) gold += n; else silver += n;
            }
            return value;
        }

        /// <summary>Take a price in coins, smallest coin first; if a remainder is left, one larger
        /// coin is taken and change given back in the smallest coin. Returns whether the whole
        /// amount was paid.</summary>
        public static bool Pay(ModuleInventoryPart inv, float price)
        {
            int gold, silver;
            // Refuses at once when the purse is worth less than the price; the 0.001 margin
            // absorbs float rounding.
            if (Purse(inv, out gold, out silver) + 0.001f < price) return false;
            // Coins sorted from the smallest value up; the first is also the coin used for change.
            var least = Goods.Values.Where(g => g.IsCoin).OrderBy(g => g.currency).ToList();
            if (least.Count == 0) return false;
            float left = price;
            foreach (var g in least)
            {
                int have = Count(inv, g.part);
                // Each coin type pays as many whole coins as fit into what is still owed. E.g.
                // price 17 with three 1s and four 5s: three 1s leave 14, then two 5s leave 4.
                int use = Math.Min(have, (int)Math.Floor((left + 0.001f) / g.currency));
                // A failed removal leaves the amount owed unchanged.
                if (use > 0 && Remove(inv, g.part, use)) left -= use * g.currency;
            }
            if (left > 0.001f)                              // remainder: break a bigger coin
            {
                foreach (var g in least)
                {
                    // Finds the smallest coin worth at least the remainder that is still on the
                    // kit. In the example the 5 covers the 4 still owed.
                    if (g.currency + 0.001f < left || Count(inv, g.part) <= 0) continue;
                    if (!Remove(inv, g.part, 1)) continue;
                    float change = g.currency - left;
                    left = 0f;
                    var smallest = least[0];
                    // Change is paid in the smallest coin, rounded to whole coins: 5 - 4 = 1 gives
                    // back one 1.
                    int back = (int)Math.Round(change / smallest.currency);
                    if (back > 0) Add(inv, smallest.part, back);
                    break;
                }
            }
            // Success means nothing is owed beyond the float margin.
            return left <= 0.001f;
        }

        // ------------------ what happens when something good comes on the kit ------------------
        public static void OnAcquired(GoodDef g, Vessel v, string who)
        {
            // A good tied to a still-undiscovered lifeform records an observation in the vessel's
            // current biome, credited to who.
            if (g == null || v == null) return;
            var sc = XenoScenario.Instance;
            LifeformDef def;
            if (!string.IsNullOrEmpty(g.specimen) && sc != null && XenoDatabase.Lifeforms.TryGetValue(g.specimen, out def)
                && !sc.IsDiscovered(def))
                sc.RecordObservation(def, who, ScienceUtil.GetBiomedisplayName(v.mainBody, Geo.Biome(v.mainBody, v.latitude, v.longitude)), null);
            // A good with the "chart" utility reveals settlements on the body the vessel is at,
            // naming the good as the source.
            if (g.utility == "chart") RevealSettlements(v.mainBody, g.displayName);
        }

        /// <summary>Mark the undiscovered settlements on a body as found and report the new ones.</summary>
        public static void RevealSettlements(CelestialBody b, string source)
        {
            // Only lairs on this body that have a waypoint and a site record not yet discovered
            // are marked; the message lists them and appears only when at least one is new.
            var sc = XenoScenario.Instance;
            if (sc == null || b == null) return;
            var names = new List<string>();
            foreach (var l in XenoDatabase.Lairs.Values)
            {
                if (l.celestialBody != b || !l.waypoint) continue;
                var r = LairManager.Site(l);
                if (r == null || r.discovered) continue;
                r.discovered = true;
                names.Add(l.displayName);
            }
            if (names.Count > 0)
                ScreenMessages.PostScreenMessage("<color=#E8D8A0>The " + source + " marks places you had not found: " + string.Join(", ", names.ToArray()) + ".</color>", 8f);
        }

        // ------------------ artifacts recovered from the ground ------------------
        /// <summary>A vessel has been recovered: pay reputation and science for alien artifacts in it.</summary>
        public static void OnRecovered(ProtoVessel pv)
        {
            // Tallies every trade good on the recovered vessel, then adds to a cumulative per-part
            // record, awards reputation and science, and posts a summary message.
            if (pv == null || Goods.Count == 0) return;
            // What the vessel holds, counted by part.
            var counts = new Dictionary<string, int>();
            try
            {
                foreach (var part in pv.protoPartSnapshots)
                {
                    // A good mounted as a whole part counts once per part.
                    if (Goods.ContainsKey(part.partName))
                        counts[part.partName] = (counts.ContainsKey(part.partName) ? counts[part.partName] : 0) + 1;
                    foreach (var m in part.modules)
                    {
                        // Only the saved values of inventory modules are scanned for stored goods.
                        if (m.moduleName != "ModuleInventoryPart" || m.moduleValues == null) continue;
                        ScanStored(m.moduleValues, counts);
                    }
                }
                // If the scan throws, the counts gathered before the error are still paid out.
                foreach (var c in pv.GetVesselCrew())                 // worn gear counts too
                    if (c != null && c.InventoryNode != null) ScanStored(c.InventoryNode, counts);
            }
            catch (Exception e) { XenoLog.Warn("Artifact recovery scan failed: " + e.Message); }
            if (counts.Count == 0) return;
            var ts = XenoTradeState.Instance;
            // The running total for each part is kept under "recovered:" plus the part name and
            // grows with every recovery.
            if (ts != null) foreach (var kv in counts)
                    ts.Set("recovered:" + kv.Key, ts.Get("recovered:" + kv.Key, 0d) + kv.Value);

            float rep = 0f;
            double science = 0d;
            var lines = new List<string>();
            foreach (var kv in counts)
            {
                // Direct indexing cannot miss, because counts only holds part names found in
                // Goods.
                var g = Goods[kv.Key];
                int n = kv.Value;
                // Reputation is per artifact, e.g. 5 per piece times 3 pieces asks for 15.
                float award = g.reputation * n;
                if (award > 0 && Reputation.Instance != null)
                    rep += Reputation.Instance.AddReputation(award, TransactionReasons.VesselRecovery);
                float sci = SubmitRecoveryScience(g, n, pv);
                science += sci;
                // The line reports the requested reputation and the science actually gained, e.g.
                // "Name x3  +15 reputation  +4.5 science".
                lines.Add(string.Format("{0} x{1}{2}{3}", g.displayName, n,
                    award > 0 ? string.Format("  +{0:F0} reputation", award) : "",
                    sci > 0 ? string.Format("  +{0:F1} science", sci) : ""));
            }
            XenoLog.Info("Recovered artifacts: " + string.Join("; ", lines.ToArray()));
            if (KSP.UI.Screens.MessageSystem.Instance != null)
                KSP.UI.Screens.MessageSystem.Instance.AddMessage(new KSP.UI.Screens.MessageSystem.Message(
                    "Alien artifacts recovered", "The museum and the R&D department are fighting over these:\n\n" + string.Join("\n", lines.ToArray()),
                    KSP.UI.Screens.MessageSystemButton.MessageButtonColor.ORANGE, KSP.UI.Screens.MessageSystemButton.ButtonIcons.MESSAGE));
        }

        /// <summary>Count goods stored in an inventory node and every node below it.</summary>
        private static void ScanStored(ConfigNode n, Dictionary<string, int> counts)
        {
            // Walks every child node recursively, so goods stored inside nested nodes are counted
            // as well.
            foreach (ConfigNode s in n.nodes)
            {
                string name = s.GetValue("partName");
                if (!string.IsNullOrEmpty(name) && Goods.ContainsKey(name))
                {
                    // A missing quantity counts as 1, and values below 1 are raised to 1.
                    int q = 1;
                    s.TryGetValue("quantity", ref q);
                    counts[name] = (counts.ContainsKey(name) ? counts[name] : 0) + Math.Max(1, q);
                }
                ScanStored(s, counts);
            }
        }

        /// <summary>Submit the recovery science for <paramref name="n"/> artifacts of one good;
        /// returns the science gained (none in sandbox).</summary>
        private static float SubmitRecoveryScience(GoodDef g, int n, ProtoVessel pv)
        {
            // Gives 0 when the good has no science, when there is no R&D instance or current game,
            // in sandbox, or when the "xenoArtifact" experiment is not defined.
            try
            {
                if (g.science <= 0f || ResearchAndDevelopment.Instance == null) return 0f;
                if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.Mode == Game.Modes.SANDBOX) return 0f;
                var exp = ResearchAndDevelopment.GetExperiment("xenoArtifact");
                if (exp == null) return 0f;
                // Goods without a resolved body are credited to the home body.
                var body = g.celestialBody ?? FlightGlobals.GetHomeBody();
                // One subject per part, landed on the good's body, with the part name in the biome
                // position.
                var subject = ResearchAndDevelopment.GetExperimentSubject(exp, ExperimentSituations.SrfLanded, g.part, g.displayName, body, "", "");
                // The cap is set again on each call from the good's cap scaled by the subject's
                // value.
                subject.scienceCap = g.scienceCap * subject.subjectValue;
                float total = 0f;
                // Each artifact is submitted separately, so every piece goes through the subject's
                // remaining science in turn.
                for (int i = 0; i < n; i++)
                    total += ResearchAndDevelopment.Instance.SubmitScienceData(g.science * subject.dataScale, subject, 1f, pv, false);
                return total;
            }
            catch (Exception e) { XenoLog.Warn("Artifact science failed: " + e.Message); return 0f; }
        }
    }
}
