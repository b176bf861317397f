// Stand-in for UnityEngine's rendering, lighting and physics components (the engine is not available here): plain
// data holders (meshes keep their arrays and real bounds, materials keep their properties, textures read PNG sizes);
// nothing is drawn. Physics queries test ray/box/capsule shapes against the axis-aligned bounds of live colliders
// and against a flat ground plane at y = 0 (no simulation).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Holds mesh, material, texture, renderer, light, camera and physics data in public fields,
    /// and answers physics queries by scanning GameObject.objects. Raycast, Linecast and the
    /// overlap queries gather enabled colliders on active objects whose layer is in the mask,
    /// convert each collider's local box to world bounds with WorldBounds, and test against those
    /// boxes. MeshRenderer.bounds uses the same conversion on its mesh's bounds.
    /// </summary>
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
}

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>(), normals = Array.Empty<Vector3>();
        public Vector4[] tangents = Array.Empty<Vector4>();
        public Vector2[] uv = Array.Empty<Vector2>(), uv2 = Array.Empty<Vector2>();
        public Color[] colors = Array.Empty<Color>();
        public Color32[] colors32 = Array.Empty<Color32>();
        /// <summary>
        /// Mesh data lives in plain fields. Getters hand back the stored array rather than a copy
        /// as Unity's do, and assigning triangles does not recompute bounds, which Unity does
        /// automatically.
        /// </summary>
        public int[] triangles = Array.Empty<int>();
        public IndexFormat indexFormat;
        public Bounds bounds;
        public bool isReadable = true;
        public int subMeshCount = 1;
        public Mesh() { name = ""; }
        public int vertexCount => vertices.Length;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv = v.ToArray(); else uv2 = v.ToArray(); }
        public void SetColors(List<Color> c) => colors = c.ToArray();
        /// <summary>
        /// The submesh index is ignored, so there is only one triangle list. Unity keeps separate
        /// triangles for each submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public int[] GetTriangles(int submesh) => triangles;
        public void Clear() { vertices = normals = Array.Empty<Vector3>(); uv = uv2 = Array.Empty<Vector2>(); triangles = Array.Empty<int>(); colors = Array.Empty<Color>(); colors32 = Array.Empty<Color32>(); tangents = Array.Empty<Vector4>(); bounds = default; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero); foreach (var v in vertices) b.Encapsulate(v); bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                var f = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]); n[a] += f; n[b] += f; n[c] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
        /// <summary>
        /// Every tangent is fixed at (1, 0, 0, 1). Unity computes tangents from the normals and
        /// UVs.
        /// </summary>
        public void RecalculateTangents() => tangents = vertices.Select(_ => new Vector4(1, 0, 0, 1)).ToArray();
        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true);
        /// <summary>
        /// mergeSubMeshes and subMeshIndex are ignored, and uv2, colors and tangents are dropped.
        /// Unity keeps separate submeshes when mergeSubMeshes is false.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>(); var c = new List<Color32>();
            foreach (var ci in combine)
            {
                if (ci.mesh == null) continue;
                var m = useMatrices ? ci.transform : Matrix4x4.identity; int offset = v.Count;
                v.AddRange(ci.mesh.vertices.Select(p => m.MultiplyPoint3x4(p)));
                n.AddRange(ci.mesh.normals.Select(d => m.MultiplyVector(d).normalized));
                u.AddRange(ci.mesh.uv); c.AddRange(ci.mesh.colors32);
                t.AddRange(ci.mesh.triangles.Select(i => i + offset));
            }
            vertices = v.ToArray(); normals = n.Count == v.Count ? n.ToArray() : Array.Empty<Vector3>(); uv = u.Count == v.Count ? u.ToArray() : Array.Empty<Vector2>();
            colors32 = c.Count == v.Count ? c.ToArray() : Array.Empty<Color32>(); triangles = t.ToArray(); RecalculateBounds();
        }
        public void UploadMeshData(bool markNoLongerReadable) => isReadable = !markNoLongerReadable;
    }
    public partial struct CombineInstance { public Mesh mesh; public Matrix4x4 transform; public int subMeshIndex; }

    // Stand-in: a shader only has a name and the property names it declares (set by whoever creates it).
    public partial class Shader : Object
    {
        internal static readonly Dictionary<string, Shader> named = new();
        public HashSet<string> properties = new();
        public Shader() { }
        public Shader(string name, params string[] properties) { this.name = name; this.properties.UnionWith(properties); }
        /// <summary>
        /// An unknown name creates and caches an empty shader. Unity returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => named.TryGetValue(name, out var s) ? s : named[name] = new Shader(name);
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public partial class Material : Object
    {
        public Shader shader;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool enableInstancing;
        public int renderQueue = 2000;
        public readonly Dictionary<string, object> values = new();
        public readonly HashSet<string> keywords = new();
        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source) { shader = source.shader; name = source.name; enableInstancing = source.enableInstancing; renderQueue = source.renderQueue; foreach (var kv in source.values) values[kv.Key] = kv.Value; keywords.UnionWith(source.keywords); }
        internal override Object ShallowCopy() { var m = new Material(this); return m; }
        /// <summary>
        /// This also returns true for any name that has been set on the material. Unity checks only
        /// the shader's declared properties.
        /// </summary>
        public bool HasProperty(string n) => values.ContainsKey(n) || shader != null && shader.properties.Contains(n);
        public void SetFloat(string n, float v) => values[n] = v;
        public float GetFloat(string n) => values.TryGetValue(n, out var v) && v is float f ? f : 0;
        public void SetInt(string n, int v) => values[n] = (float)v;
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetColor(string n, Color v) => values[n] = v;
        public Color GetColor(string n) => values.TryGetValue(n, out var v) && v is Color c ? c : n == "_Color" ? Color.white : default;
        public void SetVector(string n, Vector4 v) => values[n] = v;
        public Vector4 GetVector(string n) => values.TryGetValue(n, out var v) && v is Vector4 c ? c : default;
        public void SetTexture(string n, Texture t) => values[n] = t;
        public Texture GetTexture(string n) => values.TryGetValue(n, out var v) ? v as Texture : null;
        public void SetTextureScale(string n, Vector2 s) => values[n + "_ST_scale"] = s;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
    }

    public partial class MaterialPropertyBlock
    {
        public readonly Dictionary<string, object> values = new();
        public void SetFloat(string n, float v) => values[n] = v;
        public void SetColor(string n, Color v) => values[n] = v;
        public void SetVector(string n, Vector4 v) => values[n] = v;
        public void SetTexture(string n, Texture t) => values[n] = t;
        public float GetFloat(string n) => values.TryGetValue(n, out var v) && v is float f ? f : 0;
        public Color GetColor(string n) => values.TryGetValue(n, out var v) && v is Color c ? c : default;
        public void Clear() => values.Clear();
        public bool isEmpty => values.Count == 0;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BC7 = 25 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }
    public partial class Texture2D : Texture
    {
        public TextureFormat format;
        public bool mipmap, linear;
        public byte[] data;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { this.width = width; this.height = height; format = textureFormat; mipmap = mipChain; this.linear = linear; name = ""; }
        static Texture2D white;
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4) { name = "UnityWhite" };
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public bool LoadImage(byte[] bytes) => ImageConversion.LoadImage(this, bytes, false);
        public bool LoadImage(byte[] bytes, bool markNonReadable) => ImageConversion.LoadImage(this, bytes, markNonReadable);
        /// <summary>
        /// SetPixel and SetPixels do nothing and GetPixel always returns white. Unity stores and
        /// reads back real pixels.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { }
        public void SetPixels(Color[] c) { }
        public Color GetPixel(int x, int y) => Color.white;
    }
    // Keeps the bytes and reads the width/height from a PNG (or JPEG) header; no decoding.
    public static partial class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                static int Be(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
                tex.width = Be(data, 16); tex.height = Be(data, 20); tex.data = data; return true;
            }
            if (data[0] == 0xFF && data[1] == 0xD8)
                for (int i = 2; i + 8 < data.Length;)
                {
                    if (data[i] != 0xFF) return false;
                    int marker = data[i + 1], len = data[i + 2] << 8 | data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC) { tex.height = data[i + 5] << 8 | data[i + 6]; tex.width = data[i + 7] << 8 | data[i + 8]; tex.data = data; return true; }
                    i += 2 + len;
                }
            return false;
        }
        /// <summary>
        /// This returns the bytes last loaded, or null if none were loaded. Unity encodes the
        /// texture's pixels.
        /// </summary>
        public static byte[] EncodeToPNG(Texture2D tex) => tex.data;
    }
    public partial class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect, name = texture?.name };
    }

    public partial class Renderer : Component
    {
        public bool enabled = true, forceRenderingOff, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] sharedMaterials = new Material[1];
        public MaterialPropertyBlock propertyBlock;
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set { if (sharedMaterials.Length == 0) sharedMaterials = new Material[1]; sharedMaterials[0] = value; } }
        public Material material { get { var m = sharedMaterial; if (m != null && !instanced) { sharedMaterial = m = new Material(m) { name = m.name + " (Instance)" }; instanced = true; } return m; } set { sharedMaterial = value; instanced = true; } }
        bool instanced;
        /// <summary>
        /// The shared array is returned as is. Unity's materials getter returns instantiated
        /// copies, as the material getter does.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        /// <summary>
        /// This reflects only the enabled flags and whether the object is active. Unity is true
        /// only while some camera actually renders the object.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
        public void SetPropertyBlock(MaterialPropertyBlock block) => propertyBlock = block;
        public void GetPropertyBlock(MaterialPropertyBlock block) { block.values.Clear(); if (propertyBlock != null) foreach (var kv in propertyBlock.values) block.values[kv.Key] = kv.Value; }
    }
    public partial class MeshRenderer : Renderer
    {
        public override Bounds bounds => Physics.WorldBounds(transform, GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default);
    }
    public partial class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }
    public partial class ParticleSystemRenderer : Renderer { }
    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }
    public partial class LineRenderer : Renderer
    {
        public Vector3[] positions = Array.Empty<Vector3>();
        public float startWidth = 1, endWidth = 1;
        public Color startColor = Color.white, endColor = Color.white;
        public bool useWorldSpace = true, loop, generateLightingData;
        public int numCornerVertices, numCapVertices;
        public float widthMultiplier { get => startWidth; set => startWidth = endWidth = value; }
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
        public void SetPositions(Vector3[] p) { positions = (Vector3[])p.Clone(); }
    }
    public partial class TrailRenderer : Renderer { public float time = 5, startWidth = 1, endWidth = 1; public void Clear() { } }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public LightShadows shadows;
        public Color color = Color.white;
        public float intensity = 1, range = 10, spotAngle = 30, shadowStrength = 1, bounceIntensity = 1;
        public int cullingMask = -1;
        public LightRenderMode renderMode;
    }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60, nearClipPlane = .3f, farClipPlane = 1000, aspect = 16f / 9f, orthographicSize = 5;
        public bool orthographic;
        public int cullingMask = -1;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        /// <summary>
        /// Disabled cameras are not skipped here. Unity returns the first enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
        // A pinhole projection through the camera's transform (screen origin bottom-left, z = depth).
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p);
            if (orthographic) return new(Screen.width * .5f + l.x / orthographicSize * Screen.height * .5f, Screen.height * .5f + l.y / orthographicSize * Screen.height * .5f, l.z);
            float f = Screen.height * .5f / Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad), z = Mathf.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new(Screen.width * .5f + l.x * f / z, Screen.height * .5f + l.y * f / z, l.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            if (orthographic) return transform.TransformPoint(new((s.x - Screen.width * .5f) / (Screen.height * .5f) * orthographicSize, (s.y - Screen.height * .5f) / (Screen.height * .5f) * orthographicSize, s.z));
            float f = Screen.height * .5f / Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
            return transform.TransformPoint(new((s.x - Screen.width * .5f) * s.z / f, (s.y - Screen.height * .5f) * s.z / f, s.z));
        }
        public Vector3 WorldToViewportPoint(Vector3 p) { var s = WorldToScreenPoint(p); return new(s.x / Screen.width, s.y / Screen.height, s.z); }
        public Ray ScreenPointToRay(Vector3 s) { var p = ScreenToWorldPoint(new Vector3(s.x, s.y, 1)); return new Ray(transform.position, p - transform.position); }
    }

    public enum ForceMode { Force, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public partial class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public float mass = 1, drag, angularDrag = .05f;
        public bool isKinematic, useGravity = true, detectCollisions = true;
        public RigidbodyInterpolation interpolation;
        public RigidbodyConstraints constraints;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The move applies at once. Unity applies it during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        /// <summary>
        /// Force and Acceleration have no effect here. Unity applies them over the next physics
        /// step.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force) { if (mode == ForceMode.VelocityChange) velocity += f; else if (mode == ForceMode.Impulse) velocity += f / mass; }
        public void Sleep() { }
        public void WakeUp() { }
    }

    public partial class PhysicMaterial : Object { public float dynamicFriction = .6f, staticFriction = .6f, bounciness; }
    public partial class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public PhysicMaterial sharedMaterial, material;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Bounds LocalBounds => new(Vector3.zero, Vector3.zero);
        public Bounds bounds => Physics.WorldBounds(transform, LocalBounds);
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }
    public partial class BoxCollider : Collider { public Vector3 center, size = Vector3.one; internal override Bounds LocalBounds => new(center, size); }
    public partial class SphereCollider : Collider { public Vector3 center; public float radius = .5f; internal override Bounds LocalBounds => new(center, Vector3.one * radius * 2); }
    public partial class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = .5f, height = 2; public int direction = 1;
        internal override Bounds LocalBounds { get { var s = Vector3.one * radius * 2; s[direction] = Mathf.Max(height, radius * 2); return new(center, s); } }
    }
    public partial class MeshCollider : Collider { public Mesh sharedMesh; public bool convex; internal override Bounds LocalBounds => sharedMesh?.bounds ?? default; }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public partial struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public static partial class Physics
    {
        public static Vector3 gravity = new(0, -9.81f, 0);
        public static bool queriesHitTriggers = true, autoSyncTransforms;
        public const int DefaultRaycastLayers = -5, AllLayers = -1, IgnoreRaycastLayer = 4;
        // Stand-in only: whether the flat ground plane at y = 0 answers ray and line casts.
        public static bool groundPlane = true;
        public static void SyncTransforms() { }
        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++) b.Encapsulate(t.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            GameObject.objects.Where(g => g.alive && g.activeInHierarchy && (mask & (1 << g.layer)) != 0).SelectMany(g => g.components.OfType<Collider>())
                .Where(c => c.enabled && !c.destroyed && (!c.isTrigger || q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers));
        static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float t, out Vector3 n)
        {
            float tmin = 0, tmax = float.MaxValue; n = Vector3.zero; var nmin = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f) { if (o[i] < b.min[i] || o[i] > b.max[i]) { t = 0; return false; } continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i]; float s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > tmin) { tmin = t1; nmin = Vector3.zero; nmin[i] = s; }
                tmax = Mathf.Min(tmax, t2); if (tmin > tmax) { t = 0; return false; }
            }
            // An origin inside a box hits at distance 0, with a normal opposite the ray. Unity's
            // raycasts do not report colliders that contain the origin.
            t = tmin; n = nmin == Vector3.zero ? -d : nmin; return true;
        }
        static bool Cast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            hit = default; var d = direction.normalized; float best = maxDistance; bool found = false;
            if (groundPlane && mask != 0 && d.y < -1e-6f && origin.y >= 0) { float t = -origin.y / d.y; if (t <= best) { best = t; found = true; hit = new RaycastHit { point = origin + d * t, normal = Vector3.up, distance = t }; } }
            foreach (var c in Colliders(mask, q))
                if (RayBox(origin, d, c.bounds, out float t, out var n) && t <= best) { best = t; found = true; hit = new RaycastHit { point = origin + d * t, normal = n.normalized, distance = t, collider = c }; }
            return found;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, Vector3.zero);
            var q = orientation == default(Quaternion) ? Quaternion.identity : orientation;
            for (int i = 0; i < 8; i++) box.Encapsulate(center + q * Vector3.Scale(halfExtents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            return Colliders(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)).ToArray();
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, queryTriggerInteraction).Where(c => Enumerable.Range(0, 9).Any(i => c.bounds.SqrDistance(Vector3.Lerp(point0, point1, i / 8f)) <= radius * radius)).ToArray();
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
    }
}
