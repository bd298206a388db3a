/*
 * Gives access to the map's private pin lists and update flag, and keeps track of which glyph each
 * pin shows. Fields resolves its accessors once and falls back to reflection when an accessor
 * could not be made. Pins turns pin names into glyph keys through a label table built from the
 * settings, and it puts a glyph's sprite on a pin and records the key in a weak table. It also
 * saves the glyph under the rounded pin position in the local player's custom data, so that
 * Restore can reapply it later, with a saved position taking precedence over a name match.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TorreLio
{
    internal static class Fields
    {
        /// <summary>
        /// Created once. When an accessor comes back null, Pins and PlayerPins fall back to a
        /// reflection lookup on every call.
        /// </summary>
        static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> s_pins =
            SafePatch.FieldRef<Minimap, List<Minimap.PinData>>("m_pins", m => Debug.LogWarning("TorreLio: " + m));
        static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> s_playerPins =
            SafePatch.FieldRef<Minimap, List<Minimap.PinData>>("m_playerPins", m => Debug.LogWarning("TorreLio: " + m));
        static readonly AccessTools.FieldRef<Minimap, bool> s_updateRequired =
            SafePatch.FieldRef<Minimap, bool>("m_pinUpdateRequired", m => Debug.LogWarning("TorreLio: " + m));

        internal static List<Minimap.PinData> Pins(Minimap map)
        {
            if (map == null) return null;
            return s_pins != null ? s_pins(map) : Traverse.Create(map).Field("m_pins").GetValue<List<Minimap.PinData>>();
        }
        internal static List<Minimap.PinData> PlayerPins(Minimap map)
        {
            if (map == null) return null;
            return s_playerPins != null ? s_playerPins(map) : Traverse.Create(map).Field("m_playerPins").GetValue<List<Minimap.PinData>>();
        }
        /// <summary>
        /// RequestUpdate does nothing without its accessor and has no reflection fallback, so
        /// callers can check this first.
        /// </summary>
        internal static bool CanRequestUpdate { get { return s_updateRequired != null; } }
        /// <summary>
        /// Writes true straight into the map's own field through the ref; a null map or a missing
        /// accessor does nothing.
        /// </summary>
        internal static void RequestUpdate(Minimap map) { if (s_updateRequired != null && map != null) s_updateRequired(map) = true; }
    }

    internal static class Pins
    {
        /// <summary>
        /// Pin name to glyph key, ignoring case; rebuilt from LabelIcons on every Load.
        /// </summary>
        static readonly Dictionary<string, string> s_labels = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards the SettingChanged subscription, so repeated Load calls, including the handler's
        /// own, add only one handler.
        /// </summary>
        static bool s_hooked;

        internal static void Load()
        {
            s_labels.Clear();
            // Items may be split by commas or semicolons, and empty items are skipped; a null
            // setting counts as empty.
            foreach (string part in (Plugin.LabelIcons.Value ?? "").Split(new char[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                int e = part.IndexOf('=');
                // Skips items with no '=' and items with nothing before it.
                if (e <= 0) continue;
                string label = part.Substring(0, e).Trim(), key = part.Substring(e + 1).Trim();
                // Unknown keys are dropped, and a later item with the same label overwrites an
                // earlier one. For example, "Wreck=wreck, wreck=poi" leaves the label mapped to
                // poi because labels compare ignoring case.
                if (label.Length > 0 && Plugin.IsKey(key)) s_labels[label] = key;
            }
            if (s_hooked) return;
            s_hooked = true;
            Plugin.LabelIcons.SettingChanged += (s, e) => Load();
        }

        internal static string LabelKey(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string key;
            if (s_labels.TryGetValue(name.Trim(), out key)) return key;
            int colon = name.IndexOf(':');
            // Falls back to the text after the first colon, trimmed and with trailing question
            // marks removed: "Dungeon: Troll cave?" looks up "Troll cave" and gives trollcave. A
            // colon at position 0 skips this step.
            if (colon > 0 && s_labels.TryGetValue(name.Substring(colon + 1).Trim().TrimEnd('?'), out key)) return key;
            return null;
        }

        internal static void Apply(Minimap.PinData pin, string key)
        {
            // Does nothing when the key has no loaded sprite, so a pin whose glyph PNG is missing
            // stays as it was.
            if (pin == null || key == null || !Plugin.Sprites.TryGetValue(key, out Sprite sprite)) return;
            pin.m_icon = sprite;
            // Both the pin's stored icon and its on-screen element, when one exists, take the
            // sprite, so an already shown pin changes too.
            if (pin.m_iconElement != null) pin.m_iconElement.sprite = sprite;
            // ConditionalWeakTable.Add throws if the pin is already present, so any earlier key is
            // removed first. The table holds pins weakly, so entries go away once a pin is no
            // longer referenced.
            if (Applied.TryGetValue(pin, out _)) Applied.Remove(pin);
            Applied.Add(pin, key);
        }

        internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Minimap.PinData, string> Applied =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Minimap.PinData, string>();

        // --- persistence: the glyph lives in the player's custom data, keyed by the pin position.
        const string DataKey = "draravo.pins2";
        internal static string Pending;
        internal static bool Placing;
        internal static bool Restored;

        /// <summary>
        /// Rounds x and z to whole units with invariant digits and ignores height: (12.6, 30, -3.4)
        /// gives "13,-3". Two pins that round to the same spot share one saved entry.
        /// </summary>
        internal static string PosKey(Vector3 pos)
        {
            return Mathf.RoundToInt(pos.x).ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                Mathf.RoundToInt(pos.z).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static Dictionary<string, string> Saved(Player p)
        {
            var d = new Dictionary<string, string>(System.StringComparer.Ordinal);
            string data;
            if (p != null && p.m_customData != null && p.m_customData.TryGetValue(DataKey, out data))
                foreach (string part in data.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    // The position key itself contains a comma, so the split is at the last one:
                    // "13,-3,copper" gives key "13,-3" and value "copper". Items with no comma, or
                    // with one at position 0, are ignored.
                    int c = part.LastIndexOf(',');
                    if (c > 0) d[part.Substring(0, c)] = part.Substring(c + 1);
                }
            // Always returns a dictionary, which is empty when there is no player or no saved
            // data.
            return d;
        }

        internal static void Store(Player p, Dictionary<string, string> d)
        {
            if (p == null || p.m_customData == null) return;
            var sb = new System.Text.StringBuilder();
            int cnt = 0;
            // Writes at most 2000 entries in dictionary order, each as x,z,key followed by a
            // semicolon; any further entries are not written.
            foreach (var kv in d) { if (cnt++ >= 2000) break; sb.Append(kv.Key).Append(',').Append(kv.Value).Append(';'); }
            p.m_customData[DataKey] = sb.ToString();
        }

        internal static void Remember(Vector3 pos, string key)
        {
            // Reads, changes and writes back the whole saved string. With no local player, Saved
            // is empty and Store does nothing.
            var p = Player.m_localPlayer;
            var d = Saved(p);
            d[PosKey(pos)] = key;
            Store(p, d);
        }

        internal static void Restore(List<Minimap.PinData> pins)
        {
            var p = Player.m_localPlayer;
            if (p == null || pins == null) return;
            // Set after the player and list checks, so it marks only that a pass ran with a player
            // present.
            Restored = true;
            var saved = Saved(p);
            int n = 0;
            foreach (var pin in pins)
            {
                // Pins owned by someone else (m_ownerID not 0) and pins that already carry a glyph
                // are left alone, so repeated passes do not redo work.
                if (pin == null || pin.m_ownerID != 0 || Applied.TryGetValue(pin, out _)) continue;
                string key;
                // A saved position wins over a name match, so a glyph picked by hand is kept even
                // when the pin's name points to another key.
                if (!saved.TryGetValue(PosKey(pin.m_pos), out key)) key = LabelKey(pin.m_name);
                if (key == null) continue;
                Apply(pin, key);
                n++;
            }
            Plugin.Log.LogInfo("TorreLio: restored glyphs on " + n + " pins (" + saved.Count + " saved, " + pins.Count + " on the map).");
        }
    }
}
