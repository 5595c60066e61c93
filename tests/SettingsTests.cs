/*
 * Checks how config entries become the plugin's policy. A setting change applies at once, and the
 * policy survives a ZPackage round trip field for field. Invalid cap overrides and death curves
 * are logged and fall back to defaults. A legacy config file is imported only when the plugin has
 * no config file of its own. Restart mimics the next game start by destroying the chainloader's
 * manager object, clearing its plugin list and starting it again in the same folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Dordetor.LegendarySkills;
using Xunit;

public class SettingsTests
{
    /// <summary>
    /// The plugin's own config file, named after its GUID.
    /// </summary>
    private static string OwnFile => Path.Combine(Paths.ConfigPath, VeldeVia.GUID + ".cfg");

    /// <summary>Loads the plugin again in the same game folder, as the next start of the game does.</summary>
    private static void Restart()
    {
        UnityEngine.Object.Destroy(Chainloader.ManagerObject);
        // Without clearing PluginInfos, the plugin would count as already loaded and Start would
        // not load it again.
        Chainloader.PluginInfos.Clear();
        Chainloader.Start();
    }

    [Fact]
    public void ChangedSettingChangesThePolicyAtOnce()
    {
        using var game = new TestWorld();
        TestWorld.Config["1 - Limits", "Maximum Level"].BoxedValue = 300f;
        // Overrides can name a skill or give its number. Each entry lists a minimum and a maximum,
        // and entries are separated by semicolons.
        TestWorld.Config["1 - Limits", "Cap Overrides"].BoxedValue = "swords=-50,450;16050=0,150";
        Assert.Equal(300f, VeldeVia.Policy.DefaultLimits.Maximum);
        var swords = VeldeVia.Policy.Limits((int)Skills.SkillType.Swords);
        Assert.Equal((-50f, 450f), (swords.Minimum, swords.Maximum));
        Assert.Equal(150f, VeldeVia.Policy.Limits(16050).Maximum);
        // A skill without an override keeps the global maximum.
        Assert.Equal(300f, VeldeVia.Policy.Limits((int)Skills.SkillType.Axes).Maximum);
    }

    [Fact]
    public void WrittenPolicyReadsBackEqualAndRejectsWhatReadLocalWould()
    {
        // Many settings are changed from their defaults so the round trip compares values that
        // differ from a fresh policy.
        using var game = new TestWorld("[1 - Limits]\nMinimum Level = -200\nCap Overrides = Swords=-50,300;16050=0,150\nGod Level = 400\n"
            + "[2 - Progression]\nExtended Cost = 3\n[3 - Death Loss]\nGrace Minutes = 5\nProtect Zero = true\nExtended Curve = VeryHarsh\n"
            + "Curve Maximum = 4\nProtect Tiers = true\n[4 - Effects and Bonuses]\nShield Floor = 0.3\nFree Cast Chance Per Level = 2\n");
        var policy = VeldeVia.LocalPolicy;
        var package = new ZPackage();
        SkillSettings.Write(package, policy);
        package.SetPos(0);
        var read = SkillSettings.ReadRemote(package);
        // Reading must consume exactly the bytes that were written, with nothing left over or read
        // past the end.
        Assert.Equal(package.Size(), package.GetPos());
        // Every private instance field is compared through reflection, so a field added later is
        // covered without changing this test.
        foreach (var field in typeof(SkillProgression).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            Assert.Equal(field.GetValue(policy), field.GetValue(read));
        Assert.Equal(SkillLossCurve.VeryHarsh, read.Extended.Curve);
        Assert.Equal(4f, read.PositiveDeath.Maximum);

        // The field is set directly, bypassing config validation, to write a value that ReadRemote
        // must still reject.
        typeof(SkillProgression).GetField(nameof(SkillProgression.CapOverrides), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(policy, "Swords=1,300");
        package = new ZPackage();
        SkillSettings.Write(package, policy);
        package.SetPos(0);
        Assert.Throws<InvalidDataException>(() => SkillSettings.ReadRemote(package));
    }

    [Fact]
    public void RejectedCapOverridesAndDeathCurveWarnAndFallBack()
    {
        using var game = new TestWorld("[1 - Limits]\nMaximum Level = 250\nCap Overrides = Swords=-50,600\n"
            + "[3 - Death Loss]\nStandard Curve = VeryForgiving\nCurve Minimum = 1.5\n");
        Assert.Contains("Cap Overrides \"Swords=-50,600\" is not valid", game.Log);
        Assert.Contains("using the default death curve", game.Log);
        // The invalid override is dropped as a whole, so Swords falls back to the global maximum
        // of 250.
        Assert.Equal("", VeldeVia.Policy.CapOverrides);
        Assert.Equal(250f, VeldeVia.Policy.Limits((int)Skills.SkillType.Swords).Maximum);
        // The curve settings that do not fit together are replaced by the default death curve.
        Assert.Equal(PositiveDeathCurve.Default, VeldeVia.Policy.PositiveDeath);
    }

    [Fact]
    public void LegacyFileSeedsOnlyANewConfig()
    {
        using var game = new TestWorld();
        // With its own file deleted, the plugin treats the next start as its first and looks for
        // the legacy file.
        File.Delete(OwnFile);
        string legacy = Path.Combine(Paths.ConfigPath, "dordetor.valheim.unifiedskills.playtest.cfg");
        // The legacy file holds a commented-out line, a value that does not parse, a curve name in
        // lower case and a key the plugin does not have.
        File.WriteAllText(legacy, "[Caps]\n# Maximum Level = 100\nMaximum Level = 250\n\n[Loss]\nGrace Minutes = soon\nStandard Curve = harsh\nUnknown = 1\n");
        Restart();
        Assert.Contains("Maximum Level = 250", File.ReadAllText(OwnFile));
        Assert.Equal(SkillLossCurve.Harsh, VeldeVia.Policy.Standard.Curve);
        // The unparsable Grace Minutes is skipped with a warning, so the default of 60 stays.
        Assert.Equal(60, VeldeVia.Policy.GraceMinutes);
        Assert.Contains("Imported setting Grace Minutes = soon is not a valid Int32; skipped.", game.Log);

        // The plugin's own file now exists, so a changed legacy file is ignored and the imported
        // 250 stays.
        File.WriteAllText(legacy, "Maximum Level = 300\n");
        Restart();
        Assert.Equal(250f, VeldeVia.Policy.DefaultLimits.Maximum);
    }
}
