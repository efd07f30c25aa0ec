// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering), which can't be had here: the value types,
// objects and components, coroutines, box-collider physics, meshes and the GUI label that the plug-in uses, worked
// out in memory. There is no renderer: meshes, materials and labels only keep what is set on them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public record struct Vector2(float x, float y);

    public record struct Vector2Int(int x, int y)
    {
        public static Vector2Int one => new Vector2Int(1, 1);
        public static Vector2Int operator +(Vector2Int a, Vector2Int b) => new Vector2Int(a.x + b.x, a.y + b.y);
        public static Vector2Int operator *(Vector2Int a, Vector2Int b) => new Vector2Int(a.x * b.x, a.y * b.y);
        public static Vector2Int operator *(Vector2Int a, int b) => new Vector2Int(a.x * b, a.y * b);
        public static Vector2Int RoundToInt(Vector2 v) => new Vector2Int(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y));

        public void Clamp(Vector2Int min, Vector2Int max)
        {
            x = Math.Clamp(x, min.x, max.x);
            y = Math.Clamp(y, min.y, max.y);
        }
    }

    public record struct Vector3(float x, float y, float z)
    {
        public float x = x;
        public float y = y;
        public float z = z;
        public static Vector3 zero => default;
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public float magnitude => Mathf.Sqrt(x * x + y * y + z * z);
        /// <summary>
        /// A zero vector gives NaN components here, whereas Unity returns the zero vector when the
        /// magnitude is tiny.
        /// </summary>
        public Vector3 normalized => this * (1f / magnitude);
        public float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;
    }

    /// <summary>
    /// == compares the four floats exactly here, as record equality does. Unity's Color == counts
    /// colours within a tiny distance of each other as equal, and Unity's Vector3 == does the same.
    /// </summary>
    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp(t, 0f, 1f);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public record struct RectInt(Vector2Int min, Vector2Int size)
    {
        public int xMin => min.x;
        public int yMin => min.y;
        public int xMax => min.x + size.x;
        public int yMax => min.y + size.y;
        public int width => size.x;
        public int height => size.y;
        public Vector2 center => new Vector2(min.x + size.x / 2f, min.y + size.y / 2f);
    }

    public record struct Rect(float x, float y, float width, float height);

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public record struct Bounds(Vector3 center, Vector3 size)
    {
        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;
    }

    public readonly struct Ray
    {
        public readonly Vector3 origin;
        public readonly Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0f, 1f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public static class Random
    {
        /// <summary>
        /// The generator is seeded with 0, so every run draws the same sequence; Unity seeds its
        /// generator differently on each run.
        /// </summary>
        private static readonly System.Random Source = new System.Random(0);

        /// <summary>The upper bound is excluded, as in the engine's int overload.</summary>
        public static int Range(int min, int max) => Source.Next(min, max);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None, L, PageUp, PageDown, RightArrow, LeftArrow, UpArrow, DownArrow }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is a fixed 1920 by 1080 here, whereas Unity reports the current window
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        /// <summary>False for null and for a destroyed object, as in the engine.</summary>
        public static implicit operator bool(Object o) => o is object && !o.destroyed;

        /// <summary>A copy of the object with copies of its components, active in the scene.</summary>
        public static GameObject Instantiate(GameObject original) => original.Copy(original.name + "(Clone)");

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The rotation argument is ignored here, whereas Unity gives the copy that rotation.
            var copy = Instantiate(original);
            copy.transform.position = position;
            return copy;
        }

        public static void DestroyImmediate(Object o)
        {
            if (o is Component component)
            {
                component.gameObject.Components.Remove(component);
            }
            else if (o is GameObject gameObject)
            {
                GameObject.Scene.Remove(gameObject);
                gameObject.Components.ForEach(c => c.destroyed = true);
            }
            o.destroyed = true;
        }

        /// <summary>Keeps the object when the stand-in world is laid anew.</summary>
        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).kept = true;

        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.Scene.Where(o => o.activeSelf).SelectMany(o => o.Components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        /// <summary>The objects in the scene; prefabs are kept out of it.</summary>
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.Add(this);
        }

        public Transform transform { get; }
        public int layer;
        internal bool kept;
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type, true));

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        /// <summary>The stand-in's objects have no children, so this is the object's own components.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Components.OfType<T>().ToArray();

        public static GameObject Find(string name) => Scene.FirstOrDefault(o => o.activeSelf && o.name == name);

        /// <summary>Takes the object out of the scene, as an asset is.</summary>
        internal GameObject AsPrefab()
        {
            Scene.Remove(this);
            return this;
        }

        internal GameObject Copy(string copyName)
        {
            var copy = new GameObject(copyName) { layer = layer, activeSelf = activeSelf };
            copy.transform.position = transform.position;
            foreach (var component in Components.Skip(1))
            {
                copy.Attach(component.Clone());
            }
            return copy;
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>The stand-in's objects have no parents, so this is the object's own component.</summary>
        public T GetComponentInParent<T>() => gameObject.GetComponent<T>();

        internal virtual Component Clone() => (Component)MemberwiseClone();
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        /// <summary>
        /// forward is a plain field here, independent of any rotation; in Unity it follows the
        /// transform's rotation.
        /// </summary>
        public Vector3 forward = Vector3.forward;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();

        /// <summary>Runs the routine at once up to its first yield; the frame loop resumes it when it is due.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // A coroutine holds no link to its behaviour here, so destroying or deactivating the
            // behaviour does not stop it as it would in Unity.
            var coroutine = new Coroutine(routine);
            if (coroutine.Step())
            {
                Running.Add(coroutine);
            }
            return coroutine;
        }

        internal void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator routine;
        private float resumeTime;
        private int resumeFrame;

        internal Coroutine(IEnumerator routine) => this.routine = routine;

        internal bool Due => Time.frameCount >= resumeFrame && Time.time >= resumeTime;

        /// <summary>Runs to the next yield; false once the routine has ended.</summary>
        internal bool Step()
        {
            if (!routine.MoveNext())
            {
                return false;
            }
            resumeFrame = Time.frameCount + 1;
            // Any other yielded value, a Coroutine included, resumes on the next frame here; Unity
            // waits for a yielded Coroutine to end.
            resumeTime = routine.Current is WaitForSeconds wait ? Time.time + wait.Seconds : 0f;
            return true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public static class LayerMask
    {
        private static readonly string[] Layers = { "Default", "static_solid", "terrain", "piece", "piece_nonsolid", "character" };

        /// <summary>
        /// Layer numbers are positions in this list, whereas in Unity they come from the project's
        /// layer settings.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>Physics over the box colliders in the scene, taken axis-aligned.</summary>
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            var found = false;
            foreach (var collider in Colliders(layerMask))
            {
                if (collider.Raycast(new Ray(origin, direction), out var hit, maxDistance))
                {
                    hitInfo = hit;
                    maxDistance = hit.distance;
                    found = true;
                }
            }
            return found;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // The orientation and queryTriggerInteraction arguments are ignored here, whereas
            // Unity rotates the box by the orientation.
            var box = new Bounds(center, halfExtents * 2f);
            var count = 0;
            foreach (var collider in Colliders(mask))
            {
                var other = collider.bounds;
                if (count < results.Length && Enumerable.Range(0, 3).All(a => box.min[a] <= other.max[a] && other.min[a] <= box.max[a]))
                {
                    results[count++] = collider;
                }
            }
            return count;
        }

        private static IEnumerable<Collider> Colliders(int mask) => Object.FindObjectsOfType<Collider>()
            .Where(c => (mask & 1 << c.gameObject.layer) != 0);
    }

    public abstract class Collider : Component
    {
        public abstract Bounds bounds { get; }

        /// <summary>Where the ray enters this collider's bounds within the distance.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            // Because near starts at 0, a ray that starts inside the box hits at distance 0 here;
            // Unity's raycasts do not detect a collider their origin is inside.
            float near = 0f, far = maxDistance;
            for (var axis = 0; axis < 3; axis++)
            {
                float from = ray.origin[axis], step = ray.direction[axis];
                if (Math.Abs(step) < 1e-6f)
                {
                    if (from < bounds.min[axis] || from > bounds.max[axis])
                    {
                        return false;
                    }
                    continue;
                }
                float a = (bounds.min[axis] - from) / step, b = (bounds.max[axis] - from) / step;
                near = Math.Max(near, Math.Min(a, b));
                far = Math.Min(far, Math.Max(a, b));
                if (near > far)
                {
                    return false;
                }
            }
            hitInfo = new RaycastHit { collider = this, point = ray.origin + ray.direction * near, distance = near };
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size = new Vector3(1f, 1f, 1f);

        public override Bounds bounds => new Bounds(transform.position, size);
    }

    public enum MeshTopology { Triangles, Quads }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Color[] colors { get; private set; } = new Color[0];
        public int[] indices { get; private set; } = new int[0];
        public Bounds bounds { get; private set; }

        /// <summary>Only a hint to the GPU upload, which the stand-in does not have.</summary>
        public void MarkDynamic()
        {
        }

        public void Clear()
        {
            vertices = new Vector3[0];
            colors = new Color[0];
            indices = new int[0];
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetIndices(List<int> inIndices, MeshTopology topology, int submesh) => indices = inIndices.ToArray();

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var min = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z));
            var max = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z));
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, whereas Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, int> ints = new Dictionary<string, int>();

        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; }
        public void SetInt(string name, int value) => ints[name] = value;
        public int GetInt(string name) => ints.TryGetValue(name, out var value) ? value : 0;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight }

    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>The label drawn in the current frame, null when none was.</summary>
        public static string LastLabel { get; internal set; }

        public static void Label(Rect position, string text, GUIStyle style) => LastLabel = text;
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }

    public enum CullMode { Off, Front, Back }
}
