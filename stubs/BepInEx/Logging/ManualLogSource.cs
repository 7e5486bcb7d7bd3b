// Stand-in for BepInEx's ManualLogSource (loader not available here)
using System;

namespace BepInEx.Logging;

public sealed class ManualLogSource
{
    // Every log line: (level, source, message). With no subscriber, lines go to Console.Out.
    public static event Action<string, string, string> Logged;

    public ManualLogSource(string sourceName) { SourceName = sourceName; }

    public string SourceName { get; }

    public void LogError(object data) => Log("Error", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogInfo(object data) => Log("Info", data);

    void Log(string level, object data)
    {
        string message = data?.ToString() ?? "";
        var handler = Logged;
        if (handler != null) handler(level, SourceName, message);
        else Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + message);
    }
}
