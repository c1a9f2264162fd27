// Stand-in for the Unity engine (UnityEngine), not Unity itself: the objects, components, the
// RectTransform layout and the frame loop that the plug-in calls, so that its code runs here.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        /// <summary>At once, not at the end of the frame; a destroyed object compares equal to null.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) { go.Kill(); }
            else if (obj is Component c) { c.Kill(); }
        }

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Add(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in components) { if (t != typeof(RectTransform)) { AddComponent(t); } }
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here: no OnEnable or OnDisable is sent. Unity sends them when
        /// activation changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = Add(type);
            // Awake runs at once here even when the object is inactive, and no OnEnable follows.
            // Unity delays Awake on an inactive object until it is first activated, then sends
            // OnEnable.
            if (c is MonoBehaviour b) { Frames.Awake(b); }
            return c;
        }

        private Component Add(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components) { if (c is T t && !c.destroyed) { return t; } }
            return default;
        }

        internal void Kill()
        {
            if (destroyed) { return; }
            destroyed = true;
            foreach (var child in transform.children.ToArray()) { child.gameObject.Kill(); }
            foreach (var c in _components) { c.Kill(); }
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) { return c; }
            }
            return default;
        }

        internal virtual void Kill() => destroyed = true;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        internal override void Kill()
        {
            if (destroyed) { return; }
            base.Kill();
            Frames.Destroyed(this);
        }
    }

    /// <summary>
    /// The engine's frame loop, run by the host (the example or a test): Start once, then Update
    /// and LateUpdate on each live behaviour, while Time.unscaledTime moves on.
    /// </summary>
    public static class Frames
    {
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        internal static void Awake(MonoBehaviour b)
        {
            Live.Add(b);
            Call(b, "Awake");
        }

        internal static void Destroyed(MonoBehaviour b)
        {
            Live.Remove(b);
            Call(b, "OnDestroy");
        }

        public static void Run(float seconds)
        {
            Time.unscaledTime += seconds;
            foreach (var b in Live.ToArray()) { if (Runs(b) && !b.started) { b.started = true; Call(b, "Start"); } }
            foreach (var b in Live.ToArray()) { if (Runs(b)) { Call(b, "Update"); } }
            foreach (var b in Live.ToArray()) { if (Runs(b)) { Call(b, "LateUpdate"); } }
            Time.frameCount++;
        }

        private static bool Runs(MonoBehaviour b) => !b.destroyed && b.gameObject.activeInHierarchy;

        private static void Call(MonoBehaviour b, string message)
        {
            try { b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null); }
            // As in Unity, an exception in one behaviour is logged and the frame goes on.
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
        }
    }

    public static class Time
    {
        /// <summary>
        /// These are plain writable fields advanced only by Frames.Run. In Unity both are read-only
        /// properties that the engine advances.
        /// </summary>
        public static float unscaledTime;
        public static int frameCount;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        /// <summary>
        /// This is a stored value that ignores the parents. In Unity, position is the world
        /// position composed from the whole hierarchy.
        /// </summary>
        public Vector3 position { get; set; }

        /// <summary>
        /// worldPositionStays is ignored here, and reparenting changes no position. In Unity the
        /// default true keeps the world position by changing the local one.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
    }

    /// <summary>Lays out as Unity does, without rotation or scale; a root is the screen.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                var d = value - offsetMin;
                sizeDelta = sizeDelta - d;
                anchoredPosition = new Vector2(anchoredPosition.x + d.x * (1f - pivot.x), anchoredPosition.y + d.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                var d = value - offsetMax;
                sizeDelta = sizeDelta + d;
                anchoredPosition = new Vector2(anchoredPosition.x + d.x * pivot.x, anchoredPosition.y + d.y * pivot.y);
            }
        }

        /// <summary>The box in world units, which on an overlay canvas are the screen's pixels.</summary>
        internal Rect World()
        {
            if (!(parent is RectTransform p)) { return new Rect(0f, 0f, Screen.width, Screen.height); }
            var r = p.World();
            float x0 = r.x + anchorMin.x * r.width, x1 = r.x + anchorMax.x * r.width;
            float y0 = r.y + anchorMin.y * r.height, y1 = r.y + anchorMax.y * r.height;
            float w = x1 - x0 + sizeDelta.x, h = y1 - y0 + sizeDelta.y;
            float px = x0 + (x1 - x0) * pivot.x + anchoredPosition.x, py = y0 + (y1 - y0) * pivot.y + anchoredPosition.y;
            return new Rect(px - pivot.x * w, py - pivot.y * h, w, h);
        }

        public Rect rect
        {
            get
            {
                var w = World();
                return new Rect(-pivot.x * w.width, -pivot.y * w.height, w.width, w.height);
            }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            var w = World();
            corners[0] = new Vector3(w.xMin, w.yMin, 0f);
            corners[1] = new Vector3(w.xMin, w.yMax, 0f);
            corners[2] = new Vector3(w.xMax, w.yMax, 0f);
            corners[3] = new Vector3(w.xMax, w.yMin, 0f);
        }
    }

    /// <summary>For an overlay canvas (camera null), where world units are screen pixels.</summary>
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            var w = rect.World();
            localPoint = new Vector2(screenPoint.x - (w.x + rect.pivot.x * w.width), screenPoint.y - (w.y + rect.pivot.y * w.height));
            return true;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public static Rect zero => new Rect(0f, 0f, 0f, 0f);
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
    }

    /// <summary>The window's size, set by the host.</summary>
    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    /// <summary>Set by the host: true for a machine started without a screen.</summary>
    public static class Application
    {
        public static bool isBatchMode;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Direct3D11;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;

        public Canvas rootCanvas
        {
            get
            {
                var top = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) { top = c; }
                }
                return top;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
    }

    public class Sprite : Object { }

    public class Material : Object { }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Direct3D11 }
}
