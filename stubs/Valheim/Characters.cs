// Stand-in for the game's creatures (the game is not rebuilt here): health kept on the ZDO, plain
// AI that senses, targets, follows, wanders and attacks each frame, attacks that hit, attach,
// shoot projectiles and spread area effects, and status effects. Members that the plug-in patches
// or reflects are kept out of inlining so a patch is never skipped.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Hits here go straight to health with no damage modifiers, RPCs or status-effect manager; the
/// game routes damage through the owning peer, resistances and timed effects.
/// </summary>
public interface IDestructible { void Damage(HitData hit); }

public sealed class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
    public DamageTypes m_damage;
    public ZDOID m_attacker = ZDOID.None;
    public int m_statusEffectHash;
    public Vector3 m_point;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go ? go.GetComponent<Character>() : null;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    private int m_nameHash;
    public int NameHash() { if (m_nameHash == 0) m_nameHash = name.GetStableHashCode(); return m_nameHash; }
    public virtual void Apply(Character character) { }
}

public sealed class SE_Stats : StatusEffect
{
    public float m_healthPerTick, m_healthUpFront, m_healthOverTime, m_healthRegenMultiplier = 1f, m_damageModifier = 1f;
    /// <summary>
    /// Up-front and over-time healing land together at once here; the game spreads m_healthOverTime
    /// across the effect's duration.
    /// </summary>
    public override void Apply(Character character) => character.Heal(m_healthUpFront + m_healthOverTime);
}

public sealed class SE_Shield : StatusEffect
{
    public float m_absorbDamage, m_absorbDamageWorldLevel, m_absorbDamagePerSkillLevel;
    public override void Apply(Character character) => character.m_shield = m_absorbDamage;
}

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public float m_swimDepth = 1f;
    public float m_speed = 2f, m_runSpeed = 5f;
    public EffectList m_deathEffects = new EffectList();
    public bool m_aiSkipTarget;
    public float m_shield;
    /// <summary>Name hashes of the status effects that landed on this character.</summary>
    public List<int> m_statusEffects = new List<int>();
    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    private bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_baseAI = GetComponent<BaseAI>();
        s_characters.Add(this);
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f) <= 0f)
            m_nview.GetZDO().Set(ZDOVars.s_maxHealth, m_health);
    }
    protected virtual void OnDestroy() => s_characters.Remove(this);
    public static List<Character> GetAllCharacters() => s_characters;
    private ZDO Data => m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;
    public ZDOID GetZDOID() => Data?.m_uid ?? ZDOID.None;
    public virtual bool IsPlayer() => false;
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => m_baseAI;
    public float GetMaxHealth() => Data?.GetFloat(ZDOVars.s_maxHealth, m_health) ?? m_health;
    public float GetHealth() => Data?.GetFloat(ZDOVars.s_health, GetMaxHealth()) ?? m_health;
    public void SetHealth(float health) => Data?.Set(ZDOVars.s_health, Math.Max(0f, Math.Min(health, GetMaxHealth())));
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    public void Heal(float amount) { if (!IsDead() && amount > 0f) SetHealth(GetHealth() + amount); }
    public bool IsDead() => m_dead || GetHealth() <= 0f;
    public bool IsTamed() => Data?.GetBool(ZDOVars.s_tamed) ?? false;
    public void SetTamed(bool tamed) => Data?.Set(ZDOVars.s_tamed, tamed);
    public virtual bool IsAttached() => false;
    public virtual float GetTimeSinceLastAttack() => float.PositiveInfinity;
    public virtual bool InAttack() => false;
    public virtual bool IsTeleporting() => false;

    /// <summary>A hit is applied by the peer that runs the character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // A hit that reaches a peer not owning the character is dropped here; the game sends it to
        // the owner by RPC.
        if (!m_nview || !m_nview.IsOwner() || IsDead()) return;
        ApplyDamage(hit, true, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        // No resistances, weaknesses or armor change the damage here, and showDamageText and
        // triggerEffects are ignored, so no damage numbers or hit effects appear as they do in the
        // game.
        float damage = hit.GetTotalDamage(), absorbed = Math.Min(m_shield, damage);
        m_shield -= absorbed;
        if (damage > 0f) SetHealth(GetHealth() - (damage - absorbed));
        if (hit.m_statusEffectHash != 0)
        {
            m_statusEffects.Add(hit.m_statusEffectHash);
            ObjectDB.instance?.GetStatusEffect(hit.m_statusEffectHash)?.Apply(this);
        }
        if (damage > 0f) m_baseAI?.OnDamaged(hit);
        if (GetHealth() <= 0f) OnDeath();
    }

    private void OnDeath()
    {
        m_dead = true;
        foreach (EffectList.EffectData effect in m_deathEffects.m_effectPrefabs)
            if (effect.m_enabled && effect.m_prefab) Instantiate(effect.m_prefab, transform.position, transform.rotation);
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => Localization.instance.Localize(m_name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetTopPoint() => transform.position + Vector3.up * (2f * transform.lossyScale.y);
}

public class Humanoid : Character
{
    [Serializable] public class ItemSet { public string m_name = ""; public GameObject[] m_items = new GameObject[0]; }
    [Serializable] public class RandomItem { public GameObject m_prefab; }
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;
    protected Inventory m_inventory;
    protected Attack m_currentAttack;
    protected ItemDrop.ItemData m_rightItem;
    private float m_lastAttackTime = float.NegativeInfinity;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", 8, 4);
        // The first random weapon and shield are always given here, and random armor, items and
        // sets are skipped; the game picks randomly among them.
        foreach (GameObject prefab in m_defaultItems.Concat(m_randomWeapon.Take(1)).Concat(m_randomShield.Take(1)))
            if (prefab && prefab.GetComponent<ItemDrop>())
            {
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                m_inventory.AddItem(item);
            }
        m_rightItem = m_inventory.GetAllItems().FirstOrDefault(i => i.IsWeapon());
    }
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_unarmedWeapon?.m_itemData;
    public void EquipItem(ItemDrop.ItemData item) { if (item.IsWeapon()) m_rightItem = item; }
    public override bool IsAttached() => m_currentAttack != null && m_currentAttack.IsAttached();
    public override bool InAttack() => m_currentAttack != null;
    public override float GetTimeSinceLastAttack() => Time.time - m_lastAttackTime;

    /// <summary>Uses an item: food and potions are eaten, weapons are equipped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory = inventory ?? m_inventory;
        if (!inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_food > 0f || item.m_shared.m_consumeStatusEffect)
        {
            if (item.m_shared.m_consumeStatusEffect) item.m_shared.m_consumeStatusEffect.Apply(this);
            Heal(item.m_shared.m_food);
            return inventory.RemoveItem(item, 1);
        }
        EquipItem(item);
        return item.IsWeapon();
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || m_currentAttack != null || IsDead()) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack)?.Clone();
        if (attack == null) return false;
        m_currentAttack = attack;
        m_lastAttackTime = Time.time;
        // The attack resolves at once inside Start; in the game it plays an animation and hits on
        // its trigger frame.
        attack.Start(this, weapon, target);
        if (!attack.IsAttached()) m_currentAttack = null;
        return true;
    }
    internal void AttackDone(Attack attack) { if (m_currentAttack == attack) m_currentAttack = null; }
    protected virtual void Update() { m_currentAttack?.Update(Time.deltaTime); }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    /// <summary>What the player looks at; the host sets it.</summary>
    public GameObject m_hovering;
    public bool m_teleporting, m_dodging;

    protected override void Awake() { base.Awake(); m_faction = Faction.Players; s_players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public override bool IsPlayer() => true;
    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p && p.GetPlayerID() == playerID);
    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public string GetPlayerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "") : "";
    public override bool IsTeleporting() => m_teleporting;
    public bool InDodge() => m_dodging;
    public GameObject GetHoverObject() => m_hovering;
    /// <summary>
    /// amount and icon are dropped here; the game shows them with top-left messages.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => MessageHud.instance?.ShowMessage(type, msg);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetHoverText() => GetPlayerName();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (!go || IsDead()) return false;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    /// <summary>Knows every enabled recipe whose item exists.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateKnownRecipesList()
    {
        m_knownRecipes.Clear();
        foreach (Recipe recipe in ObjectDB.instance ? ObjectDB.instance.m_recipes : new List<Recipe>())
            if (recipe && recipe.m_enabled && recipe.m_item) m_knownRecipes.Add(recipe.name);
    }
}
