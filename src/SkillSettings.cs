// PLACEHOLDER: replaced by the real settings class.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Dordetor.LegendarySkills;

internal sealed class SkillSettings
{
    internal SkillSettings(ConfigFile config, Action<string> warn, Dictionary<string, string> imported) { }
    internal static Dictionary<string, string> Import(ConfigFile config, Action<string> warn) => new Dictionary<string, string>();
    internal static ConfigEntry<float> Number(ConfigFile config, string section, string key, float value, float minimum, float maximum, string description)
        => config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(minimum, maximum)));
    internal SkillProgression ReadLocal() => new SkillProgression(new SkillLimits(-100f, 250f), new SkillBand(1f, 1f, 1.5f, 1f, 1f), new SkillBand(1f, 1f, 1.5f, 1f, 1f), new SkillBand(1f, 1f, 1.5f, 1f, 1f), true, true, false, 5f, 1f, true, 2.5f, 0.5f, 0.5f, 0.5f, 0.5f, "", new Dictionary<int, SkillLimits>());
    internal static void Write(ZPackage package, SkillProgression policy) { }
    internal static SkillProgression ReadRemote(ZPackage package) => null;
}
