/*
 * Host example: does the loader's and the game's part, so that the plug-in runs outside the game.
 * It loads the plug-in DLLs named on the command line (TorreLio.dll when none is) from its own
 * folder as the loader does, builds the game's screen from the stand-ins, starts the map, spawns
 * the player with the pins of profile.txt, then reads one command a line (see README) and runs a
 * frame after each. On end of input or "quit" it writes profile.txt back. config/ and profile.txt
 * live in the working folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TorreLio
{
    public static class Host
    {
        const float Step = 0.1f;
        const string Profile = "profile.txt";
        static readonly List<BaseUnityPlugin> s_plugins = new List<BaseUnityPlugin>();
        static readonly Dictionary<Sprite, string> s_glyphs = new Dictionary<Sprite, string>();
        static Minimap s_map;
        static Transform s_gui, s_column;

        public static void Main(string[] args)
        {
            foreach (string dll in args.Length > 0 ? args : new[] { "TorreLio.dll" })
                s_plugins.AddRange(Load(Path.Combine(AppContext.BaseDirectory, dll)));
            Build();
            PlayerLoop.Frame(Step);
            new GameObject("Player", typeof(Player));
            if (File.Exists(Profile))
                foreach (string line in File.ReadAllLines(Profile))
                {
                    string[] f = line.Split('\t');
                    if (f[0] == "data") Player.m_localPlayer.m_customData[f[1]] = f[2];
                    else s_map.AddPin(new Vector3(Num(f[1]), 0f, Num(f[2])), Enum.Parse<Minimap.PinType>(f[3]), f[5], true, bool.Parse(f[4]));
                }
            string command;
            while ((command = Console.ReadLine()) != null && command.Trim() != "quit")
            {
                Console.WriteLine("> " + command);
                try { Do(command.Trim()); }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
                { Console.WriteLine("? " + e.Message + " (see README for the commands)"); }
                PlayerLoop.Frame(Step);
            }
            var lines = new List<string>();
            foreach (KeyValuePair<string, string> kv in Player.m_localPlayer.m_customData) lines.Add("data\t" + kv.Key + "\t" + kv.Value);
            foreach (Minimap.PinData p in PinList("m_pins"))
                if (p.m_save && p.m_ownerID == 0) lines.Add(string.Join("\t", "pin", Num(p.m_pos.x), Num(p.m_pos.z), p.m_type, p.m_checked, p.m_name));
            File.WriteAllLines(Profile, lines);
        }

        /// <summary>As the loader does: each [BepInPlugin] class of the DLL added to a GameObject, so its Awake runs.</summary>
        public static List<BaseUnityPlugin> Load(string dll)
        {
            var loaded = new List<BaseUnityPlugin>();
            // Each call makes its own manager GameObject, so every DLL gets a separate one; the
            // BepInEx chainloader puts all plug-ins on a single manager object.
            var manager = new GameObject("BepInEx_Manager");
            // Plug-in classes are added in the order reflection lists them. There is no
            // BepInDependency ordering, dependency check or BepInProcess filter, all of which the
            // BepInEx chainloader applies before it creates plug-ins.
            foreach (Type t in Assembly.LoadFrom(dll).GetTypes())
                if (t.GetCustomAttribute<BepInPlugin>() != null)
                {
                    loaded.Add((BaseUnityPlugin)manager.AddComponent(t));
                    // Only for show: which sprites are the plug-in's own glyphs.
                    if (t.GetField("Sprites", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) is Dictionary<string, Sprite> glyphs)
                        foreach (KeyValuePair<string, Sprite> kv in glyphs) s_glyphs[kv.Value] = kv.Key;
                }
            return loaded;
        }

        /// <summary>The game's screen: canvas, map with its small and large parts, icon column, name box.</summary>
        static void Build()
        {
            s_gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas)).transform;
            s_map = Child("Minimap", s_gui, 0, 0).gameObject.AddComponent<Minimap>();
            s_map.m_smallRoot = Child("SmallMap", s_map.transform, 1760, 920).gameObject;
            s_map.m_pinRootSmall = Child("pins", s_map.m_smallRoot.transform, 0, 0);
            s_map.m_largeRoot = Child("LargeMap", s_map.transform, 960, 540).gameObject;
            s_map.m_pinRootLarge = Child("pins", s_map.m_largeRoot.transform, 0, 0);
            s_column = Child("IconPanel", s_map.m_largeRoot.transform, 880, 200);
            var marks = new Image[8];
            for (int i = 0; i < marks.Length; i++)
            {
                var type = (Minimap.PinType)i;
                RectTransform cell = Child(type.ToString(), s_column, 0, -40 * i, typeof(Image), typeof(Button), typeof(UITooltip));
                cell.sizeDelta = new Vector2(36f, 36f);
                cell.GetComponent<UITooltip>().m_text = type.ToString();
                cell.GetComponent<Button>().onClick.AddListener(() => s_map.SelectIcon(type));
                marks[i] = Child("selected", cell, 0, 0, typeof(Image)).GetComponent<Image>();
            }
            s_map.m_selectedIcon0 = marks[0]; s_map.m_selectedIcon1 = marks[1]; s_map.m_selectedIcon2 = marks[2];
            s_map.m_selectedIcon3 = marks[3]; s_map.m_selectedIcon4 = marks[4]; s_map.m_selectedIconDeath = marks[5];
            s_map.m_selectedIconBoss = marks[6]; s_map.m_selectedIconPing = marks[7];
            s_map.m_nameInput = Child("PinNameInput", s_gui, 960, 300, typeof(InputField)).GetComponent<InputField>();
            s_map.m_nameInput.gameObject.SetActive(false);
            new GameObject("MessageHud", typeof(MessageHud));
            s_map.SetMapMode(Minimap.MapMode.Small);
        }

        static RectTransform Child(string name, Transform parent, float x, float y, params Type[] components)
        {
            var types = new List<Type>(components) { typeof(RectTransform) };
            var rt = (RectTransform)new GameObject(name, types.ToArray()).transform;
            rt.SetParent(parent, false);
            rt.anchoredPosition = new Vector2(x, y);
            return rt;
        }

        static void Do(string command)
        {
            string[] w = command.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
            switch (w.Length > 0 ? w[0] : "")
            {
                case "map": s_map.SetMapMode(Enum.Parse<Minimap.MapMode>(w[1], true)); break;
                case "click":
                    Button button = Find(s_gui, w[1])?.GetComponent<Button>();
                    if (button == null) Console.WriteLine("? nothing to click named " + w[1]);
                    else button.onClick.Invoke();
                    break;
                case "place": s_map.ShowPinNameInput(World(w[1], w[2])); break;
                case "name":
                    if (w.Length > 1) s_map.m_nameInput.text = command.Substring(5);
                    s_map.OnPinTextEntered();
                    break;
                case "remove":
                    if (!s_map.RemovePin(World(w[1], w[2]), 20f)) Console.WriteLine("? no pin there");
                    break;
                case "check":
                    Minimap.PinData pin = s_map.GetClosestPin(World(w[1], w[2]), 20f);
                    if (pin == null) Console.WriteLine("? no pin there");
                    else pin.m_checked = !pin.m_checked;
                    break;
                case "zoom": s_map.m_largeZoom = Num(w[1]); break;
                case "mouse": Input.mousePosition = new Vector3(Num(w[1]), Num(w[2]), 0f); break;
                case "walk": Player.m_localPlayer.transform.position = World(w[1], w[2]); break;
                case "location": new GameObject(w[1] + "(Clone)", typeof(Location)).transform.position = World(w[2], w[3]); break;
                case "player":
                    List<Minimap.PinData> players = PinList("m_playerPins");
                    Minimap.PinData other = players.Find(p => p.m_name == w[1]);
                    if (other == null) players.Add(other = new Minimap.PinData { m_name = w[1], m_type = Minimap.PinType.Player, m_ownerID = 1 });
                    other.m_pos = World(w[2], w[3]);
                    break;
                case "wait":
                    for (int i = 1; i < Math.Round(Num(w[1]) / Step); i++) PlayerLoop.Frame(Step);
                    break;
                case "set":
                    ConfigEntryBase entry = s_plugins.ConvertAll(p => p.Config[w[1], w[2]]).Find(e => e != null);
                    if (entry == null) Console.WriteLine("? no setting [" + w[1] + "] " + w[2]);
                    else entry.SetSerializedValue(w.Length > 3 ? w[3] : "");
                    break;
                case "show": Show(); break;
                default: Console.WriteLine("? unknown command (see README for the commands)"); break;
            }
        }

        /// <summary>The screen as text: map, pins, other players, the icon column and what lies beside it, the selection and the name box.</summary>
        static void Show()
        {
            Console.WriteLine("map " + s_map.m_mode + " zoom " + Num(s_map.m_largeZoom) + ", names below " + Num(s_map.m_showNamesZoom));
            foreach (Minimap.PinData p in PinList("m_pins")) Console.WriteLine("pin " + Describe(p) + (p.m_checked ? " checked" : ""));
            foreach (Minimap.PinData p in PinList("m_playerPins")) Console.WriteLine("player " + Describe(p));
            var on = new List<string>();
            for (int i = 0; i < s_column.childCount; i++)
            {
                var c = (RectTransform)s_column.GetChild(i);
                string line = "ui " + c.name + " at " + Xy(c.position) + " size " + Num(c.sizeDelta.x) + "x" + Num(c.sizeDelta.y);
                UITooltip tip = c.GetComponent<UITooltip>();
                if (tip != null) line += " tip '" + tip.m_text + "'";
                for (int k = 0; k < c.childCount; k++)
                {
                    Image image = c.GetChild(k).GetComponent<Image>();
                    if (c.GetChild(k).name == "selected" && image.enabled) on.Add(c.name);
                    if (c.GetChild(k).name == "glow") line += " glow " + (image.enabled ? "on " : "off ") + Num(image.color.a);
                }
                if (c.name.StartsWith("TorreLio_") && Hex(c.GetComponent<Image>().color) == "FFFFFFFF") line += " highlighted";
                Console.WriteLine(line);
            }
            Console.WriteLine("selected " + s_map.m_selectedType + ", indicators on: " + (on.Count > 0 ? string.Join(" ", on) : "none"));
            Console.WriteLine("namebox " + (s_map.m_nameInput.gameObject.activeSelf ? "open '" + s_map.m_nameInput.text + "'" : "closed"));
        }

        static string Describe(Minimap.PinData p)
        {
            string s = "'" + p.m_name + "' at " + Num(p.m_pos.x) + "," + Num(p.m_pos.z);
            if (p.m_uiElement == null) return s + " (not drawn yet)";
            Sprite sprite = p.m_iconElement.sprite;
            string look = sprite != null && s_glyphs.TryGetValue(sprite, out string key) ? key : sprite != null ? sprite.name : p.m_type.ToString();
            return s + " screen " + Xy(p.m_uiElement.position) + " sprite " + look + " colour " + Hex(p.m_iconElement.color) +
                " size " + Num(p.m_uiElement.sizeDelta.x) + " name " + (p.m_NamePinData.PinNameGameObject.activeSelf ? "shown" : "hidden") +
                " " + Hex(p.m_NamePinData.PinNameText.color);
        }

        static List<Minimap.PinData> PinList(string field) => Traverse.Create(s_map).Field(field).GetValue<List<Minimap.PinData>>();

        static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
                if (Find(t.GetChild(i), name) is Transform hit) return hit;
            return null;
        }

        static Vector3 World(string x, string z) => new Vector3(Num(x), 0f, Num(z));
        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static string Num(float f) => Math.Round(f, 2).ToString(CultureInfo.InvariantCulture);
        static string Xy(Vector3 v) => Num(v.x) + "," + Num(v.y);
        static string Hex(Color c) =>
            string.Concat(Array.ConvertAll(new[] { c.r, c.g, c.b, c.a }, f => ((int)Math.Round(Math.Clamp(f, 0f, 1f) * 255f)).ToString("X2")));
    }
}
