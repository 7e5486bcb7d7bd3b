// Stand-in for UnityEngine's runtime services: Debug, Application, Time, Screen, SystemInfo, QualitySettings, Input, Cursor (engine not available here)
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
public enum StackTraceLogType { None = 0, ScriptOnly = 1, Full = 2 }
public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16, WindowsServer = 42, LinuxServer = 43 }
public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

public static class Debug
{
    public static void Log(object message) => Emit(LogType.Log, message);
    public static void Log(object message, Object context) => Emit(LogType.Log, message);
    public static void LogWarning(object message) => Emit(LogType.Warning, message);
    public static void LogWarning(object message, Object context) => Emit(LogType.Warning, message);
    public static void LogError(object message) => Emit(LogType.Error, message);
    public static void LogError(object message, Object context) => Emit(LogType.Error, message);
    public static void LogException(Exception e) => LogException(e, null);
    public static void LogException(Exception e, Object context)
    {
        if (e == null) return;
        Application.Raise($"{e.GetType().FullName}: {e.Message}", e.StackTrace ?? "", LogType.Exception);
    }
    static void Emit(LogType type, object message)
    {
        string trace = Application.GetStackTraceLogType(type) == StackTraceLogType.None ? "" : new System.Diagnostics.StackTrace(2, false).ToString();
        Application.Raise(message?.ToString() ?? "Null", trace, type);
    }
}

public static class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static event LogCallback logMessageReceived;
    static readonly Dictionary<LogType, StackTraceLogType> traces = new()
    {
        [LogType.Error] = StackTraceLogType.ScriptOnly, [LogType.Assert] = StackTraceLogType.ScriptOnly, [LogType.Warning] = StackTraceLogType.None,
        [LogType.Log] = StackTraceLogType.None, [LogType.Exception] = StackTraceLogType.ScriptOnly,
    };
    [ThreadStatic] static bool raising;

    internal static void Raise(string message, string trace, LogType type)
    {
        if (raising) return;
        raising = true;
        try
        {
            logMessageReceived?.Invoke(message, trace, type);
        }
        catch (Exception e) { Console.Error.WriteLine("Exception in a log handler: " + e); }
        finally { raising = false; }
    }

    public static StackTraceLogType GetStackTraceLogType(LogType t) { lock (traces) return traces[t]; }
    public static void SetStackTraceLogType(LogType t, StackTraceLogType s) { lock (traces) traces[t] = s; }
    public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
    public static string unityVersion => "6000.0.75f1";
    public static bool isFocused => true;
    public static string persistentDataPath => Path.Combine(Path.GetTempPath(), "unity-standin-persistent");
}

public static class Time
{
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    public static int frameCount { get; internal set; }
    public static float realtimeSinceStartup { get; internal set; }
    internal static void Advance(float dt)
    {
        deltaTime = dt;
        unscaledDeltaTime = dt;
        time += deltaTime;
        unscaledTime += dt;
        realtimeSinceStartup += dt;
        frameCount++;
    }
}

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public static class SystemInfo
{
    public static GraphicsDeviceType graphicsDeviceType => EngineLoop.GraphicsDevice;
    public static string graphicsDeviceName => EngineLoop.GraphicsDevice == GraphicsDeviceType.Null ? "Null Device" : "Stand-in GPU";
    public static int maxCubemapSize => 16384;
    public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture + " processor";
    public static bool SupportsRenderTextureFormat(RenderTextureFormat f) => EngineLoop.GraphicsDevice != GraphicsDeviceType.Null;
}

public static class QualitySettings
{
    public static ColorSpace activeColorSpace => ColorSpace.Linear;
    public static int vSyncCount { get; set; } = 1;
}

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
    Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
}

public static class Input
{
    static readonly HashSet<KeyCode> down = new(), held = new();
    internal static void BeginFrame(IEnumerable<KeyCode> pressed)
    {
        down.Clear(); held.Clear();
        foreach (var k in pressed) { down.Add(k); held.Add(k); }
    }
    public static bool GetKeyDown(KeyCode k) => down.Contains(k);
    public static bool GetKey(KeyCode k) => held.Contains(k);
    public static bool GetMouseButton(int button) => false;
}

public static class Cursor
{
    public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    public static bool visible { get; set; } = true;
}
