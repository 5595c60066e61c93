// The Skills window lines: `skills` opens the window and prints it as the player would see it,
// `click <label>` presses the window's button whose label starts with that word.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

static partial class Program
{
    /// <summary>
    /// Built by the first skills command and kept; click needs it.
    /// </summary>
    static SkillsDialog skillsWindow;

    static partial void RegisterWindowLines()
    {
        new Terminal.ConsoleCommand("skills", "- open the Skills window", args =>
        {
            if (!skillsWindow)
            {
                // The dialog sits under its own canvas, parented without keeping world position.
                var canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
                skillsWindow = new GameObject("SkillsDialog", typeof(RectTransform), typeof(SkillsDialog)).GetComponent<SkillsDialog>();
                skillsWindow.transform.SetParent(canvas.transform, false);
            }
            // Setup runs each time, not only when the window is built.
            skillsWindow.Setup(player);
            PrintWindow(args.Context);
        });
        new Terminal.ConsoleCommand("click", "<label> - press a button of the Skills window", args =>
        {
            // The first button whose label starts with the word, case ignored; none when the
            // window was never opened.
            var button = !skillsWindow || args.Length < 2 ? null : skillsWindow.GetComponentsInChildren<Button>().FirstOrDefault(b =>
                b.GetComponentInChildren<TMP_Text>()?.text.StartsWith(args[1], StringComparison.OrdinalIgnoreCase) == true);
            if (button == null) { args.Context.AddString("No such button; open the window with `skills`"); return; }
            button.onClick.Invoke();
            // Reprints so the effect of the press can be seen.
            PrintWindow(args.Context);
        });
    }

    /// <summary>One line a row: name, level text (rich-text colours resolved), outline, and each bar.</summary>
    static void PrintWindow(Terminal output)
    {
        // Rows are the children of m_listRoot, printed in their order.
        foreach (Transform row in Enumerable.Range(0, skillsWindow.m_listRoot.childCount).Select(skillsWindow.m_listRoot.GetChild))
        {
            var level = Utils.FindChild(row, "leveltext").GetComponent<TMP_Text>();
            // With rich text on, "<color=#FFAA00>120</color>" becomes "120 in #FFAA00".
            string text = level.richText ? Regex.Replace(level.text, "<color=(#\\w+)>(.*?)</color>", "$2 in $1") : level.text;
            string line = Utils.FindChild(row, "name").GetComponent<TMP_Text>().text.PadRight(16) + " " + text + " colour " + level.color
                + (level.fontSharedMaterial && level.fontSharedMaterial.IsKeywordEnabled("OUTLINE_ON") ? " outlined" : "");
            foreach (string bar in new[] { "currentlevel", "levelbar", "levelbar_total" })
            {
                var guiBar = Utils.FindChild(row, bar).GetComponent<GuiBar>();
                line += " | " + bar + " " + Number(guiBar.GetValue()) + " " + guiBar.GetColor();
            }
            output.AddString(line);
        }
        // The first button found under the window is printed as the sort button, in brackets.
        var sort = skillsWindow.GetComponentInChildren<Button>();
        output.AddString(sort != null ? "[" + sort.GetComponentInChildren<TMP_Text>().text + "]" : "(no sort button)");
    }
}
