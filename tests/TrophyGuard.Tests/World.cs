using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TrophyGuard.Example;
using UnityEngine;
using Xunit;

namespace TrophyGuard.Tests
{
    /// <summary>One game per test run, started as the example starts it; the plug-in's state is
    /// static, as it is in the game, so the tests share the world and run one after another.</summary>
    public sealed class World
    {
        private static readonly object Gate = new object();
        private static bool started;
        internal static readonly List<string> Log = new List<string>();
        internal static string ConfigPath { get; } = Path.Combine(Path.GetTempPath(), "trophyguard-tests-" + Guid.NewGuid().ToString("N"));

        internal static void Start()
        {
            lock (Gate)
            {
                if (started) return;
                started = true;
                Host.Start(ConfigPath, line => { lock (Log) Log.Add(line); });
                Host.RunUntil(() => Network.SessionReady);
            }
        }
    }

    internal static class Play
    {
        private static long nextPlayer = 8000L;

        /// <summary>A new character joins as the local player, so each test has its own guardians.</summary>
        internal static Player NewPlayer(string name = "Sigrun")
        {
            if (Player.m_localPlayer) ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
            // Each character starts 100 m from the last, clear of the guardians that earlier tests left.
            Player player = Game.instance.SpawnPlayer(new Vector3((++nextPlayer - 8000L) * 100f, Physics.groundHeight, 0f), nextPlayer, name);
            MessageHud.instance.m_shown.Clear();
            Host.Frame(2);
            return player;
        }

        internal static ItemDrop.ItemData Give(Player player, string prefabName, int count = 1)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = count;
            Assert.True(player.GetInventory().AddItem(item));
            return item;
        }

        internal static Guardian Summon(Player player, string id)
        {
            MessageHud.instance.m_shown.Clear();
            player.UseItem(player.GetInventory(), Give(player, "TG_Bottle_" + id), true);
            Assert.True(Wait(() => Guardians(player).Length == 1 && Shown("tg_ok")));
            return Guardians(player)[0];
        }

        /// <summary>Uses the guardian with a key held, as the player would (None: plain Use).</summary>
        internal static bool Interact(Player player, Guardian guardian, KeyCode key = KeyCode.None)
        {
            if (key != KeyCode.None) ZInput.SetKey(key, true);
            try { return guardian.Interact(player, false, false); }
            finally { ZInput.SetKey(key, false); }
        }

        internal static Guardian[] Guardians(Player owner) =>
            Character.GetAllCharacters().Select(c => c.GetComponent<Guardian>()).Where(g => g && g.Owner == owner.GetPlayerID()).ToArray();

        internal static bool Shown(string key) => MessageHud.instance.m_shown.Contains(Texts.T(key));

        internal static bool Wait(Func<bool> done) => Host.RunUntil(done);
    }

    [CollectionDefinition("world", DisableParallelization = true)]
    public sealed class WorldCollection { }
}
