using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TorreLio
{
    /// <summary>
    /// Display-only name handling on the large map. The pin nearest the cursor,
    /// within a screen-scaled radius, is the hovered pin and always shows its name.
    /// Then: shown names are taken greedily, checked pins first, and anything
    /// overlapping an already-shown one is hidden.
    /// </summary>
    internal static class Names
    {
        /// <summary>
        /// Screen rects of the names kept this frame; cleared at each Tick and reused to avoid
        /// allocation.
        /// </summary>
        static readonly List<Rect> s_taken = new List<Rect>(64);
        static readonly Vector3[] s_corners = new Vector3[4];
        internal static Minimap.PinData Hovered;
        static Camera s_cam;
        static bool s_camLooked;

        // A SCREEN-SPACE OVERLAY canvas has no render camera hanging off it, so
        // RectTransformUtility must be given null there.
        static Camera Cam(Component any)
        {
            // Looked up ONCE and logged once.
            if (s_camLooked) return s_cam;
            // Set even when no canvas is found, so a failed lookup is not retried until ResetCam.
            s_camLooked = true;
            var canvas = any != null ? any.GetComponentInParent<Canvas>() : null;
            if (canvas != null)
            {
                canvas = canvas.rootCanvas;
                s_cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            }
            Plugin.Log.LogInfo("TorreLio: GUI canvas " + (canvas != null ? canvas.renderMode.ToString() : "?") +
                               ", camera " + (s_cam != null ? s_cam.name : "none"));
            return s_cam;
        }

        /// <summary>Forgets the cached camera so the next call looks it up again.</summary>
        internal static void ResetCam()
        {
            s_camLooked = false;
            s_cam = null;
        }

        /// <summary>The per-frame hover check from Plugin.Update, for the map on screen.</summary>
        internal static void HoverTick() { Tick(Minimap.instance); }

        /// <summary>Runs after the map’s own names passes; decides who may show.</summary>
        internal static void Tick(Minimap map)
        {
            // Hover state is cleared outside the large map so a stale pin is never reported.
            if (map == null || map.m_mode != Minimap.MapMode.Large) { Hovered = null; return; }

            var pins = Fields.Pins(map);
            if (pins == null) return;

            var cam = Cam(map.m_pinRootLarge);
            // The nearest pin to the cursor on SCREEN, within the hover radius.
            Hovered = null;
            if (Plugin.HoverNames.Value)
            {
                var mouse = (Vector2)Input.mousePosition;
                // The radius is given for a 1080-pixel-tall screen; at 2160 a 20 radius becomes 40
                // pixels.
                var limit = Plugin.HoverRadius.Value * (Screen.height / 1080f);
                // Compared squared to skip a square root; shrinking limit to each hit leaves the
                // nearest pin.
                limit *= limit;
                for (var i = 0; i < pins.Count; i++)
                {
                    var pin = pins[i];
                    // Hidden pins are skipped so an off-screen or culled marker can never count as
                    // hovered.
                    if (pin == null || pin.m_uiElement == null || !pin.m_uiElement.gameObject.activeInHierarchy) continue;
                    var d2 = (RectTransformUtility.WorldToScreenPoint(cam, pin.m_uiElement.position) - mouse).sqrMagnitude;
                    if (d2 < limit) { limit = d2; Hovered = pin; }
                }
            }

            s_taken.Clear();
            // The hovered pin always shows; its own rect leads the taken list.
            if (Hovered != null && Hovered.m_NamePinData != null &&
                Hovered.m_NamePinData.PinNameGameObject != null && !string.IsNullOrEmpty(Hovered.m_name))
            {
                Hovered.m_NamePinData.PinNameGameObject.SetActive(true);
                // Hovered goes first, so every other name that overlaps it is hidden.
                s_taken.Add(ScreenRect(Hovered.m_NamePinData.PinNameRectTransform, cam));
            }
            // With de-overlap off, only the hover forcing above happens and vanilla visibility is
            // otherwise kept.
            if (!Plugin.DeOverlap.Value) return;

            // Checked (green) pins get the highest priority; map order is never otherwise touched.
            for (var pass = 0; pass < 2; pass++)
                for (var i = 0; i < pins.Count; i++)
                {
                    var pin = pins[i];
                    if (pin == null || pin == Hovered || pin.m_NamePinData == null) continue;
                    if (pin.m_NamePinData.PinNameGameObject == null) continue;
                    // Pass 0 takes only checked pins and pass 1 only unchecked, so checked names
                    // claim space first.
                    if (pass == 0 != pin.m_checked) continue;

                    var go = pin.m_NamePinData.PinNameGameObject;
                    if (!go.activeSelf) continue;       // vanilla already decided this name has no place (flagged pins)
                    var rect = ScreenRect(pin.m_NamePinData.PinNameRectTransform, cam);
                    var overlap = false;
                    for (var t = 0; t < s_taken.Count; t++)
                        if (s_taken[t].Overlaps(rect)) { overlap = true; break; }
                    // Hidden names are not added to s_taken, so they never block later pins.
                    if (overlap) go.SetActive(false);
                    else s_taken.Add(rect);
                }
        }

        static Rect ScreenRect(RectTransform rt, Camera cam)
        {
            // A zero-size rect far off screen never overlaps a real one.
            if (rt == null) return new Rect(-9999f, -9999f, 0f, 0f);
            rt.GetWorldCorners(s_corners);
            var min = RectTransformUtility.WorldToScreenPoint(cam, s_corners[0]);
            var max = RectTransformUtility.WorldToScreenPoint(cam, s_corners[2]);
            // Min and max are taken per axis in case the projection flips the corners; 2 px
            // horizontal and 1 px vertical padding keep names from touching.
            return Rect.MinMaxRect(Mathf.Min(min.x, max.x) - 2f, Mathf.Min(min.y, max.y) - 1f,
                                   Mathf.Max(min.x, max.x) + 2f, Mathf.Max(min.y, max.y) + 1f);
        }
    }
}
