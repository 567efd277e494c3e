// Stand-in for the Unity engine (UnityEngine): objects and components in Unity's order, coroutines,
// and the frame loop (Engine) that the example and the tests run. Only what the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string _name;
        public virtual string name { get { return _name; } set { _name = value; } }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) { return IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        private static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>A copy named "name(Clone)" with the original's transform (components are not copied).</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var source = original as GameObject;
            if (source == null) throw new NotSupportedException("Instantiate: GameObject only");
            var copy = new GameObject(source.name + "(Clone)");
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localScale = source.transform.localScale;
            return copy as T;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return GameObject.all.Where(g => !g.destroyed).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            all.Add(this);
        }

        public T AddComponent<T>() where T : Component
        {
            var component = Attach((T)Activator.CreateInstance(typeof(T), true));
            var behaviour = component as MonoBehaviour;
            if (behaviour != null) Engine.Awake(behaviour);
            return component;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public static GameObject Find(string name) { return all.FirstOrDefault(g => !g.destroyed && g.name == name); }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    /// <summary>Position without rotation or scale of the parent.</summary>
    public sealed class Transform : Component
    {
        /// <summary>
        /// Assigning parent here leaves localPosition as it is, so position moves with the new
        /// parent. Unity's parent setter keeps the world position and recomputes the local one.
        /// </summary>
        public Transform parent;
        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Vector3 position { get { return parent == null ? localPosition : parent.position + localPosition; } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartCoroutine(this, routine); }
        public void StopCoroutine(IEnumerator routine) { Engine.StopCoroutine(this, routine); }
    }

    public class ScriptableObject : Object { }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>A running coroutine: a stack of enumerators, the top one being stepped.</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private double _waitUntil;
        private WWW _waitFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            this.owner = owner;
            this.root = root;
            _stack.Push(root);
        }

        /// <summary>Runs until the next yield that waits; a yielded IEnumerator runs to its end first.</summary>
        internal void Step()
        {
            if (done || Engine.Now < _waitUntil || (_waitFor != null && !_waitFor.isDone)) return;
            _waitFor = null;
            while (!done && _stack.Count > 0)
            {
                // Nothing resumes once Quit was called, as when the player process ends.
                if (owner == null || Application.IsQuitting) { done = true; return; }
                var top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogError(e); done = true; return; }
                if (!moved) { _stack.Pop(); continue; }
                var current = top.Current;
                // A yielded Coroutine, as StartCoroutine returns, falls through to a one-frame
                // wait here. Unity waits until that coroutine has finished.
                if (current is IEnumerator) { _stack.Push((IEnumerator)current); continue; }
                // The wait runs on real elapsed time here; Unity's WaitForSeconds counts scaled
                // game time.
                if (current is WaitForSeconds) _waitUntil = Engine.Now + ((WaitForSeconds)current).seconds;
                if (current is WWW) _waitFor = (WWW)current;
                return;
            }
            done = true;
        }
    }

    /// <summary>
    /// Stand-in only: the engine's frame loop. Awake and OnEnable run on AddComponent, Start (also
    /// IEnumerator Start) before the first Update, then Update, then the coroutines; OnApplicationQuit
    /// at the end of the frame in which Quit was called, after which nothing runs.
    /// </summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> _started = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> _toStart = new List<MonoBehaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static double _lastFrame;
        private static bool _quitSent;

        internal static double Now { get { return _clock.Elapsed.TotalSeconds; } }

        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            if (_quitSent) return;
            Time.deltaTime = (float)(Now - _lastFrame);
            _lastFrame = Now;
            while (_toStart.Count > 0 && !Application.IsQuitting)
            {
                var batch = _toStart.ToArray();
                _toStart.Clear();
                foreach (var behaviour in batch.Where(b => b != null))
                {
                    _started.Add(behaviour);
                    var routine = Call(behaviour, "Start") as IEnumerator;
                    if (routine != null) StartCoroutine(behaviour, routine);
                }
            }
            foreach (var behaviour in _started.ToArray())
            {
                if (behaviour != null && !Application.IsQuitting) Call(behaviour, "Update");
            }
            foreach (var coroutine in _coroutines.ToArray()) coroutine.Step();
            _coroutines.RemoveAll(c => c.done);
            if (Application.IsQuitting)
            {
                _quitSent = true;
                foreach (var behaviour in _started.Concat(_toStart).Where(b => b != null).ToArray()) Call(behaviour, "OnApplicationQuit");
            }
        }

        /// <summary>Runs frames until done() or the seconds have passed; answers done().</summary>
        public static bool RunUntil(Func<bool> done, float seconds = 10f)
        {
            var end = Now + seconds;
            while (!done() && Now < end && !_quitSent)
            {
                Frame();
                System.Threading.Thread.Sleep(5);
            }
            return done();
        }

        /// <summary>Destroys every object and forgets the run, as a new start of the player would.</summary>
        public static void Reset()
        {
            foreach (var g in GameObject.all)
            {
                g.destroyed = true;
                foreach (var c in g.components) c.destroyed = true;
            }
            GameObject.all.Clear();
            _started.Clear();
            _toStart.Clear();
            _coroutines.Clear();
            _quitSent = false;
            Application.IsQuitting = false;
            Application.OpenedURLs.Clear();
            PlayerPrefs.Reload();
            _lastFrame = Now;
        }

        internal static void Awake(MonoBehaviour behaviour)
        {
            Call(behaviour, "Awake");
            Call(behaviour, "OnEnable");
            _toStart.Add(behaviour);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            _coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in _coroutines.Where(c => c.owner == owner && c.root == routine)) c.done = true;
        }

        /// <summary>Calls the message method nearest the component's own class; an exception is logged.</summary>
        private static object Call(MonoBehaviour behaviour, string message)
        {
            var key = (behaviour.GetType(), message);
            MethodInfo method;
            if (!_methods.TryGetValue(key, out method))
            {
                for (var t = behaviour.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                }
                _methods[key] = method;
            }
            try { return method == null ? null : method.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); return null; }
        }
    }

    public static class Time
    {
        /// <summary>Real time since the previous frame.</summary>
        public static float deltaTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Math.Clamp(t, 0f, 1f); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
        /// <summary>
        /// The context is ignored here; Unity's uses it to point the editor at that object.
        /// </summary>
        public static void LogError(object message, Object context) { LogError(message); }
        public static void LogErrorFormat(string format, params object[] args) { LogError(string.Format(format, args)); }
    }

    public static class Application
    {
        /// <summary>Stand-in only: the URLs OpenURL was given.</summary>
        public static readonly List<string> OpenedURLs = new List<string>();
        /// <summary>Stand-in only: Quit was called.</summary>
        public static bool IsQuitting { get; internal set; }

        /// <summary>
        /// Always true here; in the Unity editor it is false outside play mode.
        /// </summary>
        public static bool isPlaying { get { return true; } }
        public static string streamingAssetsPath { get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); } }
        public static string persistentDataPath { get { return Path.Combine(AppContext.BaseDirectory, "PersistentData"); } }

        public static void OpenURL(string url)
        {
            Console.WriteLine("[Application.OpenURL] " + url);
            OpenedURLs.Add(url);
        }

        public static void Quit()
        {
            Console.WriteLine("[Application.Quit]");
            IsQuitting = true;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed portrait size in this stub; Unity's reports the actual screen resolution.
        /// </summary>
        public static int width { get { return 1080; } }
        public static int height { get { return 1920; } }
        public static bool fullScreen { get; set; }
    }

    public static class SystemInfo
    {
        public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }
        /// <summary>
        /// The machine name here; Unity's gives the device's hardware model.
        /// </summary>
        public static string deviceModel { get { return Environment.MachineName; } }
    }

    /// <summary>Kept in memory, written to persistentDataPath/PlayerPrefs.json by Save.</summary>
    public static class PlayerPrefs
    {
        private class Store
        {
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
        }

        private static Store _store;
        private static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }
        private static Store Data
        {
            get
            {
                if (_store == null)
                {
                    _store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) : new Store();
                }
                return _store;
            }
        }

        internal static void Reload() { _store = null; }

        public static bool HasKey(string key) { return Data.strings.ContainsKey(key) || Data.ints.ContainsKey(key); }
        public static string GetString(string key) { string v; return Data.strings.TryGetValue(key, out v) ? v : string.Empty; }
        public static void SetString(string key, string value) { Data.ints.Remove(key); Data.strings[key] = value; }
        public static int GetInt(string key, int defaultValue) { int v; return Data.ints.TryGetValue(key, out v) ? v : defaultValue; }
        public static void SetInt(string key, int value) { Data.strings.Remove(key); Data.ints[key] = value; }
        public static void DeleteAll() { _store = new Store(); }

        /// <summary>
        /// Only this call writes the file in the stub; Unity also writes PlayerPrefs on its own
        /// when the application quits.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Data));
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
}
