// Stand-in for TextMeshPro (TMPro): text labels with colour, font, material and rich-text flag.
// Nothing is rendered; the text and its settings are kept for whoever reads them.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextWrappingModes { NoWrap, Normal }

    public static class ShaderUtilities
    {
        public static readonly int ID_OutlineColor = 1, ID_OutlineWidth = 2;
    }

    public class TMP_FontAsset : Object
    {
        private readonly HashSet<char> _characters;
        public TMP_FontAsset(string name, string characters) { this.name = name; _characters = new HashSet<char>(characters); }
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => _characters.Contains(character);
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public bool richText { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        /// <summary>Room around each glyph, which the material's outline widens.</summary>
        public float padding { get; private set; }
        public void UpdateMeshPadding() => padding = fontSharedMaterial ? fontSharedMaterial.GetFloat(ShaderUtilities.ID_OutlineWidth) * fontSize : 0f;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
