// Stand-in for the Unity engine: time, devices, immediate-mode GUI, application services, resources and preferences.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double frameStart, delta;

        public static float time => (float)frameStart;
        public static float unscaledTime => (float)frameStart;
        public static float deltaTime => (float)delta;
        public static float unscaledDeltaTime => (float)delta;
        public static float realtimeSinceStartup => (float)Now;
        internal static double Now => clock.Elapsed.TotalSeconds;

        // Starts a frame, first sleeping out the rest of a 60th of a second since the previous one.
        internal static void Tick(bool pace)
        {
            double rest = frameStart + 1.0 / 60.0 - Now;
            if (pace && rest > 0) { Thread.Sleep(TimeSpan.FromSeconds(rest)); }
            double now = Now;
            delta = now - frameStart;
            frameStart = now;
        }
    }

    // No mouse or keyboard here: nothing is pressed and the pointer rests at the origin.
    public static class Input
    {
        public static Vector3 mousePosition => Vector3.zero;
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static bool GetKey(KeyCode key) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButtonUp(int button) => false;
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed size here, while Unity reports the player window's current size.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
    }

    // The renderer is a stand-in: GUI calls keep their state and draw nothing.
    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
    }

    public sealed class GUISkin : ScriptableObject
    {
        internal GUISkin() { }
        public GUIStyle label { get; } = new GUIStyle();
    }

    public sealed class GUIStyle
    {
        internal GUIStyle() { }

        /// <summary>
        /// Copies only the font size, alignment, font style and normal text colour, while Unity's
        /// copy constructor copies every property of the style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUIStyleState { public Color textColor { get; set; } = Color.black; }

    // The clipboard: what is put there can be read back.
    public static class GUIUtility { public static string systemCopyBuffer { get; set; } = ""; }

    public static class Application
    {
        private static Action<string> deepLink;

        public static event Action<string> deepLinkActivated { add { deepLink += value; } remove { deepLink -= value; } }
        public static string absoluteURL => "";

        public static RuntimePlatform platform =>
            OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;

        // Where Unity's Linux player keeps it: $XDG_CONFIG_HOME or ~/.config, then unity3d/company/product.
        public static string persistentDataPath
        {
            get
            {
                // This Linux layout is used on every platform here, while Unity's Windows and
                // macOS players keep their data elsewhere.
                var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config)) { config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"); }
                return Path.Combine(config, "unity3d", "Torralia", "Torralia");
            }
        }

        public static void Quit() => Quit(0);

        // The frame under way finishes, then the player loop sends the quit messages and returns the code.
        public static void Quit(int exitCode)
        {
            PlayerLoop.quitting = true;
            PlayerLoop.exitCode = exitCode;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Write(Console.Out, message);
        public static void LogError(object message) => Write(Console.Error, message);

        private static void Write(TextWriter writer, object message)
        {
            writer.WriteLine(message?.ToString() ?? "Null");
            writer.Flush();
        }
    }

    // Assets are files under Resources beside the program; a found file loads as a new asset named after it.
    public static class Resources
    {
        private static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object
        {
            if (loaded.TryGetValue((path, typeof(T)), out var known)) { return (T)known; }
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            var folder = Path.GetDirectoryName(file);
            T asset = null;
            if (File.Exists(file) || Directory.Exists(folder) && Directory.EnumerateFiles(folder, Path.GetFileName(file) + ".*").Any())
            {
                // A GameObject stays an inactive template outside the scene.
                asset = typeof(T) == typeof(GameObject) ? (T)(Object)new GameObject("", false) { activeSelf = false } : (T)Activator.CreateInstance(typeof(T), true);
                asset.name = Path.GetFileName(file);
            }
            loaded[(path, typeof(T))] = asset;
            return asset;
        }
    }

    // Kept in persistentDataPath/prefs.json, read at first use and written by Save.
    public static class PlayerPrefs
    {
        private static Dictionary<string, float> values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");

        private static Dictionary<string, float> Values
        {
            get
            {
                if (values != null) { return values; }
                try { values = JsonConvert.DeserializeObject<Dictionary<string, float>>(File.ReadAllText(FilePath)); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException) { }
                return values ??= new Dictionary<string, float>();
            }
        }

        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out var value) ? value : defaultValue;
        public static void SetFloat(string key, float value) => Values[key] = value;

        /// <summary>
        /// Nothing is written at quit here, while Unity also saves preferences when the application
        /// quits.
        /// </summary>
        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Debug.LogError(e); }
        }
    }

    // The renderer is a stand-in, so a screenshot is a blank PNG of the screen's size.
    public static class ScreenCapture
    {
        /// <summary>
        /// Writes the file at once, while Unity waits until the frame has been rendered.
        /// </summary>
        public static void CaptureScreenshot(string filename)
        {
            var path = Path.GetFullPath(filename);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.SmallestSize, true))
            {
                var row = new byte[1 + Screen.width * 3];
                for (int y = 0; y < Screen.height; y++) { zlib.Write(row); }
            }
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, Screen.width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Screen.height);
            header[8] = 8;
            header[9] = 2;
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", pixels.ToArray());
            Chunk(png, "IEND", new byte[0]);
            File.WriteAllBytes(path, png.ToArray());
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var chunk = new byte[data.Length + 12];
            BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, chunk, 4);
            data.CopyTo(chunk, 8);
            uint crc = 0xFFFFFFFF;
            foreach (var b in chunk.AsSpan(4, data.Length + 4))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) { crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            }
            BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(data.Length + 8), ~crc);
            png.Write(chunk);
        }
    }

    public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, LinuxPlayer }

    public enum KeyCode { Space, A, D, E, H, Q, S, W, UpArrow, DownArrow, RightArrow, LeftArrow, RightControl, LeftControl }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
}
