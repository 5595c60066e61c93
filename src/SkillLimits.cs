/*
 * Value types for death-loss settings, the record of one loss calculation, and level clamping.
 * PositiveDeathCurve resolves its endpoints against a per-difficulty table, where -1 means not
 * overridden, and Valid checks that both the standard and legendary curves resolve to ordered
 * endpoints. SkillLimits.Clamp turns non-finite levels into 0 before clamping.
 */
using System;

namespace Dordetor.LegendarySkills;

internal readonly struct PositiveDeathCurve
{
    /// <summary>
    /// Tiered, exponent 1, both endpoints taken from the difficulty table, tier protection off.
    /// </summary>
    internal static readonly PositiveDeathCurve Default = new(true, 1f, -1f, -1f, false);

    internal readonly bool Tiered;
    internal readonly float Exponent, Minimum, Maximum;
    internal readonly bool ProtectTiers;

    internal PositiveDeathCurve(bool tiered, float exponent, float minimum, float maximum, bool protectTiers)
    {
        Tiered = tiered; Exponent = exponent; Minimum = minimum; Maximum = maximum; ProtectTiers = protectTiers;
    }

    /// <summary>
    /// A -1 in Minimum or Maximum selects the table value for the given difficulty, and any
    /// unlisted difficulty falls back to (0.50, 2.50). For example, Minimum 0.4 and Maximum -1
    /// under Harsh give (0.4, 3.00).
    /// </summary>
    internal (float Minimum, float Maximum) Endpoints(SkillLossCurve difficulty)
    {
        var (minimum, maximum) = difficulty switch
        {
            SkillLossCurve.VeryForgiving => (0.20f, 1.00f),
            SkillLossCurve.Forgiving => (0.35f, 2.00f),
            SkillLossCurve.Harsh => (0.75f, 3.00f),
            SkillLossCurve.VeryHarsh => (1.00f, 5.00f),
            _ => (0.50f, 2.50f)
        };
        return (Minimum == -1 ? minimum : Minimum, Maximum == -1 ? maximum : Maximum);
    }

    /// <summary>
    /// Exponent must lie in 0.5..2.5, and each override must be -1 or a finite non-negative number.
    /// Both resolved ranges also need maximum ≥ minimum: Maximum 0.3 under Harsh resolves to (0.75,
    /// 0.3) and fails.
    /// </summary>
    internal bool Valid(SkillLossCurve standard, SkillLossCurve legendary)
    {
        if (Exponent is not (>= 0.5f and <= 2.5f) || !ValidOverride(Minimum) || !ValidOverride(Maximum)) return false;
        var s = Endpoints(standard);
        var l = Endpoints(legendary);
        return s.Maximum >= s.Minimum && l.Maximum >= l.Minimum;
    }

    private static bool ValidOverride(float value) => value == -1 || value >= 0 && SkillProgression.Finite(value);
}

/// <summary>
/// Immutable record of one death-loss computation: the levels before and after, the inputs used,
/// and flags set by the caller, each defaulting to false.
/// </summary>
internal readonly struct SkillDeathLoss
{
    internal readonly float Raw, After, CalculationLevel, Minimum, Maximum, Exponent, BandMultiplier;
    internal readonly double WorldMultiplier, PotentialLoss;
    internal readonly SkillLossCurve Difficulty;
    internal readonly bool Grace, TierProtected, ZeroProtected, God, Vanilla;
    /// <summary>
    /// Subtracts in double so the difference is not rounded back to float precision; raw 50 and
    /// after 45.5 give 4.5.
    /// </summary>
    internal double ActualLoss => (double)Raw - After;

    internal SkillDeathLoss(float raw, float after, float calculationLevel, float minimum, float maximum, float exponent,
        float bandMultiplier, double worldMultiplier, double potentialLoss, SkillLossCurve difficulty,
        bool grace = false, bool tierProtected = false, bool zeroProtected = false, bool god = false, bool vanilla = false)
    {
        Raw = raw; After = after; CalculationLevel = calculationLevel; Minimum = minimum; Maximum = maximum;
        Exponent = exponent; BandMultiplier = bandMultiplier; WorldMultiplier = worldMultiplier;
        PotentialLoss = potentialLoss; Difficulty = difficulty;
        Grace = grace; TierProtected = tierProtected; ZeroProtected = zeroProtected; God = god; Vanilla = vanilla;
    }
}

internal readonly struct SkillLimits
{
    internal readonly float Minimum, Maximum;
    internal SkillLimits(float minimum, float maximum) { Minimum = minimum; Maximum = maximum; }
    /// <summary>
    /// NaN or infinity becomes 0, and any other level is clamped; if Minimum exceeds Maximum, the
    /// outer Max returns Minimum.
    /// </summary>
    internal float Clamp(float level) => !SkillProgression.Finite(level) ? 0 : Math.Max(Minimum, Math.Min(Maximum, level));
}
