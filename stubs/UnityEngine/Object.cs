// Stand-in for the Unity engine's object model (UnityEngine.CoreModule): Object, GameObject,
// Component, Behaviour, MonoBehaviour. A destroyed object compares equal to null, Destroy waits for
// the end of the frame, Instantiate deep-clones a hierarchy, and scripts get their messages by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        internal int _id = ++_nextId;
        internal bool _destroyed;
        private string _name = "";

        public string name
        {
            get { return this is Component c ? (c.gameObject != null ? c.gameObject.name : "") : _name; }
            set { if (this is Component c) { if (c.gameObject != null) c.gameObject.name = value; } else _name = value ?? ""; }
        }

        public int GetInstanceID() { return _id; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override bool Equals(object o) { return ReferenceEquals(this, o) || (o == null && _destroyed); }
        public override int GetHashCode() { return _id; }

        internal static int NextId() { return ++_nextId; }

        private static bool IsNull(Object o) { return ReferenceEquals(o, null) || o._destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.QueueDestroy(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else obj._destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // Any target is lifted to the root of its hierarchy, and that whole tree moves. Unity
            // acts only on root GameObjects and on components of root GameObjects, and for a child
            // it only logs a warning.
            go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyScene);
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null, false, Vector3.zero, Quaternion.identity); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Clone(original, parent, false, Vector3.zero, Quaternion.identity); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Clone(original, null, true, position, rotation); }

        /// <summary>Under a parent the copy keeps its local pose unless placed; at the root it takes the
        /// original's world pose.</summary>
        private static Object Clone(Object original, Transform parent, bool place, Vector3 pos, Quaternion rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // An Object without a GameObject is copied with MemberwiseClone, so reference-type
                // fields such as lists and arrays stay shared with the original. Unity's
                // Instantiate copies its serialized data instead.
                Object copy = (Object)original.MemberwiseCloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = Cloning.CloneTree(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            Transform t = clone.transform;
            Transform src = srcGo.transform;
            if (parent != null)
            {
                t.SetParentRaw(parent);
                if (place) { t.position = pos; t.rotation = rot; }
            }
            else
            {
                t.SetParentRaw(null);
                if (place) { t.localPosition = pos; t.localRotation = rot; }
                else { t.localPosition = src.position; t.localRotation = src.rotation; }
            }
            clone.AssignScene(parent != null ? parent.gameObject.SceneHandle : SceneManager.ActiveHandle);
            clone.RefreshActive();
            return map[original];
        }

        internal object MemberwiseCloneObject()
        {
            Object o = (Object)MemberwiseClone();
            o._id = ++_nextId;
            o._destroyed = false;
            return o;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in Engine.Live(typeof(T), false)) return (T)o;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType<T>(false); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Engine.Live(typeof(T), includeInactive)) list.Add((T)o);
            return list.ToArray();
        }

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            return new List<Object>(Engine.Live(type, includeInactive)).ToArray();
        }
    }

    /// <summary>A component type that needs another on its GameObject (a UI component needs a
    /// RectTransform): AddComponent adds the other first.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
    internal sealed class RequiresAttribute : Attribute
    {
        public readonly Type Type;
        public RequiresAttribute(Type type) { Type = type; }
    }

    /// <summary>
    /// Unity's PrimitiveType also has Quad = 5, which this stub lacks.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        private bool _activeInHierarchy;
        internal int SceneHandle;
        private int _layer;

        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Transform t = rect ? new RectTransform() : new Transform();
            t._gameObject = this;
            _components.Add(t);
            Engine.Register(t);
            if (!Engine.BuildingPrefab) AssignScene(SceneManager.ActiveHandle);
            RefreshActive();
            if (components != null)
                foreach (Type c in components)
                    if (c != typeof(RectTransform) && c != typeof(Transform)) AddComponent(c);
        }

        /// <summary>A copy made by Instantiate: no transform yet and no scene until it is placed.</summary>
        internal GameObject(string name, bool bare) { this.name = name; }

        public Transform transform => _components.Count > 0 ? _components[0] as Transform : null;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeInHierarchy;
        /// <summary>
        /// Any string is accepted as a tag here. Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Scene scene => new Scene(SceneHandle);

        public int layer
        {
            get { return _layer; }
            // Any int is stored here. Unity accepts only layers 0 to 31 and reports an error for
            // other values.
            set { _layer = value; }
        }

        internal bool IsPrefab => SceneHandle == 0;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            RefreshActive();
        }

        internal void AssignScene(int handle)
        {
            SceneHandle = handle;
            Transform t = transform;
            if (t == null) return;
            for (int i = 0; i < t._children.Count; i++) t._children[i].gameObject.AssignScene(handle);
        }

        internal void MoveToScene(int handle)
        {
            AssignScene(handle);
            RefreshActive();
        }

        /// <summary>Recomputes activeInHierarchy here and below, sending Awake/OnEnable/OnDisable.</summary>
        internal void RefreshActive()
        {
            Transform p = transform != null ? transform.parent : null;
            bool now = _activeSelf && !IsPrefab && !_destroyed && (p == null || p.gameObject._activeInHierarchy);
            bool was = _activeInHierarchy;
            _activeInHierarchy = now;
            if (now && !was)
            {
                foreach (Component c in _components.ToArray()) Engine.Activate(c);
            }
            else if (!now && was)
            {
                foreach (Component c in _components.ToArray()) Engine.Deactivate(c);
            }
            Transform t = transform;
            if (t == null) return;
            foreach (Transform child in t._children.ToArray()) child.gameObject.RefreshActive();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform existing) return existing;
                var rt = new RectTransform();
                rt._gameObject = this;
                rt.TakePlaceOf(transform);
                Engine.Unregister(transform);
                transform._destroyed = true;
                _components[0] = rt;
                Engine.Register(rt);
                return rt;
            }
            foreach (RequiresAttribute r in type.GetCustomAttributes(typeof(RequiresAttribute), true))
                if (GetComponent(r.Type) == null) AddComponent(r.Type);
            Component c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            _components.Add(c);
            Engine.Register(c);
            if (_activeInHierarchy) Engine.Activate(c);
            return c;
        }

        /// <summary>Used by Instantiate: the clone's component is added without messages.</summary>
        internal void AddRaw(Component c)
        {
            c._gameObject = this;
            _components.Add(c);
            Engine.Register(c);
        }

        public T GetComponent<T>() { object c = GetComponent(typeof(T)); return c == null ? default(T) : (T)c; }
        public Component GetComponent(Type type)
        {
            for (int i = 0; i < _components.Count; i++)
                if (type.IsInstanceOfType(_components[i]) && !_components[i]._destroyed) return _components[i];
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            Collect(this, typeof(T), list, false, true);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, typeof(T), list, true, includeInactive);
            return list.Count > 0 ? list[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, typeof(T), list, true, includeInactive);
            return list.ToArray();
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject._activeInHierarchy && !IsPrefab) continue;
                object c = t.gameObject.GetComponent(typeof(T));
                if (c != null) return (T)c;
            }
            return default(T);
        }

        private static void Collect<T>(GameObject go, Type type, List<T> into, bool deep, bool includeInactive)
        {
            if (!includeInactive && !go._activeInHierarchy && !go.IsPrefab) return;
            foreach (Component c in go._components)
                if (!c._destroyed && type.IsInstanceOfType(c)) into.Add((T)(object)c);
            if (!deep) return;
            foreach (Transform child in go.transform._children)
                Collect(child.gameObject, type, into, true, includeInactive);
        }

        public static GameObject Find(string name)
        {
            foreach (Object o in Engine.Live(typeof(Transform), false))
            {
                Transform t = (Transform)o;
                if (t.parent == null)
                {
                    Transform hit = name.Contains("/") ? t.Find(name.Substring(name.IndexOf('/') + 1)) : null;
                    if (t.name == name) return t.gameObject;
                    if (hit != null && name.StartsWith(t.name + "/")) return hit.gameObject;
                }
            }
            foreach (Object o in Engine.Live(typeof(Transform), false))
                if (o.name == name) return ((Transform)o).gameObject;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                // Plane gets a BoxCollider sized 10 by 0 by 10 here. Unity gives its Plane
                // primitive a MeshCollider.
                default: go.AddComponent<BoxCollider>().size = type == PrimitiveType.Cube ? Vector3.one : new Vector3(type == PrimitiveType.Plane ? 10f : 1f, 0f, type == PrimitiveType.Plane ? 10f : 1f); break;
            }
            return go;
        }

        internal void DestroyNow()
        {
            if (_destroyed) return;
            foreach (Transform child in transform._children.ToArray()) child.gameObject.DestroyNow();
            bool wasActive = _activeInHierarchy;
            _activeInHierarchy = false;
            foreach (Component c in _components.ToArray())
            {
                if (wasActive) Engine.Deactivate(c);
                Engine.SendDestroy(c);
                c._destroyed = true;
                Engine.Unregister(c);
            }
            transform.SetParentRaw(null);
            _destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject != null ? _gameObject.transform : null;

        public T GetComponent<T>() { return _gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return _gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return _gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return _gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return _gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return _gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return _gameObject.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return _gameObject.GetComponentInParent<T>(includeInactive); }

        internal void DestroyNow()
        {
            if (_destroyed) return;
            // Destroying a Transform takes its whole GameObject with it here. Unity refuses to
            // destroy a Transform and logs an error saying to destroy the GameObject instead.
            if (this is Transform) { _gameObject.DestroyNow(); return; }
            if (_gameObject.activeInHierarchy) Engine.Deactivate(this);
            Engine.SendDestroy(this);
            _destroyed = true;
            _gameObject._components.Remove(this);
            Engine.Unregister(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_gameObject != null && _gameObject.activeInHierarchy)
                {
                    if (value) Engine.Activate(this);
                    else Engine.Deactivate(this);
                }
            }
        }
        public bool isActiveAndEnabled => _enabled && !_destroyed && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;
        internal bool _started;
        internal bool _onEnabled;
        internal readonly List<Coroutine> _coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The coroutine starts here even when the GameObject is inactive. Unity logs an error
            // for an inactive GameObject and does not start the coroutine.
            var co = new Coroutine(this, routine);
            _coroutines.Add(co);
            Engine.StartCoroutine(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Done = true;
            _coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in _coroutines) c.Done = true;
            _coroutines.Clear();
        }
    }

    /// <summary>The copy behind Instantiate: components keep their field values, and references into
    /// the copied hierarchy point at the copies.</summary>
    internal static class Cloning
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CopyObject(src, map, pairs);
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map);
            return root;
        }

        private static GameObject CopyObject(GameObject src, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.name, true);
            go.layer = src.layer;
            go.tag = src.tag;
            if (!src.activeSelf) typeof(GameObject).GetField("_activeSelf", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(go, false);
            map[src] = go;
            Transform st = src.transform;
            Transform t = st is RectTransform ? new RectTransform() : new Transform();
            t._gameObject = go;
            go._components.Add(t);
            t.CopyFrom(st);
            map[st] = t;
            Engine.Register(t);
            foreach (Component c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var copy = (Component)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(c.GetType());
                InitEngineFields(copy);
                go.AddRaw(copy);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in st._children)
            {
                GameObject cc = CopyObject(child.gameObject, map, pairs);
                cc.transform.SetParentRaw(t);
            }
            return go;
        }

        private static void InitEngineFields(Component c)
        {
            c._id = Object.NextId();
            if (c is MonoBehaviour)
                typeof(MonoBehaviour).GetField("_coroutines", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, new List<Coroutine>());
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                if (t == typeof(MonoBehaviour)) continue;
                // Every instance field is copied here, private and non-serialized ones included,
                // onto an object that was built without running its constructor. Unity's
                // Instantiate copies serialized fields only and runs the constructor, so the other
                // fields keep their initial values.
                foreach (FieldInfo f in t.GetFields(All))
                {
                    if (t == typeof(Behaviour) && f.Name != "_enabled") continue;
                    if (f.IsInitOnly && f.FieldType.IsValueType) { f.SetValue(to, f.GetValue(from)); continue; }
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        internal static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (v is Events.UnityEventBase ev) return ev.Copy();
            if (v is Array arr)
            {
                Array copy = (Array)arr.Clone();
                if (!arr.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition().Name == "SyncVar`1")
                return typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
            if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in list) copy.Add(Remap(e, map));
                return copy;
            }
            return v;
        }
    }
}
