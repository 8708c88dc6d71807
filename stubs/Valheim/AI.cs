// Stand-in for the game's creature AI and attacks (the game is not rebuilt here). Each frame the
// peer that runs a creature calls UpdateAI: senses and timers, target search, support of friends,
// chasing and attacking, following, or idle wandering; steering goes through MoveTowards.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Creatures here steer straight across open ground with no navmesh or physics, and senses, fleeing
/// and most combat flags are reduced or inert; the game builds a navmesh per agent type and moves
/// creatures through their rigidbodies.
/// </summary>
public static class Pathfinding
{
    public enum AgentType { Humanoid = 1, TrollSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize, HumanoidBigNoSwim }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f, m_hearRange = 20f;
    /// <summary>
    /// m_avoidFire, m_afraidOfFire, m_serpentMovement and m_randomFly are never read here; in the
    /// game they change how a creature moves around fire, in water and in the air.
    /// </summary>
    public bool m_avoidFire, m_afraidOfFire, m_serpentMovement, m_randomFly, m_aggravatable;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_flyAltitudeMin = 3f, m_flyAltitudeMax = 10f;
    public float m_randomMoveRange = 5f;
    protected Character m_character;
    protected ZNetView m_nview;
    protected float m_timeSinceHurt = 99999f;
    private bool m_alerted;
    private Vector3 m_moveDir, m_spawnPoint, m_randomMoveTarget;
    private float m_randomMoveUpdateTimer;
    private bool m_run;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
    }

    /// <summary>The creature's frame: its AI runs on the peer that owns it, then it moves.</summary>
    private void Update()
    {
        if (!m_nview || !m_nview.IsOwner() || !m_character || m_character.IsDead()) return;
        float dt = Time.deltaTime;
        UpdateAI(dt);
        // The position is set directly here, so slopes, collisions and gravity play no part; in
        // the game the character's own movement code drives its rigidbody.
        if (m_moveDir.sqrMagnitude > 0f) transform.position += m_moveDir * ((m_run ? m_character.m_runSpeed : m_character.m_speed) * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return false;
        m_timeSinceHurt += dt;
        return true;
    }

    internal void OnDamaged(HitData hit)
    {
        m_timeSinceHurt = 0f;
        SetAlerted(true);
        Character attacker = hit.GetAttacker();
        if (attacker && this is MonsterAI monster && IsEnemy(m_character, attacker)) monster.OnAttacked(attacker);
    }

    public bool IsAlerted() => m_alerted;
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsAggravated() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_aggravated);
    public void SetAggravated(bool aggravated) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_aggravated, aggravated); }
    /// <summary>
    /// Sight here is only distance within m_viewRange, with no line-of-sight ray or view angle as
    /// in the game, and m_hearRange is never read, so noise draws no creature.
    /// </summary>
    public bool CanSeeTarget(Character target) => target && Vector3.Distance(target.transform.position, transform.position) <= m_viewRange;
    public void StopMoving() { m_moveDir = Vector3.zero; m_run = false; }
    public void ResetRandomMovement() { m_randomMoveUpdateTimer = 0f; m_randomMoveTarget = transform.position; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 delta = point - transform.position; delta.y = 0f;
        if (delta.magnitude <= dist) { StopMoving(); return true; }
        MoveTowards(delta.normalized, run);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        m_moveDir = dir.normalized; m_run = run;
    }

    /// <summary>The ground is open, so any finite point is reachable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool HavePath(Vector3 target) => !float.IsNaN(target.x) && !float.IsInfinity(target.x) && !float.IsNaN(target.z) && !float.IsInfinity(target.z);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        if (distance > 3f) MoveTo(dt, go.transform.position, 3f, distance > 10f); else StopMoving();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void IdleMovement(float dt)
    {
        m_randomMoveUpdateTimer -= dt;
        if (m_randomMoveUpdateTimer <= 0f)
        {
            m_randomMoveUpdateTimer = UnityEngine.Random.Range(3f, 8f);
            Vector2 r = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = m_spawnPoint + new Vector3(r.x, 0f, r.y);
        }
        MoveTo(dt, m_randomMoveTarget, 0.5f, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character FindEnemy()
    {
        Character best = null; float bestDistance = m_viewRange;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (!other || other == m_character || other.IsDead() || other.m_aiSkipTarget || !IsEnemy(m_character, other)) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance <= bestDistance) { best = other; bestDistance = distance; }
        }
        return best;
    }

    /// <summary>Players and tamed creatures stand against monsters; dvergr only once aggravated.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        bool aFriendly = a.IsPlayer() || a.IsTamed(), bFriendly = b.IsPlayer() || b.IsTamed();
        if (aFriendly && bFriendly) return false;
        if (a.GetFaction() == Character.Faction.Dverger || b.GetFaction() == Character.Faction.Dverger)
        {
            Character dvergr = a.GetFaction() == Character.Faction.Dverger ? a : b;
            return dvergr.GetBaseAI() != null && dvergr.GetBaseAI().IsAggravated() && (aFriendly || bFriendly);
        }
        if (a.GetFaction() == Character.Faction.AnimalsVeg || b.GetFaction() == Character.Faction.AnimalsVeg) return false;
        return aFriendly != bFriendly;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character HaveFriendInRange(List<Character> characters, float range)
    {
        foreach (Character other in characters)
            if (other && other != m_character && !other.IsDead() && !IsEnemy(m_character, other) && Vector3.Distance(other.transform.position, transform.position) <= range)
                return other;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character HaveHurtFriendInRange(List<Character> characters, float range)
    {
        foreach (Character other in characters)
            if (other && !other.IsDead() && !IsEnemy(m_character, other) && other.GetHealth() < other.GetMaxHealth() && Vector3.Distance(other.transform.position, transform.position) <= range)
                return other;
        return null;
    }
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9f;
    /// <summary>Seconds between two uses of a weapon.</summary>
    public float m_minAttackInterval = 1f;
    /// <summary>
    /// Sleeping, fleeing, circling, eating m_consumeItems and despawning in daytime are stored but
    /// never acted on here, while in the game these flags drive that behaviour.
    /// </summary>
    public bool m_attackPlayerObjects = true, m_enableHuntPlayer, m_sleeping, m_fleeIfHurtWhenTargetCantBeReached = true, m_fleeIfNotAlerted;
    public bool m_circulateWhileCharging, m_circulateWhileChargingFlying;
    public float m_fleeIfLowHealth, m_circleTargetDuration = 5f;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private GameObject m_follow;
    private bool m_despawnInDay, m_eventCreature;

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public Character GetTargetCreature() => m_targetCreature;
    public void SetDespawnInDay(bool despawn) => m_despawnInDay = despawn;
    public void SetEventCreature(bool eventCreature) => m_eventCreature = eventCreature;
    internal void OnAttacked(Character attacker) { if (!m_targetCreature) m_targetCreature = attacker; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt);
        if (humanoid && humanoid.InAttack()) return true;
        if (humanoid && Support(humanoid, dt)) return true;
        if (m_targetCreature)
        {
            ItemDrop.ItemData weapon = humanoid ? humanoid.GetInventory().GetAllItems().FirstOrDefault(i => i.IsWeapon() && i.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy) ?? humanoid.GetCurrentWeapon() : null;
            float range = weapon?.m_shared.m_aiAttackRange ?? 2f;
            if (!MoveTo(dt, m_targetCreature.transform.position, range, true)) return true;
            if (weapon != null && humanoid.GetTimeSinceLastAttack() >= m_minAttackInterval) { humanoid.EquipItem(weapon); humanoid.StartAttack(m_targetCreature, false); }
            return true;
        }
        if (m_follow) { Follow(m_follow, dt); return true; }
        IdleMovement(dt);
        return true;
    }

    /// <summary>A creature with a heal or buff weapon uses it on a friend that needs it.</summary>
    private bool Support(Humanoid humanoid, float dt)
    {
        if (humanoid.GetTimeSinceLastAttack() < m_minAttackInterval) return false;
        foreach (ItemDrop.ItemData weapon in humanoid.GetInventory().GetAllItems().Where(i => i.IsWeapon()))
        {
            ItemDrop.ItemData.AiTarget kind = weapon.m_shared.m_aiTargetType;
            if (kind == ItemDrop.ItemData.AiTarget.Enemy) continue;
            List<Character> all = Character.GetAllCharacters();
            Character friend = kind == ItemDrop.ItemData.AiTarget.FriendHurt ? HaveHurtFriendInRange(all, m_viewRange) : HaveFriendInRange(all, m_viewRange);
            if (!friend) continue;
            if (!MoveTo(dt, friend.transform.position, weapon.m_shared.m_aiAttackRange, false)) return true;
            humanoid.EquipItem(weapon);
            humanoid.StartAttack(friend, false);
            return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(Humanoid humanoid, float dt)
    {
        if (m_targetCreature && (m_targetCreature.IsDead() || !CanSeeTarget(m_targetCreature))) m_targetCreature = null;
        if (!m_targetCreature) m_targetCreature = FindEnemy();
        // A creature with nothing to fight calms down 10 s after it was last hurt.
        if (m_targetCreature) SetAlerted(true);
        else if (m_timeSinceHurt >= 10f) SetAlerted(false);
    }
}

public class AnimalAI : BaseAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        // An animal here only wanders near its spawn point; in the game animals such as deer also
        // flee from players and other threats.
        IdleMovement(dt);
        return true;
    }
}

public sealed class StaticTarget : MonoBehaviour { }

/// <summary>One use of a weapon: a melee hit on what stands in reach, a projectile, or an attach
/// that holds on to the target and hurts it each second until it stops.</summary>
[Serializable]
public sealed class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType;
    public bool m_attach;
    public float m_attackRange = 1.5f, m_attackHeight = 1f, m_attackOffset, m_attackHeightChar1, m_attackHeightChar2, m_attackRayWidth, m_attackRayWidthCharExtra;
    public bool m_hitFriendly, m_hitTerrain = true, m_hitThroughWalls;
    public GameObject m_spawnOnHit, m_spawnOnTrigger, m_attackProjectile;
    public float m_damageMultiplier = 1f;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private Transform m_attachTarget;
    private bool m_attached;
    private float m_attachTimer;

    public Attack Clone() => (Attack)MemberwiseClone();
    public bool IsAttached() => m_attached;

    internal void Start(Humanoid character, ItemDrop.ItemData weapon, Character target)
    {
        m_character = character; m_weapon = weapon;
        if (m_attach) { if (target && Vector3.Distance(target.transform.position, character.transform.position) <= m_attackRange + 0.5f) TryAttach(target, target.transform.position); }
        else if (m_attackProjectile) FireProjectile(target);
        else MeleeHit(target);
    }

    private HitData NewHit(Vector3 point) => new HitData
    {
        m_damage = m_weapon.m_shared.m_damages, m_attacker = m_character.GetZDOID(), m_point = point,
        m_statusEffectHash = m_weapon.m_shared.m_attackStatusEffect ? m_weapon.m_shared.m_attackStatusEffect.NameHash() : 0
    };

    private void MeleeHit(Character target)
    {
        // A melee hit here strikes every destructible within m_attackRange of the target and
        // ignores attack type, heights, ray widths, walls and terrain; the game casts its hit
        // shape from the attacker by attack type.
        Vector3 center = target ? target.transform.position : m_character.transform.position + m_character.transform.forward * m_attackRange;
        foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<IDestructible>().Select(d => ((Component)d).gameObject).Distinct().ToArray())
        {
            if (go == m_character.gameObject || Vector3.Distance(go.transform.position, center) > m_attackRange) continue;
            Character other = go.GetComponent<Character>();
            if (other && !m_hitFriendly && !BaseAI.IsEnemy(m_character, other) && other != target) continue;
            HitData hit = NewHit(go.transform.position);
            ModifyDamage(hit);
            go.GetComponent<IDestructible>().Damage(hit);
        }
    }

    private void FireProjectile(Character target)
    {
        Vector3 aim = target ? target.transform.position : m_character.transform.position + m_character.transform.forward * 10f;
        GameObject shot = UnityEngine.Object.Instantiate(m_attackProjectile, aim, Quaternion.identity);
        HitData hit = NewHit(aim);
        ModifyDamage(hit);
        Projectile projectile = shot.GetComponent<Projectile>();
        if (projectile) projectile.Setup(m_character, aim - m_character.transform.position, hit, m_weapon, target);
        else foreach (Aoe area in shot.GetComponentsInChildren<Aoe>()) area.Setup(m_character, Vector3.zero, 0f, hit, m_weapon, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ModifyDamage(HitData hitData) => hitData.m_damage.Modify(m_damageMultiplier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryAttach(Character hitCharacter, Vector3 hitPoint)
    {
        if (!hitCharacter) return false;
        m_attachTarget = hitCharacter.transform; m_attached = true; m_attachTimer = 0f;
        return true;
    }

    internal void Update(float dt) { if (m_attached) UpdateAttach(dt); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAttach(float dt)
    {
        Character target = m_attachTarget ? m_attachTarget.GetComponent<Character>() : null;
        if (!target || target.IsDead()) { Stop(); return; }
        m_character.transform.position = m_attachTarget.position;
        m_attachTimer += dt;
        if (m_attachTimer < 1f) return;
        m_attachTimer = 0f;
        HitData hit = NewHit(m_attachTarget.position);
        ModifyDamage(hit);
        target.Damage(hit);
    }

    public void Stop()
    {
        m_attached = false; m_attachTarget = null;
        m_character?.AttackDone(this);
    }
}

public sealed class Projectile : MonoBehaviour
{
    public float m_rayRadius, m_aoe;
    public bool m_hitFriendly, m_spawnOnTtl, m_respawnItemOnHit;
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();

    /// <summary>The shot lands at once where it was aimed: it hurts the target, then spawns its impact.</summary>
    public void Setup(Character owner, Vector3 velocity, HitData hitData, ItemDrop.ItemData item, Character target)
    {
        // In the game a projectile flies with its velocity, can drop under gravity and hits what
        // it collides with; here velocity is only handed on to the impact's area effects.
        if (target && (m_hitFriendly || BaseAI.IsEnemy(owner, target) || hitData.GetTotalDamage() == 0f)) target.Damage(hitData);
        if (m_spawnOnHit)
        {
            GameObject impact = Instantiate(m_spawnOnHit, transform.position, Quaternion.identity);
            foreach (Aoe area in impact.GetComponentsInChildren<Aoe>()) area.Setup(owner, velocity, 0f, hitData, item, null);
        }
        UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>An area effect: on its first frame it hits every character in its radius that its
/// flags allow, with its damage and status effect, then it is gone.</summary>
public sealed class Aoe : MonoBehaviour
{
    public float m_radius = 4f;
    public bool m_useAttackSettings = true, m_hitOwner, m_hitSame, m_hitFriendly = true, m_hitEnemy = true, m_hitProps = true, m_hitTerrain = true, m_launchCharacters;
    public HitData.DamageTypes m_damage, m_damagePerLevel;
    public float m_attackForce, m_knockBackForce;
    public string m_statusEffect = "";
    public GameObject m_spawnOnHitTerrain;
    private int m_statusEffectHash, m_statusEffectIfBossHash, m_statusEffectIfPlayerHash;
    private Character m_owner;
    private bool m_done;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode();
        if (m_useAttackSettings && hitData != null)
        {
            m_damage = hitData.m_damage;
            if (hitData.m_statusEffectHash != 0) m_statusEffectHash = hitData.m_statusEffectHash;
        }
    }

    private void Update()
    {
        if (m_done) return;
        m_done = true;
        foreach (Character other in Character.GetAllCharacters().ToArray())
        {
            // Only characters are hit here, and only once; props, terrain, launching, knockback
            // and per-level damage are never used, while the game's area effect can also hit props
            // and terrain.
            if (!other || Vector3.Distance(other.transform.position, transform.position) > m_radius) continue;
            bool enemy = BaseAI.IsEnemy(m_owner, other);
            if (other == m_owner ? !m_hitOwner : enemy ? !m_hitEnemy : !m_hitFriendly) continue;
            int status = other.IsPlayer() && m_statusEffectIfPlayerHash != 0 ? m_statusEffectIfPlayerHash : m_statusEffectHash;
            other.Damage(new HitData { m_damage = m_damage, m_statusEffectHash = status, m_attacker = m_owner ? m_owner.GetZDOID() : ZDOID.None, m_point = other.transform.position });
        }
        UnityEngine.Object.Destroy(gameObject);
    }
}
