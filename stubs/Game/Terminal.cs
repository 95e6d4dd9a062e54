// Stand-in for the game's console: plain, lets the plug-in run; not the game.
// Commands register themselves when made; the console runs a typed line and keeps its output.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args { get; }

        internal ConsoleEventArgs(string line)
        {
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class ConsoleCommand
    {
        internal readonly string Command;
        internal readonly string Description;
        internal readonly ConsoleEvent Action;

        // Registers the command under its name (a later one of the same name replaces it).
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            Action = action;
            s_commands[Command] = this;
        }
    }

    private static readonly Dictionary<string, ConsoleCommand> s_commands = new Dictionary<string, ConsoleCommand>();

    // The game's own commands; the plug-in adds its own after this.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            List<string> names = new List<string>(s_commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names) Console.instance?.Print(name + " - " + s_commands[name].Description);
        });
        new ConsoleCommand("echo", "Prints its words", args =>
            Console.instance?.Print(string.Join(" ", args.Args, 1, args.Args.Length - 1)));
    }

    // Runs one line; false when it names no known command.
    internal bool Run(string line)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(line ?? "");
        if (args.Args.Length == 0) return false;
        if (!s_commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand cmd)) return false;
        cmd.Action?.Invoke(args);
        return true;
    }
}

public class Console : Terminal
{
    public static Console instance { get; private set; }

    // Stand-in only: every printed line, in order, and an event raised for each.
    public List<string> m_output = new List<string>();
    public static event Action<string> Printed;

    private void Awake()
    {
        instance = this;
        InitTerminal();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Print(string text)
    {
        m_output.Add(text);
        Printed?.Invoke(text);
    }

    // Stand-in only: runs a typed line as the console would; an unknown command is printed back.
    public bool TryRunCommand(string line)
    {
        if (Run(line)) return true;
        if (!string.IsNullOrWhiteSpace(line)) Print("Unknown command: " + line.Trim());
        return false;
    }
}
