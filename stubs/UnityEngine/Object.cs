// Stand-in for the Unity engine (UnityEngine.dll): a plain object model with Unity's null rules, GameObjects,
// components and the transform hierarchy. No rendering. Written from the bridge's calls, not from Unity's source.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of everything Unity owns: a destroyed object compares equal to null and reads false.</summary>
    public class Object
    {
        static int _ids;
        readonly int _id = ++_ids;
        internal bool Destroyed;
        string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.Destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Dead(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Destroyed at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object obj) { if (obj) Engine.Doom(obj); }
        /// <summary>
        /// The delay is ignored, so the object is destroyed at the end of this frame; Unity waits t
        /// seconds first.
        /// </summary>
        public static void Destroy(Object obj, float t) => Destroy(obj);
        /// <summary>Kept when a scene loads (no scenes are loaded here).</summary>
        public static void DontDestroyOnLoad(Object target) { }
        /// <summary>Destroyed at once.</summary>
        public static void DestroyImmediate(Object obj) { if (obj) obj.Kill(); }

        internal virtual void Kill() { Destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // This stub copies only GameObjects and components and throws for anything else;
            // Unity's Instantiate also copies other objects, such as ScriptableObjects.
            if (source == null) throw new ArgumentException("Instantiate: only GameObjects and components are copied here");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map.ToList()) if (pair.Value is Component c) c.Remap(map);
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            copy.Wake();
            return (T)map[original];
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.All.Where(g => g && (includeInactive || g.activeInHierarchy))
                .SelectMany(g => g.Components).OfType<T>().Where(c => c).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;
        bool _woken;
        /// <summary>
        /// Any number is kept here; Unity takes only layers 0 to 31 and reports an error for
        /// others.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string is accepted here; Unity throws when a tag that is not defined in the project
        /// is set.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            Add(rect ? new RectTransform() : new Transform());
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) transform.Activated(!was);
        }

        /// <summary>Runs Awake and OnEnable once the object is first active in the hierarchy.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            transform.Activated(true);
        }

        internal void ActivateOwn(bool on)
        {
            foreach (Component c in Components.ToArray())
                if (c is Behaviour b && !b.Destroyed) b.Switch(on);
        }

        Component Add(Component c)
        {
            c.gameObject = this;
            if (c is Transform t) transform = t;
            Components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                var rect = new RectTransform();
                transform.MoveTo(rect);
                Components[Components.IndexOf(transform)] = rect;
                rect.gameObject = this;
                transform = rect;
                return rect;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Add(c);
            if (c is Behaviour b && activeInHierarchy) b.Switch(true);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);

        /// <summary>The active root object with that name, or a path from one.</summary>
        public static GameObject Find(string name)
        {
            string[] parts = name.Trim('/').Split('/');
            foreach (GameObject g in All.ToArray())
            {
                if (!g || !g.activeInHierarchy || g.transform.parent != null || g.name != parts[0]) continue;
                Transform t = parts.Length == 1 ? g.transform : g.transform.Find(string.Join("/", parts.Skip(1)));
                if (t && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            foreach (GameObject g in All.ToArray())
                if (parts.Length == 1 && g && g.activeInHierarchy && g.name == name) return g;
            return null;
        }

        internal override void Kill()
        {
            if (Destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.Kill();
            bool was = activeInHierarchy;
            foreach (Component c in Components.ToArray())
            {
                if (c is Behaviour b && was) b.Switch(false);
                if (c is MonoBehaviour m) Engine.Message(m, "OnDestroy");
                c.Destroyed = true;
            }
            transform.Detach();
            Destroyed = true;
            All.Remove(this);
        }

        internal GameObject CloneTree(Dictionary<object, object> map)
        {
            var copy = new GameObject(name) { _active = _active, layer = layer, tag = tag };
            copy.Components.Clear();
            foreach (Component c in Components)
            {
                Component d = c.CloneShallow();
                d.gameObject = copy;
                d.Destroyed = false;
                copy.Components.Add(d);
                if (d is Transform t) { copy.transform = t; t.Children = new List<Transform>(); t.ParentTransform = null; }
                map[c] = d;
            }
            map[this] = copy;
            foreach (Transform child in transform.Children)
            {
                GameObject kid = child.gameObject.CloneTree(map);
                kid.transform.ParentTransform = copy.transform;
                copy.transform.Children.Add(kid.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => transform.GetComponentsInChildren<Component>(includeInactive).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);
        /// <summary>This object's components of the type and its parents', nearest first.</summary>
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) results.AddRange(t.gameObject.GetComponents<T>());
        }

        internal override void Kill()
        {
            if (Destroyed) return;
            if (this is Behaviour b) b.Switch(false);
            if (this is MonoBehaviour m) Engine.Message(m, "OnDestroy");
            Destroyed = true;
            gameObject.Components.Remove(this);
        }

        /// <summary>
        /// Copies every field, private and unserialized ones included; Unity's Instantiate copies
        /// only serialized fields, so the copy's other fields keep their initial values.
        /// </summary>
        internal Component CloneShallow() => (Component)MemberwiseClone();

        /// <summary>After Instantiate: fields that point into the copied tree point at the copies.</summary>
        internal void Remap(Dictionary<object, object> map)
        {
            for (Type t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsValueType) continue;
                    object v = f.GetValue(this);
                    if (v != null && map.TryGetValue(v, out object to)) f.SetValue(this, to);
                    // Listeners added while the game runs are not copied, as in Unity.
                    else if (v is Events.UnityEventBase) f.SetValue(this, Activator.CreateInstance(v.GetType()));
                }
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool Awoken, On;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) Switch(value);
            }
        }
        public bool isActiveAndEnabled => _enabled && !Destroyed && gameObject.activeInHierarchy;

        /// <summary>Unity's messages as the object or the component turns on and off.</summary>
        internal void Switch(bool on)
        {
            if (on)
            {
                if (!Awoken) { Awoken = true; if (this is MonoBehaviour m0) { Engine.Register(m0); Engine.Message(m0, "Awake"); } }
                if (!_enabled || On || Destroyed) return;
                On = true;
                OnEnabled();
                if (this is MonoBehaviour m) Engine.Message(m, "OnEnable");
            }
            else if (On)
            {
                On = false;
                OnDisabled();
                if (this is MonoBehaviour m) { Engine.Message(m, "OnDisable"); m.StopAllCoroutines(); }
            }
        }

        internal virtual void OnEnabled() { }
        internal virtual void OnDisabled() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
        public void StopAllCoroutines() => Engine.StopAll(this);
    }
}
