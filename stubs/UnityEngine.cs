// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.SceneManagement), written from
// what src/, the game's stand-in and the host example call. Real vector maths; objects with the engine's
// rules; plain box physics (gravity, integration, bodies resting on boxes, rays and sweeps against
// axis-aligned boxes); Host.Frame plays the engine's frame. No rendering.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public float magnitude => (float)Math.Sqrt(Dot(this, this));
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public float this[int i] { get => i == 0 ? x : i == 1 ? y : z; set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; } }
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        /// <summary>
        /// Components are compared exactly here, while Unity's == treats two vectors as equal when
        /// they differ only by a tiny distance.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 other) => this == other;
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = axis.normalized;
            double half = angle * Math.PI / 360;
            float s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public override string ToString() => $"({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum KeyCode { None = 0, Mouse3 = 326, Mouse4 = 327 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// A fixed value in this stub, whereas Unity lets this step be set.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        public static bool inFixedTimeStep { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class Object
    {
        private static int s_nextId;
        private int m_id = ++s_nextId;
        internal bool m_destroyed;
        public string name;
        public int GetInstanceID() => m_id;
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) { bool la = a, lb = b; return la && lb ? ReferenceEquals(a, b) : la == lb; }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => m_id;

        internal Object Copy() { var copy = (Object)MemberwiseClone(); copy.m_id = ++s_nextId; return copy; }
        /// <summary>
        /// Only the object itself is shallow-copied here; in Unity, cloning a component clones its
        /// whole GameObject and returns the matching component.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();
        /// <summary>Copies the object and its components (not its children) and makes the copy active.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name + "(Clone)") { layer = original.layer };
            copy.SetActive(false);
            copy.transform.position = position; copy.transform.rotation = rotation;
            // Each copy keeps the original's awoken flag. A behaviour copied from an active
            // original therefore gets no Awake, unlike in Unity, which calls Awake on every cloned
            // script.
            foreach (Component component in original.m_components)
                if (!(component is Transform)) copy.Attach((Component)component.Copy());
            copy.SetActive(true);
            return copy;
        }
        /// <summary>Immediate: OnDestroy runs on every behaviour of the object and its children, then all are gone.</summary>
        public static void Destroy(Object target)
        {
            // Unity only marks the object and destroys it after the current frame's updates. Here
            // it is gone before Destroy returns, so later code in the same frame already sees it
            // as null.
            if (!target) return;
            var gone = new List<Object>();
            Collect(target, gone);
            foreach (Object o in gone) if (o is MonoBehaviour behaviour && behaviour.m_awoken) behaviour.Send("OnDestroy");
            foreach (Object o in gone)
            {
                o.m_destroyed = true;
                if (o is GameObject go) { GameObject.s_objects.Remove(go); go.transform.SetParent(null, false); }
                else if (o is Component component) component.gameObject.m_components.Remove(component);
            }
        }
        private static void Collect(Object target, List<Object> gone)
        {
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) Collect(child.gameObject, gone);
                gone.AddRange(go.m_components);
            }
            gone.Add(target);
        }
        public static void DontDestroyOnLoad(Object target) { if (target is GameObject go) go.m_keep = true; }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_keep;
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_objects.Add(this);
            transform = (Transform)Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (Type type in components) if (type != typeof(RectTransform)) AddComponent(type);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type, true));
        internal Component Attach(Component component)
        {
            component.gameObject = this; component.m_destroyed = false;
            m_components.Add(component);
            if (activeSelf && component is MonoBehaviour behaviour) behaviour.Wake();
            return component;
        }
        public T GetComponent<T>() where T : class
        {
            foreach (Component component in m_components) if (component is T found && component) return found;
            return null;
        }
        public void SetActive(bool value)
        {
            bool woken = value && !activeSelf;
            activeSelf = value;
            // Activating wakes only this object's own behaviours. It sends no OnEnable, OnDisable
            // or Start, and never touches children, whereas Unity sends OnEnable and OnDisable and
            // activates the hierarchy below.
            if (woken) foreach (Component component in m_components.ToArray()) (component as MonoBehaviour)?.Wake();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool m_awoken;
        internal void Wake() { if (m_awoken) return; m_awoken = true; Send("Awake"); }
        /// <summary>Calls the engine message of that name, if the script has one. Its exception is logged, as the engine does.</summary>
        internal void Send(string message)
        {
            if (!s_messages.TryGetValue((GetType(), message), out MethodInfo method))
            {
                for (Type type = GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(GetType(), message)] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException error) { Console.WriteLine("[Engine] " + GetType().Name + "." + message + ": " + error.InnerException); }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent { get; private set; }
        public Vector3 position
        {
            get => parent ? parent.position + parent.rotation * localPosition : localPosition;
            set => localPosition = parent ? Quaternion.Inverse(parent.rotation) * (value - parent.position) : value;
        }
        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public void SetParent(Transform next, bool worldPositionStays)
        {
            Vector3 at = position; Quaternion turned = rotation;
            parent?.m_children.Remove(this);
            parent = next;
            next?.m_children.Add(this);
            if (worldPositionStays) { position = at; rotation = turned; }
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 pivot, anchorMin, anchorMax, anchoredPosition, sizeDelta;
    }

    /// <summary>A box of the given size around its centre, axis-aligned; rotation is not applied.</summary>
    public class Collider : Component
    {
        public Vector3 center, size = Vector3.one;
        internal Vector3 Middle => transform.position + center;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public bool useGravity = true;
        internal bool m_groundContact;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>Bodies here never sleep, so there is nothing to wake.</summary>
        public void WakeUp() { }
        /// <summary>Sweeps the body's own box; boxes it already overlaps are not hit.</summary>
        public bool SweepTest(Vector3 direction, out RaycastHit hit, float maxDistance, QueryTriggerInteraction triggers)
        {
            hit = default;
            Collider own = GetComponent<Collider>();
            if (!own) return false;
            hit.distance = float.PositiveInfinity;
            foreach (Collider other in Physics.Colliders())
                if (other.gameObject != gameObject &&
                    Physics.Ray(own.Middle, direction, other.Middle, (other.size + own.size) * 0.5f, maxDistance, out float t) && t < hit.distance)
                    hit = new RaycastHit { collider = other, distance = t, point = own.Middle + direction * t };
            return hit.collider;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);

        // Rays, sweeps and push-outs create and destroy nothing, so the lists are read in place.
        internal static IEnumerable<Collider> Colliders()
        {
            foreach (GameObject go in GameObject.s_objects)
                if (go && go.activeSelf)
                    foreach (Component component in go.m_components)
                        if (component is Collider collider) yield return collider;
        }

        /// <summary>Slab test of a ray against a box; a box around the origin is not hit.</summary>
        internal static bool Ray(Vector3 origin, Vector3 direction, Vector3 middle, Vector3 half, float maxDistance, out float hit)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float lo = middle[i] - half[i] - origin[i], hi = middle[i] + half[i] - origin[i];
                if (Math.Abs(direction[i]) < 1e-8f) { if (lo > 0 || hi < 0) { hit = 0; return false; } continue; }
                float a = lo / direction[i], b = hi / direction[i];
                near = Math.Max(near, Math.Min(a, b)); far = Math.Min(far, Math.Max(a, b));
            }
            hit = near;
            return near >= 0 && near <= far && near <= maxDistance;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask)
        {
            int count = 0;
            foreach (Collider collider in Colliders())
                if (count < results.Length && (layerMask & (1 << collider.gameObject.layer)) != 0 &&
                    Ray(origin, direction, collider.Middle, collider.size * 0.5f, maxDistance, out float t))
                    results[count++] = new RaycastHit { collider = collider, distance = t, point = origin + direction * t };
            return count;
        }

        /// <summary>Moves every body by its velocity and gravity, then pushes it out of the boxes it entered.</summary>
        public static void Simulate(float step)
        {
            foreach (GameObject go in GameObject.s_objects.ToArray())
            {
                Rigidbody body = go && go.activeSelf ? go.GetComponent<Rigidbody>() : null;
                if (!body) continue;
                if (body.useGravity) body.linearVelocity += gravity * step;
                body.position += body.linearVelocity * step;
                body.m_groundContact = false;
                Collider own = go.GetComponent<Collider>();
                if (own) foreach (Collider other in Colliders()) if (other.gameObject != go) PushOut(body, own, other);
            }
        }

        private static void PushOut(Rigidbody body, Collider own, Collider other)
        {
            Vector3 gap = own.Middle - other.Middle, reach = (own.size + other.size) * 0.5f;
            int axis = -1; float depth = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float overlap = reach[i] - Math.Abs(gap[i]);
                if (overlap <= 0) return;
                if (overlap < depth) { depth = overlap; axis = i; }
            }
            float side = gap[axis] >= 0 ? 1 : -1;
            Vector3 push = Vector3.zero; push[axis] = depth * side;
            body.position += push;
            Vector3 velocity = body.linearVelocity;
            if (velocity[axis] * side < 0) { velocity[axis] = 0; body.linearVelocity = velocity; }
            if (axis == 1 && side > 0) body.m_groundContact = true;
        }
    }

    public static class LayerMask
    {
        private static readonly string[] s_layers = { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
            "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle" };
        /// <summary>
        /// A fixed list of layer names; any other name gives -1.
        /// </summary>
        public static int NameToLayer(string name) => Array.IndexOf(s_layers, name);
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string name in names) if (NameToLayer(name) >= 0) mask |= 1 << NameToLayer(name);
            return mask;
        }
    }

    public sealed class Texture2D : Object
    {
        private readonly Color[] m_pixels;
        private readonly int m_width;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        /// <summary>
        /// Format and mipChain are ignored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { m_width = width; m_pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) { m_pixels[y * m_width + x] = color; }
        /// <summary>Uploads the pixels to the graphics card; there is none here.</summary>
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Rect and pivot are ignored; only the texture is kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public sealed class LineRenderer : Component
    {
        public bool enabled = true;
        public Color startColor = Color.white;
        public readonly Vector3[] m_positions = new Vector3[2];
        public void SetPosition(int index, Vector3 position) { m_positions[index] = position; }
    }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
        public void SetBool(string name, bool value) { m_bools[name] = value; }
        public bool GetBool(string name) => m_bools.TryGetValue(name, out bool value) && value;
    }

    /// <summary>The engine's frame, which the host calls: fixed steps at 50 Hz, then the frame updates.</summary>
    public static class Host
    {
        private static double s_time, s_fixedTime;

        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledTime += deltaTime;
            double end = s_time + deltaTime;
            Time.inFixedTimeStep = true; Time.deltaTime = Time.fixedDeltaTime;
            // Unity caps the fixed steps per frame through its maximum delta time. Here a long
            // frame runs every step it covers.
            while (s_fixedTime + Time.fixedDeltaTime <= end + 1e-6)
            {
                s_fixedTime += Time.fixedDeltaTime;
                Time.time = Time.fixedTime = (float)s_fixedTime;
                Broadcast("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            Time.inFixedTimeStep = false; Time.deltaTime = deltaTime;
            s_time = end; Time.time = (float)end;
            Broadcast("Update");
        }

        private static void Broadcast(string message)
        {
            foreach (GameObject go in GameObject.s_objects.ToArray())
                if (go && go.activeSelf)
                    foreach (Component component in go.m_components.ToArray())
                        if (component is MonoBehaviour behaviour && behaviour && behaviour.enabled) behaviour.Send(message);
        }
    }
}

namespace UnityEngine.UI
{
    public sealed class Image : Behaviour
    {
        public Color color = Color.white;
        public Sprite sprite;
        public bool raycastTarget = true;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; }

    public static class SceneManager
    {
        public static event Action<Scene> sceneUnloaded;
        /// <summary>Destroys every object not kept across loads, then tells the listeners.</summary>
        public static void UnloadScene(string name)
        {
            // The name is ignored for the destruction: every root object not kept is destroyed,
            // whatever scene it came from.
            foreach (GameObject go in GameObject.s_objects.ToArray()) if (!go.m_keep && !go.transform.parent) Object.Destroy(go);
            sceneUnloaded?.Invoke(new Scene { name = name });
        }
    }
}
