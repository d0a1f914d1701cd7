// Stand-in for the Unity engine: one in-memory scene of GameObjects and components, frames run by the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }
    public enum LightType { Spot, Directional, Point }
    public enum KeyCode { None, F5 }

    public class Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        public string name { get; set; }
        /// <summary>
        /// Removes the object at once; Unity defers destruction to the end of the frame and also
        /// destroys components, which are ignored here.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!(o is GameObject g) || !all.Remove(g)) return;
            foreach (Transform c in g.transform.children.ToArray()) Destroy(c.gameObject);
            foreach (MonoBehaviour b in g.comps.OfType<MonoBehaviour>()) Engine.Send(b, "OnDestroy");
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            return all.SelectMany(g => g.comps.Cast<Object>().Prepend(g)).OfType<T>().ToArray();
        }
        public static void DontDestroyOnLoad(Object target) => ((target as Component)?.gameObject ?? (GameObject)target).kept = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal bool kept;
        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
            AddComponent<Transform>();
        }
        internal bool Kept => transform.parent?.gameObject.Kept ?? kept;
        public Transform transform => (Transform)comps[0];
        public bool activeInHierarchy => all.Contains(this);
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this, name = name };
            comps.Add(c);
            Engine.Send(c, "Awake");
            return c;
        }
        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        /// <summary>
        /// includeInactive is ignored; Unity skips inactive objects unless it is true.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => transform.Tree().SelectMany(t => t.gameObject.comps.OfType<T>()).ToArray();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position { get; set; }
        public Transform parent { get; private set; }
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
        internal IEnumerable<Transform> Tree() => children.SelectMany(c => c.Tree()).Prepend(this);
    }

    public class MonoBehaviour : Component { }
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Always a unit box at the position, unlike Unity, which uses the mesh.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class Light : Component
    {
        public LightType type;
        public Color color;
        public float range, intensity;
    }
    public class Camera : Component
    {
        /// <summary>
        /// Returns the first camera found; Unity returns the enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault();
        public RenderTexture targetTexture { get; set; }
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 d = p - transform.position;
            // A fixed 60° vertical field of view that ignores rotation; Unity uses the camera's
            // own field of view and transform.
            float h = 2 * d.z * (float)Math.Tan(Math.PI / 6);
            return new Vector3(0.5f + d.x / (h * pixelRect.width / pixelRect.height), 0.5f + d.y / h, d.z);
        }
    }
    public class Texture { }
    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }
    public class RenderTexture : Texture
    {
        public int width, height;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }
    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Bounds b)
        {
            Vector3 lo = Vector3.Min(min, b.min), hi = Vector3.Max(max, b.max);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }
    }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() => $"({x:0}, {y:0}, {width:0}, {height:0})";
    }
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() => $"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})";
    }

    public static class Mathf
    {
        public static int Clamp(int v, int min, int max) => Math.Max(min, Math.Min(max, v));
        public static float Clamp(float v, float min, float max) => Math.Max(min, Math.Min(max, v));
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
    }
    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        public static int Range(int min, int max) => rng.Next(min, max);
    }
    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }
    public static class Screen
    {
        /// <summary>
        /// Fixed sizes here, unlike Unity's actual screen.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
    public static class Input
    {
        internal static KeyCode down, pressed;
        public static bool GetKeyDown(KeyCode key) => down == key;
        public static void Press(KeyCode key) => pressed = key;
    }
    public static class GUI
    {
        public static Color color = new Color(1, 1, 1);
        public static readonly List<string> Lines = new List<string>();
        public static void Box(Rect r, string text) => Lines.Add("Box " + r + " " + text);
        public static void Label(Rect r, string text) => Lines.Add("Label " + r + " " + text);
        public static void DrawTexture(Rect r, Texture t) => Lines.Add("Texture " + r + " " + color);
    }
    public static class Engine
    {
        public static void Frame(float seconds)
        {
            Time.unscaledTime += seconds;
            Input.down = Input.pressed;
            Input.pressed = KeyCode.None;
            foreach (MonoBehaviour b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)) Send(b, "Update");
            GUI.Lines.Clear();
            foreach (MonoBehaviour b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)) Send(b, "OnGUI");
            Input.down = KeyCode.None;
        }
        internal static void Send(Component c, string message)
        {
            try { c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene
    {
        public int handle;
        public string name;
    }
    public static class SceneManager
    {
        static Scene active = new Scene { handle = 1 };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;
        /// <summary>
        /// Loads at once and fires sceneLoaded before returning; Unity completes the load in the
        /// next frame.
        /// </summary>
        public static void LoadScene(string name)
        {
            foreach (GameObject g in Object.all.ToArray()) if (!g.Kept) Object.Destroy(g);
            active = new Scene { handle = active.handle + 1, name = name };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
