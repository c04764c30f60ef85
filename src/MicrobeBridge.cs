/*
 * Mirrors another mod's microbe discovery state through reflection, so that mod is never a
 * compile-time dependency. Find runs once: it locates the MicrobiologyDatabase type and caches the
 * handles for its singleton, its discovered list, its processed check and the microbe name field.
 * Poll reads the singleton into two fresh sets and swaps them into the cached sets only when their
 * contents differ, bumping stamp. The public queries call Poll first, so callers never touch the
 * database. If the type or a required member is missing, dbType stays null and every query answers
 * false or 0.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Optional bridge to the MicrobiologyExpansion mod, via reflection so it is
    /// never a dependency. Its MicrobiologyDatabase keeps the set of discovered
    /// (and lab-processed) microbes, which this class mirrors.
    /// </summary>
    public static class MicrobeBridge
    {
        /// <summary>
        /// Set on the first Find call whatever the outcome, so the assembly scan runs only once and
        /// a failed lookup is never retried.
        /// </summary>
        private static bool searched;
        private static Type dbType;
        private static PropertyInfo pInstance, pDiscovered;
        private static MethodInfo mProcessed;
        private static FieldInfo fName;
        private static readonly HashSet<string> discovered = new HashSet<string>();
        private static readonly HashSet<string> processed = new HashSet<string>();
        private static float nextPoll;
        /// <summary>
        /// Bumped once for each Poll that sees different contents. Reading an empty database for
        /// the first time matches the empty cached sets, so the stamp does not move.
        /// </summary>
        private static int stamp;

        private const BindingFlags AnyMember =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Also false when the mod is present but lacks a required member, because Find clears
        /// dbType in that case.
        /// </summary>
        public static bool Installed { get { Find(); return dbType != null; } }

        /// <summary>Changes whenever the set of known microbes changes or is first
        /// read, so UI can rebuild without polling the database itself.</summary>
        public static int Stamp { get { Poll(false); return stamp; } }

        public static bool IsDiscovered(string microbe)
        {
            Poll(false);
            return microbe != null && discovered.Contains(microbe);
        }

        public static bool IsProcessed(string microbe)
        {
            Poll(false);
            return microbe != null && processed.Contains(microbe);
        }

        public static bool IsDiscovered(MicrobeDef m) { return m != null && IsDiscovered(m.name); }
        public static bool IsProcessed(MicrobeDef m) { return m != null && IsProcessed(m.name); }

        private static void Find()
        {
            if (searched)
                return;
            searched = true;
            try
            {
                foreach (var a in AssemblyLoader.loadedAssemblies)
                {
                    // Matches the assembly by a case-insensitive name prefix; the first matching
                    // assembly that contains the type wins.
                    if (a.assembly == null || a.name == null ||
                        !a.name.StartsWith("MicrobiologyExpansion", StringComparison.OrdinalIgnoreCase))
                        continue;
                    dbType = a.assembly.GetType("MicrobiologyDatabase");
                    if (dbType != null)
                        break;
                }
                if (dbType == null)
                {
                    XenoLog.Info("MicrobiologyExpansion not installed; microbe leaves disabled");
                    return;
                }
                pInstance = dbType.GetProperty("Instance", AnyMember);
                pDiscovered = dbType.GetProperty("DiscoveredMicrobes", AnyMember);
                mProcessed = dbType.GetMethod("IsMicrobeProcessed", AnyMember);
                var microbe = dbType.Assembly.GetType("Microbe");
                if (microbe != null)
                    fName = microbe.GetField("name", AnyMember);
                // mProcessed is not required: without it the processed set stays empty and
                // Evidence never returns 2.
                if (pInstance == null || pDiscovered == null || fName == null)
                {
                    // Present but unrecognisable: leaving these versions alone is
                    // safer than reading half of a changed API.
                    XenoLog.Warn("MicrobiologyExpansion found but its API has changed; microbe discovery will not be tracked");
                    dbType = null;
                    return;
                }
                XenoLog.Info("MicrobiologyExpansion bridge ready" + (mProcessed == null ? " (no lab-processing state)" : ""));
            }
            catch (Exception e)
            {
                XenoLog.Warn("MicrobiologyExpansion bridge failed: " + e.Message);
                dbType = null;
            }
        }

        /// <summary>Re-reads the mod's discovery state when it may have changed.
        /// Cheap enough to call from UI refresh paths; throttled.</summary>
        public static bool Poll(bool force)
        {
            Find();
            if (dbType == null)
                return false;
            // Unforced calls inside the throttle window return false and leave the cached sets as
            // they are. For example, a read at t=10 s sets nextPoll to 12, so a call at 11.5 s
            // reads nothing.
            if (!force && Time.realtimeSinceStartup < nextPoll)
                return false;
            // Set before the read, so the two-second window also applies when the instance turns
            // out to be null.
            nextPoll = Time.realtimeSinceStartup + 2f;
            try
            {
                var inst = pInstance.GetValue(null, null);
                if (inst == null)
                    return false;
                // The sets are built fresh and only compared afterwards, so an exception partway
                // through leaves the cached sets untouched.
                var d = new HashSet<string>();
                var p = new HashSet<string>();
                var list = pDiscovered.GetValue(inst, null) as System.Collections.IEnumerable;
                if (list != null)
                    foreach (var mo in list)
                    {
                        // Entries that are null, or whose name field is not a string, are skipped
                        // entirely.
                        string n = mo != null ? fName.GetValue(mo) as string : null;
                        if (n == null)
                            continue;
                        d.Add(n);
                        // A microbe is only added to p after it has been added to d, so processed
                        // is always a subset of discovered.
                        if (mProcessed != null && (bool)mProcessed.Invoke(inst, new object[] { mo }))
                            p.Add(n);
                    }
                // SetEquals ignores order, so a reshuffled list in the mod does not bump the
                // stamp.
                bool changed = !d.SetEquals(discovered) || !p.SetEquals(processed);
                if (changed)
                {
                    // Cleared and refilled in place, because the cached sets are readonly
                    // instances.
                    discovered.Clear();
                    discovered.UnionWith(d);
                    processed.Clear();
                    processed.UnionWith(p);
                    stamp++;
                }
                return changed;
            }
            catch (Exception e)
            {
                XenoLog.Warn("MicrobiologyExpansion poll failed: " + e.Message);
                // After a failure, the next read is pushed back 30 seconds instead of the usual 2.
                nextPoll = Time.realtimeSinceStartup + 30f;
                return false;
            }
        }

        /// <summary>0 unknown, 1 discovered, 2 discovered and lab-processed.</summary>
        public static int Evidence(MicrobeDef m)
        {
            // IsDiscovered polls first, so the IsProcessed call that follows sees the same freshly
            // read state.
            if (!IsDiscovered(m))
                return 0;
            return IsProcessed(m) ? 2 : 1;
        }
    }
}
