/*
 * Stand-in for the game's own classes that src/ uses, which can't be had here: the map (Minimap)
 * with its pins, markers, icon selection and name box; the local player; locations; the centre
 * message; tooltips; and the string hash. Written from src/'s callers and the host example's
 * needs. The methods the patches target are NoInlining, so no call can bypass a patch.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    /// <summary>The first eight are the selectable types, in the order of the icon column.</summary>
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Death, Boss, Ping, Player }

    public class PinNameData
    {
        public GameObject PinNameGameObject;
        public RectTransform PinNameRectTransform;
        public Text PinNameText;
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save, m_checked, m_doubleSize;
        public long m_ownerID;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;
    public MapMode m_mode;
    public PinType m_selectedType;
    /// <summary>World metres per screen pixel, over ten; names show while the large zoom is below m_showNamesZoom.</summary>
    public float m_largeZoom = 0.1f, m_smallZoom = 0.1f, m_showNamesZoom = 0.05f;
    public float m_pinSizeSmall = 32f, m_pinSizeLarge = 48f;
    public GameObject m_smallRoot, m_largeRoot;
    public RectTransform m_pinRootSmall, m_pinRootLarge;
    public InputField m_nameInput;
    public Image m_selectedIcon0, m_selectedIcon1, m_selectedIcon2, m_selectedIcon3, m_selectedIcon4,
        m_selectedIconDeath, m_selectedIconBoss, m_selectedIconPing;
    Dictionary<PinType, Image> m_selectedIcons = new Dictionary<PinType, Image>();
    Dictionary<PinType, Sprite> m_icons = new Dictionary<PinType, Sprite>();
    List<PinData> m_pins = new List<PinData>();
    List<PinData> m_playerPins = new List<PinData>();
    /// <summary>Set by AddPin and cleared by UpdatePins; this map redraws every frame anyway.</summary>
    internal bool m_pinUpdateRequired;
    PinData m_namePin;

    void Awake()
    {
        instance = this;
        foreach (PinType t in System.Enum.GetValues(typeof(PinType)))
        {
            Sprite s = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            s.name = t.ToString();
            m_icons[t] = s;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        Image[] marks = { m_selectedIcon0, m_selectedIcon1, m_selectedIcon2, m_selectedIcon3, m_selectedIcon4,
            m_selectedIconDeath, m_selectedIconBoss, m_selectedIconPing };
        for (int i = 0; i < marks.Length; i++) m_selectedIcons[(PinType)i] = marks[i];
        SelectIcon(PinType.Icon0);
    }

    void Update() { UpdatePins(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_smallRoot.SetActive(mode == MapMode.Small);
    }

    /// <summary>Shows the indicator of the selected type and hides the others.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectIcon(PinType type)
    {
        m_selectedType = type;
        foreach (KeyValuePair<PinType, Image> kv in m_selectedIcons) kv.Value.enabled = kv.Key == type;
    }

    /// <summary>A double click on the map: a nameless pin of the selected type, and the name box opened empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPinNameInput(Vector3 pos)
    {
        m_namePin = AddPin(pos, m_selectedType, "", true, false);
        m_nameInput.text = "";
        m_nameInput.gameObject.SetActive(true);
    }

    /// <summary>Enter in the name box: the new pin takes its text.</summary>
    public void OnPinTextEntered()
    {
        if (m_namePin != null) m_namePin.m_name = m_nameInput.text;
        m_namePin = null;
        m_nameInput.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_icon = m_icons[type] };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        m_pins.Remove(pin);
    }

    /// <summary>A right click: removes the own pin nearest pos within radius.</summary>
    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData pin = GetClosestPin(pos, radius);
        if (pin != null) RemovePin(pin);
        return pin != null;
    }

    public PinData GetClosestPin(Vector3 pos, float radius)
    {
        PinData best = null;
        foreach (PinData p in m_pins)
            if (p.m_ownerID == 0 && Vector3.Distance(p.m_pos, pos) < radius && (best == null || Vector3.Distance(p.m_pos, pos) < Vector3.Distance(best.m_pos, pos)))
                best = p;
        return best;
    }

    /// <summary>Every frame: a marker for each pin and each other player under the pin root of the
    /// current mode, placed from the map centre (the local player) and the zoom.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePins()
    {
        m_pinUpdateRequired = false;
        bool large = m_mode == MapMode.Large;
        Vector3 centre = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        foreach (List<PinData> list in new[] { m_pins, m_playerPins })
            foreach (PinData pin in list)
                Draw(pin, large ? m_pinRootLarge : m_pinRootSmall, centre, large ? m_largeZoom : m_smallZoom,
                    large ? m_pinSizeLarge : m_pinSizeSmall, large && m_largeZoom < m_showNamesZoom);
    }

    static void Draw(PinData pin, RectTransform root, Vector3 centre, float zoom, float size, bool names)
    {
        if (pin.m_uiElement == null)
        {
            var go = new GameObject("pin", typeof(RectTransform), typeof(Image));
            var label = new GameObject("name", typeof(RectTransform), typeof(Text));
            label.transform.SetParent(go.transform, false);
            pin.m_uiElement = go.GetComponent<RectTransform>();
            pin.m_iconElement = go.GetComponent<Image>();
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_NamePinData = new PinNameData { PinNameGameObject = label, PinNameRectTransform = label.GetComponent<RectTransform>(), PinNameText = label.GetComponent<Text>() };
        }
        if (pin.m_uiElement.parent != root) pin.m_uiElement.SetParent(root, false);
        pin.m_uiElement.anchoredPosition = new Vector2(pin.m_pos.x - centre.x, pin.m_pos.z - centre.z) / (zoom * 10f);
        if (pin.m_doubleSize) size *= 2f;
        pin.m_uiElement.sizeDelta = new Vector2(size, size);
        pin.m_iconElement.color = Color.white;
        PinNameData n = pin.m_NamePinData;
        n.PinNameText.text = pin.m_name;
        n.PinNameText.color = Color.white;
        // A name's box is as wide as its text, just under the icon.
        n.PinNameRectTransform.sizeDelta = new Vector2(8f * pin.m_name.Length, 16f);
        n.PinNameRectTransform.anchoredPosition = new Vector2(0f, -(size * 0.5f + 10f));
        n.PinNameGameObject.SetActive(names && pin.m_name.Length > 0);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    void Awake() { m_localPlayer = this; }
}

public class Location : MonoBehaviour
{
    static List<Location> s_allLocations = new List<Location>();
    void Awake() { s_allLocations.Add(this); }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    void Awake() { instance = this; }
    public void ShowMessage(MessageType type, string text) { System.Console.WriteLine("[" + type + "] " + text); }
}

public class UITooltip : MonoBehaviour { public string m_text; }

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the characters: the same number for the same text on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h = (int)2166136261;
            foreach (char c in str) h = (h ^ c) * 16777619;
            return h;
        }
    }
}
