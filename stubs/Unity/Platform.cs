// Engine stand-in: Debug, Application paths, PlayerPrefs in a file, JsonUtility, the clipboard, events and attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum LogType { Error, Warning, Log, Exception }

    /// <summary>
    /// Messages go to standard error, prefixed with their type except for plain logs, unlike Unity,
    /// which sends them to its console and player log.
    /// </summary>
    public static class Debug
    {
        static readonly object _lock = new object();
        static void Write(LogType type, object message)
        {
            string prefix = type == LogType.Log ? "" : $"[{type}] ";
            lock (_lock) Console.Error.WriteLine(prefix + message);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        /// <summary>
        /// The context object is dropped here; in Unity it marks the object a message refers to.
        /// </summary>
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
    }

    public enum RuntimePlatform { OSXPlayer, WindowsPlayer, LinuxPlayer }

    public static class Application
    {
        static readonly CancellationTokenSource _exit = new CancellationTokenSource();
        static readonly HttpClient _browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 20 });

        public static bool isPlaying => true;
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// A fixed string in this stub, unlike Unity, which returns the version set in the player
        /// settings.
        /// </summary>
        public static string version => "1.0.0";
        public static CancellationToken exitCancellationToken => _exit.Token;

        public static string persistentDataPath
        {
            get
            {
                // The folder comes from RM_PERSISTENT_DATA_PATH or a folder under the user's home,
                // unlike Unity's own per-company, per-product location.
                var env = Environment.GetEnvironmentVariable("RM_PERSISTENT_DATA_PATH");
                var path = !string.IsNullOrEmpty(env) ? env : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "rm-app");
                Directory.CreateDirectory(path);
                return path;
            }
        }
        public static string temporaryCachePath
        {
            get { var p = Path.Combine(persistentDataPath, "..", Path.GetFileName(persistentDataPath) + "-cache"); Directory.CreateDirectory(p); return Path.GetFullPath(p); }
        }

        // The application's own scripts folder (src/) of the checkout this stand-in was built from.
        public static string dataPath => Path.Combine(typeof(Application).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value, "src");
        public static string streamingAssetsPath
        {
            get { var env = Environment.GetEnvironmentVariable("RM_STREAMING_ASSETS_PATH"); return !string.IsNullOrEmpty(env) ? env : Path.Combine(dataPath, "StreamingAssets"); }
        }

        public static event Action quitting;
        /// <summary>
        /// Cancels the exit token and raises quitting but does not end the process, unlike Quit in
        /// a built Unity player.
        /// </summary>
        public static void Quit() { _exit.Cancel(); quitting?.Invoke(); }

        // Prints the URL; a URL on this machine is fetched as a browser would, following redirects.
        public static void OpenURL(string url)
        {
            // No browser is opened, unlike Unity; other URLs are only printed, and a local
            // response is discarded.
            Console.WriteLine("[OpenURL] " + url);
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
            if (uri.Host != "127.0.0.1" && uri.Host != "localhost") return;
            System.Threading.Tasks.Task.Run(async () =>
            {
                try { using var _ = await _browser.GetAsync(uri); }
                catch (Exception e) { Debug.LogWarning("[OpenURL] " + e.Message); }
            });
        }
    }

    /// <summary>
    /// Values live in a JSON file in persistentDataPath and every SetString writes it at once,
    /// unlike Unity, which keeps its own per-platform store and writes on Save or quit.
    /// </summary>
    public static class PlayerPrefs
    {
        static readonly object _lock = new object();
        static string _loadedPath;
        static Dictionary<string, object> _values = new Dictionary<string, object>();

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, object> Values()
        {
            var path = FilePath;
            if (_loadedPath != path)
            {
                _loadedPath = path;
                _values = File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path)) ?? new Dictionary<string, object>() : new Dictionary<string, object>();
            }
            return _values;
        }

        static void Set(string key, object value) { lock (_lock) { Values()[key] = value; Write(); } }
        static void Write() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values()));

        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static string GetString(string key, string defaultValue = "") { lock (_lock) return Values().TryGetValue(key, out var v) && v is string s ? s : defaultValue; }
        public static void Save() { lock (_lock) Write(); }
    }

    // Unity's rules: public and [SerializeField] fields (not [NonSerialized]), no properties, no dictionaries.
    public static class JsonUtility
    {
        sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var list = new List<MemberInfo>();
                for (var t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || f.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute))) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                        var ft = f.FieldType;
                        if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(Dictionary<,>)) continue;
                        if (typeof(Delegate).IsAssignableFrom(ft)) continue;
                        list.Add(f);
                    }
                return list;
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            NullValueHandling = NullValueHandling.Include,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, _settings);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            return JsonConvert.DeserializeObject(json, type, _settings);
        }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// An in-process string that starts empty, unlike Unity, where this reads and writes the
        /// system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class PropertyAttribute : Attribute { }
    public sealed class HeaderAttribute : PropertyAttribute { public HeaderAttribute(string header) { } }
    public sealed class RangeAttribute : PropertyAttribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { internal readonly Type type; public RequireComponent(Type type) { this.type = type; } }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> listeners = new List<Delegate>();
        // Runtime listeners are not copied when an object is instantiated.
        internal UnityEventBase CloneWithoutRuntimeListeners() => (UnityEventBase)Activator.CreateInstance(GetType());
        protected void InvokeAll(params object[] args)
        {
            foreach (var d in listeners.ToArray())
            {
                try { d.DynamicInvoke(args); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() => InvokeAll();
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) => InvokeAll(arg0);
    }
}
