// PLACEHOLDER: replaced by the Skills window stand-in (SkillsDialog, GuiBar, Localization, Utils).
using System.Collections.Generic;
using UnityEngine;

public class GuiBar : MonoBehaviour
{
    private float m_value; private Color m_color;
    public void SetValue(float value) => m_value = value;
    public void SetColor(Color color) => m_color = color;
    public Color GetColor() => m_color;
}

public class SkillsDialog : MonoBehaviour
{
    private List<GameObject> m_elements = new List<GameObject>();
    public void Setup(Player player) { }
}

public static class Utils
{
    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (var child in aParent.GetComponentsInChildren<Transform>())
            if (child.name == aName) return child;
        return null;
    }
}
