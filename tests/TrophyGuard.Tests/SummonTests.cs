/*
 * Plays summons and commands through the patched game. Play creates players, gives bottles, waits
 * on frames and checks shown messages. The tests cover a normal summon, a blocked position, a
 * failed journal write, the nine-guardian limit, and the follow, stay, guard and rename controls.
 * All run in the shared "world" collection after World.Start.
 */
using System.IO;
using System.Linq;
using TrophyGuard.Example;
using UnityEngine;
using Xunit;

namespace TrophyGuard.Tests
{
    /// <summary>Summon from a bottle and command the guardian, as the player would.</summary>
    [Collection("world")]
    public sealed class SummonTests
    {
        public SummonTests() => World.Start();

        [Fact]
        public void SummonsAGuardianFromABottle()
        {
            Player player = Play.NewPlayer("Astrid");
            Guardian guardian = Play.Summon(player, "Greydwarf");
            // Using the only bottle empties the inventory, and the guardian starts at full health
            // with its owner in the hover text.
            Assert.Empty(player.GetInventory().GetAllItems());
            Assert.Equal("Greydwarf", guardian.DisplayName());
            Assert.Equal(guardian.Character.GetMaxHealth(), guardian.Character.GetHealth());
            Assert.Contains("Astrid", guardian.Hover());
        }
    
        [Fact]
        public void NoRoomKeepsTheBottle()
        {
            Player player = Play.NewPlayer();
            ItemDrop.ItemData bottle = Play.Give(player, "TG_Bottle_Wolf");
            // Ground 5 m below the water level leaves no place to spawn. The height is reset to 32
            // in finally so later tests see normal ground.
            Physics.groundHeight = ZoneSystem.instance.m_waterLevel - 5f;
            try { player.UseItem(player.GetInventory(), bottle, true); }
            finally { Physics.groundHeight = 32f; }
            Assert.True(Play.Shown("tg_position"));
            Host.Frame(5);
            // After five frames the same bottle object is still the only item, and no guardian
            // exists.
            Assert.Same(bottle, player.GetInventory().GetAllItems().Single());
            Assert.Empty(Play.Guardians(player));
        }

        [Fact]
        public void AFailedJournalWriteStopsLaterSummons()
        {
            Player player = Play.NewPlayer();
            ItemDrop.ItemData bottles = Play.Give(player, "TG_Bottle_Greydwarf", 2);
            // A directory at the journal's temp-file path makes the client journal write fail.
            string blocker = Path.Combine(World.ConfigPath, "TrophyGuard", "client-" + player.GetPlayerID() + ".txt.tmp");
            Directory.CreateDirectory(blocker);
            player.UseItem(player.GetInventory(), bottles, true);
            Assert.True(Play.Wait(() => World.Log.Any(l => l.Contains("Client journal write failed"))));
            // Even with the blocker gone, the next use shows "tg_journal" and both bottles stay,
            // so one failed write stops later summons.
            Directory.Delete(blocker);
            MessageHud.instance.m_shown.Clear();
            player.UseItem(player.GetInventory(), bottles, true);
            Assert.True(Play.Shown("tg_journal"));
            Host.Frame(20);
            Assert.Equal(2, player.GetInventory().CountItems("TG_Bottle_Greydwarf"));
            Assert.Empty(Play.Guardians(player));
        }

        [Fact]
        public void TheTenthGuardianIsRefused()
        {
            Player player = Play.NewPlayer();
            ItemDrop.ItemData bottles = Play.Give(player, "TG_Bottle_Neck", 10);
            for (int i = 0; i < 9; i++)
            {
                player.UseItem(player.GetInventory(), bottles, true);
                // Each summon must finish, with its guardian counted and no pending key left,
                // before the next starts.
                Assert.True(Play.Wait(() => Play.Guardians(player).Length == i + 1 && !player.m_customData.Keys.Any(k => k.StartsWith("TrophyGuard.pending"))));
            }
            MessageHud.instance.m_shown.Clear();
            player.UseItem(player.GetInventory(), bottles, true);
            Assert.True(Play.Wait(() => Play.Shown("tg_limit")));
            // The refused tenth bottle comes back, and the count stays at 9.
            Assert.True(Play.Wait(() => player.GetInventory().CountItems("TG_Bottle_Neck") == 1));
            Assert.Equal(9, Play.Guardians(player).Length);
        }

        [Fact]
        public void CommandsFollowStayGuardAndRename()
        {
            Player player = Play.NewPlayer("Bjarke");
            Guardian guardian = Play.Summon(player, "Skeleton");
            string Hover() => guardian.Character.GetHoverText();
            // Interacts with the given modifier key and waits until the order and radius match.
            void Use(KeyCode key, Order order, int radius)
            {
                Assert.True(Play.Interact(player, guardian, key));
                Assert.True(Play.Wait(() => guardian.Mode == order && guardian.Radius == radius));
            }
            Assert.Contains(Texts.T("tg_follow"), Hover());
            // A plain interaction switches Follow to Stay and back. Shift switches to Guard at 2
            // m, then 5 m and 10 m, and either Shift key works.
            Use(KeyCode.None, Order.Stay, 2);
            Assert.Contains(Texts.T("tg_stay") + "\n", Hover());
            Use(KeyCode.None, Order.Follow, 2);
            Use(KeyCode.LeftShift, Order.Guard, 2);
            Assert.Contains(Texts.T("tg_guard") + " · 2 m", Hover());
            Assert.NotNull(GameObject.FindObjectsOfType<LineRenderer>().FirstOrDefault(l => l.name == "TG_LocalGuardRadius"));
            Use(KeyCode.LeftShift, Order.Guard, 5);
            Use(KeyCode.RightShift, Order.Guard, 10);
            Assert.Contains(Texts.T("tg_guard") + " · 10 m", Hover());
            // Interacting with Ctrl and Alt held returns false. With Ctrl alone it returns true
            // and opens the rename input.
            ZInput.SetKey(KeyCode.LeftControl, true);
            ZInput.SetKey(KeyCode.LeftAlt, true);
            Assert.False(guardian.Interact(player, false, false));
            ZInput.SetKey(KeyCode.LeftAlt, false);
            Assert.True(guardian.Interact(player, false, false));
            ZInput.SetKey(KeyCode.LeftControl, false);
            TextInput.instance.OnEnter("Fenrir <b>");
            // The entered name is cleaned, so "<" and ">" are dropped from "Fenrir <b>".
            Assert.True(Play.Wait(() => guardian.DisplayName() == "Fenrir b"));
            Assert.StartsWith("Fenrir b\n" + Texts.T("tg_owner") + ": Bjarke", Hover());
        }
    }
}
