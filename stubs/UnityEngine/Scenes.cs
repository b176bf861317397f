// Stand-in for UnityEngine.SceneManagement, UnityEngine.AddressableAssets and UnityEngine.ResourceManagement (the
// engine is not available here). Scenes are names with handles; SceneManager.LoadScene destroys the live root
// objects of the active scene (not DontDestroyOnLoad ones), makes the named scene active and raises the events
// (the game's stage content is created by the game stand-in after that). Addressables resolve keys through the
// registry Addressables.Register(key, asset); loads complete at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public partial struct Scene : IEquatable<Scene>
    {
        internal const int DontDestroyOnLoadHandle = -1;
        internal static readonly List<string> names = new() { "" };
        int h;
        internal Scene(int handle) { h = handle; }
        public int handle => h;
        public string name => h == DontDestroyOnLoadHandle ? "DontDestroyOnLoad" : h > 0 && h < names.Count ? names[h] : "";
        public bool isLoaded => h != 0;
        public int buildIndex => h > 0 ? h - 1 : -1;
        public bool IsValid() => h != 0;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects() { int me = h; return GameObject.objects.Where(g => g.alive && g.transform.parent is null && g.sceneHandle == me).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.h == b.h;
        public static bool operator !=(Scene a, Scene b) => a.h != b.h;
        public bool Equals(Scene o) => h == o.h;
        public override bool Equals(object o) => o is Scene s && s.h == h;
        public override int GetHashCode() => h;
    }

    public static partial class SceneManager
    {
        internal static int activeHandle = Handle("SampleScene");
        /// <summary>
        /// Any name becomes a scene here, with a new handle on first use, so buildIndex follows
        /// first-use order and not build settings; Unity rejects a scene name that is not in the
        /// build.
        /// </summary>
        static int Handle(string name) { int i = Scene.names.IndexOf(name); if (i > 0) return i; Scene.names.Add(name); return Scene.names.Count - 1; }
        public static event Action<Scene, Scene> activeSceneChanged;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        /// <summary>
        /// This stub always reports one scene, where Unity counts every loaded scene.
        /// </summary>
        public static int sceneCount => 1;
        public static Scene GetActiveScene() => new(activeHandle);
        public static Scene GetSceneByName(string name) { int i = Scene.names.IndexOf(name); return new(i > 0 ? i : 0); }
        /// <summary>
        /// Unlike Unity, which completes a LoadScene call in the next frame, this stub runs it in
        /// full inside the call: root objects are destroyed, the active scene is switched and both
        /// events are raised before it returns.
        /// </summary>
        public static bool SetActiveScene(Scene scene) { if (!scene.IsValid() || scene.handle == activeHandle) return false; var old = GetActiveScene(); activeHandle = scene.handle; activeSceneChanged?.Invoke(old, scene); return true; }
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { if (go) go.transform.root.gameObject.sceneHandle = scene.handle; }
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var old = GetActiveScene();
            if (mode == LoadSceneMode.Single)
            {
                foreach (var g in old.GetRootGameObjects()) Object.DestroyNow(g);
                sceneUnloaded?.Invoke(old);
            }
            var scene = new Scene(Handle(sceneName));
            if (mode == LoadSceneMode.Single) { activeHandle = scene.handle; activeSceneChanged?.Invoke(old, scene); }
            sceneLoaded?.Invoke(scene, mode);
        }
        /// <summary>
        /// The returned operation belongs to a load that has already finished, unlike Unity, where
        /// an async load progresses over later frames.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) { LoadScene(sceneName, mode); return new AsyncOperation(); }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public partial interface IResourceLocation { string PrimaryKey { get; } string InternalId { get; } Type ResourceType { get; } }
    public partial class ResourceLocationBase : IResourceLocation
    {
        public string PrimaryKey { get; set; }
        public string InternalId { get; set; }
        public Type ResourceType { get; set; }
        public ResourceLocationBase(string key, Type type) { PrimaryKey = InternalId = key; ResourceType = type; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }
    public partial struct AsyncOperationHandle<TObject> : IEnumerator
    {
        readonly TObject result; readonly bool done; readonly Exception error;
        internal AsyncOperationHandle(TObject result, Exception error) { this.result = result; this.error = error; done = true; }
        public TObject Result => result;
        public bool IsDone => done;
        public bool IsValid() => done;
        public float PercentComplete => 1;
        public Exception OperationException => error;
        public AsyncOperationStatus Status => !done ? AsyncOperationStatus.None : error == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public TObject WaitForCompletion() => result;
        public System.Threading.Tasks.Task<TObject> Task => System.Threading.Tasks.Task.FromResult(result);
        public event Action<AsyncOperationHandle<TObject>> Completed { add => value(this); remove { } }
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => false;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public partial interface IResourceLocator
    {
        string LocatorId { get; }
        IEnumerable<object> Keys { get; }
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }
}

namespace UnityEngine.AddressableAssets
{
    public static partial class Addressables
    {
        internal static readonly Dictionary<string, Object> registry = new();
        // Stand-in only: the game content bootstrap registers its assets here.
        public static void Register(string key, Object asset) => registry[key] = asset;
        sealed class Locator : IResourceLocator
        {
            public string LocatorId => "stand-in registry";
            public IEnumerable<object> Keys => registry.Keys;
            public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
            {
                string k = KeyOf(key);
                locations = k != null && registry.TryGetValue(k, out var a) && (type == null || type.IsInstanceOfType(a)) ? new List<IResourceLocation> { new ResourceLocationBase(k, a.GetType()) } : new List<IResourceLocation>();
                return locations.Count > 0;
            }
        }
        static readonly IResourceLocator locator = new Locator();
        public static IEnumerable<IResourceLocator> ResourceLocators => new[] { locator };
        static string KeyOf(object key) => key switch { IResourceLocation l => l.PrimaryKey, AssetReference r => r.RuntimeKey as string, _ => key?.ToString() };
        static T Find<T>(object key) => registry.TryGetValue(KeyOf(key) ?? "", out var a) && a is T t ? t : default;
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var r = Find<TObject>(key);
            return new(r, r == null ? new InvalidOperationException("Addressables: no asset of type " + typeof(TObject).Name + " under key " + KeyOf(key)) : null);
        }
        /// <summary>
        /// A key with no registered GameObject gives a null Result with no exception, so Status
        /// reads Succeeded, unlike Addressables, which fails the operation.
        /// </summary>
        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null) { var p = Find<GameObject>(key); return new(p ? Object.Instantiate(p, parent) : null, null); }
        /// <summary>
        /// Both Release overloads do nothing here, where Addressables lowers the reference count
        /// and can unload the asset.
        /// </summary>
        public static void Release<TObject>(TObject obj) { }
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { }
    }

    public partial class AssetReference
    {
        public AssetReference() { }
        public AssetReference(string guid) { AssetGUID = guid; }
        public string AssetGUID;
        public virtual object RuntimeKey => AssetGUID;
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID);
        public Object Asset;
        public AsyncOperationHandle<TObject> LoadAssetAsync<TObject>() { var h = Addressables.LoadAssetAsync<TObject>(RuntimeKey); Asset = h.Result as Object; return h; }
        /// <summary>
        /// This stub only clears the Asset field and releases nothing through Addressables.
        /// </summary>
        public void ReleaseAsset() { Asset = null; }
    }
    public partial class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
        public AsyncOperationHandle<TObject> LoadAssetAsync() => LoadAssetAsync<TObject>();
    }
    public partial class AssetReferenceGameObject : AssetReferenceT<GameObject> { public AssetReferenceGameObject(string guid) : base(guid) { } }
}
