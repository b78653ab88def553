// Stand-in for the engine (UnityEngine): only the members the plug-in calls; no rendering, physics or game logic.
// Time is advanced by the host each frame; keys are fed by the host's script; paths point into a temporary folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; private set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static double timeAsDouble { get; private set; }
        public static double unscaledTimeAsDouble { get; private set; }
        /// <summary>
        /// The fixed-step clocks (this and fixedTime) just mirror the frame clock in this stub,
        /// whereas in Unity fixedTime advances only in steps of fixedDeltaTime.
        /// </summary>
        public static double fixedTimeAsDouble => timeAsDouble;
        public static float time => (float)timeAsDouble;
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static float fixedTime => (float)timeAsDouble;
        public static float realtimeSinceStartup => (float)unscaledTimeAsDouble;
        public static double realtimeSinceStartupAsDouble => unscaledTimeAsDouble;
        public static int frameCount { get; private set; }
        /// <summary>Called by the host once a frame before the frame's callbacks.</summary>
        public static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds; unscaledTimeAsDouble += seconds;
            deltaTime = seconds * timeScale; timeAsDouble += deltaTime;
        }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        /// <summary>
        /// Always 96 in this stub, whereas Unity reports the display's actual DPI.
        /// </summary>
        public static float dpi => 96f;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, OSXPlayer = 1, LinuxPlayer = 13 }
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        static readonly string root = Path.Combine(Path.GetTempPath(), "cyrorix-standin-" + Environment.ProcessId);
        public static string dataPath => Dir("Game_Data");
        public static string persistentDataPath => Dir("persistent");
        public static string streamingAssetsPath => Dir(Path.Combine("Game_Data", "StreamingAssets"));
        public static string temporaryCachePath => Dir("cache");
        static string Dir(string sub) { string p = Path.Combine(root, sub); Directory.CreateDirectory(p); return p; }
        public static string version { get; set; } = "0.0.0-standin";
        public static string unityVersion => "6000.0.0-standin";
        public static string productName => "Stand-in game";
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static bool isFocused { get; set; } = true;
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// Every message arrives here with an empty stack trace, whereas Unity passes the captured
        /// trace to logMessageReceived handlers.
        /// </summary>
        internal static void Log(string message, LogType type) => logMessageReceived?.Invoke(message, "", type);
        /// <summary>Every URL the plug-in asked to open, in order; nothing is opened.</summary>
        public static readonly List<string> OpenedUrls = new List<string>();
        public static void OpenURL(string url) { OpenedUrls.Add(url); Console.WriteLine("[Application] OpenURL " + url); }
        /// <summary>
        /// Does nothing in this stub, while Unity shuts down the player.
        /// </summary>
        public static void Quit() { }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(Convert.ToString(message), LogType.Log);
        public static void LogWarning(object message) => Application.Log(Convert.ToString(message), LogType.Warning);
        public static void LogError(object message) => Application.Log(Convert.ToString(message), LogType.Error);
        public static void LogException(Exception e) => Application.Log(e.ToString(), LogType.Exception);
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in this process's memory and Save does nothing, whereas Unity writes
        /// PlayerPrefs to persistent storage that outlives the process.
        /// </summary>
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public static bool HasKey(string key) => values.ContainsKey(key);
        public static int GetInt(string key, int fallback = 0) => values.TryGetValue(key, out object v) && v is int i ? i : fallback;
        public static void SetInt(string key, int value) => values[key] = value;
        public static float GetFloat(string key, float fallback = 0) => values.TryGetValue(key, out object v) && v is float f ? f : fallback;
        public static void SetFloat(string key, float value) => values[key] = value;
        public static string GetString(string key, string fallback = "") => values.TryGetValue(key, out object v) && v is string s ? s : fallback;
        public static void SetString(string key, string value) => values[key] = value;
        public static void DeleteKey(string key) => values.Remove(key);
        public static void Save() { }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => down.Count > 0;
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        /// <summary>
        /// Returns 0 for any name in this stub, whereas Unity returns the axis's input value and
        /// throws for an axis that is not set up.
        /// </summary>
        public static float GetAxisRaw(string axis) => 0f;
        /// <summary>Host script: press or release a key; the edge lasts until the next <see cref="EndFrame"/>.</summary>
        public static void Press(KeyCode key) { if (held.Add(key)) down.Add(key); }
        public static void Release(KeyCode key) { if (held.Remove(key)) up.Add(key); }
        public static void EndFrame() { down.Clear(); up.Clear(); }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9
    }
}
namespace UnityEngine
{
    /// <summary>Host side of the stand-in engine: runs one Unity callback on every live, enabled behaviour.</summary>
    public static class HostLoop
    {
        public static void Call(string callback)
        {
            foreach (var behaviour in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OfType<MonoBehaviour>(Object.Live())))
                if (behaviour && behaviour.isActiveAndEnabled)
                {
                    // As the engine does, GUI exits end the pass quietly and other exceptions are logged.
                    try { behaviour.Invoke(callback); }
                    catch (System.Reflection.TargetInvocationException e) when (e.InnerException is ExitGUIException) { }
                    catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException); }
                }
        }
    }
}
