/*
 * Stand-in for Unity's UnityEngine assembly, which cannot be had outside the game. It holds only the
 * members that the plug-in and the other stand-ins call: plain data holders, a small GameObject and
 * component model (AddComponent, GetComponent, parenting, Find by path), a frame clock the host
 * advances, and vector and quaternion maths computed as Unity does.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Base of every engine object; carries the object's name.</summary>
    public class Object
    {
        public string name = "";

        /// <summary>
        /// Only a null check here; Unity's bool conversion also gives false for an object that has
        /// been destroyed.
        /// </summary>
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null);
    }

    /// <summary>A scene object: a name, an active flag and its components, a Transform first.</summary>
    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        /// <summary>Every root object made, so that Find can walk the scene.</summary>
        private static readonly List<GameObject> _all = new List<GameObject>();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            _all.Add(this);
            // A UI object gets a RectTransform in Unity when one is asked for; one transform type
            // serves both here.
            Attach(new RectTransform());
        }

        public Transform transform => (Transform)_components[0];

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag; Unity also calls OnEnable or OnDisable on the object's scripts.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            var awake = type.GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            // Awake runs here even when the object is inactive, and OnEnable is never called;
            // Unity holds back Awake on an inactive object and calls OnEnable after it.
            if (c is MonoBehaviour && awake != null && awake.GetParameters().Length == 0) awake.Invoke(c, null);
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            // The name is copied once, so a later rename of the GameObject leaves its components'
            // names behind; in Unity a component's name is always its GameObject's.
            c.name = name;
            _components.Add(c);
        }

        public T GetComponent<T>() => (T)(object)_components.FirstOrDefault(c => c is T);

        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);

        internal IEnumerable<Component> Components => _components;

        /// <summary>Finds an active object by name, or by a path of names separated by '/'.</summary>
        public static GameObject Find(string name)
        {
            var parts = name.Split('/');
            foreach (var root in _all.Where(g => g.transform.parent == null && g.activeSelf))
            {
                if (root.name != parts[0]) continue;
                Transform t = root.transform;
                for (int i = 1; i < parts.Length && t != null; i++) t = t.Find(parts[i]);
                if (t != null) return t.gameObject;
            }
            return parts.Length == 1 ? _all.FirstOrDefault(g => g.name == name && g.activeInHierarchy) : null;
        }
    }

    /// <summary>A part attached to a GameObject.</summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            found.AddRange(t.gameObject.Components.OfType<T>());
            foreach (var child in t.Children) Collect(child, includeInactive, found);
        }
    }

    public class Behaviour : Component
    {
    }

    /// <summary>A script component; the host calls its Awake, Start, Update and OnDestroy.</summary>
    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>Position in the object tree.</summary>
    public class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        internal IEnumerable<Transform> Children => _children;

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform p) => SetParent(p, true);

        /// <summary>
        /// worldPositionStays is ignored and no position is changed, unlike Unity, which keeps the
        /// world position when it is true.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
        }

        /// <summary>Finds a child by name, or a descendant by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.name == part || c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    /// <summary>The layout rectangle of a UI object.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
    }

    /// <summary>The frame clock; the host advances it once a frame.</summary>
    public static class Time
    {
        public static float realtimeSinceStartup;
        public static float deltaTime = 1f / 60f;
        public static int frameCount;
    }

    public static class Mathf
    {
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp01(float f) => f < 0f ? 0f : f > 1f ? 1f : f;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1e-5f ? this / m : zero;
            }
        }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    /// <summary>A rotation, with Unity's conventions (x, y, z, w; left-handed, z forward).</summary>
    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v' = v + 2w(u x v) + 2u x (u x v), u the vector part.
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        /// <summary>Spherical interpolation on the shorter arc, t clamped to 0..1.</summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            double dot = Dot(a, b);
            if (dot < 0) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); dot = -dot; }
            double wa, wb;
            if (dot > 0.9995)
            {
                wa = 1 - t; wb = t;
            }
            else
            {
                double theta = Math.Acos(dot), s = Math.Sin(theta);
                wa = Math.Sin((1 - t) * theta) / s; wb = Math.Sin(t * theta) / s;
            }
            var r = new Quaternion((float)(wa * a.x + wb * b.x), (float)(wa * a.y + wb * b.y),
                (float)(wa * a.z + wb * b.z), (float)(wa * a.w + wb * b.w));
            float n = (float)Math.Sqrt(Dot(r, r));
            return n > 0 ? new Quaternion(r.x / n, r.y / n, r.z / n, r.w / n) : identity;
        }

        /// <summary>The rotation whose z axis points along forward and whose y axis is nearest upwards.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var f = forward.normalized;
            if (f.sqrMagnitude < 1e-10f) return identity;
            var r = Vector3.Cross(upwards, f).normalized;
            if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(Math.Abs(f.y) < 0.9f ? Vector3.up : new Vector3(1f, 0f, 0f), f).normalized;
            var u = Vector3.Cross(f, r);
            // Rotation matrix columns r, u, f to quaternion.
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            float trace = m00 + m11 + m22;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            if (m00 > m11 && m00 > m22)
            {
                float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            if (m11 > m22)
            {
                float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            float s2 = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
            return new Quaternion((m02 + m20) / s2, (m12 + m21) / s2, 0.25f * s2, (m10 - m01) / s2);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }

    public class Font : Object
    {
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        public int width, height;
        private readonly Color[] _pixels;

        /// <summary>
        /// format and mipChain are ignored here; the texture is only an array of width times height
        /// colours.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        /// <summary>
        /// Does nothing here; in Unity it uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;

        /// <summary>
        /// pivot is ignored here, unlike Unity, which keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    /// <summary>Built-in assets: a font of the asked-for name.</summary>
    public static class Resources
    {
        /// <summary>
        /// Any path gives a new empty object named after it, unlike Unity, which loads the built-in
        /// asset of that name.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }
}
