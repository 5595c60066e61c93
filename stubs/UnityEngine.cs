// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI): objects, components and their
// messages (Awake, Update, OnDestroy), a frame clock, maths, colours, materials and plain UI parts.
// Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;
        public virtual string name { get; set; }

        /// <summary>False for null and for a destroyed object, as in Unity.</summary>
        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null) && !exists._destroyed;

        /// <summary>
        /// Destruction happens at once here, with OnDestroy called before the call returns; Unity
        /// defers it to the end of the current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!target) return;
            target._destroyed = true;
            target.OnDestroyed();
        }

        private protected virtual void OnDestroyed() { }
    }

    public class Sprite : Object { }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform => (Transform)Components[0];

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform));
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component on this object and calls its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            if (component is MonoBehaviour behaviour) behaviour.Attach();
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        private protected override void OnDestroyed()
        {
            foreach (var child in transform.Children.ToList()) Destroy(child.gameObject);
            foreach (var component in Components.ToList()) Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored, as objects here have no active state; Unity leaves inactive
        /// children out by default.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>(gameObject.Components.OfType<T>());
            foreach (var child in transform.Children) found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        private protected override void OnDestroyed() => gameObject.Components.Remove(this);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        /// <summary>The direct child with this name, or null.</summary>
        public Transform Find(string childName) => Children.FirstOrDefault(c => c.name == childName);

        /// <summary>A destroyed object leaves its parent's children.</summary>
        private protected override void OnDestroyed()
        {
            SetParent(null);
            base.OnDestroyed();
        }

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.Children.Remove(this);
            parent.Children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition, offsetMin, offsetMax;
    }

    public class Behaviour : Component { }

    public class Canvas : Behaviour { }

    /// <summary>Calls the script messages Awake, Update and OnDestroy by name, as Unity does.</summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        /// <summary>
        /// Only Awake is sent on adding; Unity also sends OnEnable and, before the first Update,
        /// Start, which never run here.
        /// </summary>
        internal void Attach()
        {
            Live.Add(this);
            Message("Awake");
        }

        private void Message(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);

        private protected override void OnDestroyed()
        {
            Live.Remove(this);
            base.OnDestroyed();
            Message("OnDestroy");
        }

        /// <summary>Runs one frame: Update on every live behaviour.</summary>
        public static void RunFrame()
        {
            // Every live behaviour is updated, as there is no enabled flag here; Unity skips
            // disabled behaviours and inactive objects.
            foreach (var behaviour in Live.ToList())
                if (behaviour) behaviour.Message("Update");
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// These read the real clock at each call, so they change within a frame; Unity's
        /// unscaledTime stays fixed for the whole frame.
        /// </summary>
        public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();
        /// <summary>A number from 0 to 1, both included.</summary>
        public static float value => (float)(Source.Next(0, (1 << 24) + 1) / (double)(1 << 24));
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public bool Equals(Color other) => r == other.r && g == other.g && b == other.b && a == other.a;
        public override bool Equals(object other) => other is Color color && Equals(color);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        /// <summary>
        /// Equality here is exact per channel; Unity's Color == allows a tiny difference.
        /// </summary>
        public static bool operator ==(Color left, Color right) => left.Equals(right);
        public static bool operator !=(Color left, Color right) => !left.Equals(right);
        /// <summary>
        /// Unity prints a colour as RGBA(...) with its four channels as numbers; this prints a hex
        /// code.
        /// </summary>
        public override string ToString() => "#" + ColorUtility.ToHtmlStringRGBA(this);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c) =>
            new Color32((byte)Math.Round(Mathf.Clamp01(c.r) * 255f), (byte)Math.Round(Mathf.Clamp01(c.g) * 255f), (byte)Math.Round(Mathf.Clamp01(c.b) * 255f), (byte)Math.Round(Mathf.Clamp01(c.a) * 255f));
    }

    public static class ColorUtility
    {
        /// <summary>Reads "#RGB", "#RRGGBB" and "#RRGGBBAA".</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            string hex = htmlString?.Trim() ?? "";
            if (!hex.StartsWith("#") || !uint.TryParse(hex.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            // Named colours such as red and the four-digit #RGBA form give false here, while Unity
            // accepts both.
            switch (hex.Length)
            {
                case 4: color = new Color32((byte)((v >> 8 & 0xF) * 17), (byte)((v >> 4 & 0xF) * 17), (byte)((v & 0xF) * 17), 255); return true;
                case 7: color = new Color32((byte)(v >> 16), (byte)(v >> 8), (byte)v, 255); return true;
                case 9: color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v); return true;
                default: return false;
            }
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
        }
    }

    /// <summary>A shader's named properties, held as values by property id.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> _properties;
        private readonly HashSet<string> _keywords;
        public Material(string shaderName, params int[] propertyIds)
        {
            name = shaderName;
            _properties = propertyIds.ToDictionary(id => id, id => (object)null);
            _keywords = new HashSet<string>();
        }
        public Material(Material source)
        {
            name = source.name + " (Instance)";
            _properties = new Dictionary<int, object>(source._properties);
            _keywords = new HashSet<string>(source._keywords);
        }
        public bool HasProperty(int nameID) => _properties.ContainsKey(nameID);
        /// <summary>
        /// Setting a property adds it, so HasProperty turns true afterwards; in Unity HasProperty
        /// depends only on the shader.
        /// </summary>
        public void SetColor(int nameID, Color value) => _properties[nameID] = value;
        public void SetFloat(int nameID, float value) => _properties[nameID] = value;
        public float GetFloat(int nameID) => _properties.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }

    public class Button : Behaviour
    {
        public sealed class ButtonClickedEvent
        {
            private readonly List<Action> _listeners = new List<Action>();
            public void AddListener(Action call) => _listeners.Add(call);
            public void Invoke() { foreach (var listener in _listeners.ToList()) listener(); }
        }

        public Graphic targetGraphic { get; set; }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }
}
