// Stand-in for UnityEngine (core), not Unity: a small in-memory engine with game objects,
// components, transforms, maths, time, input, physics on a ground plane and an immediate-mode GUI
// that records what was drawn. Engine.Frame is the player loop a host drives.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Each GameObject joins GameObject.All until destroyed, and FindObjectsByType, and through it
    /// the physics queries, see only the active ones in that list. Engine.Frame sets Time and runs
    /// the update callback, then clears GUI.Drawn before the GUI callback. Pressed keys are cleared
    /// only after both, so a key pressed before a frame is down for its whole update and GUI pass.
    /// </summary>
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => $"({x:F1}, {y:F1})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator *(float f, Vector3 a) => a * f;
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this * (1f / m) : zero; } }
        public void Normalize() { this = normalized; }
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public override string ToString() => ToString("F2");
        public string ToString(string f) => "(" + x.ToString(f, CultureInfo.InvariantCulture) + ", " + y.ToString(f, CultureInfo.InvariantCulture) + ", " + z.ToString(f, CultureInfo.InvariantCulture) + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        /// <summary>Turns about the up axis only, so the forward ends up pointing along the flat part of the given direction.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            // Unity's LookRotation also tilts toward the vertical part of the direction; here only
            // the yaw is kept, so (0, 1, 0) gives Atan2(0, 0) = 0, the identity.
            float half = MathF.Atan2(forward.x, forward.z) / 2f;
            return new Quaternion(0, MathF.Sin(half), 0, MathF.Cos(half));
        }
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color clear => new(0, 0, 0, 0);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        /// <summary>
        /// Each channel is truncated after scaling, where Unity rounds: 0.5 gives 127 here and 128
        /// in Unity.
        /// </summary>
        public static implicit operator Color32(Color c) => new() { r = (byte)(Mathf.Clamp01(c.r) * 255), g = (byte)(Mathf.Clamp01(c.g) * 255), b = (byte)(Mathf.Clamp01(c.b) * 255), a = (byte)(Mathf.Clamp01(c.a) * 255) };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Expand(Vector3 amount) { size += amount; }
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static int Clamp(int v, int lo, int hi) => Math.Clamp(v, lo, hi);
        public static float Clamp(float v, float lo, float hi) => Math.Clamp(v, lo, hi);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        /// <summary>Rounds halves to the even neighbour, as Unity does.</summary>
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
        public static float Abs(float v) => Math.Abs(v);
        public static float Sqrt(float v) => MathF.Sqrt(v);
        public static float Pow(float v, float p) => MathF.Pow(v, p);
        public static float Cos(float v) => MathF.Cos(v);
        public static float Sin(float v) => MathF.Sin(v);
    }

    public static class Random
    {
        private static System.Random _rnd = new();
        public static void InitState(int seed) { _rnd = new System.Random(seed); }
        public static int Range(int min, int max) => max <= min ? min : _rnd.Next(min, max);
        public static float Range(float min, float max) => min + (float)_rnd.NextDouble() * (max - min);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum KeyCode { None, E }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new();
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
    }

    public static class Cursor
    {
        public static bool visible { get; set; }
    }

    /// <summary>
    /// The player loop: a host presses keys for the coming frame, then calls Frame, which moves
    /// time on, runs the updates, then the GUI pass, and lets the keys go.
    /// </summary>
    public static class Engine
    {
        public static void Press(KeyCode k) { Input.Down.Add(k); }
        public static void Frame(float dt, Action update, Action gui)
        {
            Time.deltaTime = dt;
            Time.unscaledTime += dt;
            update();
            GUI.Drawn.Clear();
            gui();
            Input.Down.Clear();
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    [Flags] public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum TextureFormat { RGBA32 = 4 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Object
    {
        private bool _destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        internal virtual bool Alive => !_destroyed;

        /// <summary>
        /// Takes effect at once, unlike Unity, which destroys at the end of the frame; a destroyed
        /// component stays in its Components list but compares equal to null.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null) return;
            o._destroyed = true;
            // Child objects are left alive and still found by FindObjectsByType, whereas Unity
            // destroys the whole hierarchy.
            if (o is GameObject go) { GameObject.All.Remove(go); foreach (var c in go.Components) c._destroyed = true; go.transform.SetParent(null); }
        }

        /// <summary>Every live component of the type on an active game object.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || !a.Alive, bn = b is null || !b.Alive;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u && this == u;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public readonly int width, height;
        private Color32[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; _pixels = new Color32[width * height]; }
        public void SetPixels(Color[] px) { _pixels = px.Select(c => (Color32)c).ToArray(); }
        public void SetPixels32(Il2CppStructArray<Color32> px) { _pixels = px.ToArray(); }
        public Color32 GetPixel32(int x, int y) => _pixels[y * width + x];
        public void Apply() { }
        private static Texture2D _white;
        public static Texture2D whiteTexture => _white ??= White();
        private static Texture2D White() { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false); t.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); return t; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot) => new() { texture = tex, rect = rect };
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = Attach(new Transform());
            All.Add(this);
        }

        public void SetActive(bool on) { activeSelf = on; }

        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(Transform).IsAssignableFrom(typeof(T)))
            {
                // A RectTransform takes the place of the plain transform, keeping its place in the tree.
                var old = transform;
                var t = new T() as Transform;
                Components.Remove(old);
                Attach(t);
                t.position = old.position; t.rotation = old.rotation;
                t.SetParent(old.parent);
                foreach (var child in old.Children.ToList()) child.SetParent(t);
                old.SetParent(null);
                transform = t;
                return (T)(Component)t;
            }
            return Attach(new T());
        }

        private T Attach<T>(T c) where T : Component { c.gameObject = c.Owner = this; Components.Add(c); return c; }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                found.AddRange(g.Components.OfType<T>());
                foreach (var c in g.transform.Children) Walk(c.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        internal override bool Alive => base.Alive && Owner is not null && Owner.Alive;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get; private set; }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        /// <summary>
        /// worldPositionStays is not used and position is never relative to the parent, so moving a
        /// parent leaves its children in place, unlike Unity.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
        }
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t is not null; t = t.parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }
        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition, offsetMin, offsetMax;
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = new(1, 1, 1);
        public override Bounds bounds => new(transform.position, size);
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.3f, height = 1.8f;
        /// <summary>
        /// The box is raised by half the height, so the capsule stands on the transform's position;
        /// Unity's default capsule is centred on it.
        /// </summary>
        public override Bounds bounds => new(transform.position + Vector3.up * (height / 2f), new Vector3(radius * 2, height, radius * 2));
    }

    public class CharacterController : CapsuleCollider { }

    public class Renderer : Component
    {
        public Vector3 size = new(1, 1, 1);
        public Bounds bounds => new(transform.position, size);
    }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
    }

    /// <summary>
    /// The ground is the plane y = 0; other than that only colliders that were placed block, and
    /// triggers count only when asked for.
    /// </summary>
    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> _ignored = new();

        private static IEnumerable<Collider> Solid(QueryTriggerInteraction q)
            => Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => !c.isTrigger || q == QueryTriggerInteraction.Collide);

        /// <summary>
        /// Approximates the query: nine points along the axis are tested against each collider's
        /// box grown by the radius on all sides, and layerMask is not read, unlike Unity's exact
        /// test.
        /// </summary>
        public static Collider[] OverlapCapsule(Vector3 p0, Vector3 p1, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<Collider>();
            foreach (var c in Solid(q))
            {
                var b = c.bounds;
                b.Expand(new Vector3(radius * 2, radius * 2, radius * 2));
                for (int i = 0; i <= 8; i++)
                    if (b.Contains(p0 + (p1 - p0) * (i / 8f))) { hits.Add(c); break; }
            }
            return hits.ToArray();
        }

        /// <summary>
        /// layerMask is not read, and a ray starting inside a box hits it at distance 0, whereas
        /// Unity skips colliders the ray starts inside.
        /// </summary>
        public static bool Raycast(Vector3 from, Vector3 dir, out RaycastHit hit, float max, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            float best = float.MaxValue;
            dir = dir.normalized;
            if (dir.y < 0 && from.y >= 0) best = from.y / -dir.y;
            foreach (var c in Solid(q))
            {
                // Slab test against the collider's box.
                var b = c.bounds;
                float tmin = 0, tmax = float.MaxValue;
                bool miss = false;
                foreach (var (o, d, lo, hi) in new[] { (from.x, dir.x, b.min.x, b.max.x), (from.y, dir.y, b.min.y, b.max.y), (from.z, dir.z, b.min.z, b.max.z) })
                {
                    if (MathF.Abs(d) < 1e-6f) { if (o < lo || o > hi) miss = true; continue; }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    tmin = MathF.Max(tmin, MathF.Min(t1, t2)); tmax = MathF.Min(tmax, MathF.Max(t1, t2));
                }
                if (!miss && tmin <= tmax && tmin < best) best = tmin;
            }
            if (best > max) return false;
            hit.distance = best; hit.point = from + dir * best;
            return true;
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) _ignored.Add((a, b)); else _ignored.Remove((a, b));
        }
        /// <summary>
        /// Pairs are stored in order, so after IgnoreCollision(a, b) asking with (b, a) gives
        /// false; Unity treats the pair the same either way.
        /// </summary>
        public static bool GetIgnoreCollision(Collider a, Collider b) => _ignored.Contains((a, b));
    }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
    }

    /// <summary>Records each frame's fills and labels in Drawn, in the order they were drawn.</summary>
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static readonly List<(Rect rect, string text, Color color)> Drawn = new();
        public static void DrawTexture(Rect r, Texture t) { Drawn.Add((r, null, color)); }
        public static void Label(Rect r, string text, GUIStyle style) { Drawn.Add((r, text, color)); }
    }
}
