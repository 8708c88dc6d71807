/*
 * Turns a creature into an owned guardian whose orders are stored in its networked object data
 * under prefixed keys, with its AI driven only where this peer owns that object. Interact and
 * SetText send commands through Network.SendCommand; the Apply RPC, accepted only from the server,
 * rechecks access and updates order, center, radius, follow data or name. Each tick BeforeAI
 * freezes a capturing guardian, keeps it tamed, drops Follow to Stay when the follower is refused
 * or lost, and walks it back to Center when it strays, while target checks keep fights inside the
 * ordered area. GuardianAoe turns guardian area attacks into enemy-only damage or friend-only
 * support pulses.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrophyGuard
{
    /// <summary>Game-native monster brain wrapped by host-authoritative ownership rules.</summary>
    public sealed class Guardian : MonoBehaviour, Interactable, TextReceiver
    {
        public string SpeciesId;
        internal const string Prefix = "ixnora.tg.v1.";
        internal const string RequesterKey = Prefix + "requester";
        internal const string FollowPlayerKey = Prefix + "followPlayer";
        internal const string CaptureKey = Prefix + "capture";
        internal const string StoredKey = Prefix + "stored";
        internal const string OwnerKey = Prefix + "owner";
        internal const string OwnerNameKey = Prefix + "ownerName";
        internal const string RequestKey = Prefix + "request";
        internal const string OrderKey = Prefix + "order";
        internal const string CenterKey = Prefix + "center";
        internal const string RadiusKey = Prefix + "radius";
        internal const string NameKey = Prefix + "name";
        internal const string FollowKey = Prefix + "follow";

        /// <summary>
        /// Harmony accessors reach private fields and methods of the game's AI by name; they are
        /// resolved once, when the class initializes.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, float> SinceHurt =
            AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");
        private static readonly AccessTools.FieldRef<MonsterAI, Character> Target =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> StaticTarget =
            AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
        private static readonly MoveDelegate Move = AccessTools.MethodDelegate<MoveDelegate>(
            AccessTools.Method(typeof(BaseAI), "MoveTo"));
        private static readonly PathDelegate Path = AccessTools.MethodDelegate<PathDelegate>(
            AccessTools.Method(typeof(BaseAI), "HavePath"));
        /// <summary>
        /// virtualCall false binds BaseAI.UpdateAI itself, so subclass overrides of UpdateAI are
        /// skipped when this is called on a MonsterAI.
        /// </summary>
        private static readonly Func<BaseAI, float, bool> BaseUpdate =
            AccessTools.MethodDelegate<Func<BaseAI, float, bool>>(AccessTools.Method(
                typeof(BaseAI), "UpdateAI"), null, false, new[] { typeof(BaseAI), typeof(float) });
        private static readonly Action<BaseAI, GameObject, float> Follow =
            AccessTools.MethodDelegate<Action<BaseAI, GameObject, float>>(
                AccessTools.Method(typeof(BaseAI), "Follow"));
        private static readonly Action<BaseAI, bool> Alert =
            AccessTools.MethodDelegate<Action<BaseAI, bool>>(
                AccessTools.Method(typeof(BaseAI), "SetAlerted"));

        internal static readonly HashSet<ZDOID> KnownIds = new HashSet<ZDOID>();
        internal ZNetView View;
        internal BaseAI Ai;
        private MonsterAI fighter;
        private GameObject followTarget;
        internal Character Character;
        /// <summary>
        /// Seconds the follow player has been missing or over 40 m away; at 10 the order drops to
        /// Stay.
        /// </summary>
        private float lostFor;
        private float nextPoint;
        /// <summary>
        /// Unscaled time gate so a frozen capture calls RecoverGuardian at most every 3 seconds.
        /// </summary>
        private float nextCaptureRecovery;
        private Vector3 walkPoint;
        private readonly NameCache displayName = new NameCache();
        /// <summary>
        /// Reads and writes MonsterAI's private target; without a MonsterAI it reads null and
        /// ignores writes.
        /// </summary>
        private Character CombatTarget
        {
            get { return fighter ? Target(fighter) : null; }
            set { if (fighter) Target(fighter) = value; }
        }
        private StaticTarget CombatStaticTarget
        {
            set { if (fighter) StaticTarget(fighter) = value; }
        }
        /// <summary>
        /// Keeps the local field, which TargetWithinOrders reads, in step with the monster's own
        /// follow target.
        /// </summary>
        private void SetFollowTarget(GameObject target)
        {
            followTarget = target;
            if (fighter) fighter.SetFollowTarget(target);
        }

        /// <summary>
        /// Returns true when this is not a valid guardian owned here; otherwise runs BeforeAI and
        /// the base update itself, follows or idles, and returns false.
        /// </summary>
        internal bool BeforeAnimalAI(float dt)
        {
            if (!Valid || !View.IsOwner()) return true;
            if (BeforeAI(dt) && BaseUpdate(Ai, dt))
            {
                if (SinceHurt(Ai) >= 10f)
                    Alert(Ai, false);
                if (Mode == Order.Follow && followTarget) Follow(Ai, followTarget, dt);
                else Idle(dt);
            }
            return false;
        }

        private ZDO Data { get { return View ? View.GetZDO() : null; } }
        internal bool Valid { get { return Data != null && Data.GetLong(OwnerKey, 0) != 0; } }
        internal Order Mode { get { var d = Data; return d == null ? Order.Stay : (Order)d.GetInt(OrderKey, (int)Order.Stay); } }
        internal int Radius { get { return (Data?.GetInt(RadiusKey, 2)) ?? 2; } }
        internal Vector3 Center { get { return Data?.GetVec3(CenterKey, transform.position) ?? transform.position; } }
        internal long Owner { get { return Data?.GetLong(OwnerKey, 0) ?? 0; } }
        /// <summary>
        /// True while the guardian is marked stored or a capture nonce is set; orders and AI are
        /// frozen meanwhile.
        /// </summary>
        internal bool Capturing
        {
            get
            {
                return Data != null &&
                    (Data.GetBool(StoredKey, false) ||
                     Data.GetString(CaptureKey, "").Length > 0);
            }
        }
        /// <summary>
        /// Bottling needs the creature alive, unattached, calm, without a combat target, and 10
        /// seconds clear of both being hurt and attacking.
        /// </summary>
        internal bool CanBottle()
        {
            return !Character.IsDead() && !Character.IsAttached() &&
                !Ai.IsAlerted() && !CombatTarget &&
                SinceHurt(Ai) >= 10f &&
                Character.GetTimeSinceLastAttack() >= 10f;
        }

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            Ai = GetComponent<BaseAI>(); fighter = Ai as MonsterAI;
            Character = GetComponent<Character>();
            if (!View || !View.IsValid()) return;
            KnownIds.Add(View.GetZDO().m_uid);
            View.Register<ZPackage>(Network.ApplyRpc, Apply);
            View.Register<string, long>(Network.PrepareRpc,
                (sender, nonce, owner) => Network.Prepare(this, sender, nonce, owner));
            // Clears the capture only if the nonce still matches, so a late cancel cannot undo a
            // newer capture.
            View.Register<string>(Network.CancelRpc, (sender, nonce) =>
            {
                if (Network.FromServer(sender) && View.IsOwner() &&
                    Data.GetString(CaptureKey, "") == nonce)
                    Data.Set(CaptureKey, "");
            });
        }

        internal string DisplayName()
        {
            // The stored custom name is passed with the species label, falling back to "Guardian"
            // when the species is not in Catalog.
            return displayName.Get(
                Data?.GetString(NameKey, ""),
                Catalog.Find(SpeciesId)?.Label ?? "Guardian",
                Texts.LanguageRevision,
                Texts.Localize);
        }
        internal string Hover()
        {
            if (!Valid) return "TrophyGuard";
            // Example: Guard with radius 6 shows the guard text followed by " · 6 m"; Follow and
            // Stay add no radius.
            string mode = Texts.T(Mode == Order.Follow ? "tg_follow" :
                Mode == Order.Stay ? "tg_stay" : "tg_guard") +
                (Mode == Order.Guard ? " · " + Radius + " m" : "");
            string shared = DisplayName() + "\n" + Texts.T("tg_owner") + ": " +
                Rules.CleanName(Data.GetString(OwnerNameKey, "")) + "\n" + mode;
            Player local = Player.m_localPlayer;
            if (!local) return shared;
            // Players refused access see only name, owner and mode, plus a loading note while
            // allies are not ready.
            if (!Network.CanUse(Owner, local.GetPlayerID()))
                return shared + (Network.AlliesReady ? "" : "\n" +
                                 Texts.T("tg_allies_loading"));
            bool followingYou = Mode == Order.Follow &&
                Data.GetLong(FollowPlayerKey, Owner) == local.GetPlayerID();
            return Localization.instance.Localize(
                shared + "\n[<color=yellow>$KEY_Use</color>] " +
                Texts.T(followingYou ? "tg_stay" : "tg_follow") +
                "\n[<color=yellow>Shift + $KEY_Use</color>] " + Texts.T("tg_guard") + " · " +
                Rules.NextRadius(Mode, Radius) +
                " m\n[<color=yellow>Ctrl + $KEY_Use</color>] " + Texts.T("tg_rename") +
                "\n[<color=yellow>Alt + $KEY_Use</color>] " + Texts.T("tg_capture"));
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !Valid || !(user is Player local)) return false;
            if (!Network.CanUse(Owner, local.GetPlayerID()))
            {
                Texts.Say(Network.AccessDeniedText);
                return false;
            }
            // A queued order would be ignored after the host freezes capture.
            if (Capturing) { Texts.Say("tg_pending"); return false; }
            bool command = ZInput.GetKey(KeyCode.LeftShift, true) ||
                ZInput.GetKey(KeyCode.RightShift, true);
            bool rename = ZInput.GetKey(KeyCode.LeftControl, true) ||
                ZInput.GetKey(KeyCode.RightControl, true);
            bool captureChord = ZInput.GetKey(KeyCode.LeftAlt, true) ||
                ZInput.GetKey(KeyCode.RightAlt, true);
            if ((command ? 1 : 0) + (rename ? 1 : 0) + (captureChord ? 1 : 0) > 1) return false;
            if (captureChord) Summoning.Capture(this);
            else if (rename) TextInput.instance.RequestText(this, "$tg_rename", 32);
            else
            {
                Vector3 guardPoint = user.transform.position;
                // Entering Guard with a water-only species needs water under the player; the owner
                // repeats this check in Apply.
                if (command && Mode != Order.Guard && !WaterGuardPoint(ref guardPoint))
                {
                    Texts.Say("tg_water_guard");
                    return false;
                }
                // The action code is 1 for Guard with Shift and 0 for the plain toggle; rename
                // sends 2 through SetText.
                Network.SendCommand(this, command ? 1 : 0, "");
                // The preview ring is drawn at the current center when already guarding, otherwise
                // at the player, with the next radius.
                if (command)
                    GuardRing.Show(Mode == Order.Guard ? Center : user.transform.position,
                        Rules.NextRadius(Mode, Radius));
            }
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public string GetText() { return Valid ? Data.GetString(NameKey, "") : ""; }
        public void SetText(string text)
        {
            // Rename callback from the text prompt: access is rechecked and the name cleaned
            // before it is sent as action 2.
            if (this && Valid && Player.m_localPlayer &&
                Network.CanUse(Owner, Player.m_localPlayer.GetPlayerID()))
                Network.SendCommand(this, 2, Rules.CleanName(text));
        }

        private void Apply(long sender, ZPackage pkg)
        {
            // Only the server may deliver commands, and only the owner of the object applies them;
            // dead or capturing guardians ignore them.
            if (!Network.FromServer(sender) || !Valid || !View.IsOwner() ||
                Character.IsDead() || Capturing)
                return;
            // Reads must follow the order the sender writes: requester, follow id, action, guard
            // point, name.
            long requester = pkg.ReadLong();
            ZDOID follow = pkg.ReadZDOID();
            int action = pkg.ReadInt();
            Vector3 guardPoint = pkg.ReadVector3();
            string newName = pkg.ReadString();
            // The requester must have access, action must be 0 to 2, and the guard point must lie
            // within 5 m of the guardian.
            if (!Network.CanUse(Owner, requester) ||
                action < 0 || action > 2 ||
                Vector3.Distance(guardPoint, transform.position) > 5f)
                return;
            if (action == 2)
            {
                Data.Set(NameKey, Rules.CleanName(newName));
                return;
            }
            if (action == 0)
            {
                // Rules.SharedToggle picks the next order from the mode, the current follow player
                // and the requester; Center moves to the guardian's spot so a Stay holds here.
                Order next = Rules.SharedToggle(Mode, Data.GetLong(FollowPlayerKey, Owner), requester);
                Data.Set(OrderKey, (int)next);
                Data.Set(CenterKey, transform.position);
                if (next == Order.Follow)
                {
                    // The follow object id and requester are stored so BeforeAI can confirm that
                    // the followed player is that object.
                    Data.Set(FollowKey, follow);
                    Data.Set(FollowPlayerKey, requester);
                }
            }
            else
            {
                // A new Guard area needs a water point for water-only species and a reachable
                // path; an existing Guard only cycles the radius and keeps its center.
                if (Mode != Order.Guard && !WaterGuardPoint(ref guardPoint)) return;
                if (Mode != Order.Guard && !Path(Ai, guardPoint)) return;
                int next = Rules.NextRadius(Mode, Radius);
                if (Mode != Order.Guard)
                    Data.Set(CenterKey, guardPoint);
                Data.Set(RadiusKey, next);
                Data.Set(OrderKey, (int)Order.Guard);
            }
            // Any order change detaches the character, resets the wander and loss timers, and
            // clears targets and random movement so the new order acts at once.
            GuardianAttachment.Detach(Character);
            lostFor = 0; nextPoint = 0; CombatTarget = null; CombatStaticTarget = null;
            Ai.ResetRandomMovement();
        }

        /// <summary>
        /// Species that are not water-only pass unchanged; others cast a ray 50 m down from 3 m
        /// above the point and take the water height Habitat reports, failing if nothing is hit or
        /// no height exists.
        /// </summary>
        private bool WaterGuardPoint(ref Vector3 point)
        {
            if (!(Catalog.Find(SpeciesId)?.WaterOnly ?? false))
                return true;
            int terrain = LayerMask.GetMask("terrain", "piece", "Default",
                "static_solid", "Default_small");
            if (!ZoneSystem.instance ||
                !Physics.Raycast(point + Vector3.up * 3f, Vector3.down, out RaycastHit hit,
                    50f, terrain, QueryTriggerInteraction.Ignore) ||
                !Habitat.TryWaterHeight(ZoneSystem.instance.m_waterLevel, hit.point.y,
                    Character.m_swimDepth, out float water))
                return false;
            point.y = water;
            return true;
        }

        internal bool BeforeAI(float dt)
        {
            if (!Valid || !View.IsOwner()) return true;
            // While capturing, the guardian stands still and recovery is retried every 3 seconds
            // of unscaled time.
            if (Capturing)
            {
                Ai.StopMoving();
                if (Time.unscaledTime >= nextCaptureRecovery)
                {
                    nextCaptureRecovery = Time.unscaledTime + 3f;
                    Network.RecoverGuardian(this);
                }
                return false;
            }
            // Reapplied every tick: tamed, no despawn by day, not an event creature, and no
            // attacks on player objects.
            if (!Character.IsTamed()) Character.SetTamed(true);
            if (fighter)
            {
                fighter.SetDespawnInDay(false);
                fighter.SetEventCreature(false);
                fighter.m_attackPlayerObjects = false;
            }
            if (Mode == Order.Follow)
            {
                long orderedBy = Data.GetLong(FollowPlayerKey, Owner);
                // Validation failure collapses to Stay before any target lookup.
                if (Network.AlliesReady && !Network.CanUse(Owner, orderedBy))
                {
                    Data.Set(OrderKey, (int)Order.Stay);
                    Data.Set(CenterKey, transform.position);
                    SetFollowTarget(null);
                    CombatTarget = null; CombatStaticTarget = null; lostFor = 0;
                    return true;
                }
                Player owner = Player.GetPlayer(orderedBy);
                // The followed player must exist, be alive, not teleporting, and be the very
                // object stored in FollowKey; short-circuiting keeps owner from being read when it
                // is missing.
                bool ordered = owner && !owner.IsDead() && !owner.IsTeleporting() &&
                    owner.GetZDOID() == Data.GetZDOID(FollowKey);
                if (!ordered || Vector3.Distance(owner.transform.position, transform.position) >
                    40f)
                    lostFor += dt; else lostFor = 0;
                // Loss time accumulates across ticks and resets whenever the player is back within
                // 40 m, so only 10 seconds of continuous loss cause Stay.
                if (lostFor >= 10f)
                {
                    Data.Set(OrderKey, (int)Order.Stay);
                    Data.Set(CenterKey, transform.position);
                    SetFollowTarget(null); CombatTarget = null;
                }
                else SetFollowTarget(ordered ? owner.gameObject : null);
                if (fighter) fighter.m_alertRange = 15f;
            }
            else SetFollowTarget(null);
            if (Mode != Order.Follow)
            {
                if (fighter) fighter.m_alertRange = Mathf.Max(2, Radius);
                // Tolerance is Radius + 0.1 for Guard and 0.75 for Stay; outside it, the guardian
                // drops targets and walks back to Center, skipping the rest of the tick.
                if (!Inside(transform.position, (Mode == Order.Guard ? Radius : 0.65f) + .1f))
                {
                    if (!BaseUpdate(Ai, dt)) return false;
                    CombatTarget = null; CombatStaticTarget = null;
                    Move(Ai, dt, Center, 0.25f, false);
                    return false;
                }
            }
            return true;
        }
        internal bool Inside(Vector3 point, float radius)
        {
            return Rules.Within(point.x, point.z, Center.x, Center.z, radius);
        }
        internal bool AllowedTarget(Character target)
        {
            if (!fighter || !Hostile(target) || !Ai.CanSeeTarget(target)) return false;
            return TargetWithinOrders(target);
        }
        /// <summary>
        /// Following: the target must be within 15 m of the followed player and the guardian within
        /// 20 m of it; Guard uses the radius and Stay a fixed 2 m.
        /// </summary>
        private bool TargetWithinOrders(Character target)
        {
            if (Mode == Order.Follow)
            {
                var owner = followTarget;
                return owner && Utils.DistanceXZ(target.transform.position, owner.transform.position) <=
                    15f &&
                    Utils.DistanceXZ(transform.position, owner.transform.position) <= 20f;
            }
            return Inside(target.transform.position, Mode == Order.Guard ? Radius : 2);
        }
        /// <summary>
        /// Picks the nearest player, tamed creature or guardian in range that fits the orders; with
        /// hurt only wounded ones count and itself may be chosen, without hurt itself is skipped.
        /// On equal distance the later candidate wins.
        /// </summary>
        internal Character SupportTarget(List<Character> characters, float range, bool hurt)
        {
            Character best = null; float bestD = range * range;
            foreach (var c in characters)
            {
                if (!c || c.IsDead() || !(c.IsPlayer() || c.IsTamed() ||
                    c.GetComponent<Guardian>() != null)) continue;
                if (!hurt && c == Character) continue;
                if (hurt && c.GetHealth() >= c.GetMaxHealth()) continue;
                float d = (c.transform.position - transform.position).sqrMagnitude;
                if (d <= bestD && TargetWithinOrders(c)) { best = c; bestD = d; }
            }
            return best;
        }
        /// <summary>
        /// Players, tamed creatures, guardians and characters without MonsterAI are never hostile;
        /// Dverger count only when aggravated and AnimalsVeg only when alerted.
        /// </summary>
        internal static bool Hostile(Character other)
        {
            if (!other || other.IsDead() || other.IsPlayer() || other.IsTamed() ||
                other.GetComponent<Guardian>()) return false;
            BaseAI ai = other.GetBaseAI();
            if (!(ai is MonsterAI)) return false;
            if (other.GetFaction() == Character.Faction.Dverger)
                return ai.IsAggravated();
            return other.GetFaction() != Character.Faction.AnimalsVeg || ai.IsAlerted();
        }
        internal Character FindEnemy()
        {
            Character best = null; float bestD = float.MaxValue;
            foreach (var ch in Character.GetAllCharacters())
            {
                if (!ch || ch.m_aiSkipTarget) continue;
                float d = (ch.transform.position - transform.position).sqrMagnitude;
                if (d < bestD && d <= 25f * 25f && AllowedTarget(ch)) { best = ch; bestD = d; }
            }
            return best;
        }
        internal void FilterTarget()
        {
            CombatStaticTarget = null; // never defend/attack siege props
            // A creature target is dropped as soon as it fails AllowedTarget.
            if (CombatTarget && !AllowedTarget(CombatTarget)) CombatTarget = null;
        }
        /// <summary>
        /// Following guardians only stop here; Stay walks back to Center within 0.25 m.
        /// </summary>
        internal void Idle(float dt)
        {
            if (Mode == Order.Follow)
            {
                Ai.StopMoving();
                return;
            }
            if (Mode == Order.Stay) { Move(Ai, dt, Center, 0.25f, false); return; }
            // Guard picks a new point every 3 to 8 seconds inside Radius - 0.4 m, at least 0.2 m,
            // so radius 6 gives up to 5.6 m. An unreachable point is replaced by the current
            // position.
            if (Time.time >= nextPoint)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle *
                    Mathf.Max(0.2f, Radius - 0.4f);
                walkPoint = Center + new Vector3(r.x, 0, r.y);
                nextPoint = Time.time + UnityEngine.Random.Range(3f, 8f);
                if (!Path(Ai, walkPoint)) walkPoint = transform.position;
            }
            Move(Ai, dt, walkPoint, 0.3f, false);
        }
        /// <summary>
        /// Within 0.1 m of the edge or beyond, any direction pointing away from Center is zeroed,
        /// so the guardian cannot leave the area; radius 6 clamps from 5.9 m.
        /// </summary>
        internal void BoundDirection(ref Vector3 direction)
        {
            if (Mode == Order.Follow || !Valid) return;
            float tolerance = Mode == Order.Guard ? Radius : 0.65f;
            Vector3 outward = Center - transform.position; outward.y = 0;
            if (outward.magnitude >= tolerance - .1f && Vector3.Dot(direction, outward) < 0)
                direction = Vector3.zero;
        }

        private delegate bool MoveDelegate(BaseAI ai, float dt, Vector3 point, float distance, bool run);
        private delegate bool PathDelegate(BaseAI ai, Vector3 point);
    }
    internal static class GuardRing
    {
        internal static void Show(Vector3 center, float radius)
        {
            var shader = Shader.Find("Sprites/Default");
            if (!shader) return;
            var ring = new GameObject("TG_LocalGuardRadius");
            var line = ring.AddComponent<LineRenderer>();
            var material = new Material(shader);
            line.sharedMaterial = material;
            line.positionCount = 49;
            line.useWorldSpace = true;
            line.startWidth = line.endWidth = 0.055f;
            line.startColor = line.endColor = new Color(0.3f, 0.85f, 1f, 0.8f);
            // 49 points give 48 segments, with the last point repeating the first to close the
            // circle.
            for (int i = 0; i < 49; i++)
            {
                float angle = i / 48f * Mathf.PI * 2f;
                var point = center + new Vector3(Mathf.Cos(angle) * radius, 0.12f,
                    Mathf.Sin(angle) * radius);
                // Points drop onto ground found within 5 m below a spot 2 m up; otherwise they
                // stay 0.12 m above the center's height.
                if (Physics.Raycast(point + Vector3.up * 2f, Vector3.down, out var hit,
                    5f, LayerMask.GetMask("terrain", "piece", "static_solid")))
                    point.y = hit.point.y + 0.08f;
                line.SetPosition(i, point);
            }
            UnityEngine.Object.Destroy(ring, 2.5f);
            // Each ring has its own material; do not retain a new asset per click.
            UnityEngine.Object.Destroy(material, 2.6f);
        }
    }

    [HarmonyPatch(typeof(Aoe), "Setup")]
    internal static class GuardianAoe
    {
        private static void Postfix(Aoe __instance, Character owner, HitData hitData,
            ref int ___m_statusEffectHash, ref int ___m_statusEffectIfBossHash,
            ref int ___m_statusEffectIfPlayerHash)
        {
            if (!owner || !owner.GetComponent<Guardian>()) return;
            // An area counts as a support pulse when its hit's status effect maps to a support
            // name in Catalog.
            string support = hitData == null ?
                null : Catalog.SupportName(hitData.m_statusEffectHash);
            bool supportPulse = support != null;
            // Guardian areas never hit props or terrain, spawn nothing on terrain, or launch
            // characters; damaging areas hit enemies, support pulses hit friends and the owner.
            __instance.m_hitProps = false; __instance.m_hitTerrain = false;
            __instance.m_spawnOnHitTerrain = null;
            __instance.m_launchCharacters = false;
            __instance.m_hitFriendly = supportPulse;
            __instance.m_hitEnemy = !supportPulse;
            __instance.m_hitOwner = supportPulse;
            __instance.m_hitSame = true;
            // Damage is first scaled by the area factor and level damage by the stat factor;
            // support pulses then zero both.
            __instance.m_damage.Modify(Rules.AreaDamageFactor(
                __instance.m_useAttackSettings, hitData != null));
            __instance.m_damagePerLevel.Modify(Rules.StatFactor);
            if (supportPulse)
            {
                __instance.m_damage = default;
                __instance.m_damagePerLevel = default;
                __instance.m_attackForce = 0;
                __instance.m_knockBackForce = 0;
                __instance.m_statusEffect = support;
                // Support pulses carry the triggering hit's status effect, with boss and player
                // variants cleared so every target gets the same effect.
                ___m_statusEffectHash = hitData.m_statusEffectHash;
                ___m_statusEffectIfBossHash = 0;
                ___m_statusEffectIfPlayerHash = 0;
            }
        }
    }
}
