// Plain stand-in for the game engine (namespace UnityEngine): objects, components, transforms and a frame
// loop that the host drives with Engine.Step and Engine.Press. Not the real engine: nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, this stub does not overload ==, so a destroyed object still compares unequal
    /// to null; the code here checks `destroyed` instead.
    /// </summary>
    public class Object
    {
        // Every live object in creation order; it serves Find, FindObjectsOfTypeAll and the frame loop.
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;

        public Object() { Live.Add(this); }

        public string name { get; set; }

        /// <summary>
        /// Destroys at once, running OnDestroy and leaving Live before returning, whereas Unity
        /// delays destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed) return;
            var gameObject = obj as GameObject;
            var component = obj as Component;
            var gone = new HashSet<Object>();
            if (gameObject != null) gameObject.DestroyTree(gone);
            else if (component != null) component.Remove(gone);
            else { obj.destroyed = true; gone.Add(obj); }
            Live.RemoveAll(gone.Contains);
        }

        /// <summary>
        /// Does nothing in this stub, which loads no scenes; Unity keeps the object across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            activeSelf = true;
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components) if (type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; }
        public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        /// <summary>
        /// Only sets the flag here; Unity also calls OnEnable or OnDisable when the active state
        /// changes.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>().FirstOrDefault(); }

        /// <summary>Host: the components of the active objects of this tree, in hierarchy order.</summary>
        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            Collect(found);
            return found.ToArray();
        }

        /// <summary>Host: the first active object of that name.</summary>
        public static GameObject Find(string name)
        {
            return Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        private void Collect<T>(List<T> found)
        {
            if (!activeSelf) return;
            found.AddRange(components.OfType<T>());
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Collect(found);
        }

        private Component AddComponent(Type type)
        {
            Component component = Attach(type);
            Engine.Call(component, "Awake");
            return component;
        }

        private Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal void DestroyTree(HashSet<Object> gone)
        {
            activeSelf = false;
            transform.SetParent(null, false);
            Sweep(gone);
        }

        private void Sweep(HashSet<Object> gone)
        {
            destroyed = true;
            gone.Add(this);
            foreach (Component component in components.ToList()) component.Remove(gone);
            foreach (Transform child in transform.Children.ToList()) child.gameObject.Sweep(gone);
        }

        internal void Detach(Component component) { components.Remove(component); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }
        /// <summary>Host: see GameObject.GetComponentsInChildren.</summary>
        public T[] GetComponentsInChildren<T>() { return gameObject.GetComponentsInChildren<T>(); }

        internal void Remove(HashSet<Object> gone)
        {
            if (destroyed) return;
            destroyed = true;
            gone.Add(this);
            if (this is Behaviour) Engine.Call(this, "OnDestroy");
            if (!gameObject.destroyed) gameObject.Detach(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && !destroyed && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>Runs the routine to its first yield now, then one step a frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // Later steps run one per frame whatever the routine yields, so a yielded wait does
            // not delay it as in Unity; no Coroutine is returned either.
            if (routine.MoveNext()) Engine.Routines.Add(new Engine.Routine { Owner = this, Steps = routine, Frame = Time.frameCount });
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }
        public Quaternion localRotation { get; set; }
        public int childCount { get { return Children.Count; } }

        /// <summary>
        /// worldPositionStays is ignored, as this stub keeps no positions.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (this.parent != null) this.parent.Children.Remove(this);
            this.parent = parent;
            if (parent != null) parent.Children.Add(this);
        }

        public Transform GetChild(int index) { return Children[index]; }
        /// <summary>
        /// Matches direct children by exact name only, while Unity's Transform.Find also takes a
        /// slash-separated path.
        /// </summary>
        public Transform Find(string name) { return Children.FirstOrDefault(c => c.gameObject.name == name); }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }

        public Rect rect
        {
            get
            {
                var owner = parent as RectTransform;
                Rect outer = owner == null ? new Rect(0, 0, 0, 0) : owner.rect;
                float width = sizeDelta.x + outer.width * (anchorMax.x - anchorMin.x);
                float height = sizeDelta.y + outer.height * (anchorMax.y - anchorMin.y);
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 one { get { return new Vector2(1, 1); } }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
        public static Vector2 operator *(float d, Vector2 a) { return a * d; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { xMin = x; yMin = y; this.width = width; this.height = height; }
        public float xMin { get; private set; }
        public float yMin { get; private set; }
        public float width { get; private set; }
        public float height { get; private set; }
        public float xMax { get { return xMin + width; } }
        public float yMax { get { return yMin + height; } }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1, 1); } }
    }

    /// <summary>Keeps the Euler angles it was made from; no rotation maths.</summary>
    public struct Quaternion
    {
        /// <summary>
        /// Gives the angles exactly as passed to Euler, negative ones included, while Unity's
        /// eulerAngles returns them within 0–360.
        /// </summary>
        public Vector3 eulerAngles { get; private set; }
        public static Quaternion Euler(float x, float y, float z) { return new Quaternion { eulerAngles = new Vector3(x, y, z) }; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public enum KeyCode { None, Escape, Tab, Return, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) { return Engine.Down.Contains(key); }
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (path != "LegacyRuntime.ttf" || typeof(T) != typeof(Font)) throw new ArgumentException("No built-in resource " + path);
            return (T)(Object)new Font { name = path };
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live.OfType<T>().ToArray(); }
    }

    public class Font : Object
    {
        /// <summary>
        /// Always true in this stub; Unity's HasCharacter reports whether the font has the
        /// character.
        /// </summary>
        public bool HasCharacter(char c) { return true; }
        public void RequestCharactersInTexture(string characters, int size) { }
    }

    /// <summary>An icon: no picture, only its name.</summary>
    public class Sprite : Object { }

    public class ScriptableObject : Object { }

    public enum RenderMode { ScreenSpaceOverlay }
    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    /// <summary>Host: the frame loop (stand-in only).</summary>
    public static class Engine
    {
        internal sealed class Routine
        {
            public MonoBehaviour Owner;
            public IEnumerator Steps;
            public int Frame;
        }

        internal static readonly List<Routine> Routines = new List<Routine>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>The key reads as down during the next frame only.</summary>
        public static void Press(KeyCode key) { pressed.Add(key); }

        public static void Step(float seconds = 1f / 60)
        {
            Time.frameCount++;
            Time.unscaledTime += seconds;
            Down.UnionWith(pressed);
            pressed.Clear();
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                if (!behaviour.isActiveAndEnabled) continue;
                if (!behaviour.started) { behaviour.started = true; Call(behaviour, "Start"); }
                if (behaviour.isActiveAndEnabled) Call(behaviour, "Update");
            }
            foreach (Routine routine in Routines.ToList())
            {
                if (routine.Owner.destroyed) { Routines.Remove(routine); continue; }
                if (routine.Frame >= Time.frameCount || !routine.Owner.isActiveAndEnabled) continue;
                routine.Frame = Time.frameCount;
                if (!routine.Steps.MoveNext()) Routines.Remove(routine);
            }
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
                if (behaviour.isActiveAndEnabled) Call(behaviour, "LateUpdate");
            foreach (UI.Graphic graphic in Object.Live.OfType<UI.Graphic>().ToList())
                if (graphic.isActiveAndEnabled && graphic.Dirty) graphic.Rebuild();
            Down.Clear();
        }

        /// <summary>Calls the parameterless method of that name where the object's class declares one.</summary>
        internal static void Call(Component target, string name)
        {
            MethodInfo method;
            (Type, string) key = (target.GetType(), name);
            if (!methods.TryGetValue(key, out method))
            {
                for (Type type = target.GetType(); method == null && type != typeof(Behaviour) && type != null; type = type.BaseType)
                    method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }
}
