/*
 * Adds a scatter-clearing decal mod to a body's terrain around a named site, using types from
 * other loaded assemblies that are found by reflection. ClearAround is the entry point: it
 * resolves the decal type, collects the body's scatter names and shrinks the disc so it sits
 * beside other enabled decals. It then builds a radial mask texture, fills in the mod's fields and
 * appends the mod to the PQS mods array, and also to the batch runner's mods when that runner is
 * loaded. Each body/id pair is attempted once through the done set, and a placed mod is stored in
 * masks, where Refresh looks it up to rebuild the scatter quads that mask covers. Reflective steps
 * are wrapped so that a failure is logged and turns into false or 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Parallax puts its own scatters (rocks, pebbles, grass) onto the terrain.
    /// One of their PQS mods, MapDecalVertexRemoveScatter, clears the scatter
    /// colour off the terrain under one of their decals, with a colour mask -
    /// so a lair site can have its surroundings cleared of that scenery the
    /// same way. Optional: if Parallax is not installed, the lair keeps only
    /// its own boulders. Resolved by reflection, so there is no reference to
    /// Parallax at build time.
    /// </summary>
    public static class ParallaxCompat
    {
        /// <summary>
        /// Cached result of the assembly scan; stays null when no loaded assembly defines the decal
        /// type.
        /// </summary>
        private static System.Type decalType;
        /// <summary>
        /// Set on the first scan so the scan runs only once, even when nothing was found.
        /// </summary>
        private static bool looked;
        /// <summary>
        /// Keys "body/id" that have already been attempted; a key is added before any other check,
        /// so a failed attempt is not retried.
        /// </summary>
        private static readonly HashSet<string> done = new HashSet<string>();
        /// <summary>
        /// Mods that were placed, keyed "body/id" like done; Refresh reads this to find a site's
        /// mask.
        /// </summary>
        private static readonly Dictionary<string, PQSMod> masks = new Dictionary<string, PQSMod>();

        /// <summary>
        /// Walks the loaded assemblies in order and keeps the first one that defines the type;
        /// GetType with false returns null rather than throwing.
        /// </summary>
        private static System.Type DecalType()
        {
            if (looked) return decalType;
            looked = true;
            foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
            {
                if (a.assembly == null) continue;
                System.Type t = a.assembly.GetType("Parallax.PQS_Mods.PQSMod_MapDecalVertexRemoveScatter", false);
                if (t != null) { decalType = t; break; }
            }
            if (decalType != null) XenoLog.Info("Parallax found: lairs can clear terrain scatters");
            return decalType;
        }

        /// <summary>Names configured for the body (rocks, pebbles, grass...).</summary>
        private static List<string> ScatterNames(CelestialBody b, System.Type decal)
        {
            var names = new List<string>();
            try
            {
                // If ConfigLoader or its field is absent, the null dereference throws and is
                // caught below, giving an empty list.
                System.Type cl = decal.Assembly.GetType("Parallax.ConfigLoader");
                IDictionary dict = cl.GetField("parallaxScatterBodies", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) as IDictionary;
                if (dict == null) return names;
                foreach (DictionaryEntry e in dict)
                {
                    // Only the entry whose key equals the body's name is read.
                    if ((e.Key as string) != b.name) continue;
                    object conf = e.Value;
                    // Both collections are read; each may be a dictionary, whose values are used,
                    // or any other enumerable.
                    foreach (string list in new[] { "fastScatters", "scatters" })
                    {
                        FieldInfo f = conf.GetType().GetField(list, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        object coll = f != null ? f.GetValue(conf) : null;
                        IEnumerable values = coll is IDictionary ? (coll as IDictionary).Values as IEnumerable : coll as IEnumerable;
                        if (values == null) continue;
                        foreach (object scat in values)
                        {
                            if (scat == null) continue;
                            FieldInfo nf = scat.GetType().GetField("scatterName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            string name = nf != null ? nf.GetValue(scat) as string : null;
                            // Empty names are skipped and a name found in both collections is kept
                            // once, in first-seen order.
                            if (!string.IsNullOrEmpty(name) && !names.Contains(name)) names.Add(name);
                        }
                    }
                }
            }
            catch (Exception ex) { XenoLog.Warn("Parallax scatter list: " + ex.Message); }
            // After an exception, the names gathered before it are still returned.
            return names;
        }

        /// <summary>Cleared-scatter mask for the decal: black = clear, feathered
        /// towards the edge. Decal texture UV is the radial distance from the
        /// decal centre, 0 (centre) to 1 (radius).</summary>
        private static Texture2D Mask(float discFraction, float edgeFraction, int N = 512)
        {
            // Pixel centres map to u,v in [-1,1], so r is 0 at the centre and 1 at the middle of
            // each edge; corners exceed 1 and come out white.
            Texture2D t = new Texture2D(N, N, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float u = ((x + 0.5f) / N) * 2f - 1f;
                    float v = ((y + 0.5f) / N) * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // 0 (black, cleared) inside discFraction, rising linearly to 1 over
                    // edgeFraction; e.g. discFraction 0.4 and edgeFraction 0.01 give r 0.405 → 0.5
                    // → byte 127. The Max keeps a zero edge from dividing by zero.
                    float vv = Mathf.Clamp01((r - discFraction) / Mathf.Max(edgeFraction, 0.0001f));
                    byte q = (byte)(vv * 255f);
                    px[y * N + x] = new Color32(q, q, q, 255);
                }
            t.SetPixels32(px);
            // No mipmaps, and the texture stays readable, which SafePixel's sampling in Diagnose
            // needs.
            t.Apply(false, false);
            return t;
        }

        /// <summary>The largest disc around dir, not exceeding wanted, that does
        /// not overlap any other enabled Parallax scatter-removal decal (Parallax
        /// allows only one per terrain quad). Returns 0 when there is no room.</summary>
        private static double FitBesideOtherDecals(PQS pqs, System.Type t, Vector3d dir, double wanted, double clearM, out string blocker)
        {
            blocker = null;
            double planetRadius = pqs.radius;
            // Smallest angular gap between dir and any other decal's edge; stays MaxValue when
            // there are no other decals.
            double freeAngle = double.MaxValue;
            try
            {
                foreach (Component comp in pqs.GetComponentsInChildren(t, true))
                {
                    PQSMod d = comp as PQSMod;
                    if (d == null || !d.modEnabled) continue;
                    // Prefers normalisedPosition; when it is unset (near zero length), falls back
                    // to the normalised position field, and a decal with neither is skipped.
                    Vector3d pos = (Vector3d)t.GetField("normalisedPosition", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d);
                    if (pos.sqrMagnitude < 0.5) pos = ((Vector3d)(Vector3)t.GetField("position", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d)).normalized;
                    if (pos.sqrMagnitude < 0.5) continue;
                    double da = (double)t.GetField("inclusionAngle", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d);
                    // Without an inclusion angle, one is derived from the decal radius as
                    // 4·atan(r/R), the same conversion applied to wanted below.
                    if (da <= 0) da = 4.0 * Math.Atan((double)t.GetField("radius", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d) / planetRadius);
                    double ang = Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3d.Dot(dir, pos))));
                    // Negative when dir lies inside the other decal's angle.
                    double gap = ang - da;
                    if (gap < freeAngle) { freeAngle = gap; blocker = ((UnityEngine.Object)d).name; }
                }
            }
            catch (Exception e) { XenoLog.Info("Parallax decal overlap check: " + (e.InnerException ?? e).Message); return wanted; }

            // The wanted disc fits unshrunk; e.g. R 600000 m and wanted 2500 m give
            // 4·atan(0.00417) ≈ 0.0167 rad, which must be below freeAngle.
            if (4.0 * Math.Atan(wanted / planetRadius) < freeAngle) { blocker = null; return wanted; }
            // Inverts the same formula on 90% of the gap; e.g. gap 0.01 rad and R 600000 give
            // 600000·tan(0.00225) ≈ 1350 m. The result is 0 when dir is inside another decal.
            double fit = freeAngle > 0 ? planetRadius * Math.Tan(freeAngle * 0.9 / 4.0) : 0;
            // The shrunk disc must still exceed the site radius by 5%; with clearM 1200 the 1350 m
            // above passes (≥ 1260).
            return fit >= clearM * 1.05 ? fit : 0;
        }

        /// <summary>
        /// Re-scatter the terrain under a mask. Parallax decides per quad, at
        /// build time, whether the scatter removal applies: a quad close to the
        /// mask is marked and excluded. Rebuilding just those quads puts the
        /// cleared area around the site. Everything is guarded: worst case
        /// nothing is refreshed.
        /// </summary>
        public static int Refresh(CelestialBody b, string id, bool diagnose = false)
        {
            // decalType is set only by DecalType, which ClearAround calls, so Refresh returns 0
            // until then and for any id without a stored mask.
            if (b == null || decalType == null) return 0;
            PQSMod mod;
            if (!masks.TryGetValue(b.name + "/" + id, out mod) || mod == null) return 0;
            try
            {
                // scatterQuadData maps quads to their scatter components; maskedScattersPerQuad
                // maps quads to the mask mod chosen for them.
                System.Type compT = decalType.Assembly.GetType("Parallax.ScatterComponent");
                IDictionary scatterData = compT != null ? compT.GetField("scatterQuadData", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) as IDictionary : null;
                IDictionary masked = decalType.GetField("maskedScattersPerQuad", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) as IDictionary;
                if (scatterData == null || masked == null) return 0;
                MethodInfo destroy = compT.GetMethod("OnQuadDestroyed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                MethodInfo build = compT.GetMethod("OnQuadVisibleBuilt", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                // Keys are copied first, so the dictionary is not being enumerated while destroy
                // and build run.
                List<PQ> keys = new List<PQ>();
                foreach (DictionaryEntry e in scatterData) if (e.Key is PQ) keys.Add((PQ)e.Key);
                int n = 0;
                foreach (PQ quad in keys)
                {
                    // Quads of other bodies' spheres are ignored.
                    if (quad == null || quad.sphereRoot != mod.sphere) continue;
                    // Quads not yet checked against any mask are checked
                    // against this one first.
                    if (!masked.Contains(quad)) mod.OnQuadPreBuild(quad);
                    // Only the quads this mask is the one for.
                    if (!masked.Contains(quad) || masked[quad] != mod) continue;
                    object comp = scatterData.Contains(quad) ? scatterData[quad] : null;
                    if (comp == null) continue;
                    // Looked up with default binding, so only a public instance field is found; if
                    // it is absent, the quad is always rebuilt.
                    FieldInfo bm = comp.GetType().GetField("blockMapPQSMod");
                    if (bm != null && bm.GetValue(comp) == (object)mod) continue; // built with this mask already
                    // Destroy before build, so the quad's scatters are regenerated under the mask
                    // now recorded for it.
                    destroy.Invoke(null, new object[] { quad });
                    build.Invoke(null, new object[] { quad });
                    n++;
                }
                if (n > 0) XenoLog.Info("Parallax: re-scattered " + n + " quad(s) under the " + id + " mask");
                // Runs after the rebuilds, so the "built with this mask" count includes them.
                if (diagnose) Diagnose(b, id, mod, scatterData, masked);
                return n;
            }
            catch (Exception e) { XenoLog.Warn("Parallax refresh: " + (e.InnerException ?? e).Message); return 0; }
        }

        /// <summary>Why a cleared patch looks uncleared: is the decal's mask
        /// usable (is its radius known, was it built, does its texture load),
        /// and do scatter quads under the site read it?</summary>
        private static void Diagnose(CelestialBody b, string id, PQSMod mod, IDictionary scatterData, IDictionary masked)
        {
            try
            {
                // A missing field or a wrong cast throws and is logged below at Info level, and
                // nothing else is reported.
                double modRadius = (double)decalType.GetField("radius", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mod);
                double incl = (double)decalType.GetField("inclusionAngle", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mod);
                Vector3d center = (Vector3d)decalType.GetField("normalisedPosition", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mod);
                Texture2D mask = decalType.GetField("colorMapT2D", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mod) as Texture2D;
                // Samples the red channel along the middle row at the centre and near the right
                // edge; a mask from Mask reads 0 at the centre.
                string tex = mask == null ? "none" : mask.width + "x" + mask.height + " centre " + SafePixel(mask, 0.5f) + " edge " + SafePixel(mask, 0.99f);
                // Counters: nearby is every scatter quad on this sphere, withMod those within the
                // inclusion angle, which are split into this mask, another mask or none, plus
                // quads built with this mask, their scatter layers and the layers that read the
                // mask.
                int nearby = 0, withMod = 0, byMask = 0, byOther = 0, none = 0, built = 0, layers = 0, reads = 0;
                foreach (DictionaryEntry e in scatterData)
                {
                    PQ q = e.Key as PQ;
                    if (q == null || q.sphereRoot != mod.sphere) continue;
                    nearby++;
                    double ang = Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3d.Dot(q.positionPlanetRelative, center))));
                    // Quads farther than the inclusion angle count only towards nearby.
                    if (ang > incl) continue;
                    withMod++;
                    if (!masked.Contains(q)) none++; else if (masked[q] == (object)mod) byMask++; else byOther++;
                    object comp = e.Value;
                    if (comp == null) continue;
                    FieldInfo bm = comp.GetType().GetField("blockMapPQSMod", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (bm != null && bm.GetValue(comp) == (object)mod) built++;
                    FieldInfo fs = comp.GetType().GetField("quadScatters", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    var qs = fs != null ? fs.GetValue(comp) as IList : null;
                    if (qs == null) continue;
                    foreach (object sc in qs)
                    {
                        layers++;
                        FieldInfo rb = sc.GetType().GetField("readBlockMap", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        // A layer counts as reading the mask only when the field exists and is
                        // true.
                        if (rb != null && (bool)rb.GetValue(sc)) reads++;
                    }
                }
                XenoLog.Info("Parallax mask " + id + ": enabled " + mod.modEnabled + ", radius " + modRadius.ToString("F0") +
                             " m, inclusion " + incl.ToString("F5") + " rad, mask " + tex +
                             "; scatter quads on " + b.name + ": " + nearby + ", near the site " + withMod +
                             " (masked by this " + byMask + ", by another mask " + byOther + ", unmasked " + none + "; built with this mask " + built + ")" +
                             "; scatter layers there " + layers + ", reading the mask " + reads);
            }
            catch (Exception e) { XenoLog.Info("Parallax mask diagnosis: " + (e.InnerException ?? e).Message); }
        }

        /// <summary>
        /// GetPixelBilinear throws on a texture that is not readable; that case becomes text
        /// instead of an error.
        /// </summary>
        private static string SafePixel(Texture2D t, float f)
        {
            try { Color c = t.GetPixelBilinear(f, 0.5f); return c.r.ToString("F2"); }
            catch { return "n/a (not readable)"; }
        }

        /// <summary>
        /// With BurstPQS installed, the PQS' mods are run in its own batch
        /// (BatchPQSMod), so a mod attached later is registered with BurstPQS
        /// as well, through an adapter it creates for it.
        /// </summary>
        private static System.Type burstPQS;
        /// <summary>
        /// Adapter type for one mod; both types must be found before anything is registered.
        /// </summary>
        private static System.Type burstMod;
        /// <summary>
        /// Like looked: the assemblies are scanned once, and a later call does not scan again.
        /// </summary>
        private static bool burstLooked;

        /// <summary>
        /// Finds the BatchPQS on the PQS, either as a component or through a static Get(PQS), wraps
        /// the mod with the static Create, runs OnSetup, then appends the adapter to the batch's
        /// mods array.
        /// </summary>
        private static void RegisterWithBurstPQS(PQS pqs, PQSMod mod)
        {
            if (!burstLooked)
            {
                burstLooked = true;
                foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                {
                    if (a.assembly == null) continue;
                    // ?? keeps the first assembly that defines each type.
                    burstPQS = burstPQS ?? a.assembly.GetType("BurstPQS.BatchPQS", false);
                    burstMod = burstMod ?? a.assembly.GetType("BurstPQS.BatchPQSMod", false);
                }
            }
            if (burstPQS == null || burstMod == null) return;
            try
            {
                object pqsMod = ((Component)pqs).GetComponent(burstPQS);
                if (pqsMod == null)
                {
                    MethodInfo getBatch = burstPQS.GetMethod("Get", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new System.Type[] { typeof(PQS) }, null);
                    if (getBatch != null) pqsMod = getBatch.Invoke(null, new object[] { pqs });
                }
                if (pqsMod == null) { XenoLog.Info("BurstPQS: no BatchPQS on " + ((UnityEngine.Object)pqs).name); return; }

                MethodInfo create = burstMod.GetMethod("Create", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                object batch = create != null ? create.Invoke(null, new object[] { mod }) : null;
                if (batch == null) { XenoLog.Warn("BurstPQS: no adapter for the scatter mask"); return; }
                // An OnSetup failure is only logged; registration goes on.
                try { burstMod.GetMethod("OnSetup", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(batch, null); }
                catch (TargetInvocationException tie) { XenoLog.Info("BurstPQS: mask adapter setup: " + (tie.InnerException ?? tie).Message + " (only its debug view needs it)"); }

                // An array cannot grow, so a copy one longer, typed as the adapter type, replaces
                // it; existing adapters keep their order and the new one goes last.
                FieldInfo f = burstPQS.GetField("mods", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                Array existing = f.GetValue(pqsMod) as Array;
                int c = existing != null ? existing.Length : 0;
                Array grown = Array.CreateInstance(burstMod, c + 1);
                if (existing != null) Array.Copy(existing, grown, c);
                grown.SetValue(batch, c);
                f.SetValue(pqsMod, grown);
                XenoLog.Info("BurstPQS: scatter mask registered with BatchPQS (" + (c + 1) + " batch mods)");
            }
            catch (Exception e) { XenoLog.Warn("BurstPQS: could not register the scatter mask: " + (e.InnerException ?? e).Message); }
        }

        /// <summary>
        /// Prefers the batch runner's RebuildActiveQuads, and falls back to RebuildSphere when that
        /// component or method is absent or the call throws. burstPQS is filled only by
        /// RegisterWithBurstPQS's scan.
        /// </summary>
        private static void RebuildQuads(PQS pqs)
        {
            if (burstPQS != null)
            {
                object batch = ((Component)pqs).GetComponent(burstPQS);
                MethodInfo rebuild = burstPQS.GetMethod("RebuildActiveQuads", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (batch != null && rebuild != null)
                {
                    try { rebuild.Invoke(batch, null); return; }
                    catch (Exception e) { XenoLog.Info("BurstPQS rebuild: " + (e.InnerException ?? e).Message); }
                }
            }
            pqs.RebuildSphere();
        }

        /// <summary>Add a PQS mod to the planet that hides scatters (and their
        /// colliders) under a site. Returns true once it is in place.</summary>
        public static bool ClearAround(CelestialBody b, string id, double lat, double lon, double radiusM, Vessel v)
        {
            if (b == null || b.pqsController == null) return false;
            // HashSet.Add returns false for a repeat, so a second call for the same body and id
            // returns false even if the first succeeded.
            if (!done.Add(b.name + "/" + id)) return false;
            System.Type t = DecalType();
            if (t == null) return false;
            try
            {
                PQS pqs = b.pqsController;
                List<string> names = ScatterNames(b, t);
                if (names.Count == 0) { XenoLog.Info("Parallax: no scatters on " + b.name); return false; }

                // Clear a bit beyond the site, but never beyond the next disc -
                // Parallax allows only one scatter-removal decal per quad.
                double wanted = Math.Max(radiusM * 1.15, Math.Max(2500, b.Radius * 0.004));
                string blocker;
                // The site radius is the minimum a shrunk disc must exceed, by 5%.
                double discRadius = FitBesideOtherDecals(pqs, t, b.GetRelSurfaceNVector(lat, lon).normalized, wanted, radiusM, out blocker);
                if (discRadius <= 0)
                {
                    XenoLog.Info("Parallax: no scatter mask for " + id + " - it is too close to " + blocker + " (Parallax allows one scatter-removing decal per terrain quad); scatters there are left alone");
                    return false;
                }
                GameObject go = new GameObject("XenoScatterMask_" + id);
                // Parented to the PQS object, keeping local coordinates (false).
                go.transform.SetParent(((Component)pqs).transform, false);
                PQSMod mod = (PQSMod)go.AddComponent(t);
                double radiusUsed = discRadius;
                if (blocker != null) XenoLog.Info(string.Format("Parallax: {0}'s scatter mask shrunk to {1:F0} m so it does not overlap {2}", id, radiusUsed, blocker));

                // Fractions of the disc radius for Mask; e.g. radiusM 1000 and radiusUsed 2500
                // give fill 0.4 and feather min(25, 150)/2500 = 0.01, so the centre 40% is black
                // and it reaches white by 41%.
                float fillFrac = (float)(radiusM / radiusUsed);
                float featherFrac = (float)(Math.Min(25.0, radiusM * 0.15) / radiusUsed);

                t.GetField("blockedScatters", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).SetValue(mod, names);
                t.GetField("radius", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).SetValue(mod, radiusUsed);
                // Stored as a float unit vector, while FitBesideOtherDecals used the double one.
                t.GetField("position", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).SetValue(mod, (Vector3)b.GetRelSurfaceNVector(lat, lon));
                t.GetField("angle", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).SetValue(mod, 0f);

                FieldInfo cmF = t.GetField("colorMap", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                Texture2D maskTex = Mask(fillFrac, featherFrac, 1024);
                // colorMap may be a MapSO or a Texture2D; for MapSO the map is built from the
                // texture, and the raw texture is also kept in colorMapT2D when present, which
                // Diagnose reads.
                if (typeof(MapSO).IsAssignableFrom(cmF.FieldType))
                {
                    MapSO so = ScriptableObject.CreateInstance<MapSO>();
                    so.CreateMap(MapSO.MapDepth.RGBA, maskTex);
                    cmF.SetValue(mod, so);
                    FieldInfo tex2dF = t.GetField("colorMapT2D", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (tex2dF != null) tex2dF.SetValue(mod, maskTex);
                }
                else cmF.SetValue(mod, maskTex);

                // Sphere, enabled flag and order are set before OnSetup runs.
                mod.sphere = pqs;
                mod.modEnabled = true;
                mod.order = 99998;
                mod.OnSetup();

                // PQS keeps its mods in a non-public array with a separate count; both are
                // replaced together so they stay equal, and a null array counts as empty.
                FieldInfo modsF = typeof(PQS).GetField("mods", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo countF = typeof(PQS).GetField("modCount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                List<PQSMod> list = new List<PQSMod>((modsF.GetValue(pqs) as PQSMod[]) ?? new PQSMod[0]);
                list.Add(mod);
                modsF.SetValue(pqs, list.ToArray());
                countF.SetValue(pqs, list.Count);

                // BurstPQS runs the PQS' mods in its own batch, so the new mod
                // is registered there too.
                RegisterWithBurstPQS(pqs, mod);

                // Stored before Refresh, which finds the mask by this key.
                masks[b.name + "/" + id] = mod;
                XenoLog.Info(string.Format("Parallax: cleared {0} scatter type(s) within {1:F0} m of {2} ({3})",
                    names.Count, radiusM, id, string.Join(", ", names.ToArray())));
                // Quads are rebuilt at once only when the vessel is within 30 km of the site's
                // surface point; with no vessel, nothing is rebuilt here.
                if (v != null && (v.GetWorldPos3D() - b.GetWorldSurfacePosition(lat, lon, 0)).magnitude < 30000)
                    Refresh(b, id);
                return true;
            }
            catch (Exception e) { XenoLog.Warn("Could not add a Parallax scatter mask: " + e.Message); return false; }
        }
    }
}
