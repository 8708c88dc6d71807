using System;
using System.Collections.Generic;
using System.IO;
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

    [CollectionDefinition("world", DisableParallelization = true)]
    public sealed class WorldCollection { }
}
