/*
 * Starts the add-on: it binds every setting, loads one sprite per glyph key from PNG files beside
 * the plugin, then builds the name-to-glyph table and installs the game patches. The Types table
 * is the one list of glyph keys. The lookup helpers scan it, and the sprite dictionary Sprites is filled
 * from it, so a key without a PNG has no sprite. Each frame, Update drives the automatic pinning
 * and the hover-name checks, and it runs the picker only while the large map is open. Nothing
 * after Awake's early returns runs when the add-on is off or no sprites were found, and Update
 * checks the same two conditions.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TorreLio
{
    [BepInPlugin(Guid, "TorreLio", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "fentetor.draravo.pins";
        public const string Version = "0.1.8";
        /// <summary>
        /// Assigned first in Awake, so the static helpers that log through it have a logger.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> PickerOn;
        internal static ConfigEntry<bool> PrefillName;
        internal static ConfigEntry<bool> HoverNames;
        internal static ConfigEntry<bool> DeOverlap;
        internal static ConfigEntry<bool> AutoPins;
        internal static ConfigEntry<bool> HoverTint;
        internal static ConfigEntry<bool> PlayerColors;
        internal static ConfigEntry<string> PlayerPalette;
        internal static ConfigEntry<string> InkHex;
        internal static ConfigEntry<string> LabelIcons;
        internal static ConfigEntry<string> AutoTypes;
        internal static ConfigEntry<float> PickerScale;
        internal static ConfigEntry<float> PickerX;
        internal static ConfigEntry<float> PickerY;
        internal static ConfigEntry<float> NamesZoom;
        internal static ConfigEntry<float> HoverRadius;
        internal static ConfigEntry<float> AutoRange;
        internal static ConfigEntry<float> PinScale;
        internal static ConfigEntry<int> PickerColumns;
        /// <summary>
        /// Not readonly, because Awake replaces it with the parsed Ink setting. This built-in
        /// colour stays only when that hex fails to parse, since the setting's default differs from
        /// it.
        /// </summary>
        internal static Color Ink = new Color(0.17f, 0.11f, 0.06f);
        internal static readonly Color Paper = new Color(0.89f, 0.85f, 0.75f);
        internal static readonly Color Gold = new Color(0.80f, 0.67f, 0.39f);

        /// <summary>
        /// One row per glyph: the key used in sprite file names, settings and saved data, the label
        /// shown to players, and the vanilla pin type the glyph is based on. KeyList yields keys in
        /// this order, and the lookups below return the first row whose key matches, ignoring case.
        /// </summary>
        internal static readonly (string key, string label, Minimap.PinType baseType)[] Types =
        {
            ("copper",   "Copper",           Minimap.PinType.Icon2),
            ("tin",      "Tin",              Minimap.PinType.Icon2),
            ("silver",   "Silver",           Minimap.PinType.Icon2),
            ("stone",    "Stone",            Minimap.PinType.Icon2),
            ("berries",  "Raspberries",      Minimap.PinType.Icon3),
            ("blueberries", "Blueberries",   Minimap.PinType.Icon3),
            ("mushrooms","Mushrooms",        Minimap.PinType.Icon3),
            ("thistle",  "Thistle",          Minimap.PinType.Icon3),
            ("wreck",    "Shipwreck",        Minimap.PinType.Icon1),
            ("burial",   "Burial chamber",   Minimap.PinType.Icon0),
            ("cave",     "Cave",             Minimap.PinType.Icon0),
            ("trollcave","Troll cave",       Minimap.PinType.Icon0),
            ("crypt",    "Sunken crypt",     Minimap.PinType.Icon0),
            ("frostcave","Frost cave",       Minimap.PinType.Icon0),
            ("mine",     "Infested mine",    Minimap.PinType.Icon0),
            ("tarpit",   "Tar pit",          Minimap.PinType.Icon0),
            ("portal",   "Portal",           Minimap.PinType.Icon4),
            ("base",     "Base",             Minimap.PinType.Icon1),
            ("landing",  "Boat landing",     Minimap.PinType.Icon1),
            ("poi",      "Point of interest",Minimap.PinType.Icon3),
            ("danger",   "Danger",           Minimap.PinType.Icon1),
            ("bear",     "Bear",             Minimap.PinType.Icon1),
            ("fish",     "Fish",             Minimap.PinType.Icon3),
            ("seamonster","Sea monster",     Minimap.PinType.Icon1),
        };

        /// <summary>
        /// Glyph sprites by key, ignoring case, plus the extra "glow" sprite. A key is present only
        /// if its PNG was found, and an empty dictionary keeps the add-on inactive.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<string, Sprite> Sprites =
            new System.Collections.Generic.Dictionary<string, Sprite>(System.StringComparer.OrdinalIgnoreCase);

        void Awake()
        {
            Log = Logger;
            // When this is false, Awake returns right after the Ink parse, so no sprites, patches
            // or label table are loaded.
            Enabled = Config.Bind("Pins", "Enabled", true,
                "Torrelio on. Off = vanilla pins and icon bar (needs a relaunch to go back).");
            InkHex = Config.Bind("Pins", "Ink", "#f4eedd",
                "Colour of the pin glyphs on the map (hex). Paper white by default; #2b1d10 for dark ink.");
            PinScale = Config.Bind("Pins", "PinScale", 0.95f,
                "Size of our glyph pins relative to vanilla pins.");
            // Each comma-separated item maps a pin name to a glyph key; Pins.Load parses it and
            // drops items whose key is not in Types.
            LabelIcons = Config.Bind("Pins", "LabelIcons",
                "Burial chambers=burial, Burial chamber=burial, Sunken crypt=crypt, Troll cave=trollcave, Frost cave=frostcave, Infested mine=mine, " +
                "Dungeon=cave, Tar pit=tarpit, Trader=poi, Point of interest=poi, POI=poi, Shipwreck=wreck, Wreck=wreck, " +
                "Boss altar=danger, Portal=portal, Base=base, Copper=copper, Tin=tin, Silver=silver, Bear=bear, Fish=fish, Fishing=fish, " +
                "Sea monster=seamonster, Serpent=seamonster",
                "Pins whose name is one of these labels get the glyph: Label=key, ... Covers Landmark Sense pins and pins typed by hand. " +
                "Keys: " + string.Join(" ", KeyList()));

            PickerOn = Config.Bind("Picker", "Enabled", true,
                "Show the glyph picker on the big map (left of the vanilla icon column).");
            PickerColumns = Config.Bind("Picker", "Columns", 4, "Columns in the picker grid.");
            PickerX = Config.Bind("Picker", "OffsetX", 0f,
                "Nudge the picker grid right (+) / left (-) in pixels.");
            PickerY = Config.Bind("Picker", "OffsetY", 0f,
                "Nudge the picker grid up (+) / down (-) in pixels.");
            PickerScale = Config.Bind("Picker", "Scale", 0.62f,
                "Picker cell size relative to the vanilla icon buttons (0.4-1).");
            // Each handler sees every change in the config file, so it compares the changed entry
            // with the entry it captured. It rebuilds the picker only for these four layout
            // settings, and the foreach variable is captured fresh for each lambda.
            foreach (ConfigEntryBase e in new ConfigEntryBase[] { PickerColumns, PickerScale, PickerX, PickerY })
                e.ConfigFile.SettingChanged += (o, a) => { if (a.ChangedSetting == e) Picker.Reset(); };
            PrefillName = Config.Bind("Picker", "PrefillName", true,
                "Pre-fill the pin name box with the glyph's label (clear it for a nameless pin).");

            NamesZoom = Config.Bind("Names", "ShowZoom", 0f,
                "Zoom level below which pin names are drawn on the big map (smaller = zoomed in further). 0 = the game's own value (logged at map start).");
            HoverNames = Config.Bind("Names", "Hover", true,
                "Show a pin's name while the mouse is over it, whatever the zoom.");
            HoverRadius = Config.Bind("Names", "HoverRadius", 18f,
                "Mouse distance (screen pixels at 1080p) that counts as over a pin.");
            HoverTint = Config.Bind("Names", "HoverTint", true,
                "Tint the hovered glyph gold.");
            DeOverlap = Config.Bind("Names", "DeOverlap", true,
                "Hide pin names that would draw over another name (hovered and checked pins win).");

            PlayerColors = Config.Bind("Players", "Colors", true,
                "Give every other player's map marker and name its own colour (stable per name, the same on every client).");
            PlayerPalette = Config.Bind("Players", "Palette",
                "#4fc3f7, #81c784, #ffd54f, #ff8a65, #ba68c8, #4db6ac, #f06292, #aed581, #ffb74d, #7986cb",
                "Colours handed out to players (hex, comma separated).");

            AutoPins = Config.Bind("AutoPins", "Enabled", false,
                "Pin dungeons, caves, pits and the trader automatically when you walk up to them.");
            AutoRange = Config.Bind("AutoPins", "Range", 40f,
                "Distance (m) at which an auto-pin is placed.");
            AutoTypes = Config.Bind("AutoPins", "Types",
                "trollcave=trollcave, sunkencrypt=crypt, crypt=burial, mountaincave=frostcave, " +
                "dvergrtownentrance=mine, tarpit=tarpit, vendor=poi, hildir=poi, mistlands_guardtower=danger, goblincamp=danger",
                "Location prefab name (substring, lower case) = pin key, first match wins; order matters (sunkencrypt before crypt).");

            // Parsed once here; a hex that fails to parse leaves the built-in Ink colour.
            if (ColorUtility.TryParseHtmlString(InkHex.Value, out Color ink)) Ink = ink;
            if (!Enabled.Value) { Log.LogInfo("TorreLio off (Pins.Enabled = false)."); return; }
            LoadSprites();
            // With no sprites there is nothing to draw, so the patches are never installed, and
            // Update stays idle because it checks Sprites.Count.
            if (Sprites.Count == 0) { Log.LogWarning("TorreLio: no pin_*.png found beside the DLL; mod disabled for this session."); return; }
            // Built before the patches go in, so name lookups are ready before any patched code
            // can call them.
            Pins.Load();
            Harmony h = new Harmony(Guid);
            // SafePatch gets a callback that writes its messages as warnings.
            SafePatch.Apply(h, typeof(Patches), m => Logger.LogWarning(m));
            Compat.Exploration(h);
            // The logged count leaves out the glow sprite, which is loaded with the glyphs but is
            // not a Types key: with all 24 glyph PNGs and glow present, Sprites.Count is 25 and 24 is
            // logged.
            Log.LogInfo("TorreLio " + Version + " loaded (" + (Sprites.Count - (Sprites.ContainsKey("glow") ? 1 : 0)) + " glyphs).");
        }

        void Update()
        {
            // Enabled is re-read every frame, so switching it off at runtime stops these ticks.
            if (!Enabled.Value || Sprites.Count == 0) return;
            Auto.Tick();
            Names.HoverTick();
            Minimap m = Minimap.instance;
            // Auto and Names tick in every map mode, but the picker ticks only in the large mode.
            if (m != null && m.m_mode == Minimap.MapMode.Large)
                Picker.Tick();
        }

        internal static System.Collections.Generic.IEnumerable<string> KeyList()
        {
            foreach (var t in Types) yield return t.key;
        }

        /// <summary>
        /// Linear scan of Types that ignores case; Pins.Load uses it to reject unknown keys from
        /// settings.
        /// </summary>
        internal static bool IsKey(string k)
        {
            for (int i = 0; i < Types.Length; i++)
                if (string.Equals(Types[i].key, k, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the key itself when it is unknown, so callers always get printable text:
        /// LabelOf("COPPER") gives "Copper" and LabelOf("xyz") gives "xyz".
        /// </summary>
        internal static string LabelOf(string k)
        {
            foreach (var t in Types) if (string.Equals(t.key, k, System.StringComparison.OrdinalIgnoreCase)) return t.label;
            return k;
        }

        /// <summary>
        /// Unknown keys fall back to Icon3 instead of failing: BaseOf("portal") is Icon4 and
        /// BaseOf("xyz") is Icon3.
        /// </summary>
        internal static Minimap.PinType BaseOf(string k)
        {
            foreach (var t in Types) if (string.Equals(t.key, k, System.StringComparison.OrdinalIgnoreCase)) return t.baseType;
            return Minimap.PinType.Icon3;
        }

        void LoadSprites()
        {
            // Looks in the plugin's own folder first, then in its assets subfolder; the first
            // pin_<key>.png found wins.
            string dir = Path.GetDirectoryName(Info.Location);
            string[] dirs = { dir, Path.Combine(dir, "assets") };
            var keys = new System.Collections.Generic.List<string>(KeyList());
            // glow goes through the same file search but is not in Types, so it is added here and
            // stays out of KeyList.
            keys.Add("glow");
            foreach (string key in keys)
            {
                string file = null;
                foreach (string d in dirs)
                {
                    string p = Path.Combine(d, "pin_" + key + ".png");
                    if (File.Exists(p)) { file = p; break; }
                }
                // A missing file only warns and leaves the key out of Sprites, so that glyph has no
                // sprite.
                if (file == null) { Log.LogWarning("missing glyph pin_" + key + ".png"); continue; }
                // LoadImage resizes this 2x2 texture to the PNG's own size, and Clamp stops edge
                // pixels from wrapping around when the sprite is scaled.
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                t.LoadImage(File.ReadAllBytes(file));
                // The sprite spans the whole image with a centred pivot, so a glyph sits centred
                // on its pin position.
                Sprites[key] = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
            }
        }
    }
}
