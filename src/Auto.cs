/*
 * Every two seconds, while auto-pinning is on, scans the game's full list of loaded locations and
 * pins those near the local player whose names match a configured rule. Rules come from
 * "name=type" text, which is parsed once and parsed again only when the config string changes. A
 * location is skipped if any existing pin lies within 25 units of it. Each new pin is styled,
 * remembered and announced on screen. Any exception during a scan is logged as a warning and ends
 * that scan.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TorreLio
{
    /// <summary>
    /// Every two seconds, scans the loaded Location components near the local
    /// player and pins each one whose name matches a configured rule, unless a
    /// pin already sits within 25 m of it.
    /// Config is name=type pairs separated by commas or semicolons (substring
    /// match on the lower-cased location name, first wins).
    /// </summary>
    internal static class Auto
    {
        /// <summary>
        /// Earliest Time.time at which the next scan may run; Tick pushes it 2 seconds ahead before
        /// scanning.
        /// </summary>
        static float s_next;
        static readonly AccessTools.FieldRef<List<Location>> s_all =
            AccessTools.StaticFieldRefAccess<List<Location>>(AccessTools.Field(typeof(Location), "s_allLocations"));
        static List<(string key, string type)> s_map; // lazily parsed; rebuilt on config change
        /// <summary>
        /// Config text that s_map was built from; a string mismatch triggers a rebuild.
        /// </summary>
        static string s_mapSrc;

        internal static void Tick()
        {
            if (!Plugin.AutoPins.Value) return;
            if (Time.time < s_next) return;
            s_next = Time.time + 2f;
            var player = Player.m_localPlayer;
            var map = Minimap.instance;
            if (player == null || map == null) return;
            try
            {
                if (s_map == null || s_mapSrc != Plugin.AutoTypes.Value)
                {
                    s_map = new List<(string key, string type)>();
                    s_mapSrc = Plugin.AutoTypes.Value;
                    foreach (var rule in s_mapSrc.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var eq = rule.IndexOf('=');
                        // Skips a rule with no '=' (-1) or with an empty name before it (0), such
                        // as "=x".
                        if (eq <= 0) continue;
                        var key = rule.Substring(0, eq).Trim().ToLowerInvariant();
                        var type = rule.Substring(eq + 1).Trim();
                        // For example, " Crypt = Dungeon " yields ("crypt", "Dungeon"), kept only
                        // if Plugin.IsKey accepts "Dungeon".
                        if (key.Length > 0 && Plugin.IsKey(type)) s_map.Add((key, type));
                    }
                }

                var all = s_all();
                if (all == null) return;
                var pins = Fields.Pins(map);
                var range = Plugin.AutoRange.Value;
                foreach (var loc in all)
                {
                    if (loc == null) continue;
                    var pos = loc.transform.position;
                    if (Vector3.Distance(pos, player.transform.position) > range) continue;
                    var name = loc.gameObject.name;
                    // Strips the clone suffix, so "Crypt2(Clone)" is matched as "crypt2".
                    var paren = name.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
                    if (paren >= 0) name = name.Substring(0, paren);
                    name = name.ToLowerInvariant();

                    string type = null;
                    // Rules are tried in config order, and the first key contained in the name
                    // wins, so more specific keys should come first.
                    foreach (var rule in s_map)
                        if (name.Contains(rule.key)) { type = rule.type; break; }
                    if (type == null) continue;

                    // A pin of any type within 25 units counts as already marking this location.
                    var exists = false;
                    if (pins != null)
                        foreach (var p in pins)
                            if (p != null && Vector3.Distance(p.m_pos, pos) < 25f) { exists = true; break; }
                    if (exists) continue;

                    var label = Plugin.LabelOf(type);
                    var pin = map.AddPin(pos, Plugin.BaseOf(type), label, true, false);
                    if (pin != null) { Pins.Apply(pin, type); Pins.Remember(pos, type); }
                    if (MessageHud.instance != null)
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, label + " marked on your map");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("TorreLio auto: " + e.Message); }
        }
    }
}
