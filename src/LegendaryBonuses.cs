/*
 * Harmony transpilers rewrite the game's attack and crafting methods to add skill-based bonuses.
 * They also keep a client's copy of the host's skill settings current. Each attack rolls a
 * critical and a free cast at most once, and `Start` clears those rolls. A critical scales the
 * random skill factor in the damage code, and a free cast zeroes the eitr charge in `Update` or
 * the burst cost in `FireProjectileBurst`. Crafting may add one extra copy of a new item, inserted
 * just before the panel refresh. Clients poll the server over routed RPC with their known
 * revision, and the server answers only when that revision differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Dordetor.LegendarySkills {

internal static class LegendaryBonuses {
  /// <summary>
  /// Returns false when `perLevel` is not positive or the player has no entry for the skill. A
  /// chance of 1 or more succeeds without drawing a random value; otherwise it succeeds when
  /// `Random.value` falls below the chance.
  /// </summary>
  internal static bool Roll(Player player, Skills.SkillType type, float perLevel) {
    Skills.Skill skill = null;
    // The null-conditional `TryGetValue` yields null when there is no entry table, and null `!=
    // true` makes that a plain failure.
    if (perLevel <= 0f || VeldeVia.Entries(player.GetSkills())?.TryGetValue(type, out skill) != true || skill == null) return false;
    float chance = VeldeVia.Policy.LegendaryChance((int) type, skill.m_level, perLevel);
    return chance >= 1f || (chance > 0f && UnityEngine.Random.value < chance);
  }
  /// <summary>
  /// At the matched call the stack holds the actor and the skill type. Pushing the `Attack` as a
  /// third argument lets `CriticalDamage(Character, SkillType, Attack)` take the place of the
  /// instance call.
  /// </summary>
  internal static IEnumerable<CodeInstruction> ReplaceCritRoll(IEnumerable<CodeInstruction> source, MethodBase original) {
    return ReplaceCall(source, original, typeof(Character).GetMethod("GetRandomSkillFactor", new[] { typeof(Skills.SkillType) }), "CriticalDamage");
  }
  internal static IEnumerable<CodeInstruction> ReplaceEitrCharge(IEnumerable<CodeInstruction> source, MethodBase original) {
    return ReplaceCall(source, original, typeof(Character).GetMethod("UseEitr", new[] { typeof(float) }), "ChargeEitr");
  }
  internal static IEnumerable<CodeInstruction> AdjustBurstEitr(IEnumerable<CodeInstruction> source, MethodBase original) {
    var result = source.ToList();
    var cost = typeof(Attack).GetMethod("GetAttackEitr", BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
    var calls = result.Where(i => i.Calls(cost)).ToArray();
    // Right after `GetAttackEitr` returns, the cost is on the stack. Pushing `this` and calling
    // `BurstCost(float, Attack)` replaces the cost with the adjusted value.
    if (calls.Length == 1) {
      int index = result.IndexOf(calls[0]);
      result.Insert(index + 1, new CodeInstruction(OpCodes.Ldarg_0));
      result.Insert(index + 2, new CodeInstruction(OpCodes.Call, Hook("BurstCost")));
    } else Warn(original, "BurstCost");
    return result;
  }
  /// <summary>
  /// Patches only when exactly one matching call exists; with zero or several it warns and returns
  /// the code unchanged.
  /// </summary>
  private static IEnumerable<CodeInstruction> ReplaceCall(IEnumerable<CodeInstruction> source, MethodBase original, MethodInfo call, string hook) {
    var result = source.ToList();
    var calls = result.Where(i => i.Calls(call)).ToArray();
    if (calls.Length != 1) { Warn(original, hook); return result; }
    var load = new CodeInstruction(OpCodes.Ldarg_0);
    // Labels move to the inserted load so that branches targeting the call still push the extra
    // argument first.
    load.labels.AddRange(calls[0].labels);
    calls[0].labels.Clear();
    result.Insert(result.IndexOf(calls[0]), load);
    // The hook is static, so the original `callvirt` must become a plain `call`.
    calls[0].opcode = OpCodes.Call;
    calls[0].operand = Hook(hook);
    return result;
  }
  private static float CriticalDamage(Character actor, Skills.SkillType type, Attack attack) {
    // The original factor is always drawn, so non-player and non-weapon cases behave exactly as
    // before.
    float value = actor.GetRandomSkillFactor(type);
    float perLevel = VeldeVia.Policy.CriticalChancePerLevel;
    if (perLevel <= 0f || !(actor is Player player) || !IsWeapon(type)) return value;
    var rolls = Rolls.GetValue(attack, _ => new AttackRolls());
    // The first roll in an attack is cached, and every later hit of the same attack reuses it. For
    // example, a factor of 0.8 becomes 1.2 on a critical.
    bool critical = rolls.Critical ?? (rolls.Critical = Roll(player, type, perLevel)).Value;
    return critical ? value * 1.5f : value;
  }
  /// <summary>
  /// Nine weapon skill types can roll a critical.
  /// </summary>
  private static bool IsWeapon(Skills.SkillType type) => type == Skills.SkillType.Swords || type == Skills.SkillType.Knives || type == Skills.SkillType.Clubs || type == Skills.SkillType.Axes || type == Skills.SkillType.Polearms || type == Skills.SkillType.Spears || type == Skills.SkillType.Bows || type == Skills.SkillType.Unarmed || type == Skills.SkillType.Crossbows;
  private static void ChargeEitr(Character actor, float cost, Attack attack) {
    // A zero or negative cost is charged without rolling. A player with a free cast pays nothing.
    if (cost <= 0f || !(actor is Player player && HasFreeCast(player, attack))) actor.UseEitr(cost);
  }
  private static float BurstCost(float cost, Attack attack) {
    // The attacker is read through reflection; a null field or a non-player attacker keeps the
    // original cost.
    if (cost > 0f && Attacker?.GetValue(attack) is Player player && HasFreeCast(player, attack)) return 0f;
    return cost;
  }
  private static bool HasFreeCast(Player player, Attack attack) {
    float perLevel = VeldeVia.Policy.FreeCastChancePerLevel;
    // A missing `m_weapon` field or a null weapon means no free cast.
    if (perLevel <= 0f || !(Weapon?.GetValue(attack) is ItemDrop.ItemData weapon)) return false;
    var type = weapon.m_shared.m_skillType;
    if (type != Skills.SkillType.ElementalMagic && type != Skills.SkillType.BloodMagic) return false;
    var rolls = Rolls.GetValue(attack, _ => new AttackRolls());
    // The roll is shared through `Rolls`, so `Update` and `FireProjectileBurst` agree for the same
    // attack.
    return rolls.FreeCast ?? (rolls.FreeCast = Roll(player, type, perLevel)).Value;
  }
  private static MethodInfo Hook(string name) => typeof(LegendaryBonuses).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
  private static void Warn(MethodBase original, string hook) => VeldeVia.Instance?.AdminWarn("Legendary bonus " + hook + " did not match " + original.Name + ".");
  /// <summary>
  /// Weak keys let an `Attack` be collected without its cached rolls keeping it alive.
  /// </summary>
  private static readonly ConditionalWeakTable<Attack, AttackRolls> Rolls = new ConditionalWeakTable<Attack, AttackRolls>();
  private static readonly FieldInfo Weapon = typeof(Attack).GetField("m_weapon", BindingFlags.Instance | BindingFlags.NonPublic);
  private static readonly FieldInfo Attacker = typeof(Attack).GetField("m_character", BindingFlags.Instance | BindingFlags.NonPublic);
  /// <summary>
  /// Null means the bonus has not been rolled yet for this attack.
  /// </summary>
  private sealed class AttackRolls {
    internal bool? Critical;
    internal bool? FreeCast;
  }
  [HarmonyPatch]
  private static class ResetRollsPatch {
    private static IEnumerable<MethodBase> TargetMethods() => typeof(Attack).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.Name == "Start" || m.Name == "StartWithoutAnimation");
    /// <summary>
    /// Clearing on start makes a reused `Attack` object roll fresh for each new swing or cast.
    /// </summary>
    private static void Prefix(Attack __instance) => Rolls.Remove(__instance);
  }
  [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
  private static class MeleeCritPatch {
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source, MethodBase __originalMethod) => ReplaceCritRoll(source, __originalMethod);
  }
  [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
  private static class AreaCritPatch {
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source, MethodBase __originalMethod) => ReplaceCritRoll(source, __originalMethod);
  }
  [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
  private static class ProjectilePatch {
    /// <summary>
    /// The crit replacement runs first, and the eitr adjustment is then applied to its output.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source, MethodBase __originalMethod) => AdjustBurstEitr(ReplaceCritRoll(source, __originalMethod), __originalMethod);
  }
  [HarmonyPatch(typeof(Attack), "Update")]
  private static class CastCostPatch {
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source, MethodBase __originalMethod) => ReplaceEitrCharge(source, __originalMethod);
  }
}

[HarmonyPatch(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) })]
internal static class LegendaryCrafting {
  private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source, MethodBase __originalMethod) {
    var code = source.ToList();
    var upgrade = typeof(InventoryGui).GetField("m_craftUpgradeItem", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    var refresh = typeof(InventoryGui).GetMethod("UpdateCraftingPanel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
    var refreshCalls = code.Where(i => i.Calls(refresh)).ToArray();
    // Collects the instruction after each `Inventory.AddItem` overload that returns `ItemData`,
    // which is expected to store the added item.
    var adds = Enumerable.Range(0, code.Count - 1).Where(index => code[index].operand is MethodInfo add && add.DeclaringType == typeof(Inventory) && add.Name == "AddItem" && add.ReturnType == typeof(ItemDrop.ItemData)).Select(index => code[index + 1]).ToArray();
    // Requires four such stores, all into one `ItemData` local, plus one panel refresh; any other
    // shape leaves the method unpatched.
    if (upgrade == null || refreshCalls.Length != 1 || adds.Length != 4 || !(adds[0].operand is LocalBuilder output) || output.LocalType != typeof(ItemDrop.ItemData) || adds.Any(i => i.opcode != OpCodes.Stloc_S || !Equals(i.operand, output))) {
      VeldeVia.Instance?.AdminWarn("Legendary crafting bonus did not match " + __originalMethod.Name + ".");
      return code;
    }
    int position = code.IndexOf(refreshCalls[0]);
    var player = new CodeInstruction(OpCodes.Ldarg_1);
    player.labels.AddRange(refreshCalls[0].labels);
    refreshCalls[0].labels.Clear();
    // The call consumes the player, the upgrade item and the crafted item and pushes nothing, so
    // the stack before the refresh call is left as it was.
    code.InsertRange(position, new[] { player, new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, upgrade), new CodeInstruction(OpCodes.Ldloc_S, output), new CodeInstruction(OpCodes.Call, typeof(LegendaryCrafting).GetMethod("AwardExtra", BindingFlags.Static | BindingFlags.NonPublic)) });
    return code;
  }
  private static void AwardExtra(Player player, ItemDrop.ItemData upgrade, ItemDrop.ItemData crafted) {
    // Upgrades and failed crafts get no bonus; `!player` uses Unity's destroyed-object check.
    if (crafted == null || upgrade != null || !player || !LegendaryBonuses.Roll(player, Skills.SkillType.Crafting, VeldeVia.Policy.CraftingBonusPerLevel)) return;
    var inventory = player.GetInventory();
    // Adds nothing unless there is an empty slot or a stack of the same name, quality and world
    // level with room left.
    if (!inventory.HaveEmptySlot() && !(crafted.m_shared.m_maxStackSize > 1 && inventory.GetAllItems().Any(item => item.m_shared.m_name == crafted.m_shared.m_name && item.m_quality == crafted.m_quality && item.m_worldLevel == crafted.m_worldLevel && item.m_stack < item.m_shared.m_maxStackSize))) return;
    // The bonus is a single unequipped copy even when the craft produced a stack.
    var extra = crafted.Clone(); extra.m_stack = 1; extra.m_equipped = false;
    if (inventory.AddItem(extra)) player.Message(MessageHud.MessageType.TopLeft, "Legendary craft: +1 " + crafted.m_shared.m_name);
  }
}

internal static class SkillConfigSync {
  /// <summary>
  /// Both sides must agree; a request is exactly two ints, which is 8 bytes.
  /// </summary>
  private const int WireVersion = 6;
  private const string Request = "VeldeVia.ConfigRequest.v6";
  private const string Response = "VeldeVia.ConfigResponse.v6";
  internal static SkillProgression Remote { get; private set; }
  internal static bool Received { get; private set; }
  /// <summary>
  /// Meant to be called repeatedly. A new `ZRoutedRpc` instance means a new session, so handlers
  /// are registered again and the old state is dropped.
  /// </summary>
  internal static void Tick() {
    var net = ZNet.instance; var rpc = ZRoutedRpc.instance;
    if (!net || rpc == null) { if (registered != null) Reset(); return; }
    if (!ReferenceEquals(registered, rpc)) { Reset(); rpc.Register<ZPackage>(Request, OnRequest); rpc.Register<ZPackage>(Response, OnResponse); registered = rpc; }
    if (net.IsServer()) return;
    var server = net.GetServerPeer();
    if (server == null || server.m_uid == 0L) return;
    // Switching servers discards settings received from the previous one.
    if (server.m_uid != serverId) { ClearRemote(); serverId = server.m_uid; }
    if (Time.unscaledTime < nextRequest) return;
    // Polls every second until a reply arrives, then every three seconds.
    nextRequest = Time.unscaledTime + (Received ? 3f : 1f);
    var packet = new ZPackage(); packet.Write(WireVersion); packet.Write(remoteRevision); rpc.InvokeRoutedRPC(serverId, Request, packet);
  }
  private static void OnRequest(long sender, ZPackage packet) {
    var net = ZNet.instance;
    // Validates the packet size and version before reading the client's revision.
    if (!net || !net.IsServer() || net.GetPeer(sender) == null || packet?.Size() != 8 || packet.ReadInt() != WireVersion) return;
    int local = packet.ReadInt();
    float now = Time.unscaledTime;
    // Answers each sender at most once per 0.75 s.
    if (nextResponse.TryGetValue(sender, out float allowed) && now < allowed) return;
    // Wiping the table past 512 entries bounds its size at the cost of resetting every limit.
    if (nextResponse.Count > 512) nextResponse.Clear();
    nextResponse[sender] = now + 0.75f;
    int host = VeldeVia.Revision;
    // A client already on the host's revision gets no reply.
    if (local == host) return;
    var response = new ZPackage(); response.Write(WireVersion); response.Write(host);
    // When the config is not locked, only the flag is sent and the client's `Remote` becomes null.
    bool send = VeldeVia.LockConfig.Value; response.Write(send);
    if (send) SkillSettings.Write(response, VeldeVia.LocalPolicy);
    registered.InvokeRoutedRPC(sender, Response, response);
  }
  private static void OnResponse(long sender, ZPackage packet) {
    var net = ZNet.instance;
    // Accepts replies only from the current server peer, sized between 9 bytes (two ints and a
    // bool) and 8192.
    if (!net || net.IsServer() || sender == 0L || sender != serverId || net.GetServerPeer()?.m_uid != sender || packet == null || packet.Size() < 9 || packet.Size() > 8192) return;
    try {
      if (packet.ReadInt() != WireVersion) return;
      int host = packet.ReadInt();
      if (host == remoteRevision) return;
      SkillProgression received = packet.ReadBool() ? SkillSettings.ReadRemote(packet) : null;
      // Trailing bytes reject the packet.
      if (packet.GetPos() != packet.Size()) return;
      // State changes only after a complete parse, so a bad packet keeps the previous settings.
      Remote = received; remoteRevision = host; Received = true;
    } catch (Exception error) { VeldeVia.Instance.AdminWarn("Invalid host skill settings: " + error.Message); }
  }
  /// <summary>
  /// A revision of -1 makes the next reply differ, and a zero `nextRequest` sends a request on the
  /// next tick.
  /// </summary>
  private static void ClearRemote() { serverId = 0L; nextRequest = 0f; remoteRevision = -1; Received = false; Remote = null; }
  internal static void Reset() { registered = null; nextResponse.Clear(); ClearRemote(); }
  private static ZRoutedRpc registered;
  private static long serverId;
  private static float nextRequest;
  private static readonly Dictionary<long, float> nextResponse = new Dictionary<long, float>();
  private static int remoteRevision = -1;
}
}
