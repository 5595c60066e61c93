// Stand-in for the game's characters (Character, Humanoid, Player), world rates (Game) and the
// on-screen message area (MessageHud, printed to standard output). The skill-driven members that the
// plugin rewrites are in Effects.cs.
using System.Collections.Generic;
using UnityEngine;

public static class Game
{
    public static float m_skillGainRate = 1f;
    public static float m_skillReductionRate = 1f;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public partial class Character : MonoBehaviour
{
    public float m_jumpStaminaUsage = 10f;
    public float m_stamina = 100f;
    public float m_eitr = 100f;
    public float m_health = 100f;

    public virtual Skills GetSkills() => null;
    public float GetSkillFactor(Skills.SkillType skill) => GetSkills() ? GetSkills().GetSkillFactor(skill) : 0f;
    public float GetRandomSkillFactor(Skills.SkillType skill) => GetSkills() ? GetSkills().GetRandomSkillFactor(skill) : 0.4f;
    public virtual bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public virtual void UseStamina(float stamina) => m_stamina = Mathf.Max(0f, m_stamina - stamina);
    public virtual void UseEitr(float eitr) => m_eitr = Mathf.Max(0f, m_eitr - eitr);
}

public partial class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_hardDeathCooldown = 600f;
    private string m_playerName = "";
    private Skills m_skills;
    private float m_lastHardDeath = float.NegativeInfinity;

    private void Awake() => m_skills = gameObject.AddComponent<Skills>();

    public override Skills GetSkills() => m_skills;
    public string GetPlayerName() => m_playerName;
    public void SetPlayerName(string name) => m_playerName = name;

    /// <summary>A death counts as hard, and drains skills, unless the last hard death was within the cooldown.</summary>
    private bool HardDeath() => Time.realtimeSinceStartup - m_lastHardDeath > m_hardDeathCooldown;

    /// <summary>The character dies.</summary>
    public void OnDeath()
    {
        if (!HardDeath()) return;
        m_lastHardDeath = Time.realtimeSinceStartup;
        m_skills.LowerAllSkills(m_skills.m_DeathLowerFactor * Game.m_skillReductionRate);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        System.Console.WriteLine("[" + type + "] " + msg);
}
