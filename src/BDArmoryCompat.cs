/*
 * Lets BDArmory weapons and sensors act on the mod's creatures when BDArmory is loaded, finding
 * every BDArmory and Harmony member through reflection so that neither assembly is referenced at
 * compile time. On the main menu, Start calls Patch, which caches field, property and method
 * handles in static fields. Patch then installs a bullet prefix and an explosion postfix, and
 * passes its Harmony instance, Patch method and HarmonyMethod factory on to PatchTargeting for the
 * sensor and vessel-switch hooks. The hooks and the internal helpers (ApplyRCS, TeamOf,
 * EnsureTeam, SetGpsTargets) all read these shared static handles, so they have nothing to work
 * with until Patch or the lazy lookups have filled them in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Daltarex
{
    // Damage integration for BDArmory (optional).
    //
    // Everything is resolved by reflection and patched through Harmony at runtime, so
    // neither BDArmory nor Harmony is a hard dependency:
    //  - bullets: a prefix on PooledBullet.BulletHitAnalysis turns a hit on a creature's
    //    hitbox into TakeDamage from the round's own mass, speed and damage multipliers.
    //  - explosions: a postfix on ExplosionFx.CreateExplosion passes the blast on to
    //    XenoCombat.ApplyBlast.
    //  - targeting: radar, heat and TargetInfo state queries are answered for the
    //    stand-in target vessels of creatures (XenoBDATargets).
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class BDArmoryCompat : MonoBehaviour
    {
        /// <summary>
        /// Set only after both core patches are installed; GpsAvailable checks it, so GPS lookups
        /// stay off until then.
        /// </summary>
        internal static Assembly BDA;
        /// <summary>
        /// PooledBullet field handles read by BulletPrefix; Patch fills each one through Req, so a
        /// missing field aborts Patch before any hook exists.
        /// </summary>
        private static FieldInfo fVel, fMass, fCal, fDmg, fBDmg, fAP, fHE, fSrc, fRay, fPen, fRic, fDet;
        private static PropertyInfo pHit;
        /// <summary>
        /// mPenetration is not passed through Req and may stay null, in which case BulletPrefix
        /// skips the armor check.
        /// </summary>
        private static MethodInfo mKill, mDetonate, mPenetration;
        /// <summary>
        /// TIVessel reads this handle when it is set and otherwise falls back to a Vessel
        /// component.
        /// </summary>
        private static PropertyInfo tTIVessel;
        /// <summary>
        /// Written by ApplyRCS; each one may be null on its own, and a null one is skipped.
        /// </summary>
        private static FieldInfo fRadarBase, fRadarMod, fRadarRed, fRadarMatrix, fRadarBaseNU, fRadarMatrixNU, fLockbreak;
        /// <summary>
        /// Cached from the runtime type of the first weapon manager passed to TeamOf, and reused
        /// for every later call.
        /// </summary>
        private static PropertyInfo pWMTeam;
        private static MethodInfo mSetTeamByName;
        /// <summary>
        /// Both are resolved lazily on the first EnsureTeam call and then kept, like pWMTeam.
        /// </summary>
        private static FieldInfo fTeamName, fGuard;
        /// <summary>
        /// GPS handles are resolved once by GpsAvailable; a null fGPSTargets is how the rest of the
        /// class sees that GPS is unavailable.
        /// </summary>
        private static FieldInfo fGPSTargets;
        private static ConstructorInfo cGPS;
        private static FieldInfo fGPSName;
        private static Type tGPSInfo;
        /// <summary>
        /// Marks the lookup as attempted, so a failed lookup is not repeated.
        /// </summary>
        private static bool gpsResolved;

        /// <summary>
        /// True only once Patch has installed both the bullet and the explosion patch.
        /// </summary>
        public static bool Active { get; private set; }

        /// <summary>
        /// True when at least one sensor or vessel-switch patch went in.
        /// </summary>
        public static bool TargetingActive { get; private set; }

        /// <summary>
        /// Any exception from Patch ends here as a single warning, for example a TypeLoadException
        /// from GetType(..., true) or a MissingMemberException from Req. Patches installed before
        /// the failure stay in place, and Active stays false.
        /// </summary>
        private void Start()
        {
            try
            {
                Patch();
            }
            catch (Exception e)
            {
                XenoLog.Warn("BDArmory compatibility not enabled: " + e.Message);
            }
        }

        /// <summary>
        /// Searches KSP's list of loaded plugin assemblies by short name. When several entries
        /// share the name, the first one is used; when none matches, it returns null.
        /// </summary>
        private static Assembly Loaded(string name)
        {
            AssemblyLoader.LoadedAssembly found = AssemblyLoader.loadedAssemblies.FirstOrDefault(delegate(AssemblyLoader.LoadedAssembly a)
            {
                return a.name == name;
            });
            return found != null ? found.assembly : null;
        }

        private static void Patch()
        {
            Assembly bda = Loaded("BDArmory");
            if (bda == null) { return; } // absent: harmless
            // Harmony can be loaded outside KSP's assembly list, so the whole AppDomain is
            // searched as a fallback.
            Assembly harmony = Loaded("0Harmony");
            if (harmony == null)
            {
                harmony = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(delegate(Assembly a)
                {
                    return a.GetName().Name == "0Harmony";
                });
            }
            if (harmony == null)
            {
                XenoLog.Warn("BDArmory found but Harmony (000_Harmony) is not installed: " +
                    "BDArmory weapons will not hurt creatures.");
                return;
            }

            // With throwOnError set to true, a missing type throws and aborts Patch into Start's
            // catch.
            Type tPooled = bda.GetType("BDArmory.Bullets.PooledBullet", true);
            Type tHit = bda.GetType("BDArmory.Bullets.BulletHit", true);
            Type tFx = bda.GetType("BDArmory.FX.ExplosionFx", true);
            Type tUtils = bda.GetType("BDArmory.Utils.ProjectileUtils", true);

            // Covers instance members of any visibility, so private BDArmory fields are found as
            // well.
            const BindingFlags inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            fVel = Req(tPooled.GetField("currentVelocity", inst));
            fMass = Req(tPooled.GetField("bulletMass", inst));
            fCal = Req(tPooled.GetField("caliber", inst));
            fDmg = Req(tPooled.GetField("dmgMult", inst));
            fBDmg = Req(tPooled.GetField("bulletDmgMult", inst));
            fAP = Req(tPooled.GetField("apBulletMod", inst));
            fHE = Req(tPooled.GetField("HEType", inst));
            fSrc = Req(tPooled.GetField("sourceVessel", inst));
            fRay = Req(tPooled.GetField("bulletRay", inst));
            fPen = Req(tPooled.GetField("hasPenetrated", inst));
            fRic = Req(tPooled.GetField("hasRicocheted", inst));
            fDet = Req(tPooled.GetField("hasDetonated", inst));
            pHit = Req(tHit.GetProperty("hit", inst));
            // The empty parameter list picks the parameterless KillBullet overload that
            // BulletPrefix invokes.
            mKill = Req(tPooled.GetMethod("KillBullet", inst, null, Type.EmptyTypes, null));
            // The exact signature matches the call in BulletPrefix, which passes (null part, hit,
            // bullet ray, false).
            mDetonate = Req(tPooled.GetMethod("ExplosiveDetonation", inst, null,
                new Type[] { typeof(Part), typeof(RaycastHit), typeof(Ray), typeof(bool) }, null));
            mPenetration = tUtils.GetMethod("CalculatePenetration", BindingFlags.Static |
                BindingFlags.Public | BindingFlags.NonPublic, null,
                new Type[] { typeof(float), typeof(float), typeof(float), typeof(float) }, null);

            // Harmony binds prefix parameters by name, so BulletPrefix's bulletHit parameter must
            // match this method's parameter name.
            MethodInfo hit = Req(tPooled.GetMethod("BulletHitAnalysis", inst, null,
                new Type[] { tHit, typeof(float) }, null));
            // Takes the first static CreateExplosion overload that has parameters named both
            // tntMassEquivalent and isfx, because ExplosionPostfix receives those arguments by
            // name; Req throws if there is none.
            MethodInfo createExplosion = Req(tFx.GetMethods(BindingFlags.Static |
                BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(delegate(MethodInfo m)
                {
                    return m.Name == "CreateExplosion" && m.GetParameters().Any(delegate(ParameterInfo p)
                    {
                        return p.Name == "tntMassEquivalent";
                    }) && m.GetParameters().Any(delegate(ParameterInfo p) { return p.Name == "isfx"; });
                }));

            Type tHarmony = harmony.GetType("HarmonyLib.Harmony", true);
            Type tHM = harmony.GetType("HarmonyLib.HarmonyMethod", true);
            object h = Activator.CreateInstance(tHarmony, "Daltarex.BDArmoryCompat");
            // This overload takes the original method plus prefix, postfix, transpiler and
            // finalizer; a null slot is left empty.
            MethodInfo patch = tHarmony.GetMethod("Patch", new Type[] { typeof(MethodBase), tHM, tHM, tHM, tHM });
            // Wraps one of this class's private static methods, looked up by name, in a
            // HarmonyMethod.
            Func<string, object> hm = delegate(string n)
            {
                return Activator.CreateInstance(tHM, typeof(BDArmoryCompat).GetMethod(n,
                    BindingFlags.Static | BindingFlags.NonPublic));
            };
            patch.Invoke(h, new object[] { hit, hm("BulletPrefix"), null, null, null });
            patch.Invoke(h, new object[] { createExplosion, null, hm("ExplosionPostfix"), null, null });

            // If either Invoke above throws, this point is never reached, and both Active and BDA
            // keep their earlier values.
            Active = true;
            BDA = bda;
            XenoLog.Info("BDArmory compatibility enabled (" + bda.GetName().Version +
                "): bullets and explosions damage creatures with HEALTH.");

            // Every targeting patch catches its own failure, so Active stays true even when no
            // sensor hook could be installed.
            PatchTargeting(bda, h, patch, hm);
        }

        // Creatures can be acquired as targets: radar, heat and target-state queries
        // are answered for their stand-in target vessels (XenoBDATargets.Proxy).
        private static void PatchTargeting(Assembly bda, object harmony, MethodInfo patch,
            Func<string, object> hm)
        {
            // The closure updates these counters; the summary log reports them as ok/tried.
            int ok = 0, tried = 0;
            // Arguments: target type, method name, whether to search instance or static methods,
            // and the name of the postfix in this class. A null type or a missing method costs one
            // warning and is still counted in tried.
            Action<Type, string, bool, string> add = delegate(Type t, string name, bool inst, string mine)
            {
                tried++;
                try
                {
                    // Takes the first method with that name whatever its overload; properties are
                    // reached through their compiled getter names.
                    MethodInfo m = t == null ? null : t.GetMethods(inst ? BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic : BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(delegate(MethodInfo x) { return x.Name == name; });
                    if (m == null)
                    {
                        XenoLog.Warn("BDArmory targeting: " + (t != null ? t.Name : "?") + "." + name +
                            " not found; that sensor ignores creatures.");
                        return;
                    }
                    patch.Invoke(harmony, new object[] { m, null, hm(mine), null, null });
                    ok++;
                }
                catch (Exception e)
                {
                    // Exceptions raised through MethodInfo.Invoke arrive wrapped in a
                    // TargetInvocationException, so the inner message is logged when there is one.
                    XenoLog.Warn("BDArmory targeting patch " + name + ": " +
                        (e.InnerException ?? e).Message);
                }
            };

            Type tRadar = bda.GetType("BDArmory.Radar.RadarUtils");
            Type tTarget = bda.GetType("BDArmory.UI.BDATargetManager");
            Type tTI = bda.GetType("BDArmory.Targeting.TargetInfo");

            // radar signature seen at an aspect
            add(tRadar, "GetVesselRadarSignatureAtAspect", false, "RadarAspectPostfix");
            // radar cross section: the TargetInfo it returns is filled in (ApplyRCS)
            add(tRadar, "GetVesselRadarCrossSection", false, "RadarCrossSectionPostfix");
            // the heat pair
            add(tTarget, "GetVesselHeatSignature", false, "HeatSignaturePostfix");
            add(tTarget, "GetVesselHeatTarget", false, "HeatTargetPostfix");
            // flight state of the target
            add(tTI, "get_isLandedOrSurfaceSplashed", true, "LandedPostfix");
            add(tTI, "get_isFlying", true, "FlyingPostfix");
            add(tTI, "get_isSplashed", true, "SplashedPostfix");
            add(tTI, "get_isUnderwater", true, "UnderwaterPostfix");

            // never switch to a stand-in vessel
            foreach (MethodInfo m in typeof(FlightGlobals).GetMethods(BindingFlags.Static |
                BindingFlags.Public | BindingFlags.NonPublic).Where(delegate(MethodInfo x)
                {
                    return (x.Name == "SetActiveVessel" || x.Name == "ForceSetActiveVessel") &&
                        x.ReturnType == typeof(bool);
                }))
            {
                tried++;
                try
                {
                    patch.Invoke(harmony, new object[] { m, hm("NoProxySwitchPrefix"), null, null, null });
                    ok++;
                }
                catch (Exception e)
                {
                    XenoLog.Warn("BDArmory targeting: vessel-switch guard " + m.Name + ": " +
                        (e.InnerException ?? e).Message);
                }
            }

            // TargetInfo signature fields, written by ApplyRCS
            try
            {
                // If the TargetInfo type is missing, this line throws and every field below stays
                // null. A field missing on its own just leaves that one handle null.
                tTIVessel = bda.GetType("BDArmory.Targeting.TargetInfo").GetProperty("Vessel",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                fRadarBase = tTI.GetField("radarBaseSignature", BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic);
                fRadarMod = tTI.GetField("radarModifiedSignature", BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic);
                fRadarRed = tTI.GetField("radarRCSReducedSignature", BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic);
                fRadarMatrix = tTI.GetField("radarSignatureMatrix", BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic);
                fRadarBaseNU = tTI.GetField("radarBaseSignatureNeedsUpdate", BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic);
                fRadarMatrixNU = tTI.GetField("radarSignatureMatrixNeedsUpdate", BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic);
                fLockbreak = tTI.GetField("radarLockbreakFactor", BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic);
            }
            catch (Exception e)
            {
                XenoLog.Warn("BDArmory targeting fields: " + e.Message);
            }

            // Falls to false only when every add call and every vessel-switch patch failed.
            TargetingActive = ok > 0;
            XenoLog.Info("BDArmory targeting: " + ok + "/" + tried +
                " sensor patches applied; creatures can be locked through stand-in target vessels.");
        }

        /// <summary>
        /// Overwrites a TargetInfo's radar state with one fixed value: with rcs 12, the base,
        /// modified and reduced signatures all become 12 and the lockbreak factor becomes 1. A
        /// SetValue that throws stops the sequence, and the writes already made are kept.
        /// </summary>
        internal static void ApplyRCS(object ti, float rcs)
        {
            if (ti == null) { return; }
            try
            {
                // drop the cached signature matrix and mark nothing for recomputation,
                // so the fixed value below is what every consumer reads
                if (fRadarMatrix != null) { fRadarMatrix.SetValue(ti, null); }
                if (fRadarMatrixNU != null) { fRadarMatrixNU.SetValue(ti, false); }
                if (fRadarBaseNU != null) { fRadarBaseNU.SetValue(ti, false); }
                if (fRadarBase != null) { fRadarBase.SetValue(ti, rcs); }
                if (fRadarMod != null) { fRadarMod.SetValue(ti, rcs); }
                if (fRadarRed != null) { fRadarRed.SetValue(ti, rcs); }
                if (fLockbreak != null) { fLockbreak.SetValue(ti, 1f); }
            }
            catch { }
        }

        // --- target bridges ---

        private static Vessel TIVessel(object ti)
        {
            // Only Component instances qualify. The Vessel property is tried first, then a Vessel
            // component on the same GameObject, and null is returned if neither gives one.
            Component c = ti as Component;
            if (c == null) { return null; }
            Vessel v = tTIVessel != null ? tTIVessel.GetValue(ti, null) as Vessel : null;
            return v ?? c.GetComponent<Vessel>();
        }

        private static bool NoProxySwitchPrefix(Vessel v, ref bool __result)
        {
            if (v != null && XenoBDATargets.IsProxy(v))
            {
                __result = false; // never take a stand-in as the player's vessel
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each postfix runs after BDArmory has computed its value and replaces the value only when
        /// Find returns a proxy for the vessel, so real vessels pass through unchanged.
        /// </summary>
        private static void RadarAspectPostfix(object ti, ref float __result)
        {
            XenoBDATargets.Proxy p = XenoBDATargets.Find(TIVessel(ti));
            if (p != null) { __result = p.rcs; }
        }

        /// <summary>
        /// __result is not ref here: the TargetInfo that is returned is changed in place, and the
        /// caller keeps the same reference.
        /// </summary>
        private static void RadarCrossSectionPostfix(Vessel v, object __result)
        {
            XenoBDATargets.Proxy p = XenoBDATargets.Find(v);
            if (p != null) { ApplyRCS(__result, p.rcs); }
        }

        private static void HeatSignaturePostfix(Vessel v, ref System.Tuple<float, Part> __result)
        {
            XenoBDATargets.Proxy p = XenoBDATargets.Find(v);
            // The signature tuple is rebuilt from the proxy's heat and the vessel's root part.
            if (p != null) { __result = System.Tuple.Create(p.heat, v.rootPart); }
        }

        private static void HeatTargetPostfix(Vessel v, ref float __result)
        {
            XenoBDATargets.Proxy p = XenoBDATargets.Find(v);
            if (p != null) { __result = p.heat; }
        }

        private static void LandedPostfix(Component __instance, ref bool __result)
        {
            XenoBDATargets.Proxy p = XenoBDATargets.Find(TIVessel(__instance));
            // For example, Airborne true and Splashed false give false, while Airborne false gives
            // true whatever Splashed is.
            if (p != null) { __result = !p.Airborne || p.Splashed; }
        }

        private static void FlyingPostfix(Component __instance, ref bool __result)
        {
            XenoBDATargets.Proxy p = XenoBDATargets.Find(TIVessel(__instance));
            if (p != null) { __result = p.Airborne; }
        }

        private static void SplashedPostfix(Component __instance, ref bool __result)
        {
            XenoBDATargets.Proxy p = XenoBDATargets.Find(TIVessel(__instance));
            if (p != null) { __result = p.Splashed; }
        }

        private static void UnderwaterPostfix(Component __instance, ref bool __result)
        {
            XenoBDATargets.Proxy p = XenoBDATargets.Find(TIVessel(__instance));
            if (p != null) { __result = p.Underwater; }
        }

        // --- team safety ---

        internal static object TeamOf(PartModule wm)
        {
            // Any failure returns null, including a null wm, whose NullReferenceException is
            // caught here.
            try
            {
                if (pWMTeam == null)
                {
                    pWMTeam = wm.GetType().GetProperty("Team", BindingFlags.Instance |
                        BindingFlags.Public | BindingFlags.NonPublic);
                }
                return pWMTeam != null ? pWMTeam.GetValue(wm, null) : null;
            }
            catch
            {
                return null;
            }
        }

        // Puts a weapon manager on the given team if it is not already on it, and
        // switches its guard mode off.
        internal static void EnsureTeam(PartModule wm, string team)
        {
            // The team name is read through the Team object's Name field. When that name cannot be
            // read, cur is null, which differs from any non-null team, so SetTeamByName is called
            // anyway: with cur null and team "A", SetTeamByName("A") runs.
            try
            {
                Type t = wm.GetType();
                if (mSetTeamByName == null)
                {
                    mSetTeamByName = t.GetMethod("SetTeamByName", BindingFlags.Instance |
                        BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);
                }
                if (fGuard == null)
                {
                    fGuard = t.GetField("guardMode", BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic);
                }
                object team0 = TeamOf(wm);
                if (team0 != null && fTeamName == null)
                {
                    fTeamName = team0.GetType().GetField("Name", BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic);
                }
                string cur = team0 != null && fTeamName != null ? fTeamName.GetValue(team0) as string : null;
                if (cur != team && mSetTeamByName != null)
                {
                    mSetTeamByName.Invoke(wm, new object[] { team });
                }
                // Written only while guard mode is on; a non-bool guardMode value throws and lands
                // in the Dbg log.
                if (fGuard != null && (bool)fGuard.GetValue(wm))
                {
                    fGuard.SetValue(wm, false); // guard mode off
                }
            }
            catch (Exception e)
            {
                XenoLog.Dbg("BDArmory team: " + e.Message);
            }
        }

        // --- GPS markers for giants ---

        internal static bool GpsAvailable
        {
            // Before BDA is set, this returns false without marking the lookup as done, so a later
            // call retries it. After a failed lookup, fGPSTargets stays null and the answer stays
            // false.
            get
            {
                if (!gpsResolved && BDA != null)
                {
                    gpsResolved = true;
                    try
                    {
                        fGPSTargets = BDA.GetType("BDArmory.UI.BDATargetManager").GetField("GPSTargets",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        tGPSInfo = BDA.GetType("BDArmory.Targeting.GPSTargetInfo");
                        // A missing GPSTargetInfo type makes this line throw, and the catch clears
                        // fGPSTargets.
                        cGPS = tGPSInfo.GetConstructor(new Type[] { typeof(Vector3d), typeof(string), typeof(Vessel) });
                        fGPSName = tGPSInfo.GetField("name", BindingFlags.Instance | BindingFlags.Public |
                            BindingFlags.NonPublic);
                        if (fGPSTargets == null || cGPS == null || fGPSName == null)
                        {
                            fGPSTargets = null;
                            XenoLog.Warn("BDArmory GPS targets: API not found; giants are not published as GPS targets.");
                        }
                    }
                    catch (Exception e)
                    {
                        fGPSTargets = null;
                        XenoLog.Warn("BDArmory GPS targets: " + e.Message);
                    }
                }
                return fGPSTargets != null;
            }
        }

        /// <summary>
        /// Replaces every GPS entry whose name starts with prefix, in every team's list, with the
        /// given targets. Each target is added to each team's list: with 2 teams and 3 targets,
        /// that makes 6 new entries.
        /// </summary>
        internal static void SetGpsTargets(string prefix, List<KeyValuePair<string, Vector3d>> targets,
            List<object> teams)
        {
            if (!GpsAvailable) { return; }
            try
            {
                IDictionary dict = fGPSTargets.GetValue(null) as IDictionary;
                if (dict == null) { return; }
                // Missing team lists are created only when there is at least one target. With an
                // empty targets list, prefixed entries are only removed from teams that already
                // have a list.
                if (teams != null && targets.Count > 0)
                {
                    foreach (object te in teams)
                    {
                        if (te != null && !dict.Contains(te))
                        {
                            dict[te] = Activator.CreateInstance(
                                typeof(List<>).MakeGenericType(new Type[] { tGPSInfo }));
                        }
                    }
                }
                foreach (object k in dict.Keys.Cast<object>().ToList())
                {
                    IList l = dict[k] as IList;
                    if (l == null) { continue; }
                    // Walking backwards keeps RemoveAt from shifting entries that have not yet
                    // been checked.
                    for (int i = l.Count - 1; i >= 0; i--)
                    {
                        string nm = fGPSName.GetValue(l[i]) as string;
                        if (nm != null && nm.StartsWith(prefix)) { l.RemoveAt(i); }
                    }
                    foreach (KeyValuePair<string, Vector3d> t in targets)
                    {
                        // Each entry is built from the target's position and name, with a null
                        // vessel.
                        l.Add(cGPS.Invoke(new object[] { t.Value, t.Key, null }));
                    }
                }
            }
            catch (Exception e)
            {
                XenoLog.Dbg("BDArmory GPS targets: " + e.Message);
            }
        }

        /// <summary>
        /// Turns a failed reflection lookup into an exception, so Patch stops at the first missing
        /// member.
        /// </summary>
        private static T Req<T>(T member) where T : class
        {
            if (member == null) { throw new MissingMemberException("BDArmory member not found (renamed in this BDArmory version?)"); }
            return member;
        }

        // Any exception lets the original method run normally.
        private static bool BulletPrefix(Component __instance, object bulletHit, ref bool __result)
        {
            // Takes over only penetrating bullet hits on live creature hitboxes; any other case
            // returns true and leaves the bullet to BDArmory.
            try
            {
                if ((bool)fDet.GetValue(__instance) || (bool)fRic.GetValue(__instance) || !(bool)fPen.GetValue(__instance))
                {
                    return true; // detonated, ricocheted, or not penetrating
                }
                RaycastHit rh = (RaycastHit)pHit.GetValue(bulletHit, null);
                if (rh.collider == null) { return true; }
                CreatureHitbox box = rh.collider.GetComponent<CreatureHitbox>();
                if (box == null || box.target == null || box.target.Dead) { return true; }

                Vector3 v = (Vector3)fVel.GetValue(__instance);
                float mass = (float)fMass.GetValue(__instance);
                float caliber = (float)fCal.GetValue(__instance);
                float dmgm = (float)fDmg.GetValue(__instance);
                float bdmgm = (float)fBDmg.GetValue(__instance);
                float apm = (float)fAP.GetValue(__instance);
                Vessel team = fSrc.GetValue(__instance) as Vessel;
                float speed = v.magnitude;

                // kinetic energy 0.5 * mass * v^2 in kJ, times the round's own damage scalars
                float kJ = 0.5f * mass * speed * speed / 1000f;
                // Worked example: mass 0.1 and speed 1000 give 0.5·0.1·1,000,000/1000 = 50 kJ, and
                // with both multipliers and the scale at 1 that is 50 damage. A negative dmgMult
                // gives 0, and bulletDmgMult is floored at 0.01.
                float dmg = kJ * Mathf.Max(0f, dmgm) * Mathf.Max(0.01f, bdmgm) * XenoCombat.BulletDamageScale;

                float armor = box.target.ArmorMM;
                // The armor test runs only for positive armor and only when CalculatePenetration
                // was found; a hit that falls short keeps a tenth of the damage, so 50 becomes 5.
                if (armor > 0f && mPenetration != null)
                {
                    float pen = (float)mPenetration.Invoke(null, new object[] { caliber, mass, speed, apm });
                    if (pen < armor) { dmg *= 0.1f; } // does not get through the hide
                }
                box.target.TakeDamage(dmg, rh.point, team, true, "bullet " + caliber.ToString("F0") + " mm");

                // Any nonzero HEType value sets off ExplosiveDetonation with no part, the hit and
                // the bullet's ray.
                if (Convert.ToInt32(fHE.GetValue(__instance)) != 0)
                {
                    mDetonate.Invoke(__instance, new object[] { null, rh, (Ray)fRay.GetValue(__instance), false });
                }
                // The bullet is removed before the original is skipped, and the original's caller
                // sees true.
                mKill.Invoke(__instance, null);
                __result = true;
                return false; // projectile consumed: skip BDArmory's own damage logic
            }
            catch (Exception e)
            {
                XenoLog.Warn("BDArmory bullet hook: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Harmony binds these parameters by name to CreateExplosion's arguments; the postfix runs
        /// after BDArmory's own explosion code.
        /// </summary>
        private static void ExplosionPostfix(Vector3 position, float tntMassEquivalent,
            string sourceVesselName, bool isfx)
        {
            try
            {
                if (isfx || tntMassEquivalent <= 0f) { return; } // visual-only or empty explosions
                Vessel src = null;
                // The source is matched by name among loaded vessels. The first match wins, and
                // with no match or no name, a null source is passed to ApplyBlast.
                if (!string.IsNullOrEmpty(sourceVesselName))
                {
                    foreach (Vessel v in FlightGlobals.VesselsLoaded)
                    {
                        if (v != null && v.vesselName == sourceVesselName) { src = v; break; }
                    }
                }
                XenoCombat.ApplyBlast(position, tntMassEquivalent, src);
            }
            catch (Exception e)
            {
                XenoLog.Warn("BDArmory explosion hook: " + e.Message);
            }
        }
    }
}
