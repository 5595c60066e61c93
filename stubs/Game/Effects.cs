// Stand-in for the game's skill-driven actions: jumping, swimming, dodging, sneaking, running and
// building stamina (Character, Humanoid, Player), bows, staffs and crossbows (ItemDrop.ItemData),
// attacks with their costs and damage rolls (Attack), riding (Sadle), fishing (FishingFloat), crops
// (Piece), summons (SpawnAbility), magic shields (SE_Shield), and crafting into the inventory
// (Inventory, InventoryGui, Recipe). Each value comes from the character's skill factor.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class Character
{
    public float m_jumpForce = 8f, m_lastJumpForce;

    /// <summary>A jump needs its stamina unless it is forced; a forced jump without it is half as high.</summary>
    public bool Jump(bool force = false)
    {
        if (!force && !HaveStamina(m_jumpStaminaUsage)) return false;
        m_lastJumpForce = force && !HaveStamina(m_jumpStaminaUsage) ? m_jumpForce * 0.5f : m_jumpForce;
        OnJump();
        return true;
    }

    public virtual void OnJump() { }
    public bool HaveEitr(float amount = 0f) => m_eitr >= amount;
}

public partial class Humanoid
{
    public ItemDrop.ItemData m_rightItem;
    public float m_attackDrawTime;

    /// <summary>How far the weapon in hand is drawn: skill shortens the draw to a fifth of its duration.</summary>
    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = m_rightItem;
        if (weapon == null || weapon.m_shared.m_drawDuration <= 0f || m_attackDrawTime <= 0f) return 0f;
        float factor = GetSkillFactor(weapon.m_shared.m_skillType);
        float duration = Mathf.Lerp(weapon.m_shared.m_drawDuration, weapon.m_shared.m_drawDuration * 0.2f, factor);
        return Mathf.Clamp01(m_attackDrawTime / duration);
    }
}

public partial class Player
{
    public float m_swimStaminaDrainMinSkill = 5f, m_swimStaminaDrainMaxSkill = 2f;
    public float m_dodgeStaminaUsage = 10f, m_runStaminaDrain = 10f, m_sneakStaminaDrain = 5f, m_buildStaminaUsage = 10f;
    public float m_stealthVisibility = 1f;
    public bool m_running;

    /// <summary>One second of swimming.</summary>
    public void OnSwimming()
    {
        float factor = GetSkillFactor(Skills.SkillType.Swim);
        UseStamina(Mathf.Lerp(m_swimStaminaDrainMinSkill, m_swimStaminaDrainMaxSkill, factor));
    }

    public float GetDodgeStaminaUse()
    {
        float factor = GetSkillFactor(Skills.SkillType.Dodge);
        return m_dodgeStaminaUsage * Mathf.Lerp(1f, 0.67f, factor);
    }

    /// <summary>How easily the sneaking player is seen, from 1 untrained to a fifth.</summary>
    public void UpdateStealth()
    {
        float factor = GetSkillFactor(Skills.SkillType.Sneak);
        m_stealthVisibility = Mathf.Lerp(1f, 0.2f, factor);
    }

    /// <summary>One second of running, while the stamina lasts; skill halves the drain.</summary>
    public void CheckRun()
    {
        float factor = GetSkillFactor(Skills.SkillType.Run);
        float drain = m_runStaminaDrain * Mathf.Lerp(1f, 0.5f, factor);
        m_running = HaveStamina(drain);
        if (m_running) UseStamina(drain);
    }

    /// <summary>One second of sneaking; most of the saving comes early in training.</summary>
    public void OnSneaking()
    {
        float factor = GetSkillFactor(Skills.SkillType.Sneak);
        UseStamina(m_sneakStaminaDrain * Mathf.Lerp(1f, 0.25f, Mathf.Pow(factor, 0.5f)));
    }

    public override void OnJump() => UseStamina(m_jumpStaminaUsage);

    /// <summary>The stamina a placed piece takes: skill takes up to half of it off.</summary>
    public float GetBuildStamina()
    {
        float factor = GetSkillFactor(Skills.SkillType.Crafting);
        return m_buildStaminaUsage - m_buildStaminaUsage * 0.5f * factor;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1, m_variants;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack();
            public float m_drawDuration, m_drawStaminaDrain, m_drawEitrDrain, m_reloadTime;
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_worldLevel, m_variant;
        public string m_crafterName = "";
        public bool m_equipped;
        public ItemData Clone() => (ItemData)MemberwiseClone();

        /// <summary>Stamina per second of holding the draw: the local player's skill takes up to a third off.</summary>
        public float GetDrawStaminaDrain()
        {
            if (m_shared.m_drawStaminaDrain <= 0f || !Player.m_localPlayer) return m_shared.m_drawStaminaDrain;
            float factor = Player.m_localPlayer.GetSkillFactor(m_shared.m_skillType);
            return m_shared.m_drawStaminaDrain - m_shared.m_drawStaminaDrain * 0.33f * factor;
        }

        public float GetDrawEitrDrain()
        {
            if (m_shared.m_drawEitrDrain <= 0f || !Player.m_localPlayer) return m_shared.m_drawEitrDrain;
            float factor = Player.m_localPlayer.GetSkillFactor(m_shared.m_skillType);
            return m_shared.m_drawEitrDrain - m_shared.m_drawEitrDrain * 0.33f * factor;
        }

        /// <summary>Seconds to reload: skill cuts them to a third.</summary>
        public float GetWeaponLoadingTime()
        {
            if (m_shared.m_reloadTime <= 0f || !Player.m_localPlayer) return m_shared.m_reloadTime;
            float factor = Player.m_localPlayer.GetSkillFactor(m_shared.m_skillType);
            return Mathf.Lerp(m_shared.m_reloadTime, m_shared.m_reloadTime / 3f, factor);
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width = 8, m_height = 4;

    /// <summary>Fills stacks of the same item first, then a free slot; false when some did not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (stack == item || stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality || stack.m_worldLevel != item.m_worldLevel) continue;
            int moved = System.Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack <= 0) return true;
        if (!HaveEmptySlot()) return false;
        m_inventory.Add(item);
        return true;
    }

    /// <summary>A new item made from a prototype; null when it does not fit.</summary>
    public ItemDrop.ItemData AddItem(ItemDrop.ItemData prototype, int amount, int quality, int variant, string crafterName)
    {
        ItemDrop.ItemData item = prototype.Clone();
        item.m_stack = amount; item.m_quality = quality; item.m_variant = variant;
        item.m_crafterName = crafterName; item.m_equipped = false;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class Recipe
{
    public ItemDrop.ItemData m_item;
    public int m_amount = 1;
}

public class InventoryGui : MonoBehaviour
{
    public ItemDrop.ItemData m_craftUpgradeItem;
    public Recipe m_craftRecipe;
    public int m_craftVariant;

    /// <summary>Makes the selected recipe: an upgrade raises the chosen item's quality; new items that do not
    /// stack are made one by one and signed by their crafter.</summary>
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        string crafterName = player.GetPlayerName();
        ItemDrop.ItemData crafted = null;
        if (recipe == null) return;
        if (upgrade != null)
        {
            // The upgraded item keeps its look and its crafter.
            inventory.RemoveItem(upgrade);
            crafted = inventory.AddItem(recipe.m_item, 1, upgrade.m_quality + 1, upgrade.m_variant, upgrade.m_crafterName);
        }
        else if (recipe.m_item.m_shared.m_maxStackSize > 1)
            crafted = inventory.AddItem(recipe.m_item, recipe.m_amount, 1, 0, "");
        else if (recipe.m_item.m_shared.m_variants > 1)
            for (int i = 0; i < recipe.m_amount; i++)
                crafted = inventory.AddItem(recipe.m_item, 1, 1, m_craftVariant, crafterName);
        else
            for (int i = 0; i < recipe.m_amount; i++)
                crafted = inventory.AddItem(recipe.m_item, 1, 1, 0, crafterName);
        if (crafted == null) player.Message(MessageHud.MessageType.Center, "$inventory_full");
        UpdateCraftingPanel();
    }

    /// <summary>The panel is rebuilt from the inventory, so a chosen upgrade item is let go.</summary>
    public void UpdateCraftingPanel(bool focusView = false) => m_craftUpgradeItem = null;
}

public class Attack
{
    public enum AttackType { Horizontal, Area, Projectile }
    public AttackType m_attackType;
    public float m_attackStamina = 10f, m_attackEitr, m_attackHealth, m_attackHitTime = 0.3f;
    public float m_attackForce = 20f, m_projectileAccuracy = 2f, m_projectileAccuracyMin = 20f;
    public int m_projectileBursts = 1;
    /// <summary>What the attack did: each hit's damage factor, the push of a swing, the spread of projectiles.</summary>
    public List<float> m_hitFactors = new List<float>();
    public float m_hitForce, m_spread;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private float m_time;
    private bool m_done;

    public Attack Clone() => (Attack)MemberwiseClone();
    public bool IsDone() => m_done;

    /// <summary>Begins the attack if the character has what it costs; stamina and health go at once, eitr when it strikes.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character; m_weapon = weapon; m_time = 0f; m_done = false; m_hitFactors = new List<float>();
        float stamina = GetAttackStamina(), health = GetAttackHealth();
        if (!character.HaveStamina(stamina) || !character.HaveEitr(GetAttackEitr()) || character.m_health <= health) return false;
        character.UseStamina(stamina);
        character.m_health -= health;
        return true;
    }

    /// <summary>An attack that strikes at once, without waiting for its animation.</summary>
    public bool StartWithoutAnimation(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (!Start(character, weapon)) return false;
        m_time = m_attackHitTime;
        Update(0f);
        return true;
    }

    public void Update(float dt)
    {
        if (m_done || !m_character) return;
        m_time += dt;
        if (m_time < m_attackHitTime) return;
        m_done = true;
        float eitr = GetAttackEitr();
        if (eitr > 0f) m_character.UseEitr(eitr);
        if (m_attackType == AttackType.Projectile) FireProjectileBurst();
        else if (m_attackType == AttackType.Area) DoAreaAttack();
        else DoMeleeAttack();
    }

    /// <summary>A swing: skill adds to its push, and the hit rolls its damage factor.</summary>
    public void DoMeleeAttack()
    {
        float factor = m_character.GetSkillFactor(m_weapon.m_shared.m_skillType);
        m_hitForce = Mathf.Lerp(m_attackForce * 0.5f, m_attackForce, factor);
        m_hitFactors.Add(m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType));
    }

    /// <summary>A slam: everything around is hit at full push with one damage roll.</summary>
    public void DoAreaAttack()
    {
        m_hitForce = m_attackForce;
        m_hitFactors.Add(m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType));
    }

    /// <summary>Skill narrows the spread; every shot of the burst after the first costs the attack's eitr
    /// again, and the burst stops when the caster has none left.</summary>
    public void FireProjectileBurst()
    {
        float factor = m_character.GetSkillFactor(m_weapon.m_shared.m_skillType);
        m_spread = Mathf.Lerp(m_projectileAccuracyMin, m_projectileAccuracy, factor);
        float eitr = GetAttackEitr();
        for (int i = 0; i < m_projectileBursts; i++)
        {
            if (i > 0)
            {
                if (!m_character.HaveEitr(eitr)) break;
                m_character.UseEitr(eitr);
            }
            m_hitFactors.Add(m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType));
        }
    }

    /// <summary>Costs of the attack: skill takes up to a third off each.</summary>
    public float GetAttackStamina()
    {
        if (m_attackStamina <= 0f) return 0f;
        float factor = m_character.GetSkillFactor(m_weapon.m_shared.m_skillType);
        return m_attackStamina - m_attackStamina * 0.33f * factor;
    }

    public float GetAttackHealth()
    {
        if (m_attackHealth <= 0f) return 0f;
        float factor = m_character.GetSkillFactor(m_weapon.m_shared.m_skillType);
        return m_attackHealth - m_attackHealth * 0.33f * factor;
    }

    private float GetAttackEitr() => GetAttackEitr(m_character, m_weapon);

    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon)
    {
        if (m_attackEitr <= 0f) return 0f;
        float factor = character.GetSkillFactor(weapon.m_shared.m_skillType);
        return m_attackEitr - m_attackEitr * 0.33f * factor;
    }
}

public class Sadle : MonoBehaviour
{
    public Character m_rider;
    public float m_runStaminaDrain = 10f, m_stamina = 100f;

    public float GetRiderSkill() => m_rider ? m_rider.GetSkillFactor(Skills.SkillType.Ride) : 0f;

    /// <summary>The mount runs for dt seconds; a skilled rider tires it down to a fifth.</summary>
    public void UpdateRiding(float dt)
    {
        float skill = GetRiderSkill();
        float drain = Mathf.Lerp(m_runStaminaDrain, m_runStaminaDrain * 0.2f, skill);
        m_stamina = Mathf.Max(0f, m_stamina - drain * dt);
    }
}

public class FishingFloat : MonoBehaviour
{
    public Character m_owner;
    public float m_hookChance, m_reelSpeed, m_pullStamina;

    /// <summary>The line in the water: the owner's skill sets the chance a bite hooks, the reel speed and the
    /// stamina a pull takes.</summary>
    public void FixedUpdate()
    {
        if (!m_owner) return;
        float factor = m_owner.GetSkillFactor(Skills.SkillType.Fishing);
        m_hookChance = Mathf.Lerp(0.5f, 0.9f, factor);
        m_reelSpeed = Mathf.Lerp(2f, 4f, factor);
        m_pullStamina = Mathf.Lerp(10f, 3f, factor);
    }
}

/// <summary>A crop tended by the local player: farming sets how much it yields and how fast it grows.</summary>
public class Piece : MonoBehaviour
{
    public float m_yield = 2f, m_growSpeed = 1f;

    public void Awake()
    {
        Player farmer = Player.m_localPlayer;
        if (!farmer) return;
        float factor = farmer.GetSkillFactor(Skills.SkillType.Farming);
        m_yield = Mathf.Lerp(2f, 4f, factor);
    }

    public void OnPlaced()
    {
        Player farmer = Player.m_localPlayer;
        if (!farmer) return;
        float factor = farmer.GetSkillFactor(Skills.SkillType.Farming);
        m_growSpeed = Mathf.Lerp(1f, 1.5f, factor);
    }
}

public class SpawnAbility : MonoBehaviour
{
    public float m_copySkillToRandomFactor = 1f;
    public Character m_owner;
    public Skills.SkillType m_copySkill = Skills.SkillType.BloodMagic;
    public int m_spawnCount = 1;
    public List<float> m_spawnedPower = new List<float>();

    /// <summary>One summon a frame; each one's power grows with the summoner's skill.</summary>
    public IEnumerator Spawn()
    {
        float factor = m_owner ? m_owner.GetSkillFactor(m_copySkill) : 0f;
        for (int i = 0; i < m_spawnCount; i++)
        {
            m_spawnedPower.Add(1f + factor * m_copySkillToRandomFactor);
            yield return null;
        }
    }
}

public class SE_Shield
{
    public Skills.SkillType m_levelUpSkillOnBreak;
    public float m_absorbDamage, m_absorbDamagePerSkillLevel, m_totalAbsorbDamage;

    /// <summary>The damage the shield takes: its base for each item level, plus its caster's skill level.</summary>
    public void SetLevel(int itemLevel, float skillLevel) =>
        m_totalAbsorbDamage = m_absorbDamage * itemLevel + m_absorbDamagePerSkillLevel * skillLevel;
}
