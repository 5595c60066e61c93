// Stand-in for the game's console (Terminal, Console): it splits a typed line into words, runs the
// command registered under the first word and prints what AddString gets to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        private readonly ConsoleEvent action;
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command.ToLowerInvariant(); Description = description; this.action = action;
            commands[Command] = this;
        }
        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;
    public readonly List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake() => InitTerminal();

    /// <summary>Registers the game's own commands once; plugins add theirs after it.</summary>
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        // Only these two of the game's commands are registered here; the game's console has many
        // more, such as help.
        new ConsoleCommand("raiseskill", "[skill] [amount] - raise a skill", args =>
        {
            if (args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount))
                Player.m_localPlayer?.GetSkills().CheatRaiseSkill(args[1], amount);
            else args.Context.AddString("Syntax: raiseskill [skill] [amount]");
        });
        new ConsoleCommand("resetskill", "[skill] - reset a skill", args =>
        {
            if (args.Length > 1 && Enum.TryParse(args[1], true, out Skills.SkillType type) && Player.m_localPlayer)
                Player.m_localPlayer.GetSkills().ResetSkill(type);
            else args.Context.AddString("Syntax: resetskill [skill]");
        });
    }

    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var command)) command.RunAction(args);
        else AddString("Unknown command " + args[0]);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }
}

public class Console : Terminal
{
    public static Console instance;
    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }
    public void Print(string text) => AddString(text);
}
