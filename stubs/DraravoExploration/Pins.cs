/*
 * Stand-in for the DraravoExploration mod, which can't be had here; TorreLio's Compat looks it up by
 * name. Only what Compat touches: a plug-in whose Pins.EnsureBar builds the mod's extra icon bar
 * beside the map's icon column while the large map is open. The host loads it only when asked.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace DraravoExploration
{
    [BepInPlugin("fentetor.draravo.exploration", "DraravoExploration", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Update()
        {
            if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) Pins.EnsureBar(Minimap.instance);
        }
    }

    public static class Pins
    {
        static GameObject s_bar;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnsureBar(Minimap map)
        {
            if (s_bar != null) return;
            s_bar = new GameObject("ExplorationBar", typeof(RectTransform), typeof(Image));
            s_bar.transform.SetParent(map.m_selectedIcon0.transform.parent.parent, false);
            ((RectTransform)s_bar.transform).anchoredPosition = new Vector2(-60f, 0f);
        }
    }
}
