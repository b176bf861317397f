// Stand-in for UnityEngine's runtime services (the engine is not available here): Time (driven by EngineLoop),
// Application, Debug (console), Random (seedable), JsonUtility (System.Text.Json over public fields), Input (a
// stand-in key state the host presses with Input.Press, valid for one frame), Resources, Screen, attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static partial class Time
    {
        public static float time, unscaledTime, deltaTime, unscaledDeltaTime, fixedTime, realtimeSinceStartup, timeScale = 1f, fixedDeltaTime = 0.02f, maximumDeltaTime = 0.3333333f;
        public static int frameCount;
        public static bool inFixedTimeStep;
        public static float fixedUnscaledTime => fixedTime;
        public static float timeSinceLevelLoad => time;
        public static double timeAsDouble => time;
        internal static void ResetClock() { time = unscaledTime = deltaTime = unscaledDeltaTime = fixedTime = realtimeSinceStartup = 0; timeScale = 1; frameCount = 0; }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }
    public static partial class Application
    {
        // Settable stand-in values; persistentDataPath is a folder on this machine.
        public static string persistentDataPath = Path.Combine(Path.GetTempPath(), "stub-unity-persistent");
        public static string dataPath = AppContext.BaseDirectory, version = "1.0", productName = "game", unityVersion = "2021.3";
        public static bool isBatchMode, isPlaying = true, isEditor, isFocused = true;
        public static RuntimePlatform platform = RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate = -1;
        public static event Action quitting;
        /// <summary>
        /// Quit only raises quitting and does not end the process, unlike a Unity player, which
        /// exits.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public static partial class Debug
    {
        public static bool quiet;
        public static event Action<string, LogType> logged;
        /// <summary>
        /// Messages go to standard output or standard error, and LogType.Log goes to output; the
        /// context overloads below drop their context, whereas Unity uses it to link the console
        /// entry to that object.
        /// </summary>
        static void Write(LogType t, object m) { var s = m?.ToString() ?? "Null"; logged?.Invoke(s, t); if (!quiet) (t == LogType.Log ? Console.Out : Console.Error).WriteLine("[" + t + "] " + s); }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception e) => Write(LogType.Exception, e);
        public static void LogException(Exception e, Object context) => Write(LogType.Exception, e);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        /// <summary>
        /// DrawLine and DrawRay draw nothing in this stub; Unity draws the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0) { }
    }

    public static partial class Random
    {
        static System.Random rng = new(Environment.TickCount);
        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
        /// <summary>
        /// Because NextDouble is below 1, max is never returned here; Unity's float Range can
        /// return max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static Vector3 insideUnitSphere { get { Vector3 v; do v = new(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1); return v; } }
        public static Vector3 onUnitSphere { get { Vector3 v; do v = insideUnitSphere; while (v.sqrMagnitude < 1e-6f); return v.normalized; } }
        public static Vector2 insideUnitCircle { get { Vector2 v; do v = new(Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1); return v; } }
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
        public static Color ColorHSV() => Color.HSVToRGB(value, value, value);
    }

    // Like the engine's serializer: public fields (and [SerializeField] ones) only, no properties.
    public static partial class JsonUtility
    {
        static JsonSerializerOptions Options(bool pretty) => new()
        {
            IncludeFields = true, WriteIndented = pretty, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { Fields } }
        };
        static readonly JsonSerializerOptions plain = Options(false), pretty = Options(true);
        static void Fields(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            foreach (var p in info.Properties.ToList())
                if (p.AttributeProvider is System.Reflection.PropertyInfo || typeof(System.Collections.IDictionary).IsAssignableFrom(p.PropertyType) || p.AttributeProvider is System.Reflection.FieldInfo f && (f.IsStatic || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false))) info.Properties.Remove(p);
            foreach (var f in info.Type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
                if (f.IsDefined(typeof(SerializeField), false) && !info.Properties.Any(p => p.Name == f.Name))
                {
                    var p = info.CreateJsonPropertyInfo(f.FieldType, f.Name);
                    p.Get = o => f.GetValue(o); p.Set = (o, v) => f.SetValue(o, v); info.Properties.Add(p);
                }
            // The engine writes null strings as "" and null arrays/lists as [].
            foreach (var p in info.Properties)
            {
                var get = p.Get; var t = p.PropertyType;
                if (get == null) continue;
                if (t == typeof(string)) p.Get = o => get(o) ?? "";
                else if (t.IsArray) p.Get = o => get(o) ?? Array.CreateInstance(t.GetElementType(), 0);
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) p.Get = o => get(o) ?? Activator.CreateInstance(t);
            }
        }
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : plain);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        // Malformed text raises ArgumentException, as the engine's parser does.
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonSerializer.Deserialize(json, type, plain); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var info = plain.GetTypeInfo(objectToOverwrite.GetType());
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    var p = info.Properties.FirstOrDefault(x => x.Name == prop.Name);
                    if (p?.Set != null) p.Set(objectToOverwrite, prop.Value.Deserialize(p.PropertyType, plain));
                }
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }

    // Stand-in input: the host presses keys (Input.Press / Hold / Release); a press is down for the current frame
    // (until EngineLoop.Step ends), a held key stays down until released.
    public static partial class Input
    {
        static readonly HashSet<KeyCode> down = new(), held = new(), up = new();
        public static Vector3 mousePosition;
        public static void Press(KeyCode key) => down.Add(key);
        public static void Hold(KeyCode key) { if (held.Add(key)) down.Add(key); }
        public static void Release(KeyCode key) { if (held.Remove(key)) up.Add(key); }
        internal static void EndFrame() { down.Clear(); up.Clear(); }
        internal static void ReleaseAll() { EndFrame(); held.Clear(); }
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => down.Contains(key) || held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool anyKey => down.Count > 0 || held.Count > 0;
        public static bool anyKeyDown => down.Count > 0;
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Exclaim = 33, Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static partial class Resources
    {
        static readonly Dictionary<string, Object> assets = new();
        // Stand-in only: registers an asset for Resources.Load.
        public static void Register(string path, Object asset) => assets[path] = asset;
        /// <summary>
        /// Only assets added with Register are found, by an exact path match; Unity loads assets
        /// from Resources folders in the project.
        /// </summary>
        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var o) ? o as T : null;
        public static Object Load(string path) => assets.TryGetValue(path, out var o) ? o : null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.all.OfType<T>().Where(o => o).ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.all.Where(o => type.IsInstanceOfType(o) && o).ToArray();
        /// <summary>
        /// Nothing is unloaded here; Unity frees assets that nothing references.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new();
    }

    public static partial class Screen
    {
        public static int width = 1920, height = 1080;
        public static float dpi = 96;
        public static bool fullScreen;
    }

    public partial struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        /// <summary>
        /// GetMask always gives 0 here, whereas Unity builds a bit mask from the named layers.
        /// </summary>
        public static int GetMask(params string[] names) => 0;
        /// <summary>
        /// Every name gives -1 here; Unity gives the layer's index and -1 only for a name that is
        /// not defined.
        /// </summary>
        public static int NameToLayer(string name) => -1;
        /// <summary>
        /// Every layer gives an empty string here, whereas Unity returns the name set for that
        /// layer.
        /// </summary>
        public static string LayerToName(int layer) => "";
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed partial class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class TextAreaAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed partial class RequireComponent : Attribute { public RequireComponent(Type type) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class CreateAssetMenuAttribute : Attribute { public string fileName, menuName; }
}
