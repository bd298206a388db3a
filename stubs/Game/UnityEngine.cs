/*
 * Stand-in for the Unity engine (UnityEngine), which can't be had here. Only the members that src/,
 * the game stand-in and the host example call, written plainly from those callers. There is no
 * renderer: a UI object's world position is its screen position in pixels, anchors are kept but
 * not applied, and PlayerLoop.Frame runs one frame of every live MonoBehaviour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
        public static Vector2 operator /(Vector2 a, float f) => new Vector2(a.x / f, a.y / f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public override string ToString() =>
            "(" + x.ToString("F1", CultureInfo.InvariantCulture) + ", " + y.ToString("F1", CultureInfo.InvariantCulture) + ")";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        public bool Overlaps(Rect o) => o.x + o.width > x && o.x < x + width && o.y + o.height > y && o.y < y + height;
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        /// <summary>
        /// Math.Clamp throws when min is above max. Unity's Clamp doesn't throw and checks against
        /// min first.
        /// </summary>
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        /// <summary>Goes from 0 up to length and back down as t grows.</summary>
        public static float PingPong(float t, float length)
        {
            // A negative t gives a negative result here, because % keeps the sign of t. Unity
            // wraps t into range first, so its result stays between 0 and length.
            float m = t % (2f * length);
            return m <= length ? m : 2f * length - m;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Input { public static Vector3 mousePosition { get; set; } }

    public static class Screen { public static int height { get; set; } = 1080; }

    public static class ColorUtility
    {
        /// <summary>Reads #RGB, #RRGGBB and #RRGGBBAA; anything else is false.</summary>
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = default;
            // Unity also reads #RGBA and named colours such as red, where this stub returns false.
            if (html == null || !html.StartsWith("#")) return false;
            string h = html.Substring(1);
            if (h.Length == 3) h = "" + h[0] + h[0] + h[1] + h[1] + h[2] + h[2];
            if (h.Length == 6) h += "FF";
            if (h.Length != 8 || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            color = new Color((v >> 24) / 255f, (v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
            return true;
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity Log] " + message);
    }

    public class Object
    {
        public virtual string name { get; set; }
        internal Object Copy() => (Object)MemberwiseClone();

        /// <summary>A copy of the object with its components and children, put under parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // The copy's MonoBehaviours are never registered here, so they get no Awake and no
            // frames. Unity wakes and updates a copy like any new object.
            GameObject copy = original.Clone();
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            return copy;
        }

        /// <summary>Takes a GameObject out of the scene at once.</summary>
        public static void Destroy(Object obj)
        {
            // Only a GameObject is detached here, and its behaviours keep running; other objects
            // are ignored. Unity removes the object or component after the current update loop,
            // and a destroyed object then compares equal to null.
            if (obj is GameObject go) go.transform.SetParent(null, false);
        }
    }

    public class GameObject : Object
    {
        List<Component> m_components = new List<Component>();
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>A Transform (or RectTransform, when asked for) comes first, then the other components.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(Array.Find(components, typeof(Transform).IsAssignableFrom) ?? typeof(Transform));
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour b) b.Born();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T t) return t;
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public void SetActive(bool value) { activeSelf = value; }

        internal GameObject Clone()
        {
            var go = (GameObject)Copy();
            go.m_components = new List<Component>();
            foreach (Component c in m_components)
            {
                var k = (Component)c.Copy();
                k.gameObject = go;
                go.m_components.Add(k);
            }
            go.transform = (Transform)go.m_components[0];
            go.transform.m_parent = null;
            go.transform.m_children = new List<Transform>();
            foreach (Transform child in transform.m_children) child.gameObject.Clone().transform.SetParent(go.transform, false);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Transform parent => m_parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public Vector3 position
        {
            // Only the parents' offsets are added. Unity also applies each parent's rotation and
            // scale.
            get => m_parent == null ? localPosition : m_parent.position + localPosition;
            set => localPosition = m_parent == null ? value : value - m_parent.position;
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 world = position;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays) position = world;
        }

        public void SetAsFirstSibling()
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(0, this);
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f), sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        /// <summary>Bottom left, top left, top right, bottom right, in screen pixels.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Vector3 min = position - new Vector3(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y, 0f);
            corners[0] = min;
            corners[1] = min + new Vector3(0f, sizeDelta.y, 0f);
            corners[2] = min + new Vector3(sizeDelta.x, sizeDelta.y, 0f);
            corners[3] = min + new Vector3(sizeDelta.x, 0f, 0f);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal) sizeDelta.x = size; else sizeDelta.y = size;
        }
    }

    public class Behaviour : Component { public bool enabled = true; }

    /// <summary>AddComponent runs Awake; each frame runs Start once, then Update.</summary>
    public class MonoBehaviour : Behaviour
    {
        static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        bool m_started;

        internal void Born()
        {
            s_live.Add(this);
            Call("Awake");
        }

        void Call(string method)
        {
            try { GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity Log] " + e.InnerException); }
        }

        internal static void RunFrame()
        {
            // Every registered behaviour runs, whatever its enabled flag or its object's active
            // state. Unity skips disabled behaviours and inactive objects.
            foreach (MonoBehaviour b in s_live.ToArray())
            {
                if (!b.m_started) { b.m_started = true; b.Call("Start"); }
                b.Call("Update");
            }
        }
    }

    public static class PlayerLoop
    {
        /// <summary>Advances the clocks by dt seconds and runs one frame.</summary>
        public static void Frame(float dt)
        {
            Time.time += dt;
            Time.unscaledTime += dt;
            MonoBehaviour.RunFrame();
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        /// <summary>The topmost canvas above this one, or this one.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    root = t.gameObject.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>World is screen here, with or without a camera.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }

        /// <summary>Takes the image's size from its PNG header; no pixels are kept.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only PNG is recognised here. Unity's LoadImage also reads JPG and replaces the
            // texture's pixels.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// Every argument is ignored, so the sprite holds no texture or rect. Unity's sprite refers
        /// to the given area of its texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { name = "" };
    }
}
