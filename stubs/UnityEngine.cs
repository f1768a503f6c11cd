// Stand-in for the game engine (UnityEngine), which cannot run here. It is not the engine: it holds
// only the members that src/ and the example call, behaving as the engine does for those calls.
// Objects live in one list; Engine.RunFrame runs one frame (Start, then Update, for active
// behaviours), Application.Quit runs OnApplicationQuit, Engine.Unload ends the scene. No renderer,
// no input system.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class Object
    {
        string _name = "";
        internal bool destroyed;

        public virtual string name { get { return _name; } set { _name = value; } }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return (aNull || bNull) ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !(o is null) && !o.destroyed; }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>Clones the whole hierarchy of the original; fields pointing into it point into the clone.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var root = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            var clone = CloneObject(root, null, map);
            foreach (var pair in map)
                if (pair.Value is Component comp && !(comp is Transform))
                    Remap(comp, map);
            Engine.AwakeHierarchy(clone);
            return (T)map[original];
        }

        static GameObject CloneObject(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { active = source.active };
            go.transform.position = source.transform.position;
            if (parent != null) go.transform.SetParent(parent, false);
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (var comp in source.components.Where(x => !(x is Transform)))
            {
                var copy = (Component)comp.MemberwiseClone();
                copy.gameObject = go;
                if (copy is MonoBehaviour mb) mb.awoken = mb.started = false;
                go.components.Add(copy);
                Engine.objects.Add(copy);
                map[comp] = copy;
            }
            foreach (Transform child in source.transform)
                CloneObject(child.gameObject, go.transform, map);
            return go;
        }

        static void Remap(Component comp, Dictionary<Object, Object> map)
        {
            for (var type = comp.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(comp);
                    if (value is Object o && map.TryGetValue(o, out var mapped))
                        field.SetValue(comp, mapped);
                    else if (value is Events.UnityEventBase e)
                        field.SetValue(comp, e.CloneFor(map));
                    else if (value is IList list && field.FieldType.IsGenericType)
                        field.SetValue(comp, Activator.CreateInstance(field.FieldType, list));
                }
            }
        }

        /// <summary>
        /// In this stub the object is gone at once: it compares equal to null and leaves
        /// Engine.objects and its parent right away, and no OnDestroy runs. Unity delays
        /// destruction to the end of the frame and calls OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.destroyed = true;
            Engine.objects.Remove(obj);
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList())
                    Destroy(child.gameObject);
                foreach (var comp in go.components.ToList())
                    Destroy(comp);
                go.transform.parent?.children.Remove(go.transform);
            }
            else if (obj is Component comp)
            {
                comp.gameObject.components.Remove(comp);
            }
        }

        /// <summary>
        /// Does nothing in this stub, while Unity keeps the object alive across scene loads. Here
        /// Engine.Unload destroys everything.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    /// <summary>The host's part of the stand-in: frames, quitting and unloading.</summary>
    public static class Engine
    {
        internal static readonly List<Object> objects = new List<Object>();

        /// <summary>
        /// Only Start and Update are called. Unlike Unity there is no OnEnable, OnDisable or
        /// LateUpdate, and a Start written as a coroutine would not run its body.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            var behaviours = objects.OfType<MonoBehaviour>().ToList();
            foreach (var b in behaviours.Where(b => !b.started && b.isActiveAndEnabled))
            {
                b.started = true;
                Call(b, "Start");
            }
            foreach (var b in behaviours.Where(b => b.started && b.isActiveAndEnabled))
                Call(b, "Update");
        }

        /// <summary>Ends the scene: every object is destroyed, the clock restarts and PlayerPrefs are read anew.</summary>
        public static void Unload()
        {
            foreach (var go in objects.OfType<GameObject>().Where(g => g.transform.parent == null).ToList())
                Object.Destroy(go);
            objects.Clear();
            Time.time = Time.unscaledTime = Time.deltaTime = 0;
            PlayerPrefs.values = null;
        }

        internal static void AwakeHierarchy(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var b in go.components.OfType<MonoBehaviour>().Where(b => !b.awoken).ToList())
            {
                b.awoken = true;
                Call(b, "Awake");
            }
            foreach (Transform child in go.transform.children.ToList())
                AwakeHierarchy(child.gameObject);
        }

        internal static void Call(MonoBehaviour b, string method)
        {
            if (b.destroyed) return;
            b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(b, null);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var comp = new T { gameObject = this };
            components.Add(comp);
            Engine.objects.Add(comp);
            Engine.AwakeHierarchy(this);
            return comp;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            Engine.AwakeHierarchy(this);
        }

        /// <summary>The first active GameObject of that name.</summary>
        public static GameObject Find(string name)
        {
            return Engine.objects.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>().FirstOrDefault(); }

        /// <summary>Depth first, active GameObjects only.</summary>
        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            Collect(gameObject, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, List<T> found)
        {
            if (!go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform)
                Collect(child.gameObject, found);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position;

        public Transform root => parent == null ? this : parent.root;
        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }

        /// <summary>
        /// worldPositionStays is ignored and position never changes, while Unity, when given true,
        /// keeps the object's world position.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            Engine.AwakeHierarchy(gameObject);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    public enum LogType { Error, Log }

    public static class Debug
    {
        public static void Log(object message) { Application.Report(message, LogType.Log); }
        public static void LogError(object message) { Application.Report(message, LogType.Error); }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        /// <summary>Set by the host: the folder the engine's Assets folder would be.</summary>
        public static string dataPath { get; set; } = "";

        /// <summary>
        /// The stack trace is always empty in this stub, unlike the one Unity's logMessageReceived
        /// passes.
        /// </summary>
        internal static void Report(object message, LogType type) { logMessageReceived?.Invoke(message?.ToString(), "", type); }

        /// <summary>
        /// Only runs OnApplicationQuit on active behaviours. Unlike a Unity player nothing shuts
        /// down, so frames can keep running.
        /// </summary>
        public static void Quit()
        {
            foreach (var b in Engine.objects.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList())
                Engine.Call(b, "OnApplicationQuit");
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1080 in this stub, unlike Unity, which reports the real width of the screen or
        /// window.
        /// </summary>
        public static int width => 1080;
    }

    /// <summary>Kept as JSON in a file in the user's data folder, outside the checkout.</summary>
    public static class PlayerPrefs
    {
        static readonly string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "PlayerPrefs.json");
        internal static Dictionary<string, int> values;

        static Dictionary<string, int> Values => values ??= File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(file)) : new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue = 0) { return Values.TryGetValue(key, out var v) ? v : defaultValue; }
        public static void SetInt(string key, int value) { Values[key] = value; }
        /// <summary>
        /// Values reach the file only through Save, while Unity also writes PlayerPrefs to disk
        /// when the application quits.
        /// </summary>
        public static void Save() { File.WriteAllText(file, JsonSerializer.Serialize(Values)); }
    }

    /// <summary>Reads Application.dataPath/Resources: PNG files as Texture2D, other files as TextAsset.</summary>
    public static class Resources
    {
        public static Object Load(string path)
        {
            string dir = Path.Combine(Application.dataPath, "Resources", Path.GetDirectoryName(path));
            string file = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault() : null;
            if (file == null) return null;
            if (file.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return new Texture2D(file);
            return new TextAsset { name = Path.GetFileNameWithoutExtension(file), text = File.ReadAllText(file) };
        }

        public static T Load<T>(string path) where T : Object { return Load(path) as T; }

        /// <summary>Only sprites: one for each PNG in the folder, in the order of their names.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(Application.dataPath, "Resources", path);
            if (!Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir, "*.png").OrderBy(f => f, StringComparer.Ordinal).Select(f =>
            {
                var tex = new Texture2D(f);
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)) as T;
            }).ToArray();
        }
    }

    public class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true }); }
    }

    public class Texture2D : Object
    {
        public int width { get; }
        public int height { get; }

        /// <summary>Width and height come from the PNG header.</summary>
        internal Texture2D(string pngFile)
        {
            byte[] header = new byte[24];
            using (var fs = File.OpenRead(pngFile)) fs.ReadExactly(header);
            width = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
            height = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
            name = Path.GetFileNameWithoutExtension(pngFile);
        }
    }

    public class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // Only the texture's name is kept; the rect and pivot are ignored, unlike Unity's
            // Sprite.
            return new Sprite { name = texture.name };
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0, 0, 0);
        public static Color white => new Color(1, 1, 1);
        public static bool operator ==(Color x, Color y) { return x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a; }
        public static bool operator !=(Color x, Color y) { return !(x == y); }
        public override bool Equals(object other) { return other is Color c && this == c; }
        public override int GetHashCode() { return (r, g, b, a).GetHashCode(); }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        /// <summary>
        /// Has no effect in this stub, while Unity adds the required component when the attributed
        /// one is added.
        /// </summary>
        public RequireComponent(Type type) { }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Nothing of it is called; the namespace is what src/ names.</summary>
    public static class SceneManager { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        /// <summary>Listeners a scene holds; a clone calls them on the clone's objects.</summary>
        protected List<Delegate> persistent = new List<Delegate>();
        protected List<Delegate> runtime = new List<Delegate>();

        internal UnityEventBase CloneFor(Dictionary<Object, Object> map)
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.runtime = new List<Delegate>();
            copy.persistent = persistent.Select(d => d.Target is Object t && map.TryGetValue(t, out var n) ? Delegate.CreateDelegate(d.GetType(), n, d.Method) : d).ToList();
            return copy;
        }

        protected void Call(params object[] args)
        {
            foreach (var d in persistent.Concat(runtime).ToList())
                d.DynamicInvoke(args);
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { runtime.Add(call); }
        public void AddPersistentListener(UnityAction call) { persistent.Add(call); }
        public void Invoke() { Call(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { runtime.Add(call); }
        public void Invoke(T0 arg0) { Call(arg0); }
    }
}
