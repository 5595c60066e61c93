// Stand-in for the game's Skills component: a character's skill records, their xp, the skill
// cheats, death loss and the total skill cap, on the game's own 0 to 100 rules.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Dodge = 108, Ride = 110, All = 999
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        /// <summary>Adds xp; a full bar raises the level by one, up to 100.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += factor * m_info.m_increseStep * Game.m_skillGainRate;
            float required = GetNextLevelRequirement();
            if (m_accumulator < required) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }

        private float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
    }

    public float m_DeathLowerFactor = 0.25f;
    public float m_totalSkillCap = 2000f;
    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private Player m_player;

    private void Awake()
    {
        m_player = GetComponent<Player>();
        // Every skill type gets a definition with the default step of 1 here, with None and All
        // left out; in the game this list is set in the editor, with a step for each skill.
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
            if (type != SkillType.None && type != SkillType.All) m_skills.Add(new SkillDef { m_skill = type });
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(2);
        pkg.Write(m_skillData.Count);
        foreach (var pair in m_skillData)
        {
            pkg.Write((int)pair.Key);
            pkg.Write(pair.Value.m_level);
            pkg.Write(pair.Value.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        pkg.ReadInt();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float accumulator = pkg.ReadSingle();
            Skill skill = GetSkill(type);
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }

    private SkillDef GetSkillDef(SkillType type)
    {
        var def = m_skills.Find(d => d.m_skill == type);
        if (def == null) m_skills.Add(def = new SkillDef { m_skill = type });
        return def;
    }

    private Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out Skill skill))
        {
            skill = new Skill(GetSkillDef(type));
            m_skillData.Add(type, skill);
        }
        return skill;
    }

    /// <summary>One use of a skill: its xp grows, and a level-up may push the total over the cap.</summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (!skill.Raise(factor)) return;
        if (GetTotalSkill() > m_totalSkillCap) RebalanceSkills(skillType);
        m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup " + skillType + ": " + (int)skill.m_level);
    }

    /// <summary>Scales the other skills down so that the total fits under the cap again.</summary>
    public void RebalanceSkills(SkillType skillType)
    {
        float kept = GetSkillLevel(skillType);
        float others = GetTotalSkill() - kept;
        float target = m_totalSkillCap - kept;
        if (others <= target || others <= 0f) return;
        foreach (var pair in m_skillData)
            if (pair.Key != skillType) pair.Value.m_level *= Mathf.Max(0f, target) / others;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetTotalSkill()
    {
        float total = 0f;
        foreach (Skill skill in m_skillData.Values) total += skill.m_level;
        return total;
    }

    /// <summary>The raiseskill console cheat.</summary>
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
        {
            if (!type.ToString().Equals(name, StringComparison.OrdinalIgnoreCase) || type == SkillType.None || type == SkillType.All) continue;
            Skill skill = GetSkill(type);
            skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
            if (showMessage) Console.instance?.Print("Skill increased " + type + ": " + skill.m_level);
            return;
        }
        Console.instance?.Print("Skill not found " + name);
    }

    /// <summary>The resetskill console cheat: the record is forgotten.</summary>
    public void ResetSkill(SkillType skillType)
    {
        if (m_skillData.Remove(skillType)) Console.instance?.Print("Skill reset " + skillType);
    }

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillLevel(SkillType skillType) => m_skillData.TryGetValue(skillType, out Skill skill) ? skill.m_level : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);

    /// <summary>The damage factor's range: from 0.4 untrained to 1 at full skill, half-way to 1 at the top.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetRandomSkillRange(out float min, out float max, SkillType skillType)
    {
        float factor = GetSkillFactor(skillType);
        min = Mathf.Lerp(0.4f, 1f, factor);
        max = min + (1f - min) * 0.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRandomSkillFactor(SkillType skillType)
    {
        float factor = GetSkillFactor(skillType);
        float low = Mathf.Lerp(0.4f, 1f, factor);
        float high = Mathf.Lerp(low, 1f, 0.5f);
        return UnityEngine.Random.Range(low, high);
    }

    /// <summary>Death: every skill loses the same share of its level and its progress.</summary>
    public void LowerAllSkills(float factor)
    {
        foreach (var pair in m_skillData)
        {
            float loss = pair.Value.m_level * factor;
            pair.Value.m_level -= loss;
            pair.Value.m_accumulator = 0f;
        }
        m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
    }
}
