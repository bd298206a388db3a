using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TorreLio
{
    /// <summary>
    /// Gives every player marker its own colour. A deterministic palette,
    /// applied AFTER the vanilla pass so nothing of
    /// Minimap.UpdatePlayerPins is restated.
    /// </summary>
    internal static class Players
    {
        /// <summary>
        /// Ordinal comparison: player names are keyed by exact characters, not culture rules.
        /// </summary>
        static readonly Dictionary<string, Color> s_cache = new Dictionary<string, Color>(System.StringComparer.Ordinal);
        static List<Color> s_palette;
        static string s_src;

        internal static Color Of(string name)
        {
            // The palette is reparsed whenever the config string changes, and the name cache is
            // cleared with it since cached colours came from the old palette.
            if (s_palette == null || s_src != Plugin.PlayerPalette.Value)
            {
                s_palette = new List<Color>();
                s_src = Plugin.PlayerPalette.Value;
                s_cache.Clear();
                foreach (var h in s_src.Split(new[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
                    if (ColorUtility.TryParseHtmlString(h.Trim(), out var c)) s_palette.Add(c);
                // An empty or fully invalid palette falls back to white, so the modulo below never
                // divides by zero.
                if (s_palette.Count == 0) s_palette.Add(Color.white);
            }
            // A null name is treated as the empty string.
            if (s_cache.TryGetValue(name ?? "", out var hit)) return hit;
            // GetStableHashCode: identical result on every platform, restart and machine in the squad
            var hash = (name ?? "").GetStableHashCode();
            // The remainder of a negative hash is negative, so its absolute value is the index;
            // int.MinValue included.
            var pick = s_palette[System.Math.Abs(hash % s_palette.Count)];
            s_cache[name ?? ""] = pick;
            return pick;
        }

        internal static void Tick(Minimap map)
        {
            if (!Plugin.PlayerColors.Value) return;
            var pins = Fields.PlayerPins(map);
            if (pins == null) return;
            for (var i = 0; i < pins.Count; i++)
            {
                var p = pins[i];
                if (p == null || p.m_iconElement == null) continue;
                var c = Of(p.m_name);
                p.m_iconElement.color = c;
                if (p.m_NamePinData != null && p.m_NamePinData.PinNameText != null)
                    p.m_NamePinData.PinNameText.color = c;
            }
        }
    }
}
