// Stand-in for UnityEngine's object model (the engine is not available here): objects with destroyed-equals-null,
// GameObjects with component lists and a transform hierarchy, the MonoBehaviour life cycle (Awake/OnEnable at
// AddComponent, Start/FixedUpdate/Update/LateUpdate/coroutines from EngineLoop.Step), prefabs (GameObject.isPrefab:
// never stepped nor found; Instantiate makes a live copy), and deferred Destroy processed at frame end.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Tracks every engine object in registration order, sends life-cycle messages by name through
    /// reflection, and copies hierarchies for Instantiate. AddComponent and Activate call
    /// Behaviour.Activated, which sends Awake and then OnEnable. EngineLoop.Step sends Start,
    /// FixedUpdate, Update and LateUpdate, then runs Invoke calls and coroutines, then processes
    /// the Destroy calls that have come due. Instantiate builds the copy with CopyTree, which
    /// records each source-to-copy pair in a map, and Remap then points the copied components'
    /// fields at those copies. Object lookups read GameObject.objects and skip destroyed objects
    /// and prefabs.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class Object
    {
        static int nextId;
        internal static readonly Registry<Object> all = new();
        int id = ++nextId;
        internal bool destroyed;
        string objectName;
        public HideFlags hideFlags;
        public Object() { all.Add(this); }
        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => id;
        internal static bool Alive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        internal virtual Object ShallowCopy() { var c = (Object)MemberwiseClone(); c.id = ++nextId; all.Add(c); return c; }

        // Destroy is deferred to the end of the frame (EngineLoop.Step), or to time + delay.
        internal static readonly List<(Object obj, float due)> pending = new();
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (Alive(obj)) pending.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored here. Unity refuses to destroy an asset unless
        /// this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);
        internal static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                case Transform t: DestroyNow(t.gameObject); break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: obj.destroyed = true; all.Remove(obj); break;
            }
        }
        internal static void ProcessDestroys(bool force)
        {
            var due = pending.Where(p => force || p.due <= Time.time).ToList();
            pending.RemoveAll(p => force || p.due <= Time.time);
            foreach (var p in due) DestroyNow(p.obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is GameObject g ? g : (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.sceneHandle = Scene.DontDestroyOnLoadHandle;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, null, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, position, rotation, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, position, rotation, true);
        public static Object Instantiate(Object original) => Clone(original, null, null, null, false);

        static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldStays)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null) { var copy = original.ShallowCopy(); copy.destroyed = false; copy.name = original.name + "(Clone)"; if (!(copy is Material)) Remap(copy, new(ReferenceEqualityComparer.Instance)); return copy; }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = GameObject.CopyTree(source, map);
            root.name = source.name + "(Clone)";
            root.sceneHandle = SceneManager.activeHandle;
            root.prefabFlag = false;
            if (parent != null) root.transform.SetParent(parent, worldStays);
            if (position.HasValue) { root.transform.position = position.Value; root.transform.rotation = rotation.Value; }
            foreach (var o in map.Values) if (o is Component c && !(c is Transform)) Remap(c, map);
            root.Activate();
            return original is GameObject ? root : map[original];
        }
        // After the field copy: references into the copied hierarchy are re-pointed to the copy's own objects;
        // arrays and generic collections are copied (not shared), UnityEvents start empty and event subscribers are
        // not carried over, as the engine's serialized copy does.
        internal static void Remap(object target, Dictionary<Object, Object> map)
        {
            object M(object e) => e is Object eo && map.TryGetValue(eo, out var n) ? n : e;
            object fresh = null;
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = target.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(F))
                {
                    var ft = f.FieldType;
                    if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string) || ft.IsValueType) continue;
                    object v = f.GetValue(target);
                    if (v == null) continue;
                    if (v is Object) f.SetValue(target, M(v));
                    else if (v is Delegate) { if (t.GetEvent(f.Name, F) != null) f.SetValue(target, null); }
                    else if (v is UnityEngine.Events.UnityEventBase) f.SetValue(target, Activator.CreateInstance(v.GetType()));
                    else if (v is Array a) { var na = (Array)a.Clone(); for (int i = 0; i < na.Length; i++) na.SetValue(M(na.GetValue(i)), i); f.SetValue(target, na); }
                    else if (v.GetType().IsGenericType && v.GetType().Namespace == "System.Collections.Generic" && v is IEnumerable e)
                    {
                        var vt = v.GetType(); var def = vt.GetGenericTypeDefinition(); var cmp = vt.GetProperty("Comparer")?.GetValue(v);
                        if (v is IDictionary d) { var nd = (IDictionary)(cmp != null ? Activator.CreateInstance(vt, cmp) : Activator.CreateInstance(vt)); foreach (DictionaryEntry kv in d) nd[M(kv.Key)] = M(kv.Value); f.SetValue(target, nd); }
                        else if (v is IList l) { var nl = (IList)Activator.CreateInstance(vt); foreach (var x in l) nl.Add(M(x)); f.SetValue(target, nl); }
                        else if (def == typeof(HashSet<>) || def == typeof(Queue<>) || def == typeof(Stack<>) || def == typeof(LinkedList<>) || def == typeof(SortedSet<>))
                        {
                            var items = e.Cast<object>().Select(M); if (def == typeof(Stack<>)) items = items.Reverse();
                            var arr = Array.CreateInstance(vt.GetGenericArguments()[0], items.Count()); int i = 0; foreach (var x in items) arr.SetValue(x, i++);
                            f.SetValue(target, cmp != null ? Activator.CreateInstance(vt, arr, cmp) : Activator.CreateInstance(vt, arr));
                        }
                    }
                    else if (!(v is IEnumerable))
                    {
                        // A plain object is copied only where the engine serializes it; any other field gets the value
                        // that a new instance's initializer gives it, as the engine constructs the copy afresh.
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && ft.IsSerializable)
                            f.SetValue(target, typeof(object).GetMethod("MemberwiseClone", F).Invoke(v, null));
                        else if (target is Component)
                        {
                            if (fresh == null) { fresh = Activator.CreateInstance(target.GetType(), true); ((Object)fresh).destroyed = true; }
                            f.SetValue(target, f.GetValue(fresh));
                        }
                    }
                }
            if (target is Behaviour b) b.Cloned();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Find(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => Find(type, false);
        static Object[] Find(Type type, bool inactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type)) return GameObject.objects.Where(g => g.alive && (inactive || g.activeInHierarchy)).ToArray();
            if (typeof(Component).IsAssignableFrom(type))
                return GameObject.objects.Where(g => g.alive && (inactive || g.activeInHierarchy)).SelectMany(g => g.components).Where(c => type.IsInstanceOfType(c) && Alive(c)).ToArray();
            return all.Where(o => type.IsInstanceOfType(o) && Alive(o)).ToArray();
        }
    }

    // Registration order list of objects; destroyed entries are skipped and compacted lazily.
    internal sealed class Registry<T> : IEnumerable<T> where T : Object
    {
        readonly List<T> items = new(); int dead;
        public void Add(T o) => items.Add(o);
        public void Remove(T o) { if (++dead > 256 && dead > items.Count / 2) { items.RemoveAll(x => x.destroyed); dead = 0; } }
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < items.Count; i++) if (!items[i].destroyed) yield return items[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) { var o = (ScriptableObject)Activator.CreateInstance(type); o.name = ""; Messages.Call(o, "Awake"); Messages.Call(o, "OnEnable"); return o; }
    }

    public partial class GameObject : Object
    {
        internal static readonly Registry<GameObject> objects = new();
        internal readonly List<Component> components = new();
        internal bool activeFlag = true, prefabFlag;
        internal int sceneHandle;
        /// <summary>
        /// Any int is accepted here. Unity only allows layers 0 to 31 and reports an error for any
        /// other value.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string can be assigned here. Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components) : this(name, false, components) { }
        GameObject(string name, bool prefab, Type[] types)
        {
            this.name = name; prefabFlag = prefab; sceneHandle = prefab ? 0 : SceneManager.activeHandle; objects.Add(this);
            Transform t = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(t);
            foreach (var c in types) if (c != typeof(Transform) && c != typeof(RectTransform)) AddComponent(c);
        }
        // Stand-in only: a prefab (not live: never stepped, not found; Instantiate makes live copies).
        public static GameObject CreatePrefab(string name, params Type[] components) => new GameObject(name, true, components);
        public bool isPrefab { get => transform.root.gameObject.prefabFlag; set => prefabFlag = value; }
        internal bool alive => !destroyed && !isPrefab;

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);
        public bool activeSelf => activeFlag;
        public bool activeInHierarchy => activeFlag && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// An undefined tag just compares unequal here. Unity reports an error for a tag that is
        /// not defined in the project.
        /// </summary>
        public bool CompareTag(string t) => tag == t;
        public void SetActive(bool value)
        {
            if (activeFlag == value) return;
            if (!value) { var was = Behaviours(); activeFlag = false; foreach (var b in was) b.Deactivated(); }
            else { activeFlag = true; Activate(); }
        }
        List<Behaviour> Behaviours() => GetComponentsInChildren<Behaviour>(true).ToList();
        internal void Activate() { if (alive && activeInHierarchy) foreach (var b in Behaviours()) if (b.gameObject.activeInHierarchy) b.Activated(); }

        void Attach(Component c) { c.go = this; c.name = name; components.Add(c); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) { var rt = new RectTransform(); rt.CopyFrom(transform); components[0] = rt; rt.go = this; rt.name = name; }
                return transform;
            }
            // RequireComponent and DisallowMultipleComponent are not honoured here. Unity adds the
            // required components and refuses a second component where duplicates are disallowed.
            var c = (Component)Activator.CreateInstance(type);
            Attach(c);
            if (c is Behaviour b && alive && activeInHierarchy) b.Activated();
            return c;
        }
        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b) b.Dying();
            components.Remove(c); c.destroyed = true; all.Remove(c);
        }
        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyTree();
            foreach (var c in components.ToList()) if (c is Behaviour b) b.Dying();
            foreach (var c in components) { c.destroyed = true; all.Remove(c); }
            transform.parent?.children.Remove(transform);
            destroyed = true; all.Remove(this); objects.Remove(this);
        }
        internal static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name, false, Type.EmptyTypes) { layer = src.layer, tag = src.tag, activeFlag = src.activeFlag, hideFlags = src.hideFlags };
            map[src] = g;
            g.transform.CopyFrom(src.transform);
            if (src.transform is RectTransform srt) { var rt = (RectTransform)g.AddComponent(typeof(RectTransform)); rt.CopyRect(srt); }
            map[src.transform] = g.transform;
            foreach (var c in src.components.Skip(1))
            {
                var copy = (Component)c.ShallowCopy();
                if (copy is Behaviour b) b.ResetLife();
                g.Attach(copy); copy.name = c.name; map[c] = copy;
            }
            foreach (var child in src.transform.children) { var cg = CopyTree(child.gameObject, map); cg.transform.SetParent(g.transform, false); }
            return g;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(components.OfType<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var r = new List<T>(); Collect(r, includeInactive); return r.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); Collect(result, includeInactive); }
        void Collect<T>(List<T> r, bool inactive)
        {
            if (!inactive && !activeInHierarchy) return;
            r.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(r, inactive);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent) if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T c && c != null) return c;
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            for (var t = transform; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) r.AddRange(t.gameObject.components.OfType<T>());
            return r.ToArray();
        }
        /// <summary>
        /// A leading '/' is trimmed off, so the path can match at any depth. In Unity, a leading
        /// '/' anchors the path at a root object.
        /// </summary>
        public static GameObject Find(string name) => objects.FirstOrDefault(g => g.alive && g.activeInHierarchy && (g.name == name || name.Contains('/') && g.Path().EndsWith(name.TrimStart('/'))));
        string Path() => transform.parent is null ? name : transform.parent.gameObject.Path() + "/" + name;
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // The mesh carries only a name, with no vertices, so its bounds are zero. Unity's
            // built-in primitive meshes have real geometry.
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>();
            // A Cylinder falls through to a BoxCollider here, where Unity gives it a
            // CapsuleCollider.
            g.AddComponent(type == PrimitiveType.Sphere ? typeof(SphereCollider) : type == PrimitiveType.Capsule ? typeof(CapsuleCollider) : type == PrimitiveType.Plane || type == PrimitiveType.Quad ? typeof(MeshCollider) : typeof(BoxCollider));
            return g;
        }
    }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public partial class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        bool enabledFlag = true;
        internal bool awoken, enableCalled;
        public bool enabled
        {
            get => enabledFlag;
            set { if (enabledFlag == value) return; enabledFlag = value; if (!awoken || destroyed) return; if (value && go.activeInHierarchy && !enableCalled) { enableCalled = true; Messages.Call(this, "OnEnable"); } else if (!value && enableCalled) { enableCalled = false; Messages.Call(this, "OnDisable"); } }
        }
        public bool isActiveAndEnabled => enabledFlag && go != null && go.activeInHierarchy && !destroyed;
        internal virtual void ResetLife() { awoken = enableCalled = false; }
        internal virtual void Cloned() { }
        internal void Activated()
        {
            if (destroyed || !go.alive) return;
            if (!awoken) { awoken = true; Messages.Call(this, "Awake"); }
            if (enabledFlag && !enableCalled && !destroyed && go.activeInHierarchy) { enableCalled = true; Messages.Call(this, "OnEnable"); }
        }
        internal virtual void Deactivated() { if (enableCalled) { enableCalled = false; Messages.Call(this, "OnDisable"); } }
        internal void Dying() { if (destroyed) return; Deactivated(); if (awoken) Messages.Call(this, "OnDestroy"); }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal List<Coroutine> routines = new();
        internal override void ResetLife() { base.ResetLife(); started = false; routines = new(); invokes = new(); }
        internal override void Deactivated() { base.Deactivated(); if (!go.activeInHierarchy || destroyed) routines.Clear(); }
        /// <summary>
        /// The coroutine starts even on an inactive GameObject. Unity refuses and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) { var c = new Coroutine(routine); routines.Add(c); c.Step(); return c; }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; routines.Remove(routine); } }
        public void StopAllCoroutines() { foreach (var c in routines) c.done = true; routines.Clear(); }
        internal List<(string method, float due, float repeat)> invokes = new();
        public void Invoke(string methodName, float time) => invokes.Add((methodName, Time.time + time, -1));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => invokes.Add((methodName, Time.time + time, repeatRate));
        public void CancelInvoke() => invokes.Clear();
        public void CancelInvoke(string methodName) => invokes.RemoveAll(i => i.method == methodName);
        public bool IsInvoking(string methodName) => invokes.Any(i => i.method == methodName);
        internal void RunInvokes()
        {
            for (int i = 0; i < invokes.Count; i++)
            {
                var v = invokes[i];
                if (v.due > Time.time) continue;
                if (v.repeat >= 0) invokes[i] = (v.method, v.due + Math.Max(v.repeat, 0.0001f), v.repeat); else invokes.RemoveAt(i--);
                Messages.Call(this, v.method);
                if (destroyed) return;
            }
        }
        internal void RunRoutines() { foreach (var c in routines.ToList()) { if (destroyed || !go.activeInHierarchy) return; if (!c.done) c.Step(); } routines.RemoveAll(c => c.done); }
        public static void print(object message) => Debug.Log(message);
    }

    public partial class YieldInstruction { }
    public sealed partial class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed partial class WaitForSecondsRealtime : YieldInstruction { internal float seconds; public WaitForSecondsRealtime(float time) { seconds = time; } }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }
    public abstract partial class CustomYieldInstruction : IEnumerator { public abstract bool keepWaiting { get; } public object Current => null; public bool MoveNext() => keepWaiting; public void Reset() { } }
    public sealed partial class WaitUntil : CustomYieldInstruction { readonly Func<bool> p; public WaitUntil(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => !p(); }
    public sealed partial class WaitWhile : CustomYieldInstruction { readonly Func<bool> p; public WaitWhile(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => p(); }

    // A coroutine: stepped once at StartCoroutine, then once a frame after Update while its wait is over.
    public sealed partial class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> stack = new();
        object wait; float until; bool realtime;
        internal bool done;
        internal Coroutine(IEnumerator e) { stack.Push(e); }
        bool Waiting()
        {
            switch (wait)
            {
                case null: return false;
                case WaitForSeconds or WaitForSecondsRealtime: return (realtime ? Time.unscaledTime : Time.time) < until;
                case Coroutine c: return !c.done;
                case AsyncOperation op: return !op.isDone;
                // WaitForEndOfFrame and WaitForFixedUpdate land here and resume in the next
                // frame's step after Update. Unity resumes them at the end of the same frame and
                // after the next physics step.
                default: return false;
            }
        }
        internal void Step()
        {
            if (done || Waiting()) return;
            wait = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { stack.Push(nested); continue; }
                if (y is CustomYieldInstruction cy) { stack.Push(cy); return; }
                wait = y;
                if (y is WaitForSeconds w) { until = Time.time + w.seconds; realtime = false; }
                else if (y is WaitForSecondsRealtime r) { until = Time.unscaledTime + r.seconds; realtime = true; }
                return;
            }
            done = true;
        }
    }
    public partial class AsyncOperation : YieldInstruction { public bool isDone = true; public float progress = 1; public bool allowSceneActivation = true; public event Action<AsyncOperation> completed; internal void Complete() { isDone = true; completed?.Invoke(this); } }

    // Unity calls its messages (Awake, Start, Update, ...) by name, public or private.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new();
        internal static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(Object); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return cache[(type, name)] = m;
        }
        internal static void Call(object o, string name)
        {
            var m = Find(o.GetType(), name);
            if (m == null) return;
            try
            {
                var r = m.Invoke(o, null);
                if (r is IEnumerator e && o is MonoBehaviour mb && name == "Start") mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    // Stand-in only: the frame loop that the host and the tests drive.
    public static partial class EngineLoop
    {
        static float fixedAccumulator;
        static IEnumerable<MonoBehaviour> Live() => GameObject.objects.ToList().Where(g => g.alive && g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>().ToList());
        static bool Runs(MonoBehaviour b) => !b.destroyed && b.enabled && b.awoken && b.go.alive && b.go.activeInHierarchy;
        static void Starts() { foreach (var b in Live().ToList()) if (Runs(b) && !b.started) { b.started = true; Messages.Call(b, "Start"); } }
        static void Each(string message) { foreach (var b in Live().ToList()) if (Runs(b) && b.started) Messages.Call(b, message); }
        public static void Step(float seconds)
        {
            Time.unscaledDeltaTime = seconds; Time.deltaTime = seconds * Time.timeScale;
            Time.time += Time.deltaTime; Time.unscaledTime += seconds; Time.realtimeSinceStartup += seconds; Time.frameCount++;
            Starts();
            fixedAccumulator += Time.deltaTime;
            float frameTime = Time.time;
            // Nothing caps the number of fixed steps per frame here. Unity clamps a long frame's
            // delta to Time.maximumDeltaTime, so it runs fewer FixedUpdates.
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime; Time.fixedTime += Time.fixedDeltaTime;
                // Time.time keeps the frame's value during FixedUpdate here. Unity returns
                // Time.fixedTime inside FixedUpdate.
                Time.inFixedTimeStep = true; Time.deltaTime = Time.fixedDeltaTime;
                try { Each("FixedUpdate"); } finally { Time.inFixedTimeStep = false; Time.deltaTime = seconds * Time.timeScale; }
                Starts();
            }
            Each("Update");
            foreach (var b in Live().ToList()) if (!b.destroyed && b.awoken && b.go.activeInHierarchy) { b.RunInvokes(); if (!b.destroyed) b.RunRoutines(); }
            Each("LateUpdate");
            Object.ProcessDestroys(false);
            Input.EndFrame();
        }
        public static void Step(float seconds, int frames) { for (int i = 0; i < frames; i++) Step(seconds); }
        // Destroys every live object (prefabs and assets stay), resets time and input.
        public static void Reset()
        {
            Object.ProcessDestroys(true);
            foreach (var g in GameObject.objects.Where(g => !g.destroyed && !g.isPrefab && g.transform.parent is null).ToList()) Object.DestroyNow(g);
            Time.ResetClock(); fixedAccumulator = 0; Input.ReleaseAll();
            Networking.NetworkServer.ResetSpawned();
        }
    }
}
