/*
 * Routes console "kskills" skill-administration commands through Valheim's routed RPC system. A
 * client's ExecuteConsole packs the request and sends AdminRequest to the server. The server
 * checks admin rights, then Dispatch either lists peers, edits the host's own character, or
 * forwards a ClientOperation to the target peer under a numbered ticket kept in PendingOperations.
 * The target applies the change to its local player and answers with ClientReport, which the
 * server matches by ticket and sender before Reply sends AdminResult to the requester or shows it
 * locally. Every package starts with Protocol, and Register must bind the handlers to the current
 * ZRoutedRpc before any of this traffic works.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Dordetor.LegendarySkills
{
    internal static class DordetorSkillAdmin
    {
        /// <summary>
        /// Written first into every package. Each receiver compares it and drops or rejects the
        /// package on a mismatch.
        /// </summary>
        private const int Protocol = 4;
        /// <summary>
        /// Cap on result strings sent over RPC. Longer text is cut with Substring before sending.
        /// </summary>
        private const int MaximumResultLength = 15000;
        /// <summary>
        /// Requester ID meaning "the host typed the command itself". Reply prints locally for this
        /// value instead of sending an RPC.
        /// </summary>
        private const long LocalHostRequester = long.MinValue;
        private const string AdminRequest = "DordetorLS_AdminRequest_v4";
        private const string ClientOperation = "DordetorLS_ClientOperation_v4";
        private const string ClientReport = "DordetorLS_ClientReport_v4";
        private const string AdminResult = "DordetorLS_AdminResult_v4";
        /// <summary>
        /// The ZRoutedRpc instance the handlers are bound to. Register skips this same object but
        /// registers again when a different instance appears.
        /// </summary>
        private static ZRoutedRpc _registered;
        /// <summary>
        /// Server-side ticket counter. Zero is never issued, so a report carrying the default
        /// ticket 0 can never match a pending entry.
        /// </summary>
        private static int _nextTicket;
        /// <summary>
        /// Server-only table of forwarded operations awaiting a ClientReport, keyed by ticket.
        /// Entries leave when a matching report arrives or after 30 seconds at the next Dispatch,
        /// and at most 64 are kept.
        /// </summary>
        private static readonly Dictionary<int, Pending> PendingOperations = new Dictionary<int, Pending>();
        /// <summary>
        /// Target is the only peer whose report is accepted for this ticket, and Requester is where
        /// the result is forwarded. SentAt uses realtimeSinceStartup for expiry.
        /// </summary>
        private struct Pending { public long Target; public long Requester; public string Action; public float SentAt; }

        /// <summary>
        /// Binds all four handlers and clears pending tickets from any earlier instance. If a
        /// Register call throws part-way, _registered keeps its old value, so ExecuteConsole sees
        /// the mismatch and refuses to send.
        /// </summary>
        private static void Register(ZRoutedRpc rpc)
        {
            if (rpc == null || _registered == rpc) return;
            try { rpc.Register<ZPackage>(AdminRequest, OnAdminRequest); rpc.Register<ZPackage>(ClientOperation, OnClientOperation); rpc.Register<ZPackage>(ClientReport, OnClientReport); rpc.Register<ZPackage>(AdminResult, OnAdminResult); _registered = rpc; PendingOperations.Clear(); VeldeVia.Instance.AdminLog("Host-authorized skill administration RPC endpoints registered."); }
            catch (Exception e) { VeldeVia.Instance.AdminWarn("Cannot register skill admin RPCs (remote management unavailable): " + e); }
        }

        /// <summary>
        /// Both Awake hooks call Register. Because Register checks for the same instance, whichever
        /// runs second does nothing.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Awake")] private static class ZNetRegisterPatch { [HarmonyPostfix] private static void Postfix() { Register(ZRoutedRpc.instance); } }
        [HarmonyPatch(typeof(ZNetScene), "Awake")] private static class SceneRegisterPatch { [HarmonyPostfix] private static void Postfix() { Register(ZRoutedRpc.instance); } }

        /// <summary>
        /// Console entry point. It validates locally, then runs Dispatch directly on the host or
        /// sends a request to the server. Null strings are written as "" so the server's four
        /// ReadString calls always line up.
        /// </summary>
        internal static void ExecuteConsole(Terminal terminal, string action, string target, string skillName, string rawLevel)
        {
            if (!VeldeVia.Instance.ActiveForAdmin) { terminal.AddString("Skill administration disabled: plugin initialization failed."); return; }
            if (ZNet.instance == null || ZRoutedRpc.instance == null || Player.m_localPlayer == null) { terminal.AddString("Enter a hosted or joined world before using skill admin commands."); return; }
            Register(ZRoutedRpc.instance);
            // The instance still differs only when registration threw just above.
            if (_registered != ZRoutedRpc.instance) { terminal.AddString("Admin RPC registration failed; see LogOutput.log. No changes made."); return; }
            // "players" is the only action that needs no target.
            if (action != "players" && string.IsNullOrWhiteSpace(target)) { terminal.AddString("Specify a player: kskills " + action + " <player name or peer UID>. Use 'kskills players' to see connected players."); return; }
            if (action == "set" && (string.IsNullOrWhiteSpace(skillName) || string.IsNullOrWhiteSpace(rawLevel))) { terminal.AddString("Usage: kskills set <player> <existing skill ID/name> <level>."); return; }
            // The host skips the RPC round trip. LocalHostRequester makes any later Reply for
            // forwarded operations print on this console.
            if (ZNet.instance.IsServer()) { terminal.AddString(Dispatch(LocalHostRequester, action, target, skillName, rawLevel)); return; }
            ZPackage package = new ZPackage(); package.Write(Protocol); package.Write(action); package.Write(target ?? ""); package.Write(skillName ?? ""); package.Write(rawLevel ?? "");
            ZNetPeer server = ZNet.instance.GetServerPeer(); if (server == null) { terminal.AddString("Cannot identify the host connection; no request sent."); return; }
            // Only the request leaves here. The outcome arrives later through OnAdminResult.
            Send(server.m_uid, AdminRequest, package); terminal.AddString("Requested '" + action + "' from host. Only server-approved admins can use these commands. Await response.");
        }

        /// <summary>
        /// Server-side handler for remote console requests. Authorization is checked before the
        /// package is read. The four reads happen left to right, matching Dispatch's parameter
        /// order and the write order in ExecuteConsole. A short or corrupt package throws and gets
        /// a "Malformed" reply.
        /// </summary>
        private static void OnAdminRequest(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!IsAuthorizedOnServer(sender)) { VeldeVia.Instance.AdminWarn("Rejected unauthorized remote kskills request from peer " + sender); Reply(sender, "Denied: only the host or players authorized in Valheim's server admin list can manage skills."); return; }
            try
            {
                if (package.ReadInt() != Protocol) { Reply(sender, "Skill admin protocol mismatch. Install the same Dordetor mod version on all clients."); return; }
                Reply(sender, Dispatch(sender, package.ReadString(), package.ReadString(), package.ReadString(), package.ReadString()));
            }
            catch (Exception e) { VeldeVia.Instance.AdminWarn("Malformed skill admin request from " + sender + ": " + e); Reply(sender, "Malformed administration request rejected."); }
        }

        /// <summary>
        /// Grants access only to a currently connected peer. It prefers ZNet.PlayerIsAdmin(long) if
        /// present and otherwise falls back to IsAdmin(string) with the peer socket's host name. A
        /// missing method, a non-bool return type, an empty host name or any exception all deny.
        /// </summary>
        private static bool IsAuthorizedOnServer(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return false;
            ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_uid == sender);
            if (peer == null) return false;
            try
            {
                // Use Valheim's own authority checks. Never trust a local or client-supplied admin claim.
                MethodInfo byUid = AccessTools.Method(typeof(ZNet), "PlayerIsAdmin", new Type[] { typeof(long) });
                if (byUid != null && byUid.ReturnType == typeof(bool)) return (bool)byUid.Invoke(ZNet.instance, new object[] { sender });
                MethodInfo byName = AccessTools.Method(typeof(ZNet), "IsAdmin", new Type[] { typeof(string) });
                if (byName == null || byName.ReturnType != typeof(bool)) return false;
                string hostName = peer.m_rpc?.GetSocket()?.GetHostName();
                return !string.IsNullOrWhiteSpace(hostName) && (bool)byName.Invoke(ZNet.instance, new object[] { hostName });
            }
            catch (Exception e) { VeldeVia.Instance.AdminWarn("Admin authorization check unavailable (DENIED): " + e.Message); return false; }
        }

        /// <summary>
        /// Validates the action and arguments, resolves the target, then applies locally or
        /// forwards to a peer. Every path returns a message string for the requester.
        /// </summary>
        private static string Dispatch(long requester, string action, string target, string skill, string value)
        {
            if (action != "players" && !IsCharacterAction(action)) return "Unknown admin command. Use players, inspect, preview, preview-reset, half, reset or set.";
            if (action == "players")
            {
                List<string> names = new List<string>(); names.Add("Host: " + (Player.m_localPlayer == null ? "Host" : SafeName(Player.m_localPlayer)) + " [me]");
                foreach (ZNetPeer peer in ZNet.instance.GetPeers()) names.Add((peer.m_playerName ?? "(connecting)") + " [" + peer.m_uid.ToString(CultureInfo.InvariantCulture) + "]");
                return "Connected characters: " + string.Join("; ", names.ToArray());
            }
            if (string.IsNullOrWhiteSpace(target) || target.Length > 128) return "Specify one connected player name or peer UID; use kskills players.";
            // A skill is optional for these actions, so only its length is checked here.
            // Resolution happens on the target character.
            if (action == "reset" || action == "preview" || action == "preview-reset") { if (!string.IsNullOrWhiteSpace(skill) && skill.Length > 80) return "Skill ID/name is too long. Use the exact skill name or numeric ID."; }
            if (action == "set")
            {
                // The host's config gates "set" even for authorized admins. The level is parsed
                // only to reject bad input early, and the target parses it again.
                if (!VeldeVia.AllowHostTestSet.Value) return "kskills set is disabled on the host. Enable 'Allow Host Test Set Command' for testing.";
                float testLevel; if (string.IsNullOrWhiteSpace(skill) || skill.Length > 80 || !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out testLevel) || float.IsNaN(testLevel) || float.IsInfinity(testLevel)) return "Usage: kskills set <player> <existing skill ID/name> <finite raw level>.";
            }

            // The host is targeted by "me" or by the host player's own name, case-insensitively.
            // Peers match by exact UID text or by case-insensitive player name.
            bool hostTarget = target.Equals("me", StringComparison.OrdinalIgnoreCase); Player local = Player.m_localPlayer;
            if (!hostTarget && local != null && target.Equals(SafeName(local), StringComparison.OrdinalIgnoreCase)) hostTarget = true;
            List<ZNetPeer> matches = ZNet.instance.GetPeers().Where(peer => peer.m_uid.ToString(CultureInfo.InvariantCulture) == target || string.Equals(peer.m_playerName, target, StringComparison.OrdinalIgnoreCase)).ToList();
            // Example: target "Viking" matching both the host's name and one peer counts as
            // ambiguous, as do two peers with that name. Only a numeric UID then works.
            if ((hostTarget && matches.Count > 0) || matches.Count > 1) return "Ambiguous player name. Use kskills players and target a numeric peer UID.";
            if (!hostTarget && matches.Count == 0) return "Player not connected: " + target + ". Use kskills players. Offline characters cannot be edited.";
            if (hostTarget)
            {
                if (local == null || local.GetSkills() == null) return "Host character is not available.";
                string result = ApplyToLocal(action, skill, value); VeldeVia.Instance.AdminLog("Host kskills " + action + " on " + SafeName(local) + ": " + result); return result;
            }
            // Increment, skipping 0. If the counter wraps from -1 to 0, the ticket becomes 1.
            ZNetPeer selected = matches[0]; int ticket = ++_nextTicket; if (ticket == 0) ticket = ++_nextTicket; float now = UnityEngine.Time.realtimeSinceStartup;
            // Expire requests older than 30 seconds before the 64-entry cap is checked, so peers
            // that never answer do not block new operations for long.
            foreach (int stale in PendingOperations.Where(entry => now - entry.Value.SentAt > 30f).Select(entry => entry.Key).ToArray()) PendingOperations.Remove(stale);
            if (PendingOperations.Count >= 64) return "Too many outstanding skill operations; check if target clients have this mod installed.";
            PendingOperations[ticket] = new Pending { Requester = requester, Target = selected.m_uid, Action = action, SentAt = now };
            // Field order Protocol, ticket, action, skill, value must match the reads in
            // OnClientOperation.
            ZPackage package = new ZPackage(); package.Write(Protocol); package.Write(ticket); package.Write(action); package.Write(skill ?? ""); package.Write(value ?? "");
            Send(selected.m_uid, ClientOperation, package);
            VeldeVia.Instance.AdminLog("Host authorized kskills " + action + " on " + selected.m_playerName + " (UID " + selected.m_uid + ") request=" + ticket);
            // This is only an acknowledgement. The real outcome reaches the requester through
            // OnClientReport.
            return "Sent '" + action + "' to " + selected.m_playerName + " (" + selected.m_uid + "), request #" + ticket + ". The target must use the same mod release.";
        }

        /// <summary>
        /// Runs on the target client and accepts operations only from the server peer. On a
        /// protocol mismatch it returns with no report, so the server's pending entry simply
        /// expires. Exceptions still produce a report carrying the error text.
        /// </summary>
        private static void OnClientOperation(long sender, ZPackage package)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            ZNetPeer server = ZNet.instance.GetServerPeer(); if (server == null || sender != server.m_uid) { VeldeVia.Instance.AdminWarn("Rejected skill modification RPC from NON-SERVER peer " + sender); return; }
            // The ticket stays 0 if reading fails before it is read. The server ignores such a
            // report because 0 is never issued.
            int ticket = 0; string result;
            try
            {
                if (package.ReadInt() != Protocol) return; ticket = package.ReadInt(); string action = package.ReadString(); string skill = package.ReadString(); string value = package.ReadString();
                result = IsCharacterAction(action) ? ApplyToLocal(action, skill, value) : "Rejected unknown operation";
            }
            catch (Exception e) { VeldeVia.Instance.AdminWarn("Failed host-requested skill operation: " + e); result = "Target error: " + e.Message; }
            ZPackage report = new ZPackage(); report.Write(Protocol); report.Write(ticket); report.Write(result.Length > MaximumResultLength ? result.Substring(0, MaximumResultLength) : result); Send(sender, ClientReport, report);
        }

        /// <summary>
        /// Resolves a request to exactly one stored, non-null skill record. Text that parses as an
        /// integer is matched only by ID, never by name. Otherwise the normalized text is compared
        /// to both the enum name and the display name, and zero matches or several matches fail
        /// with a message.
        /// </summary>
        private static bool TryResolveExistingSkill(List<KeyValuePair<Skills.SkillType, Skills.Skill>> entries, string requested, out KeyValuePair<Skills.SkillType, Skills.Skill> resolved, out string error)
        {
            resolved = default(KeyValuePair<Skills.SkillType, Skills.Skill>);
            error = "";
            if (string.IsNullOrWhiteSpace(requested)) { error = "Specify an exact skill name or numeric ID."; return false; }

            string text = requested.Trim();
            int requestedId;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out requestedId))
            {
                foreach (var entry in entries)
                    if (entry.Value != null && (int)entry.Key == requestedId)
                    {
                        resolved = entry;
                        return true;
                    }
                error = "Skill ID " + requestedId + " is not recorded on the target character. No change made.";
                return false;
            }

            string normalized = NormalizeSkillName(text);
            if (normalized.Length == 0) { error = "Invalid skill name; no change made."; return false; }

            List<KeyValuePair<Skills.SkillType, Skills.Skill>> matches = new List<KeyValuePair<Skills.SkillType, Skills.Skill>>();
            foreach (var entry in entries)
            {
                if (entry.Value == null) continue;
                string enumName = NormalizeSkillName(entry.Key.ToString());
                string displayName = NormalizeSkillName(DordetorSkillSorting.GetSkillDisplayName(entry.Value));
                if (string.Equals(normalized, enumName, StringComparison.OrdinalIgnoreCase) || string.Equals(normalized, displayName, StringComparison.OrdinalIgnoreCase)) matches.Add(entry);
            }
            // Each entry is added at most once even if both its names match, so only two distinct
            // records make a name ambiguous.
            if (matches.Count != 1)
            {
                error = matches.Count == 0
                    ? "Skill not found on target: " + text + ". Use its numeric ID from kskills inspect <player>."
                    : "Ambiguous skill name: " + text + ". Use its numeric skill ID from kskills inspect <player>.";
                return false;
            }

            resolved = matches[0];
            return true;
        }

        /// <summary>
        /// Keeps only letters and digits, so "Blood-magic " becomes "Bloodmagic". Null becomes "".
        /// </summary>
        private static string NormalizeSkillName(string value)
        {
            return new string((value ?? "").Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// The six actions that act on a character. Both Dispatch and OnClientOperation use this to
        /// reject anything else.
        /// </summary>
        internal static bool IsCharacterAction(string action) { return action == "inspect" || action == "preview" || action == "preview-reset" || action == "half" || action == "reset" || action == "set"; }

        /// <summary>
        /// Runs on the machine that owns the target character, either the host or the target
        /// client. It handles preview, set, and single-skill reset or preview-reset, then falls
        /// through to the bulk path for inspect, half, and reset or preview-reset without a skill.
        /// </summary>
        private static string ApplyToLocal(string action, string skillName, string rawLevel)
        {
            Player player = Player.m_localPlayer; if (player == null || player.GetSkills() == null) return "Target character is not loaded; no change made.";
            Skills skills = player.GetSkills(); List<KeyValuePair<Skills.SkillType, Skills.Skill>> entries = VeldeVia.GetSkillEntries(skills);
            if (entries == null) return "Skill records unavailable; no change made.";
            if (action == "preview") return PreviewDeath(player, skills, entries, skillName);
            if (action == "set")
            {
                // Checked again here because on a remote target these values arrive straight from
                // the RPC.
                float testLevel; if (string.IsNullOrEmpty(skillName) || !float.TryParse(rawLevel, NumberStyles.Float, CultureInfo.InvariantCulture, out testLevel) || float.IsNaN(testLevel) || float.IsInfinity(testLevel)) return "Invalid set value; no change made.";
                KeyValuePair<Skills.SkillType, Skills.Skill> matched; string resolveError; if (!TryResolveExistingSkill(entries, skillName, out matched, out resolveError)) return resolveError;
                float before = matched.Value.m_level;
                // The God-rank check uses the level before the change and blocks the edit
                // entirely.
                if (VeldeVia.Policy.IsGodRank((int)matched.Key, before)) return "This skill is locked at God rank.";
                // TrySetSkillLevel reports the level actually stored, which the message shows
                // instead of the requested value.
                float after; if (!VeldeVia.Instance.TrySetSkillLevel(skills, matched.Key, testLevel, out after)) return "Skill could not be set.";
                return "Set " + DordetorSkillSorting.GetSkillDisplayName(matched.Value) + " (" + (int)matched.Key + ") " + F(before) + " -> " + F(after) + " for " + SafeName(player);
            }
            if ((action == "reset" || action == "preview-reset") && !string.IsNullOrWhiteSpace(skillName))
            {
                KeyValuePair<Skills.SkillType, Skills.Skill> matched; string resolveError; if (!TryResolveExistingSkill(entries, skillName, out matched, out resolveError)) return resolveError;
                float before = matched.Value.m_level;
                if (float.IsNaN(before) || float.IsInfinity(before)) return "Invalid stored skill level; no change made.";
                string name = DordetorSkillSorting.GetSkillDisplayName(matched.Value) + " (ID " + (int)matched.Key + ")";
                if (VeldeVia.Policy.IsGodRank((int)matched.Key, before)) return name + " is locked at God rank.";
                if (action == "preview-reset") return "Preview: reset " + name + " on " + SafeName(player) + ": " + F(before) + " -> 0 (NO change made).";
                // An explicit reset of a skill already at 0 is reported without calling the
                // setter.
                if (before == 0f) return "Skill " + name + " on " + SafeName(player) + " is already at 0; no change made.";
                float after; if (!VeldeVia.Instance.TrySetSkillLevel(skills, matched.Key, 0f, out after)) return "Could not reset " + name + ".";
                string done = "Reset ONLY " + name + " on " + SafeName(player) + ": " + F(before) + " -> " + F(after) + ". Other skills unchanged.";
                VeldeVia.Instance.AdminLog(done);
                return done;
            }
            // Inspect lists every finite record. Half, reset and preview-reset take only records
            // with a negative level. Example: levels 10, -4 and 0 give half touching only -4
            // (becoming -2) and reset turning -4 into 0. Results are sorted by numeric ID.
            List<KeyValuePair<Skills.SkillType, Skills.Skill>> selected = entries.Where(
                entry => entry.Value != null && !float.IsNaN(entry.Value.m_level) && !float.IsInfinity(entry.Value.m_level) && (action == "inspect" || entry.Value.m_level < 0f)).OrderBy(entry => (int)entry.Key).ToList();
            int changed = 0; int failed = 0; List<string> details = new List<string>();
            foreach (KeyValuePair<Skills.SkillType, Skills.Skill> entry in selected)
            {
                float before = entry.Value.m_level;
                if (action == "half" || action == "reset")
                {
                    float after = action == "reset" ? 0f : (before * 0.5f);
                    float confirmed; if (VeldeVia.Instance.TrySetSkillLevel(skills, entry.Key, after, out confirmed)) { changed++; details.Add(entry.Key + "[" + (int)entry.Key + "]:" + F(before) + "->" + F(confirmed)); } else failed++;
                }
                else if (details.Count < 24) details.Add(entry.Key + "[" + (int)entry.Key + "]=" + F(before) + (action == "preview-reset" ? " -> 0" : ""));
            }
            // The record count covers all selected entries, even those beyond the 24 listed.
            string summary = "kskills " + action + " on " + SafeName(player) + ": " + selected.Count + " records; changed " + changed + ", failed " + failed + ". " + string.Join(", ", details.Take(24).ToArray());
            VeldeVia.Instance.AdminLog(summary); return summary;
        }

        /// <summary>
        /// Describes what death would cost per skill, optionally for one resolved skill. If the
        /// world's DeathSkillsReset global key is set, it returns a single notice instead. Lines
        /// stop near 14800 characters with a hint, keeping the text under MaximumResultLength.
        /// </summary>
        private static string PreviewDeath(Player player, Skills skills, List<KeyValuePair<Skills.SkillType, Skills.Skill>> entries, string skillName)
        {
            if (!string.IsNullOrWhiteSpace(skillName))
            {
                KeyValuePair<Skills.SkillType, Skills.Skill> matched;
                string error;
                if (!TryResolveExistingSkill(entries, skillName, out matched, out error)) return error;
                entries = new List<KeyValuePair<Skills.SkillType, Skills.Skill>> { matched };
            }

            if (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathSkillsReset))
                return "The current world uses a full skill reset on death.";

            bool noDrain = GameSkillPatches.HasNoSkillDrain(player);
            // Example: a lower factor of 0.25 and a reduction rate of 1 give 0.25.
            float tableFactor = skills.m_DeathLowerFactor * Game.m_skillReductionRate;
            long utcNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            List<string> details = new List<string> { "Death loss preview for " + SafeName(player) };
            int length = details[0].Length;
            foreach (var entry in entries.OrderBy(entry => (int)entry.Key))
            {
                if (entry.Value == null || !SkillProgression.Finite(entry.Value.m_level)) continue;
                int id = (int)entry.Key;
                SkillDeathLoss d = GameSkillPatches.EvaluateDeath(player, id, entry.Value, tableFactor, utcNow);
                string line = DordetorSkillSorting.GetSkillDisplayName(entry.Value) + " [" + id + "] · " + GameSkillPatches.DescribeDeath(d, noDrain);
                if (length + line.Length + 1 > 14800) { details.Add("Use kskills preview <player> <skill> to see a specific record."); break; }
                details.Add(line); length += line.Length + 1;
            }
            // Only the header remains when no record had a finite level.
            if (details.Count == 1) details.Add("This character has no recorded skills.");
            return string.Join("\n", details);
        }

        /// <summary>
        /// Server-side handler for target reports. A report is accepted only for a known ticket and
        /// only from the peer it was sent to. The entry is removed before replying, so a duplicate
        /// report is ignored.
        /// </summary>
        private static void OnClientReport(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                if (package.ReadInt() != Protocol) return; int ticket = package.ReadInt(); string result = package.ReadString(); Pending pending;
                if (!PendingOperations.TryGetValue(ticket, out pending) || pending.Target != sender) return; PendingOperations.Remove(ticket);
                Reply(pending.Requester, "Remote " + pending.Action + " completed [#" + ticket + "]: " + result);
            }
            catch (Exception e) { VeldeVia.Instance.AdminWarn("Malformed target result: " + e); }
        }

        /// <summary>
        /// Client-side handler that shows results, accepted only from the server peer.
        /// </summary>
        private static void OnAdminResult(long sender, ZPackage package)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            ZNetPeer server = ZNet.instance.GetServerPeer(); if (server == null || sender != server.m_uid) return;
            try { if (package.ReadInt() != Protocol) return; ShowResult(package.ReadString()); } catch (Exception e) { VeldeVia.Instance.AdminWarn("Malformed admin response: " + e); }
        }

        /// <summary>
        /// Prints locally for the host sentinel. Otherwise it truncates the message and sends it to
        /// the requesting peer.
        /// </summary>
        private static void Reply(long requester, string message)
        {
            if (requester == LocalHostRequester) { ShowResult(message); return; }
            ZPackage package = new ZPackage(); package.Write(Protocol); package.Write(message.Length > MaximumResultLength ? message.Substring(0, MaximumResultLength) : message); Send(requester, AdminResult, package);
        }

        /// <summary>
        /// Does nothing when no ZRoutedRpc instance exists.
        /// </summary>
        private static void Send(long target, string method, ZPackage package) { if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(target, method, new object[] { package }); }

        /// <summary>
        /// Always logs the message, then looks up the game's Console singleton by reflection (field
        /// first, then property) and prints there if it is a Terminal. Any failure in that lookup
        /// is swallowed.
        /// </summary>
        private static void ShowResult(string message)
        {
            VeldeVia.Instance.AdminLog(message);
            try { Type console = AccessTools.TypeByName("Console"); FieldInfo f = console == null ? null : AccessTools.Field(console, "instance"); object value = f == null ? null : f.GetValue(null); if (value == null && console != null) { PropertyInfo p = AccessTools.Property(console, "instance"); if (p != null) value = p.GetValue(null, null); } Terminal terminal = value as Terminal; if (terminal != null) terminal.AddString(message); } catch { }
        }

        /// <summary>
        /// Calls GetPlayerName by reflection. It returns "Host" if the method is missing, returns
        /// null or throws.
        /// </summary>
        private static string SafeName(Player player) { try { MethodInfo m = AccessTools.Method(typeof(Player), "GetPlayerName", Type.EmptyTypes); if (m != null) return m.Invoke(player, null) as string ?? "Host"; } catch { } return "Host"; }
        /// <summary>
        /// Up to three decimals in invariant culture: 12.34567 becomes "12.346" and 5 becomes "5".
        /// </summary>
        private static string F(float value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
    }
}
