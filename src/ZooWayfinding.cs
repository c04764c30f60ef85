using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PanelCtx = Daltarex.ZooPanelPainter.Ctx;

namespace Daltarex
{
    /// <summary>
    /// The visitor's wayfinding. A map of the complex is hung at a few plazas. Each map
    /// carries a "you are here" pin on the plaza it stands in, plus the buildings, the
    /// water, the paths and the enclosures (numbered, with a key). Every other plaza gets
    /// a signpost: a post with up to three arms pointing at the nearest landmarks, each
    /// named with its distance.
    /// </summary>
    public class ZooWayfinding
    {
        /// <summary>
        /// 1024 by 640 is 1.6 to 1, so panel coordinates run 0 to 1.6 across and 0 to 1 up.
        /// DrawMap's header and key positions rely on that width.
        /// </summary>
        const int MapW = 1024, MapH = 640;

        /// <summary>The plazas where a map is hung.</summary>
        public static readonly Vector2[] MapSpots =
        {
            new Vector2(-9f, -112f),
            new Vector2( 0f,   64.6f),
            new Vector2(-8f,   -6f),
        };
        public readonly List<Texture2D> textures = new List<Texture2D>();

        readonly ZooBuilder B;
        readonly ZooGrounds G;
        readonly ZooSigns signs;
        readonly ZooFacilityDef f;
        readonly IDictionary<string, ZooPen> pens;

        public ZooWayfinding(ZooBuilder b, ZooGrounds g, ZooSigns s, IDictionary<string, ZooPen> pens)
        { B = b; G = g; signs = s; f = ZooDefs.Facility; this.pens = pens; }

        public void Build(Transform parent)
        {
            var sc = ZooScenario.Instance;
            // --- the maps: one per plaza, each "you are here" at its own plaza
            foreach (var spot in MapSpots)
            {
                // The lambda takes its own copy of the plaza, so each map pins its own spot
                // whenever Render runs it.
                Vector2 here = spot;
                var tex = ZooPanelPainter.Render(MapW, MapH, new Color(0.93f, 0.90f, 0.82f),
                    c => DrawMap(c, here));
                // A map that fails to render is skipped, and no board is hung for it.
                if (tex == null) continue;
                textures.Add(tex);
                signs.Board(parent, spot.x, spot.y, 0f, signs.FaceFor(tex),
                    new Color(0.20f, 0.40f, 0.30f), 1.3f);
            }
            // --- the fingerposts: one at every other plaza, unless a map already stands
            //     within a few metres; a plaza with no landmark in reach carries none.
            int posts = 0;
            foreach (var p in G.PlainPlazas())
            {
                // A plaza within 8 m of a map spot gets no signpost.
                if (MapSpots.Any(m => (m - p).magnitude < 8f)) continue;
                if (Fingerpost(parent, p)) posts++;
            }
            XenoLog.Info("Xenozoo wayfinding: " + MapSpots.Length + " maps, " + posts + " fingerposts");
        }

        /// <summary>Every landmark a signpost may point at: the facility's open buildings
        /// (bar the gate and the intake), the enclosures, the lakes, the named bridges, the
        /// ride stations, the sea pen tunnel and the exit — each with a name and a place.</summary>
        List<Mark> Landmarks()
        {
            var sc = ZooScenario.Instance;
            // Without a scenario, only level-1 buildings count.
            int level = sc != null ? sc.Level : 1;
            var marks = new List<Mark>();
            foreach (var b in f.buildings)
                if (b.level <= level && b.id != "gate" && b.id != "intake")
                    marks.Add(new Mark { name = b.displayName, p = new Vector2(b.x, b.z) });
            // A panorama wing counts as one landmark, not one per enclosure.
            var named = new HashSet<string>();
            foreach (var e in f.enclosures)
            {
                // The sea pen is marked later as its tunnel. Enclosures housed in a building get
                // no mark of their own.
                if (e.kind == ZooKind.SeaPen || !string.IsNullOrEmpty(e.building)) continue;
                if (e.Wedge || e.wing == "Panorama")
                {
                    // Add is false for a wing already seen, so only the first enclosure adds the
                    // mark. A wedge wing is placed at its hub; the panorama is placed at that
                    // first enclosure.
                    if (named.Add(e.wing))
                        marks.Add(new Mark { name = e.Wedge ? e.wing : "Hagenbeck Panorama",
                            p = e.Wedge ? new Vector2(e.hubX, e.hubZ) : new Vector2(e.x, e.z) });
                    continue;
                }
                marks.Add(new Mark { name = e.displayName, p = new Vector2(e.x, e.z) });
            }
            // Every lake has the same name, and a post drops repeated names, so it shows only the
            // nearest lake.
            foreach (var w in G.MapLakes())
                marks.Add(new Mark { name = "The Lagoon", p = new Vector2(w.x, w.z) });
            // The named bridges.
            foreach (var br in f.bridges)
                if (!string.IsNullOrEmpty(br.displayName))
                    marks.Add(new Mark { name = br.displayName,
                        p = new Vector2((br.x0 + br.x1) * 0.5f, (br.z0 + br.z1) * 0.5f) });
            // Both stations share a name, so a post points only at the nearer one.
            if (f.skyfari != null && level >= f.skyfari.level)
                foreach (var s in f.skyfari.stations)
                    marks.Add(new Mark { name = "Skyfari", p = s });
            var sea = f.enclosures.FirstOrDefault(e => e.kind == ZooKind.SeaPen);
            // The tunnel needs a scenario that has unlocked the sea pen. Its mark stands 3 m
            // inside the front edge, at the portal's x.
            if (sea != null && sc != null && sc.Unlocked(sea))
                marks.Add(new Mark { name = "Sea Pen Tunnel",
                    p = new Vector2(f.portalX, f.front - 3f) });
            // The exit sits 4 m in from the back edge, which is at z = -back.
            marks.Add(new Mark { name = "Exit", p = new Vector2(0f, -f.back + 4f) });
            return marks;
        }

        // ---------------------------------------------------------------
        //  A signpost: a post at the plaza, with an arm per landmark pointing the way,
        //  its name and distance on it. Up to three arms, the three nearest landmarks
        //  beyond glancing distance, each bearing a fair way from the others so a post
        //  doesn't bristle in one direction.
        // ---------------------------------------------------------------
        struct Mark { public string name; public Vector2 p; }

        /// <summary>
        /// Returns false when no landmark qualifies, so Build counts only the posts actually
        /// raised.
        /// </summary>
        bool Fingerpost(Transform parent, Vector2 at)
        {
            var picks = new List<Mark>();
            // Landmarks are rebuilt for each post and taken nearest first. Squared distance sorts
            // the same as distance, without a square root.
            foreach (var m in Landmarks().OrderBy(m => (m.p - at).sqrMagnitude))
            {
                float d = (m.p - at).magnitude;
                // Skips anything under 14 m or over 180 m, and any name already on the post.
                // Because the list is sorted, the nearest of several same-named marks wins.
                if (d < 14f || d > 180f || picks.Any(q => q.name == m.name)) continue;
                // Bearing is measured from +z toward +x: a landmark due +x gives 90°, and one due
                // -z gives 180°.
                float ang = Mathf.Atan2(m.p.x - at.x, m.p.y - at.y);
                // DeltaAngle wraps, so 170° and -170° are 20° apart. A mark within 40° of an
                // existing arm is passed over in favour of a farther one.
                if (picks.Any(q => Mathf.Abs(Mathf.DeltaAngle(
                        ang * Mathf.Rad2Deg, Mathf.Atan2(q.p.x - at.x, q.p.y - at.y) * Mathf.Rad2Deg)) < 40f))
                    continue;
                picks.Add(m);
                if (picks.Count == 3) break;
            }
            if (picks.Count == 0) return false;
            var root = B.Group("fingerpost", parent).transform;
            var wood = ZooMat.Solid(new Color(0.12f, 0.26f, 0.20f));
            var gold = ZooMat.Solid(new Color(0.82f, 0.64f, 0.26f));
            B.Cylinder(root, "post", at.x, 0f, at.y, 0.14f, 3f, wood, false);
            B.Cylinder(root, "postFoot", at.x, 0f, at.y, 0.30f, 0.30f, wood, false);
            B.Sphere(root, "finial", new Vector3(at.x, 3.1f, at.y), 0.2f, gold);
            for (int i = 0; i < picks.Count; i++)
            {
                var m = picks[i];
                float d = (m.p - at).magnitude;
                // Distance rounds to the nearest 5 m: 37 m reads "35 m" and 38 m reads "40 m".
                string label = m.name + "   " + (Mathf.Round(d / 5f) * 5f).ToString("0") + " m";
                // the arm's own face: its name and its distance, in cream on teal
                var face = ZooPanelPainter.Render(512, 96, new Color(0.12f, 0.26f, 0.20f), c =>
                {
                    // A 512 by 96 face makes its panel about 5.33 across; this band spans 0.04 to
                    // 5.29.
                    ZooPanelPainter.Rect(c, 0.04f, 0.08f, 5.25f, 0.84f,
                        new Color(0.15f, 0.31f, 0.24f), 0.9f, null);
                    ZooPanelPainter.Text(c, "<b>" + label + "</b>", 0.25f, 0.82f, 0.62f,
                        new Color(0.96f, 0.92f, 0.80f), 4.9f, false, FontStyle.Normal, 1);
                });
                // A face that fails to render drops its arm, but the remaining arms keep their
                // index heights.
                if (face == null) continue;
                textures.Add(face);
                Vector2 dir = (m.p - at).normalized;
                // Arms 0 to 2 sit at 2.65, 2.29 and 1.93 m, all below the 3 m post.
                float y = 2.65f - i * 0.36f;          // each arm a little lower than the last
                Vector3 d3 = B.P(dir.x, 0f, dir.y).normalized;
                var arm = new GameObject("arm"); arm.transform.SetParent(root, false);
                arm.transform.localPosition = B.P(at.x + dir.x * 0.78f, y, at.y + dir.y * 0.78f);
                // Looking along cross(d3, up) turns the arm's local +x onto d3. The plank
                // therefore lies along the bearing, with its +x end toward the landmark.
                arm.transform.localRotation = Quaternion.LookRotation(Vector3.Cross(d3, Vector3.up), Vector3.up);
                var faceMat = signs.FaceFor(face);
                // the plank, a diamond at its end, then the face on either side
                Prim(arm.transform, PrimitiveType.Cube, Vector3.zero,
                    new Vector3(1.30f, 0.26f, 0.05f), wood);
                // A small cube turned 45° about z caps the +x end, the one pointing at the
                // landmark.
                Prim(arm.transform, PrimitiveType.Cube, new Vector3(0.68f, 0f, 0f),
                    new Vector3(0.19f, 0.19f, 0.05f), wood, new Vector3(0f, 0f, 45f));
                // The faces sit 0.027 m either side of centre, just outside the 0.05 m plank. The
                // second is turned 180° so that one reads from each side.
                Prim(arm.transform, PrimitiveType.Quad, new Vector3(-0.02f, 0f, -0.027f),
                    new Vector3(1.24f, 0.233f, 1f), faceMat);
                Prim(arm.transform, PrimitiveType.Quad, new Vector3(0.02f, 0f, 0.027f),
                    new Vector3(1.24f, 0.233f, 1f), faceMat, new Vector3(0f, 180f, 0f));
            }
            return true;
        }

        /// <summary>One bare part of a signpost, without a collider.</summary>
        static void Prim(Transform parent, PrimitiveType t, Vector3 pos, Vector3 scale,
            Material m, Vector3? euler = null)
        {
            var go = GameObject.CreatePrimitive(t);
            // Removing the collider keeps the part out of physics. Destroy acts at the end of the
            // frame, not at once.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            if (euler != null) go.transform.localRotation = Quaternion.Euler(euler.Value);
            // sharedMaterial avoids the per-renderer copy that reading .material creates.
            go.GetComponent<Renderer>().sharedMaterial = m;
        }

        // ---------------------------------------------------------------
        //  The map, drawn.
        // ---------------------------------------------------------------
        void DrawMap(PanelCtx c, Vector2 here)
        {
            var sc = ZooScenario.Instance;
            var ink = new Color(0.16f, 0.18f, 0.16f);
            var teal = new Color(0.14f, 0.30f, 0.23f);

            // header
            ZooPanelPainter.Rect(c, 0f, 0.885f, 1.6f, 0.115f, teal, 0.9f);
            ZooPanelPainter.Text(c, "<b>" + f.title.ToUpperInvariant() + "</b>",
                0.04f, 0.975f, 0.050f, new Color(0.97f, 0.94f, 0.84f), 1.1f, false, FontStyle.Normal, 1);
            ZooPanelPainter.Text(c, "VISITOR MAP", 1.56f, 0.968f, 0.030f,
                new Color(0.85f, 0.90f, 0.82f), 0.4f, true);

            // Map space: facility x and z, laid out in the map area.
            float hw = f.halfWidth;
            float z0 = -f.back;
            float z1 = f.front + 22f;            // a little over the front, for the sea
            float ox = 0.04f;                     // map area: x in [0.04, 1.00]
            float oy = 0.04f;                     //          y in [0.04, 0.86]
            float W = 0.96f, H = 0.82f;
            // One scale for both axes keeps proportions. For example, half-width 100 and depth 250
            // give min(0.96/200, 0.82/250) = 0.00328 per metre.
            float s = Mathf.Min(W / (hw * 2f), H / (z1 - z0));
            // Only x is centred. At 0.00328 the map is 0.656 wide and starts at 0.04 + 0.152 =
            // 0.192; a width-bound map sits at the bottom of its area.
            ox += (W - hw * 2f * s) * 0.5f;

            // Facility x = -hw lands at ox, and z = z0 lands at oy.
            Func<float, float, Vector2> M = (x, z) => new Vector2(
                ox + (x + hw) * s, oy + (z - z0) * s);

            // the precinct, land and sea
            ZooPanelPainter.Poly(c, new[] {
                M(-hw, f.front), M(hw, f.front), M(hw, z1), M(-hw, z1) },
                new Color(0.55f, 0.75f, 0.86f), 0.85f);
            ZooPanelPainter.Poly(c, new[] { M(-hw, z0), M(hw, z0), M(hw, f.front), M(-hw, f.front) },
                new Color(0.82f, 0.86f, 0.70f), 0.85f);
            // water: lakes and streams
            foreach (var w in G.MapLakes())
                ZooPanelPainter.Disc(c, M(w.x, w.z), w.radius * s,
                    new Color(0.45f, 0.66f, 0.80f), 0.8f, 32);
            foreach (var stream in G.MapStreams())
                for (int i = 0; i + 1 < stream.Count; i++)
                    ZooPanelPainter.Line(c, M(stream[i].x, stream[i].y),
                        M(stream[i + 1].x, stream[i + 1].y), 4f * s,
                        new Color(0.45f, 0.66f, 0.80f), 0.8f);
            // the gravel
            var inkPath = new Color(0.97f, 0.95f, 0.90f);
            // Widths pair with segments by index, so both must come in the same order. A shorter
            // width list throws.
            var widths = G.MapSegmentWidths().ToList();
            int k = 0;
            // A segment holds its start in x, y and its end in z, w. Widths are floored at 0.006
            // so the narrowest paths still show.
            foreach (var sg in G.MapSegments())
                ZooPanelPainter.Line(c, M(sg.x, sg.y), M(sg.z, sg.w),
                    Mathf.Max(0.006f, widths[k++] * s), inkPath, 0.75f);
            // A ring is centre (x, y), radius z and path width w, drawn from r - w/2 to r + w/2.
            // The 49 points repeat the first angle to close the band.
            foreach (var ring in G.MapRings())
            {
                var from = new List<Vector2>();
                var to = new List<Vector2>();
                for (int i = 0; i <= 48; i++)
                {
                    float a = i * Mathf.PI * 2f / 48;
                    var dir = new Vector2(Mathf.Sin(a), Mathf.Cos(a));
                    from.Add(M(ring.x + dir.x * (ring.z - ring.w * 0.5f),
                               ring.y + dir.y * (ring.z - ring.w * 0.5f)));
                    to.Add(M(ring.x + dir.x * (ring.z + ring.w * 0.5f),
                             ring.y + dir.y * (ring.z + ring.w * 0.5f)));
                }
                ZooPanelPainter.Band(c, from, to, inkPath, 0.75f);
            }
            // buildings
            foreach (var b in f.buildings)
            {
                var p0 = M(b.x - b.width * 0.5f, b.z - b.length * 0.5f);
                var p1 = M(b.x + b.width * 0.5f, b.z + b.length * 0.5f);
                ZooPanelPainter.Rect(c, p0.x, p0.y, p1.x - p0.x, p1.y - p0.y, new Color(0.62f, 0.56f, 0.46f), 0.7f);
                // The fill is inset 0.003 all round, leaving a rim of the darker outline.
                ZooPanelPainter.Rect(c, p0.x + 0.003f, p0.y + 0.003f,
                    p1.x - p0.x - 0.006f, p1.y - p0.y - 0.006f, new Color(0.93f, 0.86f, 0.68f), 0.69f);
            }
            // enclosures: a dot at its centre, numbered, with the name in the key
            int n = 0;
            var legend = new List<KeyValuePair<string, Color>>();
            foreach (var e in f.enclosures)
            {
                if (e.kind == ZooKind.SeaPen) continue; // the sea pen is not drawn
                // Without a scenario every enclosure draws as unlocked; locked ones are grey.
                bool unlocked = sc == null || sc.Unlocked(e);
                var dotC = unlocked
                    ? Color.Lerp(ZooSigns.Accent(e), Color.white, 0.25f)
                    : new Color(0.70f, 0.70f, 0.68f);
                Vector2 at;
                if (e.Wedge)
                {
                    var ob = new List<Vector2>();
                    var ib = new List<Vector2>();
                    for (int j = 0; j <= 10; j++)
                    {
                        // Eleven samples, in degrees, spread evenly across the span and centred on
                        // e.angle.
                        float a = (e.angle - e.span * 0.5f + e.span * j / 10f) * Mathf.Deg2Rad;
                        var dir = new Vector2(Mathf.Sin(a), Mathf.Cos(a));
                        ob.Add(M(e.hubX + dir.x * e.innerRadius, e.hubZ + dir.y * e.innerRadius));
                        ib.Add(M(e.hubX + dir.x * e.outerRadius, e.hubZ + dir.y * e.outerRadius));
                    }
                    ZooPanelPainter.Band(c, ob, ib, dotC, 0.65f);
                    at = M(e.Middle.x, e.Middle.y);
                }
                else if (e.Circular)
                {
                    ZooPanelPainter.Disc(c, M(e.x, e.z), e.radius * s, dotC, 0.65f, 24);
                    at = M(e.x, e.z);
                }
                else
                {
                    var p0 = M(e.x - e.width * 0.5f, e.z - e.length * 0.5f);
                    var p1 = M(e.x + e.width * 0.5f, e.z + e.length * 0.5f);
                    ZooPanelPainter.Rect(c, p0.x, p0.y, p1.x - p0.x, p1.y - p0.y, dotC,
                        string.IsNullOrEmpty(e.building) ? 0.65f : 0.60f);
                    if (e.Terrace)
                    {
                        // The moat is a water strip e.moat deep along the enclosure's low-z side,
                        // as wide as the enclosure.
                        var tn = M(e.x - e.width * 0.5f, e.z - e.length * 0.5f - e.moat);
                        ZooPanelPainter.Rect(c, tn.x, tn.y, p1.x - p0.x, e.moat * s,
                            new Color(0.45f, 0.66f, 0.80f), 0.65f);
                    }
                    at = M(e.x, e.z);
                }
                // n also counts housed enclosures, which show no number, so the numbers on the map
                // skip them. Their key line holds the name alone.
                n++;
                if (!string.IsNullOrEmpty(e.building))
                { legend.Add(new KeyValuePair<string, Color>(e.displayName, dotC)); continue; }
                string num = n.ToString();
                ZooPanelPainter.Disc(c, at, 0.011f, new Color(0.15f, 0.16f, 0.15f), 0.6f, 12);
                // Shifts left 0.0045 per digit to centre the number on its dot.
                ZooPanelPainter.Text(c, "<b>" + num + "</b>", at.x - 0.0045f * num.Length,
                    at.y + 0.0075f, 0.015f, Color.white, 0.05f);
                legend.Add(new KeyValuePair<string, Color>(num + "  " + e.displayName, dotC));
            }
            // ride lines: bridges, skyfari
            foreach (var r in G.MapBridges())
                ZooPanelPainter.Line(c, M(r.x, r.y), M(r.z, r.w), 0.009f,
                    new Color(0.55f, 0.25f, 0.15f), 0.6f);
            if (f.skyfari != null && (sc == null || sc.Level >= f.skyfari.level))
            {
                // The line runs station 0, each tower in order, then station 1, so two stations
                // are required.
                var big = new List<Vector2> { f.skyfari.stations[0] };
                big.AddRange(f.skyfari.towers);
                big.Add(f.skyfari.stations[1]);
                for (int i = 0; i + 1 < big.Count; i++)
                    ZooPanelPainter.Line(c, M(big[i].x, big[i].y), M(big[i + 1].x, big[i + 1].y),
                        0.004f, new Color(0.90f, 0.45f, 0.10f), 0.55f);
            }
            // you are here
            var pin = M(here.x, here.y);
            ZooPanelPainter.Disc(c, pin, 0.020f, Color.white, 0.5f, 16);
            ZooPanelPainter.Disc(c, pin, 0.015f, new Color(0.85f, 0.12f, 0.10f), 0.49f, 16);
            ZooPanelPainter.Rect(c, pin.x + 0.022f, pin.y - 0.014f, 0.15f, 0.030f,
                new Color(0.85f, 0.12f, 0.10f), 0.49f);
            ZooPanelPainter.Text(c, "<b>YOU ARE HERE</b>", pin.x + 0.028f, pin.y + 0.011f,
                0.019f, Color.white, 0.14f);
            // the sea label
            ZooPanelPainter.Text(c, "SEA", M(-hw + 6f, z1 - 4f).x, M(0f, z1 - 4f).y,
                0.022f, new Color(0.2f, 0.35f, 0.5f), 0.2f);
            // the key
            float kx = 1.05f, ky = 0.86f, lh = Mathf.Min(0.024f, 0.80f / Mathf.Max(1, legend.Count));
            foreach (var kv in legend)
            {
                ZooPanelPainter.Rect(c, kx, ky - lh * 0.85f, lh * 0.7f, lh * 0.7f, kv.Value, 0.6f);
                ZooPanelPainter.Text(c, kv.Key, kx + lh, ky, lh * 0.82f, ink, 0.5f, false, FontStyle.Normal, 1);
                ky -= lh;
            }
        }
    }
}
