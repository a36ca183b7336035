// Stand-in for the Unity player loop, and the host's calls (run frames, load scenes, set serialized fields).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> toDestroy = new List<(Object, float)>();
        static readonly ConcurrentQueue<Action> posts = new ConcurrentQueue<Action>();
        static readonly LoopContext context = new LoopContext();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static string pendingScene;
        static double realStart;
        static string projectPath, dataFolder;

        internal static event Action OnUpdate, OnPhysics, OnFrameEnd, OnReset;

        /// <summary>Frames keep pace with real time (for awaited Task.Delay in the scripts).</summary>
        public static bool RealTime;

        /// <summary>Called with a scene's name when it loads, to build that scene's objects.</summary>
        public static Action<string> SceneBuilder;

        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>URLs given to Application.OpenURL.</summary>
        public static readonly List<string> OpenedUrls = new List<string>();

        /// <summary>Language that Application.systemLanguage reports.</summary>
        public static SystemLanguage SystemLanguage = SystemLanguage.English;

        /// <summary>Exceptions thrown by the scripts' callbacks (logged, as Unity does, and kept here).</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static int Frame { get; private set; }

        /// <summary>The absolute path of src/, found by walking up from the running program.</summary>
        public static string ProjectPath
        {
            get
            {
                if (projectPath == null)
                {
                    var dir = new DirectoryInfo(AppContext.BaseDirectory);
                    while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "CodingBlock.csproj")))
                    {
                        dir = dir.Parent;
                    }
                    projectPath = dir == null ? AppContext.BaseDirectory : Path.Combine(dir.FullName, "src");
                }
                return projectPath;
            }
        }

        internal static string DataFolder
        {
            get
            {
                if (dataFolder == null)
                {
                    dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", "Allavex", "CodingBlock");
                    Directory.CreateDirectory(dataFolder);
                }
                return dataFolder;
            }
        }

        internal static IEnumerable<Component> AllComponents => objects.Where(g => !g.destroyed).SelectMany(g => g.components).Where(c => !c.destroyed).ToList();
        internal static IEnumerable<GameObject> AllObjects => objects.Where(g => !g.destroyed).ToList();

        #region Host calls

        /// <summary>Destroys every object, clears the engine's state and gives PlayerPrefs a fresh data folder.</summary>
        public static void Reset()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            foreach (var g in objects.Where(g => g.transform.parentTrs == null).ToList())
            {
                DestroyNow(g);
            }
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            toDestroy.Clear();
            while (posts.TryDequeue(out _))
            {
            }
            context.Clear();
            OnReset?.Invoke();
            SceneManager.Reset();
            PlayerPrefs.Reset();
            pendingScene = null;
            SceneBuilder = null;
            RealTime = false;
            QuitRequested = false;
            OpenedUrls.Clear();
            Exceptions.Clear();
            SystemLanguage = SystemLanguage.English;
            Time.Reset();
            Frame = 0;
            dataFolder = Path.Combine(Path.GetTempPath(), "codingblock-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataFolder);
        }

        /// <summary>Runs frames.</summary>
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames && !QuitRequested; i++)
            {
                RunFrame();
            }
        }

        /// <summary>Runs frames until cond holds (true) or maxSeconds of game time pass (false).</summary>
        public static bool RunUntil(Func<bool> cond, float maxSeconds = 30f)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            float end = Time.time + maxSeconds;
            while (!cond())
            {
                if (Time.time >= end || QuitRequested) return cond();
                RunFrame();
            }
            return true;
        }

        /// <summary>Runs frames for the given game time.</summary>
        public static void Wait(float seconds)
        {
            float end = Time.time + seconds;
            RunUntil(() => Time.time >= end, seconds + 1f);
        }

        /// <summary>Sets a field (private or serialized) as a scene would.</summary>
        public static void SetField(object target, string field, object value)
        {
            FindField(target.GetType(), field).SetValue(target, value);
        }

        public static T GetField<T>(object target, string field) => (T)FindField(target.GetType(), field).GetValue(target);

        static FieldInfo FindField(Type type, string field)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(field, Members);
                if (f != null) return f;
            }
            throw new MissingFieldException(type.Name, field);
        }

        #endregion

        #region Player loop

        static void RunFrame()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            if (Frame == 0) realStart = clock.Elapsed.TotalSeconds;
            Time.Advance();
            Frame++;

            if (pendingScene != null)
            {
                var name = pendingScene;
                pendingScene = null;
                DoLoadScene(name);
            }

            int n = posts.Count;
            while (n-- > 0 && posts.TryDequeue(out var post))
            {
                Safe(post);
            }

            RunStarts();

            foreach (var b in Live())
            {
                // FixedUpdate runs exactly once per frame here, while Unity runs it zero or more
                // times per frame at a fixed timestep.
                Call(b, "FixedUpdate");
            }
            Resume(c => c.wait is WaitForFixedUpdate);

            context.Drain();

            foreach (var b in Live())
            {
                Call(b, "Update");
            }
            Resume(c => c.Ready());
            Safe(() => OnUpdate?.Invoke());

            foreach (var b in Live())
            {
                Call(b, "LateUpdate");
            }
            Safe(() => OnPhysics?.Invoke());
            Resume(c => c.wait is WaitForEndOfFrame);
            Safe(() => OnFrameEnd?.Invoke());

            foreach (var d in toDestroy.Where(d => d.at <= Time.time).ToList())
            {
                toDestroy.Remove(d);
                DestroyNow(d.obj);
            }

            if (RealTime)
            {
                double target = realStart + Time.time;
                while (clock.Elapsed.TotalSeconds < target)
                {
                    Thread.Sleep(1);
                    context.Drain();
                }
            }
        }

        static void RunStarts()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var pending = Ordered(behaviours.Where(b => !b.started && !b.destroyed && b.isActiveAndEnabled && b is MonoBehaviour)).ToList();
                if (pending.Count == 0) return;
                foreach (var b in pending)
                {
                    if (b.started || b.destroyed || !b.isActiveAndEnabled) continue;
                    b.started = true;
                    var m = Method(b.GetType(), "Start");
                    if (m == null) continue;
                    object r = null;
                    Safe(() => r = m.Invoke(b, null));
                    if (r is IEnumerator e)
                    {
                        StartCoroutine((MonoBehaviour)b, e);
                    }
                }
            }
        }

        static List<Behaviour> Live() => Ordered(behaviours.Where(b => b.started && !b.destroyed && b.isActiveAndEnabled)).ToList();

        static IEnumerable<Behaviour> Ordered(IEnumerable<Behaviour> list) => list.OrderBy(b => ExecutionOrder(b.GetType()));

        static int ExecutionOrder(Type t) => t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        internal static void Post(Action a) => posts.Enqueue(a);

        internal static void Safe(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                if (e is TargetInvocationException tie && tie.InnerException != null) e = tie.InnerException;
                Exceptions.Add(e);
                Debug.LogError(e.ToString());
            }
        }

        static MethodInfo Method(Type type, string name)
        {
            lock (methods)
            {
                if (!methods.TryGetValue((type, name), out var m))
                {
                    for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    {
                        m = t.GetMethods(Members).FirstOrDefault(x => x.Name == name);
                    }
                    methods[(type, name)] = m;
                }
                return m;
            }
        }

        static void Call(Behaviour b, string name)
        {
            if (!(b is MonoBehaviour)) return;
            var m = Method(b.GetType(), name);
            if (m != null && m.GetParameters().Length == 0)
            {
                Safe(() => m.Invoke(b, null));
            }
        }

        internal static void CallMessage(MonoBehaviour b, string name, object arg)
        {
            var m = Method(b.GetType(), name);
            if (m == null) return;
            Safe(() => m.Invoke(b, m.GetParameters().Length == 0 ? null : new[] { arg }));
        }

        #endregion

        #region Objects and lifecycle

        internal static void Register(GameObject g)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            objects.Add(g);
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is Behaviour b)
            {
                behaviours.Add(b);
                if (c.go.activeInHierarchy) Activate(new[] { b });
            }
        }

        static void Activate(IEnumerable<Behaviour> list)
        {
            foreach (var b in Ordered(list).ToList())
            {
                if (b.destroyed || !b.go.activeInHierarchy) continue;
                if (!b.awoken)
                {
                    b.awoken = true;
                    Call(b, "Awake");
                }
                if (b.enabledState && !b.onEnableCalled && b.go.activeInHierarchy && !b.destroyed)
                {
                    b.onEnableCalled = true;
                    Call(b, "OnEnable");
                }
            }
        }

        static void Deactivate(Behaviour b)
        {
            if (b.onEnableCalled)
            {
                b.onEnableCalled = false;
                Call(b, "OnDisable");
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.go.activeInHierarchy) return;
            if (b.enabledState) Activate(new[] { b });
            else Deactivate(b);
        }

        /// <summary>Runs a change (activation, parenting) and then the Awake/OnEnable/OnDisable it causes.</summary>
        internal static void ChangeHierarchy(GameObject root, Action change)
        {
            var before = root.transform.SelfAndDescendants().ToDictionary(t => t.go, t => t.go.activeInHierarchy);
            change();
            var turnedOn = new List<Behaviour>();
            foreach (var pair in before)
            {
                bool now = pair.Key.activeInHierarchy;
                if (now == pair.Value) continue;
                var list = pair.Key.components.OfType<Behaviour>().ToList();
                if (now)
                {
                    turnedOn.AddRange(list);
                }
                else
                {
                    foreach (var b in list)
                    {
                        Deactivate(b);
                    }
                    coroutines.RemoveAll(c =>
                    {
                        bool stop = c.owner.go == pair.Key;
                        if (stop) c.done = true;
                        return stop;
                    });
                }
            }
            Activate(turnedOn);
        }

        internal static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.destroyed) return;
            toDestroy.Add((obj, Time.time + t));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            // Unity refuses to destroy a Transform and logs an error, while this stub destroys its
            // game object instead.
            if (obj is Transform tr)
            {
                obj = tr.go;
            }
            if (obj is GameObject g)
            {
                var all = g.transform.SelfAndDescendants().ToList();
                foreach (var t in all)
                {
                    foreach (var b in t.go.components.OfType<Behaviour>())
                    {
                        Deactivate(b);
                    }
                }
                foreach (var t in all)
                {
                    foreach (var c in t.go.components.ToList())
                    {
                        DestroyComponent(c);
                    }
                    t.go.destroyed = true;
                    objects.Remove(t.go);
                }
                g.transform.parentTrs?.children.Remove(g.transform);
                g.transform.parentTrs = null;
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b) Deactivate(b);
                DestroyComponent(c);
                c.go.components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        static void DestroyComponent(Component c)
        {
            coroutines.RemoveAll(co =>
            {
                bool stop = co.owner == c;
                if (stop) co.done = true;
                return stop;
            });
            if (c is Behaviour b)
            {
                if (b.awoken) Call(b, "OnDestroy");
                behaviours.Remove(b);
            }
            c.destroyed = true;
        }

        internal static void KeepOnLoad(Object target)
        {
            var g = target is GameObject go ? go : (target as Component)?.go;
            // Unity applies DontDestroyOnLoad only to root objects and warns for others, while
            // this stub keeps the root of whatever object it is given, with its whole hierarchy.
            if (g != null) g.transform.root.go.keepOnLoad = true;
        }

        internal static void LoadScene(string name) => pendingScene = name;

        static void DoLoadScene(string name)
        {
            foreach (var g in objects.Where(g => g.transform.parentTrs == null && !g.keepOnLoad).ToList())
            {
                DestroyNow(g);
            }
            var old = SceneManager.GetActiveScene();
            SceneManager.SetActive(name);
            SceneBuilder?.Invoke(name);
            SceneManager.RaiseChanged(old, SceneManager.GetActiveScene());
        }

        #endregion

        #region Serialization

        static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField)));

        static bool IsUserSerializable(Type t) =>
            t.IsClass && !t.IsAbstract && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t)
            && t.IsDefined(typeof(SerializableAttribute), false) && !t.Assembly.FullName.StartsWith("System")
            && !t.Assembly.FullName.StartsWith("mscorlib") && t.GetConstructor(Type.EmptyTypes) != null;

        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(Members))
                {
                    if (IsSerialized(f)) yield return f;
                }
            }
        }

        /// <summary>Gives serialized fields the values Unity's serializer leaves: no null string, array or list.</summary>
        internal static void ApplySerializedDefaults(object target, int depth = 0)
        {
            // Defaults go down at most five nested levels (depth 0 to 4), while Unity's serializer
            // stops at a depth limit of 10.
            if (depth > 4) return;
            foreach (var f in SerializedFields(target.GetType()))
            {
                if (f.GetValue(target) != null) continue;
                var t = f.FieldType;
                object v = null;
                if (t == typeof(string)) v = "";
                else if (t.IsArray) v = Array.CreateInstance(t.GetElementType(), 0);
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) v = Activator.CreateInstance(t);
                else if (IsUserSerializable(t))
                {
                    v = Activator.CreateInstance(t);
                    ApplySerializedDefaults(v, depth + 1);
                }
                if (v != null) f.SetValue(target, v);
            }
        }

        /// <summary>Instantiate: clones a hierarchy and points references inside it at the clones.</summary>
        internal static T Clone<T>(T original, Transform parent) where T : Object
        {
            var rootGo = original is GameObject g ? g : ((Component)(Object)original).go;
            var map = new Dictionary<Object, Object>();
            var srcAll = rootGo.transform.SelfAndDescendants().ToList();

            GameObject holder = new GameObject("(instantiate)");
            holder.activeSelfState = false;
            foreach (var st in srcAll)
            {
                var ng = new GameObject(st.go == rootGo ? st.go.name + "(Clone)" : st.go.name);
                ng.activeSelfState = st.go.activeSelfState;
                ng.layer = st.go.layer;
                ng.tag = st.go.tag;
                if (st is RectTransform)
                {
                    var rt = new RectTransform();
                    ng.transform.CopyTo(rt);
                    ng.SetTransform(rt);
                }
                map[st.go] = ng;
                map[st] = ng.transform;
            }
            foreach (var st in srcAll)
            {
                var ng = (GameObject)map[st.go];
                var np = st.go == rootGo ? holder.transform : (Transform)map[st.parentTrs];
                ng.transform.parentTrs = np;
                np.children.Add(ng.transform);
                foreach (var c in st.go.components.Skip(1))
                {
                    var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                    nc.go = ng;
                    ng.components.Add(nc);
                    map[c] = nc;
                }
            }
            foreach (var st in srcAll)
            {
                foreach (var c in st.go.components)
                {
                    CopyFields(c, map[c], map);
                }
            }
            var clone = (GameObject)map[rootGo];
            foreach (var c in clone.transform.SelfAndDescendants().SelectMany(t => t.go.components).OfType<Behaviour>())
            {
                behaviours.Add(c);
            }
            clone.transform.SetParent(parent, false);
            DestroyNow(holder);
            return (T)map[original];
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            // Classes of this assembly keep engine state in plain fields, so each of their fields
            // is copied whether serialized or not. Fields of other classes are copied only when
            // serialized, as with Unity's Instantiate. Readonly fields are skipped in both cases,
            // so the values the constructor set stay.
            bool stub = src.GetType().Assembly == typeof(Engine).Assembly;
            for (var t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Component) || t == typeof(Transform)) continue;
                foreach (var f in t.GetFields(Members))
                {
                    if (f.IsStatic || f.IsInitOnly) continue;
                    if (t == typeof(Behaviour))
                    {
                        if (f.Name == nameof(Behaviour.enabledState)) f.SetValue(dst, f.GetValue(src));
                        continue;
                    }
                    if (stub || IsSerialized(f)) f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
            if (src is Transform st)
            {
                var dt = (Transform)dst;
                dt.localPosition = st.localPosition;
                dt.localRotation = st.localRotation;
                dt.localScale = st.localScale;
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var m) ? m : o;
                case Events.UnityEventBase e:
                    // The clone gets an empty event of the same type, while Unity keeps the
                    // persistent listeners set in the inspector and drops only those added with
                    // AddListener.
                    return Activator.CreateInstance(e.GetType(), true);
                case Array a:
                    var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map), i);
                    return na;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) nl.Add(CopyValue(x, map));
                    return nl;
            }
            if (IsUserSerializable(v.GetType()))
            {
                var n = Activator.CreateInstance(v.GetType());
                foreach (var f in SerializedFields(v.GetType()))
                {
                    f.SetValue(n, CopyValue(f.GetValue(v), map));
                }
                return n;
            }
            return v;
        }

        #endregion

        #region Coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine(owner, routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c == null) return;
            c.done = true;
            coroutines.Remove(c);
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in coroutines.Where(c => c.owner == owner && c.stack.Contains(routine)).ToList())
            {
                StopCoroutine(c);
            }
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines.Where(c => c.owner == owner).ToList())
            {
                StopCoroutine(c);
            }
        }

        static void Resume(Func<Coroutine, bool> ready)
        {
            foreach (var c in coroutines.ToList())
            {
                if (!c.done && c.advancedFrame != Frame && ready(c)) Advance(c);
            }
        }

        static void Advance(Coroutine c)
        {
            c.wait = null;
            c.advancedFrame = Frame;
            while (!c.done && c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                bool moved = false;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Exceptions.Add(e);
                    Debug.LogError(e.ToString());
                    StopCoroutine(c);
                    return;
                }
                if (c.done) return;
                if (!moved)
                {
                    c.stack.Pop();
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested && !(y is Coroutine))
                {
                    c.stack.Push(nested);
                    continue;
                }
                c.wait = y;
                if (y is WaitForSeconds w) c.resumeAt = Time.time + w.seconds - 1e-4f;
                return;
            }
            c.done = true;
            coroutines.Remove(c);
        }

        #endregion

        sealed class LoopContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state) => d(state);

            public override SynchronizationContext CreateCopy() => this;

            public void Drain()
            {
                int n = queue.Count;
                while (n-- > 0 && queue.TryDequeue(out var item))
                {
                    Safe(() => item.Item1(item.Item2));
                }
            }

            public void Clear()
            {
                while (queue.TryDequeue(out _))
                {
                }
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// This is always done here, so a coroutine yielding one resumes at the next ready check,
        /// while Unity's stays false until the operation finishes.
        /// </summary>
        public virtual bool isDone => true;
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset()
        {
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float resumeAt;
        internal bool done;
        internal int advancedFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Ready()
        {
            switch (wait)
            {
                case null:
                    return true;
                case WaitForSeconds _:
                    return Time.time >= resumeAt;
                case Coroutine other:
                    return other.done;
                case AsyncOperation op:
                    return op.isDone;
                case WaitForEndOfFrame _:
                case WaitForFixedUpdate _:
                    return false;
                default:
                    return true;
            }
        }
    }
}
