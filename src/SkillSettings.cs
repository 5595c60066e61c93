/*
 * Binds the plugin's config entries for limits, progression bands, death loss and effects, and
 * turns their current values into a SkillProgression policy. The constructor binds every entry and
 * then applies any imported text over it, such as Import gathers from earlier providers' files on
 * a first run. ReadLocal builds the policy, warning and falling back to defaults for invalid cap
 * overrides or death curve. Write and ReadRemote carry the same policy through a ZPackage in one
 * fixed field order, so the two must change together; ReadRemote throws where ReadLocal would fall
 * back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace Dordetor.LegendarySkills;

/// <summary>
/// The plugin's settings in sections 1 to 4, the policy built from them and its wire form for the
/// host-to-client sync.
/// </summary>
internal sealed class SkillSettings
{
    /// <summary>
    /// Section names are part of each entry's identity, as in the config command's [section] key
    /// form; renaming one leaves values saved under the old name unmatched.
    /// </summary>
    private const string LimitsSection = "1 - Limits", ProgressionSection = "2 - Progression",
        DeathSection = "3 - Death Loss", EffectsSection = "4 - Effects and Bonuses";
    /// <summary>The earlier skill providers whose settings seed a new config file.</summary>
    private static readonly string[] Previous = { VeldeVia.PreviousExpanded, VeldeVia.PreviousDordetor };

    /// <summary>A band's gain and cost settings in 2 - Progression and its loss settings in 3 - Death Loss.</summary>
    private sealed class Band
    {
        /// <summary>
        /// Bound entries, read live each time Read runs.
        /// </summary>
        internal ConfigEntry<float> Gain, Cost, Exponent, Loss, MinimumLoss;
        internal ConfigEntry<SkillLossCurve> Curve;
        /// <summary>
        /// A snapshot of the six values; later changes to the entries do not reach a SkillBand
        /// already read.
        /// </summary>
        internal SkillBand Read() => new SkillBand(Gain.Value, Cost.Value, Exponent.Value, Loss.Value, MinimumLoss.Value, Curve.Value);
    }

    private readonly Action<string> warn;
    /// <summary>
    /// Every entry N and B bind, in bind order; the import loop walks it to reach all of them.
    /// </summary>
    private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
    private readonly Band negative, standard, extended;
    private readonly ConfigEntry<float> minimum, maximum, zeroBand, curveExponent, curveMinimum, curveMaximum;
    private readonly ConfigEntry<float> negativeEffect, factorCap, harvestFloor, fishingFloor, summonFloor, shieldFloor;
    private readonly ConfigEntry<float> criticalChance, freeCastChance, craftingBonus;
    private readonly ConfigEntry<int> graceMinutes, godLevel;
    private readonly ConfigEntry<bool> negativeSkills, vanillaLoss, crossZero, protectZero, noNegativeCredit;
    private readonly ConfigEntry<bool> tiered, protectTiers, extendFactors;
    private readonly ConfigEntry<string> capOverrides;

    /// <summary>
    /// Binding either creates an entry with its default or loads the value saved in the file;
    /// imported text is applied only after all entries exist.
    /// </summary>
    internal SkillSettings(ConfigFile config, Action<string> warn, Dictionary<string, string> imported)
    {
        this.warn = warn;
        // Binds a float with an AcceptableValueRange of low to high and records it in entries.
        ConfigEntry<float> N(string section, string key, float value, float low, float high, string description)
            => Add(Number(config, section, key, value, low, high, description));
        // Binds any type, with a range only when one is given, and records it.
        ConfigEntry<T> B<T>(string section, string key, T value, string description, AcceptableValueBase range = null)
            => Add(config.Bind(section, key, value, new ConfigDescription(description, range)));
        minimum = N(LimitsSection, "Minimum Level", -100f, -SkillProgression.AbsoluteLimit, 0f, "Lowest level of every skill without its own limits.");
        maximum = N(LimitsSection, "Maximum Level", 500f, 1f, SkillProgression.AbsoluteLimit, "Highest level of every skill without its own limits.");
        capOverrides = B(LimitsSection, "Cap Overrides", "", "Per-skill limits as id=min,max;... where id is a skill number or name, e.g. Swords=-50,300;16050=0,150.");
        negativeSkills = B(LimitsSection, "Negative Skills", true, "Allow levels below zero. Off makes the minimum 0 and turns zero crossing and negative effects off.");
        // The upper bound is AbsoluteLimit cut to an int.
        godLevel = B(LimitsSection, "God Level", 500, "Level of god rank; it caps every maximum. 0 turns god rank off.",
            new AcceptableValueRange<int>(0, (int)SkillProgression.AbsoluteLimit));
        // Each band's keys start with its name: "Standard Gain", "Standard Cost" and "Standard
        // Exponent" in 2 - Progression, its loss, minimum loss and curve in 3 - Death Loss.
        Band BindBand(string name, float minimumLoss) => new Band
        {
            Gain = N(ProgressionSection, name + " Gain", 1f, 0f, 100f, "Multiplier on xp earned in the " + name.ToLowerInvariant() + " band."),
            Cost = N(ProgressionSection, name + " Cost", 1f, 0.01f, 100f, "Multiplier on the xp each level of the band requires."),
            Exponent = N(ProgressionSection, name + " Exponent", 1.5f, 0.5f, 3f, "Exponent of the level in the xp requirement cost x (0.5 x (level + 1)^exponent + 0.5)."),
            Loss = N(DeathSection, name + " Loss", 1f, 0f, 10f, "Multiplier on death loss in the band."),
            MinimumLoss = N(DeathSection, name + " Minimum Loss", minimumLoss, 0f, 100f, "Smallest loss of a death at a level of 0 or below in the band."),
            Curve = B(DeathSection, name + " Curve", SkillLossCurve.Normal, "Difficulty of the band's death loss."),
        };
        // Only the negative band defaults to a minimum loss of 1; the other two start at 0.
        negative = BindBand("Negative", 1f);
        standard = BindBand("Standard", 0f);
        extended = BindBand("Extended", 0f);
        vanillaLoss = B(DeathSection, "Vanilla Loss", false, "Use the game's own proportional death loss instead of the curves.");
        graceMinutes = B(DeathSection, "Grace Minutes", 60, "A death keeps whole levels once per this many minutes. 0 turns grace off.",
            new AcceptableValueRange<int>(0, 1440));
        crossZero = B(DeathSection, "Cross Zero", true, "Deaths may lower positive levels below zero.");
        protectZero = B(DeathSection, "Protect Zero", false, "Deaths leave levels from 0 to 1 as they are.");
        noNegativeCredit = B(DeathSection, "No Negative Credit", false, "Negative levels count as 0 toward the total skill and the skill cap.");
        zeroBand = N(DeathSection, "Zero Band", 5f, 0f, 100f, "Levels from 0 to this lose at least one band's worth when crossing zero.");
        tiered = B(DeathSection, "Tiered Curve", true, "Positive loss follows the level within its tier of 100.");
        curveExponent = N(DeathSection, "Curve Exponent", 1f, 0.5f, 2.5f, "Exponent of the positive loss curve.");
        curveMinimum = N(DeathSection, "Curve Minimum", -1f, -1f, 100f, "Loss at the low end of the positive curve; -1 takes it from the difficulty.");
        curveMaximum = N(DeathSection, "Curve Maximum", -1f, -1f, 100f, "Loss at the high end of the positive curve; -1 takes it from the difficulty.");
        protectTiers = B(DeathSection, "Protect Tiers", false, "A death never drops a tiered level below its tier's start.");
        negativeEffect = N(EffectsSection, "Negative Effect", 1f, 0f, 10f, "Percent of penalty per negative level, at most -100%.");
        extendFactors = B(EffectsSection, "Extended Factors", true, "Levels above 100 raise the game's skill factor past 1.");
        factorCap = N(EffectsSection, "Factor Cap", SkillProgression.MaximumFactor, 1f, SkillProgression.MaximumFactor, "Highest skill factor.");
        harvestFloor = N(EffectsSection, "Harvest Floor", 0.5f, 0f, 1f, "Lowest harvest factor that negative levels leave.");
        fishingFloor = N(EffectsSection, "Fishing Floor", 0.5f, 0f, 1f, "Lowest fishing factor that negative levels leave.");
        summonFloor = N(EffectsSection, "Summon Floor", 0.5f, 0f, 1f, "Lowest summon factor that negative levels leave.");
        shieldFloor = N(EffectsSection, "Shield Floor", 0.25f, 0f, 1f, "Lowest shield factor that negative levels leave.");
        criticalChance = N(EffectsSection, "Critical Chance Per Level", 0.1f, 0f, 100f, "Percentage points of critical hit chance per whole level above 100.");
        freeCastChance = N(EffectsSection, "Free Cast Chance Per Level", 0.1f, 0f, 100f, "Percentage points of free cast chance per whole level above 100.");
        craftingBonus = N(EffectsSection, "Crafting Bonus Per Level", 0.1f, 0f, 100f, "Percentage points of extra crafted item chance per whole level above 100.");
        // Imported values match by key alone, whatever section they were under in the old file;
        // keys without an imported value keep their bound value.
        foreach (var entry in entries)
        {
            if (imported == null || !imported.TryGetValue(entry.Definition.Key, out string text)) continue;
            // Text that does not convert leaves the entry as bound and is only warned about.
            if (TryConvert(entry.SettingType, text, out object value)) entry.BoxedValue = value;
            else warn("Imported setting " + entry.Definition.Key + " = " + text + " is not a valid " + entry.SettingType.Name + "; skipped.");
        }
    }

    /// <summary>
    /// Records the entry and hands it back, so each binding stays one expression.
    /// </summary>
    private ConfigEntry<T> Add<T>(ConfigEntry<T> entry) { entries.Add(entry); return entry; }

    private static bool TryConvert(Type type, string text, out object value)
    {
        value = null; text = text.Trim();
        try
        {
            // Only format, argument and overflow errors count as a failed conversion; any other
            // exception leaves the method.
            value = TomlTypeConverter.ConvertToValue(text, type);
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { return false; }
        // A converted enum must be a defined member; a number that names none is refused.
        return !type.IsEnum || Enum.IsDefined(type, value);
    }

    /// <summary>
    /// The earlier providers' values by key, when this plugin's own config file does not exist
    /// yet; a later file's value replaces an earlier one's. Otherwise nothing.
    /// </summary>
    internal static Dictionary<string, string> Import(ConfigFile config, Action<string> warn)
    {
        var values = new Dictionary<string, string>();
        // Only on a first run: once this plugin's file exists, its own values stand and nothing is
        // imported.
        if (File.Exists(config.ConfigFilePath)) return values;
        foreach (string guid in Previous)
        {
            // The earlier files live in the same folder, each named by its GUID plus .cfg; a path
            // with no folder part combines with an empty string.
            string path = Path.Combine(Path.GetDirectoryName(config.ConfigFilePath) ?? "", guid + ".cfg");
            if (!File.Exists(path)) continue;
            try
            {
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    int separator = line.IndexOf('=');
                    // Skips comments, [section] headers, lines without '=' and lines starting with
                    // it; "Standard Gain = 2" stores key "Standard Gain" and value "2".
                    if (line.StartsWith("#") || line.StartsWith("[") || separator <= 0) continue;
                    values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { warn("Could not import " + path + ": " + e.Message); }
        }
        return values;
    }

    /// <summary>
    /// Shared so every ranged float is bound the same way.
    /// </summary>
    internal static ConfigEntry<float> Number(ConfigFile config, string section, string key, float value, float minimum, float maximum, string description)
        => config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(minimum, maximum)));

    /// <summary>A number or a Skills.SkillType name, case ignored.</summary>
    private static int? SkillId(string text)
    {
        // A number comes first and need not name a defined skill, so "16050" gives 16050;
        // otherwise a name in any case, with null for neither.
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)) return id;
        string name = Enum.GetNames(typeof(Skills.SkillType)).FirstOrDefault(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
        return name == null ? null : (int)Enum.Parse(typeof(Skills.SkillType), name);
    }

    /// <summary>
    /// The policy from the current values; rejected cap overrides or death curve are warned about
    /// and replaced by their defaults.
    /// </summary>
    internal SkillProgression ReadLocal()
    {
        string overrides = capOverrides.Value;
        // Cap Overrides is text, so its form is only checked here, with SkillId turning each id
        // into a number.
        if (!SkillProgression.TryParseLimits(overrides, SkillId, out var limits))
        {
            warn("Cap Overrides \"" + overrides + "\" is not valid (id=min,max;...); using no overrides.");
            // The policy gets the default text with the empty map so the two agree; the config
            // entry itself keeps the rejected text.
            overrides = (string)capOverrides.DefaultValue;
            limits = new Dictionary<int, SkillLimits>();
        }
        var curve = new PositiveDeathCurve(tiered.Value, curveExponent.Value, curveMinimum.Value, curveMaximum.Value, protectTiers.Value);
        // The curve's minimum and maximum are checked against the Standard and Extended band
        // difficulties, not the Negative one.
        if (!curve.Valid(standard.Curve.Value, extended.Curve.Value))
        {
            warn("Curve Minimum and Curve Maximum do not fit the Standard and Extended curves; using the default death curve.");
            curve = PositiveDeathCurve.Default;
        }
        // The arguments follow SkillProgression's constructor in the same order ReadRemote uses.
        return new SkillProgression(new SkillLimits(minimum.Value, maximum.Value), negative.Read(), standard.Read(), extended.Read(),
            crossZero.Value, protectZero.Value, noNegativeCredit.Value, zeroBand.Value, negativeEffect.Value, extendFactors.Value,
            factorCap.Value, harvestFloor.Value, fishingFloor.Value, summonFloor.Value, shieldFloor.Value, overrides, limits,
            vanillaLoss.Value, graceMinutes.Value, negativeSkills.Value, godLevel.Value, craftingBonus.Value,
            criticalChance.Value, freeCastChance.Value, curve);
    }

    /// <summary>Every value of the policy in the order ReadRemote reads them.</summary>
    internal static void Write(ZPackage package, SkillProgression policy)
    {
        package.Write(policy.DefaultLimits.Minimum); package.Write(policy.DefaultLimits.Maximum);
        // From here the write order is the wire format: limits, then the Negative, Standard and
        // Extended bands of six values each with the curve as an int; ReadRemote must read the
        // same order and types.
        foreach (var band in new[] { policy.Negative, policy.Standard, policy.Extended })
        {
            package.Write(band.Gain); package.Write(band.Cost); package.Write(band.Exponent);
            package.Write(band.Loss); package.Write(band.MinimumLoss); package.Write((int)band.Curve);
        }
        package.Write(policy.CrossZero); package.Write(policy.ProtectZero); package.Write(policy.NoNegativeCredit);
        package.Write(policy.ZeroBand); package.Write(policy.NegativeEffect); package.Write(policy.ExtendFactors);
        package.Write(policy.FactorCap); package.Write(policy.HarvestFloor); package.Write(policy.FishingFloor);
        package.Write(policy.SummonFloor); package.Write(policy.ShieldFloor); package.Write(policy.CapOverrides ?? "");
        package.Write(policy.VanillaLoss); package.Write(policy.GraceMinutes); package.Write(policy.NegativeSkills);
        package.Write(policy.GodLevel); package.Write(policy.CraftingBonusPerLevel); package.Write(policy.CriticalChancePerLevel);
        package.Write(policy.FreeCastChancePerLevel);
        // The positive death curve goes last as five values; a null CapOverrides was written as an
        // empty string so ReadString always has text.
        var curve = policy.PositiveDeath;
        package.Write(curve.Tiered); package.Write(curve.Exponent); package.Write(curve.Minimum); package.Write(curve.Maximum);
        package.Write(curve.ProtectTiers);
    }

    /// <summary>
    /// The policy Write wrote; throws InvalidDataException on a value ReadLocal would reject.
    /// </summary>
    internal static SkillProgression ReadRemote(ZPackage package)
    {
        // C# evaluates arguments left to right, so the first single read is the minimum, as
        // written.
        var limits = new SkillLimits(package.ReadSingle(), package.ReadSingle());
        var bands = new SkillBand[3];
        // Index 0 is Negative, 1 Standard and 2 Extended, as Write wrote them.
        for (int i = 0; i < bands.Length; i++)
        {
            // Declarators in one statement run in order, so these reads follow Write's order.
            float gain = package.ReadSingle(), cost = package.ReadSingle(), exponent = package.ReadSingle(),
                loss = package.ReadSingle(), minimumLoss = package.ReadSingle();
            var difficulty = (SkillLossCurve)package.ReadInt();
            // An int outside SkillLossCurve throws instead of reaching the band.
            if (!Enum.IsDefined(typeof(SkillLossCurve), difficulty)) throw new InvalidDataException("unknown death curve " + (int)difficulty);
            bands[i] = new SkillBand(gain, cost, exponent, loss, minimumLoss, difficulty);
        }
        bool crossZero = package.ReadBool(), protectZero = package.ReadBool(), noNegativeCredit = package.ReadBool();
        float zeroBand = package.ReadSingle(), negativeEffect = package.ReadSingle();
        bool extendFactors = package.ReadBool();
        float factorCap = package.ReadSingle(), harvest = package.ReadSingle(), fishing = package.ReadSingle(),
            summon = package.ReadSingle(), shield = package.ReadSingle();
        string overrides = package.ReadString();
        // The text is parsed again on this side with SkillId; where ReadLocal would fall back, an
        // invalid text throws.
        if (!SkillProgression.TryParseLimits(overrides, SkillId, out var parsed)) throw new InvalidDataException("invalid cap overrides");
        bool vanillaLoss = package.ReadBool();
        int grace = package.ReadInt();
        bool negativeSkills = package.ReadBool();
        int god = package.ReadInt();
        float crafting = package.ReadSingle(), critical = package.ReadSingle(), freeCast = package.ReadSingle();
        // Arguments read in order: tiered, exponent, minimum, maximum, protect tiers.
        var curve = new PositiveDeathCurve(package.ReadBool(), package.ReadSingle(), package.ReadSingle(), package.ReadSingle(), package.ReadBool());
        // Checked against the Standard and Extended bands, as ReadLocal does.
        if (!curve.Valid(bands[1].Curve, bands[2].Curve)) throw new InvalidDataException("invalid death curve");
        return new SkillProgression(limits, bands[0], bands[1], bands[2], crossZero, protectZero, noNegativeCredit, zeroBand,
            negativeEffect, extendFactors, factorCap, harvest, fishing, summon, shield, overrides, parsed, vanillaLoss, grace,
            negativeSkills, god, crafting, critical, freeCast, curve);
    }
}
