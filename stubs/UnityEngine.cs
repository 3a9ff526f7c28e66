// Stand-in for the Unity engine core (UnityEngine): objects with Unity's null semantics, GameObjects with
// components and a transform tree, plain math and asset types, and a frame driver (Engine) that the host
// calls to run frames (Update, InvokeRepeating, coroutines, main-thread work). Plain, only what src/ calls.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new();
        internal bool destroyed, dying;
        string _name = "";

        public Object() => Register();
        internal void Register() { destroyed = dying = false; lock (Live) Live.Add(this); }

        public virtual string name { get => _name; set => _name = value; }

        static bool Same(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        public static implicit operator bool(Object o) => !Same(o, null);
        public override bool Equals(object other) => (other is null || other is Object) && Same(this, other as Object);
        public override int GetHashCode() => base.GetHashCode();

        internal static T[] All<T>() { lock (Live) return Live.OfType<T>().Where(o => !((Object)(object)o).destroyed).ToArray(); }
        internal static void Prune() { lock (Live) Live.RemoveAll(o => o.destroyed); }

        public static void Destroy(Object obj)
        {
            // Unlike Unity, destruction takes effect at once: the object compares equal to null
            // straight away instead of at the end of the frame. Destroying a Transform is silently
            // ignored here, where Unity reports an error, and an exception from OnDestroy is
            // rethrown to the caller.
            if (!obj || obj.dying || obj is Transform) return;
            var dead = new List<Object>();
            if (obj is GameObject g) Collect(g, dead);
            else dead.Add(obj);
            foreach (Object o in dead) o.dying = true;
            ExceptionDispatchInfo error = null;
            foreach (MonoBehaviour b in dead.OfType<MonoBehaviour>().Where(b => b.awoken))
                try { Engine.Send(b, "OnDestroy"); } catch (Exception e) { error ??= ExceptionDispatchInfo.Capture(e); }
            foreach (Object o in dead) o.destroyed = true;
            if (obj is GameObject root) root.transform.Detach();
            else if (obj is Component c) c.gameObject.components.Remove(c);
            error?.Throw();
        }
        static void Collect(GameObject g, List<Object> dead)
        {
            dead.Add(g);
            dead.AddRange(g.components);
            foreach (Transform child in g.transform.children) Collect(child.gameObject, dead);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null, false);
            (copy as GameObject ?? (copy as Component)?.gameObject).transform.position = position;
            return copy;
        }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject ?? throw new NotSupportedException("Instantiate clones GameObjects and components only.");
            var map = new Dictionary<Object, Object>();
            GameObject clone = Clone(source, map);
            clone.name = source.name + "(Clone)";
            clone.transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }
        static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var g = (GameObject)source.MemberwiseClone();
            g.Register();
            g.prefab = false;
            g.components = new List<Component>();
            map[source] = g;
            foreach (Component c in source.components)
            {
                var k = (Component)c.MemberwiseClone();
                k.Register();
                k.gameObject = g;
                if (k is MonoBehaviour b) b.awoken = false;
                if (k is Transform t) { g.transform = t; t.children = new List<Transform>(); t.parentTransform = null; }
                g.components.Add(k);
                map[c] = k;
            }
            foreach (Transform child in source.transform.children)
            {
                Transform t = Clone(child.gameObject, map).transform;
                t.parentTransform = g.transform;
                g.transform.children.Add(t);
            }
            return g;
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new();
        internal bool prefab;
        public Transform transform { get; internal set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && !prefab && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer { get; set; }

        public GameObject(string name)
        {
            this.name = name;
            // Every GameObject gets a RectTransform here, where Unity gives a plain Transform to
            // objects created this way.
            transform = new RectTransform { gameObject = this };
            components.Add(transform);
        }
        public GameObject(string name, params Type[] components) : this(name) { foreach (Type t in components) AddComponent(t); }

        /// <summary>
        /// Only Awake is ever sent on activation; this stub never sends OnEnable, OnDisable or
        /// Start, which Unity does.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; if (value) Wake(); }
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (MonoBehaviour b in components.OfType<MonoBehaviour>().ToArray()) b.Wake();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) b.Wake();
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Gather(this, includeInactive, found);
            return found.ToArray();
        }
        static void Gather<T>(GameObject g, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g.components.OfType<T>());
            foreach (Transform child in g.transform.children) Gather(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject is null ? base.name : gameObject.name; set { if (gameObject is null) base.name = value; else gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Coroutine { }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal void Wake()
        {
            if (awoken || destroyed) return;
            awoken = true;
            Engine.Send(this, "Awake");
        }
        internal bool Running => !destroyed && gameObject is not null && gameObject.activeInHierarchy;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!Running) return null;
            var r = new Engine.Routine { Owner = this, Steps = routine, Frame = Time.frameCount };
            // Whatever the routine yields is ignored: the next step always runs one frame later,
            // so a WaitForSeconds waits a single frame here, unlike in Unity.
            if (routine.MoveNext()) Engine.Routines.Add(r);
            return new Coroutine();
        }
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Engine.Invokes.Add(new Engine.Invoke { Owner = this, Method = methodName, Due = Engine.Clock + time, Rate = repeatRate });
        public void CancelInvoke(string methodName) => Engine.Invokes.RemoveAll(i => ReferenceEquals(i.Owner, this) && i.Method == methodName);
        public void CancelInvoke() => Engine.Invokes.RemoveAll(i => ReferenceEquals(i.Owner, this));
    }

    public class Transform : Component
    {
        internal List<Transform> children = new();
        internal Transform parentTransform;
        /// <summary>
        /// Position is one stored world value; moving a parent does not move its children here,
        /// unlike Unity.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Only direct children are matched by exact name; Unity's Find also accepts paths with
        /// slashes.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentTransform) if (t == parent) return true;
            return false;
        }
        /// <summary>
        /// worldPositionStays is ignored, since no local position exists here.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Detach();
            parentTransform = parent;
            parent?.children.Add(this);
            gameObject.Wake();
        }
        internal void Detach() { parentTransform?.children.Remove(this); parentTransform = null; }
        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// The rect is built from sizeDelta and pivot alone, ignoring anchors and the parent's
        /// size, which Unity takes into account.
        /// </summary>
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public static class Engine
    {
        public static float FrameStep = 0.02f;
        internal static double Clock;
        internal static readonly ConcurrentQueue<Action> Work = new();
        internal static readonly List<Routine> Routines = new();
        internal static readonly List<Invoke> Invokes = new();
        internal sealed class Routine { public MonoBehaviour Owner; public IEnumerator Steps; public int Frame; }
        internal sealed class Invoke { public MonoBehaviour Owner; public string Method; public double Due; public float Rate; }
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        public static void Post(Action work) => Work.Enqueue(work);

        public static void Run(float seconds)
        {
            for (int n = (int)Math.Ceiling(seconds / FrameStep - 1e-4); n > 0; n--) RunFrame();
        }

        public static void RunFrame()
        {
            Clock += FrameStep;
            Time.time = (float)Clock;
            // Real time here equals the simulated game clock, whereas Unity measures wall-clock
            // time.
            Time.realtimeSinceStartup = (float)Clock;
            Time.deltaTime = FrameStep;
            Time.frameCount++;
            Object.Prune();
            for (int n = Work.Count; n > 0 && Work.TryDequeue(out Action work); n--) Guard(work);
            foreach (MonoBehaviour b in Object.All<MonoBehaviour>())
                if (b.awoken && b.enabled && b.Running && Find(b.GetType(), "Update") is MethodInfo update) Guard(() => Call(b, update));
            foreach (Invoke i in Invokes.ToArray())
                while (Invokes.Contains(i) && i.Due <= Clock + 1e-6)
                {
                    if (!i.Owner.Running) { Invokes.Remove(i); break; }
                    if (i.Rate > 0f) i.Due += i.Rate; else Invokes.Remove(i);
                    Guard(() => Send(i.Owner, i.Method));
                }
            foreach (Routine r in Routines.ToArray())
            {
                if (r.Frame >= Time.frameCount) continue;
                r.Frame = Time.frameCount;
                bool more = false;
                if (r.Owner.Running) Guard(() => more = r.Steps.MoveNext());
                if (!more) Routines.Remove(r);
            }
        }

        static void Guard(Action work)
        {
            try { work(); }
            catch (Exception e) { Console.Error.WriteLine(e); }
        }

        internal static MethodInfo Find(Type type, string name)
        {
            lock (Methods)
            {
                if (Methods.TryGetValue((type, name), out MethodInfo found)) return found;
                for (Type t = type; t != null && found == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return Methods[(type, name)] = found;
            }
        }
        internal static void Send(MonoBehaviour b, string name)
        {
            if (Find(b.GetType(), name) is MethodInfo m) Call(b, m);
        }
        static void Call(MonoBehaviour b, MethodInfo m)
        {
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>();
    }

    public class AssetBundle : Object
    {
        readonly List<Object> _loaded = new();
        /// <summary>
        /// The bytes are never read: any non-null array gives an empty bundle, where Unity returns
        /// null for data that is not a bundle.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary) => binary == null ? null : new AssetBundle();
        public T LoadAsset<T>(string name) where T : Object
        {
            // Any name yields a fresh, empty prefab GameObject, whereas Unity returns null for an
            // asset the bundle lacks.
            if (typeof(T) != typeof(GameObject)) return null;
            var asset = new GameObject(name) { prefab = true };
            _loaded.Add(asset);
            return asset as T;
        }
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object o in _loaded) Destroy(o);
            Destroy(this);
        }
    }

    public struct LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "", "piece" };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get; set; }
        public Vector3 linearVelocity { get; set; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        readonly Color[] _pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        int Index(int x, int y) => Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1);
        public void SetPixel(int x, int y, Color color) => _pixels[Index(x, y)] = color;
        public Color GetPixel(int x, int y) => _pixels[Index(x, y)];
        /// <summary>
        /// This does nothing here, since pixels are read straight back from the array.
        /// </summary>
        public void Apply() { }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Color32[] colors32 { get; set; } = Array.Empty<Color32>();
    }

    public class Material : Object
    {
        readonly Dictionary<string, float[]> _floatArrays = new();
        public void SetFloatArray(string name, float[] values) => _floatArrays[name] = values.ToArray();
        public float[] GetFloatArray(string name) => _floatArrays.TryGetValue(name, out float[] values) ? values : null;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class ParticleSystemRenderer : Renderer { }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public class Sprite : Object
    {
        public Vector4 border { get; set; }
    }

    public class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    public struct Vector4 : IEquatable<Vector4>
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => new(0f, 0f, 0f, 0f);
        public bool Equals(Vector4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
        public override bool Equals(object o) => o is Vector4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public static bool operator ==(Vector4 a, Vector4 b) => a.Equals(b);
        public static bool operator !=(Vector4 a, Vector4 b) => !a.Equals(b);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new() { w = 1f };
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min => center - size * 0.5f;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new(width, height);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new(0f, 0f, 0f);
        public static Color white => new(1f, 1f, 1f);
        public static Color red => new(1f, 0f, 0f);
        public static Color green => new(0f, 1f, 0f);
        public static Color blue => new(0f, 0f, 1f);
        public static implicit operator Color32(Color c) => new(To(c.r), To(c.g), To(c.b), To(c.a));
        static byte To(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color) { Color32 c = color; return $"{c.r:X2}{c.g:X2}{c.b:X2}"; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        /// <summary>
        /// With no values, LINQ's Min throws here, where Unity's Mathf.Min returns 0.
        /// </summary>
        public static float Min(params float[] values) => values.Min();
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }
}
