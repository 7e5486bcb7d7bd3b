// Stand-in for the game's console: Terminal with its command table and cheat gate, Console, Chat (game not available here)
using System;
using System.Collections.Generic;
using UnityEngine;

public class ConsoleEventArgs
{
    public string[] Args;
    public string FullLine;
    public Terminal Context;

    public ConsoleEventArgs(string line, Terminal context)
    {
        FullLine = line;
        Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Context = context;
    }
}

public class Terminal : MonoBehaviour
{
    public static bool m_terminalInitialized;
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    internal static bool m_cheat;

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool OnlyAdmin;
        readonly ConsoleEvent action;

        // A command registers itself in the table under its name.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool onlyAdmin = false)
        {
            Command = command;
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            OnlyAdmin = onlyAdmin;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    internal static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("devcommands", "Toggles the cheat commands", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    public bool IsCheatsEnabled() => m_cheat;

    /// <summary>
    /// Lines go to the host's output with a "[Console] " prefix instead of a console window; with
    /// no host they are dropped.
    /// </summary>
    public void AddString(string text) => Host.Current?.Print("[Console] " + text);

    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Args.Length == 0 || !commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + text);
            return false;
        }
        if (command.IsCheat && !skipAllowedCheck && !IsCheatsEnabled())
        {
            AddString("Cheats are not enabled: type devcommands first.");
            return false;
        }
        command.RunAction(args);
        return true;
    }
}

public class Console : Terminal
{
    public static Console instance;

    void Awake()
    {
        instance = this;
        InitTerminal();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    // The console window stays closed here: the host types lines straight into TryRunCommand.
    public static bool IsVisible() => false;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    // Nobody types in the chat here.
    public bool HasFocus() => false;
}
