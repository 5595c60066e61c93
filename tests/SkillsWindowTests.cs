/*
 * Builds SkillsDialog under a canvas and reads its generated rows through child object names to
 * check how levels are drawn. Levels past 100 show the level within their tier plus stars, with
 * their own text and bar colours. Negative levels have their own colours, and god rank gets a
 * separate outlined font material. Sort orders are also checked: set by console command, cycled by
 * the window's button, and affected by category overrides. Names reads the row names in display
 * order; Part finds a row by its name text, then a named child inside it.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SkillsWindowTests
{
    /// <summary>The Skills window inside a canvas, opened for the character.</summary>
    private static SkillsDialog Open(TestWorld game)
    {
        var canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        var dialog = new GameObject("SkillsDialog", typeof(RectTransform), typeof(SkillsDialog)).GetComponent<SkillsDialog>();
        // False keeps the dialog's local layout instead of keeping its world position.
        dialog.transform.SetParent(canvas.transform, false);
        dialog.Setup(game.Player);
        return dialog;
    }

    private static string[] Names(SkillsDialog dialog) =>
        dialog.GetComponentsInChildren<TMP_Text>().Where(t => t.name == "name").Select(t => t.text).ToArray();

    private static T Part<T>(SkillsDialog dialog, string skill, string part)
    {
        // Single also asserts that each skill has exactly one row.
        var row = dialog.GetComponentsInChildren<TMP_Text>().Single(t => t.name == "name" && t.text == skill).transform.parent;
        return Utils.FindChild(row, part).GetComponent<T>();
    }

    [Fact]
    public void LevelsShowTierStarsColoursAndGodOutline()
    {
        using var game = new TestWorld();
        foreach (var line in new[] { "raiseskill Swords 150", "raiseskill Bows -50", "raiseskill Axes 500", "raiseskill Clubs 20" }) game.Run(line);
        var dialog = Open(game);

        var swords = Part<TMP_Text>(dialog, "Swords", "leveltext");
        // Swords at 150 is shown as 50 with one star, and its bar is half full within that tier.
        Assert.Equal("50<color=#D1B6FFFF>★</color>", swords.text);
        Assert.Equal("#F4EDFFFF", swords.color.ToString());
        Assert.Equal(0.5f, Part<GuiBar>(dialog, "Swords", "levelbar").GetValue());
        Assert.Equal("#B58AFFFF", Part<GuiBar>(dialog, "Swords", "levelbar").GetColor().ToString());

        var bows = Part<TMP_Text>(dialog, "Bows", "leveltext");
        Assert.Equal(("-50", "#FCECEBFF"), (bows.text, bows.color.ToString()));
        // The negative level uses its own colours on both the text and the current-level bar.
        Assert.Equal("#E8827AFF", Part<GuiBar>(dialog, "Bows", "currentlevel").GetColor().ToString());

        var axes = Part<TMP_Text>(dialog, "Axes", "leveltext");
        Assert.Equal(("500★★★★★", "#EFAD31FF"), (axes.text, axes.color.ToString()));
        // God rank gets its own material instance, so its outline does not change the rows that
        // share the dialog's font material.
        Assert.NotSame(dialog.m_fontMaterial, axes.fontSharedMaterial);
        Assert.True(axes.fontSharedMaterial.IsKeywordEnabled("OUTLINE_ON"));
        Assert.Equal(0.24f, axes.fontSharedMaterial.GetFloat(ShaderUtilities.ID_OutlineWidth));
        // Extra padding makes room for the outline around the glyphs.
        Assert.True(axes.padding > 0f);

        var clubs = Part<TMP_Text>(dialog, "Clubs", "leveltext");
        Assert.Equal("20", clubs.text);
        // An ordinary level keeps the shared material and has no stars.
        Assert.Same(dialog.m_fontMaterial, clubs.fontSharedMaterial);
        Assert.Equal("Sort: Default", dialog.GetComponentInChildren<Button>().GetComponentInChildren<TMP_Text>().text);
        // The whole canvas is destroyed so it does not leak into later tests.
        Object.Destroy(dialog.transform.parent.gameObject);
    }

    [Fact]
    public void SortOrdersFollowTheSettingTheButtonAndCategoryOverrides()
    {
        // The override puts Ride in the Combat category.
        using var game = new TestWorld("[7 - Skills Window]\nSkill Category Overrides = Ride:Combat\n");
        // Raising these five skills makes them the window's only rows, listed in the game's order.
        foreach (var skill in new[] { "Swords", "Ride", "Run", "WoodCutting", "ElementalMagic" }) game.Run("raiseskill " + skill + " 10");
        string[] gameOrder = { "Swords", "Ride", "Run", "Wood Cutting", "Elemental Magic" };
        var dialog = Open(game);
        Assert.Equal(gameOrder, Names(dialog));

        game.Run("kskills sort name");
        // Setup is called again because a sort change only shows up when the rows are rebuilt.
        dialog.Setup(game.Player);
        Assert.Equal(new[] { "Elemental Magic", "Ride", "Run", "Swords", "Wood Cutting" }, Names(dialog));
        // Outside the window the game's list keeps its order.
        Assert.Equal(gameOrder, game.Skills.GetSkillList().Select(s => Localization.instance.Localize("$skill_" + s.m_info.m_skill.ToString().ToLowerInvariant())));

        var button = dialog.GetComponentInChildren<Button>();
        // Each click moves to the next sort mode, and a second click returns to Default.
        button.onClick.Invoke();
        Assert.Equal(new[] { "Run", "Ride", "Swords", "Elemental Magic", "Wood Cutting" }, Names(dialog));
        button.onClick.Invoke();
        Assert.Equal(gameOrder, Names(dialog));
        Assert.Equal("Sort: Default", button.GetComponentInChildren<TMP_Text>().text);
        // Without the override, Ride's group comes from its skill name.
        TestWorld.Config["7 - Skills Window", "Skill Category Overrides"].BoxedValue = "";
        game.Run("kskills sort type");
        dialog.Setup(game.Player);
        // With the override cleared, Ride's group comes from its name, which places it first.
        Assert.Equal(new[] { "Ride", "Run", "Swords", "Elemental Magic", "Wood Cutting" }, Names(dialog));
        Object.Destroy(dialog.transform.parent.gameObject);
    }
}
