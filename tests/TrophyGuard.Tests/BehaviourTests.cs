/*
 * Leaves guardians to the game's frame loop and checks how they fight, move and support. Summon
 * makes a fresh player at a test's own x and summons there. Spawn clones vanilla prefabs from
 * ZNetScene and by default switches off their AI, so they stand as targets. Every guardian and
 * body made goes into placed so that Dispose can destroy it. Command interacts with a modifier key
 * and waits for the guardian's Mode to change, which lets a test switch orders one after another.
 */
using System;
using System.Collections.Generic;
using TrophyGuard.Example;
using UnityEngine;
using Xunit;

namespace TrophyGuard.Tests
{
    /// <summary>Guardians left to the game's frame loop, each test far from the others.</summary>
    [Collection("world")]
    public sealed class BehaviourTests : IDisposable
    {
        private readonly List<GameObject> placed = new List<GameObject>();
        private Player player;

        public BehaviourTests() => World.Start();

        public void Dispose()
        {
            // Objects already destroyed during a test compare false and are skipped. The frame
            // afterwards lets the destruction take effect.
            foreach (GameObject go in placed) if (go) ZNetScene.instance.Destroy(go);
            Host.Frame();
        }

        private Guardian Summon(string species, float x)
        {
            player = Play.NewPlayer();
            // These guardians stand on a line of their own, away from the other tests' players.
            player.transform.position = new Vector3(x, Physics.groundHeight, -5000f);
            Host.Frame();
            Guardian guardian = Play.Summon(player, species);
            placed.Add(guardian.gameObject);
            return guardian;
        }

        /// <summary>A vanilla body; a still one has its AI switched off, so it neither moves nor fights.</summary>
        private GameObject Spawn(string prefab, Vector3 at, bool still = true)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            placed.Add(go);
            // Only bodies that carry a BaseAI are stilled; the wall has none.
            if (still && go.GetComponent<BaseAI>()) go.GetComponent<BaseAI>().enabled = false;
            return go;
        }

        private Character Place(string prefab, Vector3 at, bool still = true) => Spawn(prefab, at, still).GetComponent<Character>();

        private void Command(Guardian guardian, KeyCode key, Order order)
        {
            Assert.True(Play.Interact(player, guardian, key));
            Assert.True(Play.Wait(() => guardian.Mode == order));
        }

        /// <summary>
        /// One point of blunt damage from no attacker, enough to provoke a body that is passive
        /// until hit.
        /// </summary>
        private static void Hit(Character character) => character.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1f } });

        [Fact]
        public void AGuardianAndAHostileHitEachOther()
        {
            Guardian guardian = Summon("Greydwarf_Elite", 1000f);
            Vector3 at = guardian.transform.position;
            // The player and a wall stand in reach of the guardian's swing at the hostile, out of the hostile's.
            player.transform.position = at + new Vector3(2.8f, -0.15f, 0f);
            WearNTear wall = Spawn("wood_wall", at + new Vector3(3f, 0f, 0f)).GetComponent<WearNTear>();
            // The hostile's first swing lands while the guardian is being captured.
            guardian.View.GetZDO().Set(Guardian.CaptureKey, "test");
            Character hostile = Place("Greydwarf", at + Vector3.right, still: false);
            Host.Frame();
            guardian.View.GetZDO().Set(Guardian.CaptureKey, "");
            // The hostile has swung within the last second, yet the guardian is still at full
            // health because it was being captured at the time.
            Assert.True(hostile.GetTimeSinceLastAttack() < 1f);
            Assert.Equal(guardian.Character.GetMaxHealth(), guardian.Character.GetHealth());

            // The elite's weapon cuts for 15; its guardian deals a fifth.
            Assert.True(Play.Wait(() => hostile.GetHealth() < hostile.GetMaxHealth()));
            // The Greydwarf has 40 health in this scene, so after the guardian's hit of 3 it is
            // expected at 37, to three decimals.
            Assert.Equal(hostile.GetMaxHealth() - 15f * 0.2f, hostile.GetHealth(), 3);
            // The wall and the player stand in reach of the guardian's swing but must take nothing
            // from it.
            Assert.Equal(100f, wall.m_health);
            Assert.Equal(player.GetMaxHealth(), player.GetHealth());
            CapsuleCollider body = guardian.GetComponent<CapsuleCollider>();
            // The guardian's HUD is expected 0.15 above the top of its capsule. With the scene's
            // 1.8 m capsule centred at 0.9, that is 1.95 m above its origin.
            Assert.Equal(body.bounds.max.y + 0.15f, EnemyHud.instance.m_huds[guardian.Character].y, 3);
        }

        [Fact]
        public void KeepsToItsOrders()
        {
            Guardian guardian = Summon("Tick", 2000f);
            Command(guardian, KeyCode.None, Order.Stay);
            // In Stay, a guardian pushed 3 m off its centre must walk back to within 0.25 m.
            Vector3 center = guardian.Center;
            guardian.transform.position = center + new Vector3(3f, 0f, 0f);
            Assert.True(Play.Wait(() => Utils.DistanceXZ(center, guardian.transform.position) <= 0.25f));

            // A tick holds on to a hostile inside its area and lets go when the hostile leaves it.
            Character hostile = Place("Greydwarf", center + new Vector3(0.3f, 0f, 0f));
            Assert.True(Play.Wait(() => guardian.Character.IsAttached()));
            hostile.transform.position = center + new Vector3(3f, 0f, 0f);
            Assert.True(Play.Wait(() => !guardian.Character.IsAttached() && guardian.Inside(guardian.transform.position, 0.65f)));
            ZNetScene.instance.Destroy(hostile.gameObject);

            // In Guard, 750 frames are about 15 s at the 0.02 s per frame used below. Over that
            // time the guardian must roam between 0.5 and 2.1 m from its centre and cover more
            // than 2 m in all.
            Command(guardian, KeyCode.LeftShift, Order.Guard);
            center = guardian.Center;
            Assert.True(Play.Wait(() => guardian.Inside(guardian.transform.position, 2f)));
            float farthest = 0f, walked = 0f;
            for (int i = 0; i < 750; i++)
            {
                Vector3 before = guardian.transform.position;
                Host.Frame();
                walked += Vector3.Distance(before, guardian.transform.position);
                farthest = Math.Max(farthest, Utils.DistanceXZ(center, guardian.transform.position));
            }
            Assert.InRange(farthest, 0.5f, 2.1f);
            Assert.True(walked > 2f);

            Command(guardian, KeyCode.None, Order.Follow);
            // After a 20 m jump it must catch up to within 3.5 m. After a 500 m jump it must give
            // up and switch to Stay after 10 to 10.5 s, which is 500 to 525 frames.
            player.transform.position += new Vector3(20f, 0f, 0f);
            Assert.True(Play.Wait(() => Vector3.Distance(player.transform.position, guardian.transform.position) < 3.5f));
            player.transform.position += new Vector3(500f, 0f, 0f);
            int lost = Time.frameCount;
            Assert.True(Play.Wait(() => guardian.Mode == Order.Stay));
            Assert.InRange((Time.frameCount - lost) * 0.02f, 10f, 10.5f);
        }

        [Fact]
        public void FightsOnlyHostilesWithinItsOrders()
        {
            Guardian guardian = Summon("Greydwarf", 3000f);
            Command(guardian, KeyCode.None, Order.Stay);
            Vector3 near = guardian.Center + new Vector3(1.5f, 0f, 0f);
            // Three frames pass before the MonsterAI target is read, so the AI has had time to
            // choose.
            bool Targets(Character other) { Host.Frame(3); return ((MonsterAI)guardian.Ai).GetTargetCreature() == other; }
            void Remove(Character other) { ZNetScene.instance.Destroy(other.gameObject); Host.Frame(); }

            // At 1.5 m a hostile is targeted and a tamed one is not. At 4 m from the centre, a
            // Stay guardian leaves the hostile alone.
            Character greydwarf = Place("Greydwarf", near);
            Assert.True(Targets(greydwarf));
            greydwarf.SetTamed(true);
            Assert.False(Targets(greydwarf));
            Remove(greydwarf);
            Character far = Place("Greydwarf", guardian.Center + new Vector3(4f, 0f, 0f));
            Assert.False(Targets(far));
            Remove(far);

            // A dvergr counts only once aggravated, a moose only once hit, and a hare never.
            Character dvergr = Place("Dverger", near);
            Assert.False(Targets(dvergr));
            dvergr.GetBaseAI().SetAggravated(true);
            Assert.True(Targets(dvergr));
            Remove(dvergr);

            Character moose = Place("Moose", near);
            Assert.False(Targets(moose));
            Hit(moose);
            Assert.True(Targets(moose));
            Remove(moose);

            Character hare = Place("Hare", near);
            Hit(hare);
            Assert.False(Targets(hare));
        }

        [Fact]
        public void SupportPicksHurtFriendsThenBuffsThem()
        {
            // Passive dvergr are no friends: a hurt one ahead of the player among the characters,
            // and one in the pulse beside the player.
            Character ahead = Place("Dverger", new Vector3(4000f, Physics.groundHeight, -5008f));
            ahead.SetHealth(ahead.GetMaxHealth() / 2f);
            Summon("DvergerMageSupport", 4000f);
            Character beside = Place("Dverger", player.transform.position - Vector3.right);
            beside.SetHealth(beside.GetMaxHealth() / 2f);
            player.SetHealth(player.GetMaxHealth() - 5f);
            Assert.True(Play.Wait(() => player.GetHealth() == player.GetMaxHealth()));
            // Status effects are keyed by the stable hash of their name, so the buff is looked up
            // the same way.
            int buff = Catalog.DvergrBuffName.GetStableHashCode();
            Assert.True(Play.Wait(() => player.m_statusEffects.Contains(buff)));
            // The hurt dvergr beside the player gets neither the heal nor the buff.
            Assert.Empty(beside.m_statusEffects);
        }
    }
}
