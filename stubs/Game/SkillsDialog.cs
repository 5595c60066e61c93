// Stand-in for the game's Skills window (SkillsDialog) with its bars (GuiBar), the game's text
// lookup (Localization) and its child search (Utils). Nothing is drawn: a row is a set of named
// objects holding the texts, colours and bar values the player would see.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

/// <summary>A filled bar: a fraction from 0 to 1 and a colour.</summary>
public class GuiBar : MonoBehaviour
{
    private float m_value;
    private Color m_color = Color.white;
    public void SetValue(float value) => m_value = Mathf.Clamp01(value);
    public float GetValue() => m_value;
    public void SetColor(Color color) => m_color = color;
    public Color GetColor() => m_color;
}

/// <summary>The window listing the character's skills, one row a skill, in GetSkillList's order.</summary>
public class SkillsDialog : MonoBehaviour
{
    public RectTransform m_listRoot;
    // The window's text style: a font with the star glyph and a distance-field material that has
    // the outline properties.
    public TMP_FontAsset m_font = new TMP_FontAsset("Norse", " 0123456789-ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz:★*");
    public Material m_fontMaterial = new Material("TextMeshPro/Distance Field", ShaderUtilities.ID_OutlineColor, ShaderUtilities.ID_OutlineWidth);
    private List<GameObject> m_elements = new List<GameObject>();

    private void Awake()
    {
        m_listRoot = (RectTransform)new GameObject("SkillElements", typeof(RectTransform)).transform;
        m_listRoot.SetParent(transform, false);
    }

    /// <summary>Rebuilds the rows: name, whole level, and bars for progress and level out of 100.</summary>
    public void Setup(Player player)
    {
        foreach (GameObject element in m_elements) Destroy(element);
        m_elements.Clear();
        Skills skills = player.GetSkills();
        foreach (Skills.Skill skill in skills.GetSkillList())
        {
            var row = new GameObject("SkillElement", typeof(RectTransform));
            row.transform.SetParent(m_listRoot, false);
            Label(row, "name").text = Localization.instance.Localize("$skill_" + skill.m_info.m_skill.ToString().ToLowerInvariant());
            Label(row, "leveltext").text = ((int)skill.m_level).ToString();
            Bar(row, "currentlevel", new Color(1f, 1f, 1f, 0.6f)).SetValue(skill.GetLevelPercentage());
            Bar(row, "levelbar", new Color(0.9f, 0.6f, 0.2f)).SetValue(skill.m_level / 100f);
            Bar(row, "levelbar_total", new Color(0.6f, 0.4f, 0.15f)).SetValue(skills.GetSkillLevel(skill.m_info.m_skill) / 100f);
            m_elements.Add(row);
        }
    }

    private TMP_Text Label(GameObject row, string name)
    {
        var child = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        child.transform.SetParent(row.transform, false);
        var label = child.GetComponent<TextMeshProUGUI>();
        label.font = m_font;
        label.fontSharedMaterial = m_fontMaterial;
        label.fontSize = 18f;
        label.color = new Color(0.95f, 0.9f, 0.8f);
        return label;
    }

    private static GuiBar Bar(GameObject row, string name, Color color)
    {
        var child = new GameObject(name, typeof(RectTransform), typeof(GuiBar));
        child.transform.SetParent(row.transform, false);
        var bar = child.GetComponent<GuiBar>();
        bar.SetColor(color);
        return bar;
    }
}

/// <summary>The game's text lookup: "$key" becomes the text for key, "[key]" when there is none.</summary>
public class Localization
{
    public static readonly Localization instance = new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    private Localization()
    {
        // Skill names are the skill's words: "skill_elementalmagic" is "Elemental Magic".
        foreach (Skills.SkillType type in Enum.GetValues(typeof(Skills.SkillType)))
            m_translations["skill_" + type.ToString().ToLowerInvariant()] = Regex.Replace(type.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
    }

    public string Localize(string text)
    {
        if (!text.StartsWith("$")) return text;
        string key = text.Substring(1);
        return m_translations.TryGetValue(key, out string translated) ? translated : "[" + key + "]";
    }
}

public static class Utils
{
    /// <summary>The first object named aName below aParent, searched depth first.</summary>
    public static Transform FindChild(Transform aParent, string aName)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found) return found;
        }
        return null;
    }
}
