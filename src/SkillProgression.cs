/*
 * Computes skill level rules: per-skill bounds, the XP each level costs, how earned XP moves level
 * and progress, death losses, tier-and-star display, and effect factors derived from level.
 * SkillProgression takes a fixed configuration at construction and never changes it afterward;
 * results come back through return values or ref/out parameters. Most methods go through
 * Limits(id), so per-skill overrides and the god-level cap apply the same way everywhere.
 * Band(level) picks one of three SkillBand parameter sets, which Required, Earn and DeathLoss then
 * read. TryParseLimits builds the per-skill dictionary that the constructor expects from text.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Bootstrap;
using System;
using UnityEngine.UI;
using TMPro;

namespace Dordetor.LegendarySkills
{
    /// <summary>
    /// Immutable parameters for one level range: XP gain multiplier, cost and exponent for the XP
    /// each level requires, and death-loss values with their curve.
    /// </summary>
    internal readonly struct SkillBand
    {
        internal readonly float Gain, Cost, Exponent, Loss, MinimumLoss;
        internal readonly SkillLossCurve Curve;
        internal SkillBand(float gain, float cost, float exponent, float loss, float minimumLoss,
            SkillLossCurve curve = SkillLossCurve.Normal)
        {
            Gain = gain;
            Cost = cost;
            Exponent = exponent;
            Loss = loss;
            MinimumLoss = minimumLoss;
            Curve = curve;
        }
    }

    internal sealed class SkillProgression
    {
        internal const float AbsoluteLimit = 500f;
        /// <summary>
        /// Each 100 levels form one tier; display shows the level within the tier plus a star
        /// count.
        /// </summary>
        private const int LevelsPerTier = 100;
        internal const int MaximumTier = 5;
        /// <summary>
        /// A death factor equal to this gives a world multiplier of 1; a factor of 0.1 gives 2.
        /// </summary>
        internal const float ReferenceDeathFactor = 0.05f;
        internal const float MaximumFactor = 5f;
        internal readonly SkillLimits DefaultLimits;
        internal readonly SkillBand Negative, Standard, Extended;
        internal readonly PositiveDeathCurve PositiveDeath;
        internal readonly bool CrossZero, ProtectZero, NoNegativeCredit;
        internal readonly bool ExtendFactors, VanillaLoss, NegativeSkills;
        internal readonly int GraceMinutes, GodLevel;
        internal readonly float ZeroBand;
        internal readonly float NegativeEffect, FactorCap;
        internal readonly float HarvestFloor, FishingFloor, SummonFloor, ShieldFloor;
        internal readonly float CraftingBonusPerLevel;
        internal readonly float CriticalChancePerLevel;
        internal readonly float FreeCastChancePerLevel;
        internal readonly string CapOverrides;
        /// <summary>
        /// Keyed by skill id; ids missing here fall back to DefaultLimits.
        /// </summary>
        private readonly Dictionary<int, SkillLimits> limits;

        internal SkillProgression(SkillLimits defaultLimits, SkillBand negative, SkillBand standard,
            SkillBand extended, bool crossZero,
            bool protectZero, bool noNegativeCredit, float zeroBand, float negativeEffect, bool extendFactors, float factorCap,
            float harvestFloor, float fishingFloor, float summonFloor, float shieldFloor, string capOverrides,
            Dictionary<int, SkillLimits> limits, bool vanillaLoss = false,
            int graceMinutes = 60, bool negativeSkills = true, int godLevel = 500,
            float craftingBonusPerLevel = 0.1f, float criticalChancePerLevel = 0.1f, float freeCastChancePerLevel = 0.1f,
            PositiveDeathCurve? positiveDeath = null)
        {
            NegativeSkills = negativeSkills;
            // With negative skills off, the default minimum is forced to 0 and the maximum is
            // kept.
            DefaultLimits = negativeSkills ? defaultLimits : new SkillLimits(0f, defaultLimits.Maximum);
            Negative = negative;
            Standard = standard;
            Extended = extended;
            PositiveDeath = positiveDeath ?? PositiveDeathCurve.Default;
            // Crossing zero is only possible while negative skills are enabled.
            CrossZero = negativeSkills && crossZero;
            ProtectZero = protectZero;
            NoNegativeCredit = noNegativeCredit;
            ZeroBand = zeroBand;
            NegativeEffect = negativeSkills ? negativeEffect : 0f;
            ExtendFactors = extendFactors;
            FactorCap = factorCap;
            HarvestFloor = harvestFloor;
            FishingFloor = fishingFloor;
            SummonFloor = summonFloor;
            ShieldFloor = shieldFloor;
            CapOverrides = capOverrides;
            this.limits = limits;
            VanillaLoss = vanillaLoss;
            GraceMinutes = graceMinutes;
            GodLevel = godLevel;
            CraftingBonusPerLevel = craftingBonusPerLevel;
            CriticalChancePerLevel = criticalChancePerLevel;
            FreeCastChancePerLevel = freeCastChancePerLevel;
        }

        internal SkillLimits Limits(int id)
        {
            if (!this.limits.TryGetValue(id, out SkillLimits l)) l = DefaultLimits;
            // Limits are rebuilt on every call. The minimum becomes 0 without negative skills, and
            // a positive GodLevel caps the maximum: GodLevel 500 with an override maximum of 300
            // stays at 300.
            return new SkillLimits(NegativeSkills ? l.Minimum : 0f,
                GodLevel > 0 ? Math.Min(GodLevel, l.Maximum) : l.Maximum);
        }

        internal bool IsGodRank(int id, float rawLevel)
        {
            // A skill whose effective maximum is below GodLevel can never reach god rank, even
            // when its raw level is high enough.
            return GodLevel > 0 && Finite(rawLevel) && rawLevel >= GodLevel
                && Limits(id).Maximum == GodLevel;
        }

        internal SkillBand Band(float level)
        {
            // Exactly 100 falls in Extended; DeathLoss treats that value as Standard.
            if (level < 0f) return Negative;
            return level < 100f ? Standard : Extended;
        }

        internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        // xp necessary to go from this level to the next one
        internal float Required(float level)
        {
            SkillBand band = Band(level);
            // r is the whole step being crossed: level 3.4 gives 4, level -2.5 gives 3, level 0
            // gives 1.
            double r = level < 0f ? Math.Ceiling(-level) : Math.Floor(level + 1f);
            // With cost 10 and exponent 2 at level 3.4: r = 4, so 10 * (0.5 * 16 + 0.5) = 85.
            return (float)(band.Cost * (0.5 * Math.Pow(Math.Max(1.0, r), band.Exponent) + 0.5));
        }

        // The level the next completed action reaches.
        private static float NextLevel(float level, SkillLimits limits)
        {
            // The next whole level, but never past the maximum: level 4.7 with maximum 4.9 gives
            // 4.9.
            return Math.Min(limits.Maximum, (float)Math.Floor(level) + 1f);
        }

        internal float LevelWithProgress(int id, float rawLevel, float progress)
        {
            SkillLimits limits = Limits(id);
            float level = limits.Clamp(rawLevel);
            // Zero, negative, NaN or infinite progress, or a level already at its cap, returns the
            // clamped level unchanged.
            if (!(progress > 0f) || !Finite(progress) || level >= limits.Maximum) return level;
            float next = NextLevel(level, limits);
            float result = level + progress / Required(level);
            // Progress alone never shows a level-up: at level 3 needing 85, progress 100 would
            // give 4.18, so 3.9999 is returned instead.
            return result < next ? result : Math.Max(level, next - 0.0001f);
        }

        internal float ProgressFraction(int id, float rawLevel, float progress)
        {
            if (rawLevel >= Limits(id).Maximum) return 1f;
            float level = LevelWithProgress(id, rawLevel, progress);
            return level - (float)Math.Floor(level);
        }

        internal static (int Level, int Stars) DisplayLevel(float rawLevel)
        {
            int total = (int)Math.Floor(rawLevel);
            if (total <= LevelsPerTier) return (total, 0);
            // Exact tier multiples show 100 in the previous tier: 200 gives (100, 1), and 250
            // gives (50, 2).
            int stars = (total - 1) / LevelsPerTier;
            return (total - stars * LevelsPerTier, stars);
        }

        internal (int Level, int Stars) DisplayLevel(int id, float rawLevel)
        {
            if (!IsGodRank(id, rawLevel)) return DisplayLevel(rawLevel);
            // God rank is shown as GodLevel with the full star count instead of being split into
            // tiers.
            return (GodLevel, MaximumTier);
        }

        internal static float TierProgress(float rawLevel, float maximum, int stars)
        {
            float start = stars * LevelsPerTier;
            // The span shrinks when the maximum falls inside the tier: maximum 250 with 2 stars
            // gives start 200 and span 50, so raw 225 gives 0.5.
            float span = Math.Min(LevelsPerTier, maximum - start);
            return !(span > 0f) ? 0f : Math.Max(0f, Math.Min(1f, (rawLevel - start) / span));
        }

        // Earns into (level, progress): the bar fills action by action like the vanilla game's.
        internal bool Earn(int id, ref float level, ref float progress, float xp)
        {
            // Rejects zero, negative, NaN and infinite XP.
            if (!(xp > 0f) || !Finite(xp)) return false;
            SkillLimits limits = Limits(id);
            float starting = limits.Clamp(level);
            // If clamping moved the level, the stored progress no longer belongs to it and is
            // discarded.
            if (starting != level) progress = 0f;
            level = starting;
            if (level >= limits.Maximum)
            {
                progress = 0f;
                return false;
            }
            // bank holds progress in the units of Required; remaining holds unspent XP, and each
            // XP point is worth gain units of progress.
            double bank = Finite(progress) ? Math.Max(0.0, progress) : 0.0;
            double remaining = xp;
            bool leveled = false;
            while (level < limits.Maximum)
            {
                float gain = Band(level).Gain;
                // A band with no positive gain stops all earning at that level.
                if (!(gain > 0f)) break;
                float next = NextLevel(level, limits);
                // The amount needed to reach the next level is scaled by the fraction of the level
                // still left: at level 3.5 with Required 85, the edge is 42.5.
                float edge = Required(level) * (next - level);
                if (bank > edge)
                {
                    // Stored progress beyond the edge is converted back to XP at the current gain
                    // so that it carries forward.
                    remaining += (bank - edge) / gain;
                    bank = edge;
                }
                double toNext = Math.Max(0.0, edge - bank) / gain;
                // Example: level 3, gain 2, XP 50. Reaching 4 takes 85 / 2 = 42.5 XP, leaving 7.5
                // XP. At level 4, Required is 130, so 7.5 * 2 = 15 is banked and the loop stops
                // here.
                if (remaining < toNext)
                {
                    bank += remaining * gain;
                    break;
                }
                remaining -= toNext;
                bank = 0.0;
                level = next;
                leveled = true;
                if (remaining <= 0.0) break;
            }
            // A skill at its cap keeps no progress.
            progress = level >= limits.Maximum ? 0f : (float)bank;
            return leveled;
        }

        /// <summary>
        /// Convenience form of DeathLoss that returns only the resulting level and whether grace
        /// was applied.
        /// </summary>
        internal float AfterDeath(int id, float currentLevel, float factor, long now, long lastGrace,
            out bool protectedLevel)
        {
            SkillDeathLoss loss = DeathLoss(id, currentLevel, factor, now, lastGrace);
            protectedLevel = loss.Grace;
            return loss.After;
        }

        internal SkillDeathLoss DeathLoss(int id, float level, float factor, long now, long lastGrace)
        {
            SkillBand loss = level == 100f ? Standard : Band(level);
            bool positive = level > 0f;
            // With tiered positive loss, the curve uses the level within its tier: 250 gives 50,
            // and 200 gives 0.
            float endpointLevel = positive && PositiveDeath.Tiered ? level % LevelsPerTier : level;
            float minimum, maximum;
            if (positive)
            {
                (minimum, maximum) = PositiveDeath.Endpoints(loss.Curve);
            }
            else
            {
                // Non-positive levels use only the band minimum; the NaN maximum is never read on
                // that path.
                minimum = loss.MinimumLoss;
                maximum = float.NaN;
            }
            // An invalid or non-positive factor gives a world multiplier of 0, which means no
            // loss.
            double world = factor > 0f && Finite(factor) ? factor / (double)ReferenceDeathFactor : 0d;
            double potential = PotentialDeathLoss(level, endpointLevel, minimum, maximum, loss, factor, world);
            bool godRank = IsGodRank(id, level);
            // ProtectZero spares any level in [0, 1) from loss.
            bool zero = ProtectZero && level >= 0f && level < 1f && potential > 0d;
            float after = level;
            bool skillCap = false;
            bool grace = false;
            if (!godRank && !zero && potential > 0d)
            {
                SkillLimits limits = Limits(id);
                double next = level - potential;
                // Without CrossZero, a level at or above zero stops at 0.
                if (!CrossZero && level >= 0f) next = Math.Max(0d, next);
                if (positive && PositiveDeath.Tiered && PositiveDeath.ProtectTiers)
                {
                    // Loss cannot go below the start of the current tier (250 stops at 200);
                    // skillCap records that this floor cut the loss.
                    float floor = (float)Math.Floor(level / (double)LevelsPerTier) * LevelsPerTier;
                    skillCap = next < floor;
                    next = Math.Max(floor, next);
                }
                // The result stays within the skill's limits and never rises above the starting
                // level.
                after = Math.Min(level, (float)Math.Max(limits.Minimum,
                    Math.Min(limits.Maximum, next)));
            }
            float wholeLevel = (float)Math.Floor(level);
            // Grace keeps the whole level and drops only the fraction. It needs a positive now,
            // and either no earlier grace or at least GraceMinutes * 60 units of now since the
            // last one; a now earlier than lastGrace gives none.
            if (after < wholeLevel && GraceMinutes > 0 && now > 0
                && (lastGrace <= 0 || (now >= lastGrace && now - lastGrace >= GraceMinutes * 60L)))
            {
                grace = true;
                after = wholeLevel;
            }
            return new SkillDeathLoss(level, after, endpointLevel, minimum, maximum,
                positive ? PositiveDeath.Exponent : float.NaN,
                loss.Loss, world, potential, loss.Curve, grace, skillCap, zero, godRank, false);
        }

        private double PotentialDeathLoss(float level, float calculationLevel, float minimum,
            float maximum, SkillBand band, float factor, double world)
        {
            // A zero world multiplier or a non-finite level means no loss.
            if (world == 0d || !Finite(level)) return 0d;
            float percentage = factor * band.Loss;
            double amount;
            if (level > 0f)
            {
                // The tier position over 99, capped at 1, interpolates from minimum to maximum:
                // with minimum 1, maximum 5, exponent 1 and calculation level 49.5, the loss is 3
                // * world * Loss.
                double ratio = Math.Min(1d, calculationLevel / (double)(LevelsPerTier - 1));
                amount = (minimum + ((double)maximum - minimum) * Math.Pow(
                    ratio, PositiveDeath.Exponent)) * world * band.Loss;
            }
            else
            {
                // Negative levels lose in proportion to their depth, factor, band Loss and curve
                // weight, but never less than the band's minimum loss.
                float weight = NegativeLossWeight(level, band.Curve);
                amount = Math.Max(Math.Abs(level) * percentage * weight,
                    band.MinimumLoss);
            }
            // Near zero with CrossZero, the loss is raised to at least Negative.MinimumLoss or
            // ZeroBand * percentage so that the level can cross into negatives.
            if (CrossZero && level >= 0f && level <= ZeroBand && percentage > 0f
                && (level == 0f || amount > 0d))
                amount = Math.Max(amount, Math.Max(Negative.MinimumLoss, ZeroBand * percentage));
            return amount;
        }

        internal SkillDeathLoss VanillaDeathLoss(int id, float level, float progress, float factor)
        {
            // before includes stored progress, so that progress is lost too.
            float before = LevelWithProgress(id, level, progress);
            bool locked = IsGodRank(id, level);
            double world = factor > 0f && Finite(factor) ? factor / (double)ReferenceDeathFactor : 0.0;
            // The stored level loses a factor-sized fraction: level 40 with factor 0.05 becomes
            // 38. God rank or a zero world keeps before.
            float after = world > 0d && !locked ? Math.Min(level, level - level * factor) : before;
            if (!NegativeSkills && world > 0d && !locked)
                after = Math.Min(before, Limits(id).Clamp(after));
            // Potential loss is measured from before, so it includes the lost progress.
            return new SkillDeathLoss(before, Math.Min(before, after), level,
                float.NaN, float.NaN, float.NaN, 1f, world,
                world > 0d ? Math.Max(0d, (double)before - Math.Min(level, level - level * factor)) : 0d,
                SkillLossCurve.VeryForgiving, false, false, false, locked, true);
        }

        private static float NegativeLossWeight(float level, SkillLossCurve curve)
        {
            double minimum, exponent;
            switch (curve)
            {
                case SkillLossCurve.VeryForgiving: (minimum, exponent) = (0.4, 1.3); break;
                case SkillLossCurve.Forgiving: (minimum, exponent) = (0.7, 1.1); break;
                case SkillLossCurve.Harsh: (minimum, exponent) = (1.25, 0.5); break;
                case SkillLossCurve.VeryHarsh: (minimum, exponent) = (1.55, 0.2); break;
                default: (minimum, exponent) = (1.0, 0.95); break;
            }
            double ratio = Math.Abs(level) / 100.0;
            // Beyond 100, the ratio compresses toward 1.18: -200 gives 1.09.
            if (ratio > 1.0) ratio = 1.0 + 0.18 * (1.0 - 1.0 / ratio);
            // With the Normal curve at -50: 1.0 * 0.5^0.95, about 0.518.
            return (float)(minimum * Math.Pow(ratio, exponent));
        }

        // Value applied by the vanilla effect formulas.
        internal float Factor(float level)
        {
            if (!Finite(level)) return 0f;
            // A negative level scales by NegativeEffect percent and never goes below -1: -50 with
            // NegativeEffect 50 gives -0.25.
            if (level < 0f) return Math.Max(-1f, level * (NegativeEffect / 100f));
            // A positive level is level/100, capped at 1, or at FactorCap when ExtendFactors is
            // set: 250 gives 2.5 if the cap allows.
            return Math.Min(ExtendFactors ? FactorCap : 1f, level / 100f);
        }

        internal static float ExtendedFraction(float factor)
        {
            // Maps factor 1..5 onto 0..1: factor 3 gives 0.5.
            return Math.Max(0f, Math.Min(1f, (factor - 1f) / 4f));
        }

        internal static float ExtendedDamageBonus(float factor)
        {
            return 2.4f * ExtendedFraction(factor);
        }

        internal static float RunStaminaMultiplier(float factor)
        {
            // Up to factor 1 the cost falls linearly to 0.5; beyond that it continues down to 0.05
            // at factor 5.
            return factor <= 1f ? 1f - 0.5f * factor : 0.5f - 0.45f * ExtendedFraction(factor);
        }

        internal static float JumpStaminaMultiplier(float factor)
        {
            // Unchanged at factor 1 or below, falling to 0.1 at factor 5.
            return 1f - 0.9f * ExtendedFraction(factor);
        }

        internal static float CostDiscountFactor(float factor, float vanillaDiscount)
        {
            // At factor 5 this gives 0.95 / vanillaDiscount, so its product with vanillaDiscount
            // is 0.95.
            return factor <= 1f
                ? factor
                : 1f + (0.95f / vanillaDiscount - 1f) * ExtendedFraction(factor);
        }

        // Linear in the whole skill levels above 100, capped at 100%.
        // The bonus parameters are percentage points, not fractions.
        internal float LegendaryChance(int id, float rawLevel, float percentagePointsPerLevel)
        {
            // Raw level 137.6 at 0.1 points per level: 37 levels above 100, so 0.037.
            double above = Math.Max(0d, Math.Floor(Limits(id).Clamp(rawLevel)) - 100d);
            return (float)Math.Min(1d, above * percentagePointsPerLevel / 100d);
        }

        internal static bool TryParseLimits(string text, Func<string, int?> parseId,
            out Dictionary<int, SkillLimits> parsed)
        {
            parsed = new Dictionary<int, SkillLimits>();
            // Empty or whitespace text succeeds with no overrides.
            if (string.IsNullOrWhiteSpace(text)) return true;
            if (text.Length > 4096) return false;
            // Entries have the form "id=min,max" separated by ';'. Any bad entry fails the whole
            // parse, leaving earlier entries in parsed.
            foreach (string entry in text.Split(new[] { ';' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = entry.IndexOf('=');
                // A missing '=' or an empty id part is rejected.
                if (separator <= 0) return false;
                int? id = parseId(entry.Substring(0, separator).Trim());
                string[] bounds = entry.Substring(separator + 1).Split(',');
                // Requires a positive, unique id, exactly two invariant-culture floats, at most
                // 128 entries, a minimum in [-500, 0] and a maximum in [1, 500]; NaN fails the
                // negated comparisons.
                if (!id.HasValue || id.Value <= 0
                    || parsed.ContainsKey(id.Value) || bounds.Length != 2 || parsed.Count >= 128
                    || !float.TryParse(bounds[0],
                           System.Globalization.NumberStyles.Float,
                           System.Globalization.CultureInfo.InvariantCulture,
                           out float minimum)
                    || !float.TryParse(bounds[1],
                           System.Globalization.NumberStyles.Float,
                           System.Globalization.CultureInfo.InvariantCulture,
                           out float maximum)
                    || !(minimum >= -AbsoluteLimit) || !(minimum <= 0f)
                    || !(maximum >= 1f) || !(maximum <= AbsoluteLimit)) return false;
                parsed.Add(id.Value, new SkillLimits(minimum, maximum));
            }
            return true;
        }
    }
}
