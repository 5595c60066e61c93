/*
 * Reorders and restyles the skills window. A Harmony patch on SkillsDialog.Setup keeps a
 * per-thread depth counter, and the GetSkillList postfix sorts by name or by category group only
 * while that counter is above zero, so other callers of GetSkillList keep the game's order. After
 * Setup, the postfix recolors each row's level text and bars by the tier that VeldeVia.Policy
 * reports, and adds a button that cycles the sort mode and reruns Setup. Display names and group
 * indices are cached per skill ID, and the group cache is dropped whenever the override setting
 * text changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dordetor.LegendarySkills
{
    internal static class DordetorSkillSorting
    {
        /// <summary>
        /// Counts nested SkillsDialog.Setup calls on the current thread; the GetSkillList postfix
        /// sorts only while it is above zero.
        /// </summary>
        [ThreadStatic] private static int _skillsDialogDepth;
        /// <summary>
        /// Started by the outermost Setup prefix and stopped by the outermost finalizer, so nested
        /// calls are timed as one.
        /// </summary>
        [ThreadStatic] private static Stopwatch _dialogTimer;
        /// <summary>
        /// Original color and shared material of each level label, captured the first time the
        /// label is styled so that lower tiers can restore them; entries do not keep labels alive.
        /// </summary>
        private static readonly ConditionalWeakTable<TMP_Text, LevelStyle> LevelStyles = new ConditionalWeakTable<TMP_Text, LevelStyle>();
        /// <summary>
        /// Maps each original font material to its outlined clone for the top tier, so each
        /// original is cloned at most once until ReleaseGodMaterials destroys the clones.
        /// </summary>
        private static readonly Dictionary<Material, Material> GodMaterials = new Dictionary<Material, Material>();
        /// <summary>
        /// Default color of each bar, stored while a tier color is applied and removed when the bar
        /// goes back to its default.
        /// </summary>
        private static readonly ConditionalWeakTable<GuiBar, LevelColor> BarColors = new ConditionalWeakTable<GuiBar, LevelColor>();
        /// <summary>
        /// Skill IDs with fixed names, returned by GetName before the cache or the localization
        /// lookup is consulted.
        /// </summary>
        private static readonly Dictionary<int, string> KnownCustomNames = new Dictionary<int, string>
        {
            { 15001, "Vitality" }, { 15002, "Arcana" }, { 15003, "Endurance" }, { 15004, "Exploration" },
            { 15005, "Fortitude" }, { 15006, "Hauling" }, { 15007, "Sailing" }, { 15008, "Taming" },
            { 16050, "Runeforging" }
        };
        /// <summary>
        /// Resolved display names per skill ID, including enum-name fallbacks, so the
        /// reflection-based localization runs at most once per ID.
        /// </summary>
        private static readonly Dictionary<int, string> CachedNames = new Dictionary<int, string>();
        /// <summary>
        /// Group index per skill ID; valid only for the override text held in CachedOverrides.
        /// </summary>
        private static readonly Dictionary<int, int> CachedGroups = new Dictionary<int, int>();
        /// <summary>
        /// The override setting text the group cache was built from; a different value clears
        /// CachedGroups.
        /// </summary>
        private static string CachedOverrides = "";
        /// <summary>
        /// Normalized skill name mapped to group name, compared case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultGroups = BuildDefaultGroups();
        /// <summary>
        /// Order of categories in Type mode; a skill's group index is its position here, and the
        /// last entry, Other, receives anything unmatched.
        /// </summary>
        private static readonly string[] GroupOrder = { "Movement", "Combat", "Magic", "Survival", "Gathering", "Crafting", "Other" };
        /// <summary>
        /// Set by the first WarnOnce call; later warnings are dropped.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Name used to find an existing button among the window's direct children, so it is
        /// created only once per window.
        /// </summary>
        private const string ButtonName = "VeldeViaSortButton";
        /// <summary>
        /// Set before the first lookup attempt, so the reflection search runs once even if it fails
        /// or finds no instance.
        /// </summary>
        private static bool LocalizerInitialized;
        private static object LocalizerObject;
        private static MethodInfo LocalizeMethod;

        /// <summary>
        /// Per-label snapshot taken before any tier styling.
        /// </summary>
        private sealed class LevelStyle
        {
            internal Color Color;
            internal Material Material;
        }

        /// <summary>
        /// Per-bar snapshot of the color it had before the first tier color.
        /// </summary>
        private sealed class LevelColor
        {
            internal Color Default;
        }

        /// <summary>
        /// Builds the default category table; a later AddGroup call would overwrite an earlier
        /// entry for the same normalized name, so call order decides any name listed twice.
        /// </summary>
        private static Dictionary<string, string> BuildDefaultGroups()
        {
            Dictionary<string, string> groups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            AddGroup(groups, "Movement", "Run", "Jump", "Swim", "Sneak", "Dodge", "Ride", "Riding", "Sailing", "Exploration");
            AddGroup(groups, "Combat", "Swords", "Knives", "Clubs", "Polearms", "Spears", "Axes",
                "Bows", "Crossbows", "Unarmed", "Fists", "Blocking", "Slingshots", "Throwing",
                "Dual Mastery", "DualMastery");
            AddGroup(groups, "Magic", "ElementalMagic", "Elemental Magic", "BloodMagic", "Blood Magic",
                "Arcana", "Runeforging", "MagicSupremacy", "Magic Supremacy", "Wizardry");
            AddGroup(groups, "Survival", "Vitality", "Endurance", "Fortitude", "Taming");
            AddGroup(groups, "Gathering", "WoodCutting", "Wood Cutting", "Pickaxes", "Fishing",
                "Farming", "Hauling", "Mining");
            AddGroup(groups, "Crafting", "Crafting", "Cooking", "Fermenting", "Blacksmithing", "Smelting");
            return groups;
        }

        private static void AddGroup(Dictionary<string, string> groups, string group, params string[] names)
        {
            foreach (string name in names)
            {
                // Keys are stored normalized so lookups with spaces or punctuation still hit, e.g.
                // "Wood Cutting" is stored as WoodCutting and matches "woodcutting" through the
                // case-insensitive comparer.
                groups[Normalize(name)] = group;
            }
        }

        private static string Normalize(string value)
        {
            // Keeps letters and digits only; null gives an empty string, e.g. "Blood-Magic 2"
            // becomes BloodMagic2.
            return new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// Exposes the same cached display name used for sorting to other code in the assembly.
        /// </summary>
        internal static string GetSkillDisplayName(Skills.Skill skill)
        {
            return GetName(skill);
        }

        /// <summary>
        /// Resolves a name in order: fixed custom name, cache, then the game's localization under
        /// "$skill_" plus the lowercase enum name, falling back to the enum name itself. Null
        /// skills or skills without info give an empty string and are not cached.
        /// </summary>
        private static string GetName(Skills.Skill skill)
        {
            if (skill == null || skill.m_info == null)
            {
                return string.Empty;
            }

            Skills.SkillType skillType = skill.m_info.m_skill;
            int skillId = (int)skillType;
            if (KnownCustomNames.TryGetValue(skillId, out string builtInName))
            {
                return builtInName;
            }
            if (CachedNames.TryGetValue(skillId, out string cached))
            {
                return cached;
            }

            // Enum.ToString gives the number for values without a named member, so custom skill
            // IDs fall back to their numeric text here.
            string fallback = skillType.ToString();
            if (string.IsNullOrEmpty(fallback))
            {
                fallback = skillId.ToString(CultureInfo.InvariantCulture);
            }

            if (!LocalizerInitialized)
            {
                LocalizerInitialized = true;
                try
                {
                    // Localization is reached by type and member name at runtime; the instance is
                    // read from a field named instance first, then from a property of that name.
                    Type localizationType = AccessTools.TypeByName("Localization");
                    if (localizationType != null)
                    {
                        FieldInfo instanceField = AccessTools.Field(localizationType, "instance");
                        LocalizerObject = instanceField != null ? instanceField.GetValue(null) : null;
                        if (LocalizerObject == null)
                        {
                            PropertyInfo instanceProperty = AccessTools.Property(localizationType, "instance");
                            if (instanceProperty != null)
                            {
                                LocalizerObject = instanceProperty.GetValue(null, null);
                            }
                        }

                        if (LocalizerObject != null)
                        {
                            // Picks the first instance method named Localize whose first parameter
                            // is a string; any further parameters are filled at call time.
                            LocalizeMethod = localizationType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                                .FirstOrDefault(method => method.Name == "Localize"
                                    && method.GetParameters().Length >= 1
                                    && method.GetParameters()[0].ParameterType == typeof(string));
                        }
                    }
                }
                catch
                {
                    // A reflection failure leaves localization off for the rest of the session,
                    // since LocalizerInitialized is already set.
                    LocalizeMethod = null;
                }
            }

            string resolved = fallback;
            if (LocalizeMethod != null && LocalizerObject != null)
            {
                try
                {
                    ParameterInfo[] parameters = LocalizeMethod.GetParameters();
                    object[] args = new object[parameters.Length];
                    // Builds the lookup key, e.g. Skills.SkillType.Swords gives "$skill_swords".
                    args[0] = "$skill_" + fallback.ToLowerInvariant();
                    for (int i = 1; i < args.Length; i++)
                    {
                        // Extra parameters get an empty string array, their declared default if
                        // optional, or null, so the invoke matches the method's parameter count.
                        args[i] = parameters[i].ParameterType == typeof(string[]) ? new string[0]
                            : parameters[i].IsOptional ? parameters[i].DefaultValue : null;
                    }
                    if (LocalizeMethod.Invoke(LocalizerObject, args) is string localized && !string.IsNullOrEmpty(localized))
                    {
                        // A result wrapped in square brackets is discarded and the fallback kept,
                        // e.g. "[$skill_swords]" leaves "Swords".
                        if (!localized.StartsWith("[") || !localized.EndsWith("]"))
                        {
                            resolved = localized;
                        }
                    }
                }
                catch
                {
                }
            }

            // Fallback names are cached too, so a failed lookup is not repeated for the same ID.
            CachedNames[skillId] = resolved;
            return resolved;
        }

        /// <summary>
        /// Reads the setting as semicolon-separated key:Group pairs, where the key is the numeric
        /// skill ID, the enum name or the display name, the latter two compared after Normalize.
        /// The first pair whose key matches decides: its group comes back in GroupOrder's casing,
        /// or null if it names no known group, and later pairs are not checked.
        /// </summary>
        private static string GroupOverride(int id, string enumName, string displayName)
        {
            string value = VeldeVia.SkillSortCategoryOverrides.Value;
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            foreach (string pair in value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = pair.IndexOf(':');
                // Pairs without a colon or with nothing before it are skipped, e.g. "Magic" or
                // ":Magic".
                if (separator <= 0)
                {
                    continue;
                }
                string key = pair.Substring(0, separator).Trim();
                string proposed = pair.Substring(separator + 1).Trim();
                if (!key.Equals(id.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
                    && !Normalize(key).Equals(Normalize(enumName), StringComparison.OrdinalIgnoreCase)
                    && !Normalize(key).Equals(Normalize(displayName), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Example: "Swords:magic" for the Swords skill returns "Magic"; "Swords:Arcane"
                // returns null, so GetGroupIndex falls back to the default table.
                return GroupOrder.FirstOrDefault(group => group.Equals(proposed, StringComparison.OrdinalIgnoreCase));
            }
            return null;
        }

        /// <summary>
        /// Returns the skill's position in GroupOrder: override first, then the default table by
        /// display name, then by enum name, else Other. Null skills also sort as Other.
        /// </summary>
        private static int GetGroupIndex(Skills.Skill skill)
        {
            if (skill == null || skill.m_info == null)
            {
                return GroupOrder.Length - 1;
            }

            string overrideSignature = VeldeVia.SkillSortCategoryOverrides.Value ?? "";
            // Comparing the raw setting text on each call lets edits to the override take effect
            // without a restart.
            if (!string.Equals(CachedOverrides, overrideSignature, StringComparison.Ordinal))
            {
                CachedOverrides = overrideSignature;
                CachedGroups.Clear();
            }

            int skillKey = (int)skill.m_info.m_skill;
            if (CachedGroups.TryGetValue(skillKey, out int cached))
            {
                return cached;
            }

            string enumName = skill.m_info.m_skill.ToString();
            string displayName = GetName(skill);
            string group = GroupOverride(skillKey, enumName, displayName);
            // Display name is tried before enum name, so a localized name that is also a table key
            // decides the group.
            if (group == null
                && !DefaultGroups.TryGetValue(Normalize(displayName), out group))
            {
                DefaultGroups.TryGetValue(Normalize(enumName), out group);
            }
            // Starts at the Other index, so an unknown group stays last.
            int result = GroupOrder.Length - 1;
            if (group != null)
            {
                for (int index = 0; index < GroupOrder.Length; index++)
                {
                    if (GroupOrder[index].Equals(group, StringComparison.OrdinalIgnoreCase))
                    {
                        result = index;
                        break;
                    }
                }
            }
            CachedGroups[skillKey] = result;
            return result;
        }

        /// <summary>
        /// Styles each skill row by its displayed tier. Because this runs from the Setup postfix
        /// while the depth counter is still raised, GetSkillList returns the same sorted order the
        /// rows were built in, and rows are paired with skills by index; extra rows or skills on
        /// either side are left alone.
        /// </summary>
        private static void ColorLevels(Player player, List<GameObject> rows)
        {
            if (!player || !player.GetSkills() || rows == null)
            {
                return;
            }

            // A setting that is not a valid HTML color gives null, which leaves that tier in the
            // label's original color with plain stars.
            Color? negative = ParseColor(VeldeVia.NegativeColor.Value);
            Color? extended = ParseColor(VeldeVia.ExtendedColor.Value);
            Color? bronze = ParseColor(VeldeVia.TwoStarColor.Value);
            Color? silver = ParseColor(VeldeVia.ThreeStarColor.Value);
            Color? gold = ParseColor(VeldeVia.FourStarColor.Value);
            // Top-tier and tier-4 colors are fixed rather than read from settings.
            Color32 mythic = new Color32(255, 246, 215, 255);
            Color32 mythicOutline = new Color32(255, 232, 163, 255);
            Color32 godColor = new Color32(239, 173, 49, 255);
            Color32 godOutline = new Color32(162, 105, 24, 255);

            Skills skills = player.GetSkills();
            List<Skills.Skill> skillList = skills.GetSkillList();
            SkillProgression policy = VeldeVia.Policy;
            for (int index = 0; index < skillList.Count && index < rows.Count; index++)
            {
                GameObject row = rows[index];
                Skills.Skill skill = skillList[index];
                if (!row || skill?.m_info == null)
                {
                    continue;
                }
                Transform levelTransform = Utils.FindChild(row.transform, "leveltext");
                if (!levelTransform || !levelTransform.TryGetComponent(out TMP_Text label))
                {
                    continue;
                }

                int skillKey = (int)skill.m_info.m_skill;
                float currentLevel = policy.LevelWithProgress(skillKey, skill.m_level, skill.m_accumulator);
                (int displayLevel, int tier) = policy.DisplayLevel(skillKey, currentLevel);
                bool god = tier == SkillProgression.MaximumTier;
                // The snapshot is taken only on the first visit, so later passes restore the
                // pre-styling color rather than a tint left by an earlier pass.
                LevelStyle original = LevelStyles.GetValue(label, _ => new LevelStyle
                {
                    Color = label.color,
                    Material = label.fontSharedMaterial
                });
                // Switches between the outlined clone and the original material on every pass, so
                // a skill that drops below the top tier loses the outline.
                ApplyGodOutline(label, original.Material, god);

                // Tier 0 is coloured only when the level is negative. Any tier above 4 uses the
                // fixed god colour.
                Color? tierColor = tier switch
                {
                    0 => currentLevel < 0f ? negative : null,
                    1 => extended,
                    2 => bronze,
                    3 => silver,
                    4 => gold,
                    _ => godColor
                };
                // Tier colors are blended 85% toward white for the text, e.g. pure red (1,0,0)
                // becomes (1,0.85,0.85); tier 4 uses the fixed mythic color instead, but only when
                // the gold setting parses.
                label.color = god ? godColor
                    : tierColor.HasValue ? (tier == 4 ? mythic : Color.Lerp(tierColor.Value, Color.white, 0.85f))
                    : original.Color;
                string prefix = displayLevel.ToString(CultureInfo.InvariantCulture);
                if (tier == 0)
                {
                    label.text = prefix;
                }
                else
                {
                    // One star per tier, e.g. level 75 at tier 3 shows "75★★★" when the font has
                    // the glyph.
                    string outlinedStar = new string(LegendaryStar(label), tier);
                    if (god)
                    {
                        label.text = prefix + outlinedStar;
                    }
                    else if (tierColor.HasValue)
                    {
                        // Stars get a stronger tint than the number, 38% toward white, through a
                        // rich-text color tag holding eight RGBA hex digits.
                        Color outline = tier == 4 ? mythicOutline : Color.Lerp(tierColor.Value, Color.white, 0.38f);
                        label.richText = true;
                        label.text = prefix + "<color=#" + ColorUtility.ToHtmlStringRGBA(outline) + ">" + outlinedStar + "</color>";
                    }
                    else
                    {
                        label.text = prefix + outlinedStar;
                    }
                }

                // The inner bar tracks actual skill progress within the visible
                // level; the outer bar becomes the progress toward the next tier.
                GuiBar progressBar = FindBar(row, "currentlevel");
                if (progressBar)
                {
                    // For tier 0 above zero the null color restores the bar's stored default.
                    progressBar.SetValue(policy.ProgressFraction(skillKey, skill.m_level, skill.m_accumulator));
                    ColorBar(progressBar, tierColor);
                }
                GuiBar tierBar = FindBar(row, "levelbar");
                GuiBar extendedBar = FindBar(row, "levelbar_total");
                // Tier 0 never tints the outer bars, even for negative levels whose text is
                // colored.
                Color? glowColor = tier > 0 ? tierColor : null;
                if (tierBar)
                {
                    ColorBar(tierBar, glowColor);
                }
                if (extendedBar)
                {
                    // The total bar gets the tier color blended a further 25% toward white,
                    // keeping it lighter than the tier bar.
                    ColorBar(extendedBar, glowColor.HasValue ? Color.Lerp(glowColor.Value, Color.white, 0.25f) : (Color?)null);
                }
                // Below tier 1 the outer bars keep whatever values Setup gave them.
                if (tier > 0)
                {
                    float maxLevel = policy.Limits(skillKey).Maximum;
                    if (tierBar)
                    {
                        // The top tier shows a full bar.
                        tierBar.SetValue(god ? 1f : SkillProgression.TierProgress(currentLevel, maxLevel, tier));
                    }
                    if (extendedBar)
                    {
                        // This bar uses the level from GetSkillLevel instead of the current level
                        // used by the tier bar.
                        extendedBar.SetValue(god ? 1f : SkillProgression.TierProgress(skills.GetSkillLevel(skill.m_info.m_skill), maxLevel, tier));
                    }
                }
            }
        }

        /// <summary>
        /// Only materials with an outline width property are touched. For the top tier the original
        /// is cloned once with a white outline of width 0.24 and cached; otherwise the original is
        /// put back. The material is assigned only when it differs, and mesh padding is recomputed
        /// because outline width changes how far glyphs extend.
        /// </summary>
        private static void ApplyGodOutline(TMP_Text label, Material original, bool god)
        {
            if (!original || !original.HasProperty(ShaderUtilities.ID_OutlineWidth))
            {
                return;
            }
            Material target = original;
            if (god && !GodMaterials.TryGetValue(original, out target))
            {
                target = new Material(original);
                target.SetColor(ShaderUtilities.ID_OutlineColor, Color.white);
                target.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.24f);
                target.EnableKeyword("OUTLINE_ON");
                GodMaterials.Add(original, target);
            }
            if (label.fontSharedMaterial != target)
            {
                label.fontSharedMaterial = target;
                label.UpdateMeshPadding();
            }
        }

        /// <summary>
        /// Destroys every cached outlined clone and empties the cache; a later top-tier label then
        /// creates a new clone.
        /// </summary>
        internal static void ReleaseGodMaterials()
        {
            foreach (Material material in GodMaterials.Values)
            {
                if (material)
                {
                    UnityEngine.Object.Destroy(material);
                }
            }
            GodMaterials.Clear();
        }

        private static Color? ParseColor(string value)
        {
            // Accepts forms such as "#RGB", "#RRGGBBAA" or color names; anything else yields null.
            return ColorUtility.TryParseHtmlString(value, out Color color) ? color : (Color?)null;
        }

        private static char LegendaryStar(TMP_Text label)
        {
            // Searches fallback fonts too and may add the glyph to a dynamic font; '*' is used
            // when the star cannot be shown.
            return label.font && label.font.HasCharacter('★', true, true) ? '★' : '*';
        }

        private static GuiBar FindBar(GameObject row, string path)
        {
            // Returns null when either the child or its GuiBar is missing.
            Transform transform = Utils.FindChild(row.transform, path);
            return transform ? transform.GetComponent<GuiBar>() : null;
        }

        private static void ColorBar(GuiBar bar, Color? color)
        {
            if (color.HasValue)
            {
                // GetValue creates the entry only when absent, so repeated tinting keeps the first
                // recorded default rather than a previous tint.
                BarColors.GetValue(bar, _ => new LevelColor
                {
                    Default = bar.GetColor()
                });
                bar.SetColor(color.Value);
            }
            else if (BarColors.TryGetValue(bar, out LevelColor original))
            {
                // Restoring removes the entry, so the next tint records the default afresh.
                bar.SetColor(original.Default);
                BarColors.Remove(bar);
            }
        }

        /// <summary>
        /// Creates the sort button once per window and updates its position and label on every
        /// call. It is anchored to the window's top-right corner with offsets from settings and
        /// moved last among siblings so it draws over the other children.
        /// </summary>
        private static void EnsureButton(SkillsDialog dialog)
        {
            if (dialog == null)
            {
                return;
            }

            // Use the window transform itself as the anchor when possible, otherwise
            // fall back to a parent RectTransform; a canvas must be present.
            RectTransform panel = dialog.transform as RectTransform;
            if (panel == null)
            {
                panel = dialog.GetComponentInParent<RectTransform>();
            }
            if (panel == null || panel.GetComponentInParent<Canvas>() == null)
            {
                WarnOnce("Sort button has no compatible RectTransform / Canvas parent",
                    new InvalidOperationException("SkillsDialog UI hierarchy is incompatible"));
                return;
            }

            // Find checks only direct children, which is where the button is parented.
            Transform existing = panel.Find(ButtonName);
            GameObject buttonObject;
            Button button;
            TMP_Text label;
            if (existing != null)
            {
                buttonObject = existing.gameObject;
                button = buttonObject.GetComponent<Button>();
                label = buttonObject.GetComponentInChildren<TMP_Text>(true);
            }
            else
            {
                buttonObject = new GameObject(ButtonName, typeof(RectTransform), typeof(Image), typeof(Button));
                buttonObject.transform.SetParent(panel, false);
                Image image = buttonObject.GetComponent<Image>();
                image.color = new Color(0.21f, 0.13f, 0.075f, 0.94f);
                button = buttonObject.GetComponent<Button>();
                button.targetGraphic = image;

                GameObject textObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
                textObject.transform.SetParent(buttonObject.transform, false);
                label = textObject.GetComponent<TextMeshProUGUI>();
                label.alignment = TextAlignmentOptions.Center;
                label.color = new Color(1f, 0.78f, 0.34f, 1f);
                label.fontSize = 16;
                label.raycastTarget = false;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                // Borrows the font of a text object named "name" when one exists and scales its
                // size by 0.9 within 13 to 19, e.g. 24 becomes 19 and 16 becomes 14.4.
                TMP_Text nameLabel = dialog.GetComponentsInChildren<TMP_Text>(true)
                    .FirstOrDefault(text => text.name.Equals("name", StringComparison.OrdinalIgnoreCase));
                if (nameLabel != null)
                {
                    label.font = nameLabel.font;
                    label.fontSize = Mathf.Clamp(nameLabel.fontSize * 0.9f, 13f, 19f);
                }
                RectTransform textRect = (RectTransform)textObject.transform;
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.offsetMin = Vector2.zero;
                textRect.offsetMax = Vector2.zero;
                // The listener is added only when the button is created, so repeated Setup calls
                // do not stack click handlers.
                button.onClick.AddListener(() => CycleMode(dialog));
            }

            RectTransform rect = (RectTransform)buttonObject.transform;
            rect.anchorMin = Vector2.one;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(166f, 32f);
            rect.anchoredPosition = new Vector2(VeldeVia.SkillSortButtonX.Value,
                VeldeVia.SkillSortButtonY.Value);
            buttonObject.transform.SetAsLastSibling();
            if (label != null)
            {
                // Shows the current mode, e.g. "Sort: Type".
                label.text = "Sort: " + (VeldeVia.SkillSortOrder.Value == SkillSortMode.Default ? "Default" : VeldeVia.SkillSortOrder.Value.ToString());
            }
        }

        /// <summary>
        /// Advances the mode from Default to Name to Type and back to Default, with any other value
        /// going to Default, then reruns Setup so the patches re-sort and restyle the open window.
        /// A failed refresh is logged once and the new mode still applies the next time the window
        /// opens.
        /// </summary>
        private static void CycleMode(SkillsDialog dialog)
        {
            VeldeVia.SkillSortOrder.Value = VeldeVia.SkillSortOrder.Value switch
            {
                SkillSortMode.Name => SkillSortMode.Type,
                SkillSortMode.Default => SkillSortMode.Name,
                _ => SkillSortMode.Default
            };
            try
            {
                Player player = Player.m_localPlayer;
                if (dialog != null && player != null)
                {
                    MethodInfo setup = AccessTools.Method(typeof(SkillsDialog), nameof(SkillsDialog.Setup),
                        new Type[] { typeof(Player) });
                    // The refresh is skipped when no Setup(Player) method is found.
                    setup?.Invoke(dialog, new object[] { player });
                }
            }
            catch (Exception ex)
            {
                WarnOnce("Cannot refresh skills menu; reopen it after sorting", ex);
            }
        }

        /// <summary>
        /// Logs only the first warning raised by any caller in this class; later calls, even with
        /// other messages, are dropped.
        /// </summary>
        private static void WarnOnce(string message, Exception ex)
        {
            if (_warned)
            {
                return;
            }
            _warned = true;
            if (VeldeVia.Instance != null)
            {
                VeldeVia.Instance.LogWarningForSort(message + ": " + ex);
            }
        }

        /// <summary>
        /// Brackets each Setup call: the prefix raises the depth, the postfix styles rows and adds
        /// the button, the finalizer lowers the depth.
        /// </summary>
        [HarmonyPatch(typeof(SkillsDialog), "Setup", new Type[] { typeof(Player) })]
        private static class DialogSetupPatch
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                // Only the outermost call starts the timer.
                if (_skillsDialogDepth == 0)
                {
                    _dialogTimer = Stopwatch.StartNew();
                }
                _skillsDialogDepth++;
            }

            [HarmonyPostfix]
            private static void Postfix(SkillsDialog __instance, Player player, List<GameObject> ___m_elements)
            {
                // Errors from styling are caught so the window still opens; they count against the
                // single warning.
                try
                {
                    ColorLevels(player, ___m_elements);
                    if (VeldeVia.ShowSkillSortButton.Value)
                    {
                        EnsureButton(__instance);
                    }
                }
                catch (Exception ex) { WarnOnce("Cannot display the sort button", ex); }
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception)
            {
                // Finalizers run after postfixes, so the depth stays raised while ColorLevels
                // reads GetSkillList. Lowering is clamped at zero, and returning __exception
                // unchanged passes any error from Setup on to the caller.
                _skillsDialogDepth = Math.Max(0, _skillsDialogDepth - 1);
                if (_skillsDialogDepth == 0 && _dialogTimer != null)
                {
                    _dialogTimer.Stop();
                    // Warns when the whole outermost call takes 500 ms or more.
                    if (_dialogTimer.ElapsedMilliseconds >= 500L && VeldeVia.Instance != null)
                    {
                        VeldeVia.Instance.LogWarningForSort("SkillsDialog.Setup took " + _dialogTimer.ElapsedMilliseconds +
                            " ms (sort mode " + VeldeVia.SkillSortOrder.Value + "). Other mods and UI construction are included in this timing.");
                    }
                    _dialogTimer = null;
                }
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Skills), "GetSkillList")]
        private static class GetSkillListPatch
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ref List<Skills.Skill> __result)
            {
                // Outside Setup, or for null, empty or one-item lists, the incoming order is
                // returned untouched.
                if (_skillsDialogDepth <= 0 || __result == null || __result.Count <= 1)
                {
                    return;
                }
                SkillSortMode mode = VeldeVia.SkillSortOrder.Value;
                if (mode == SkillSortMode.Default)
                {
                    return;
                }

                Stopwatch timer = Stopwatch.StartNew();
                try
                {
                    // Pairing each skill with its original index gives a final tiebreak, so equal
                    // names keep their incoming order.
                    var ordered = __result.Select((skill, index) => new { Skill = skill, Index = index });
                    if (mode == SkillSortMode.Name)
                    {
                        __result = ordered
                            .OrderBy(item => GetName(item.Skill), StringComparer.CurrentCultureIgnoreCase)
                            .ThenBy(item => item.Index)
                            .Select(item => item.Skill)
                            .ToList();
                    }
                    else if (mode == SkillSortMode.Type)
                    {
                        // Example: Swords (group 1, Combat) comes before Fishing (group 4,
                        // Gathering) regardless of name; within a group, skills sort by display
                        // name.
                        __result = ordered
                            .OrderBy(item => GetGroupIndex(item.Skill))
                            .ThenBy(item => GetName(item.Skill), StringComparer.CurrentCultureIgnoreCase)
                            .ThenBy(item => item.Index)
                            .Select(item => item.Skill)
                            .ToList();
                    }
                }
                catch (Exception ex)
                {
                    // __result is replaced only after ToList finishes, so a failure leaves the
                    // original list in place.
                    WarnOnce("Skills window sort failed; leaving original order", ex);
                }
                finally
                {
                    timer.Stop();
                    // Sorting that takes 100 ms or more is logged with the entry count.
                    if (timer.ElapsedMilliseconds >= 100L && VeldeVia.Instance != null)
                    {
                        VeldeVia.Instance.LogWarningForSort("GetSkillList sort spent " + timer.ElapsedMilliseconds + " ms sorting " + __result.Count + " skill entries.");
                    }
                }
            }
        }
    }
}
