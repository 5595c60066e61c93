/*
 * Routes the game's skill gain, progress display, cap rebalancing, death loss, reset, totals,
 * save/load and cheat raising through the current SkillProgression policy, which is read fresh
 * from VeldeVia on each call. Most patches are prefixes that replace the game's method, while two
 * transpilers rewrite IL: the single m_level store in LowerAllSkills becomes a call to
 * SetVanillaLoss, and the Mathf.Clamp call in CheatRaiseSkill becomes ClampCheatLevel with the
 * skill as an extra argument. If a transpiler does not match exactly, it returns the IL unchanged
 * and sends a warning to admins. Death grace timestamps are kept in the player's m_customData, one
 * key per skill id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Dordetor.LegendarySkills;

static class GameSkillPatches
{
  const string GraceKeyPrefix = "com.dordetor.expandedskills.grace.";
  /// <summary>
  /// A skill with no m_info is looked up by the policy as id 0.
  /// </summary>
  static int Id(Skills.Skill skill) => skill.m_info == null
    ? 0
    : (int)skill.m_info.m_skill;
  static SkillProgression Policy => VeldeVia.Policy;
  static bool IsGodRank(Skills.Skill skill) => Policy.IsGodRank(Id(skill), skill.m_level);
  /// <summary>
  /// Clears the accumulator so partial progress from the old level is not carried onto the new one.
  /// </summary>
  internal static void Set(Skills.Skill skill, float level)
  {
    skill.m_level = level;
    skill.m_accumulator = 0;
  }
  /// <summary>
  /// Clamps every skill into the policy limits; for example, with a maximum of 100 a level of 120
  /// becomes 100. Because &amp;&amp; binds tighter than ||, a god-rank skill with a leftover
  /// accumulator is also rewritten even when its level is unchanged, which clears the accumulator.
  /// </summary>
  internal static void ApplyLimits(Skills skills, SkillProgression policy, bool allowIncrease = true)
  {
    foreach (var skill in VeldeVia.Entries(skills).Values)
    {
      if (skill == null) continue;
      float desired = policy.Limits(Id(skill)).Clamp(skill.m_level);
      // When increases are not allowed, a level below the minimum (say -5 with minimum 0) is left
      // as it is, and only levels above the maximum are lowered.
      if (!allowIncrease && desired > skill.m_level) continue;
      if (desired != skill.m_level || policy.IsGodRank(Id(skill), desired) &&
        skill.m_accumulator != 0)
        Set(skill, desired);
    }
  }
  /// <summary>
  /// A stfld of m_level takes (skill, value) from the stack, which is the same stack shape as a
  /// static call taking (Skill, float), so only the opcode and operand need to change.
  /// </summary>
  internal static IEnumerable<CodeInstruction> ReplaceVanillaLossStore(
    IEnumerable<CodeInstruction> source, MethodBase original)
  {
    var instructions = source.ToList();
    FieldInfo level = typeof(Skills.Skill).GetField("m_level");
    var matches = instructions.Where(instruction =>
      instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, level))
      .ToArray();
    if (matches.Length == 1)
    {
      matches[0].opcode = OpCodes.Call;
      matches[0].operand = typeof(GameSkillPatches).GetMethod(
        nameof(SetVanillaLoss), BindingFlags.Static | BindingFlags.NonPublic);
    }
    else
      VeldeVia.Instance?.AdminWarn(
        "God rank death protection did not match " + original.Name + ".");
    return instructions;
  }
  /// <summary>
  /// Applies only decreases, and never to a god-rank skill, so the game's death store can only
  /// lower levels.
  /// </summary>
  static void SetVanillaLoss(Skills.Skill skill, float level)
  {
    if (level < skill.m_level && !IsGodRank(skill))
      skill.m_level = level;
  }
  static string GraceKey(int id) => GraceKeyPrefix +
    id.ToString(CultureInfo.InvariantCulture);
  internal static SkillDeathLoss EvaluateDeath(
    Player player, int id, Skills.Skill skill, float factor, long now)
  {
    var policy = Policy;
    if (policy.VanillaLoss)
      return policy.VanillaDeathLoss(
        id, skill.m_level, skill.m_accumulator, factor);
    var data = player ? player.m_customData : null;
    // Setting now to 0 turns off the grace lookup. It also keeps data from being dereferenced when
    // there is no player, because of the && short-circuit on the next line.
    if (data == null || policy.GraceMinutes <= 0) now = 0;
    long lastDeath = 0;
    // NumberStyles.None accepts digits only; a missing or unparsable value leaves lastDeath at 0.
    if (now > 0 && data.TryGetValue(GraceKey(id), out string text))
      long.TryParse(text, NumberStyles.None,
        CultureInfo.InvariantCulture, out lastDeath);
    // The level used for the loss includes the fractional progress held in the accumulator.
    float currentLevel = policy.LevelWithProgress(
      id, skill.m_level, skill.m_accumulator);
    // A drained sub-min skill loses nothing more.
    if (SkillProgression.Finite(skill.m_level) &&
      skill.m_level < currentLevel &&
      skill.m_level < policy.Limits(id).Minimum)
      currentLevel = skill.m_level;
    return policy.DeathLoss(id, currentLevel, factor, now, lastDeath);
  }
  static readonly MethodInfo HardDeath = typeof(Player).GetMethod(
    "HardDeath", BindingFlags.Instance | BindingFlags.NonPublic);
  /// <summary>
  /// Returns false when the HardDeath method could not be found by reflection.
  /// </summary>
  internal static bool HasNoSkillDrain(Player player) =>
    HardDeath != null && !(bool)HardDeath.Invoke(player, null);
  internal static string DescribeDeath(SkillDeathLoss loss, bool noDrain = false)
  {
    // Prints up to six decimals with invariant culture; for example, 12.5 gives "12.5" and 3 gives
    // "3".
    static string F(double value) => value.ToString(
      "0.######", CultureInfo.InvariantCulture);
    string mode = loss.Vanilla ? "Vanilla" :
      loss.Raw < 0 ? $"{loss.Difficulty} (negative)" :
      loss.Difficulty.ToString();
    string curve = float.IsNaN(loss.Maximum)
      ? loss.Raw < 0 && !loss.Vanilla
        ? "legacy minimum " + F(loss.Minimum) + ", legacy curve"
        : "reference endpoints and exponent n/a"
      : "minimum " + F(loss.Minimum) +
        ", maximum " + F(loss.Maximum) +
        ", exponent " + F(loss.Exponent);
    // Only one tag shows from no-drain, god rank and zero-skill protection, in that order of
    // priority. Tier floor and grace can appear together.
    string extra = noDrain ? " · No Skill Drain" : loss.God ? " · God rank" :
      loss.ZeroProtected ? " · zero-skill protection" :
      (loss.TierProtected ? " · tier floor" : "") + (loss.Grace ? " · grace" : "");
    return mode + " · raw " + F(loss.Raw) +
      ", calculation level " + F(loss.CalculationLevel) +
      " · " + curve + " · world ×" + F(loss.WorldMultiplier) +
      ", band ×" + F(loss.BandMultiplier) +
      " · potential " + F(loss.PotentialLoss) +
      ", actual " + F(noDrain ? 0 : loss.ActualLoss) +
      ", after " + F(noDrain ? loss.Raw : loss.After) + extra;
  }
  /// <summary>
  /// A non-finite level is reset to 0 along with its accumulator. Otherwise a non-finite or
  /// negative accumulator is zeroed. Finite negative levels are kept.
  /// </summary>
  static void CleanStorage(Skills skills)
  {
    foreach (var skill in VeldeVia.Entries(skills).Values)
    {
      if (skill == null) continue;
      if (!SkillProgression.Finite(skill.m_level))
        Set(skill, 0);
      else if (!SkillProgression.Finite(skill.m_accumulator) ||
        skill.m_accumulator < 0)
        skill.m_accumulator = 0;
    }
  }
  internal static IEnumerable<CodeInstruction> ReplaceCheatClamp(
    IEnumerable<CodeInstruction> instructions, MethodBase original)
  {
    var source = instructions.ToList();
    // The rewrite proceeds only when the method has exactly one Skills.Skill local and exactly one
    // call to the three-float Mathf.Clamp.
    var locals = original.GetMethodBody()?.LocalVariables
      .Where(v => v.LocalType == typeof(Skills.Skill)).ToArray();
    var clamp = typeof(Mathf).GetMethod(
      nameof(Mathf.Clamp), new[] { typeof(float), typeof(float), typeof(float) });
    var calls = source.Where(i => i.Calls(clamp)).ToArray();
    var skillLoad = locals?.Length == 1
      ? source.FirstOrDefault(i => Loads(i, locals[0].LocalIndex))
      : null;
    if (skillLoad == null || calls.Length != 1)
    {
      VeldeVia.Instance?.AdminWarn(
        "Skill cap hook did not match " +
        original.DeclaringType?.Name + "." + original.Name + ".");
      return source;
    }
    // Loading the skill just before the call leaves raw, min, max and skill on the stack, which
    // matches ClampCheatLevel's parameter order. Labels move to the inserted load so that branches
    // which targeted the call still push the skill.
    var duplicateSkill = new CodeInstruction(skillLoad.opcode, skillLoad.operand);
    duplicateSkill.labels.AddRange(calls[0].labels);
    calls[0].labels.Clear();
    source.Insert(source.IndexOf(calls[0]), duplicateSkill);
    calls[0].operand = typeof(GameSkillPatches).GetMethod(
      nameof(ClampCheatLevel), BindingFlags.Static | BindingFlags.NonPublic);
    return source;
  }
  /// <summary>
  /// Matches the short ldloc forms for slots 0 to 3, and the ldloc and ldloc.s forms whose operand
  /// is a LocalBuilder.
  /// </summary>
  static bool Loads(CodeInstruction i, int slot) =>
    (i.opcode == OpCodes.Ldloc_0 && slot == 0) ||
    (i.opcode == OpCodes.Ldloc_1 && slot == 1) ||
    (i.opcode == OpCodes.Ldloc_2 && slot == 2) ||
    (i.opcode == OpCodes.Ldloc_3 && slot == 3) ||
    ((i.opcode == OpCodes.Ldloc || i.opcode == OpCodes.Ldloc_S) &&
      i.operand is LocalBuilder local && local.LocalIndex == slot);
  static float ClampCheatLevel(
    float raw, float minimum, float maximum, Skills.Skill skill)
  {
    // Without a skill this behaves like the plain clamp between the given minimum and maximum.
    if (skill == null) return Math.Max(minimum, Math.Min(maximum, raw));
    // A god-rank skill keeps its current level, whatever value was requested.
    if (IsGodRank(skill)) return skill.m_level;
    skill.m_accumulator = 0;
    // The game's own minimum and maximum are ignored, and the policy limits for the skill apply
    // instead.
    return Policy.Limits(Id(skill)).Clamp(raw);
  }

  [HarmonyPatch(typeof(Skills.Skill), nameof(Skills.Skill.Raise), new[] { typeof(float) })]
  static class RaisePatch
  {
    static bool Prefix(Skills.Skill __instance, float __0, ref bool __result)
    {
      // The gain is the raise factor times the skill's step times the world gain rate. Earn
      // updates the level and accumulator by reference, and a skill without m_info reports no
      // raise.
      __result = __instance.m_info != null && Policy.Earn(Id(__instance),
        ref __instance.m_level, ref __instance.m_accumulator,
        __0 * __instance.m_info.m_increseStep * Game.m_skillGainRate);
      // Returning false skips the game's Raise.
      return false;
    }
  }

  [HarmonyPatch(typeof(Skills.Skill), nameof(Skills.Skill.GetLevelPercentage))]
  static class ProgressPatch
  {
    static bool Prefix(Skills.Skill __instance, ref float __result)
    {
      // Progress comes from the policy, so the display matches the policy's level curve.
      __result = Policy.ProgressFraction(
        Id(__instance), __instance.m_level, __instance.m_accumulator);
      return false;
    }
  }

  [HarmonyPatch(typeof(Skills), nameof(Skills.RebalanceSkills),
    new[] { typeof(Skills.SkillType) })]
  static class RebalancePatch
  {
    static bool Prefix(Skills __instance, Skills.SkillType __0)
    {
      var policy = Policy;
      var skills = VeldeVia.Entries(__instance);
      // When negative credit is allowed and no skill is god rank, the game's own rebalance runs
      // unchanged.
      if (!policy.NoNegativeCredit && !skills.Values.Any(skill =>
        skill != null && IsGodRank(skill)))
        return true;
      skills.TryGetValue(__0, out Skills.Skill value);
      float excluded = policy.NoNegativeCredit
        ? Math.Max(0, value?.m_level ?? 0)
        : value?.m_level ?? 0;
      float currentTotal = 0;
      foreach (var pair in skills)
      {
        var skill = pair.Value;
        if (pair.Key == __0 || skill == null) continue;
        if (IsGodRank(skill)) excluded += skill.m_level;
        else if (!policy.NoNegativeCredit || skill.m_level > 0)
          currentTotal += skill.m_level;
      }
      // Levels of the raised skill and of god-rank skills are held fixed, and the others share
      // what remains of the cap. For example, a cap of 1000, a raised skill at 100, a god-rank
      // skill at 300 and others totalling 800 give a target of 600 and a scale of 0.75.
      float target = Math.Max(0, __instance.m_totalSkillCap - excluded);
      // Written as !(a > b) so that a NaN total also skips scaling. A total of 0 can never exceed
      // the target, so the division below never divides by zero.
      if (!(currentTotal > target)) return false;
      float scale = target / currentTotal;
      foreach (var pair in skills)
      {
        var skill = pair.Value;
        if (pair.Key == __0 || skill == null || IsGodRank(skill)) continue;
        // Under NoNegativeCredit, negative levels are neither counted nor scaled.
        if (!policy.NoNegativeCredit || skill.m_level > 0) skill.m_level *= scale;
      }
      return false;
    }
  }

  [HarmonyPatch(typeof(Skills), nameof(Skills.LowerAllSkills),
    new[] { typeof(float) })]
  static class DeathPatch
  {
    static bool Prefix(Skills __instance, float __0, Player ___m_player)
    {
      var policy = Policy;
      // A zero, negative or non-finite factor skips both this prefix and the game's method.
      if (__0 <= 0 || !SkillProgression.Finite(__0)) return false;
      // The vanilla path runs the game's method, with its level store rewritten by the transpiler
      // below.
      if (policy.VanillaLoss) return true;
      long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
      bool changed = false;
      foreach (var pair in VeldeVia.Entries(__instance))
      {
        var skill = pair.Value;
        if (skill == null || IsGodRank(skill)) continue;
        int id = (int)pair.Key;
        var loss = EvaluateDeath(___m_player, id, skill, __0, now);
        // Records the time of this death for the skill so the policy can apply grace on a later
        // death.
        if (loss.Grace)
          ___m_player.m_customData[GraceKey(id)] =
            now.ToString(CultureInfo.InvariantCulture);
        // Only actual decreases are stored, logged and reported to the player.
        if (loss.After < loss.Raw)
        {
          Set(skill, loss.After);
          changed = true;
          if (VeldeVia.Diagnostics.Value)
            VeldeVia.Instance.AdminLog(
              "Death loss for " + id + ". " + DescribeDeath(loss));
        }
      }
      if (changed && ___m_player)
        ___m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
      return false;
    }
    static void Postfix(Skills __instance, float __0)
    {
      var policy = Policy;
      // After a vanilla loss, skills are pulled back within the policy limits without raising any
      // of them, unless negative skills are enabled.
      if (policy.VanillaLoss && !policy.NegativeSkills && __0 > 0 &&
        SkillProgression.Finite(__0))
        ApplyLimits(__instance, policy, false);
    }
    static IEnumerable<CodeInstruction> Transpiler(
      IEnumerable<CodeInstruction> source, MethodBase __originalMethod) =>
      ReplaceVanillaLossStore(source, __originalMethod);
  }

  [HarmonyPatch(typeof(Skills), nameof(Skills.ResetSkill),
    new[] { typeof(Skills.SkillType) })]
  static class ResetPatch
  {
    static bool Prefix(Skills __instance, Skills.SkillType __0)
    {
      // Skips the reset for a god-rank skill; any other skill is reset by the game.
      return !(VeldeVia.Entries(__instance)
        ?.TryGetValue(__0, out Skills.Skill skill) == true &&
        skill != null && IsGodRank(skill));
    }
  }

  [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillLevel),
    new[] { typeof(Skills.SkillType) })]
  static class NegativeLevelPatch
  {
    static void Postfix(ref float __result)
    {
      // Hides negative levels from callers unless negative skills are enabled.
      if (!Policy.NegativeSkills && __result < 0) __result = 0;
    }
  }

  [HarmonyPatch(typeof(Skills), nameof(Skills.GetTotalSkill))]
  static class SkillTotalPatch
  {
    static bool Prefix(Skills __instance, ref float __result)
    {
      // Under NoNegativeCredit, only positive levels count toward the total.
      if (!Policy.NoNegativeCredit) return true;
      float total = 0;
      foreach (var skill in VeldeVia.Entries(__instance).Values)
        if (skill != null && skill.m_level > 0) total += skill.m_level;
      __result = total;
      return false;
    }
  }

  [HarmonyPatch(typeof(Skills), nameof(Skills.Load), new[] { typeof(ZPackage) })]
  static class LoadPatch
  {
    // Repairs values read from a save.
    static void Postfix(Skills __instance) => CleanStorage(__instance);
  }

  [HarmonyPatch(typeof(Skills), nameof(Skills.Save), new[] { typeof(ZPackage) })]
  static class SavePatch
  {
    // Repairs values before they are written.
    static void Prefix(Skills __instance) => CleanStorage(__instance);
  }

  [HarmonyPatch(typeof(Skills), nameof(Skills.CheatRaiseSkill),
    new[] { typeof(string), typeof(float), typeof(bool) })]
  static class CheatRaisePatch
  {
    static IEnumerable<CodeInstruction> Transpiler(
      IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) =>
      ReplaceCheatClamp(instructions, __originalMethod);
  }
}
