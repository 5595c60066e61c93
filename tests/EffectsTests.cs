/*
 * Checks how skill levels outside 0..100 reach the game's effect formulas: run and jump stamina,
 * random damage factors, harvest yield, summon power, critical hits, free casts and the crafting
 * bonus. Weapon builds a melee item, or a two-burst projectile staff when given an eitr cost.
 * Strike refills both pools, runs the weapon's attack to its end in 0.1-second steps, and returns
 * it so hit factors and pool costs can be read. Each test first sets levels with the raiseskill
 * console command. Some tests change a setting through TestWorld.Config partway through, and that
 * change applies to the calls made after it.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Skills.SkillType;

public class EffectsTests
{
    /// <summary>A melee weapon, or with an eitr cost a staff that fires a burst of two.</summary>
    private static ItemDrop.ItemData Weapon(Skills.SkillType skill, float eitr = 0f)
    {
        var weapon = new ItemDrop.ItemData();
        weapon.m_shared.m_skillType = skill;
        weapon.m_shared.m_attack.m_attackEitr = eitr;
        // The projectile type with two bursts makes one Strike spend the eitr cost twice and
        // record two hit factors, which the free-cast test counts.
        if (eitr > 0f) { weapon.m_shared.m_attack.m_attackType = Attack.AttackType.Projectile; weapon.m_shared.m_attack.m_projectileBursts = 2; }
        return weapon;
    }

    /// <summary>One attack from full pools, run to its end.</summary>
    private static Attack Strike(Player player, ItemDrop.ItemData weapon)
    {
        // Both pools start at 100, so callers read a cost as the drop from 100.
        player.m_stamina = player.m_eitr = 100f;
        // Start and Update run on a clone, not on the attack object held in the item's shared
        // data.
        var attack = weapon.m_shared.m_attack.Clone();
        // A refused start fails the test here rather than returning an attack that never ran.
        Assert.True(attack.Start(player, weapon));
        while (!attack.IsDone()) attack.Update(0.1f);
        return attack;
    }

    [Fact]
    public void ExtendedAndNegativeFactorsReachTheGameFormulasWithinTheFloors()
    {
        using var game = new TestWorld();
        var player = game.Player;
        // Stamina is reset to 100 before the action, so the result is what that one action used.
        float Spent(System.Action action) { player.m_stamina = 100f; action(); return 100f - player.m_stamina; }
        // Run, Jump and Swords go past 100; Farming and BloodMagic go below zero.
        foreach (var line in new[] { "raiseskill Run 150", "raiseskill Jump 150", "raiseskill Swords 150", "raiseskill Farming -100", "raiseskill BloodMagic -50" }) game.Run(line);
        // A factor above 1 only appears because levels past 100 extend the factor beyond its
        // normal ceiling.
        Assert.True(player.GetSkillFactor(Run) > 1f);
        // At 100 the game's own run drain is half of 10 and a jump costs the full 10.
        Assert.True(Spent(player.CheckRun) < 5f);
        Assert.True(Spent(() => player.Jump()) < 10f);
        Assert.True(player.GetRandomSkillFactor(Swords) > 1f);
        // raiseskill adds to the current level, so Run moves from 150 to -50 or lower.
        game.Run("raiseskill Run -200");
        Assert.Equal(-0.5f, player.GetSkillFactor(Run), 3);
        // A negative factor pushes the run drain above its level-0 value.
        Assert.True(Spent(player.CheckRun) > 10f);
        // Farming -100 would yield nothing; the harvest floor keeps half of the untrained 2.
        Assert.Equal(1f, new GameObject("crop").AddComponent<Piece>().m_yield, 3);
        // At half the negative effect, -50 takes a quarter off the summon's power of 1, once.
        TestWorld.Config["4 - Effects and Bonuses", "Negative Effect"].BoxedValue = 0.5f;
        var summon = new GameObject("summon").AddComponent<SpawnAbility>();
        summon.m_owner = player;
        // Spawn returns an enumerator; a single MoveNext runs it far enough to record the spawned
        // power.
        summon.Spawn().MoveNext();
        Assert.Equal(0.75f, summon.m_spawnedPower[0], 3);
    }

    [Fact]
    public void CriticalHitsAndFreeCastsHappenOnlyPastHundred()
    {
        // The per-level chances are high enough that level 200 makes crits and free casts certain,
        // so the assertions below never depend on chance.
        using var game = new TestWorld("[4 - Effects and Bonuses]\nCritical Chance Per Level = 100\nFree Cast Chance Per Level = 100\n");
        foreach (var line in new[] { "raiseskill Swords 200", "raiseskill Knives 100", "raiseskill ElementalMagic 200", "raiseskill BloodMagic 100" }) game.Run(line);
        bool Critical(Skills.SkillType skill)
        {
            // The top of the normal random range is the largest non-critical factor; anything
            // above it, past a small float tolerance, counts as a critical hit.
            game.Skills.GetRandomSkillRange(out _, out float max, skill);
            return Strike(game.Player, Weapon(skill)).m_hitFactors.Single() > max + 1e-4f;
        }
        Assert.True(Critical(Swords));
        Assert.False(Critical(Knives));
        // ElementalMagic at 200 fires both bursts, and both are free, so eitr stays at 100.
        Assert.Equal(2, Strike(game.Player, Weapon(ElementalMagic, 10f)).m_hitFactors.Count);
        Assert.Equal(100f, game.Player.m_eitr);
        // BloodMagic at exactly 100 gets no free cast, so each of the two bursts takes 6.7 eitr.
        Strike(game.Player, Weapon(BloodMagic, 10f));
        Assert.Equal(100f - 2 * 6.7f, game.Player.m_eitr, 3);
    }

    [Fact]
    public void CraftingPastHundredAddsOneExtraItemButNotToUpgrades()
    {
        // The bonus only applies past level 100, so the first craft at 100 adds nothing extra.
        using var game = new TestWorld("[4 - Effects and Bonuses]\nCrafting Bonus Per Level = 100\n");
        var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        var items = game.Player.GetInventory().GetAllItems();
        // Stacks are summed by name before and after crafting, so the result counts new items
        // however they are split across stacks.
        int Craft(string name, int maxStack, int amount)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name; item.m_shared.m_maxStackSize = maxStack;
            int before = items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
            gui.m_craftRecipe = new Recipe { m_item = item, m_amount = amount };
            gui.DoCrafting(game.Player);
            return items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack) - before;
        }
        game.Run("raiseskill Crafting 100");
        Assert.Equal(20, Craft("arrow", 100, 20));
        // The second call lifts Crafting from 100 to 200.
        game.Run("raiseskill Crafting 100");
        // 20 crafted plus one bonus item gives 21.
        Assert.Equal(21, Craft("arrow", 100, 20));
        Assert.Equal(2, Craft("sword", 1, 1));
        // Setting an upgrade target makes DoCrafting raise that sword's quality instead of adding
        // a new sword, and no bonus sword appears.
        gui.m_craftUpgradeItem = items.First(i => i.m_shared.m_name == "sword");
        Assert.Equal(0, Craft("sword", 1, 1));
        Assert.Single(items, i => i.m_shared.m_name == "sword" && i.m_quality == 2);
    }
}
