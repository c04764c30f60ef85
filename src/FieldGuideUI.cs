/*
 * Runs an immediate-mode encyclopedia window, plus an optional debug window, in the flight, space
 * centre and tracking station scenes. A toolbar button or a hotkey flips a shared visibility flag.
 * OnGUI then draws three columns: the biosphere list, the species, tree or fossil tab for the
 * chosen biosphere, and a detail pane for whatever object sits in `selected`. The tree is rebuilt
 * only when `treeDirty` is set, which happens on knowledge changes, on a biosphere switch or when
 * the window opens: BuildTree recurses through BuildClade, Layout assigns coordinates, and
 * DrawEdges then DrawNodes paint it. Update also holds a game input lock while the cursor is over
 * either window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>The in-game encyclopedia: a phylogenetic ("tree of life") view of each
    /// biosphere, a species gallery and a fossil atlas. Lineages not yet evidenced render
    /// as "Unknown lineage" nodes so players still see that more exist than they've found.</summary>
    [KSPAddon((KSPAddon.Startup)(-5), false)]
    public class FieldGuideUI : MonoBehaviour
    {
        /// <summary>
        /// Main window rectangle. GUILayout.Window hands back the dragged position each frame, and
        /// its width also sizes the species grid and places the close button.
        /// </summary>
        private Rect win = new Rect(80, 80, 1040, 660);
        private Rect dbgWin = new Rect(300, 120, 420, 560);
        /// <summary>
        /// Each window needs its own id so IMGUI can track their positions and focus separately.
        /// </summary>
        private const int WinId = 1480937039, DbgId = 1480937040;
        /// <summary>
        /// Static, so the open or closed state outlives this component when it is destroyed and
        /// recreated on a scene change. AddButton copies it onto the new toolbar button.
        /// </summary>
        private static bool visible;
        private bool showDebug;

        private enum Tab { Species, Tree, Fossils }
        private Tab tab = Tab.Tree;
        /// <summary>
        /// Key into XenoDatabase.Biospheres. DrawWindow replaces it with the first visible
        /// biosphere, or null when none is visible.
        /// </summary>
        private string selBio;
        /// <summary>
        /// Drives both the detail pane and the green highlight in the grid and tree. It is matched
        /// by reference and dispatched by runtime type in DrawDetail.
        /// </summary>
        private object selected; // LifeformDef | CladeDef | FossilDef | PanspermiaDef | MicrobeDef
        /// <summary>
        /// scrollMain is shared by all three tabs, so switching tabs keeps the same scroll offset.
        /// </summary>
        private Vector2 scrollList, scrollMain, scrollDetail, scrollDbg;
        /// <summary>
        /// Starts true so the first Tree draw builds the layout before anything is painted.
        /// </summary>
        private bool treeDirty = true;

        private KSP.UI.Screens.ApplicationLauncherButton button;
        /// <summary>
        /// `white` is a 1x1 texture that every filled box, frame and line is drawn with, tinted
        /// through GUI.color. `unknownSil` is the fallback when an entry has no silhouette of its
        /// own.
        /// </summary>
        private Texture2D appIcon, white, unknownSil;

        // styles (initialised lazily — must not be touched before OnGUI)
        private GUIStyle toggleBtn, small, smallCenter, title, italic, wrap, nodeStyle, header;

        // tree layout
        private const float NodeW = 150f, NodeH = 30f, ColW = 190f, RowH = 40f;
        /// <summary>
        /// One box in the tree of life. `kind` says which reference field is set: clade, species,
        /// microbe or pan. Unknown nodes carry only a count. x and y are top-left coordinates
        /// inside the tree's group, filled in by Layout.
        /// </summary>
        private class TreeNode
        {
            public enum NodeKind { Clade, Species, Microbe, Unknown, PanIn, PanOut }
            public NodeKind kind; public string label, sub;
            public CladeDef clade; public LifeformDef species; public PanspermiaDef pan;
            public MicrobeDef microbe; public int unknownCount;
            public Color color; public float x, y;
            public readonly List<TreeNode> children = new List<TreeNode>();
            /// <summary>
            /// These describe the edge drawn from the parent into this node: dashed purple for
            /// panspermia, dotted grey for members of a grouping.
            /// </summary>
            public bool dashedIn, dottedIn;
        }
        /// <summary>
        /// Null when the biosphere has no usable root clade or the root is hidden. treeW and treeH
        /// are the scrollable content size worked out in BuildTree.
        /// </summary>
        private TreeNode treeRoot;
        private float treeW, treeH;

        // Lock game input while the cursor is over one of the windows, so clicks
        // don't fall through to the scene underneath.
        private const string LockId = "DaltarexFieldGuide";
        /// <summary>
        /// Mirrors whether the control lock is currently set, so Update talks to the lock manager
        /// only when the state changes.
        /// </summary>
        private bool locked;

        private bool SceneOk { get { return HighLogic.LoadedSceneIsFlight || HighLogic.LoadedScene == GameScenes.SPACECENTER || HighLogic.LoadedScene == GameScenes.TRACKSTATION; } }

        private void Start()
        {
            // Disabling the component stops Update and OnGUI outright in unsupported scenes. The
            // button is added now if the launcher is ready, otherwise when its ready event fires.
            if (!SceneOk) { enabled = false; return; }
            white = new Texture2D(1, 1); white.SetPixel(0, 0, Color.white); white.Apply();
            appIcon = GameDatabase.Instance.GetTexture("Daltarex/Textures/AppIcon", false) ?? white;
            unknownSil = XenoTextures.Get("Daltarex/Textures/Silhouettes/_unknown");
            if (KSP.UI.Screens.ApplicationLauncher.Ready) AddButton();
            else GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            XenoScenario.OnKnowledgeChanged += Dirty;
        }

        /// <summary>
        /// Undoes every registration made in Start and removes the input lock, so neither the
        /// button nor the lock survives the component.
        /// </summary>
        private void OnDestroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            XenoScenario.OnKnowledgeChanged -= Dirty;
            if (button != null && KSP.UI.Screens.ApplicationLauncher.Instance != null)
                KSP.UI.Screens.ApplicationLauncher.Instance.RemoveModApplication(button);
            InputLockManager.RemoveControlLock(LockId);
        }

        /// <summary>
        /// Only flags the tree. The rebuild waits for the next DrawTree, so several knowledge
        /// changes in one frame cost a single rebuild.
        /// </summary>
        private void Dirty() { treeDirty = true; }

        private void AddButton()
        {
            // AddButton can be reached from Start and again from the ready event, so an existing
            // button or a missing launcher ends it early.
            if (button != null || KSP.UI.Screens.ApplicationLauncher.Instance == null) return;
            // The on-callback also marks the tree dirty, so reopening always shows current
            // knowledge.
            button = KSP.UI.Screens.ApplicationLauncher.Instance.AddModApplication(
                () => { visible = true; treeDirty = true; }, () => visible = false,
                null, null, null, null,
                KSP.UI.Screens.ApplicationLauncher.AppScenes.SPACECENTER | KSP.UI.Screens.ApplicationLauncher.AppScenes.FLIGHT | KSP.UI.Screens.ApplicationLauncher.AppScenes.MAPVIEW | KSP.UI.Screens.ApplicationLauncher.AppScenes.TRACKSTATION,
                appIcon);
            // Passing false sets the button's visual state without firing its callbacks, which
            // brings a new button in line with a window that is already open.
            if (visible) button.SetTrue(false);
        }

        private void Update()
        {
            // The debug window needs Alt plus the debug key. The field guide key is ignored while
            // an IMGUI control holds keyboard focus, so typing into a text field does not toggle
            // the guide.
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (alt && XenoSettings.DebugKey != KeyCode.None && Input.GetKeyDown(XenoSettings.DebugKey)) showDebug = !showDebug;
            if (XenoSettings.FieldGuideKey != KeyCode.None && Input.GetKeyDown(XenoSettings.FieldGuideKey) && GUIUtility.keyboardControl == 0)
            {
                visible = !visible;
                // Keeps the toolbar button's pressed state in step with the hotkey, again without
                // firing its callbacks.
                if (button != null) { if (visible) button.SetTrue(false); else button.SetFalse(false); }
            }

            // Screen-space cursor (IMGUI origin is top-left).
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            // Only windows that are actually shown count. A hidden window's stale rectangle must
            // not block input.
            bool over = (visible && win.Contains(mouse)) || (showDebug && dbgWin.Contains(mouse));
            // Nothing changes while the cursor stays on the same side of the window edges, so the
            // lock is set or cleared only on crossing.
            if (over == locked) return;
            locked = over;
            if (over)
                InputLockManager.SetControlLock((ControlTypes)884957326778185407L, LockId);
            else
                InputLockManager.RemoveControlLock(LockId);
        }

        private void InitStyles()
        {
            // GUI.skin may only be used inside OnGUI, so styles are built on the first OnGUI call.
            // `small` serves as the marker that every style already exists.
            if (small != null) return;
            small = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true };
            smallCenter = new GUIStyle(small) { alignment = TextAnchor.UpperCenter };
            title = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, wordWrap = true };
            header = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold };
            italic = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Italic, wordWrap = true };
            wrap = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true };
            nodeStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Clip };
            nodeStyle.normal.textColor = Color.white;
            // Rich text lets the <b>, <i>, <size> and <color> tags in the labels render rather
            // than show literally.
            foreach (var s in new[] { small, smallCenter, title, header, italic, wrap, nodeStyle }) s.richText = true;
            toggleBtn = new GUIStyle(GUI.skin.button) { richText = true, alignment = TextAnchor.MiddleLeft, wordWrap = true };
        }

        private void OnGUI()
        {
            // The game skin is set before InitStyles so the copied styles take its fonts and
            // backgrounds. Each Window call returns the rectangle after any drag, which is stored
            // for the next frame.
            if (!SceneOk) return;
            GUI.skin = HighLogic.Skin;
            InitStyles();
            if (visible) win = GUILayout.Window(WinId, win, DrawWindow, "Daltarex Field Guide");
            if (showDebug) dbgWin = GUILayout.Window(DbgId, dbgWin, DrawDebug, "Daltarex Debug");
        }

        // ----- biosphere list -------------------------------------------------

        private List<BiosphereDef> VisibleBiospheres()
        {
            // In spoiler-free mode only biospheres the scenario reports as known are listed, and
            // none are listed when there is no scenario. The result is sorted by display name.
            var scen = XenoScenario.Instance;
            return XenoDatabase.Biospheres.Values.Where(b => !XenoSettings.SpoilerFree || (scen != null && scen.BiosphereKnown(b))).OrderBy(b => b.displayName).ToList();
        }

        private void DrawWindow(int id)
        {
            var scen = XenoScenario.Instance;
            // Without a scenario or a loaded database nothing below can be looked up, so only a
            // draggable notice is drawn.
            if (scen == null || !XenoDatabase.Loaded) { GUILayout.Label("Field guide unavailable in this scene."); GUI.DragWindow(); return; }
            var bios = VisibleBiospheres();
            // Covers the first frame and a selected biosphere that has dropped out of the list,
            // for example after spoiler-free mode is switched on. The selection falls back to the
            // first entry and the tree is rebuilt.
            if (selBio == null || !bios.Any(b => b.name == selBio))
            {
                selBio = bios.Count > 0 ? bios[0].name : null;
                treeDirty = true;
                selected = null;
            }

            GUILayout.BeginHorizontal();
            // left: biospheres
            GUILayout.BeginVertical(GUILayout.Width(200));
            GUILayout.Label("Biospheres", header);
            scrollList = GUILayout.BeginScrollView(scrollList, GUILayout.Width(200));
            if (bios.Count == 0) GUILayout.Label("No extraterrestrial life has been catalogued yet.\n\nSend kerbals out on EVA on promising worlds and use 'Observe Lifeform' when something moves nearby. Scientists can study fossil outcrops.", wrap);
            foreach (var b in bios)
            {
                // Counts are taken afresh each frame over all lifeforms whose parent clade belongs
                // to this biosphere. For example, 3 found of 7 gives "3/7 species".
                int total = XenoDatabase.Lifeforms.Values.Count(l => l.parentClade != null && l.parentClade.biosphere == b.name);
                int known = XenoDatabase.Lifeforms.Values.Count(l => l.parentClade != null && l.parentClade.biosphere == b.name && scen.IsDiscovered(l));
                string lab = b.displayName + "\n<size=10>" + (b.extinct ? "extinct — " : "") + (total > 0 ? known + "/" + total + " species" : "");
                int mt = MicrobesOf(b).Count();
                // The " · " separator appears only when a species count came first. A biosphere
                // with no species but 4 microbes, 1 found, reads "1/4 microbes".
                if (mt > 0) lab += (total > 0 ? " · " : "") + MicrobesOf(b).Count(MicrobeBridge.IsDiscovered) + "/" + mt + " microbes";
                lab += "</size>";
                bool onProgram = selBio == b.name;
                // The toggle acts as a radio button. Clicking the current entry returns false and
                // changes nothing; clicking another selects it, clears `selected` and marks the
                // tree dirty.
                if (GUILayout.Toggle(onProgram, lab, toggleBtn, GUILayout.MinHeight(38)) && !onProgram) { selBio = b.name; selected = null; treeDirty = true; }
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            // centre: tab content
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            GUILayout.BeginHorizontal();
            // Enum order fixes the tab order. Only the Tree tab gets a label different from its
            // enum name.
            foreach (Tab t in Enum.GetValues(typeof(Tab)))
                if (GUILayout.Toggle(tab == t, t == Tab.Tree ? "Tree of Life" : t.ToString(), GUI.skin.button)) tab = t;
            GUILayout.EndHorizontal();
            // selBio was just taken from the visible list, so the indexer lookup finds it.
            var bio = selBio != null ? XenoDatabase.Biospheres[selBio] : null;
            if (bio != null)
            {
                switch (tab)
                {
                    case Tab.Species: DrawSpeciesGrid(bio, scen); break;
                    case Tab.Tree: DrawTree(bio, scen); break;
                    case Tab.Fossils: DrawFossils(bio, scen); break;
                }
            }
            GUILayout.EndVertical();

            // right: detail
            GUILayout.BeginVertical(GUILayout.Width(290));
            scrollDetail = GUILayout.BeginScrollView(scrollDetail, GUILayout.Width(290));
            DrawDetail(scen, bio);
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            // Drawn at window-relative coordinates in the top-right corner. It also releases the
            // toolbar button without firing its callbacks.
            if (GUI.Button(new Rect(win.width - 24, 4, 20, 18), "x")) { visible = false; if (button != null) button.SetFalse(false); }
            // Dragging is limited to the 24-pixel title strip so clicks in the content are not
            // taken as drags.
            GUI.DragWindow(new Rect(0, 0, win.width, 24));
        }

        // ----- microbes -------------------------------------------------------

        /// <summary>A biosphere's microbes: those whose clade lies in its tree.</summary>
        private static IEnumerable<MicrobeDef> MicrobesOf(BiosphereDef b)
        {
            // Only the clade's biosphere name is matched, so a microbe without a parent clade
            // belongs to no biosphere.
            return XenoDatabase.Microbes.Values.Where(m => m.parentClade != null && m.parentClade.biosphere == b.name);
        }

        private static Color MicrobeColor(MicrobeDef m)
        {
            // Fixed dark fill per category for tree nodes. Any category not listed, including
            // null, gets the neutral default.
            switch (m.category)
            {
                case "Bacteria": return new Color(0.25f, 0.45f, 0.55f);
                case "Archaea": return new Color(0.50f, 0.35f, 0.25f);
                case "Fungi": return new Color(0.45f, 0.40f, 0.20f);
                case "Protist": return new Color(0.30f, 0.50f, 0.30f);
                case "Virus": return new Color(0.50f, 0.25f, 0.35f);
                case "Parasite": return new Color(0.45f, 0.20f, 0.20f);
                case "Fossil": return new Color(0.42f, 0.40f, 0.36f);
                default: return new Color(0.35f, 0.35f, 0.42f);
            }
        }

        // ----- species grid ---------------------------------------------------

        private void DrawSpeciesGrid(BiosphereDef bio, XenoScenario scen)
        {
            // Sorting by the discovered flag descending puts found species first, then shallower
            // clades, then names.
            var specs = XenoDatabase.Lifeforms.Values.Where(l => l.parentClade != null && l.parentClade.biosphere == bio.name)
                .OrderByDescending(l => scen.IsDiscovered(l)).ThenBy(l => l.parentClade.depth).ThenBy(l => l.displayName).ToList();
            int hidden = 0;
            scrollMain = GUILayout.BeginScrollView(scrollMain);
            // Width left for cards: the window minus the 200 and 290 side columns and a 50 margin,
            // with 128 as the floor. With a 1040-wide window that is 500, and 500 / 134 gives 3
            // cards per row, each 128 wide with spacing.
            float cols = Mathf.Max(128f, win.width - 200 - 290 - 50);
            int perRow = Mathf.Max(1, (int)(cols / 134));
            int shown = 0;
            GUILayout.BeginHorizontal();
            foreach (var l in specs)
            {
                bool seen = scen.IsDiscovered(l);
                // Undiscovered species are skipped when silhouettes are off, and only counted for
                // the note below the grid.
                if (!seen && !XenoSettings.ShowUndiscoveredSilhouettes) { hidden++; continue; }
                // A new horizontal row starts after every `perRow` cards, but never before the
                // first one.
                if (shown > 0 && shown % perRow == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                shown++;

                Rect r = GUILayoutUtility.GetRect(128, 158, GUILayout.Width(128), GUILayout.Height(158));
                bool picked = selected == l;
                GUI.Box(r, "");
                if (picked) DrawFrame(r, new Color(0.5f, 1f, 0.6f), 2);
                Rect imgR = new Rect(r.x + 8, r.y + 6, 112, 112);
                // Undiscovered species are drawn almost black, which turns the silhouette into a
                // shadow.
                DrawSilhouette(imgR, l.silhouetteTex, seen ? l.look.color : new Color(0.06f, 0.07f, 0.09f), seen);
                GUI.Label(new Rect(r.x + 2, r.y + 128 - 8, 124, 36), seen ? l.displayName : "???", smallCenter);
                // An invisible button laid over the whole card after its contents makes the entire
                // card clickable.
                if (GUI.Button(r, "", GUIStyle.none)) selected = l;
            }
            GUILayout.EndHorizontal();
            if (hidden > 0) GUILayout.Label(hidden + " species not yet observed.", italic);
            GUILayout.EndScrollView();
        }

        private void DrawSilhouette(Rect r, Texture2D tex, Color tint, bool known)
        {
            // The texture falls back from the entry's own to the shared unknown silhouette. If
            // both are null, a grey box with a large "?" is drawn instead. Known entries are
            // lifted 25% toward white so the dark tints stay readable; unknown ones keep the tint
            // as given. GUI.color is restored at the end.
            var prev = GUI.color;
            var t = tex ?? unknownSil;
            if (t != null)
            {
                GUI.color = known ? Color.Lerp(tint, Color.white, 0.25f) : tint;
                GUI.DrawTexture(r, t, ScaleMode.ScaleToFit, true);
            }
            else
            {
                GUI.color = new Color(0.15f, 0.15f, 0.18f);
                GUI.DrawTexture(r, white);
                GUI.color = Color.white;
                GUI.Label(r, "?", new GUIStyle(title) { alignment = TextAnchor.MiddleCenter, fontSize = 40 });
            }
            GUI.color = prev;
        }

        private void DrawFrame(Rect r, Color c, float w)
        {
            // Four strips of thickness `w` sit along the inside edges of `r`, so the frame never
            // grows past the rectangle.
            var prev = GUI.color; GUI.color = c;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, w), white);
            GUI.DrawTexture(new Rect(r.x, r.yMax - w, r.width, w), white);
            GUI.DrawTexture(new Rect(r.x, r.y, w, r.height), white);
            GUI.DrawTexture(new Rect(r.xMax - w, r.y, w, r.height), white);
            GUI.color = prev;
        }

        // ----- tree -----------------------------------------------------------

        private void BuildTree(BiosphereDef bio, XenoScenario scen)
        {
            // The root is cleared first, so any early return leaves it null and DrawTree shows the
            // not-enough-evidence message.
            treeRoot = null;
            if (string.IsNullOrEmpty(bio.rootClade) || !XenoDatabase.Clades.TryGetValue(bio.rootClade, out CladeDef root)) return;
            var rt = BuildClade(root, scen);
            if (rt == null) return;
            treeRoot = rt;
            // compute positions
            float row = 0; int maxDepth = 0;
            Layout(treeRoot, 0, ref row, ref maxDepth);
            // Content size from the layout. A deepest column of 3 gives 4 * 190 + 20 = 780 wide,
            // and 12 leaf rows give 12 * 40 + 20 = 500 high.
            treeW = (maxDepth + 1) * ColW + 20;
            treeH = row * RowH + 20;
        }

        private TreeNode BuildClade(CladeDef c, XenoScenario scen)
        {
            // Recursive. A hidden clade returns null, and its parent counts the species under it
            // as undescribed. A clade that is neither hidden nor revealed still appears, as
            // "Unknown lineage" with its evidence score against the threshold.
            var state = scen.CladeState(c);
            if (state == RevealState.Hidden) return null;
            var n = new TreeNode();
            n.kind = TreeNode.NodeKind.Clade; n.clade = c;
            if (state == RevealState.Revealed)
            {
                n.label = c.displayName;
                n.sub = c.grouping ? "no common ancestor" : c.rank;
                n.color = c.color * 0.75f;
            }
            else
            {
                n.label = "Unknown lineage";
                n.sub = "evidence " + scen.CladeScore(c) + "/" + c.revealThreshold;
                n.color = new Color(0.32f, 0.34f, 0.36f);
            }
            // Children are added in a fixed order: subclades, discovered species, discovered
            // microbes, the undescribed placeholder, then outgoing panspermia nodes. Each group is
            // sorted by name.
            int hiddenKids = 0;
            foreach (var kc in c.childClades.OrderBy(x => x.displayName))
            {
                var k = BuildClade(kc, scen);
                // A hidden subclade adds the number of species under it rather than 1. Two hidden
                // subclades with 3 and 2 species count as 5.
                if (k != null) n.children.Add(k); else hiddenKids += XenoDatabase.AllSpeciesUnder(kc).Count();
            }
            foreach (var l in c.species.OrderBy(x => x.displayName))
            {
                if (scen.IsDiscovered(l)) n.children.Add(new TreeNode { kind = TreeNode.NodeKind.Species, species = l, label = l.displayName, sub = l.scientificName, color = l.look.color * 0.6f });
                else hiddenKids++;
            }
            foreach (var mz in c.microbes.OrderBy(x => x.name))
            {
                if (MicrobeBridge.IsDiscovered(mz)) n.children.Add(new TreeNode { kind = TreeNode.NodeKind.Microbe, microbe = mz, label = mz.name,
                    sub = (mz.IsMicrofossil ? "microfossil" : "µ " + mz.category.ToLowerInvariant()) + (MicrobeBridge.IsProcessed(mz) ? " · lab ✓" : ""),
                    color = MicrobeColor(mz) });
                else hiddenKids++;
            }
            // The placeholder appears only under revealed clades, since an unrevealed one is
            // already labelled unknown. After it come revealed panspermia links leaving this
            // clade, drawn dashed. If this clade is a grouping, its child clades get dotted edges.
            if (state == RevealState.Revealed && hiddenKids > 0)
                n.children.Add(new TreeNode { kind = TreeNode.NodeKind.Unknown, unknownCount = hiddenKids, label = "? undescribed", sub = hiddenKids == 1 ? "1 lineage" : hiddenKids + " lineages", color = new Color(0.18f, 0.18f, 0.20f) });

            // Panspermia branch rooted here
            foreach (var p in XenoDatabase.Panspermia.Values.Where(p => p.source == c && scen.PanspermiaState(p) == RevealState.Revealed))
                n.children.Add(new TreeNode { kind = TreeNode.NodeKind.PanOut, pan = p, label = "Seeded " + p.target.body, sub = p.ageText, color = new Color(0.55f, 0.35f, 0.75f), dashedIn = true });

            // grouping (polyphyly) marker on child clades
            if (c.grouping) foreach (var k in n.children) if (k.kind == TreeNode.NodeKind.Clade) k.dottedIn = true;

            // find a panspermia target pointing here
            var panIn = XenoDatabase.Panspermia.Values.FirstOrDefault(p => p.targetCladeDef == c && scen.PanspermiaState(p) != RevealState.Hidden);
            // An incoming panspermia link that is at least partly evidenced wraps this node in a
            // PanIn node, which is returned in its place. The clade's dotted marker moves to the
            // wrapper, and the clade's own edge becomes dashed. Only the first matching link is
            // used.
            if (panIn != null)
            {
                bool rev = scen.PanspermiaState(panIn) == RevealState.Revealed;
                var root = new TreeNode { kind = TreeNode.NodeKind.PanIn, pan = panIn, label = rev ? "From " + XenoDatabase.Biospheres[panIn.source.biosphere].body : "Anomalous origin?", sub = rev ? panIn.source.displayName : "foreign genetic markers", color = new Color(0.55f, 0.35f, 0.75f), dottedIn = n.dottedIn };
                n.dashedIn = true; n.dottedIn = false;
                root.children.Add(n);
                return root;
            }
            return n;
        }

        private void Layout(TreeNode n, int depth, ref float row, ref int maxDepth)
        {
            // Columns come from depth alone. Leaves take consecutive rows, and a parent is centred
            // between its first and last child. For children on rows 2 and 4, at y 90 and 170, the
            // parent lands at y 130. `row` ends as the leaf count.
            n.x = 10 + depth * ColW;
            maxDepth = Math.Max(maxDepth, depth);
            if (n.children.Count == 0) { n.y = 10 + row * RowH; row += 1; return; }
            foreach (var c in n.children) Layout(c, depth + 1, ref row, ref maxDepth);
            n.y = (n.children[0].y + n.children[n.children.Count - 1].y) / 2f;
        }

        private void DrawTree(BiosphereDef bio, XenoScenario scen)
        {
            // The tree is rebuilt only when flagged, so the recursive build does not run on every
            // OnGUI event.
            if (treeDirty) { BuildTree(bio, scen); treeDirty = false; }
            if (treeRoot == null) { GUILayout.Label("Not enough evidence to sketch this tree of life yet.", italic); return; }
            GUILayout.Label("Branches resolve as you observe related species and study fossils" +
                (MicrobeBridge.Installed ? ", and as microbes are sampled and lab-processed (Microbiology Expansion)" : "") + ". Dashed purple links are panspermia events; dotted grey links join lineages with no common ancestor.", small);
            scrollMain = GUILayout.BeginScrollView(scrollMain);
            // Reserving the full tree size lets the scroll view scroll over it. The group makes
            // node coordinates relative to its corner. Edges are drawn before nodes so the boxes
            // cover the line ends.
            Rect area = GUILayoutUtility.GetRect(treeW, treeH, GUILayout.Width(treeW), GUILayout.Height(treeH));
            GUI.BeginGroup(area);
            DrawEdges(treeRoot);
            DrawNodes(treeRoot);
            GUI.EndGroup();
            GUILayout.EndScrollView();
        }

        private void HLine(float x1, float x2, float y, Color c, bool dashed)
        {
            var prev = GUI.color; GUI.color = c;
            // Endpoints are put in order first. Dashed lines are 5-pixel dashes every 8 pixels,
            // the last one cut at x2: from 0 to 20 that draws 0-5, 8-13 and 16-20.
            if (x2 < x1) { float t = x1; x1 = x2; x2 = t; }
            if (!dashed) GUI.DrawTexture(new Rect(x1, y - 1, x2 - x1, 2), white);
            else for (float x = x1; x < x2; x += 8) GUI.DrawTexture(new Rect(x, y - 1, Mathf.Min(5, x2 - x), 2), white);
            GUI.color = prev;
        }

        private void VLine(float x, float y1, float y2, Color c)
        {
            var prev = GUI.color; GUI.color = c;
            // The height gets 2 extra pixels so the vertical joins the 2-pixel-thick horizontals
            // at both ends without a gap.
            if (y2 < y1) { float t = y1; y1 = y2; y2 = t; }
            GUI.DrawTexture(new Rect(x - 1, y1, 2, y2 - y1 + 2), white);
            GUI.color = prev;
        }

        private void DrawEdges(TreeNode n)
        {
            // Each parent gets a 20-pixel stub from its right edge at mid-height to a spine at
            // `hx`. From the spine a line runs to each child's left edge at the child's
            // mid-height. The spine spans the highest and lowest child and the parent's own
            // mid-height. Recursion comes after each child's line, so the whole subtree is
            // covered.
            if (n.children.Count == 0) return;
            float px = n.x + NodeW, py = n.y + NodeH / 2;
            float hx = px + 20;
            var edge = new Color(0.65f, 0.75f, 0.65f, 0.9f);
            HLine(px, hx, py, edge, false);
            float minY = float.MaxValue, maxY = float.MinValue;
            foreach (var k in n.children)
            {
                float cy = k.y + NodeH / 2;
                minY = Mathf.Min(minY, cy); maxY = Mathf.Max(maxY, cy);
                bool dash = k.dashedIn;
                // Dotted grouping edges take precedence over the dashed panspermia style when both
                // flags are set.
                if (k.dottedIn) HLine(hx, k.x, cy, new Color(0.6f, 0.6f, 0.6f, 0.8f), true);
                else HLine(hx, k.x, cy, dash ? new Color(0.75f, 0.5f, 1f) : edge, dash);
                DrawEdges(k);
            }
            VLine(hx, Mathf.Min(minY, py), Mathf.Max(maxY, py), edge);
        }

        private void DrawNodes(TreeNode n)
        {
            Rect r = new Rect(n.x, n.y, NodeW, NodeH);
            var prev = GUI.color; GUI.color = n.color; GUI.DrawTexture(r, white); GUI.color = prev;
            // A node is highlighted when `selected` is its main object, picked in the order
            // species, microbe, clade, panspermia. The same order decides what a click selects.
            bool picked = selected != null && (object)selected == (object)(n.species != (object)null ? (object)n.species : n.microbe != null ? (object)n.microbe : n.clade != null ? (object)n.clade : n.pan);
            DrawFrame(r, picked ? new Color(0.5f, 1f, 0.6f) : new Color(0, 0, 0, 0.5f), picked ? 2 : 1);
            string lab = "<b>" + n.label + "</b>" + (string.IsNullOrEmpty(n.sub) ? "" : "\n<size=9>" + n.sub + "</size>");
            GUI.Label(r, lab, nodeStyle);
            if (GUI.Button(r, "", GUIStyle.none))
            {
                // One click on an outgoing panspermia node jumps to the target biosphere and
                // selects the link. An incoming node needs a double click to jump to the source.
                // If the new biosphere is not in the visible list, DrawWindow moves back to the
                // first one.
                if (n.kind == TreeNode.NodeKind.PanOut && n.pan != null)
                {
                    selBio = n.pan.target.name; treeDirty = true; selected = n.pan;
                }
                else if (n.kind == TreeNode.NodeKind.PanIn && n.pan != null && Event.current.clickCount > 1)
                { selBio = n.pan.source.biosphere; treeDirty = true; selected = n.pan; }
                else selected = n.species != (object)null ? (object)n.species : n.microbe != null ? (object)n.microbe : n.clade != null ? (object)n.clade : n.pan;
            }
            foreach (var k in n.children) DrawNodes(k);
        }

        // ----- fossils --------------------------------------------------------

        private void DrawFossils(BiosphereDef bio, XenoScenario scen)
        {
            // Fossils are matched by the biosphere's body, not its clades. Only studied ones get a
            // row.
            var fos = XenoDatabase.Fossils.Values.Where(f => f.body == bio.body).OrderBy(f => f.displayName).ToList();
            scrollMain = GUILayout.BeginScrollView(scrollMain);
            int hidden = 0;
            foreach (var f in fos)
            {
                bool seen = scen.IsStudied(f);
                if (!seen) { hidden++; continue; }
                GUILayout.BeginHorizontal(GUI.skin.box);
                Rect imgR = GUILayoutUtility.GetRect(64, 64, GUILayout.Width(64), GUILayout.Height(64));
                DrawSilhouette(imgR, f.silhouetteTex, f.color, true);
                GUILayout.BeginVertical();
                GUILayout.Label("<b>" + f.displayName + "</b>  <size=10>" + f.ageText + "</size>", wrap);
                GUILayout.Label(f.description, small);
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
                // The last layout rectangle covers the whole row box just closed, so the invisible
                // button makes the entire row clickable.
                Rect r = GUILayoutUtility.GetLastRect();
                if (GUI.Button(r, "", GUIStyle.none)) selected = f;
            }
            // Three cases: none known on the body, none studied yet, or a count of those still
            // unstudied.
            if (fos.Count == 0) GUILayout.Label("No fossil record is known on " + bio.body + ".", italic);
            else if (hidden > 0) GUILayout.Label(hidden == fos.Count ? "No fossils studied here yet. Look for exposed rock with a faint green glow and bring a scientist." : hidden + " more fossil type(s) remain to be found on " + bio.body + ".", italic);
            GUILayout.EndScrollView();
        }

        // ----- detail ---------------------------------------------------------

        private void DrawDetail(XenoScenario scen, BiosphereDef bio)
        {
            // With nothing selected, the pane summarises the biosphere: resolved lineages, microbe
            // counts and revealed panspermia links in or out.
            if (selected == null)
            {
                if (bio != null)
                {
                    GUILayout.Label(bio.displayName, title);
                    GUILayout.Label(bio.description, wrap);
                    int cr = XenoDatabase.CladesOf(bio).Count(x => scen.CladeState(x) == RevealState.Revealed);
                    GUILayout.Label("Lineages resolved: " + cr + "/" + XenoDatabase.CladesOf(bio).Count(), small);
                    int mt = MicrobesOf(bio).Count();
                    if (mt > 0) GUILayout.Label("Microbes catalogued: " + MicrobesOf(bio).Count(MicrobeBridge.IsDiscovered) + "/" + mt + " (lab-processed " + MicrobesOf(bio).Count(MicrobeBridge.IsProcessed) + ")", small);
                    foreach (var p in XenoDatabase.Panspermia.Values.Where(p => (p.target == bio || p.source.biosphere == bio.name) && scen.PanspermiaState(p) == RevealState.Revealed))
                        GUILayout.Label("• " + p.displayName, small);
                }
                return;
            }

            // Dispatch is by runtime type. A value matching none of these types draws nothing.
            if (selected is LifeformDef l) { SpeciesDetail(l, scen); return; }
            if (selected is CladeDef c) { CladeDetail(c, scen); return; }
            if (selected is FossilDef f) { FossilDetail(f, scen); return; }
            if (selected is PanspermiaDef pan) { PanDetail(pan, scen); return; }
            if (selected is MicrobeDef mz) { MicrobeDetail(mz, scen); return; }
        }

        private void SpeciesDetail(LifeformDef l, XenoScenario scen)
        {
            // A portrait is shown only for a discovered species that has one; otherwise the
            // silhouette is shown. An undiscovered species stops after a short stub, so no name,
            // lineage or habitat is shown.
            bool seen = scen.IsDiscovered(l);
            if (seen && l.portraitTex != null)
            {
                Rect r = GUILayoutUtility.GetRect(260, 195, GUILayout.Width(260), GUILayout.Height(195));
                GUI.DrawTexture(r, l.portraitTex, ScaleMode.ScaleToFit, true);
            }
            else
            {
                Rect r = GUILayoutUtility.GetRect(260, 200, GUILayout.Width(260), GUILayout.Height(200));
                DrawSilhouette(r, l.silhouetteTex, seen ? l.look.color : new Color(0.06f, 0.07f, 0.09f), seen);
            }
            if (!seen) { GUILayout.Label("Unidentified organism", title); GUILayout.Label("Only a silhouette from long-range imagery. Observe it in the field to learn more.", wrap); return; }

            GUILayout.Label(l.displayName, title);
            if (!string.IsNullOrEmpty(l.scientificName)) GUILayout.Label(l.scientificName, italic);
            GUILayout.Label("<b>Lineage:</b> " + LineageText(l.parentClade, scen), small);
            GUILayout.Label(string.Format("<b>Habitat:</b> {0}   <b>Active:</b> {1}\n<b>Temperament:</b> {2}   <b>Size:</b> {3:0.#} m",
                l.habitat, l.activeTime == ActivityTime.Any ? "day & night" : l.activeTime.ToString(), l.temperament, l.size), small);
            if (l.biomes.Length > 0) GUILayout.Label("<b>Range:</b> " + string.Join(", ", RangeNames(l)), small);
            if (l.adultDef != null) GUILayout.Label("<b>" + (string.IsNullOrEmpty(l.lifeStage) ? "Juvenile form" : l.lifeStage) + " of:</b> " + (scen.IsDiscovered(l.adultDef) ? l.adultDef.displayName : "an adult form not yet observed"), small);
            foreach (var j in l.juveniles) GUILayout.Label("<b>" + (string.IsNullOrEmpty(j.lifeStage) ? "Juvenile" : j.lifeStage) + ":</b> " + (scen.IsDiscovered(j) ? j.displayName : "not yet observed"), small);
            // Distinct collapses repeated placeholders, so several unseen prey items read once as
            // "an unidentified animal".
            if (l.diet.Length > 0) GUILayout.Label("<b>Feeds on:</b> " + string.Join(", ", l.diet.Select(d => DietName(d, scen)).Distinct().ToArray()), small);
            GUILayout.Space(4);
            GUILayout.Label(l.description, wrap);
            // Sighting records are keyed by species name and may be absent. Without one, the
            // first-sighting line and the lab-analysed note are skipped.
            if (scen.Species.TryGetValue(l.name, out SpeciesRecord rec))
            {
                GUILayout.Space(4);
                GUILayout.Label(string.Format("First observed by {0}{1}, {2}. Observations: {3}",
                    rec.discoveredBy, string.IsNullOrEmpty(rec.firstBiome) ? "" : " in " + rec.firstBiome, KSPUtil.PrintDateCompact(rec.firstSeenUT, true, false), rec.observations), small);
                if (scen.IsAnalysed(l)) GUILayout.Label("<color=#9FE0B0>Lab-analysed: tissue sampled and sequenced.</color>", small);
            }
            LanguageUI.Draw(l, wrap, small);
            ZooFieldGuide.Draw(l, scen, wrap, small, header);
        }

        /// <summary>Renders one diet entry — a lifeform or a microbe name. Microbes go through
        /// MicrobeBridge so a food you haven't found or identified yet reads as a gap rather
        /// than revealing taxa you shouldn't know.</summary>
        private static string DietName(string d, XenoScenario scen)
        {
            // An entry is looked up as a lifeform first, then as a microbe. A name in neither
            // table is printed as written.
            if (XenoDatabase.Lifeforms.TryGetValue(d, out LifeformDef l)) return scen.IsDiscovered(l) ? l.displayName : "an unidentified animal";
            if (XenoDatabase.Microbes.TryGetValue(d, out MicrobeDef m)) return MicrobeBridge.IsDiscovered(m) ? "<i>" + m.name + "</i>" : "unidentified microbes";
            return d;
        }

        private void MicrobeDetail(MicrobeDef m, XenoScenario scen)
        {
            // The icon is optional. Unlike species, microbe details are not held back for
            // undiscovered entries here.
            if (m.iconTex != null)
            {
                Rect r = GUILayoutUtility.GetRect(260, 160, GUILayout.Width(260), GUILayout.Height(160));
                GUI.DrawTexture(r, m.iconTex, ScaleMode.ScaleToFit, true);
            }
            GUILayout.Label(m.name, title);
            GUILayout.Label(m.category + " · " + m.hazard + " · from Microbiology Expansion", italic);
            GUILayout.Label("<b>Lineage:</b> " + LineageText(m.parentClade, scen), small);
            if (m.biomes.Length > 0) GUILayout.Label("<b>Found in:</b> " + string.Join(", ", m.biomes) + (string.IsNullOrEmpty(m.situation) || m.situation == "Any" ? "" : " (" + m.situation + ")"), small);
            GUILayout.Label("<b>Lab-processed:</b> " + (MicrobeBridge.IsProcessed(m) ? "yes (+1 lineage evidence)" : "not yet"), small);
            // A consumed microbe is listed only when it is discovered and processed and this
            // microbe is processed too. If this one is unprocessed, the list is always empty.
            string[] eats = m.consumes.Where(x => MicrobeBridge.IsDiscovered(x) && MicrobeBridge.IsProcessed(x) && MicrobeBridge.IsProcessed(m)).ToArray();
            if (eats.Length > 0) GUILayout.Label("<b>Consumes:</b> " + string.Join(", ", eats), small);
            // The reverse link: discovered lifeforms whose diet names this microbe.
            string[] eatenBy = XenoDatabase.Lifeforms.Values.Where(l => l.diet.Contains(m.name) && scen.IsDiscovered(l)).Select(l => l.displayName).ToArray();
            if (eatenBy.Length > 0) GUILayout.Label("<b>Eaten by:</b> " + string.Join(", ", eatenBy), small);
            GUILayout.Space(4);
            GUILayout.Label(m.flavorText, wrap);
        }

        private string[] RangeNames(LifeformDef l)
        {
            var list = new List<string>();
            // Biome ids are turned into the body's display names by comparing normalised biome-map
            // names, so the order follows the biome map. If the body has no map or nothing
            // matches, the raw ids are returned.
            if (l.celestialBody != null && l.celestialBody.BiomeMap != null && l.celestialBody.BiomeMap.Attributes != null)
                foreach (var a in l.celestialBody.BiomeMap.Attributes)
                    if (l.biomes.Contains(XenoDatabase.NormBiome(a.name))) list.Add(a.displayname ?? a.name);
            return list.Count > 0 ? list.ToArray() : l.biomes;
        }

        private string LineageText(CladeDef c, XenoScenario scen)
        {
            var parts = new List<string>();
            // Walks up to the root, then reverses so the root comes first. Unrevealed steps become
            // "?". A revealed root, an unrevealed middle and a revealed leaf read "Root › ? ›
            // Leaf".
            while (c != null) { parts.Add(scen.CladeState(c) == RevealState.Revealed ? c.displayName : "?"); c = c.parentClade; }
            parts.Reverse();
            return string.Join(" › ", parts.ToArray());
        }

        private void CladeDetail(CladeDef c, XenoScenario scen)
        {
            // An unresolved clade shows only its evidence score. Name, rank and counts appear once
            // it is revealed.
            var st = scen.CladeState(c);
            if (st != RevealState.Revealed)
            {
                GUILayout.Label("Unresolved lineage", title);
                GUILayout.Label("Evidence: " + scen.CladeScore(c) + " of " + c.revealThreshold + " needed.\nObserve more related species or study fossils to resolve this branch.", wrap);
                return;
            }
            GUILayout.Label(c.displayName, title);
            GUILayout.Label(c.rank + (string.IsNullOrEmpty(c.era) ? "" : " · " + c.era), italic);
            GUILayout.Label(c.description, wrap);
            var all = XenoDatabase.AllSpeciesUnder(c).ToList();
            if (all.Count > 0)
            {
                int found = all.Count(scen.IsDiscovered);
                GUILayout.Label("Species catalogued: " + found + "/" + all.Count, small);
            }
            var al = XenoDatabase.AllMicrobesUnder(c).ToList();
            if (al.Count > 0) GUILayout.Label("Microbes catalogued: " + al.Count(MicrobeBridge.IsDiscovered) + "/" + al.Count, small);
            if (c.grouping) GUILayout.Label("<i>Not a true clade: the lineages below arose separately and share only a home world.</i>", small);
            if (c.parentClade != null) GUILayout.Label("Within: " + (scen.CladeState(c.parentClade) == RevealState.Revealed ? c.parentClade.displayName : "unresolved lineage"), small);
        }

        private void FossilDetail(FossilDef f, XenoScenario scen)
        {
            // A portrait needs both a texture and a studied fossil; otherwise the silhouette is
            // drawn with the fossil's own colour.
            if (f.portraitTex != null && scen.IsStudied(f))
            {
                Rect r = GUILayoutUtility.GetRect(260, 195, GUILayout.Width(260), GUILayout.Height(195));
                GUI.DrawTexture(r, f.portraitTex, ScaleMode.ScaleToFit, true);
            }
            else
            {
                Rect r = GUILayoutUtility.GetRect(260, 160, GUILayout.Width(260), GUILayout.Height(160));
                DrawSilhouette(r, f.silhouetteTex, f.color, true);
            }
            GUILayout.Label(f.displayName, title);
            GUILayout.Label(f.KindLabel + (string.IsNullOrEmpty(f.ageText) ? "" : " · " + f.ageText), italic);
            GUILayout.Label(f.description, wrap);
            // Each evidence id is tried as a clade, then as a panspermia link. Unrevealed ones are
            // named only generically, and ids found in neither are dropped.
            string[] ev = f.evidenceFor.Select(e =>
            {
                if (XenoDatabase.Clades.TryGetValue(e, out CladeDef cc)) return scen.CladeState(cc) == RevealState.Revealed ? cc.displayName : "an unresolved lineage";
                if (XenoDatabase.Panspermia.TryGetValue(e, out PanspermiaDef pp)) return scen.PanspermiaState(pp) == RevealState.Revealed ? pp.displayName : "an anomalous origin";
                return null;
            }).Where(s => s != null).ToArray();
            if (ev.Length > 0) GUILayout.Label("<b>Evidence for:</b> " + string.Join(", ", ev), small);
            if (scen.Fossils.TryGetValue(f.name, out FossilRecord rec)) GUILayout.Label(string.Format("First studied by {0}, {1}. Specimens: {2}", rec.studiedBy, KSPUtil.PrintDateCompact(rec.firstStudiedUT, true, false), rec.studies), small);
            if (scen.IsAnalysed(f)) GUILayout.Label("<color=#9FE0B0>Lab-analysed: sample sectioned and dated.</color>", small);
        }

        private void PanDetail(PanspermiaDef p, XenoScenario scen)
        {
            // Until revealed, only the target body and the evidence score are shown.
            var st = scen.PanspermiaState(p);
            if (st != RevealState.Revealed)
            {
                GUILayout.Label("Anomalous origin", title);
                GUILayout.Label("Something about the deepest roots of " + p.target.body + "'s life doesn't fit. Evidence: " + scen.PanspermiaScore(p) + "/" + p.revealThreshold + ".", wrap);
                return;
            }
            GUILayout.Label(p.displayName, title);
            GUILayout.Label(p.mechanism + (string.IsNullOrEmpty(p.ageText) ? "" : " · " + p.ageText), italic);
            // The target clade is named only when it differs from the target biosphere's root,
            // since the root is implied by the body.
            GUILayout.Label(XenoDatabase.Biospheres[p.source.biosphere].body + " (" + p.source.displayName + ")" + "  →  " + p.target.body + (p.targetCladeDef != null && p.targetCladeDef.name != p.target.rootClade ? " (" + p.targetCladeDef.displayName + ")" : ""), small);
            GUILayout.Label(p.description, wrap);
        }

        // ----- debug window ---------------------------------------------------

        private void DrawDebug(int id)
        {
            // The toggles write the settings directly. Turning spoiler-free on can remove the
            // selected biosphere, which DrawWindow then replaces.
            var scen = XenoScenario.Instance;
            scrollDbg = GUILayout.BeginScrollView(scrollDbg);
            GUILayout.Label(string.Format("Loaded: {0} biospheres, {1} clades, {2} species, {3} fossils, {4} panspermia",
                XenoDatabase.Biospheres.Count, XenoDatabase.Clades.Count, XenoDatabase.Lifeforms.Count, XenoDatabase.Fossils.Count, XenoDatabase.Panspermia.Count), small);
            var sp = XenoSpawner.Instance;
            if (sp != null) GUILayout.Label("Active creatures: " + sp.Creatures.Count + "   fossil sites: " + sp.Sites.Count, small);
            XenoSettings.DebugMode = GUILayout.Toggle(XenoSettings.DebugMode, "Verbose logging");
            XenoSettings.SpoilerFree = GUILayout.Toggle(XenoSettings.SpoilerFree, "Spoiler-free field guide");

            if (scen != null)
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Discover everything")) scen.DebugDiscoverAll();
                if (GUILayout.Button("Reset discoveries")) scen.DebugReset();
                GUILayout.EndHorizontal();
            }

            var v = FlightGlobals.ActiveVessel;
            // Spawn and lair tools need flight, a spawner and an active vessel, because every
            // position comes from that vessel.
            if (HighLogic.LoadedSceneIsFlight && sp != null && v != null)
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Despawn all")) sp.ClearAll();
                if (GUILayout.Button("Put all to sleep")) sp.DebugSleepAll();
                GUILayout.EndHorizontal();
                foreach (var lair in XenoDatabase.Lairs.Values)
                {
                    if (lair.celestialBody != v.mainBody) continue;
                    var st = LairManager.Site(lair); if (st == null) continue;
                    // The two offsets from Geo.Delta are combined into a straight-line distance,
                    // and dividing by 1000 gives the km label.
                    Geo.Delta(v.mainBody, v.latitude, v.longitude, st.lat, st.lon, out double e, out double n);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(string.Format("Lair {0}: {1:F4}, {2:F4}  ({3:F1} km {4})", lair.displayName, st.lat, st.lon, Math.Sqrt(e * e + n * n) / 1000, Geo.CompassName(Geo.Bearing(v.mainBody, v.latitude, v.longitude, st.lat, st.lon))), small);
                    // Reveal sets the site's discovered flag directly and only appears while it is
                    // still undiscovered.
                    if (!st.discovered && GUILayout.Button("Reveal", GUILayout.Width(60))) st.discovered = true;
                    GUILayout.EndHorizontal();
                }
                var cand = sp.CandidatesAt(v.mainBody, v.latitude, v.longitude);
                GUILayout.Label("Biome: " + Geo.Biome(v.mainBody, v.latitude, v.longitude) + "  —  can live here: " + (cand.Count == 0 ? "none" : string.Join(", ", cand.Select(x => x.displayName).ToArray())), small);
                GUILayout.Label("Spawn near active vessel:", header);
                foreach (var l in XenoDatabase.SpeciesOn(v.mainBody))
                {
                    // A species gets a spawn button unless it is sessile, unique and has no model.
                    // The group is spawned at a point moved from the vessel with Geo.Offset.
                    if (!l.sessile || !l.unique || l.model != null)
                    if (GUILayout.Button(l.displayName + "  [" + l.habitat + ", " + l.look.bodyPlan + "]"))
                    {
                        double lat = v.latitude, lon = v.longitude;
                        Geo.Offset(v.mainBody, ref lat, ref lon, 25, 0);
                        sp.SpawnGroup(l, v.mainBody, lat, lon);
                    }
                }
                foreach (var f in XenoDatabase.FossilsOn(v.mainBody))
                {
                    if (GUILayout.Button("Fossil: " + f.displayName)) sp.DebugSpawnFossil(f, v);
                }
            }

            // Problems collected while the database loaded are listed only when there are any.
            if (XenoDatabase.Problems.Count > 0)
            {
                GUILayout.Label("Config problems:", header);
                foreach (var s in XenoDatabase.Problems) GUILayout.Label("• " + s, small);
            }
            GUILayout.EndScrollView();
            if (GUILayout.Button("Close")) showDebug = false;
            GUI.DragWindow();
        }
    }
}
