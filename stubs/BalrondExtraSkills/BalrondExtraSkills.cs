// Stand-in for the plugin balrond.astafaraios.BalrondExtraSkills, Legendary Skills' optional soft
// dependency: only the members Legendary Skills patches, each doing this plugin's own clamping
// (levels 0 to 100, down to -100 while negative skills are active; factors -1 to 1).
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BalrondExtraSkills
{
    [BepInPlugin("balrond.astafaraios.BalrondExtraSkills", "BalrondExtraSkills", "1.0.0")]
    public class BalrondSkillSystem : BaseUnityPlugin
    {
        /// <summary>The prefix this plugin puts on the game's raiseskill cheat (not applied by this stand-in).</summary>
        public static class Skills_CheatRaiseSkill_Patch
        {
            /// <summary>Raises a skill the character has within 0 to 100 and skips the game's cheat; anything else goes on to it.</summary>
            public static bool Prefix(Skills __instance, string name, float value)
            {
                if (!Enum.TryParse(name, true, out Skills.SkillType type)) return true;
                var data = AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>(__instance, "m_skillData");
                if (!data.TryGetValue(type, out Skills.Skill skill)) return true;
                skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
                return false;
            }
        }
    }

    namespace Compatibility
    {
        public static class NegativeSkillsCompat
        {
            /// <summary>Negative levels exist only beside the Balrond Negative Skills plugin.</summary>
            public static bool IsActive => Chainloader.PluginInfos.ContainsKey("balrond.astafaraios.BalrondNegativeSkills");
        }
    }

    /// <summary>Levels this plugin keeps in the character's custom data as "BES_&lt;skill&gt;" = level.</summary>
    public static class BesSkillPersistence
    {
        /// <summary>Puts the kept levels back on the character's skills after the game has loaded it.</summary>
        public static void RestoreAfterPlayerLoad(Player player)
        {
            if (player == null) return;
            var getSkill = AccessTools.Method(typeof(Skills), "GetSkill");
            foreach (var pair in player.m_customData)
            {
                if (!pair.Key.StartsWith("BES_", StringComparison.Ordinal) || !Enum.TryParse(pair.Key.Substring(4), true, out Skills.SkillType type)
                    || !float.TryParse(pair.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float level)) continue;
                var skill = (Skills.Skill)getSkill.Invoke(player.GetSkills(), new object[] { type });
                skill.m_level = Mathf.Clamp(level, 0f, 100f);
            }
        }
    }

    /// <summary>The levels and factors this plugin's effects read.</summary>
    public static class SkillRuntime
    {
        /// <summary>0 to 100; a signed reading goes down to -100 while negative skills are active.</summary>
        public static float GetLevel(Player player, Skills.SkillType skill, bool signed)
        {
            Skills skills = player != null ? player.GetSkills() : null;
            if (skills == null) return 0f;
            float level = skills.GetSkillLevel(skill);
            if (!signed) return Mathf.Clamp(level, 0f, 100f);
            if (!Compatibility.NegativeSkillsCompat.IsActive) return Mathf.Clamp(level, 0f, 100f);
            return level < 0f ? Mathf.Clamp(level, -100f, 0f) : Mathf.Clamp(level, 0f, 100f);
        }

        /// <summary>A level as a factor, -1 to 1 (0 to 1 while negative skills are not active).</summary>
        public static float SignedFactor(float level)
            => Mathf.Clamp(level / 100f, Compatibility.NegativeSkillsCompat.IsActive ? -1f : 0f, 1f);

        public static float SignedFactor(Player player, Skills.SkillType skill)
            => Mathf.Clamp(GetLevel(player, skill, true) / 100f, -1f, 1f);
    }
}
