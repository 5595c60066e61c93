// The effect lines: the skill-driven values of the game's methods for the character now, one
// attack with a weapon of a skill, and one craft.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

static partial class Program
{
    /// <summary>
    /// Adds the effects, attack and craft commands; Program's RegisterLines calls it, so all three
    /// act on the player Main created.
    /// </summary>
    static partial void RegisterEffectLines()
    {
        // Values is an iterator, so its steps, with their temporary changes to the character, run
        // only as this loop asks for each line.
        new Terminal.ConsoleCommand("effects", "- the skill-driven values for the character now", args =>
        {
            foreach (string line in EffectLines.Values()) args.Context.AddString(line);
        });
        new Terminal.ConsoleCommand("attack", "<skill> - one attack with a weapon of that skill", args =>
        {
            // TryParseSkill takes a name in any case or a number; anything else prints the usage
            // and returns before Strike.
            if (args.Length < 2 || !TryParseSkill(args[1], out var skill)) { args.Context.AddString("Usage: attack <skill>"); return; }
            args.Context.AddString(EffectLines.Strike(skill));
        });
        new Terminal.ConsoleCommand("craft", "<item> - craft one item", args =>
        {
            // Lookup ignores case, so "Arrows" finds the arrows recipe; an unknown name prints the
            // recipe keys joined by "|" instead of crafting.
            if (args.Length < 2 || !EffectLines.Recipes.TryGetValue(args[1], out var recipe))
                args.Context.AddString("Usage: craft <" + string.Join("|", EffectLines.Recipes.Keys) + ">");
            else args.Context.AddString(EffectLines.Craft(recipe));
        });
    }

    /// <summary>
    /// Builds throwaway items, weapons and components, runs the game's methods on them for the
    /// current player and formats the results as text.
    /// </summary>
    static class EffectLines
    {
        /// <summary>
        /// Only arrows set m_amount, to 20 a craft; Craft subtracts m_amount from the gain to count
        /// extra items.
        /// </summary>
        public static readonly Dictionary<string, Recipe> Recipes = new Dictionary<string, Recipe>(StringComparer.OrdinalIgnoreCase)
        {
            ["arrows"] = new Recipe { m_item = Item("arrow", 100, 0), m_amount = 20 },
            ["sword"] = new Recipe { m_item = Item("sword", 1, 0) },
            ["shield"] = new Recipe { m_item = Item("shield", 1, 3) },
        };
        /// <summary>
        /// Built on the first craft and reused after.
        /// </summary>
        static InventoryGui gui;

        static ItemDrop.ItemData Item(string name, int maxStack, int variants)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name; item.m_shared.m_maxStackSize = maxStack; item.m_shared.m_variants = variants;
            return item;
        }

        /// <summary>
        /// The skill with its factor, as in "Swords 0.25", so each value names the skill it is read
        /// with.
        /// </summary>
        static string S(Skills.SkillType skill) => skill + " " + Number(player.GetSkillFactor(skill));

        /// <summary>Bows and crossbows shoot, staffs cast projectiles for eitr (blood magic for health
        /// too), clubs slam the area around, the rest swing.</summary>
        static ItemDrop.ItemData Weapon(Skills.SkillType skill)
        {
            // Both magics share one shape: a projectile of three bursts paid in eitr, not stamina.
            bool magic = skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic;
            var weapon = Item(skill.ToString().ToLowerInvariant() + " weapon", 1, 0);
            var shared = weapon.m_shared;
            shared.m_skillType = skill;
            if (skill == Skills.SkillType.Bows) { shared.m_drawDuration = 1f; shared.m_drawStaminaDrain = 5f; }
            if (skill == Skills.SkillType.Crossbows) shared.m_reloadTime = 3f;
            if (magic) shared.m_drawEitrDrain = 3f;
            // Projectile for bows, crossbows and magic, Area for clubs, Horizontal for the rest,
            // such as Swords.
            shared.m_attack.m_attackType = magic || skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows ? Attack.AttackType.Projectile
                : skill == Skills.SkillType.Clubs ? Attack.AttackType.Area : Attack.AttackType.Horizontal;
            shared.m_attack.m_attackStamina = magic ? 0f : 10f;
            shared.m_attack.m_attackEitr = magic ? 10f : 0f;
            // Blood magic pays 10 health on top of the 10 eitr every magic weapon costs.
            shared.m_attack.m_attackHealth = skill == Skills.SkillType.BloodMagic ? 10f : 0f;
            shared.m_attack.m_projectileBursts = magic ? 3 : 1;
            return weapon;
        }

        /// <summary>Runs an action from full pools and gives them back as they were.</summary>
        static T Rested<T>(Func<T> action)
        {
            // The finally block restores the saved pools even if the action throws, so each
            // reading starts from 100 and the character ends as it began.
            var kept = (player.m_stamina, player.m_eitr, player.m_health);
            player.m_stamina = player.m_eitr = player.m_health = 100f;
            try { return action(); }
            finally { (player.m_stamina, player.m_eitr, player.m_health) = kept; }
        }

        /// <summary>
        /// The stamina taken from a full pool: if a jump leaves 88, this gives 12.
        /// </summary>
        static float StaminaSpent(Action action) => Rested(() => { action(); return 100f - player.m_stamina; });

        /// <summary>
        /// Starts a clone of the weapon's attack from full pools and reads one cost off it.
        /// </summary>
        static float Cost(Skills.SkillType skill, Func<Attack, float> cost) => Rested(() =>
        {
            var weapon = Weapon(skill); var attack = weapon.m_shared.m_attack.Clone();
            attack.Start(player, weapon);
            return cost(attack);
        });

        public static IEnumerable<string> Values()
        {
            var skills = player.GetSkills();
            // The Swords damage range and one random roll, printed side by side.
            skills.GetRandomSkillRange(out float min, out float max, Skills.SkillType.Swords);
            yield return "damage factor (" + S(Skills.SkillType.Swords) + ") " + Number(min) + "-" + Number(max) + ", a roll " + Number(skills.GetRandomSkillFactor(Skills.SkillType.Swords));
            // Eitr is read straight off the staff's attack; stamina and health go through Cost,
            // which starts an attack first.
            var staff = Weapon(Skills.SkillType.ElementalMagic);
            yield return "attack cost: stamina " + Number(Cost(Skills.SkillType.Swords, a => a.GetAttackStamina())) + " (" + S(Skills.SkillType.Swords) + "), eitr "
                + Number(staff.m_shared.m_attack.GetAttackEitr(player, staff)) + " (" + S(Skills.SkillType.ElementalMagic) + "), health "
                + Number(Cost(Skills.SkillType.BloodMagic, a => a.GetAttackHealth())) + " (" + S(Skills.SkillType.BloodMagic) + ")";
            var bow = Weapon(Skills.SkillType.Bows);
            // GetAttackDrawPercentage reads the right-hand item and draw time, so a bow held 0.5 s
            // is put in and both are restored before the line is yielded; 0.5 prints as 50%.
            var (held, drawn) = (player.m_rightItem, player.m_attackDrawTime);
            (player.m_rightItem, player.m_attackDrawTime) = (bow, 0.5f);
            float draw = player.GetAttackDrawPercentage();
            (player.m_rightItem, player.m_attackDrawTime) = (held, drawn);
            yield return "bow drawn " + Number(draw * 100f) + "% after 0.5 s, draw stamina " + Number(bow.GetDrawStaminaDrain()) + "/s (" + S(Skills.SkillType.Bows)
                + "); staff draw eitr " + Number(staff.GetDrawEitrDrain()) + "/s (" + S(Skills.SkillType.ElementalMagic) + "); crossbow reload "
                + Number(Weapon(Skills.SkillType.Crossbows).GetWeaponLoadingTime()) + " s (" + S(Skills.SkillType.Crossbows) + ")";
            // Run, jump, swim and sneak are measured by calling the game's method once through
            // StaminaSpent; dodge and build come from getters.
            yield return "stamina: dodge " + Number(player.GetDodgeStaminaUse()) + " (" + S(Skills.SkillType.Dodge) + "), run " + Number(StaminaSpent(player.CheckRun))
                + "/s (" + S(Skills.SkillType.Run) + "), jump " + Number(StaminaSpent(() => player.Jump())) + " (" + S(Skills.SkillType.Jump) + "), swim "
                + Number(StaminaSpent(player.OnSwimming)) + "/s (" + S(Skills.SkillType.Swim) + "), sneak " + Number(StaminaSpent(player.OnSneaking)) + "/s ("
                + S(Skills.SkillType.Sneak) + "), build " + Number(player.GetBuildStamina()) + " (" + S(Skills.SkillType.Crafting) + ")";
            player.UpdateStealth();
            yield return "sneak visibility " + Number(player.m_stealthVisibility) + " (" + S(Skills.SkillType.Sneak) + ")";

            // One scratch object carries the saddle, float, crop and summon components and is
            // destroyed after the summon runs.
            var thing = new GameObject("Effects");
            var sadle = thing.AddComponent<Sadle>();
            sadle.m_rider = player;
            // One riding step of 1; the line reports the saddle's stamina drop from 100.
            sadle.UpdateRiding(1f);
            yield return "mount stamina " + Number(100f - sadle.m_stamina) + "/s (" + S(Skills.SkillType.Ride) + ")";
            var fishing = thing.AddComponent<FishingFloat>();
            fishing.m_owner = player;
            fishing.FixedUpdate();
            yield return "fishing: hook chance " + Number(fishing.m_hookChance) + ", reel speed " + Number(fishing.m_reelSpeed) + ", pull stamina " + Number(fishing.m_pullStamina)
                + " (" + S(Skills.SkillType.Fishing) + ")";
            var crop = thing.AddComponent<Piece>();
            crop.OnPlaced();
            yield return "crop: yield " + Number(crop.m_yield) + ", growth speed " + Number(crop.m_growSpeed) + " (" + S(Skills.SkillType.Farming) + ")";
            var summon = thing.AddComponent<SpawnAbility>();
            summon.m_owner = player;
            // Calling MoveNext until Spawn's enumerator ends runs the whole routine at once,
            // without waiting for frames, before m_spawnedPower is read.
            for (var spawn = summon.Spawn(); spawn.MoveNext();) { }
            UnityEngine.Object.Destroy(thing);
            yield return "summon power " + Number(summon.m_spawnedPower[0]) + " (" + S(Skills.SkillType.BloodMagic) + ")";
            // Base 100 plus 2 per level; SetLevel gets the character's BloodMagic level, printed
            // next to the total.
            var shield = new SE_Shield { m_levelUpSkillOnBreak = Skills.SkillType.BloodMagic, m_absorbDamage = 100f, m_absorbDamagePerSkillLevel = 2f };
            float level = skills.GetSkillLevel(Skills.SkillType.BloodMagic);
            shield.SetLevel(1, level);
            yield return "shield absorbs " + Number(shield.m_totalAbsorbDamage) + " (BloodMagic level " + Number(level) + ")";
        }

        /// <summary>One attack from full pools; a damage factor above the top of the skill's range is a critical hit.</summary>
        public static string Strike(Skills.SkillType skill)
        {
            var weapon = Weapon(skill);
            var attack = weapon.m_shared.m_attack.Clone();
            // Unlike Rested, the pools are filled but not restored, so the character keeps the
            // spend, printed as each pool's drop from 100.
            player.m_stamina = player.m_eitr = player.m_health = 100f;
            if (!attack.Start(player, weapon)) return "Not enough stamina, eitr or health";
            while (!attack.IsDone()) attack.Update(0.1f);
            player.GetSkills().GetRandomSkillRange(out float min, out float max, skill);
            // Critical only above the top by more than 0.0001, so float rounding at the top is not
            // marked: with a top of 1, 1.00005 is plain and 1.5 critical.
            return attack.m_attackType + " attack with " + S(skill) + ": damage factor "
                + string.Join(", ", attack.m_hitFactors.Select(f => Number(f) + (f > max + 1e-4f ? " critical" : ""))) + " (range " + Number(min) + "-" + Number(max)
                + "), spent stamina " + Number(100f - player.m_stamina) + ", eitr " + Number(100f - player.m_eitr) + ", health " + Number(100f - player.m_health);
        }

        /// <summary>One craft; prints what the inventory gained, the extra item included.</summary>
        public static string Craft(Recipe recipe)
        {
            // A Unity object tests false when null or destroyed, so the gui is built on first use
            // and rebuilt if destroyed.
            if (!gui) gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            var inventory = player.GetInventory();
            // Sums units over every stack with the item's name, so a gain merged into an existing
            // stack still counts.
            int before = inventory.GetAllItems().Where(i => i.m_shared.m_name == recipe.m_item.m_shared.m_name).Sum(i => i.m_stack);
            gui.m_craftRecipe = recipe;
            gui.DoCrafting(player);
            // Arrows: 40 before and 61 after is 21 added, shown with "1 extra" over m_amount 20;
            // 20 or fewer shows none.
            int added = inventory.GetAllItems().Where(i => i.m_shared.m_name == recipe.m_item.m_shared.m_name).Sum(i => i.m_stack) - before;
            return "Added " + added + " " + recipe.m_item.m_shared.m_name + (added > recipe.m_amount ? " (" + (added - recipe.m_amount) + " extra)" : "")
                + " (" + S(Skills.SkillType.Crafting) + ")";
        }
    }
}
