/*
 * Rewrites game skill formulas at runtime so that skill factors below zero or above one take
 * effect instead of being clamped away. Install attaches Harmony transpilers that either swap a
 * Mathf call for a local method with the same arguments or insert a static hook call. The hooks
 * read the shared VeldeVia.Policy on every call. Each matcher needs an exact number of sites; on
 * any other count it leaves the method unchanged and sends an admin warning. When the plugin keyed
 * by VeldeVia.BalrondSkills is loaded, its level and factor clamps are rewritten the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Dordetor.LegendarySkills;

internal static class SkillEffects {
    /// <summary>
    /// Cached targets that the transpilers compare call operands against; each overload is pinned
    /// by its parameter types.
    /// </summary>
    private static readonly MethodInfo Lerp = typeof(Mathf).GetMethod(nameof(Mathf.Lerp), new[] { typeof(float), typeof(float), typeof(float) })!;
    private static readonly MethodInfo Pow = typeof(Mathf).GetMethod(nameof(Mathf.Pow), new[] { typeof(float), typeof(float) })!;
    private static readonly MethodInfo Clamp01 = typeof(Mathf).GetMethod(nameof(Mathf.Clamp01), new[] { typeof(float) })!;
    private static readonly MethodInfo Clamp = typeof(Mathf).GetMethod(nameof(Mathf.Clamp), new[] { typeof(float), typeof(float), typeof(float) })!;
    /// <summary>
    /// Field operands matched by SummonTranspiler and JumpCheckTranspiler; UseStamina is the single
    /// call that JumpSpendTranspiler redirects.
    /// </summary>
    private static readonly FieldInfo SummonCoefficient = typeof(SpawnAbility).GetField("m_copySkillToRandomFactor")!;
    private static readonly FieldInfo JumpCost = typeof(Character).GetField("m_jumpStaminaUsage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)!;
    private static readonly MethodInfo UseStamina = typeof(Character).GetMethod(nameof(Character.UseStamina), new[] { typeof(float) })!;


    /// <summary>
    /// Read on every hook call instead of being captured at patch time, so policy changes made
    /// after Install apply on the next call.
    /// </summary>
    private static SkillProgression Policy => VeldeVia.Policy;

    /// <summary>
    /// Each target is resolved by declared name and parameter types. A null target or a failing
    /// patch only produces a warning through warn, so one missing entry point does not stop the
    /// rest from being installed. The shield prefix and the IsActive postfix are attached directly;
    /// every other hook goes through the local Patch helper.
    /// </summary>
    internal static void Install(Harmony harmony, Action<string> warn)
    {
        Patch(AccessTools.DeclaredMethod(typeof(Skills), nameof(Skills.GetSkillFactor), new[] { typeof(Skills.SkillType) }), nameof(SignedFactorTranspiler));
        // GetRandomSkillRange and GetRandomSkillFactor share FirstLerp, which picks the expected
        // Lerp count from the method name.
        Patch(AccessTools.DeclaredMethod(typeof(Skills), nameof(Skills.GetRandomSkillRange)), nameof(FirstLerp));
        Patch(AccessTools.DeclaredMethod(typeof(Skills), nameof(Skills.GetRandomSkillFactor)), nameof(FirstLerp));
        foreach (var method in new[] { nameof(Player.OnSwimming), nameof(Player.GetDodgeStaminaUse), nameof(Player.UpdateStealth) })
            Patch(AccessTools.DeclaredMethod(typeof(Player), method), nameof(SkillLerp));
        Patch(AccessTools.DeclaredMethod(typeof(Player), nameof(Player.CheckRun)), nameof(RunLerp));
        Patch(AccessTools.DeclaredMethod(typeof(Player), nameof(Player.OnJump)), nameof(JumpSpendTranspiler));
        Patch(AccessTools.DeclaredMethod(typeof(Character), nameof(Character.Jump), new[] { typeof(bool) }), nameof(JumpCheckTranspiler));
        Patch(AccessTools.DeclaredMethod(typeof(Attack), "GetAttackEitr", new[] { typeof(Character), typeof(ItemDrop.ItemData) }), nameof(ResourceCostTranspiler));
        foreach (var method in new[] { nameof(Attack.GetAttackStamina), nameof(Attack.GetAttackHealth) })
            Patch(AccessTools.DeclaredMethod(typeof(Attack), method, Type.EmptyTypes), nameof(ResourceCostTranspiler));
        foreach (var method in new[] { nameof(ItemDrop.ItemData.GetDrawStaminaDrain), nameof(ItemDrop.ItemData.GetDrawEitrDrain) })
            Patch(AccessTools.DeclaredMethod(typeof(ItemDrop.ItemData), method), nameof(ResourceCostTranspiler));
        Patch(AccessTools.DeclaredMethod(typeof(Player), nameof(Player.GetBuildStamina)), nameof(BuildCostTranspiler));
        Patch(AccessTools.DeclaredMethod(typeof(Player), nameof(Player.OnSneaking)), nameof(SneakLerp));
        Patch(AccessTools.DeclaredMethod(typeof(Humanoid), nameof(Humanoid.GetAttackDrawPercentage)), nameof(SkillLerp));
        Patch(AccessTools.DeclaredMethod(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeaponLoadingTime)), nameof(SkillLerp));
        Patch(AccessTools.DeclaredMethod(typeof(Sadle), nameof(Sadle.UpdateRiding)), nameof(SkillLerp));
        Patch(AccessTools.DeclaredMethod(typeof(FishingFloat), nameof(FishingFloat.FixedUpdate)), nameof(FishingLerp));
        Patch(AccessTools.DeclaredMethod(typeof(Piece), nameof(Piece.Awake)), nameof(HarvestLerp));
        Patch(AccessTools.DeclaredMethod(typeof(Piece), nameof(Piece.OnPlaced)), nameof(HarvestLerp));
        Patch(AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.DoMeleeAttack)), nameof(SkillLerp));
        Patch(AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.FireProjectileBurst)), nameof(SkillLerp));
        // The body of Spawn runs inside its enumerator's MoveNext, so that is the method patched;
        // a missing Spawn becomes a null target and a warning.
        var spawn = AccessTools.DeclaredMethod(typeof(SpawnAbility), nameof(SpawnAbility.Spawn));
        Patch(spawn == null ? null : AccessTools.EnumeratorMoveNext(spawn), nameof(SummonTranspiler));

        var shield = AccessTools.DeclaredMethod(typeof(SE_Shield), nameof(SE_Shield.SetLevel), new[] { typeof(int), typeof(float) });
        if (shield != null) harmony.Patch(shield, prefix: new HarmonyMethod(typeof(SkillEffects), nameof(ShieldPrefix)));
        // These patches apply only when that plugin is registered and has a live instance. Each of
        // its types and methods is looked up by name, so an absent one is skipped or only yields a
        // warning.
        if (Chainloader.PluginInfos.TryGetValue(VeldeVia.BalrondSkills, out var deps) && deps.Instance)
        {
            var assembly = deps.Instance.GetType().Assembly;
            var compat = assembly.GetType("BalrondExtraSkills.Compatibility.NegativeSkillsCompat");
            var active = compat == null ? null : AccessTools.PropertyGetter(compat, "IsActive");
            // Attached only when the getter returns bool, since ExtraSkillsDetected writes a bool
            // __result; the plugin's IsActive then reports Policy.NegativeSkills.
            if (active?.ReturnType == typeof(bool))
                harmony.Patch(active, postfix: new HarmonyMethod(typeof(SkillEffects), nameof(ExtraSkillsDetected)));
            var restore = assembly.GetType("BalrondExtraSkills.BesSkillPersistence");
            Patch(restore == null ? null : AccessTools.DeclaredMethod(restore, "RestoreAfterPlayerLoad", new[] { typeof(Player) }), nameof(ExtraSkillsRestore));
            var cheat = assembly.GetType("BalrondExtraSkills.BalrondSkillSystem+Skills_CheatRaiseSkill_Patch");
            Patch(cheat == null ? null : AccessTools.DeclaredMethod(cheat, "Prefix"), nameof(ExtraSkillsCheat));
            var runtime = assembly.GetType("BalrondExtraSkills.SkillRuntime");
            if (runtime != null)
            {
                Patch(AccessTools.DeclaredMethod(runtime, "GetLevel", new[] { typeof(Player), typeof(Skills.SkillType), typeof(bool) }), nameof(ExtraSkillsLevel));
                Patch(AccessTools.DeclaredMethod(runtime, "SignedFactor", new[] { typeof(float) }), nameof(ExtraSkillsFactor));
                Patch(AccessTools.DeclaredMethod(runtime, "SignedFactor", new[] { typeof(Player), typeof(Skills.SkillType) }), nameof(ExtraSkillsFactor));
            }
        }
        // Priority.Last makes Harmony apply these transpilers after higher-priority ones, so they
        // match against IL that other patches have already changed.
        void Patch(MethodInfo? method, string hook)
        {
            if (method == null) { warn($"A skill effect entry point for {hook} was unavailable."); return; }
            try { harmony.Patch(method, transpiler: new HarmonyMethod(typeof(SkillEffects), hook) { priority = Priority.Last }); }
            catch (Exception error) { warn($"Skill effect hook for {method.Name} was unavailable: {error.Message}"); }
        }
    }

    private static void ExtraSkillsDetected(ref bool __result) => __result = Policy.NegativeSkills;
    /// <summary>
    /// Receives the normalized 0..1 value that Clamp01 would have clamped and rescales it to a
    /// level (0.5 becomes 50). Policy.Factor then maps that level, so the result can fall below
    /// zero or rise above one.
    /// </summary>
    private static float SignedFactor(float normalized) => Policy.Factor(normalized * 100f);
    /// <summary>
    /// Keeps the sign outside the power, because a negative base with a fractional exponent would
    /// give NaN: SignedPower(-0.25, 0.5) is -0.5 and SignedPower(0.25, 0.5) is 0.5.
    /// </summary>
    private static float SignedPower(float value, float exponent) => value < 0f ? -Mathf.Pow(-value, exponent) : Mathf.Pow(value, exponent);
    /// <summary>
    /// Negative factors extrapolate past the baseline: baseline 10, trained 5 and factor -0.5 give
    /// 12.5. Non-negative factors use the clamped Lerp, so any factor above 1 still stops at the
    /// trained value.
    /// </summary>
    private static float ExtendLerp(float baseline, float trained, float factor) => factor < 0f ? Mathf.LerpUnclamped(baseline, trained, factor) : Mathf.Lerp(baseline, trained, factor);
    /// <summary>
    /// Keeps Lerp's three-float shape so it can replace that call in place; the two endpoints are
    /// ignored and only the factor decides the result.
    /// </summary>
    private static float RunCost(float baseline, float trained, float factor) => SkillProgression.RunStaminaMultiplier(factor);
    /// <summary>
    /// Inserted directly after a GetSkillFactor call, so it rewrites the factor on the stack before
    /// the original cost formula uses it. The resource and building variants differ only in the
    /// second argument passed to CostDiscountFactor.
    /// </summary>
    private static float DiscountResource(float factor) => SkillProgression.CostDiscountFactor(factor, 0.33f);
    private static float DiscountBuilding(float factor) => SkillProgression.CostDiscountFactor(factor, 0.5f);
    /// <summary>
    /// Non-players, and any call while ExtendFactors is off, get the cost back unchanged; otherwise
    /// the cost is scaled by the multiplier for the player's own Jump factor.
    /// </summary>
    private static float DiscountJump(Character character, float stamina)
    {
        if (character is not Player player || !Policy.ExtendFactors) return stamina;
        return stamina * SkillProgression.JumpStaminaMultiplier(player.GetSkillFactor(Skills.SkillType.Jump));
    }
    private static void SpendJumpStamina(Character character, float stamina) => character.UseStamina(DiscountJump(character, stamina));
    /// <summary>
    /// Works like ExtendLerp, except that a negative factor cannot push the value below baseline ×
    /// HarvestFloor. Baseline 10, trained 20 and factor -1 extrapolate to 0, so a floor of 0.5
    /// returns 5. Fish applies the same rule with FishingFloor.
    /// </summary>
    private static float Harvest(float baseline, float trained, float factor) => factor < 0f ? Math.Max(baseline * Policy.HarvestFloor, ExtendLerp(baseline, trained, factor)) : Mathf.Lerp(baseline, trained, factor);
    private static float Fish(float baseline, float trained, float factor) => factor < 0f ? Math.Max(baseline * Policy.FishingFloor, ExtendLerp(baseline, trained, factor)) : Mathf.Lerp(baseline, trained, factor);
    /// <summary>
    /// Replaces the add that follows coefficient × factor. Negative adjustments, whose factor
    /// NegativeEffect already scales, stop at baseline × SummonFloor. Positive ones are added unchanged.
    /// </summary>
    private static float AddSummonFactor(float baseline, float adjustment) => adjustment < 0f ? Math.Max(baseline * Policy.SummonFloor, baseline + adjustment) : baseline + adjustment;

    /// <summary>
    /// Rewrites the float argument (__1) before SetLevel runs, but only when it is negative, the
    /// shield levels BloodMagic and the per-level absorb is positive. floorLevel is the level at
    /// which m_absorbDamage + m_absorbDamagePerSkillLevel × level equals m_absorbDamage ×
    /// ShieldFloor. With absorb 100, 2 per level and floor 0.25, floorLevel is -37.5, so a scaled
    /// -50 becomes -37.5.
    /// </summary>
    private static void ShieldPrefix(SE_Shield __instance, ref float __1)
    {
        if (__1 >= 0f || __instance.m_levelUpSkillOnBreak != Skills.SkillType.BloodMagic || !(__instance.m_absorbDamagePerSkillLevel > 0f)) return;
        var floorLevel = -__instance.m_absorbDamage * (1f - Policy.ShieldFloor) / __instance.m_absorbDamagePerSkillLevel;
        __1 = Math.Max(floorLevel, __1 * Policy.NegativeEffect);
    }

    /// <summary>
    /// GetSkillFactor must contain exactly one Clamp01 call, and that call is swapped for
    /// SignedFactor.
    /// </summary>
    private static IEnumerable<CodeInstruction> SignedFactorTranspiler(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
        => Replace(source, __originalMethod, Clamp01, nameof(SignedFactor), 1);

    /// <summary>
    /// GetRandomSkillFactor must contain two Lerp calls and GetRandomSkillRange one; in both, only
    /// the first Lerp is redirected to ExtendLerp.
    /// </summary>
    private static IEnumerable<CodeInstruction> FirstLerp(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
        => Replace(source, __originalMethod, Lerp, nameof(ExtendLerp), __originalMethod.Name == nameof(Skills.GetRandomSkillFactor) ? 2 : 1, 1);

    /// <summary>
    /// Used for the swimming, dodge, stealth, draw, loading, riding and attack methods; exactly one
    /// Lerp is expected after the first skill call.
    /// </summary>
    private static IEnumerable<CodeInstruction> SkillLerp(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
        => ReplaceAfterSkill(source, __originalMethod, nameof(ExtendLerp), 1);

    private static IEnumerable<CodeInstruction> RunLerp(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
        => ReplaceAfterSkill(source, __originalMethod, nameof(RunCost), 1);

    private static IEnumerable<CodeInstruction> ResourceCostTranspiler(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
        => InsertAfterFactor(source, __originalMethod, nameof(DiscountResource));

    private static IEnumerable<CodeInstruction> BuildCostTranspiler(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
        => InsertAfterFactor(source, __originalMethod, nameof(DiscountBuilding));

    /// <summary>
    /// OnJump must contain exactly one UseStamina call. Its opcode becomes Call because the hook is
    /// static and takes the character as an ordinary argument.
    /// </summary>
    private static IEnumerable<CodeInstruction> JumpSpendTranspiler(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
    {
        var code = source.ToList();
        var calls = code.Where(i => i.Calls(UseStamina)).ToArray();
        if (calls.Length != 1) { Unexpected(__originalMethod, nameof(SpendJumpStamina)); return code; }
        calls[0].opcode = OpCodes.Call;
        calls[0].operand = Hook(nameof(SpendJumpStamina));
        return code;
    }

    /// <summary>
    /// Matches ldarg.0, then ldfld m_jumpStaminaUsage, then a HaveStamina call, and needs exactly
    /// two such sites. At the first site, a Dup after ldarg.0 keeps a copy of the character under
    /// the loaded cost. The first insert shifts ldfld down by one, so the second insert at +2 lands
    /// right after it. DiscountJump then consumes both values and leaves the discounted cost for
    /// HaveStamina. The second site stays unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> JumpCheckTranspiler(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
    {
        var code = source.ToList();
        var haveStamina = typeof(Character).GetMethod(nameof(Character.HaveStamina), new[] { typeof(float) })!;
        var indices = Enumerable.Range(1, code.Count - 2).Where(i => code[i - 1].opcode == OpCodes.Ldarg_0 && code[i].opcode == OpCodes.Ldfld && Equals(code[i].operand, JumpCost) && code[i + 1].Calls(haveStamina)).ToArray();
        if (indices.Length != 2) { Unexpected(__originalMethod, nameof(DiscountJump)); return code; }
        code.Insert(indices[0], new CodeInstruction(OpCodes.Dup));
        code.Insert(indices[0] + 2, new CodeInstruction(OpCodes.Call, Hook(nameof(DiscountJump))));
        return code;
    }

    private static IEnumerable<CodeInstruction> HarvestLerp(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
        => ReplaceAfterSkill(source, __originalMethod, nameof(Harvest), 1);

    /// <summary>
    /// FishingFloat.FixedUpdate must contain three Lerp calls after the skill call, and all three
    /// are routed through Fish.
    /// </summary>
    private static IEnumerable<CodeInstruction> FishingLerp(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
        => ReplaceAfterSkill(source, __originalMethod, nameof(Fish), 3);

    /// <summary>
    /// Two independent rewrites in sequence: the single Lerp after the skill call, then the
    /// method's only Mathf.Pow, so that a negative base keeps its sign.
    /// </summary>
    private static IEnumerable<CodeInstruction> SneakLerp(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
    {
        var code = ReplaceAfterSkill(source, __originalMethod, nameof(ExtendLerp), 1);
        return Replace(code, __originalMethod, Pow, nameof(SignedPower), 1);
    }

    /// <summary>
    /// Only the operand changes, so each hook must take the same arguments as the call it replaces.
    /// If the number of matches differs from expected, nothing changes and a warning goes out.
    /// Otherwise the first count matches are redirected, or all of them when count is 0; for
    /// example, expected 2 and count 1 redirects the first of two.
    /// </summary>
    private static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> source, MethodBase original,
        MethodInfo call, string hook, int expected, int count = 0)
    {
        var code = source.ToList();
        var matches = code.Where(i => i.Calls(call)).ToArray();
        if (matches.Length == expected)
            foreach (var instruction in matches.Take(count == 0 ? expected : count)) instruction.operand = Hook(hook);
        else Unexpected(original, hook);
        return code;
    }

    /// <summary>
    /// The skill call is recognised by name and declaring type rather than by exact MethodInfo, so
    /// GetSkillFactor on Skills or Character and GetRiderSkill on Sadle all count. Only Lerp calls
    /// after the first such call are considered. Without a skill call the match list is empty, and
    /// since count is at least 1 the method is left unchanged with a warning.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceAfterSkill(IEnumerable<CodeInstruction> source, MethodBase original, string hook, int count)
    {
        var code = source.ToList();
        var skillIndex = code.FindIndex(i => i.operand is MethodInfo method &&
            (method.Name == nameof(Skills.GetSkillFactor) || method.Name == "GetRiderSkill") &&
            (method.DeclaringType == typeof(Skills) || method.DeclaringType == typeof(Character) || method.DeclaringType == typeof(Sadle)));
        var matches = skillIndex < 0 ? Array.Empty<CodeInstruction>() : code.Skip(skillIndex + 1).Where(i => i.Calls(Lerp)).ToArray();
        if (matches.Length == count)
            foreach (var instruction in matches) instruction.operand = Hook(hook);
        else Unexpected(original, hook);
        return code;
    }

    /// <summary>
    /// Requires exactly one Character.GetSkillFactor(SkillType) call and inserts the hook right
    /// after it; the hook pops the factor and pushes its replacement.
    /// </summary>
    private static IEnumerable<CodeInstruction> InsertAfterFactor(IEnumerable<CodeInstruction> source, MethodBase original, string hook)
    {
        var code = source.ToList();
        var factor = typeof(Character).GetMethod(nameof(Character.GetSkillFactor), new[] { typeof(Skills.SkillType) })!;
        var matches = code.Where(i => i.Calls(factor)).ToArray();
        if (matches.Length == 1)
            code.Insert(code.IndexOf(matches[0]) + 1, new CodeInstruction(OpCodes.Call, Hook(hook)));
        else Unexpected(original, hook);
        return code;
    }

    /// <summary>
    /// Looks for an instruction whose operand is m_copySkillToRandomFactor, directly followed by
    /// mul and add, and needs exactly one hit. The add becomes a call to AddSummonFactor, which
    /// takes the same two stack values: the baseline and coefficient × factor. The index range ends
    /// three short of the list end, so i + 2 stays in bounds.
    /// </summary>
    private static IEnumerable<CodeInstruction> SummonTranspiler(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
    {
        var code = source.ToList();
        var indices = Enumerable.Range(1, Math.Max(0, code.Count - 3)).Where(i =>
            Equals(code[i].operand, SummonCoefficient) && code[i + 1].opcode == OpCodes.Mul && code[i + 2].opcode == OpCodes.Add).ToArray();
        if (indices.Length == 1) { code[indices[0] + 2].opcode = OpCodes.Call; code[indices[0] + 2].operand = Hook(nameof(AddSummonFactor)); }
        else Unexpected(__originalMethod, nameof(AddSummonFactor));
        return code;
    }


    /// <summary>
    /// The restore method's single Clamp is replaced, so a stored level survives outside the old
    /// bounds; only a non-finite value is reset to 0.
    /// </summary>
    private static IEnumerable<CodeInstruction> ExtraSkillsRestore(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
        => Replace(source, __originalMethod, Clamp, nameof(KeepStoredLevel), 1);

    private static IEnumerable<CodeInstruction> ExtraSkillsCheat(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
        => GameSkillPatches.ReplaceCheatClamp(source, __originalMethod);

    /// <summary>
    /// All four Clamp calls in GetLevel are redirected. With ExtendFactors on, the upper bound
    /// becomes 100 × FactorCap (300 for a cap of 3), while the lower bound is kept.
    /// </summary>
    private static IEnumerable<CodeInstruction> ExtraSkillsLevel(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
        => Replace(source, __originalMethod, Clamp, nameof(ExtraSkillLevel), 4);

    /// <summary>
    /// Both SignedFactor overloads must contain one Clamp call; its bounds are dropped and the
    /// value goes through SignedFactor instead.
    /// </summary>
    private static IEnumerable<CodeInstruction> ExtraSkillsFactor(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
        => Replace(source, __originalMethod, Clamp, nameof(ExtraSkillFactor), 1);

    private static float KeepStoredLevel(float value, float previousMin, float previousMax)
        => !SkillProgression.Finite(value) ? 0f : value;

    private static float ExtraSkillLevel(float value, float minimum, float maximum)
        => Mathf.Clamp(value, minimum, Policy.ExtendFactors ? 100f * Policy.FactorCap : maximum);

    private static float ExtraSkillFactor(float value, float minimum, float maximum)
        => SignedFactor(value);
    /// <summary>
    /// Resolves a hook by name among this class's non-public static methods.
    /// </summary>
    private static MethodInfo? Hook(string name) => typeof(SkillEffects).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
    /// <summary>
    /// The warning is sent through the plugin instance when one exists; if there is none, nothing
    /// is reported.
    /// </summary>
    private static void Unexpected(MethodBase original, string hook)
        => VeldeVia.Instance?.AdminWarn($"Skill effect {hook} did not match {original.DeclaringType?.Name}.{original.Name}.");

    /// <summary>
    /// Declared by attribute rather than in Install. When ExtendFactors is on, the postfix shifts
    /// the two by-ref range values by the same bonus, so their difference is unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Skills), nameof(Skills.GetRandomSkillRange))]
    private static class DamageRangePatch
    {
        private static void Postfix(Skills __instance, ref float __0, ref float __1, Skills.SkillType __2)
        {
            if (!Policy.ExtendFactors) return;
            var adjustment = SkillProgression.ExtendedDamageBonus(__instance.GetSkillFactor(__2));
            __0 += adjustment;
            __1 += adjustment;
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.GetRandomSkillFactor))]
    private static class DamageRollPatch
    {
        /// <summary>
        /// Adds the bonus to the value the original body returned.
        /// </summary>
        private static void Postfix(Skills __instance, Skills.SkillType __0, ref float __result)
        {
            if (Policy.ExtendFactors)
                __result += SkillProgression.ExtendedDamageBonus(__instance.GetSkillFactor(__0));
        }
    }
}
