/*
 * Checks plugin start-up and shutdown. A normal load logs the version with no warnings, and its
 * kskills status line reports a range. Disposing the world removes every Harmony patch under the
 * plugin's GUID. When a second progression provider is present, the plugin logs an error and stays
 * unloaded with no patches.
 */
using BepInEx;
using Dordetor.LegendarySkills;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadsRegistersKskillsAndUnpatchesOnDestroy()
    {
        // The world is disposed at the end of this block, so the check after it sees the state
        // following the plugin's destruction.
        using (var game = new TestWorld())
        {
            Assert.Contains("VeldeVia 0.6.4 loaded.", game.Log);
            Assert.DoesNotContain("[Warning", game.Log);
            // There must be exactly one status line for this version, and that line must include
            // the range.
            Assert.Contains("range", Assert.Single(game.Run("kskills status"), l => l.StartsWith("VeldeVia 0.6.4 active=True")));
        }
        Assert.False(HarmonyLib.Harmony.HasAnyPatches(VeldeVia.GUID));
    }

    [Fact]
    public void RivalProviderKeepsThePluginInert()
    {
        // This assembly holds the RivalPlugin below, which is loaded as a competing provider.
        using var game = new TestWorld(null, "LegendarySkills.Tests.dll");
        Assert.Contains("requires a single skill progression provider", game.Log);
        Assert.DoesNotContain("loaded.", game.Log);
        Assert.False(HarmonyLib.Harmony.HasAnyPatches(VeldeVia.GUID));
    }
}

/// <summary>A rival provider whose file the loader reaches after the plugin's.</summary>
[BepInPlugin("dordetor.valheim.unifiedskills.playtest", "Unified", "1.0")]
public class RivalPlugin : BaseUnityPlugin { }
