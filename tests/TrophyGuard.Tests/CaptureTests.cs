/*
 * Checks capturing a guardian into an inventory item and releasing it. A LeftAlt interaction while
 * carrying vials turns the guardian into an item whose prefab name begins TG_Resting_. The item's
 * custom data, decoded by BottleState, keeps the owner, the species and the health as a fraction
 * of maximum. The second test releases the guardian from that item, then tries a clone of the
 * item, which must be refused.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TrophyGuard.Tests
{
    /// <summary>Capture a guardian into a resting bottle and release it again.</summary>
    [Collection("world")]
    public sealed class CaptureTests
    {
        public CaptureTests() => World.Start();

        /// <summary>
        /// Gives null when the player carries no such item.
        /// </summary>
        private static ItemDrop.ItemData Resting(Player player) => player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name.StartsWith("TG_Resting_"));

        [Fact]
        public void CapturesIntoARestingBottle()
        {
            Player player = Play.NewPlayer("Halla");
            Guardian guardian = Play.Summon(player, "Wolf");
            Play.Interact(player, guardian, KeyCode.LeftAlt);
            Assert.True(Play.Shown("tg_need_vial"));
            Play.Give(player, "BlobVial", 3);
            // Capture is refused just after a hit, and no vial is spent. Once CanBottle holds, the
            // capture costs exactly one vial, taking 3 down to 2.
            guardian.Character.Damage(new HitData { m_damage = { m_blunt = 4f } });
            Play.Interact(player, guardian, KeyCode.LeftAlt);
            Assert.True(Play.Wait(() => Play.Shown("tg_combat") && player.GetInventory().CountItems("BlobVial") == 3));
            Assert.True(Play.Wait(() => guardian.CanBottle()));
            Play.Interact(player, guardian, KeyCode.LeftAlt);
            Assert.True(Play.Wait(() => Resting(player) != null && Play.Shown("tg_stored")));
            Assert.Equal(2, player.GetInventory().CountItems("BlobVial"));
            Assert.True(Play.Wait(() => Play.Guardians(player).Length == 0));
            BottleState state = BottleState.Decode(Resting(player).m_customData[BottleState.ItemKey]);
            Assert.Equal((player.GetPlayerID(), "Halla", "Wolf"), (state.Owner, state.OwnerName, state.Species));
            Assert.True(state.Health < 1f);
            string tooltip = ItemDrop.ItemData.GetTooltip(Resting(player), 1, false, 0f, -1, false);
            Assert.Contains(Texts.T("tg_owner") + ": Halla", tooltip);
            Assert.Contains(Texts.T("tg_rest_time") + ": ", tooltip);
        }

        [Fact]
        public void ReleasesTheSameGuardianOnce()
        {
            Player player = Play.NewPlayer("Orm");
            Guardian guardian = Play.Summon(player, "Troll");
            guardian.Character.Damage(new HitData { m_damage = { m_blunt = guardian.Character.GetMaxHealth() / 2f } });
            Assert.True(Play.Wait(() => guardian.CanBottle()));
            Play.Give(player, "BlobVial");
            guardian.GetComponent<ZNetView>().GetZDO().Set(Guardian.NameKey, "Grum");
            Play.Interact(player, guardian, KeyCode.LeftAlt);
            Assert.True(Play.Wait(() => Resting(player) != null));
            ItemDrop.ItemData bottle = Resting(player), copy = bottle.Clone();
            BottleState state = BottleState.Decode(bottle.m_customData[BottleState.ItemKey]);
            // The messages are cleared so that tg_ok is known to come from this release.
            MessageHud.instance.m_shown.Clear();
            player.UseItem(player.GetInventory(), bottle, true);
            Assert.True(Play.Wait(() => Play.Guardians(player).Length == 1 && Play.Shown("tg_ok")));
            Assert.Null(Resting(player));
            Guardian back = Play.Guardians(player)[0];
            Assert.Equal("Grum", back.DisplayName());
            // Health returns as the maximum times the fraction the bottle gives for the current
            // time, to whole points.
            Assert.Equal(back.Character.GetMaxHealth() * state.HealthAt(DateTime.UtcNow.Ticks), back.Character.GetHealth(), 0);
            // The clone is added back, and using it must show tg_used, keep the item and leave a
            // single guardian.
            Assert.True(player.GetInventory().AddItem(copy));
            MessageHud.instance.m_shown.Clear();
            player.UseItem(player.GetInventory(), copy, true);
            Assert.True(Play.Wait(() => Play.Shown("tg_used") && Resting(player) != null));
            Assert.Single(Play.Guardians(player));
        }
    }
}
