// The host's part: makes the game folder, loads the plugins through the chainloader, creates the
// world, the console and the character, runs frames and hands each typed line to the console.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

static partial class Program
{
    /// <summary>
    /// Each --name option with the value after it; a flag followed by nothing or by another
    /// --option stores an empty string.
    /// </summary>
    static readonly Dictionary<string, string> Options = new Dictionary<string, string>();
    /// <summary>
    /// The one character, shared by every command file's lines.
    /// </summary>
    static Player player;
    static bool quit;

    /// <summary>
    /// Plugins are copied into the game folder before Chainloader.Start loads them, and saved
    /// skills are loaded before commands are registered and frames run.
    /// </summary>
    static void Main(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
            if (args[i].StartsWith("--")) Options[args[i].Substring(2)] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";
        Paths.SetGameRoot(Option("dir", "game"));
        InstallPlugin("Dordetor.LegendarySkills.dll");
        if (Options.ContainsKey("extra-skills")) InstallPlugin("BalrondExtraSkills.dll");
        Chainloader.Start();

        if (Options.ContainsKey("connect"))
        {
            string[] address = Option("connect", "127.0.0.1:2456").Split(':');
            ZNet.SetServerHost(address[0], int.Parse(address[1]), Option("id", ""));
        }
        else ZNet.SetServer(Options.ContainsKey("host"), int.Parse(Option("port", "2456")));
        var world = new GameObject("_NetScene");
        world.AddComponent<ZNet>();
        world.AddComponent<ZNetScene>();
        world.AddComponent<ZoneSystem>();
        new GameObject("_Console").AddComponent<Console>();
        player = new GameObject("Player").AddComponent<Player>();
        player.SetPlayerName(Option("name", "Viking"));
        player.GetSkills().m_totalSkillCap = float.Parse(Option("skill-cap", "2000"), CultureInfo.InvariantCulture);
        string save = SavePath();
        // A name without a save file starts with fresh skills.
        if (File.Exists(save)) player.GetSkills().Load(new ZPackage(File.ReadAllBytes(save)));
        Player.m_localPlayer = player;
        RegisterLines();

        var lines = new ConcurrentQueue<string>();
        // Background so it never holds the process open; end of input queues quit, so the skills
        // are still saved.
        var reader = new Thread(() => { string line; while ((line = System.Console.ReadLine()) != null) lines.Enqueue(line); lines.Enqueue("quit"); }) { IsBackground = true };
        reader.Start();
        while (!quit)
        {
            MonoBehaviour.RunFrame();
            // One typed line a frame, as a player types them.
            if (lines.TryDequeue(out string line)) Console.instance.TryRunCommand(line);
            Thread.Sleep(10);
        }
        // The characters folder may not exist on a first run.
        Directory.CreateDirectory(Path.GetDirectoryName(save));
        var package = new ZPackage();
        player.GetSkills().Save(package);
        File.WriteAllBytes(save, package.GetArray());
        UnityEngine.Object.Destroy(world);
        UnityEngine.Object.Destroy(Chainloader.ManagerObject);
    }

    /// <summary>
    /// An empty value counts as missing, so a bare --dir still gives "game".
    /// </summary>
    static string Option(string name, string fallback) => Options.TryGetValue(name, out string value) && value != "" ? value : fallback;

    /// <summary>
    /// Up to three decimals, invariant culture: 1.23456 prints 1.235 and 2 prints 2.
    /// </summary>
    static string Number(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    static string SavePath() => Path.Combine(Paths.GameRootPath, "characters", player.GetPlayerName() + ".skills");

    /// <summary>
    /// Overwrites any copy left from an earlier run.
    /// </summary>
    static void InstallPlugin(string file) =>
        File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Paths.PluginPath, file), true);

    /// <summary>A skill by its name or its number.</summary>
    static bool TryParseSkill(string text, out Skills.SkillType skill) =>
        Enum.TryParse(text, true, out skill) && (Enum.IsDefined(typeof(Skills.SkillType), skill) || int.TryParse(text, out _));

    static void RegisterLines()
    {
        new Terminal.ConsoleCommand("practice", "<skill> [amount] - use a skill", args =>
        {
            if (args.Length < 2 || !TryParseSkill(args[1], out var skill)) { args.Context.AddString("Usage: practice <skill> [amount]"); return; }
            // Default 1; the amount uses invariant culture, so it takes a decimal point, not a
            // comma.
            float amount = args.Length > 2 ? float.Parse(args[2], CultureInfo.InvariantCulture) : 1f;
            player.GetSkills().RaiseSkill(skill, amount);
            var record = player.GetSkills().GetSkillList().Find(s => s.m_info.m_skill == skill);
            args.Context.AddString(skill + " " + Number(record.m_level) + " bar " + Number(record.GetLevelPercentage()));
        });
        new Terminal.ConsoleCommand("die", "- the character dies", args => player.OnDeath());
        new Terminal.ConsoleCommand("config", "[<section>] <key> = <value> - change a setting", args =>
        {
            // "config [2 - Progression] Standard Gain = 2" gives section "2 - Progression", key
            // "Standard Gain" and value "2"; the first word is the command.
            var match = Regex.Match(args.FullLine, @"^\S+\s+\[(.+?)\]\s*(.+?)\s*=\s*(.*)$");
            var entry = match.Success ? Chainloader.PluginInfos[Dordetor.LegendarySkills.VeldeVia.GUID].Instance.Config[match.Groups[1].Value, match.Groups[2].Value] : null;
            if (entry == null) { args.Context.AddString("Usage: config [<section>] <key> = <value>"); return; }
            entry.SetSerializedValue(match.Groups[3].Value);
            // Echoes the value as the entry now serializes it.
            args.Context.AddString(entry.Definition.Key + " = " + entry.GetSerializedValue());
        });
        new Terminal.ConsoleCommand("quit", "- save and leave", args => quit = true);
        RegisterEffectLines();
        RegisterWindowLines();
        RegisterExtraSkillsLines();
    }

    /// <summary>
    /// A partial method with no implementing part is removed along with every call to it.
    /// </summary>
    static partial void RegisterEffectLines();
    static partial void RegisterWindowLines();
    static partial void RegisterExtraSkillsLines();
}
