// Stand-in for UnityEngine's runtime services: Debug, Application, Time, Screen, SystemInfo, QualitySettings, Input, Cursor (engine not available here)
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

/// <summary>
/// Imitates Unity's static runtime classes: log calls pass through Application.Raise to
/// logMessageReceived handlers, while internal Advance and BeginFrame calls set the Time and Input
/// values for each frame.
/// </summary>
public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
public enum StackTraceLogType { None = 0, ScriptOnly = 1, Full = 2 }
public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }
public enum ColorSpace { Linear = 1 }
public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

public static class Debug
{
    public static void Log(object message) => Emit(LogType.Log, message);
    public static void LogWarning(object message) => Emit(LogType.Warning, message);
    public static void LogError(object message) => Emit(LogType.Error, message);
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

public enum KeyCode { Tab = 9, Escape = 27, F8 = 289 }

public static class Input
{
    static readonly HashSet<KeyCode> down = new(), held = new();
    /// <summary>
    /// Each key in pressed reads as GetKeyDown on every frame it is passed, unlike Unity, where
    /// GetKeyDown is true only on the first frame of a press.
    /// </summary>
    internal static void BeginFrame(IEnumerable<KeyCode> pressed)
    {
        down.Clear(); held.Clear();
        foreach (var k in pressed) { down.Add(k); held.Add(k); }
    }
    public static bool GetKeyDown(KeyCode k) => down.Contains(k);
    public static bool GetKey(KeyCode k) => held.Contains(k);
    /// <summary>
    /// Always false for any button in this stub, unlike Unity, which reports the real mouse state.
    /// </summary>
    public static bool GetMouseButton(int button) => false;
}

public static class Cursor
{
    public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    public static bool visible { get; set; } = true;
}
