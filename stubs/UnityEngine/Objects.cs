// Stand-in for the Unity engine: objects, game objects, components, transforms, behaviours and their messages.
// Messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit) are found by name
// through reflection, as the engine does. Destroy takes effect at the end of the frame (PlayerLoop.RunFrame).
// Instantiate copies public and [SerializeField] fields, remapping references to objects inside the cloned hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)] public sealed partial class SerializeField : Attribute { }

    // AddComponent first adds the components a type requires.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }

    public partial class Object
    {
        static int nextId;
        internal static readonly List<Object> live = new List<Object>();
        readonly int id = --nextId;
        string m_Name = "";
        internal bool destroyed, destroyQueued;
        public HideFlags hideFlags { get; set; }

        public Object() { live.Add(this); }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";
        public int GetInstanceID() => id;

        static bool IsNull(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => ReferenceEquals(this, other) || other == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj) || obj.destroyQueued) return;
            obj.destroyQueued = true;
            PlayerLoop.QueueDestroy(obj, Time.time + t);
        }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }

        internal virtual void DestroyNow() { destroyed = true; live.Remove(this); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go)) return;
            // Unlike Unity, which warns and does nothing when the target is not on a root object,
            // this stub moves the whole root hierarchy of the target's object into the
            // DontDestroyOnLoad scene.
            Transform root = go.transform.root;
            SceneManager.Move(root.gameObject, SceneManager.DontDestroyScene);
        }

        // Active objects and enabled components of the type in the loaded scenes.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            live.OfType<T>().Where(o => !o.destroyed && (o is GameObject g ? g.scene.IsValid() && g.activeInHierarchy
                : o is Component c ? !IsNull(c.gameObject) && c.gameObject.scene.IsValid() && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled)
                : true)).ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Cloner.Clone(original, parent, instantiateInWorldSpace);
    }

    public static partial class Resources
    {
        // Every live object of the type, active or not, assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneData sceneData;
        bool m_Active = true;
        /// <summary>
        /// Any integer is stored here, unlike Unity, which logs an error for a layer outside 0 to
        /// 31 and does not set it.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws when the tag is not defined in
        /// the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Contains(typeof(RectTransform));
            Transform t = rect ? new RectTransform() : new Transform();
            t.gameObject = this;
            this.components.Add(t);
            SceneManager.Move(this, SceneManager.TargetScene);
            if (components != null)
                foreach (Type c in components)
                    if (c != typeof(RectTransform) && c != typeof(Transform)) AddComponent(c);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public Scene scene => new Scene(transform.root.gameObject.sceneData);
        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            bool before = activeInHierarchy;
            m_Active = value;
            if (before != activeInHierarchy) Lifecycle.HierarchyActivation(this, !before);
        }

        public static GameObject Find(string name)
        {
            // Each object's name is compared whole, so a name with '/' never matches here, unlike
            // Unity, which treats such a name as a path through the hierarchy.
            foreach (SceneData s in SceneManager.loaded.Append(SceneManager.DontDestroyScene))
                foreach (GameObject root in s.roots.ToArray())
                    foreach (Transform t in Lifecycle.Subtree(root.transform, false))
                        if (t.name == name) return t.gameObject;
            return null;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform) return null;
                RectTransform rt = new RectTransform();
                rt.ReplaceTransform(transform);
                return rt;
            }
            if (type == typeof(Transform)) return null;
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type required in new[] { r.m_Type0, r.m_Type1 })
                    if (required != null && GetComponent(required) == null) AddComponent(required);
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) PlayerLoop.behaviours.Add(mb);
            if (activeInHierarchy) Lifecycle.Awaken(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Lifecycle.Subtree(transform, includeInactive).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.components.OfType<T>());
            return found.ToArray();
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            Transform t = transform;
            if (activeInHierarchy) Lifecycle.HierarchyActivation(this, false);
            m_Active = false;
            foreach (Transform child in t.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray().Reverse()) c.DestroyNow(true);
            t.DetachFromParent();
            base.DestroyNow();
        }
    }

    public partial class Component : Object
    {
        GameObject m_GameObject;
        public GameObject gameObject { get => m_GameObject; internal set => m_GameObject = value; }
        public Transform transform => gameObject?.transform;
        internal override string GetName() => gameObject != null ? gameObject.name : base.GetName();
        internal override void SetName(string value) { if (gameObject != null) gameObject.name = value; else base.SetName(value); }
        public bool CompareTag(string t) => gameObject.CompareTag(t);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive) => gameObject.GetComponentsInParent<T>(includeInactive);

        internal bool awoken;
        internal override void DestroyNow() => DestroyNow(false);
        internal void DestroyNow(bool withObject)
        {
            if (destroyed) return;
            // Unity logs an error when a script tries to destroy a Transform, while this stub
            // returns without any message.
            if (this is Transform && !withObject) return; // a transform goes only with its object
            if (!withObject && this is Behaviour b && b.enabled && awoken && gameObject.activeInHierarchy) Lifecycle.Send(this, "OnDisable");
            if (awoken) Lifecycle.Send(this, "OnDestroy");
            if (this is MonoBehaviour mb) { mb.StopAllCoroutines(); PlayerLoop.behaviours.Remove(mb); }
            gameObject.components.Remove(this);
            base.DestroyNow();
        }
    }

    public partial class Behaviour : Component
    {
        bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (gameObject == null || !gameObject.activeInHierarchy || destroyed) return;
                if (value) { if (!awoken) Lifecycle.Awaken(this); else Lifecycle.Send(this, "OnEnable"); }
                else Lifecycle.Send(this, "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_Enabled && awoken && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(this, routine);
            coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopAllCoroutines() { foreach (Coroutine c in coroutines.ToArray()) c.Stop(); }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }
        internal virtual Vector3 GetLocalPosition() => m_LocalPosition;
        internal virtual void SetLocalPosition(Vector3 v) => m_LocalPosition = v;
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => GetLocalScale(); set => m_LocalScale = value; }
        internal virtual Vector3 GetLocalScale() => m_LocalScale;
        public Vector3 position
        {
            get => m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 lossyScale => m_Parent == null ? localScale : Vector3.Scale(m_Parent.lossyScale, localScale);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localPosition + m_LocalRotation * Vector3.Scale(localScale, p);
            return m_Parent == null ? v : m_Parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = m_Parent == null ? p : m_Parent.InverseTransformPoint(p);
            v = Quaternion.Inverse(m_LocalRotation) * (v - localPosition);
            Vector3 s = localScale;
            return new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
        public void Rotate(float xAngle, float yAngle, float zAngle) => m_LocalRotation = m_LocalRotation * Quaternion.Euler(xAngle, yAngle, zAngle);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_Parent) return;
            for (Transform t = p; t != null; t = t.m_Parent) if (t == this) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            bool before = gameObject.activeInHierarchy;
            SceneData scene = root.gameObject.sceneData;
            DetachFromParent();
            if (p == null) SceneManager.Move(gameObject, scene ?? SceneManager.TargetScene);
            else { m_Parent = p; p.children.Add(this); gameObject.sceneData = null; }
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = m_Parent == null ? Vector3.one : m_Parent.lossyScale;
                m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (before != gameObject.activeInHierarchy) Lifecycle.HierarchyActivation(gameObject, !before);
        }
        internal void DetachFromParent()
        {
            if (m_Parent != null) { m_Parent.children.Remove(this); m_Parent = null; }
            else gameObject.sceneData?.roots.Remove(gameObject);
            gameObject.sceneData = null;
        }

        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) { List<GameObject> r = gameObject.sceneData?.roots; if (r != null) { r.Remove(gameObject); r.Insert(Math.Clamp(index, 0, r.Count), gameObject); } return; }
            m_Parent.children.Remove(this); m_Parent.children.Insert(Math.Clamp(index, 0, m_Parent.children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.m_Parent) if (t == p) return true; return false; }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        internal void CopyFrom(Transform o) { m_LocalPosition = o.m_LocalPosition; m_LocalRotation = o.m_LocalRotation; m_LocalScale = o.m_LocalScale; }

        internal void ReplaceTransform(Transform old)
        {
            // AddComponent<RectTransform> swaps the object's plain Transform for a RectTransform.
            GameObject go = old.gameObject;
            gameObject = go;
            CopyFrom(old);
            m_Parent = old.m_Parent;
            if (m_Parent != null) m_Parent.children[m_Parent.children.IndexOf(old)] = this;
            foreach (Transform c in old.children) { c.m_Parent = this; children.Add(c); }
            go.components[0] = this;
            old.Forget();
            localPosition = old.m_LocalPosition;
        }
        internal void Forget() { children.Clear(); m_Parent = null; destroyed = true; live.Remove(this); }
    }

    static partial class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (cache.TryGetValue((type, message), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return cache[(type, message)] = m;
        }

        internal static object Send(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return null;
            MethodInfo m = Find(c.GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        // Awake, then OnEnable when enabled: what AddComponent and a first activation do.
        internal static void Awaken(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken) { c.awoken = true; Send(c, "Awake"); }
            if (!c.destroyed && c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Send(c, "OnEnable");
        }

        internal static IEnumerable<Transform> Subtree(Transform t, bool includeInactive = true)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) yield break;
            yield return t;
            foreach (Transform c in t.children.ToArray())
                foreach (Transform d in Subtree(c, includeInactive)) yield return d;
        }

        // Runs OnEnable (and a pending Awake) or OnDisable on each object whose activeInHierarchy just changed:
        // the root and the descendants that are active themselves.
        internal static void HierarchyActivation(GameObject go, bool active)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (go.destroyed) return;
                if (active) Awaken(c);
                else if (c is Behaviour b && b.enabled && c.awoken)
                {
                    Send(c, "OnDisable");
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
            foreach (Transform t in go.transform.children.ToArray())
                if (t.gameObject.activeSelf && !t.destroyed) HierarchyActivation(t.gameObject, active);
        }
    }

    static partial class Cloner
    {
        // Game objects and components only: nothing else is instantiated.
        internal static Object Clone(Object original, Transform parent, bool worldStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            // Unity can also clone ScriptableObjects and other assets, but here any original that
            // is not a GameObject or Component throws InvalidCastException.
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = CopyTree(source, map);
            clone.name = source.name + "(Clone)";
            clone.SetActiveSilently(false);
            // Without a parent, or kept in world space, the clone starts where the original is in the world.
            if (parent == null || worldStays) { clone.transform.position = source.transform.position; clone.transform.rotation = source.transform.rotation; }
            if (parent != null) clone.transform.SetParent(parent, worldStays);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(pair.Key, pair.Value, map);
            clone.SetActive(source.activeSelf);
            return original is GameObject ? clone : map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            bool rect = source.transform is RectTransform;
            GameObject go = new GameObject(source.name, rect ? new[] { typeof(RectTransform) } : null);
            go.SetActiveSilently(source.activeSelf);
            go.layer = source.layer; go.tag = source.tag; go.hideFlags = source.hideFlags;
            map[source] = go; map[source.transform] = go.transform;
            go.transform.CopyFrom(source.transform);
            if (rect) ((RectTransform)go.transform).CopyRect((RectTransform)source.transform);
            foreach (Component c in source.components.Skip(1))
            {
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.gameObject = go; go.components.Add(n);
                if (n is MonoBehaviour mb) PlayerLoop.behaviours.Add(mb);
                map[c] = n;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject cc = CopyTree(child.gameObject, map);
                cc.transform.DetachFromParent();
                cc.transform.m_Parent = go.transform; go.transform.children.Add(cc.transform);
            }
            return go;
        }

        static bool Serialized(FieldInfo f) => !f.IsStatic && !f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));

        // Fields of the plug-in's and the game's types are copied when serialized; the stand-in's own component
        // types keep all their state in fields, so those are all copied.
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (t.Assembly == typeof(Object).Assembly ? !f.IsDefined(typeof(NonSerializedAttribute), false) : Serialized(f)) f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
            if (from is Behaviour b) ((Behaviour)to).SetEnabledSilently(b.enabled);
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (depth > 8) return v;
            // The clone gets a new, empty event, so persistent listeners set in the inspector are
            // lost, unlike Unity, which copies them with the other serialized data.
            if (v is Events.UnityEventBase) return Activator.CreateInstance(v.GetType(), true);
            if (v is Array a)
            {
                Array n = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return n;
            }
            Type t = v.GetType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList n = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) n.Add(CopyValue(e, map, depth + 1));
                return n;
            }
            // Unity does not serialize dictionaries, so a clone there keeps the dictionary from
            // its field initializer, while this stub copies each entry into a new dictionary.
            if (v is IDictionary d && t.GetConstructor(Type.EmptyTypes) != null)
            {
                IDictionary n = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in d) n[e.Key] = CopyValue(e.Value, map, depth + 1);
                return n;
            }
            if (t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly && !(v is Delegate))
            {
                object n = t.IsValueType ? v : Activator.CreateInstance(t, true);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (Serialized(f)) f.SetValue(n, CopyValue(f.GetValue(v), map, depth + 1));
                return n;
            }
            return v;
        }
    }

    public partial class GameObject
    {
        internal void SetActiveSilently(bool value) => m_Active = value;
    }
    public partial class Behaviour
    {
        internal void SetEnabledSilently(bool value) => m_Enabled = value;
    }
}
