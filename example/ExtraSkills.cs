// The soft dependency's line: what the stand-in BalrondExtraSkills plugin (loaded with
// --extra-skills) reads for the character's skill, through Legendary Skills' patches.
using BalrondExtraSkills;
using BalrondExtraSkills.Compatibility;
using BepInEx.Bootstrap;

static partial class Program
{
    static partial void RegisterExtraSkillsLines()
    {
        new Terminal.ConsoleCommand("extraskills", "<skill> [stored level] - what BalrondExtraSkills reads for a skill", args =>
        {
            if (!Chainloader.PluginInfos.ContainsKey("balrond.astafaraios.BalrondExtraSkills")) { args.Context.AddString("BalrondExtraSkills is not loaded (start with --extra-skills)."); return; }
            if (args.Length < 2 || !TryParseSkill(args[1], out var skill)) { args.Context.AddString("Usage: extraskills <skill> [stored level]"); return; }
            if (args.Length > 2)
            {
                // The level that plugin keeps in the character's data, put back as after a load.
                player.m_customData["BES_" + skill] = args[2];
                BesSkillPersistence.RestoreAfterPlayerLoad(player);
                args.Context.AddString(skill + " stored " + args[2] + " restored " + Number(player.GetSkills().GetSkillLevel(skill)));
            }
            args.Context.AddString(skill + " IsActive " + NegativeSkillsCompat.IsActive
                + " GetLevel " + Number(SkillRuntime.GetLevel(player, skill, false)) + " signed " + Number(SkillRuntime.GetLevel(player, skill, true))
                + " SignedFactor " + Number(SkillRuntime.SignedFactor(player, skill))
                + " of level " + Number(SkillRuntime.SignedFactor(player.GetSkills().GetSkillLevel(skill))));
        });
    }
}
