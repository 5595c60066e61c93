/*
 * Builds a throwaway game setup for tests. Each instance gets a fresh game root, an optional
 * config file and copied plugin DLLs, then starts the chainloader before creating the scene
 * objects and local player and running one frame. Tests read skills, config and the log through
 * it, and drive console commands with Run. The instance relies on static state such as Paths,
 * Chainloader and the local player, so instances must not overlap, which is why test
 * parallelization is disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A game folder with the plugin loaded through the chainloader, a world, the console and a
/// character, as the game sets them up.
/// </summary>
internal sealed class TestWorld : IDisposable
{
    /// <summary>
    /// A new GUID per instance gives every test an empty game root.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "ls-tests", Guid.NewGuid().ToString("N"));
    public readonly Player Player;
    private readonly GameObject world, console;

    public TestWorld(string config = null, params string[] plugins)
    {
        Paths.SetGameRoot(Dir);
        // Written before Chainloader.Start so the file already exists when the plugin loads.
        if (config != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.dordetor.legendaryskills.cfg"), config);
        // The plugin under test is always copied after any extra plugins passed in.
        foreach (var file in plugins.Append("Dordetor.LegendarySkills.dll"))
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Paths.PluginPath, file));
        Chainloader.Start();
        world = new GameObject("_NetScene");
        world.AddComponent<ZNet>();
        world.AddComponent<ZNetScene>();
        world.AddComponent<ZoneSystem>();
        console = new GameObject("_Console");
        console.AddComponent<Console>();
        Player = new GameObject("Player").AddComponent<Player>();
        Player.SetPlayerName("Tester");
        Player.m_localPlayer = Player;
        MonoBehaviour.RunFrame();
    }

    public Skills Skills => Player.GetSkills();
    public static BepInEx.Configuration.ConfigFile Config => Chainloader.PluginInfos[Dordetor.LegendarySkills.VeldeVia.GUID].Instance.Config;
    public string Log => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));

    public float Level(Skills.SkillType type) => Record(Skills, type).m_level;
    /// <summary>
    /// First throws if the list has no record of that type.
    /// </summary>
    public static Skills.Skill Record(Skills skills, Skills.SkillType type) => skills.GetSkillList().First(s => s.m_info.m_skill == type);

    /// <summary>Types a line into the console and returns what it printed.</summary>
    public List<string> Run(string line)
    {
        // Only lines added after this count are returned: with 5 lines buffered and 2 printed, the
        // result is those 2.
        int start = Console.instance.m_chatBuffer.Count;
        Console.instance.TryRunCommand(line);
        return Console.instance.m_chatBuffer.Skip(start).ToList();
    }

    public void Dispose()
    {
        Player.m_localPlayer = null;
        UnityEngine.Object.Destroy(Player.gameObject);
        UnityEngine.Object.Destroy(console);
        UnityEngine.Object.Destroy(world);
        UnityEngine.Object.Destroy(Chainloader.ManagerObject);
        // Cleared so the next instance's Chainloader.Start begins with no plugins registered.
        Chainloader.PluginInfos.Clear();
    }
}
