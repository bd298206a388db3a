/*
 * Harmony patches on the game's Minimap that give map pins custom glyph sprites and keep them in
 * sync. Start resets the shared picker, name and restore state; opening the large map stamps the
 * glyphs; and the pin-creation, removal and refresh hooks read and write the shared Pins state.
 * The prefix and postfix on ShowPinNameInput bracket that call with Pins.Placing, so a pin added
 * inside it adopts Pins.Pending instead of a saved glyph.
 */
using HarmonyLib;
using UnityEngine;

namespace TorreLio;

// After the other installed map mods.
[HarmonyAfter("fentetor.draravo.exploration", "org.bepinex.plugins.groups")]
internal static class Patches {
    /// <summary>
    /// Clearing Pins.Restored makes the next UpdatePins run Restore again for this map. A NamesZoom
    /// of 0 or less keeps the game's value, while 0.5 would replace it.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "Start")]
    [HarmonyPostfix]
    private static void Start(Minimap __instance) {
        Picker.Reset();
        Names.ResetCam();
        Pins.Restored = false;
        Plugin.Log.LogInfo("TorreLio: game ShowNamesZoom = " + __instance.m_showNamesZoom
            + (Plugin.NamesZoom.Value > 0f ? " -> " + Plugin.NamesZoom.Value : " (kept)"));
        if (Plugin.NamesZoom.Value > 0f) __instance.m_showNamesZoom = Plugin.NamesZoom.Value;
    }

    // Stamp our glyphs when the large map opens.
    [HarmonyPatch(typeof(Minimap), "SetMapMode")]
    [HarmonyPostfix]
    private static void SetMapMode(Minimap __instance, Minimap.MapMode mode) {
        if (mode == Minimap.MapMode.Large) Picker.Ensure(__instance);
    }

    // The vanilla panel replaced a pending placement; release the adoption
    // and the highlight so nothing stays open.
    [HarmonyPatch(typeof(Minimap), "SelectIcon")]
    [HarmonyPostfix]
    private static void SelectIcon() {
        // Picker.SelfSelect keeps the pending choice when the icon selection is the picker's own.
        if (!Picker.SelfSelect) {
            Pins.Pending = null;
            Picker.Highlight(null);
        }
    }

    /// <summary>
    /// Placing stays true only while ShowPinNameInput runs, and AddPin tests it to tell an
    /// input-placed pin from any other.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "ShowPinNameInput")]
    [HarmonyPrefix]
    private static void NameInputPre() { Pins.Placing = true; }

    [HarmonyPatch(typeof(Minimap), "ShowPinNameInput")]
    [HarmonyPostfix]
    private static void NameInputPost(Minimap __instance) {
        // The flag is cleared before the try, so a failure while prefilling cannot leave it set.
        Pins.Placing = false;
        // Prefill the name and move the caret to its end.
        try {
            if (Pins.Pending != null && Plugin.PrefillName.Value && __instance.m_nameInput != null) {
                __instance.m_nameInput.text = Plugin.LabelOf(Pins.Pending);
                // For example, a 5-character label puts the caret at 5, so typing appends to it.
                __instance.m_nameInput.caretPosition = __instance.m_nameInput.text.Length;
            }
        } catch { }
    }

    // On every created pin: adopt our pending choice, or reapply a saved
    // glyph by position or name.
    [HarmonyPatch(typeof(Minimap), "AddPin")]
    [HarmonyPostfix]
    private static void AddPin(Minimap.PinData __result, Vector3 pos, string name, bool save, long ownerID) {
        if (__result == null) return;
        try {
            if (Pins.Placing && Pins.Pending != null) {
                // Remembering the pending key by position lets a later AddPin or Restore find it
                // again.
                Pins.Apply(__result, Pins.Pending);
                Pins.Remember(pos, Pins.Pending);
                return;
            }
            // Only saved pins owned locally (owner 0) get a stored glyph back. Pins from others or
            // unsaved ones keep the vanilla icon.
            if (!save || ownerID != 0) return;
            string key;
            // Position match wins; the name-derived key is the fallback, and a null key leaves
            // the pin untouched.
            if (!Pins.Saved(Player.m_localPlayer).TryGetValue(Pins.PosKey(pos), out key)) key = Pins.LabelKey(name);
            if (key != null) Pins.Apply(__result, key);
        } catch (System.Exception e) { Plugin.Log.LogWarning("TorreLio pin: " + e.Message); }
    }

    // Forget the saved glyph of a removed pin.
    [HarmonyPatch(typeof(Minimap), "RemovePin", typeof(Minimap.PinData))]
    [HarmonyPrefix]
    private static void RemovePin(Minimap.PinData pin) {
        try {
            if (pin != null && Pins.Applied.TryGetValue(pin, out _)) {
                Player p = Player.m_localPlayer;
                var store = Pins.Saved(p);
                // The store is written back only when a position entry was actually removed.
                if (store.Remove(Pins.PosKey(pin.m_pos))) Pins.Store(p, store);
            }
        } catch { }
    }

    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    [HarmonyPostfix]
    private static void UpdatePins(Minimap __instance) {
        try {
            var pins = Fields.Pins(__instance);
            if (pins == null) return;
            if (!Pins.Restored) Pins.Restore(pins);
            bool large = (__instance.m_mode == Minimap.MapMode.Large);
            // For example, m_pinSizeLarge 32 with PinScale 1.5 gives 48.
            float baseSize = (large ? __instance.m_pinSizeLarge : __instance.m_pinSizeSmall) * Plugin.PinScale.Value;
            for (int i = 0; i < pins.Count; i++) {
                var pin = pins[i];
                // Pins without an icon element or an applied key are left untouched. So are keys
                // with no loaded sprite in the next check.
                if (pin == null || pin.m_iconElement == null || !Pins.Applied.TryGetValue(pin, out string key)) continue;
                if (!Plugin.Sprites.TryGetValue(key, out Sprite sprite)) continue;

                // Each field is assigned only when it differs, which avoids re-setting an
                // unchanged sprite every refresh.
                if (pin.m_icon != sprite) pin.m_icon = sprite;
                if (pin.m_iconElement.sprite != sprite) pin.m_iconElement.sprite = sprite;
                // Own pins follow the theme palette.
                if (pin.m_ownerID == 0)
                    pin.m_iconElement.color = (Plugin.HoverTint.Value && pin == Names.Hovered) ? Plugin.Gold : Plugin.Ink;
                // Double-size pins keep the size the game gave them.
                if (pin.m_uiElement != null && !pin.m_doubleSize) { pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, baseSize); pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, baseSize); }
            }
            // Names and Players update on every refresh, while the picker only updates while the
            // large map is shown.
            Names.Tick(__instance);
            Players.Tick(__instance);
            if (large) Picker.Tick();
        } catch (System.Exception e) { Plugin.Log.LogWarning("TorreLio update: " + e.Message); }
    }
}
