/*
 * Reads another mod's microbe discovery state through reflection and caches it as two sets of
 * names. Find runs once and scans loaded assemblies for a database type, then resolves its
 * Instance and DiscoveredMicrobes properties, an optional processing method and the microbe name
 * field. Any failure leaves dbType null, and every query then reports false. Poll copies the mod's
 * list into the discovered and processed sets at most every two seconds, and each query calls it
 * before reading. Stamp rises on every change.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Daltarex
{
    /// <summary>
    /// Soft dependency on MicrobiologyExpansion: reflection only, no compile reference.
    /// The mod may be missing, so its database type is resolved once and
    /// everything degrades to empty when that resolution fails.
    /// </summary>
    public static class MicrobeBridge
    {
        /// <summary>
        /// Includes non-public members, so internal members of the mod still resolve.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        private static bool searched;
        private static System.Type dbType;
        private static PropertyInfo pInstance;
        private static PropertyInfo pDiscovered;
        private static MethodInfo mProcessed;
        private static FieldInfo fName;
        private static float nextPoll;
        private static int stamp;
        /// <summary>
        /// Cached names from the last successful poll; they stay empty when the mod is absent.
        /// </summary>
        private static readonly HashSet<string> discovered = new HashSet<string>();
        private static readonly HashSet<string> processed = new HashSet<string>();

        public static bool Installed
        {
            get { Find(); return dbType != null; }
        }

        /// <summary>Bumped whenever the discovered or processed sets change, so pins can go stale.</summary>
        public static int Stamp { get { Poll(false); return stamp; } }

        public static bool IsDiscovered(string microbe)
        {
            Poll(false);
            // A null name is never discovered.
            return microbe != null && discovered.Contains(microbe);
        }

        public static bool IsProcessed(string microbe)
        {
            Poll(false);
            return microbe != null && processed.Contains(microbe);
        }

        public static bool IsDiscovered(MicrobeDef m)
        {
            return m != null && IsDiscovered(m.name);
        }

        public static bool IsProcessed(MicrobeDef m)
        {
            return m != null && IsProcessed(m.name);
        }
        private static void Find()
        {
            if (searched) return;
            // Set before the search, so a failed or throwing lookup is never repeated.
            searched = true;
            try
            {
                foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                {
                    if (a.assembly == null ||
                        a.name == null || !a.name.StartsWith("MicrobiologyExpansion", System.StringComparison.OrdinalIgnoreCase))
                        continue;
                    dbType = a.assembly.GetType("MicrobiologyDatabase");
                    if (dbType != null) break;
                }
                if (dbType == null) { XenoLog.Info("MicrobiologyExpansion not installed; microbe leaves disabled"); return; }
                pInstance = dbType.GetProperty("Instance", Any);
                pDiscovered = dbType.GetProperty("DiscoveredMicrobes", Any);
                mProcessed = dbType.GetMethod("IsMicrobeProcessed", Any);
                System.Type mt = dbType.Assembly.GetType("Microbe");
                if (mt != null) fName = mt.GetField("name", Any);
                // The processing method is optional; the other three members are required or the
                // bridge disables itself.
                if (pInstance == null || pDiscovered == null || fName == null)
                {
                    XenoLog.Warn("MicrobiologyExpansion found but its API has changed; microbe discovery will not be tracked");
                    dbType = null; return;
                }
                XenoLog.Info("MicrobiologyExpansion bridge ready" + (mProcessed == null ? " (no lab-processing state)" : string.Empty));
            }
            catch (System.Exception e)
            {
                XenoLog.Warn("MicrobiologyExpansion bridge failed: " + e.Message);
                dbType = null;
            }
        }

        /// <summary>Re-reads the mod's lists at most every two seconds unless forced. Returns true when the sets changed.</summary>
        public static bool Poll(bool force)
        {
            Find();
            if (dbType == null) return false;
            // Throttled on real time, so a paused game still polls.
            if (!force && UnityEngine.Time.realtimeSinceStartup < nextPoll) return false;
            nextPoll = UnityEngine.Time.realtimeSinceStartup + 2f;
            try
            {
                object inst = pInstance.GetValue(null, null);
                if (inst == null) return false;
                // Fresh sets let the comparison below detect any addition or removal.
                var disc = new HashSet<string>();
                var proc = new HashSet<string>();
                System.Collections.IEnumerable list = pDiscovered.GetValue(inst, null) as System.Collections.IEnumerable;
                if (list != null)
                    foreach (object o in list)
                    {
                        string nm = o != null ? fName.GetValue(o) as string : null;
                        if (nm == null) continue;
                        disc.Add(nm);
                        if (mProcessed != null && (bool)mProcessed.Invoke(inst, new object[] { o })) proc.Add(nm);
                    }
                bool changed = !disc.SetEquals(discovered) || !proc.SetEquals(processed);
                // The readonly sets are refilled in place and stamp is bumped once per change.
                if (changed) { discovered.Clear(); discovered.UnionWith(disc); processed.Clear(); processed.UnionWith(proc); stamp++; }
                return changed;
            }
            catch (System.Exception e)
            {
                XenoLog.Warn("MicrobiologyExpansion poll failed: " + e.Message);
                // After an error the next poll waits 30 seconds.
                nextPoll = UnityEngine.Time.realtimeSinceStartup + 30f;
                return false;
            }
        }

        /// <summary>
        /// Returns 0 when undiscovered or null, 1 when only discovered, 2 when also processed.
        /// </summary>
        public static int Evidence(MicrobeDef m)
        {
            if (!IsDiscovered(m)) return 0;
            return IsProcessed(m) ? 2 : 1;
        }
    }
}
