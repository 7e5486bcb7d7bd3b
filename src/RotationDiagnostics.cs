/*
 * Listens to Unity's log from construction until Dispose and forwards at most three "Rotation
 * quaternions must be unit length" messages to the output. Each message is tagged with the calling
 * thread's Operation label and carries a trace cut to 6000 characters. If the first such message
 * has no stack trace, error logs are switched to full traces, and the earlier mode is restored
 * after the third report or on Dispose.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace AstralSkies;

/// <summary>Reports Unity rotation errors incrementally without reflective hierarchy dumps.</summary>
internal sealed class RotationDiagnostics : IDisposable
{
    /// <summary>
    /// Thread-static, so a label set on one thread is not seen by callbacks running on another
    /// thread; those report "none".
    /// </summary>
    [ThreadStatic] public static string? Operation;
    private readonly Action<string> log;
    private int reports;
    private bool changedStackMode;
    private StackTraceLogType previousStackMode;

    public RotationDiagnostics(Action<string> output)
    {
        log = output;
        Application.logMessageReceived += OnLog;
    }

    private void OnLog(string condition, string stackTrace, LogType type)
    {
        if (reports >= 3 || condition == null || !condition.Contains("Rotation quaternions must be unit length")) return;
        if (reports == 0 && string.IsNullOrEmpty(stackTrace))
        {
            previousStackMode = Application.GetStackTraceLogType(LogType.Error);
            if (previousStackMode != StackTraceLogType.Full)
            {
                Application.SetStackTraceLogType(LogType.Error, StackTraceLogType.Full);
                changedStackMode = true;
            }
        }
        reports++;
        // When Unity supplies no trace, the current managed stack is captured instead, skipping
        // this method's own frame.
        string trace = string.IsNullOrEmpty(stackTrace)
            ? new System.Diagnostics.StackTrace(1, true).ToString()
            : stackTrace;
        if (trace.Length > 6000) trace = trace.Substring(0, 6000);
        if (reports >= 3) RestoreStackMode();
        log("Rotation diagnostic " + reports + "/3. AstralSkies active operation: " + (Operation ?? "none (does not identify the source)") + ". Callback trace:\n" + trace);
    }

    private void RestoreStackMode()
    {
        // Never overwrite a newer setting belonging to another mod.
        if (changedStackMode && Application.GetStackTraceLogType(LogType.Error) == StackTraceLogType.Full)
            Application.SetStackTraceLogType(LogType.Error, previousStackMode);
        changedStackMode = false;
    }

    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        RestoreStackMode();
    }
}
