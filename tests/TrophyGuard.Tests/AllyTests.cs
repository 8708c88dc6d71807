/*
 * Tests guardian sharing between two players in one world. Each test makes a local player with a
 * summoned guardian, then adds a second player through ZNet.AddPeer. Send feeds routed calls to
 * the local instance as though that peer had sent them. The first test checks that the peer can
 * order the guardian only while it is an ally, that adding an ally needs the two players close,
 * and how the ally list is sent and stored. The second test checks the minimap pins for both
 * players' guardians.
 */
using System;
using System.IO;
using System.Linq;
using TrophyGuard.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TrophyGuard.Tests
{
    /// <summary>Allies use each other's guardians, and the minimap shows them.</summary>
    [Collection("world")]
    public sealed class AllyTests : IDisposable
    {
        private static long nextPeer = 880000L;
        private ZNetPeer peer;
        private Player other;

        public AllyTests() => World.Start();

        /// <summary>The other player leaves, so the next test finds the world as it was.</summary>
        public void Dispose()
        {
            if (peer != null) ZNet.instance.Disconnect(peer);
            Host.Frame(2);
        }

        /// <summary>Another player joins 2 m beside the local one; the host makes its character.</summary>
        private void Join(Player near, string name)
        {
            // Each join takes a new peer id, so a peer from one test never matches the next. The
            // host is expected to make the character under the peer id plus 100000; for example,
            // the first join uses 880001 and finds player 980001.
            long uid = ++nextPeer;
            peer = ZNet.instance.AddPeer(uid, name, uid + 100000L, near.transform.position + Vector3.right * 2f);
            Assert.True(Play.Wait(() => other = Player.GetPlayer(uid + 100000L)));
        }

        /// <summary>
        /// The call goes to this instance's own uid with no target object, so it arrives as if the
        /// joined player had sent it.
        /// </summary>
        private void Send(string method, params object[] args) =>
            ZRoutedRpc.instance.Receive(peer.m_uid, ZNet.GetUID(), ZDOID.None, method, args);

        [Fact]
        public void AnAllyCommandsYourGuardianUntilTakenBack()
        {
            Player player = Play.NewPlayer("Sven");
            Guardian guardian = Play.Summon(player, "Greydwarf");
            Join(player, "Tove");
            ZDO otherZdo = other.GetComponent<ZNetView>().GetZDO();
            ZDOID target = guardian.View.GetZDO().m_uid;
            long FollowedBy() => guardian.View.GetZDO().GetLong(Guardian.FollowPlayerKey);
            void Toggle()
            {
                // Both keys are held only around the interaction and are released in finally, so a
                // failing assert does not leave them pressed for later tests. The interaction
                // itself is expected to return false.
                ZInput.SetKey(KeyCode.LeftControl, true); ZInput.SetKey(KeyCode.LeftShift, true);
                try { Assert.False(player.Interact(other.gameObject, false, false)); }
                finally { ZInput.SetKey(KeyCode.LeftControl, false); ZInput.SetKey(KeyCode.LeftShift, false); }
            }
            // Before the two are allies, the peer's order does not hand over the guardian, and its
            // follow key still holds the owner's id.
            Send("TG_Order_v1", target, 0, "");
            Host.Frame(10);
            Assert.Equal(player.GetPlayerID(), FollowedBy());
            Assert.EndsWith(Texts.T("tg_add_ally"), other.GetHoverText());

            // The ZDO is moved rather than the transform. At 8 m the toggle is refused, and at 2 m
            // it succeeds.
            otherZdo.SetPosition(player.transform.position + Vector3.right * 8f);
            Toggle();
            Assert.True(Play.Wait(() => Play.Shown("tg_ally_too_far")));
            otherZdo.SetPosition(player.transform.position + Vector3.right * 2f);
            Toggle();
            Assert.True(Play.Wait(() => Play.Shown("tg_ally_added")));
            Assert.EndsWith(Texts.T("tg_remove_ally"), other.GetHoverText());
            string pair = player.GetPlayerID() + ":" + other.GetPlayerID();
            // Exactly one ally snapshot must have reached the peer. Its fields are read in order:
            // the world id, an int above zero, then newline-separated "owner:ally" pairs.
            ZPackage snapshot = (ZPackage)peer.m_received.Single(c => c.Method == "TG_Allies_v1").Args[0];
            Assert.Equal(Host.World, snapshot.ReadLong());
            Assert.True(snapshot.ReadInt() > 0);
            Assert.Contains(pair, snapshot.ReadString().Split('\n'));
            // The per-world file keeps the same pair with '|' separators and a trailing '|'.
            Assert.Contains(pair.Replace(':', '|') + "|", File.ReadAllText(Path.Combine(World.ConfigPath, "TrophyGuard", "allies-" + Host.World + ".txt")));
            Send("TG_Order_v1", target, 0, "");
            Assert.True(Play.Wait(() => FollowedBy() == other.GetPlayerID()));

            // Removing the ally sets the guardian to Stay, and a later order from the peer leaves
            // it there.
            Toggle();
            Assert.True(Play.Wait(() => Play.Shown("tg_ally_removed") && guardian.Mode == Order.Stay));
            Send("TG_Order_v1", target, 0, "");
            Host.Frame(10);
            Assert.Equal(Order.Stay, guardian.Mode);
        }

        [Fact]
        public void TheMapShowsYourAndYourAlliesGuardians()
        {
            Player player = Play.NewPlayer("Runa");
            Guardian mine = Play.Summon(player, "Wolf");
            Join(player, "Eirik");
            // The peer sends an ally message naming the local player with a fresh id, then summons
            // a Greydwarf 3 m ahead of itself.
            Send("TG_AllySet_v1", player.GetZDOID(), Guid.NewGuid().ToString("N"), true);
            Send("TG_Summon_v2", Guid.NewGuid().ToString("N"), "Greydwarf", other.transform.position + Vector3.forward * 3f, "");
            Assert.True(Play.Wait(() => Play.Guardians(other).Length == 1));
            Guardian theirs = Play.Guardians(other)[0];
            Minimap map = Minimap.instance;
            // A pin is matched by display name and exact position. SingleOrDefault throws if two
            // pins match.
            Minimap.PinData Pin(Guardian g) => map.m_pins.SingleOrDefault(p => p.m_name == g.DisplayName() && p.m_pos == g.transform.position);
            Assert.True(Play.Wait(() => Pin(mine) != null && Pin(theirs) != null));
            Minimap.PinData pin = Pin(theirs);
            Image marker = map.m_smallMarker.GetComponent<Image>();
            // The ally's pin reuses the small marker sprite at 0.65 of its size, tinted green. It
            // is turned by the negative yaw: at a yaw of 90° the pin's up vector points right on
            // the map.
            Assert.Same(marker.sprite, pin.m_iconElement.sprite);
            Assert.Equal(marker.rectTransform.rect.size * 0.65f, pin.m_uiElement.rect.size);
            Assert.Equal(new Color(0.40f, 0.95f, 0.45f, 1f), pin.m_iconElement.color);
            Assert.Equal(Quaternion.Euler(0f, 0f, -theirs.transform.eulerAngles.y) * Vector3.up, pin.m_uiElement.localRotation * Vector3.up);

            // One vial and a LeftAlt interaction capture the ally's guardian. Its pin must then go
            // while the player's own pin stays.
            Play.Give(player, "BlobVial");
            Assert.True(Play.Interact(player, theirs, KeyCode.LeftAlt));
            Assert.True(Play.Wait(() => !map.m_pins.Contains(pin) && Play.Guardians(other).Length == 0));
            Assert.NotNull(Pin(mine));
        }
    }
}
