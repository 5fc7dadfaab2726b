// Stand-in for UnityEngine's engine services (Application, PlayerPrefs, Debug, JsonUtility, Time, Input, Screen, Display, Cursor, SystemInfo) and its plain asset types: not Unity; it plays Unity's Windows standalone player.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum CursorMode { Auto, ForceSoftware }
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public static class Application
    {
        /// <summary>The environment variable that points persistentDataPath elsewhere.</summary>
        public const string PersistentDataPathVariable = "PERSISTENT_DATA_PATH";

        private static Assembly Entry => Assembly.GetEntryAssembly() ?? typeof(Application).Assembly;
        public static bool isPlaying => true;
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static string productName => Entry.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? Entry.GetName().Name;
        public static string version => Entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? Entry.GetName().Version?.ToString();

        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(PersistentDataPathVariable);
                // Without the variable this falls back to LocalApplicationData plus the product
                // name, while Unity's Windows player uses the LocalLow folder with company and
                // product names.
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), productName);
                Directory.CreateDirectory(path);
                return path.Replace('\\', '/');
            }
        }

        /// <summary>
        /// Unity's Windows player names this folder after the executable with a _Data suffix; here
        /// it is always Data beside the binaries.
        /// </summary>
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Data").Replace('\\', '/');
        public static string streamingAssetsPath => dataPath + "/StreamingAssets";

        /// <summary>No browser here: the URL is logged and recorded.</summary>
        public static void OpenURL(string url)
        {
            Host.OpenedUrls.Add(url);
            Debug.Log("OpenURL: " + url);
        }
    }

    public static class PlayerPrefs
    {
        private static string loadedFrom;
        private static Dictionary<string, JsonElement> values = new Dictionary<string, JsonElement>();
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (loadedFrom != FilePath)
                {
                    loadedFrom = FilePath;
                    values = File.Exists(loadedFrom)
                        ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(loadedFrom))
                        : new Dictionary<string, JsonElement>();
                }
                return values;
            }
        }

        private static void Set(string key, object value)
        {
            Values[key] = JsonSerializer.SerializeToElement(value);
            // The whole dictionary is written to a JSON file on each set, whereas Unity's Windows
            // player keeps PlayerPrefs in the registry and writes them on Save or quit.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }

        /// <summary>A new start of the player reads the file again.</summary>
        internal static void Reset() => loadedFrom = null;

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void SetInt(string key, int value) => Set(key, value);
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;
    }

    public static class Debug
    {
        private static void Write(string prefix, object message)
        {
            string line = prefix + message;
            lock (Host.Logs) Host.Logs.Add(line);
            Console.WriteLine(line);
        }

        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>Fills the public fields of a new T; bad JSON throws ArgumentException, as in Unity.</summary>
        public static T FromJson<T>(string json)
        {
            // System.Text.Json also fills public settable properties, which Unity's JsonUtility
            // leaves untouched, since it serialises fields only.
            try { return JsonSerializer.Deserialize<T>(json, options); }
            catch (JsonException ex) { throw new ArgumentException("JSON parse error: " + ex.Message, ex); }
        }
    }

    public static class Time
    {
        /// <summary>Simulated seconds per frame.</summary>
        public static float frameLength = 1f / 60f;
        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        /// <summary>
        /// Simulated time is returned here, while Unity gives real wall-clock seconds that go on
        /// between frames.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; private set; }

        internal static void Reset() { deltaTime = 0; time = 0; frameCount = 0; frameLength = 1f / 60f; }
        internal static void Advance() { deltaTime = frameLength; time += frameLength; frameCount++; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pendingKeys = new HashSet<KeyCode>(), keys = new HashSet<KeyCode>();
        internal static readonly HashSet<int> pendingButtonsUp = new HashSet<int>(), buttonsUp = new HashSet<int>();
        public static Vector3 mousePosition { get; internal set; }

        public static bool GetKeyDown(KeyCode key) => keys.Contains(key);
        public static bool GetMouseButtonUp(int button) => buttonsUp.Contains(button);

        internal static void Reset() { pendingKeys.Clear(); keys.Clear(); pendingButtonsUp.Clear(); buttonsUp.Clear(); mousePosition = Vector3.zero; }

        internal static void BeginFrame()
        {
            keys.UnionWith(pendingKeys); pendingKeys.Clear();
            buttonsUp.UnionWith(pendingButtonsUp); pendingButtonsUp.Clear();
        }

        internal static void EndFrame() { keys.Clear(); buttonsUp.Clear(); }
    }

    public static class Screen
    {
        public static int width { get; private set; }
        public static int height { get; private set; }
        public static FullScreenMode fullScreenMode { get; set; }

        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        internal static void Reset() { width = 1920; height = 1080; fullScreenMode = FullScreenMode.Windowed; }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size shows at once here; in Unity it takes effect only when the current
            // frame ends.
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public class Display
    {
        public static Display[] displays { get; private set; } = { new Display(0) };
        public int systemWidth { get; } = 1920;
        public int systemHeight { get; } = 1080;
        public bool active { get; private set; }
        public int renderingWidth { get; private set; }

        private Display(int index)
        {
            active = index == 0;
            renderingWidth = systemWidth;
        }

        internal static void SetCount(int count)
        {
            var list = displays.Take(count).ToList();
            while (list.Count < count) list.Add(new Display(list.Count));
            displays = list.ToArray();
        }

        public void Activate() => active = true;

        /// <summary>
        /// Only the width is kept; the height and window position are ignored, while Unity moves
        /// and resizes the display's window.
        /// </summary>
        public void SetParams(int width, int height, int x, int y) => renderingWidth = width;
    }

    public static class Cursor
    {
        /// <summary>The last cursor set, as the host shows it.</summary>
        public static Texture2D texture { get; private set; }

        internal static void Reset() => texture = null;

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) => Cursor.texture = texture;
    }

    public static class Random { }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier
        {
            get
            {
                string id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
                var hash = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(id));
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
        }

        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture + " x" + Environment.ProcessorCount;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }

    public sealed class Camera : Behaviour { }

    public class Material : Object
    {
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Material() { }
        public Material(Material source) { keywords.UnionWith(source.keywords); }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        /// <summary>
        /// Coordinates index the array directly, so one out of range throws or reads another row,
        /// while Unity clamps or repeats by wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }
    }

    /// <summary>A font by name or file path; nothing is rasterised here.</summary>
    public class Font : Object
    {
        public readonly string path;

        public Font(string name)
        {
            this.name = System.IO.Path.GetFileNameWithoutExtension(name);
            path = name;
        }

        internal bool HasData => File.Exists(path);
    }

    public class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels]
            };
        }

        public bool SetData(float[] source, int offsetSamples)
        {
            Array.Copy(source, 0, data, offsetSamples * channels, Math.Min(source.Length, data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] target, int offsetSamples)
        {
            // Reading stops at the end of the clip, while Unity wraps round to the start for the
            // rest of the buffer.
            Array.Copy(data, offsetSamples * channels, target, 0, Math.Min(target.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int targetDisplay { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
