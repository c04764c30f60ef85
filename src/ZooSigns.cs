/*
 * Builds the information sign for each zoo enclosure and, beside outdoor signs, a hologram of its
 * occupant. Content reads the enclosure's state and its occupant's data into a ZooPanelContent.
 * PanelFor paints that content into a texture and caches it by enclosure id, repainting only when
 * the content key changes. PanelMat wraps each texture in one shared material. Build then puts
 * that material on an outdoor kiosk or an indoor lectern, and Hologram adds a scaled, inert copy
 * of the species model. The painted and mats caches hold every texture and material made here
 * until Forget destroys them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    // Enclosure signs and holograms.
    public partial class ZooSigns
    {
        private readonly ZooBuilder B;
        private readonly ZooFacility fac;
        /// <summary>
        /// Optional test, given a point in the same x/z frame as Build's coordinates and a radius.
        /// When it is set, Hologram uses it to reject spots, and a true result means the globe
        /// can't stand there.
        /// </summary>
        public Func<Vector2, float, bool> blocked;

        public ZooSigns(ZooBuilder b, ZooFacility fac)
        {
            B = b;
            this.fac = fac;
        }

        /// <summary>
        /// Degrees about the panel pivot's x axis, used by both kiosk variants; the lectern passes
        /// its own steeper 35.
        /// </summary>
        private const float Tilt = 12f; // the angle of a written board

        /// <summary>
        /// Keyed by enclosure id; each value pairs the content key the texture was painted from
        /// with that texture, so PanelFor can tell whether a repaint is needed.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<string, Texture2D>> painted =
            new Dictionary<string, KeyValuePair<string, Texture2D>>();

        /// <summary>
        /// Keyed by texture. When PanelFor replaces a texture it destroys and removes that
        /// texture's material, so entries don't outlive their textures.
        /// </summary>
        private readonly Dictionary<Texture2D, Material> mats = new Dictionary<Texture2D, Material>();

        // Destroys every painted texture and material.
        public void Forget()
        {
            foreach (var v in painted.Values) if (v.Value != null) UnityEngine.Object.Destroy(v.Value);
            foreach (var m in mats.Values) if (m != null) UnityEngine.Object.Destroy(m);
            // Emptying both caches after destroying their contents means no cached key matches
            // afterwards, so the next PanelFor call repaints every enclosure from scratch.
            painted.Clear();
            mats.Clear();
        }

        // The colour for an enclosure, taken from its own 'colour' setting when it
        // has one. Pools and islands are blue, which reads as
        // water, and every other kind keeps its default.
        public static Color Accent(ZooEnclosureDef e)
        {
            if (!string.IsNullOrEmpty(e.colour))
            {
                Color c;
                // A custom colour may be given with or without its leading '#', so "3A7" is tried
                // as "#3A7"; if that HTML parse fails, TryRgb gets the raw string. A colour that
                // parses wins over every default below.
                if (ColorUtility.TryParseHtmlString(e.colour.StartsWith("#") ? e.colour : "#" + e.colour, out c) || TryRgb(e.colour, out c))
                    return c;
            }
            // Order matters: pool and island are tested before petting and kopje, so a petting
            // pool is still blue, and all these flags are tested before the kind switch.
            if (e.Pool || e.Island) return new Color(0.16f, 0.45f, 0.62f);
            if (e.Petting) return new Color(0.72f, 0.42f, 0.12f);
            if (e.Kopje) return new Color(0.62f, 0.38f, 0.2f);
            switch (e.kind)
            {
                case ZooKind.Cage: return new Color(0.55f, 0.3f, 0.18f);
                case ZooKind.HighSecurity: return new Color(0.62f, 0.12f, 0.1f);
                case ZooKind.Aviary: return new Color(0.2f, 0.42f, 0.6f);
                case ZooKind.Tank: case ZooKind.SeaPen: return new Color(0.1f, 0.38f, 0.55f);
                case ZooKind.Vivarium: return new Color(0.5f, 0.45f, 0.12f);
                case ZooKind.Megafauna: return new Color(0.45f, 0.32f, 0.2f);
                case ZooKind.Dome: return new Color(0.58f, 0.46f, 0.2f);
                case ZooKind.Nocturnal: return new Color(0.25f, 0.24f, 0.5f);
            }
            // Any kind not listed in the switch gets this green.
            return new Color(0.22f, 0.45f, 0.26f);
        }

        // ---- The wall panel, painted from the organism's own data ------

        private static string HabitatText(LifeformDef d)
        {
            // Water, underwater, air and flyer habitats have fixed texts; every other habitat
            // falls through to the movement flags, where amphibious is checked before swims.
            switch (d.habitat)
            {
                case Habitat.Water: return "Surface waters";
                case Habitat.Underwater: return d.seafloor ? "Sea floor" : "Open water";
                case Habitat.Air: return "Drifts in the air";
                case Habitat.Flyer: return "Ground and air";
            }
            return d.amphibious ? "Shore and shallows" : d.swims ? "Land and water" : "Ground";
        }

        private static string Body(LifeformDef d)
        {
            // The localized name of the linked celestial body is preferred over the raw body
            // string. At most two biomes follow, with underscores turned into spaces, so three
            // biomes "Ice_Caps", "Shores" and "Peaks" give "body - Ice Caps, Shores...".
            string s = d.celestialBody != null ? d.celestialBody.displayName.LocalizeRemoveGender() : d.body;
            if (d.biomes != null && d.biomes.Length > 0)
                s += " - " + string.Join(", ", d.biomes.Take(2).Select(x => x.Replace('_', ' ')).ToArray())
                    + (d.biomes.Length > 2 ? "..." : "");
            return s;
        }

        private static string Diet(LifeformDef d)
        {
            // With no diet entries, sessile organisms get a filter-feeding text and all others get
            // "Not recorded".
            if (d.diet == null || d.diet.Length == 0)
                return d.sessile ? "Filters or absorbs nutrients" : "Not recorded";
            // Each diet entry becomes the display name of its lifeform when the database has it,
            // or stays as the raw id. Distinct runs after that mapping, so ids sharing a display
            // name show once. The ellipsis is decided from d.diet.Length, counted before
            // de-duplication.
            var names = d.diet.Select(n =>
            {
                LifeformDef x;
                return XenoDatabase.Lifeforms.TryGetValue(n, out x) ? x.displayName : n;
            }).Distinct().Take(4).ToArray();
            return string.Join(", ", names) + (d.diet.Length > 4 ? "..." : "");
        }

        // Walk a species up its lineage, keeping the Revealed clades - 'genus >
        // family > order', trimmed to the three nearest steps. With none
        // revealed it says so rather than leaving a gap.
        private static string Lineage(LifeformDef d)
        {
            var s = XenoScenario.Instance;
            CladeDef c = d.parentClade;
            // Null means no scenario or no parent clade, and Content then leaves the Lineage row
            // out.
            if (s == null || c == null) return null;
            var names = new List<string>();
            // The walk visits at most eight clades: i++ < 8 lets i = 0 to 7 through. It stops
            // early when a clade has no parent id or its parent id isn't in XenoDatabase.Clades.
            // Inserting at index 0 leaves the farthest revealed ancestor first.
            for (int i = 0; c != null && i++ < 8; c = string.IsNullOrEmpty(c.parent) ? null : (XenoDatabase.Clades.TryGetValue(c.parent, out CladeDef p) ? p : null))
                if (s.CladeState(c) == RevealState.Revealed) names.Insert(0, c.displayName);
            if (names.Count == 0) return "Unresolved - find more relatives";
            // With four revealed names, Skip(1) drops the farthest one and keeps the three nearest
            // the species.
            return string.Join(" > ", names.Skip(Math.Max(0, names.Count - 3)).ToArray());
        }

        private static string Trim(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Line breaks become spaces so the panel text stays one flowing paragraph.
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            if (s.Length <= n) return s;
            // LastIndexOf searches backwards from index n - 3. The text is cut at that space only
            // when it lies past n / 2; otherwise it is cut hard at n - 3. With "..." added the
            // result is never longer than n. For n = 330, a space at 300 gives 300 characters plus
            // "...", and a space at 100 gives 327 plus "...".
            int cut = s.LastIndexOf(' ', n - 3);
            return s.Substring(0, cut > n / 2 ? cut : n - 3) + "...";
        }

        public ZooPanelContent Content(ZooEnclosureDef e)
        {
            // ZooScenario.Instance is used below without a null check, so it must exist before
            // Content is called.
            var s = ZooScenario.Instance;
            var fdef = ZooDefs.Facility;
            var acc = Accent(e);
            var c = new ZooPanelContent { accent = acc };
            // The wing name, when set, replaces the kind name at the front of the small line above
            // the title.
            c.kicker = (string.IsNullOrEmpty(e.wing) ? e.KindName : e.wing) + "  -  " + e.displayName;

            // Not open yet: nothing is known, so say so plainly.
            bool open = s.Unlocked(e);
            // The occupant is only looked up for unlocked enclosures; a locked one always gets the
            // construction panel.
            var occupant = open ? s.SpeciesIn(e.id) : null;
            if (!open)
            {
                c.greyed = true;
                c.bigQuestion = true;
                c.title = e.displayName;
                c.subtitle = "Under construction";
                // Sea pens also need the facility's tunnel level, and every enclosure needs at
                // least level 1. A level 0 sea pen with tunnelLevel 3 shows "Facility level 3"; a
                // level 2 cage shows 2.
                c.facts.Add(new KeyValuePair<string, string>("Opens", "Facility level " + Math.Max(e.level, e.kind == ZooKind.SeaPen ? fdef.tunnelLevel : 1)));
                c.facts.Add(new KeyValuePair<string, string>("Enclosure", e.KindName));
                c.notes = ZooUI.AcceptsText(e);
                return c;
            }

            // Open but empty: what it is for, and what it is waiting for.
            if (occupant == null)
            {
                c.bigQuestion = true;
                c.title = e.displayName;
                c.subtitle = e.KindName + " - awaiting a specimen";
                // One decimal, so a maxSize of 2.5 reads "Animals up to 2.5 m".
                c.facts.Add(new KeyValuePair<string, string>("Takes", "Animals up to " + e.maxSize.ToString("F1") + " m"));
                c.facts.Add(new KeyValuePair<string, string>("Room for", e.capacity + (e.capacity == 1 ? " animal" : " animals")));
                if (e.kind == ZooKind.Nocturnal) c.facts.Add(new KeyValuePair<string, string>("Lighting", "Day and night reversed"));
                c.notesLabel = "Wanted";
                c.notes = ZooUI.AcceptsText(e) + " Bring a live specimen in a CO-Z container and transfer it to the Xenozoo.";
                return c;
            }

            // Occupied: the species, to the depth the keeper's visits have earned.
            var d = occupant.adultDef ?? occupant;
            // The tier indexes TierNames and fills pips against a pipMax of 3, so it is expected
            // to lie between 0 and 3.
            int tier = ZooScenario.Tier(occupant);
            int inside = s.In(e.id).Count();
            // born stays 0 when the species has no birth record.
            int born; s.Born.TryGetValue(d.name, out born);
            var info = ZooDefs.Info(d);

            c.title = occupant.displayName + (string.IsNullOrEmpty(occupant.lifeStage) ? "" : " (" + occupant.lifeStage + ")");
            c.subtitle = string.IsNullOrEmpty(occupant.scientificName)
                ? (occupant.celestialBody != null ? occupant.celestialBody.displayName.LocalizeRemoveGender() : occupant.body)
                : occupant.scientificName;
            // The portrait falls back to the silhouette, and the question-mark art is used only
            // when both are missing.
            c.portrait = occupant.portraitTex ?? occupant.silhouetteTex;
            c.bigQuestion = c.portrait == null;

            // Everyone can see these: they are read off the creature itself.
            c.facts.Add(new KeyValuePair<string, string>("Homeworld", Body(occupant)));
            // The "0.0#" format keeps one or two decimals: 2 reads "2.0", 1.25 reads "1.25".
            c.facts.Add(new KeyValuePair<string, string>("Habitat", HabitatText(occupant) + " - " + occupant.size.ToString("0.0#") + " m"));

            c.facts.Add(new KeyValuePair<string, string>("Diet", tier >= 1 ? Diet(occupant) : "Study to reveal"));
            // A maxGroup of 1 or less reads "Solitary". The activity suffix is left off for the
            // enum's default value, and any other value than Night reads as day. minGroup 2,
            // maxGroup 6 and Night give "Groups of 2-6, active by night".
            c.facts.Add(new KeyValuePair<string, string>("Social life", tier >= 1
                ? (occupant.maxGroup <= 1 ? "Solitary" : "Groups of " + occupant.minGroup + "-" + occupant.maxGroup)
                    + (occupant.activeTime == default(ActivityTime) ? "" : ", active by " + (occupant.activeTime == ActivityTime.Night ? "night" : "day"))
                : "Study to reveal"));
            // Diet and social life open at tier 1, temperament at tier 2.
            c.facts.Add(new KeyValuePair<string, string>("Temperament", tier >= 2
                ? occupant.temperament + (ZooDefs.IsPredator(occupant) ? ", a predator" : "")
                : "Study to reveal"));
            var lineage = Lineage(occupant);
            if (lineage != null) c.facts.Add(new KeyValuePair<string, string>("Lineage", lineage));
            // Shows, for example, "3  (1 born here)"; the bracket appears only when births are
            // recorded.
            c.facts.Add(new KeyValuePair<string, string>("In residence", inside + (born > 0 ? "  (" + born + " born here)" : "")));

            c.pips = tier;
            c.pipMax = 3;
            c.pipLabel = ZooScenario.TierNames[tier];

            // Only the highest earned tier's text is used: life history at 3, behaviour at 2,
            // husbandry at 1. When that text is empty, the field-guide description is shown
            // instead, labelled only at tier 0.
            string notes = tier >= 3 ? info.lifeHistory : tier >= 2 ? info.behaviour : tier >= 1 ? info.husbandry : null;
            if (!string.IsNullOrEmpty(notes)) { c.notesLabel = "Keeper's notes"; c.notes = Trim(notes, 330); }
            else { c.notesLabel = tier == 0 ? "From the Field Guide" : ""; c.notes = Trim(occupant.description, 330); }

            // A warning sign is there whether or not a keeper has read it.
            if (ZooDefs.Dangerous(occupant)) { c.badge = "Dangerous - keep back"; c.badgeColor = new Color(0.72f, 0.13f, 0.09f); }
            else if (e.kind == ZooKind.Nocturnal) { c.badge = "Night House: lights reversed"; c.badgeColor = new Color(0.22f, 0.2f, 0.48f); }
            else if (e.Petting) { c.badge = "Gentle: wash your hands"; c.badgeColor = new Color(0.25f, 0.5f, 0.25f); }

            c.footer = "Kerbin Xenobiological Park";
            return c;
        }

        // ---- Material and texture for one panel ------------------------

        // One material per texture, shared by every panel that shows it.
        private Material PanelMat(Texture2D tex)
        {
            Material m;
            // A cached material that Unity has destroyed compares equal to null, so a new one is
            // made for it.
            if (mats.TryGetValue(tex, out m) && m != null) return m;
            // The first shader found is used, tried from the unlit ones first.
            Shader sh = Shader.Find("KSP/Unlit") ?? Shader.Find("Unlit/Texture") ?? Shader.Find("KSP/Emissive/Diffuse");
            m = new Material(sh) { mainTexture = tex };
            // A near-white tint, so the board stays bright even on a shadowed side.
            m.color = new Color(0.92f, 0.92f, 0.92f);
            if (m.HasProperty("_Color")) m.SetColor("_Color", m.color);
            // Shaders with an emissive colour get white, so the texture shows at full strength.
            if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.white);
            mats[tex] = m;
            return m;
        }

        // The panel for an enclosure, painted from its live content. Repainted
        // only when something it shows has changed, which keeps this to one
        // texture upload per event rather than one per frame.
        private Texture2D PanelFor(ZooEnclosureDef e)
        {
            // Content is rebuilt on every call; only the painting and upload are skipped when its
            // key matches the cached one.
            var c = Content(e);
            string key = c.Key();
            KeyValuePair<string, Texture2D> was;
            if (painted.TryGetValue(e.id, out was) && was.Key == key && was.Value != null) return was.Value;
            var tex = ZooPanelPainter.Paint(c);
            // When no entry existed, was is the default pair and its Value is null, so nothing is
            // destroyed. Otherwise the old texture and its material are destroyed before the new
            // pair replaces them.
            if (was.Value != null)
            {
                Material old;
                if (mats.TryGetValue(was.Value, out old)) { UnityEngine.Object.Destroy(old); mats.Remove(was.Value); }
                UnityEngine.Object.Destroy(was.Value);
            }
            painted[e.id] = new KeyValuePair<string, Texture2D>(key, tex);
            return tex;
        }

        // ---- Building a board, for one enclosure or a few of one kind --

        public void Build(Transform signs, Transform holos, ZooEnclosureDef e, float x, float z, float yaw, bool indoor)
        {
            var g = B.Group("sign_" + e.id, signs);
            g.transform.localPosition = B.P(x, 0, z);
            g.transform.localRotation = Quaternion.Euler(0, yaw * B.sx, 0);

            var tex = PanelFor(e);
            // A plain dark teal material stands in when the painter returned no texture, the same
            // fallback FaceFor uses.
            var face = tex != null ? PanelMat(tex) : ZooMat.Solid(new Color(0.2f, 0.25f, 0.25f));
            var acc = Accent(e);

            // Indoor signs never get a hologram. Outdoor ones get one only for an unlocked,
            // occupied enclosure when the facility has holograms switched on.
            if (indoor) Lectern(g.transform, face, acc);
            else
            {
                Kiosk(g.transform, face, acc);
                var occupant = ZooScenario.Instance.Unlocked(e) ? ZooScenario.Instance.SpeciesIn(e.id) : null;
                if (occupant != null && ZooDefs.Facility.holograms) Hologram(holos, e, occupant, x, z, yaw, acc);
            }
        }

        // One primitive part without a collider, optionally rotated.
        private static GameObject Prim(Transform parent, PrimitiveType t, Vector3 pos, Vector3 scale, Material m, Vector3? euler = null)
        {
            var o = GameObject.CreatePrimitive(t);
            // Destroy is deferred to the end of the frame, so the collider still exists until
            // then.
            UnityEngine.Object.Destroy(o.GetComponent<Collider>());
            o.transform.SetParent(parent, false);
            o.transform.localPosition = pos;
            o.transform.localScale = scale;
            if (euler != null) o.transform.localRotation = Quaternion.Euler(euler.Value);
            // sharedMaterial keeps the cached material itself on the renderer rather than a
            // per-renderer copy.
            o.GetComponent<Renderer>().sharedMaterial = m;
            return o;
        }

        // One panel: a textured quad set a little in front
        // of a board, on its own pivot so it can be tilted without moving
        // the kiosk's solid parts.
        private void Panel(Transform t, Vector3 centre, float w, float tilt, Material face, Material board)
        {
            // A fixed 1.6:1 aspect, so a 1.6 m panel is 1.0 m tall and the 0.9 m lectern panel is
            // 0.5625 m tall.
            float h = w / 1.6f;
            var pivot = new GameObject("panel");
            pivot.transform.SetParent(t, false);
            pivot.transform.localPosition = centre;
            pivot.transform.localRotation = Quaternion.Euler(tilt, 0, 0);
            // The board sits BEHIND the face (+z), so it doesn't eat the writing
            // when seen from a visitor's side.
            Prim(pivot.transform, PrimitiveType.Cube, new Vector3(0, 0, 0.035f), new Vector3(w + 0.1f, h + 0.1f, 0.06f), board);

            // The board's front face lies at z 0.005 (0.035 minus half of 0.06), so the face quad
            // at -0.002 floats 7 mm in front of it and doesn't flicker against it.
            var o = Prim(pivot.transform, PrimitiveType.Quad, new Vector3(0, 0, -0.002f), new Vector3(w, h, 1f), face);
            o.name = "panelFace";
        }

        // A free-standing sign at a given scale, for trails and open walkways.
        public void Board(Transform parent, float x, float z, float yaw, Material face, Color acc, float scale)
        {
            var g = B.Group("board", parent);
            g.transform.localPosition = B.P(x, 0, z);
            g.transform.localRotation = Quaternion.Euler(0, yaw * B.sx, 0);
            // A uniform scale, so the whole kiosk, panel included, grows or shrinks together.
            g.transform.localScale = Vector3.one * scale;
            Kiosk(g.transform, face, acc);
        }

        // A material for a panel that the caller already knows how to paint.
        public Material FaceFor(Texture2D tex)
        {
            return tex != null ? PanelMat(tex) : ZooMat.Solid(new Color(0.2f, 0.25f, 0.25f));
        }

        // ---- The outdoor "kiosk": a headered post with a wall panel ----

        private void Kiosk(Transform t, Material face, Color acc)
        {
            var fd = ZooDefs.Facility;
            // When the facility names a kiosk model, that model is the post and
            // the panel is fitted to its 'panelAnchor' transform, or at a default
            // height when it has none.
            var mc = !string.IsNullOrEmpty(fd.propKiosk) && GameDatabase.Instance != null
                ? GameDatabase.Instance.GetModelPrefab(fd.propKiosk) : null;

            if (mc != null)
            {
                var post = UnityEngine.Object.Instantiate(mc);
                post.SetActive(true);
                post.transform.SetParent(t, false);
                post.transform.localPosition = Vector3.zero;
                post.transform.localRotation = Quaternion.identity;
                // Passing true also reaches colliders on inactive children.
                foreach (var c in post.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);

                // Where the panel is meant to sit, in our local space.
                var anchor = post.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == "panelAnchor");
                // The anchor's world position is turned into t's local space, so the panel lands
                // on it whatever the sign's placement.
                Vector3 at = anchor != null ? t.InverseTransformPoint(anchor.position) : new Vector3(0, 1.45f, 0);

                Panel(t, at, 1.6f, Tilt, face, ZooMat.Solid(new Color(0.12f, 0.1f, 0.08f)));
                return;
            }

            // Without a kiosk model: a small built kiosk with a lit header,
            // its face tilted.
            var plinthM = ZooMat.Solid(new Color(0.62f, 0.6f, 0.55f));
            var woodM = ZooMat.Solid(new Color(0.36f, 0.25f, 0.16f));
            var roofM = ZooMat.Solid(new Color(0.26f, 0.48f, 0.42f));

            // A stone plinth 0.6 m tall, its capping ledge, and a glowing accent strip standing
            // just proud of the plinth's front face.
            Prim(t, PrimitiveType.Cube, new Vector3(0, 0.3f, 0.05f), new Vector3(2.0f, 0.6f, 0.55f), plinthM);
            Prim(t, PrimitiveType.Cube, new Vector3(0, 0.62f, 0.05f), new Vector3(2.1f, 0.06f, 0.62f), ZooMat.Solid(new Color(0.75f, 0.73f, 0.68f)));
            Prim(t, PrimitiveType.Cube, new Vector3(0, 0.42f, -0.23f), new Vector3(1.7f, 0.05f, 0.02f), ZooMat.Glow(acc));

            // Posts are 1.8 m tall, centred at 1.5, so they run from the plinth top at 0.6 up to
            // 2.4, where the caps sit.
            foreach (float x in new[] { -0.92f, 0.92f })
            {
                Prim(t, PrimitiveType.Cube, new Vector3(x, 1.5f, 0.12f), new Vector3(0.14f, 1.8f, 0.14f), woodM);
                Prim(t, PrimitiveType.Cube, new Vector3(x, 2.42f, 0.12f), new Vector3(0.2f, 0.06f, 0.2f), woodM);
            }
            Panel(t, new Vector3(0, 1.5f, 0.06f), 1.6f, Tilt, face, ZooMat.Solid(new Color(0.12f, 0.1f, 0.08f)));

            Prim(t, PrimitiveType.Cube, new Vector3(0, 2.36f, 0.08f), new Vector3(1.98f, 0.12f, 0.12f), woodM);
            Prim(t, PrimitiveType.Cube, new Vector3(0, 2.3f, -0.07f), new Vector3(1.7f, 0.035f, 0.035f), ZooMat.Glow(ZooMat.Lamp));

            // Two roof slabs pitched at plus and minus 28 degrees about x, shifted 0.3 m forward
            // and back, meet under the ridge strip at 2.8 m.
            foreach (float f in new[] { -1f, 1f })
                Prim(t, PrimitiveType.Cube, new Vector3(0, 2.62f, 0.08f + f * 0.3f), new Vector3(2.3f, 0.06f, 0.72f), roofM, new Vector3(f * 28f, 0, 0));

            Prim(t, PrimitiveType.Cube, new Vector3(0, 2.8f, 0.08f), new Vector3(2.34f, 0.07f, 0.07f), ZooMat.Solid(new Color(0.8f, 0.62f, 0.25f)));
        }

        // ---- The indoor version: a low stand tilted towards the viewer --

        private void Lectern(Transform t, Material face, Color acc)
        {
            var steelM = ZooMat.Solid(new Color(0.2f, 0.22f, 0.24f));

            // A thin base plate, a column up to 1.0 m, and an accent strip just under the panel.
            Prim(t, PrimitiveType.Cube, new Vector3(0, 0.02f, 0.1f), new Vector3(0.6f, 0.04f, 0.4f), steelM);
            Prim(t, PrimitiveType.Cube, new Vector3(0, 0.5f, 0.1f), new Vector3(0.08f, 1.0f, 0.08f), steelM);
            Prim(t, PrimitiveType.Cube, new Vector3(0, 0.95f, 0.06f), new Vector3(0.94f, 0.02f, 0.02f), ZooMat.Glow(acc));

            // The lectern panel is tilted 35 degrees, steeper than the kiosk's, so it reads from
            // above.
            Panel(t, new Vector3(0, 1.1f, 0.1f), 0.9f, 35f, face, steelM);
        }

        // ---- The holo-globe beside an outdoor sign ----------------------
        private void Hologram(Transform holos, ZooEnclosureDef e, LifeformDef sp, float x, float z, float yaw, Color acc)
        {
            var mi = sp.model ?? sp.variants.FirstOrDefault();
            if (mi == null || string.IsNullOrEmpty(mi.path) || GameDatabase.Instance == null) return;
            var prefab = GameDatabase.Instance.GetModelPrefab(mi.path);
            if (prefab == null) return;

            // The forward direction in x/z follows from yaw: yaw 0 gives (1, 0) and yaw 90 gives
            // (0, -1). The globe goes 1.9 m ahead of the sign. If that spot is blocked it tries
            // 1.9 m behind, and if both are blocked no hologram is made. With no blocked test it
            // always goes ahead.
            float rad = yaw * Mathf.Deg2Rad;
            Vector2 fwd = new Vector2(Mathf.Cos(rad), -Mathf.Sin(rad));
            Vector2 at = new Vector2(x, z) + fwd * 1.9f;
            if (blocked != null && blocked(at, 0.3f))
            {
                at = new Vector2(x, z) - fwd * 1.9f;
                if (blocked(at, 0.3f)) return;
            }

            var node = B.Group("holo_" + e.id, holos);
            node.transform.localPosition = B.P(at.x, 0, at.y);
            node.transform.localRotation = Quaternion.Euler(0, yaw * B.sx, 0);
            var t = node.transform;

            // Unity cylinders are 2 units tall, so the dark base runs up to 0.9 m, then come a
            // tinted glowing rim, a cyan stage disc at 0.95 m, and a faint glass shell from about
            // 0.95 to 2.25 m.
            Prim(t, PrimitiveType.Cylinder, new Vector3(0, 0.45f, 0), new Vector3(0.75f, 0.45f, 0.75f),
                ZooMat.Solid(new Color(0.14f, 0.16f, 0.17f)));
            Prim(t, PrimitiveType.Cylinder, new Vector3(0, 0.92f, 0), new Vector3(0.82f, 0.025f, 0.82f),
                ZooMat.Glow(Color.Lerp(acc, Color.white, 0.4f)));
            Prim(t, PrimitiveType.Cylinder, new Vector3(0, 0.95f, 0), new Vector3(0.6f, 0.02f, 0.6f),
                ZooMat.Glow(new Color(0.55f, 0.95f, 1.0f)));
            Prim(t, PrimitiveType.Cylinder, new Vector3(0, 1.6f, 0), new Vector3(0.7f, 0.65f, 0.7f),
                ZooMat.Glass(new Color(0.5f, 0.9f, 1f, 0.08f)));

            // mini fixes the stage height, while scaler takes the fit scale and centring, so the
            // model's own offsets, rotation and scale stay as the definition gives them.
            var mini = new GameObject("miniature");
            mini.transform.SetParent(t, false);
            mini.transform.localPosition = new Vector3(0, 1.0f, 0);
            var scaler = new GameObject("fit");
            scaler.transform.SetParent(mini.transform, false);

            var go = UnityEngine.Object.Instantiate(prefab);
            go.SetActive(true);
            go.transform.SetParent(scaler.transform, false);
            go.transform.localPosition = mi.positionOffset;
            go.transform.localRotation = Quaternion.Euler(mi.rotationOffset);
            go.transform.localScale = Vector3.one * mi.scale;

            // Colliders, rigidbodies and scripts are removed so the miniature is a display only
            // and takes no part in physics or behaviour.
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(col);
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(rb);
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.Destroy(mb);
            // Models marked translucent stay see-through.
            if (mi.translucent > 0f) XenoTranslucency.Apply(go, Mathf.Clamp01(mi.translucent));

            var mr = go.GetComponentsInChildren<Renderer>(true);
            // With no renderers, or bounds too small to measure, the whole pedestal is removed
            // rather than left empty.
            if (mr.Length == 0) { UnityEngine.Object.Destroy(node); return; }
            // The bounds are world-space and cover every renderer of the copy, measured while
            // scaler is still at unit scale.
            Bounds b = mr[0].bounds;
            foreach (var r in mr) b.Encapsulate(r.bounds);
            float longest = Mathf.Max(b.size.x, b.size.y, b.size.z);
            if (longest < 0.001f) { UnityEngine.Object.Destroy(node); return; }

            const float displayHeight = 1.1f;
            // The longest side is scaled to 1.1 m: a 4.4 m model gets sc = 0.25.
            float sc = displayHeight / longest;
            scaler.transform.localScale = Vector3.one * sc;
            Vector3 c = mini.transform.InverseTransformPoint(b.center);
            Vector3 bMin = mini.transform.InverseTransformPoint(new Vector3(b.center.x, b.min.y, b.center.z));
            // Offsets are multiplied by sc because they were measured before scaling. The model is
            // centred over the stage horizontally, and its lowest point is lifted 2 cm above
            // mini's origin.
            scaler.transform.localPosition = new Vector3(-c.x * sc, -bMin.y * sc + 0.02f, -c.z * sc);

            var h = mini.AddComponent<ZooHolo>();
            h.anims = go.GetComponentsInChildren<Animation>(true);
            // The idle clip is preferred, then the move clip, and otherwise none.
            h.clip = !string.IsNullOrEmpty(mi.idleAnim) ? mi.idleAnim : (!string.IsNullOrEmpty(mi.moveAnim) ? mi.moveAnim : null);
            h.renderers = mr;
            // Widen the skinned bounds so the animated miniature is not culled.
            foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Bounds.Expand grows the size by its argument, so a 1 m cube's bounds grow by
                // about 0.87 m on each axis, to about 1.87 m.
                smr.updateWhenOffscreen = false;
                Bounds bb = smr.localBounds;
                bb.Expand(bb.size.magnitude * 0.5f);
                smr.localBounds = bb;
            }
        }
    }
}
