// PLACEHOLDER: signatures only; replaced by the skill-driven game methods the plugin rewrites.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class Character
{
    public bool Jump(bool force = false) => HaveStamina(m_jumpStaminaUsage) && HaveStamina(m_jumpStaminaUsage);
}

public partial class Humanoid
{
    public float GetAttackDrawPercentage() => 0f;
}

public partial class Player
{
    public void OnSwimming() { }
    public float GetDodgeStaminaUse() => 0f;
    public void UpdateStealth() { }
    public void CheckRun() { }
    public void OnSneaking() { }
    public void OnJump() { }
    public float GetBuildStamina() => 0f;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public Skills.SkillType m_skillType;
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_worldLevel;
        public bool m_equipped;
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetDrawStaminaDrain() => 0f;
        public float GetDrawEitrDrain() => 0f;
        public float GetWeaponLoadingTime() => 0f;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public bool AddItem(ItemDrop.ItemData item) { m_inventory.Add(item); return true; }
    public bool HaveEmptySlot() => true;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class InventoryGui : MonoBehaviour
{
    public ItemDrop.ItemData m_craftUpgradeItem;
    public void DoCrafting(Player player) { }
    public void UpdateCraftingPanel(bool focusView = false) { }
}

public class Attack
{
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => 0f;
    public float GetAttackStamina() => 0f;
    public float GetAttackHealth() => 0f;
    public void DoMeleeAttack() { }
    public void DoAreaAttack() { }
    public void FireProjectileBurst() { }
    public void Update(float dt) { }
    public bool Start() => m_character && m_weapon != null;
}

public class Sadle : MonoBehaviour { public void UpdateRiding(float dt) { } }
public class FishingFloat : MonoBehaviour { public void FixedUpdate() { } }
public class Piece : MonoBehaviour { public void Awake() { } public void OnPlaced() { } }

public class SpawnAbility : MonoBehaviour
{
    public float m_copySkillToRandomFactor;
    public IEnumerator Spawn() { yield break; }
}

public class SE_Shield
{
    public Skills.SkillType m_levelUpSkillOnBreak;
    public float m_absorbDamage, m_absorbDamagePerSkillLevel;
    public void SetLevel(int itemLevel, float skillLevel) { }
}
