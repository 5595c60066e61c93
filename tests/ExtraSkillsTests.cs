/*
 * Loads the BalrondExtraSkills assembly next to the plugin and checks that its patches and stored
 * levels follow this plugin's settings. With Maximum Level 300 and Factor Cap 2, it checks a
 * restored level of 250, level and factor readings, and the raiseskill clamp. It then turns off
 * Negative Skills and Extended Factors while running and checks that the compatibility layer drops
 * back to readings capped at 100.
 */
using BalrondExtraSkills;
using BalrondExtraSkills.Compatibility;
using Xunit;

public class ExtraSkillsTests
{
    [Fact]
    public void ExtraSkillsFollowsThePluginsSettings()
    {
        using var game = new TestWorld("[1 - Limits]\nMaximum Level = 300\n[4 - Effects and Bonuses]\nFactor Cap = 2\n", "BalrondExtraSkills.dll");
        // None of these patch or type names may appear in a warning line.
        Assert.DoesNotMatch(@"Warning.*(ExtraSkill|KeepStoredLevel|Skills_CheatRaiseSkill_Patch)", game.Log);
        Assert.True(NegativeSkillsCompat.IsActive);
        // A level kept past 100 survives the restore; readings pass 100 up to 100 x factor cap.
        game.Player.m_customData["BES_Swords"] = "250";
        // The level is restored from the BES_ entry in the player's custom data.
        BesSkillPersistence.RestoreAfterPlayerLoad(game.Player);
        Assert.Equal(250f, game.Level(Skills.SkillType.Swords));
        // The reading is capped at 100 x factor cap 2, so 250 reads as 200.
        Assert.Equal(200f, SkillRuntime.GetLevel(game.Player, Skills.SkillType.Swords, false));
        Assert.Equal(2f, SkillRuntime.SignedFactor(game.Player, Skills.SkillType.Swords));
        Assert.Equal(1.5f, SkillRuntime.SignedFactor(150f));
        // Its raiseskill prefix clamps to this plugin's maximum.
        Assert.False(BalrondSkillSystem.Skills_CheatRaiseSkill_Patch.Prefix(game.Skills, "swords", 1000f));
        Assert.Equal(300f, game.Level(Skills.SkillType.Swords));

        TestWorld.Config["1 - Limits", "Negative Skills"].SetSerializedValue("false");
        TestWorld.Config["4 - Effects and Bonuses", "Extended Factors"].SetSerializedValue("false");
        Assert.False(NegativeSkillsCompat.IsActive);
        // With extended factors off, the same skill reads as 100 and its factor as 1.
        Assert.Equal(100f, SkillRuntime.GetLevel(game.Player, Skills.SkillType.Swords, true));
        Assert.Equal(1f, SkillRuntime.SignedFactor(game.Player, Skills.SkillType.Swords));
    }
}
