// Stand-in for Unity's object model: Object (with its fake null), GameObject, Component, Behaviour, MonoBehaviour, and the
// MissingReferenceException that a destroyed object's members throw.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        static int nextId;
        readonly int instanceId = ++nextId;
        internal bool destroyed;
        string objName = "";

        /// <summary>
        /// In this stub, name, tag, transform and the other members keep working after an object is
        /// destroyed, while Unity throws MissingReferenceException when a destroyed object's
        /// members are used.
        /// </summary>
        public virtual string name
        {
            get => objName;
            set => objName = value;
        }

        public int GetInstanceID() => instanceId;

        static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => instanceId;
        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object obj) => Engine.Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) => Engine.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => Engine.KeepOnLoad(target);

        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Clone(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
        {
            var clone = Engine.Clone(original, parent);
            var t = clone is GameObject g ? g.transform : ((Component)(Object)clone).transform;
            t.position = position;
            t.rotation = rotation;
            return clone;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault();

        /// <summary>
        /// sortMode is not applied here, so results keep the order Engine lists them in, whereas
        /// Unity sorts by instance ID under FindObjectsSortMode.InstanceID; FindFirstObjectByType
        /// therefore need not return the lowest ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            IEnumerable<Object> all = Engine.AllComponents.Where(c => c.gameObject.activeInHierarchy);
            if (typeof(T) == typeof(GameObject))
            {
                all = Engine.AllObjects.Where(g => g.activeInHierarchy);
            }
            return all.OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfState = true;
        internal bool keepOnLoad;
        Transform trs;

        public int layer;
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when a tag that
        /// is not defined is set.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            trs = rect ? new RectTransform() : new Transform();
            trs.go = this;
            this.components.Add(trs);
            Engine.Register(this);
            foreach (var type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform => trs;
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfState;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                for (var t = trs; t != null; t = t.parentTrs)
                {
                    if (!t.go.activeSelfState) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (value == activeSelfState) return;
            Engine.ChangeHierarchy(this, () => activeSelfState = value);
        }

        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if ((type == typeof(RectTransform) || type.IsDefined(typeof(Internal.UsesRectTransformAttribute), true)) && !(trs is RectTransform))
            {
                var rt = new RectTransform();
                trs.CopyTo(rt);
                components[0] = rt;
                trs = rt;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                return trs;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            Engine.ApplySerializedDefaults(c);
            components.Add(c);
            Engine.ComponentAdded(c);
            return c;
        }

        internal void SetTransform(Transform t)
        {
            trs = t;
            components[0] = t;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            trs.SelfAndDescendants().Where(t => includeInactive || t.go.activeInHierarchy).SelectMany(t => t.go.components.OfType<T>()).ToArray();

        /// <summary>
        /// No activity check is made here, while Unity's GetComponentInParent without
        /// includeInactive skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = trs; t != null; t = t.parentTrs)
            {
                var c = t.go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// options is not passed on in this stub, while Unity logs an error under RequireReceiver
        /// when no component has the method.
        /// </summary>
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var mb in components.OfType<MonoBehaviour>().ToArray())
            {
                Engine.CallMessage(mb, methodName, value);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;

        public override string name
        {
            get => go.name;
            set => go.name = value;
        }

        public string tag
        {
            get => go.tag;
            set => go.tag = value;
        }

        public bool CompareTag(string t) => go.CompareTag(t);
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) =>
            go.SendMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        internal bool enabledState = true;
        internal bool awoken, started, onEnableCalled;

        public bool enabled
        {
            get => enabledState;
            set
            {
                if (value == enabledState) return;
                enabledState = value;
                Engine.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => enabledState && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);

        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutine(this, routine);

        public void StopAllCoroutines() => Engine.StopCoroutines(this);
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message)
        {
        }
    }

    namespace Internal
    {
        /// <summary>Stand-in marker: adding a component of this type gives its object a RectTransform (UI).</summary>
        [AttributeUsage(AttributeTargets.Class, Inherited = true)]
        public class UsesRectTransformAttribute : Attribute
        {
        }
    }
}
