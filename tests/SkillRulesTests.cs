/*
 * Covers the level rules: practice from negative levels up past 100 to the cap, and cleaning and
 * clamping loaded skills. It also covers death loss with tier floors, zero protection and god
 * rank, the one-time grace, vanilla loss, resetskill, and the total skill cap. Each test sets
 * levels with raiseskill, which adds to the current level, then drives the game's own Skills and
 * Player methods.
 */
using UnityEngine;
using Xunit;
using static Skills.SkillType;

public class SkillRulesTests
{
    [Fact]
    public void PracticeClimbsFromNegativePastHundredToTheCapWithTheBarFollowing()
    {
        using var game = new TestWorld("[1 - Limits]\nMaximum Level = 150\n");
        // Swords goes to -3; four xp then raises it one level to -2.
        game.Run("raiseskill swords -3");
        game.Skills.RaiseSkill(Swords, 4f);
        Assert.Equal(-2f, game.Level(Swords));
        // -2 plus 102 gives exactly 100.
        game.Run("raiseskill swords 102");
        // Half of the xp from 100 to 101 on the game's curve, 0.5 x 101^1.5 + 0.5.
        game.Skills.RaiseSkill(Swords, (0.5f * Mathf.Pow(101f, 1.5f) + 0.5f) / 2f);
        // The record is read here and checked again after later raises, so its bar value is the
        // same object the window would show.
        var skill = TestWorld.Record(game.Skills, Swords);
        Assert.Equal(100f, skill.m_level);
        Assert.Equal(0.5f, skill.GetLevelPercentage(), 3);
        // A huge amount of xp stops at the cap of 150 with the bar shown full.
        game.Skills.RaiseSkill(Swords, 1e9f);
        Assert.Equal(150f, game.Level(Swords));
        Assert.Equal(1f, skill.GetLevelPercentage());
    }

    [Fact]
    public void LimitsApplyOnEnteringTheWorldAndOnSettingChangesAndBadNumbersAreCleaned()
    {
        using var game = new TestWorld("[1 - Limits]\nMaximum Level = 300\n");
        // A header of two ints, the second being the entry count 3, followed by skill, level and
        // accumulator for each entry: Swords too high, Axes with a NaN level, and Bows with an
        // infinite accumulator.
        var package = new ZPackage();
        package.Write(2); package.Write(3);
        package.Write((int)Swords); package.Write(480f); package.Write(0f);
        package.Write((int)Axes); package.Write(float.NaN); package.Write(3f);
        package.Write((int)Bows); package.Write(20f); package.Write(float.PositiveInfinity);
        var other = new GameObject("Other").AddComponent<Player>();
        var skills = other.GetSkills();
        skills.Load(new ZPackage(package.GetArray()));
        // The NaN level and the infinite accumulator are cleaned to 0 during Load, while Swords
        // keeps 480 for now.
        Assert.Equal(0f, TestWorld.Record(skills, Axes).m_level);
        Assert.Equal(0f, TestWorld.Record(skills, Bows).m_accumulator);

        // Swords is only clamped to 300 once the player becomes the local player and a frame runs.
        Player.m_localPlayer = other;
        MonoBehaviour.RunFrame();
        Assert.Equal(300f, TestWorld.Record(skills, Swords).m_level);
        // Lowering the maximum clamps the stored level again on the next frame.
        TestWorld.Config["1 - Limits", "Maximum Level"].BoxedValue = 250f;
        MonoBehaviour.RunFrame();
        Assert.Equal(250f, TestWorld.Record(skills, Swords).m_level);
        Object.Destroy(other.gameObject);
    }

    [Fact]
    public void DeathLowersByTheCurveWithTierFloorZeroProtectionGodRankAndOneMessage()
    {
        // Grace 0 lets the first death take effect.
        using var game = new TestWorld("[3 - Death Loss]\nGrace Minutes = 0\nProtect Tiers = true\nProtect Zero = true\n");
        game.Run("raiseskill swords 50");
        game.Run("raiseskill axes 201");
        game.Run("raiseskill bows 0.5");
        game.Run("raiseskill clubs 500");
        var output = new System.IO.StringWriter();
        // Console output is captured to count the lowered-skills messages, then stdout is restored
        // for later tests.
        System.Console.SetOut(output);
        game.Player.OnDeath();
        System.Console.SetOut(new System.IO.StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
        // Factor 0.25 is five times the reference 0.05; Normal blends 0.5 to 2.5 by level / 99.
        Assert.Equal(50f - (0.5f + 2f * 50f / 99f) * 5f, game.Level(Swords), 3);
        // Axes at 201 falls only to its tier floor of 200.
        Assert.Equal(200f, game.Level(Axes));
        // Bows at 0.5 loses nothing.
        Assert.Equal(0.5f, game.Level(Bows));
        // God rank at 500 is untouched.
        Assert.Equal(500f, game.Level(Clubs));
        // Several skills were lowered, yet only one message is shown.
        Assert.Single(output.ToString().Split('\n'), line => line.Contains("$msg_skills_lowered"));
        game.Player.OnDeath();
        // A second death leaves Axes at its tier floor.
        Assert.Equal(200f, game.Level(Axes));
    }

    [Fact]
    public void GraceKeepsTheWholeLevelOnceAndVanillaLossSparesGodRank()
    {
        using var game = new TestWorld("[3 - Death Loss]\nVanilla Loss = false\n");
        game.Run("raiseskill swords 50");
        game.Skills.RaiseSkill(Swords, 10f);
        game.Skills.LowerAllSkills(0.25f);
        // The first loss after the level was reached is absorbed by grace in full, and the next
        // one lowers it.
        Assert.Equal(50f, game.Level(Swords));
        game.Skills.LowerAllSkills(0.25f);
        Assert.True(game.Level(Swords) < 50f);

        TestWorld.Config["3 - Death Loss", "Vanilla Loss"].BoxedValue = true;
        game.Run("raiseskill axes 40");
        game.Run("raiseskill clubs 500");
        game.Skills.LowerAllSkills(0.25f);
        // With vanilla loss on, a factor of 0.25 takes a quarter off 40, leaving 30, while god
        // rank at 500 is spared.
        Assert.Equal(30f, game.Level(Axes));
        Assert.Equal(500f, game.Level(Clubs));
    }

    [Fact]
    public void GameRulesRespectLimitsGodRankAndNegativeCredit()
    {
        using var game = new TestWorld("[3 - Death Loss]\nNo Negative Credit = true\n");
        game.Run("raiseskill swords 9999");
        // 9999 is clamped to the default maximum of 500, and resetskill does not touch that god
        // rank.
        Assert.Equal(500f, game.Level(Swords));
        game.Run("resetskill swords");
        Assert.Equal(500f, game.Level(Swords));
        game.Run("raiseskill axes -60");
        game.Run("raiseskill bows 100");
        game.Run("raiseskill knives 100");
        // The total is 500 + 100 + 100 = 700; the -60 of Axes adds nothing to it.
        Assert.Equal(700f, game.Skills.GetTotalSkill());

        game.Skills.m_totalSkillCap = 650f;
        game.Skills.RaiseSkill(Knives, 1e4f);
        // The god-rank 500 and the raised skill are kept; the rest share what is left, negatives untouched.
        Assert.Equal(650f, game.Skills.GetTotalSkill(), 2);
        Assert.Equal(-60f, game.Level(Axes));
        Assert.True(game.Level(Bows) < 100f);

        TestWorld.Config["1 - Limits", "Negative Skills"].BoxedValue = false;
        // With negative skills off, the game reads Axes as 0 while game.Level still shows -60.
        Assert.Equal(0f, game.Skills.GetSkillLevel(Axes));
        Assert.Equal(-60f, game.Level(Axes));
    }
}
