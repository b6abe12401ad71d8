// Stand-in for the Unity engine (UnityEngine.dll), which cannot run here. It keeps a scene of
// GameObjects and components in memory, runs MonoBehaviour messages (Awake, OnEnable, OnDisable,
// Update) once a frame when the host calls Engine.Frame, and holds the input the host feeds in for
// that frame. Nothing is rendered. Only the members the plug-in, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum CursorLockMode { None, Locked, Confined }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum SystemLanguage { Chinese = 6, English = 10, German = 15, Japanese = 22, Russian = 30, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42 }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        CapsLock = 301, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    /// <summary>The host's frame loop: runs Update on every active behaviour, then ends the frame.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        public static void Frame(float seconds = 1f / 60f)
        {
            foreach (var go in Objects.ToArray())
                if (go && go.activeInHierarchy)
                    foreach (var c in go.Components.ToArray())
                        if (c is Behaviour b && b && b.enabled) b.Send("Update");
            foreach (var o in PendingDestroy.ToArray()) Object.DestroyImmediate(o);
            PendingDestroy.Clear();
            Input.EndFrame();
            Time.unscaledTime += seconds;
        }

        /// <summary>Keeps a GameObject as an asset (a prefab): out of the scene, copied by Instantiate.</summary>
        public static void MakeAsset(GameObject prefab)
        {
            Objects.Remove(prefab);
            prefab.Persistent = true;
        }

        /// <summary>Unloads the scene: every object not marked DontDestroyOnLoad is destroyed.</summary>
        public static void LoadScene()
        {
            foreach (var go in Objects.ToArray())
                if (go && !go.Persistent && go.transform.parent == null) Object.DestroyImmediate(go);
        }
    }

    public class Object
    {
        internal bool Destroyed;
        public string name { get; set; } = string.Empty;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.Destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Returns only the name, while Unity's Object.ToString adds the type in parentheses.
        /// </summary>
        public override string ToString() => name;

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (Alive(obj) && !Engine.PendingDestroy.Contains(obj)) Engine.PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go)
            {
                // No OnDestroy message is sent to the destroyed behaviours, while Unity sends one.
                foreach (var child in go.transform.Children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (var c in go.Components.ToArray()) DestroyImmediate(c);
                go.Destroyed = true;
                go.transform.SetParent(null);
                Engine.Objects.Remove(go);
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) b.Send("OnDisable");
                c.Destroyed = true;
                if (!(c is Transform)) c.gameObject.Components.Remove(c);
            }
            else obj.Destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.Persistent = true;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            // The copy keeps the source's name unchanged, while Unity appends "(Clone)" to
            // instantiated objects.
            var copy = GameObject.Copy(source, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.Activate();
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }

        /// <summary>Components of type T on active GameObjects, oldest first.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // sortMode is ignored, so results always come in Engine.Objects order and then
            // component order.
            var found = new List<T>();
            foreach (var go in Engine.Objects)
                if (go && go.activeInHierarchy)
                    foreach (var c in go.Components)
                        if (c is T t && c) found.Add(t);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool Persistent;
        bool _active = true;
        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this);
            Components.Add(transform);
            Engine.Objects.Add(this);
            foreach (var type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) Broadcast(value ? "OnEnable" : "OnDisable");
        }

        void Broadcast(string message)
        {
            foreach (var c in Components.ToArray())
                if (c is Behaviour b && b.enabled) b.Send(message);
            foreach (var child in transform.Children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.Broadcast(message);
        }

        /// <summary>A new copy wakes up: Awake on the whole tree, then OnEnable on its active part.</summary>
        internal void Activate()
        {
            Wake();
            if (activeInHierarchy) Broadcast("OnEnable");
        }

        void Wake()
        {
            // Awake reaches every behaviour in the tree, including inactive children, while Unity
            // waits until an object is first active.
            foreach (var c in Components.ToArray()) if (c is Behaviour b) b.Send("Awake");
            foreach (var child in transform.Children.ToArray()) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            if (c is Behaviour b)
            {
                // Awake runs even when the GameObject is inactive, while Unity defers it until the
                // object becomes active.
                b.Send("Awake");
                if (activeInHierarchy && b.enabled) b.Send("OnEnable");
            }
            return c;
        }

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();

        internal static GameObject Copy(GameObject source, Transform parent)
        {
            var copy = new GameObject(source.name) { _active = source._active };
            copy.transform.SetParent(parent);
            foreach (var c in source.Components)
                if (!(c is Transform)) copy.Components.Add(c.Clone(copy));
            foreach (var child in source.transform.Children) Copy(child.gameObject, copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;

        internal void Attach(GameObject owner) { gameObject = owner; name = owner.name; }

        internal Component Clone(GameObject owner)
        {
            // MemberwiseClone is shallow, so lists and other reference fields are shared with the
            // original, while Unity's Instantiate copies serialized fields.
            var c = (Component)MemberwiseClone();
            c.Attach(owner);
            return c;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent(typeof(T));
                if (found != null) return (T)(object)found;
            }
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            // Inactive children are searched too, while Unity's GetComponentInChildren() skips
            // inactive GameObjects by default.
            var found = gameObject.GetComponent(typeof(T));
            if (found != null) return (T)(object)found;
            foreach (var child in transform.Children)
            {
                var inChild = child.GetComponentInChildren<T>();
                if (inChild != null) return inChild;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only stores the flag and sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;

        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a Unity message (Awake, Update, …) declared on this type or a base type.</summary>
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var t = GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            if (method == null || !this) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(GetType().Name + "." + message + ": " + e.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and position is a plain stored value, so reparenting
            // never moves anything.
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in screen pixels of the overlay.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            float x0 = 0f, y0 = 0f, w = Screen.width, h = Screen.height;
            var chain = new List<RectTransform>();
            for (Transform t = this; t is RectTransform rt && t.gameObject.GetComponent<Canvas>() == null; t = t.parent) chain.Insert(0, rt);
            foreach (var rt in chain)
            {
                float ax0 = x0 + rt.anchorMin.x * w, ay0 = y0 + rt.anchorMin.y * h;
                float ax1 = x0 + rt.anchorMax.x * w, ay1 = y0 + rt.anchorMax.y * h;
                float nw = ax1 - ax0 + rt.sizeDelta.x, nh = ay1 - ay0 + rt.sizeDelta.y;
                float px = ax0 + (ax1 - ax0) * rt.pivot.x + rt.anchoredPosition.x;
                float py = ay0 + (ay1 - ay0) * rt.pivot.y + rt.anchoredPosition.y;
                x0 = px - rt.pivot.x * nw; y0 = py - rt.pivot.y * nh; w = nw; h = nh;
            }
            fourCornersArray[0] = new Vector3(x0, y0, 0f);
            fourCornersArray[1] = new Vector3(x0, y0 + h, 0f);
            fourCornersArray[2] = new Vector3(x0 + w, y0 + h, 0f);
            fourCornersArray[3] = new Vector3(x0 + w, y0, 0f);
        }
    }

    public sealed class Camera : Behaviour { }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920×1080, while Unity reports the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var c = new Vector3[4];
            rect.GetWorldCorners(c);
            return screenPoint.x >= c[0].x && screenPoint.x <= c[2].x && screenPoint.y >= c[0].y && screenPoint.y <= c[2].y;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            // Only VelocityChange changes velocity; Force, Acceleration and Impulse are ignored
            // here, unlike Unity.
            if (mode == ForceMode.VelocityChange) velocity = velocity + force;
        }
    }

    public class ScriptableObject : Object { }

    public sealed class Font : Object
    {
        /// <summary>No OS fonts here: every name resolves to a font object of that name.</summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public static class Resources
    {
        /// <summary>Assets the host places at a Resources path.</summary>
        public static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        public static Object Load(string path) => Assets.TryGetValue(path, out var o) && o ? o : null;
        public static T GetBuiltinResource<T>(string path) where T : Object => Load(path) as T;
    }

    public static class Application
    {
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>Input of the current frame; the host sets it, and it clears when the frame ends.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static string inputString { get; private set; } = string.Empty;
        public static Vector3 mousePosition { get; set; }

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);

        public static void Press(KeyCode key) => Down.Add(key);
        public static void Type(string text) => inputString += text;

        internal static void EndFrame() { Down.Clear(); inputString = string.Empty; }
    }

    public static class Cursor
    {
        /// <summary>
        /// The cursor starts hidden and Locked, while Unity starts with it visible and unlocked.
        /// </summary>
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    }

    public static class Random
    {
        static readonly System.Random Source = new System.Random();
        public static float Range(float min, float max) => min + (float)Source.NextDouble() * (max - min);
    }

    public static class Mathf
    {
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        /// <summary>Rounds half to even, as Unity does.</summary>
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b)
        {
            var d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion Euler(float x, float y, float z)
        {
            double r = Math.PI / 360.0, cx = Math.Cos(x * r), sx = Math.Sin(x * r), cy = Math.Cos(y * r), sy = Math.Sin(y * r), cz = Math.Cos(z * r), sz = Math.Sin(z * r);
            return new Quaternion
            {
                w = (float)(cx * cy * cz + sx * sy * sz),
                x = (float)(sx * cy * cz + cx * sy * sz),
                y = (float)(cx * sy * cz - sx * cy * sz),
                z = (float)(cx * cy * sz - sx * sy * cz),
            };
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }
}
