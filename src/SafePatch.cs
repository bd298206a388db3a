/*
 * Installs patches one by one, so that a game update which renames or removes one target costs only
 * that patch. Harmony's own class processor patches a class all or nothing; Apply instead reads
 * each [HarmonyPatch] method's target, prefix or postfix and the class's [HarmonyAfter] ids itself,
 * and reports what it could not install through the callback. FieldRef does the same for a field
 * accessor, returning null so that callers can fall back.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace TorreLio
{
    internal static class SafePatch
    {
        internal static void Apply(Harmony h, Type type, Action<string> report)
        {
            HarmonyAfter after = type.GetCustomAttribute<HarmonyAfter>();
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(type))
            {
                // Methods without [HarmonyPatch], such as compiler-made lambdas, are not patches.
                HarmonyMethod target = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromMethod(m));
                if (target.declaringType == null) continue;
                string what = type.Name + "." + m.Name + " on " + target.declaringType.Name + "." + target.methodName;
                try
                {
                    MethodInfo original = AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes);
                    if (original == null) { report("TorreLio: no target for " + what + "; skipped."); continue; }
                    var patch = new HarmonyMethod(m) { after = after?.info.after };
                    if (m.IsDefined(typeof(HarmonyPrefix))) h.Patch(original, prefix: patch);
                    else h.Patch(original, postfix: patch);
                }
                catch (Exception e) { report("TorreLio: " + what + " failed: " + e.Message); }
            }
        }

        internal static AccessTools.FieldRef<T, F> FieldRef<T, F>(string name, Action<string> report)
        {
            try { return AccessTools.FieldRefAccess<T, F>(name); }
            catch (Exception e) { report("no field " + typeof(T).Name + "." + name + " (" + e.Message + ")"); return null; }
        }
    }
}
