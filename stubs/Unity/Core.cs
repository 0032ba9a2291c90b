// Engine stand-in: Unity's objects, components, hierarchy and MonoBehaviour lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in memory. Each Object gets a rising instance id and a
    /// destroyed flag that makes == treat it as null. GameObjects sit in one global list and hold
    /// their components. Lifecycle calls the MonoBehaviour messages by reflection, while EngineLoop
    /// runs Start, Update and the end-of-frame destroys. Instantiate copies a GameObject's
    /// hierarchy with a map from each original to its copy, rewrites references inside the copied
    /// components through that map, and only then starts the Awake/OnEnable path on the copies.
    /// SetActive and enabled snapshot activity before a change, so only behaviours whose state
    /// flipped get OnEnable or OnDisable.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int _nextId;
        readonly int _id = Interlocked.Increment(ref _nextId);
        internal bool destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().Name})";
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Unity destroys at the end of the frame; the object stays usable until then.
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.DestroyLater(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { destroyed = true; }
        /// <summary>
        /// This does nothing in this stub; in Unity the target survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)CloneObject(original, parent, instantiateInWorldSpace);

        protected virtual Object CloneForInstantiate() => (Object)MemberwiseClone();

        static Object CloneObject(Object original, Transform parent, bool worldStays)
        {
            if (IsNull(original)) throw new ArgumentException("Instantiate needs an object to copy, not null.");
            GameObject sourceGo = original is GameObject g ? g : (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                var copy = original.CloneForInstantiate();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var cloneGo = sourceGo.CloneHierarchy(map);
            cloneGo.name = sourceGo.name + "(Clone)";
            foreach (var clone in map.Values.OfType<Component>().ToList()) RemapFields(clone, map);
            cloneGo.transform.SetParentInternal(parent, worldStays, notify: false);
            cloneGo.RunInstantiateLifecycle();
            return original is GameObject ? cloneGo : map[original];
        }

        static void RemapFields(object target, Dictionary<Object, Object> map)
        {
            for (var type = target.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = f.GetValue(target);
                    if (value is Object o) { if (map.TryGetValue(o, out var m)) f.SetValue(target, m); }
                    else if (value is Events.UnityEventBase ev) f.SetValue(target, ev.CloneWithoutRuntimeListeners());
                    else if (value is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
                    {
                        var copy = (Array)arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var me)) copy.SetValue(me, i);
                        f.SetValue(target, copy);
                    }
                    else if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>)
                             && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (var e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out var me) ? me : e);
                        f.SetValue(target, copy);
                    }
                }
            }
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.All())
            {
                if (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (go is T tg) found.Add(tg);
                foreach (var c in go.components) if (!c.destroyed && c is T tc) found.Add(tc);
            }
            // sortMode is ignored and results are always ordered by instance id; in Unity,
            // FindObjectsSortMode.None gives no set order.
            return found.OrderBy(o => o.GetInstanceID()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        static readonly List<GameObject> _all = new List<GameObject>();
        internal static List<GameObject> All() { lock (_all) return _all.Where(g => !g.destroyed).ToList(); }

        internal readonly List<Component> components = new List<Component>();
        Transform _transform;
        bool _activeSelf = true;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub; Unity throws when a tag that is not
        /// defined in the project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            _transform = rect ? new RectTransform() : new Transform();
            _transform.Attach(this);
            this.components.Add(_transform);
            lock (_all) _all.Add(this);
            if (components != null)
                foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        GameObject(bool _) { lock (_all) _all.Add(this); }

        public Transform transform => _transform;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value || destroyed) return;
            var before = HierarchySnapshot();
            _activeSelf = value;
            Lifecycle.ApplyActivation(before);
        }

        // The behaviours below this object with their activity before a change, so the change can raise OnEnable/OnDisable.
        internal List<(MonoBehaviour, bool)> HierarchySnapshot()
        {
            var list = new List<(MonoBehaviour, bool)>();
            foreach (var mb in _transform.SelfAndDescendants().SelectMany(t => t.gameObject.components).OfType<MonoBehaviour>())
                list.Add((mb, mb.isActiveAndEnabled));
            return list;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(_transform is RectTransform)) ReplaceTransform(new RectTransform());
                return _transform;
            }
            // [RequireComponent] types are added first, as Unity does (a UI Graphic turns the Transform into a RectTransform).
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.type != null && GetComponent(r.type) == null) AddComponent(r.type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            if (c is MonoBehaviour mb) Lifecycle.Added(mb);
            return c;
        }

        internal void ReplaceTransform(Transform replacement)
        {
            var old = _transform;
            replacement.Attach(this);
            replacement.CopyFrom(old);
            components[components.IndexOf(old)] = replacement;
            _transform = replacement;
            old.destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            _transform.SelfAndDescendants().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components).Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = _transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public static GameObject Find(string name)
        {
            if (name != null && name.Contains('/'))
            {
                var path = name.TrimStart('/');
                var rootName = path.Split('/')[0];
                foreach (var root in All().Where(g => g.transform.parent == null && g.name == rootName && g.activeInHierarchy))
                {
                    var rest = path.Length > rootName.Length ? path.Substring(rootName.Length + 1) : "";
                    var t = rest.Length == 0 ? root.transform : root.transform.Find(rest);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return All().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        internal GameObject CloneHierarchy(Dictionary<Object, Object> map)
        {
            var clone = new GameObject(true) { name = name, layer = layer, tag = tag };
            clone._activeSelf = _activeSelf;
            map[this] = clone;
            foreach (var c in components)
            {
                if (c.destroyed) continue;
                // MemberwiseClone copies every field, private and non-serialized ones included;
                // Unity's Instantiate copies only serialized fields, so the others come out as a
                // fresh instance has them.
                var cc = (Component)c.CloneComponent();
                if (cc is MonoBehaviour cmb) cmb.ResetLifecycleForClone();
                cc.Attach(clone);
                clone.components.Add(cc);
                map[c] = cc;
                if (c == _transform) clone._transform = (Transform)cc;
            }
            clone._transform.ResetHierarchy();
            foreach (var child in _transform.Children())
                child.gameObject.CloneHierarchy(map).transform.SetParentInternal(clone._transform, false, notify: false);
            return clone;
        }

        internal void RunInstantiateLifecycle()
        {
            foreach (var t in _transform.SelfAndDescendants().ToList())
                foreach (var mb in t.gameObject.components.OfType<MonoBehaviour>().ToList())
                    Lifecycle.Added(mb);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in _transform.Children().ToList()) child.gameObject.DestroyNow();
            foreach (var c in components.ToList()) if (c is MonoBehaviour mb) Lifecycle.Destroying(mb);
            foreach (var c in components) c.destroyed = true;
            _transform.SetParentInternal(null, false, notify: false);
            destroyed = true;
            lock (_all) _all.Remove(this);
        }
    }

    public class Component : Object
    {
        GameObject _gameObject;
        internal void Attach(GameObject go) => _gameObject = go;
        internal object CloneComponent() => MemberwiseClone();
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject?.name ?? base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject; Unity refuses to destroy
            // a Transform and logs an error instead.
            if (this is Transform) { _gameObject?.DestroyNow(); return; }
            if (this is MonoBehaviour mb) Lifecycle.Destroying(mb);
            destroyed = true;
            _gameObject?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                bool before = isActiveAndEnabled;
                _enabled = value;
                if (this is MonoBehaviour mb) Lifecycle.ActivityChanged(mb, before);
            }
        }
        public bool isActiveAndEnabled => _enabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, startQueued;
        internal CancellationTokenSource destroyCts;
        public CancellationToken destroyCancellationToken => (destroyCts ??= new CancellationTokenSource()).Token;
        internal void ResetLifecycleForClone() { awoken = started = startQueued = false; destroyCts = null; }
    }

    // Calls the MonoBehaviour messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) as Unity does.
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (_methods)
            {
                if (_methods.TryGetValue((type, name), out var m)) return m;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return _methods[(type, name)] = m;
            }
        }

        internal static void Call(MonoBehaviour mb, string name)
        {
            var m = Find(mb.GetType(), name);
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Added(MonoBehaviour mb)
        {
            if (mb.gameObject.activeInHierarchy) Wake(mb);
        }

        static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken)
            {
                mb.awoken = true;
                EngineLoop.Register(mb);
                Call(mb, "Awake");
            }
            if (mb.isActiveAndEnabled) Enable(mb);
        }

        static void Enable(MonoBehaviour mb)
        {
            Call(mb, "OnEnable");
            if (!mb.started && !mb.startQueued) { mb.startQueued = true; EngineLoop.QueueStart(mb); }
        }

        internal static void ActivityChanged(MonoBehaviour mb, bool before)
        {
            bool now = mb.isActiveAndEnabled;
            if (!mb.awoken) { if (mb.gameObject.activeInHierarchy) Wake(mb); return; }
            if (now && !before) Enable(mb);
            else if (!now && before) Call(mb, "OnDisable");
        }

        internal static void ApplyActivation(List<(MonoBehaviour mb, bool before)> snapshot)
        {
            foreach (var (mb, before) in snapshot)
                if (!mb.destroyed) ActivityChanged(mb, before);
        }

        internal static void Destroying(MonoBehaviour mb)
        {
            if (mb.destroyed) return;
            if (mb.isActiveAndEnabled && mb.awoken) Call(mb, "OnDisable");
            if (mb.awoken) Call(mb, "OnDestroy");
            mb.destroyCts?.Cancel();
            EngineLoop.Unregister(mb);
        }
    }
}
