/*
 * Draws the Xenozoo window with Unity's immediate-mode GUI. While the window is visible and a
 * ZooScenario exists, OnGUI sets the skin, builds the label styles once, and hands Draw to
 * GUILayout.Window. Draw lays out the header, the tab strip and a scroll view that calls one tab
 * method. Button clicks call ZooScenario methods (Move, Study, Remove, Upgrade, AddDirect, Tick
 * and others) directly, so changes land while the GUI is being drawn. Visibility and the window
 * rectangle are static and shared with Show, Toggle and MouseOverWindow; per-instance fields keep
 * the tab, scroll, resident being moved and sandbox choices between frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    // The Xenozoo window: an overview header with upgrade button, then tabs for
    // enclosures, the collection, keepers and (in sandbox or debug mode) sandbox tools.
    [KSPAddon(KSPAddon.Startup.FlightAndKSC, false)]
    public class ZooUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object, so
        /// destroying an older instance never clears a newer one.
        /// </summary>
        static ZooUI instance;
        /// <summary>
        /// Static, so the dragged position outlives each scene's copy of the addon; Draw also reads
        /// its width and height for the close button and the scroll view.
        /// </summary>
        static Rect win = new Rect(260, 90, 760, 600);
        /// <summary>
        /// Static so Show and Toggle can be called without a reference to the component.
        /// </summary>
        private static bool visible;
        /// <summary>
        /// GUILayout.Window tells windows apart by this id, so it must not clash with any other
        /// window's id.
        /// </summary>
        const int WinId = 93200389;

        Vector2 scroll;
        enum Tab { Enclosures, Collection, Keepers, Sandbox }
        Tab tab = Tab.Enclosures;

        // Enclosures tab.
        string moving;                       // resident id being moved between enclosures

        // Sandbox tab.
        string sandboxFilter = "", sandboxEnclosure;
        bool sandboxUndiscovered = true;
        bool liveFeeding = true;

        /// <summary>
        /// Built by InitStyles inside OnGUI, because GUI.skin is only available during a GUI pass.
        /// </summary>
        GUIStyle small, header, wrap, title, bar;

        public static void Show() { visible = true; }
        public static void Toggle() { visible = !visible; }
        /// <summary>
        /// Unity's mouse position has its origin at the bottom left, and GUI rectangles have theirs
        /// at the top left, so y is flipped. On a 1080-high screen, mouse y 900 becomes 180, which
        /// lies inside the default 90 to 690 band when x is between 260 and 1020.
        /// </summary>
        public static bool MouseOverWindow()
        {
            if (!visible) return false;
            Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            return win.Contains(m);
        }

        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }

        void InitStyles()
        {
            // small acts as the marker for all five styles, because they are always created
            // together.
            if (small != null) return;
            small = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true, richText = true };
            wrap  = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true, richText = true };
            header = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, richText = true };
            title = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, richText = true };
            bar = new GUIStyle(GUI.skin.box);
        }

        void OnGUI()
        {
            if (!visible) return;
            if (ZooScenario.Instance == null) return;
            // The skin is set before InitStyles so the styles copy this skin's label and box
            // rather than Unity's default skin.
            GUI.skin = HighLogic.Skin;
            InitStyles();
            // The returned rectangle includes any drag, and storing it back keeps the window where
            // the player left it.
            win = GUILayout.Window(WinId, win, Draw, ZooDefs.Facility.title);
        }

        void Draw(int id)
        {
            ZooScenario scen = ZooScenario.Instance;
            ZooFacilityDef def = ZooDefs.Facility;
            // Uses an absolute rectangle relative to the window, placed 24 px in from the right
            // edge, so it sits outside the layout flow.
            if (GUI.Button(new Rect(win.width - 24, 4, 20, 18), "x")) visible = false;

            // Without the database, the window can still be dragged, and Draw returns before
            // anything reads levels or species.
            if (!XenoDatabase.Loaded) { GUILayout.Label("The species database is not loaded."); GUI.DragWindow(); return; }
            // May be null, in which case the title shows an empty level name.
            ZooLevelDef lvl = def.Level(scen.Level);

            // Header and the two money lines.
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            GUILayout.Label($"Level {scen.Level}: {(lvl != null ? lvl.name : "")}", title);
            if (lvl != null && !string.IsNullOrEmpty(lvl.description)) GUILayout.Label(lvl.description, small);
            GUILayout.Label($"{scen.Residents.Count(r => !r.InQuarantine)} residents · {scen.SpeciesCount} species on exhibit · {scen.Quarantine.Count()} in quarantine", small);
            double ticket, kiosk, hotel;
            // Fills three values; the third is shown as attendance capacity, and the first two
            // appear in the career money line.
            scen.Fees(out ticket, out kiosk, out hotel);
            // The buzz note only appears above 0.02 and is formatted as a percentage, so 0.15
            // shows as +15%.
            GUILayout.Label($"Attendance: {scen.visitorsPerDay:N0} visitors a day (capacity {hotel:N0})" + (scen.buzz > 0.02 ? $" · feeding-show buzz +{scen.buzz:P0}" : ""), small);
            if (ZooScenario.Career)
            {
                // A "+" is added only when net is zero or more; a negative net carries its own
                // minus from N0. For example, 1500 in and 1200 upkeep shows +300, while 1200 in
                // and 1500 upkeep shows -300.
                GUILayout.Label($"Tickets {ticket:N0} + kiosks {kiosk:N0} funds a visitor: +{scen.visitorsToday:N0}/day · Upkeep -{scen.upkeepToday:N0}/day · Net {(scen.visitorsToday - scen.upkeepToday >= 0 ? "+" : "")}{scen.visitorsToday - scen.upkeepToday:N0}/day", small);
                GUILayout.Label($"Since opening: {scen.visitorsTotal:N0} visitors, {scen.ticketsTotal:N0} funds taken", small);
            }
            else if (ZooScenario.Sandbox) GUILayout.Label("Sandbox: every level is open and there is no upkeep.", small);

            if (scen.TopDraws.Count > 0)
            {
                double now = Planetarium.GetUniversalTime();
                // Takes the first three entries in the order TopDraws holds them.
                var draws = scen.TopDraws.Take(3).Select(kv => $"{kv.Key} {kv.Value:N0}");
                // Keeps arrivals less than 16 days old by converting elapsed UT seconds into days
                // with DaySeconds. A key with no matching lifeform falls back to the raw key, and
                // at most two names are shown.
                var fresh = scen.Novelty.Where(kv => (now - kv.Value) / ZooScenario.DaySeconds < 16.0)
                    .Select(kv => { LifeformDef L; return XenoDatabase.Lifeforms.TryGetValue(kv.Key, out L) ? L.displayName : kv.Key; })
                    .Take(2).ToList();
                GUILayout.Label("Top draws: " + string.Join(", ", draws.ToArray()) + (fresh.Count > 0 ? " · New arrivals: " + string.Join(", ", fresh.ToArray()) : ""), small);
            }
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            string why, what;
            // Runs every frame even when there is no next level. why becomes the button caption,
            // and what explains the block when the upgrade is refused.
            bool can = scen.CanUpgrade(out why, out what);
            ZooLevelDef next = def.Level(scen.Level + 1);
            // Hidden at the top level, where Level(scen.Level + 1) is null, and in sandbox, where
            // every level is already open.
            if (next != null && !ZooScenario.Sandbox)
            {
                GUILayout.BeginVertical(GUILayout.Width(220));
                GUILayout.Label("Next: <b>" + next.name + "</b>" + (string.IsNullOrEmpty(next.description) ? "" : "\n" + next.description), small);
                // Greys the button out; GUI.enabled is reset right after so the controls drawn
                // later stay active.
                GUI.enabled = can;
                if (GUILayout.Button("Upgrade (" + why + ")")) scen.Upgrade();
                GUI.enabled = true;
                if (!can && what != null) GUILayout.Label("<color=#FFB060>" + what + "</color>", small);
                GUILayout.EndVertical();
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // Tabs follow the enum order. The toggle-as-button works like a radio button: clicking
            // the active tab returns false and leaves tab unchanged.
            foreach (Tab t in Enum.GetValues(typeof(Tab)))
            {
                // The Sandbox tab is offered only in sandbox games or debug mode.
                if (t == Tab.Sandbox && !ZooScenario.Sandbox && !XenoSettings.DebugMode) continue;
                if (GUILayout.Toggle(tab == t, t.ToString(), GUI.skin.button)) tab = t;
            }
            GUILayout.EndHorizontal();

            // Leaves 170 px for the header and tabs; with the default 600 px window the list area
            // is 430 px high.
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(win.height - 170));
            switch (tab)
            {
                case Tab.Enclosures: DrawEnclosures(scen, def); break;
                case Tab.Collection: DrawCollection(scen); break;
                case Tab.Keepers: DrawKeepers(scen); break;
                case Tab.Sandbox: DrawSandbox(scen, def); break;
            }
            GUILayout.EndScrollView();

            // Called last, so controls drawn earlier receive clicks before the whole window
            // becomes a drag handle.
            GUI.DragWindow();
        }

        // ---- Enclosures ------------------------------------------------------

        void DrawEnclosures(ZooScenario scen, ZooFacilityDef f)
        {
            // The move selection is kept as an id and resolved each frame. If that resident no
            // longer exists, for example after a release, move mode is cleared.
            ZooResident mover = moving != null ? scen.Residents.FirstOrDefault(x => x.id == moving) : null;
            if (moving != null && mover == null) moving = null;

            // A banner while the player is choosing where to move an animal.
            if (mover != null)
            {
                GUILayout.BeginHorizontal(GUI.skin.box);
                GUILayout.Label("Moving the <b>" + (mover.Def != null ? mover.Def.displayName : mover.species) +
                    "</b>: choose an enclosure below.", wrap);
                if (GUILayout.Button("Cancel", GUILayout.Width(70))) moving = null;
                GUILayout.EndHorizontal();
            }

            // Quarantine rows pass a null enclosure and move mode false, so they keep their
            // buttons even while another animal is being moved.
            var qr = scen.Quarantine.ToList();
            if (qr.Count > 0)
            {
                GUILayout.Label("Quarantine (" + qr.Count + "/" + f.quarantineSlots + ")", header);
                foreach (var r in qr) ResidentRow(scen, null, r, false);
                GUILayout.Space(6);
            }
            // Groups enclosures by kind and orders the groups by the enum's numeric value; each
            // heading is the kind name with an "s" appended.
            foreach (var group in f.enclosures.GroupBy(e => e.kind).OrderBy(g => (int)g.Key))
            {
                GUILayout.Label(ZooDefs.KindName(group.Key) + "s", header);
                foreach (var e in group)
                {
                    bool unlocked = scen.Unlocked(e);
                    var here = scen.In(e.id).ToList();
                    GUILayout.BeginVertical(GUI.skin.box);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("<b>" + e.displayName + "</b>  <size=10>(" + ZooDefs.KindName(e.kind) + ", up to " + e.maxSize.ToString("F1") + " m, holds " + e.capacity + ")</size>", wrap);
                    GUILayout.FlexibleSpace();
                    // Sea pens open no earlier than tunnelLevel, and other kinds no earlier than
                    // level 1. A sea pen defined at level 2 with tunnelLevel 4 shows "Opens at
                    // level 4".
                    if (!unlocked)
                        GUILayout.Label("<color=#A0A0A0>Opens at level " + Math.Max(e.level, e.kind == ZooKind.SeaPen ? f.tunnelLevel : 1) + "</color>", small, GUILayout.Width(150));
                    else if (mover != null)
                    {
                        // A null result means the animal fits. The current enclosure is refused
                        // with its own message rather than asking WhyNotHere.
                        string miss = mover.enclosure == e.id ? "Already here." : scen.WhyNotHere(mover.Def, e);
                        GUI.enabled = miss == null;
                        // Move runs only when the button is pressed, because of the short-circuit,
                        // and move mode ends only if Move reports success.
                        if (GUILayout.Button(miss == null ? "Move here" : "—", GUILayout.Width(90)) && scen.Move(mover, e, out _)) moving = null;
                        GUI.enabled = true;
                        if (miss != null) GUILayout.Label("<size=10><color=#C0A080>" + miss + "</color></size>", small, GUILayout.Width(160));
                    }
                    else if (here.Count > 0)
                    {
                        // Whether the feed button appears is decided by the first resident alone.
                        LifeformDef pred = here[0].Def;
                        if (pred != null && ZooDefs.IsPredator(pred))
                        {
                            // The caption says "Feeding show" only when prey is available and live
                            // feeding is on. Otherwise it reads "Feed", and FeedingShow still
                            // receives the liveFeeding flag.
                            bool hasPrey = scen.PreyAvailable(pred, e.id).Any();
                            if (GUILayout.Button(hasPrey && liveFeeding ? "Feeding show" : "Feed", GUILayout.Width(100))
                                && ZooFacility.Instance != null)
                                ScreenMessages.PostScreenMessage("<color=#C8E08A>" + ZooFacility.Instance.FeedingShow(e.id, liveFeeding) + "</color>", 6f, ScreenMessageStyle.UPPER_CENTER);
                        }
                    }
                    GUILayout.EndHorizontal();
                    // The empty-enclosure hint is skipped in move mode, where the right-hand side
                    // already shows whether the animal can go here.
                    if (unlocked && here.Count == 0 && mover == null)
                        GUILayout.Label("<color=#A0A0A0>Awaiting specimen.</color> " + AcceptsText(e), small);
                    // In move mode the rows hide their own buttons, so the only action left is
                    // choosing a target.
                    foreach (var r in here) ResidentRow(scen, e, r, mover != null);
                    GUILayout.EndVertical();
                }
            }
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            // An instance field, so it starts as true again whenever a new ZooUI is created.
            liveFeeding = GUILayout.Toggle(liveFeeding, " Live feeding (predators take one animal they eat from another enclosure that has at least two)");
            GUILayout.EndHorizontal();
        }

        // One plain sentence saying what an enclosure takes, for the hint under its title.
        public static string AcceptsText(ZooEnclosureDef e)
        {
            // The special flags are checked before kind, so a pool, island, kopje or petting
            // enclosure gets its own text whatever its kind is.
            if (e.Pool) return "Takes calm swimmers: waterfowl, penguin-like divers and amphibians. Spiral ramps lead down into a wading pool.";
            if (e.Island) return "Takes calm ground animals. A ring of water keeps them on the island, with no fence in the way.";
            if (e.Kopje) return "Takes calm ground animals that like to climb: a pile of rocks behind low stone walls.";
            if (e.Petting) return "Takes small, gentle animals (up to " + e.maxSize.ToString("F1") + " m) for the children's farm.";
            switch (e.kind)
            {
                case ZooKind.Paddock: return "Takes calm ground animals from Kerbin-like worlds.";
                case ZooKind.Cage: return "Takes predators, burrowers and other dangerous ground animals.";
                case ZooKind.Aviary: return "Takes calm flyers and floaters.";
                case ZooKind.Tank: return "Takes small aquatic life from any world (sealed water).";
                case ZooKind.SeaPen: return "Takes large aquatic life. Walk the glass tunnel from the seawall to see it.";
                case ZooKind.Vivarium: return "Takes tiny animals, insects and sessile life.";
                case ZooKind.Megafauna: return "Takes giants and lair megafauna.";
                case ZooKind.Dome: return "Takes calm life from worlds whose air Kerbin cannot match.";
                case ZooKind.HighSecurity: return "Takes the most dangerous species.";
                case ZooKind.Nocturnal: return "Takes night-active species. Day and night are swapped inside, so visitors see them awake.";
            }
            // Any kind not listed above gives an empty hint.
            return "";
        }

        void ResidentRow(ZooScenario scen, ZooEnclosureDef e, ZooResident r, bool moveMode)
        {
            // Def may be null, and then the row falls back to the raw species id for the name.
            LifeformDef def = r.Def;
            GUILayout.BeginHorizontal();
            // Prefers the portrait, falls back to the silhouette, and otherwise shows a "?" box of
            // the same size so rows stay aligned.
            Texture2D tex = def != null ? (def.portraitTex ?? def.silhouetteTex) : null;
            if (tex != null) GUILayout.Box(tex, GUILayout.Width(40), GUILayout.Height(40));
            else GUILayout.Box("?", GUILayout.Width(40), GUILayout.Height(40));
            GUILayout.BeginVertical();
            // Any positive matureUT marks the resident as a juvenile.
            string maturity = r.matureUT > 0 ? " <size=10>(juvenile)</size>" : "";
            bool extinct = XenoScenario.IsExtinct(r.species);
            GUILayout.Label("<b>" + (def != null ? def.displayName : r.species) + "</b>" + maturity + (extinct ? "  <color=#E0C090>extinct in the wild</color>" : ""), wrap);
            GUILayout.Label("<size=10>" + (string.IsNullOrEmpty(r.origin) ? "" : r.origin) + (string.IsNullOrEmpty(r.caughtBy) ? "" : " · caught by " + r.caughtBy) + "</size>", small);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            // Wellbeing bar.
            Color wc = r.wellbeing > 66 ? new Color(0.5f, 0.9f, 0.5f) : r.wellbeing > 33 ? new Color(0.95f, 0.85f, 0.4f) : new Color(1f, 0.45f, 0.35f);
            GUILayout.Label($"<color=#{ColorUtility.ToHtmlStringRGB(wc)}>Wellbeing {r.wellbeing:F0}%</color>", small, GUILayout.Width(100));
            if (!moveMode)
            {
                // Enables Study only while study is possible; the same check also picks the
                // caption.
                GUI.enabled = scen.CanStudy(r);
                if (GUILayout.Button(scen.CanStudy(r) ? "Study" : "Studied", GUILayout.Width(66))) scen.Study(r);
                GUI.enabled = true;
                // Only records the id. DrawEnclosures turns it into the move banner and target
                // buttons on the next pass.
                if (GUILayout.Button("Move", GUILayout.Width(52))) moving = r.id;
                if (GUILayout.Button("Release", GUILayout.Width(62)))
                {
                    // After removal, the message only says "into the wild" when the species'
                    // celestial body is the home world.
                    scen.Remove(r, "released");
                    ScreenMessages.PostScreenMessage("The " + (def != null ? def.displayName : r.species) + " is released" + (def != null && def.celestialBody == FlightGlobals.GetHomeBody() ? " into the wild." : " (shipped home on the next supply run)."), 4f, ScreenMessageStyle.UPPER_CENTER);
                }
            }
            GUILayout.EndHorizontal();
        }

        // ---- Collection ------------------------------------------------------

        void DrawCollection(ZooScenario scen)
        {
            foreach (var bio in XenoDatabase.Biospheres.Values.OrderBy(b => b.displayName))
            {
                // Counts only species of this biosphere that are not a life stage of another
                // lifeform, so juvenile forms never appear as separate cells.
                var spec = XenoDatabase.Lifeforms.Values.Where(l => l.parentClade != null && l.parentClade.biosphere == bio.name && l.lifeStageOf == null).ToList();
                if (spec.Count == 0) continue;
                XenoScenario disc = XenoScenario.Instance;
                // In spoiler-free mode, unknown biospheres are hidden entirely. Without a
                // XenoScenario, everything is shown as discovered.
                if (XenoSettings.SpoilerFree && disc != null && !disc.BiosphereKnown(bio)) continue;
                // A species counts as kept if a resident is that species or if a resident's def
                // names it as adultDef. A juvenile resident therefore fills its adult's cell.
                int have = spec.Count(l => scen.Residents.Any(r => r.species == l.name || (r.Def != null && r.Def.adultDef == l)));
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.Label($"<b>{bio.displayName}</b>  {have}/{spec.Count} species kept", wrap);
                GUILayout.BeginHorizontal();
                int shown = 0;
                foreach (var l in spec)
                {
                    bool kept = scen.Residents.Any(r => r.species == l.name || (r.Def != null && r.Def.adultDef == l));
                    bool found = disc == null || disc.IsDiscovered(l);
                    // A species the player has not met shows at most its silhouette.
                    Texture2D tex = found ? (l.portraitTex ?? l.silhouetteTex)
                                          : (XenoSettings.ShowUndiscoveredSilhouettes ? l.silhouetteTex : null);
                    // Species not kept are drawn at 30 % opacity; GUI.color is reset afterwards so
                    // later controls are not faded.
                    GUI.color = kept ? Color.white : new Color(1, 1, 1, 0.3f);
                    GUILayout.BeginVertical(GUILayout.Width(84));
                    if (tex != null) GUILayout.Box(tex, GUILayout.Width(80), GUILayout.Height(60));
                    else GUILayout.Box("?", GUILayout.Width(80), GUILayout.Height(60));
                    GUILayout.Label("<size=10>" + (found ? l.displayName : "Unknown") + "</size>", small);
                    GUILayout.EndVertical();
                    GUI.color = Color.white;
                    // Starts a new row after every eighth cell, so 20 species lay out as 8, 8 and
                    // 4.
                    if (++shown % 8 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            }
        }

        // ---- Keepers ---------------------------------------------------------

        void DrawKeepers(ZooScenario scen)
        {
            // Sandbox games have no keepers, so the tab only shows a note.
            if (ZooScenario.Sandbox) { GUILayout.Label("Sandbox: the enclosures look after themselves.", wrap); return; }
            // Counts distinct enclosures holding residents outside quarantine. The covered figure
            // is capped at this number, so spare keeper capacity never shows as more coverage.
            int occupied = scen.Residents.Where(r => !r.InQuarantine).Select(r => r.enclosure).Distinct().Count();
            GUILayout.Label($"Keepers are scientists. Each looks after three occupied enclosures; enclosures without one slowly lose wellbeing. Behaviour studies pay more with experienced keepers. Service at KSC slowly earns keepers experience (and, with Final Frontier, ribbons).\n\n<b>{scen.KeeperCrew().Count()}/{scen.KeeperSlots}</b> keeper posts filled · {occupied} occupied enclosures · {Math.Min(occupied, scen.CoveredEnclosures)} covered", wrap);
            foreach (var pcm in scen.KeeperCrew().ToList())
            {
                GUILayout.BeginHorizontal(GUI.skin.box);
                // A keeper with no entry keeps days at 0 and so gets the lowest tier.
                double days; scen.KeeperDays.TryGetValue(pcm.name, out days);
                int t = ZooScenario.TierFor(days);
                // Shows the next tier's threshold while TierDays has one beyond t; at the last
                // index the keeper is called senior.
                string next = t + 1 < ZooScenario.TierDays.Length ? $" · next experience at {ZooScenario.TierDays[t + 1]:F0} days" : " · senior keeper";
                GUILayout.Label($"<b>{pcm.name}</b>  level {pcm.experienceLevel} scientist\n<size=11>{days:F0} days of service{next}{(pcm.rosterStatus != ProtoCrewMember.RosterStatus.Available ? " · <color=#E0B060>away on a mission</color>" : "")}</size>", wrap);
                // Dismiss edits Keepers inside the loop, which is why the loop runs over a ToList
                // copy.
                if (GUILayout.Button("Dismiss", GUILayout.Width(70))) { scen.Keepers.Remove(pcm.name); ZooScenario.Changed(); }
                GUILayout.EndHorizontal();
            }
            // When every post is filled, the method stops before listing scientists to hire.
            if (scen.KeeperCrew().Count() >= scen.KeeperSlots) { GUILayout.Label("<color=#A0A0A0>All keeper posts are filled. Upgrade the zoo for more.</color>", small); return; }
            GUILayout.Label("Available scientists", header);
            // Copied with ToList because Appoint adds to Keepers during the loop.
            foreach (var pcm in scen.HireableKeepers().ToList())
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label($"{pcm.name}  (level {pcm.experienceLevel})", wrap);
                if (GUILayout.Button("Appoint", GUILayout.Width(70))) { scen.Keepers.Add(pcm.name); ZooScenario.Changed(); }
                GUILayout.EndHorizontal();
            }
        }

        // ---- Sandbox ---------------------------------------------------------

        void DrawSandbox(ZooScenario scen, ZooFacilityDef f)
        {
            GUILayout.Label("Stock the zoo without catching anything. Animals still need a fitting enclosure.", wrap);
            GUILayout.BeginHorizontal();
            sandboxUndiscovered = GUILayout.Toggle(sandboxUndiscovered, " Include undiscovered species");
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Fill every empty enclosure", GUILayout.Width(200)))
                ScreenMessages.PostScreenMessage(scen.AutoFill(sandboxUndiscovered, true) + " animals added to the Xenozoo.", 4f, ScreenMessageStyle.UPPER_CENTER);
            if (GUILayout.Button("Empty the zoo", GUILayout.Width(120))) scen.ClearAll();
            GUILayout.EndHorizontal();
            if (ZooScenario.Sandbox || XenoSettings.DebugMode)
            {
                GUILayout.BeginHorizontal();
                // Tick takes a count of days, letting upkeep and wellbeing be tested without
                // waiting.
                if (GUILayout.Button("Advance 1 day", GUILayout.Width(120))) scen.Tick(1f);
                if (GUILayout.Button("Advance 10 days", GUILayout.Width(120))) scen.Tick(10f);
                if (XenoSettings.DebugMode && GUILayout.Button("Re-site the zoo", GUILayout.Width(120)))
                {
                    // siteKnown is cleared first so that Resolve works the site out again, then
                    // the facility is rebuilt there.
                    scen.siteKnown = false;
                    if (ZooFacility.Instance != null) { ZooFacility.Instance.site = ZooSite.Resolve(scen, f); ZooFacility.Instance.Rebuild(); }
                }
                if (XenoSettings.DebugMode && !ZooScenario.Sandbox)
                {
                    // Debug level changes are clamped to the range 1 to MaxLevel.
                    if (GUILayout.Button("Level -", GUILayout.Width(70))) { scen.level = Math.Max(1, scen.level - 1); ZooScenario.Changed(); }
                    if (GUILayout.Button("Level +", GUILayout.Width(70))) { scen.level = Math.Min(f.MaxLevel, scen.level + 1); ZooScenario.Changed(); }
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(6);
            GUILayout.Label("Add one animal", header);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Filter:", GUILayout.Width(44));
            sandboxFilter = GUILayout.TextField(sandboxFilter ?? "", GUILayout.Width(180));
            GUILayout.Label("  Enclosure:", GUILayout.Width(74));
            var encs = f.enclosures.Where(scen.Unlocked).ToList();
            // Falls back to the first unlocked enclosure when nothing is selected or the selection
            // is no longer unlocked; it stays null if none are open.
            if (sandboxEnclosure == null || !encs.Any(e => e.id == sandboxEnclosure)) sandboxEnclosure = encs.Count > 0 ? encs[0].id : null;
            var cur = f.Enclosure(sandboxEnclosure);
            // Steps back with wrap-around: with 5 enclosures, index 0 gives (0 - 1 + 5) % 5 = 4,
            // the last one.
            if (GUILayout.Button("<", GUILayout.Width(24)) && encs.Count > 0) sandboxEnclosure = encs[(encs.FindIndex(e => e.id == sandboxEnclosure) - 1 + encs.Count) % encs.Count].id;
            GUILayout.Label(cur != null ? cur.displayName : "—", GUILayout.Width(170));
            // Steps forward with wrap-around, so the last index returns to 0.
            if (GUILayout.Button(">", GUILayout.Width(24)) && encs.Count > 0) sandboxEnclosure = encs[(encs.FindIndex(e => e.id == sandboxEnclosure) + 1) % encs.Count].id;
            GUILayout.EndHorizontal();
            // With no unlocked enclosure there is nothing to add to, so the species list is
            // skipped.
            if (cur == null) return;
            XenoScenario disc = XenoScenario.Instance;
            // The filter is trimmed and lower-cased; it matches species whose display name or body
            // contains it.
            string q = (sandboxFilter ?? "").Trim().ToLowerInvariant();
            int shown = 0;
            foreach (var l in XenoDatabase.Lifeforms.Values.OrderBy(x => x.body).ThenBy(x => x.displayName))
            {
                if (!sandboxUndiscovered && disc != null && !disc.IsDiscovered(l)) continue;
                if (q.Length > 0 && !l.displayName.ToLowerInvariant().Contains(q) && !(l.body ?? "").ToLowerInvariant().Contains(q)) continue;
                string miss = scen.WhyNotHere(l, cur);
                // Without a filter, species that do not fit are hidden. With a filter, they stay
                // listed with the reason and a disabled Add button.
                if (miss != null && q.Length == 0) continue;
                // Stops at 60 rows; the 61st match is replaced by the notice.
                if (++shown > 60) { GUILayout.Label("<size=10>...more: narrow the filter</size>", small); break; }
                GUILayout.BeginHorizontal();
                GUILayout.Label(l.displayName + "  <size=10>(" + l.body + ", " + l.habitat + ", " + l.size.ToString("F1") + " m)</size>", wrap);
                GUILayout.FlexibleSpace();
                if (miss != null) GUILayout.Label("<size=10><color=#C0A080>" + miss + "</color></size>", small, GUILayout.Width(240));
                GUI.enabled = miss == null;
                // Whether the add succeeded is ignored; the new resident simply shows up on the
                // Enclosures tab.
                if (GUILayout.Button("Add", GUILayout.Width(50))) scen.AddDirect(l, cur, out _);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            // The wording depends on whether undiscovered species were included in the search.
            if (shown == 0) GUILayout.Label("<color=#A0A0A0>Nothing fits this enclosure" + (sandboxUndiscovered ? "." : " among discovered species.") + "</color>", small);
        }
    }
}
