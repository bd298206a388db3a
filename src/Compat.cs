using System;
using HarmonyLib;

namespace TorreLio
{
    /// <summary>
    /// Coexistence with DraravoExploration: when it is installed, its extra icon
    /// bar is skipped while our picker is on. Nothing happens on a machine that
    /// does not have it installed.
    /// </summary>
    internal static class Compat
    {
        internal static void Exploration(Harmony h)
        {
            try
            {
                // Looked up by name, so this mod never needs the other assembly to load.
                var src = AccessTools.TypeByName("DraravoExploration.Pins");
                if (src == null) return;

                var bar = AccessTools.Method(src, "EnsureBar");
                // Only the bar builder is patched; if the method is missing, nothing else is
                // changed.
                if (bar != null)
                    h.Patch(bar, prefix: new HarmonyMethod(typeof(Compat), nameof(SkipBar)));

                Plugin.Log.LogInfo("TorreLio: DraravoExploration present; " +
                    "its extra icon columns are off, Landmark Sense pins use our glyphs.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("TorreLio compat: " + e.Message); }
        }

        /// <summary>
        /// Returning false skips the original method, so its bar is built only while our picker is
        /// off.
        /// </summary>
        static bool SkipBar() => !Plugin.PickerOn.Value;
    }
}
