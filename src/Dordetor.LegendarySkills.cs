/*
 * Defines the plugin entry point that installs the skill progression changes, keeps the active
 * skill policy current, and adds the kskills console command. Awake refuses to start alongside
 * other skill-cap providers, then binds the settings, computes the local policy and patches the
 * game. Each frame, Update takes the host's policy if one has been received and the local one
 * otherwise, and applies its limits to the local player's skills once for each player and policy
 * pair. Setting changes rebuild the local policy and bump Revision, and OnDestroy undoes the
 * patches and resets the shared sync state.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dordetor.LegendarySkills
{
    [BepInPlugin(GUID, Name, Version)]
    [BepInDependency(BalrondSkills, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(BalrondNegative, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(PreviousDordetor, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(PreviousExpanded, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Uncapped, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class VeldeVia : BaseUnityPlugin
    {
        public const string GUID = "com.dordetor.legendaryskills", Name = "VeldeVia", Version = "0.6.4";
        /// <summary>
        /// Default for the one-star color, also written over the stored value once by the marker
        /// migration in Awake.
        /// </summary>
        private const string LegendaryPurple = "#B58AFF";
        internal const string BalrondSkills = "balrond.astafaraios.BalrondExtraSkills";
        internal const string BalrondNegative = "balrond.astafaraios.BalrondNegativeSkills",
            PreviousDordetor = "dordetor.valheim.unifiedskills.playtest", PreviousExpanded = "com.dordetor.expandedskills", Uncapped = "com.koalaking.uncappedskills";
        /// <summary>
        /// _active turns true only after Awake finishes without error; Update, TrySetSkillLevel and
        /// the status output all check it.
        /// </summary>
        private Harmony _harmony; private bool _active;
        private SkillSettings settings;
        /// <summary>
        /// Cache of the player and policy whose limits were last applied, so Update reapplies only
        /// when either object changes.
        /// </summary>
        private Player appliedPlayer;
        private SkillProgression appliedPolicy;
        internal static VeldeVia Instance; internal static ConfigEntry<bool> Diagnostics, AllowHostTestSet, LockConfig;
        internal static ConfigEntry<SkillSortMode> SkillSortOrder;
        internal static ConfigEntry<bool> ShowSkillSortButton;
        internal static ConfigEntry<float> SkillSortButtonX;
        internal static ConfigEntry<float> SkillSortButtonY;
        internal static ConfigEntry<string> SkillSortCategoryOverrides;
        internal static ConfigEntry<string> NegativeColor;
        internal static ConfigEntry<string> ExtendedColor;
        internal static ConfigEntry<string> TwoStarColor;
        internal static ConfigEntry<string> ThreeStarColor;
        internal static ConfigEntry<string> FourStarColor;
        internal static SkillProgression LocalPolicy { get; private set; }
        internal static int Revision { get; private set; }
        /// <summary>
        /// Uses a policy from SkillConfigSync when it holds one, otherwise the policy built from
        /// this machine's settings.
        /// </summary>
        internal static SkillProgression Policy => SkillConfigSync.Remote ?? LocalPolicy;
        /// <summary>
        /// Field accessor for the game's private skill map, read through Entries.
        /// </summary>
        private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData = AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");
        private void Awake()
        {
            // Set before the conflict check, so the console command still reaches Execute when the
            // plugin stays inactive.
            Instance = this;
            // Any conflicting plugin, or a loaded assembly named UncappedSkills, stops startup
            // here before anything is patched, leaving _active false.
            if (Chainloader.PluginInfos.ContainsKey(BalrondNegative) || Chainloader.PluginInfos.ContainsKey(PreviousDordetor)
                || Chainloader.PluginInfos.ContainsKey(PreviousExpanded) || Chainloader.PluginInfos.ContainsKey(Uncapped)
                || AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "UncappedSkills"))
            {
                Logger.LogError("Legendary Skills requires a single skill progression provider. Disable Expanded Skills, Unified Skills, Balrond Negative Skills and other cap overrides before launching.");
                return;
            }
            try
            {
                // Turning off save-on-set lets all the Bind calls below run without a file write
                // each, and the single Save at the end writes them together.
                Config.SaveOnConfigSet = false;
                settings = new SkillSettings(Config, AdminWarn, SkillSettings.Import(Config, AdminWarn));
                Diagnostics = Config.Bind("5 - Diagnostics", "Detailed Logging", false, "Log level changes locally.");
                AllowHostTestSet = Config.Bind("5 - Diagnostics", "Allow Host Test Set Command", false, "Enable guarded kskills set in a locally hosted world.");
                LockConfig = Config.Bind("6 - Multiplayer", "Lock Host Configuration", true, "Send the host's caps, progression and loss settings to clients that run Legendary Skills.");
                SkillSortOrder = Config.Bind("7 - Skills Window", "Sort Order", SkillSortMode.Default,
                    "Default keeps game order. Name sorts alphabetically. Type groups related skills.");
                ShowSkillSortButton = Config.Bind("7 - Skills Window", "Show Sort Button", true,
                    "Show the Sort control on the Skills panel.");
                SkillSortButtonX = SkillSettings.Number(Config, "7 - Skills Window", "Sort Button Offset X", -110f, -800f, 200f,
                    "Horizontal offset from the upper right.");
                SkillSortButtonY = SkillSettings.Number(Config, "7 - Skills Window", "Sort Button Offset Y", -53f, -400f, 50f,
                    "Vertical offset from the upper right.");
                SkillSortCategoryOverrides = Config.Bind("7 - Skills Window", "Skill Category Overrides",
                    "",
                    "Optional category mappings such as 16050:Magic;Throwing:Combat. See the README for valid categories.");
                NegativeColor = Config.Bind("7 - Skills Window", "Negative Skill Color", "#E8827A",
                    "Hex color for negative skill levels and progress bars. Leave empty for the game color.");
                ExtendedColor = Config.Bind("7 - Skills Window", "Extended Skill Color", LegendaryPurple,
                    "Hex color for one-star skill levels and bars. Leave empty for the game color.");
                TwoStarColor = Config.Bind("7 - Skills Window", "Two Star Skill Color", "#8BDF8D",
                    "Hex color for two-star skill levels and bars. Leave empty for the game color.");
                ThreeStarColor = Config.Bind("7 - Skills Window", "Three Star Skill Color", "#FF707C",
                    "Hex color for three-star skill bars. Leave empty for the game color.");
                FourStarColor = Config.Bind("7 - Skills Window", "Four Star Skill Color", "#FFFFFF",
                    "Hex color for four-star Godlike skill bars. Leave empty for the game color.");
                var legendaryDefaultApplied = Config.Bind("7 - Skills Window", "Legendary Purple Default Applied", false,
                    "Internal marker for the Legendary color default update.");
                // One-time migration: a one-star color still equal to the two-star default is
                // switched to purple. The marker then stays true, so a user who sets that value
                // again later keeps it.
                if (!legendaryDefaultApplied.Value)
                {
                    if (string.Equals(ExtendedColor.Value.Trim(), "#8BDF8D", StringComparison.OrdinalIgnoreCase))
                        ExtendedColor.Value = LegendaryPurple;
                    legendaryDefaultApplied.Value = true;
                }
                Config.SaveOnConfigSet = true;
                Config.Save();
                // SettingChanged fires for any entry in this config, including the sort order set
                // by the console command, and each one rebuilds the policy.
                Config.SettingChanged += SettingsChanged;
                // Builds the first LocalPolicy before patching, so Policy has a value once the
                // patches can run.
                RefreshSettings();
                _harmony = new Harmony(GUID);
                _harmony.PatchAll(typeof(VeldeVia).Assembly);
                SkillEffects.Install(_harmony, AdminWarn);
                _active = true; Logger.LogInfo("VeldeVia 0.6.4 loaded.");
            }
            catch (Exception ex) { _harmony?.UnpatchSelf(); Logger.LogError("Legendary Skills initialization failed: " + ex); }
            finally { Config.SaveOnConfigSet = true; }
        }
        private void SettingsChanged(object sender, SettingChangedEventArgs args) { RefreshSettings(); }
        /// <summary>
        /// Each refresh makes a new policy object, which fails the reference check in Update and
        /// forces the limits to be reapplied. Revision wraps from int.MaxValue back to 1 instead of
        /// overflowing.
        /// </summary>
        private void RefreshSettings() { LocalPolicy = settings.ReadLocal(); Revision = Revision == int.MaxValue ? 1 : Revision + 1; }
        private void Update()
        {
            if (!_active) return;
            SkillConfigSync.Tick(); var p = Player.m_localPlayer; var net = ZNet.instance;
            // With no local player or network object, the cache is cleared so the next player to
            // load gets limits applied again.
            if (!p || !net) { appliedPlayer = null; appliedPolicy = null; return; }
            // Clients wait until the host's configuration arrives, so they never apply local
            // limits that the host would then replace.
            if (!net.IsServer() && !SkillConfigSync.Received) return;
            var policy = Policy;
            if (appliedPlayer == p && appliedPolicy == policy) return;
            // The second check uses Unity's overloaded bool to catch a destroyed Skills component,
            // which a plain null test would miss.
            var skills = p.GetSkills(); if (ReferenceEquals(skills, null) || !skills) return;
            GameSkillPatches.ApplyLimits(skills, policy, true); appliedPlayer = p; appliedPolicy = policy;
        }
        private void OnDestroy()
        {
            Config.SettingChanged -= SettingsChanged; _harmony?.UnpatchSelf(); DordetorSkillSorting.ReleaseGodMaterials(); SkillConfigSync.Reset(); _active = false;
        }
        /// <summary>
        /// Returns null for a missing or destroyed Skills component; callers must handle that.
        /// </summary>
        internal static Dictionary<Skills.SkillType, Skills.Skill> Entries(Skills skills) { return skills ? SkillData(skills) : null; }
        /// <summary>
        /// Returns a copy of the skill map's entries, or null when the map is unavailable.
        /// </summary>
        internal static List<KeyValuePair<Skills.SkillType, Skills.Skill>> GetSkillEntries(Skills skills)
        {
            var source = Entries(skills);
            // ToList copies the pairs, so callers can iterate while the live map changes.
            return source == null ? null : source.ToList();
        }
        internal bool TrySetSkillLevel(Skills skills, Skills.SkillType type, float proposed, out float actual)
        {
            actual = 0; Skills.Skill skill = null;
            // Rejects the request when inactive, when the proposed value fails
            // SkillProgression.Finite, or when the skill is absent or null; actual stays 0 in
            // these cases.
            if (!_active || !SkillProgression.Finite(proposed) || Entries(skills)?.TryGetValue(type, out skill) != true || skill == null) return false;
            // Skills at god rank under the current policy cannot be changed here.
            if (Policy.IsGodRank((int)type, skill.m_level)) return false;
            // The stored value is the proposal clamped to that skill type's limits, and it is
            // returned through actual so callers can report what was really set.
            actual = Policy.Limits((int)type).Clamp(proposed);
            GameSkillPatches.Set(skill, actual); return true;
        }
        internal bool ActiveForAdmin => _active; internal void AdminLog(string message) { Logger.LogInfo(message); }
        internal void AdminWarn(string message) { Logger.LogWarning(message); }
        internal void LogWarningForSort(string message) { AdminWarn(message); }
        private void Execute(Terminal terminal, string action, string first, string second, string third)
        {
            try
            {
                // A missing action counts as status, and matching ignores case and surrounding
                // spaces.
                string mode = (action ?? "status").Trim().ToLowerInvariant();
                if (mode == "sort")
                {
                    if (string.IsNullOrEmpty(first))
                    {
                        terminal.AddString("Skills window sort: " + SkillSortOrder.Value
                            + ". Usage: kskills sort default | name | type");
                        return;
                    }
                    SkillSortMode parsed;
                    // Enum.TryParse also accepts numeric strings, so "7" would parse to an
                    // undefined value; IsDefined rejects it.
                    if (!Enum.TryParse(first, true, out parsed) || !Enum.IsDefined(typeof(SkillSortMode), parsed))
                    {
                        terminal.AddString("Usage: kskills sort default | name | type");
                        return;
                    }
                    // Setting the value saves the config and fires SettingsChanged, so the policy
                    // is rebuilt too.
                    SkillSortOrder.Value = parsed;
                    terminal.AddString("Skills window sort changed to " + parsed
                        + ". Reopen Skills to see the result.");
                    return;
                }
                if (mode == "status")
                {
                    // Limits are formatted with the invariant culture, so a value such as 1.5
                    // always shows a dot as its separator.
                    terminal.AddString("VeldeVia " + Version + " active=" + _active + " range "
                        + Policy.DefaultLimits.Minimum.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".."
                        + Policy.DefaultLimits.Maximum.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    terminal.AddString("Only the host and server-authorized admins may inspect or modify character skill data via kskills.");
                    terminal.AddString("kskills players | inspect <player> | preview <player> [skill] | preview-reset <player> [skill] | half <player> | reset <player> [skill] | set <player> <skill> <level>");
                    return;
                }
                // Anything other than players or a character action listed by DordetorSkillAdmin
                // gets the usage text; permission checks take place in ExecuteConsole, not here.
                if (mode != "players" && !DordetorSkillAdmin.IsCharacterAction(mode))
                {
                    terminal.AddString("Usage: kskills status | sort default/name/type | players | inspect/half <player> | preview/preview-reset/reset <player> [skill] | set <player> <skill> <level>");
                    return;
                }
                DordetorSkillAdmin.ExecuteConsole(terminal, mode, first, second, third);
            }
            catch (Exception ex) { Logger.LogError("kskills command failed: " + ex); terminal.AddString("kskills failed. See LogOutput.log."); }
        }
        /// <summary>
        /// Postfix on terminal setup that registers kskills.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class Commands
        {
            /// <summary>
            /// Static flag that keeps the command from being registered more than once when
            /// InitTerminal runs again.
            /// </summary>
            private static bool _registered;
            [HarmonyPostfix]
            private static void Postfix()
            {
                if (_registered) return;
                new Terminal.ConsoleCommand("kskills", "VeldeVia: status | sort | players | inspect <player> | preview <player> [skill] | preview-reset <player> [skill] | half <player> | reset <player> [skill] | set <player> <skill> <raw level> (admin).",
                    delegate(Terminal.ConsoleEventArgs args) { VeldeVia.Instance.Execute(args.Context, args.Length > 1 ? args[1] : "status", args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : null, args.Length > 4 ? args[4] : null); });
                _registered = true;
            }
        }
    }
}
