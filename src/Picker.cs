using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TorreLio
{
    /// <summary>
    /// A panel of pin-type buttons placed beside the vanilla selection row.
    ///
    ///   • it is purely a set of buttons; Minimap.SelectIcon IS the switch — the
    ///     mod never re-implements a type Valheim could change under it;
    ///   • it clones vanilla’s own selection arrows, so every code path that reads
    ///     Minimap.selectedType (Add Pin, Ping, right-click) already uses the pick.
    /// </summary>
    internal static class Picker
    {
        /// <summary>
        /// One button GameObject per type that had a sprite; index-aligned with s_rings, so both
        /// lists are always cleared and filled together.
        /// </summary>
        static readonly List<GameObject> s_buttons = new List<GameObject>();
        /// <summary>
        /// A null entry means no glow sprite was found; Tick and Highlight both test for null
        /// before use.
        /// </summary>
        static readonly List<Image> s_rings = new List<Image>(); // gold glow behind the selected button (per-icon glow plate)
        /// <summary>
        /// Index into s_buttons of the highlighted type, or -1 when nothing of ours is selected.
        /// </summary>
        static int s_selected = -1;
        /// <summary>
        /// The Minimap the current buttons were built for; a different instance triggers a rebuild.
        /// </summary>
        static Minimap s_builtFor;
        static RectTransform s_panel;

        /// <summary>True while SelectIcon is being called by US — the SelectIcon
        /// patch must not clear the pending glyph the player just picked.</summary>
        internal static bool SelfSelect;

        internal static void Ensure(Minimap map)
        {
            if (!Plugin.PickerOn.Value || map == null) return;
            // Building runs once per map instance, so Ensure is cheap enough to call every frame.
            if (s_builtFor == map) return;

            try
            {
                // Old buttons are destroyed before rebuilding so a new map never shows two panels.
                foreach (var g in s_buttons) if (g != null) Object.Destroy(g);
                s_buttons.Clear();
                s_rings.Clear();
                if (s_panel != null) Object.Destroy(s_panel.gameObject);

                var a = map.m_selectedIcon0;
                var b = map.m_selectedIcon1;
                // Without the vanilla row there is nothing to clone or align to, so nothing is
                // built.
                if (a == null || a.transform.parent == null) return;
                var barGo = a.transform.parent;     // the vanilla row; we borrow its parent and its cell pitch
                var parent = barGo.parent;
                var barRt = barGo as RectTransform;
                if (barRt == null) return;

                // the real pitch — never assumed, never trusted from a single gap
                var step = new Vector2(0f, -40f);
                // The pitch is the offset between the first two vanilla cells; -40 vertical is
                // kept when the second cell is missing or lies on the first.
                if (b != null && b.transform.parent is RectTransform rtB)
                {
                    var d = rtB.anchoredPosition - barRt.anchoredPosition;
                    // A gap under 1 unit is rejected so that step / pitch below cannot divide by
                    // zero or yield a NaN direction.
                    if (d.sqrMagnitude >= 1f) step = d;     // never divide by zero
                }
                var pitch = step.magnitude;
                var dir = step / pitch;

                // The ends of the vanilla row, projected on its own axis.
                var first = barRt.anchoredPosition;
                var axisCount = 0;
                // Every vanilla cell that shares the row's parent is projected on the axis; the
                // smallest projection becomes the start of the row.
                foreach (var im in new[] { map.m_selectedIcon0, map.m_selectedIcon1, map.m_selectedIcon2,
                                           map.m_selectedIcon3, map.m_selectedIcon4,
                                           map.m_selectedIconDeath, map.m_selectedIconBoss, map.m_selectedIconPing })
                {
                    var m = im != null ? im.transform.parent as RectTransform : null;
                    if (m == null || m.parent != parent) continue;
                    axisCount++;
                    if (Vector2.Dot(m.anchoredPosition - first, dir) < 0f) first = m.anchoredPosition;
                }
                var last = first;
                // The end is searched only among the five ordinary pin types, so the death, boss
                // and ping cells never extend it.
                foreach (var im in new[] { map.m_selectedIcon0, map.m_selectedIcon1, map.m_selectedIcon2,
                                           map.m_selectedIcon3, map.m_selectedIcon4 })
                {
                    var m = im != null ? im.transform.parent as RectTransform : null;
                    if (m == null || m.parent != parent) continue;
                    if (Vector2.Dot(m.anchoredPosition - last, dir) > 0f) last = m.anchoredPosition;
                }

                // which way its bar runs on the screen
                var horiz = Mathf.Abs(step.y) >= Mathf.Abs(step.x);

                // The clamp keeps buttons between 40% and 100% of a vanilla cell; at a 40 pitch
                // and scale 0.7, cell is 28.
                var scale = Mathf.Clamp(Plugin.PickerScale.Value, 0.4f, 1f);
                var cell = pitch * scale;
                var gap = 6f;
                // At least one column, so the row count below never divides by zero.
                var cols = Mathf.Max(1, Plugin.PickerColumns.Value);
                var n = Plugin.Types.Length;
                // Ceiling division: 10 types in 3 columns give 4 rows.
                var rows = (n + cols - 1) / cols;

                var across = new Vector2(1f, 0f);   // column direction
                var down = new Vector2(0f, 1f);     // row direction
                Vector2 anchor;                     // spot of the grid's reference corner
                if (horiz)
                {
                    // LEFT bar → column extends right; RIGHT bar (docked small map)
                    // → anchor on the right and grow left.
                    var docked = barRt.anchoredPosition.x >= 0f || barRt.anchorMin.x > 0.5f;
                    var columnStart = last - dir * (pitch * 0.5f);
                    var sideGap = pitch * 0.75f;
                    var cx = docked ? first.x - pitch * 0.5f - sideGap - cell * 0.5f
                                    : first.x + pitch * 0.5f + sideGap + (cols - 0.5f) * cell;
                    anchor = new Vector2(cx, columnStart.y + gap + cell * 0.5f);
                }
                else
                {
                    // BOTTOM bar → grow upward, starting just above it
                    var under = first + down * (pitch * 0.5f);
                    // Below a horizontal bar the grid starts half a pitch left of the first cell
                    // and extends cols cells to the right of it.
                    anchor = new Vector2(first.x - pitch * 0.5f + (cols - 0.5f) * cell,
                                         under.y + gap + cell * 0.5f);
                }
                // The user offset is added last, so it shifts the whole grid without changing its
                // layout.
                anchor += new Vector2(Plugin.PickerX.Value, Plugin.PickerY.Value);

                // The anchor is the last column of the top row; topLeft steps back cols - 1 cells
                // and up rows - 1 cells from it.
                var topLeft = anchor - across * (cell * (cols - 1)) + down * (cell * (rows - 1));

                var pgo = new GameObject("TorreLioPanel", typeof(RectTransform), typeof(Image));
                pgo.transform.SetParent(parent, false);
                pgo.transform.SetAsFirstSibling();           // behind the collider and the buttons; interaction unaffected
                s_panel = pgo.GetComponent<RectTransform>();
                s_panel.anchorMin = barRt.anchorMin;
                s_panel.anchorMax = barRt.anchorMax;
                s_panel.pivot = barRt.pivot;
                // Centring the backing halfway between the two corner cells with a size of cols by
                // rows cells plus 8 leaves a 4-unit margin on every side.
                s_panel.anchoredPosition = (topLeft + anchor) * 0.5f;
                s_panel.sizeDelta = new Vector2(cell * cols + 8f, cell * rows + 8f);
                var pimg = pgo.GetComponent<Image>();
                pimg.color = new Color(0.05f, 0.06f, 0.08f, 0.78f);
                // The backing ignores raycasts, so clicks still reach the map and the buttons.
                pimg.raycastTarget = false;

                // Glyph discs come from the shared sprite registry — no disc assets, no styling.
                Plugin.Sprites.TryGetValue("glow", out var glowSprite);

                for (var i = 0; i < n; i++)
                {
                    var entry = Plugin.Types[i];
                    // A type without a registered sprite gets no button, so button indices need
                    // not match Plugin.Types indices.
                    if (!Plugin.Sprites.TryGetValue(entry.key, out var sprite)) continue;

                    // A scaled CLONE of the vanilla arrow: vanilla look, zero hit-testing of its own.
                    var go = Object.Instantiate(barGo.gameObject, parent);
                    go.name = "TorreLio_" + entry.key;
                    var rt = go.transform as RectTransform;
                    var col = i % cols;
                    var row = i / cols;
                    // Columns run along +x and rows downward, with topLeft as cell (0,0).
                    var p = topLeft + across * (cell * col) - down * (cell * row);
                    rt.anchoredPosition = p;
                    // The child loop that follows walks backwards because Destroy is deferred
                    // while childCount is read.
                    rt.sizeDelta = barRt.sizeDelta * scale;
                    // The clone's children are its source's; none of them belong on a picker button.
                    for (var c = rt.childCount - 1; c >= 0; c--) Object.Destroy(rt.GetChild(c).gameObject);

                    // The glow plate behind the button; shown only while this type is selected.
                    Image ring = null;
                    if (glowSprite != null)
                    {
                        var g = new GameObject("glow", typeof(RectTransform), typeof(Image));
                        var grt = g.GetComponent<RectTransform>();
                        grt.SetParent(rt, false);
                        grt.SetAsFirstSibling();                   // behind the arrow
                        grt.anchorMin = grt.anchorMax = new Vector2(0.5f, 0.5f);
                        grt.anchoredPosition = Vector2.zero;
                        // The glow is 1.9 times the button so it shows around the arrow and not
                        // only behind it.
                        grt.sizeDelta = rt.sizeDelta * 1.9f;
                        ring = g.GetComponent<Image>();
                        ring.sprite = glowSprite;
                        ring.color = Plugin.Gold;
                        ring.raycastTarget = false;
                        // It starts hidden; Highlight turns it on only for the selected type.
                        ring.enabled = false;
                    }

                    var img = go.GetComponent<Image>();
                    if (img != null)
                    {
                        img.sprite = sprite;
                        img.color = Plugin.Paper;
                        img.type = Image.Type.Simple;
                        img.preserveAspect = true;
                    }

                    var btn = go.GetComponent<Button>();
                    if (btn != null)
                    {
                        // A new event replaces the onClick listeners copied from the vanilla
                        // arrow, so a click never also runs the vanilla selection for that cell.
                        btn.onClick = new Button.ButtonClickedEvent();
                        // The key is copied into a local so each lambda captures its own type and
                        // not the loop's last entry.
                        var key = entry.key;
                        btn.onClick.AddListener(() => Pick(map, key));
                    }
                    var tip = go.GetComponent<UITooltip>();
                    if (tip != null) tip.m_text = entry.label;   // our ordinary game tooltip system names the arrow

                    // A button and its ring are added together so s_buttons[i] and s_rings[i]
                    // always match.
                    s_buttons.Add(go);
                    s_rings.Add(ring);
                }

                // Set only after everything is built; until then, an early return leaves the next
                // call to retry.
                s_builtFor = map;
                Plugin.Log.LogInfo("TorreLio picker: " + s_buttons.Count + " glyphs, " + cols + "x" + rows +
                                   ", cell " + cell + ", " + (horiz ? "column" : "row") + " bar '" + parent.name +
                                   "' first " + first + " last " + last +
                                   " (vanilla " + axisCount + ")");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("TorreLio picker: " + e);
                // Marking the map as built even after an error stops a broken layout from throwing
                // and logging every frame.
                s_builtFor = map;   // do not hammer every frame on a bad layout
            }
        }

        /// <summary>Breathes the selected button’s glow plate — gold reads against any map colour.</summary>
        internal static void Tick()
        {
            // Checks the index range and a null ring, since Reset or a glow-less build can leave
            // s_selected without a ring.
            if (s_selected < 0 || s_selected >= s_rings.Count || s_rings[s_selected] == null) return;
            // Alpha swings between 0.55 and 0.90 about every 1.25 s, on unscaled time so a paused
            // game still animates.
            var a = 0.55f + 0.35f * Mathf.PingPong(Time.unscaledTime * 1.6f, 1f);
            s_rings[s_selected].color = new Color(Plugin.Gold.r, Plugin.Gold.g, Plugin.Gold.b, a);
        }

        static void Pick(Minimap map, string key)
        {
            // Set before SelectIcon so the pending type is in place for anything that selection
            // triggers.
            Pins.Pending = key;           // the very next pin Valheim creates becomes this type

            // The flag is cleared in finally, so an exception inside SelectIcon cannot leave it
            // stuck on.
            SelfSelect = true;
            try { Traverse.Create(map).Method("SelectIcon", Plugin.BaseOf(key)).GetValue(); }
            finally { SelfSelect = false; }

            // SelectIcon(a) hides every OTHER selection indicator but not `a`’s own.
            // Clearing it is what leaves exactly one ring on the bar — ours, below.
            var icons = Traverse.Create(map).Field("m_selectedIcons").GetValue<Dictionary<Minimap.PinType, Image>>();
            // Reads the base type's own indicator and hides it, so only our glow marks the
            // selection.
            if (icons != null && icons.TryGetValue(Plugin.BaseOf(key), out var own) && own != null) own.enabled = false;

            Highlight(key);
        }

        internal static void Highlight(string key)
        {
            s_selected = -1;
            for (var i = 0; i < s_buttons.Count; i++)
            {
                // Matching is by the GameObject name given at build time; a null key clears every
                // highlight.
                var on = key != null && s_buttons[i] != null && s_buttons[i].name == "TorreLio_" + key;
                if (on) s_selected = i;
                if (s_rings[i] != null) s_rings[i].enabled = on;
                var img = s_buttons[i] != null ? s_buttons[i].GetComponent<Image>() : null;
                if (img != null) img.color = on ? Color.white : Plugin.Paper;   // WHITE face, paper otherwise
            }
        }

        /// <summary>Reload can re-create the display object; the buttons must follow it.</summary>
        internal static void Reset()
        {
            // The old buttons and panel stay listed, so the next Ensure destroys them before it
            // rebuilds; after a layout change they are still on screen.
            s_builtFor = null;
            s_selected = -1;
        }
    }
}
