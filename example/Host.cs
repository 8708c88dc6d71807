using System;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace TrophyGuard.Example
{
    /// <summary>The host's part, as BepInEx and the game would do it: the config folder, the loader
    /// that starts the plug-ins, the game scene, a world hosted as server with a local player, and
    /// the frame loop.</summary>
    public static class Host
    {
        public const long World = 424242L, Session = 1001L;

        public static Player Start(string configPath, Action<string> log)
        {
            Paths.ConfigPath = configPath;
            ManualLogSource.Listener = log;
            Chainloader.Start(typeof(Jotunn.Main).Assembly, Assembly.Load(new AssemblyName("TrophyGuard")));
            GameScene.Load();
            Frame();
            ZNet.instance.StartServer(World, Session);
            Player player = Game.instance.SpawnPlayer(new Vector3(0f, Physics.groundHeight, 0f), 7001L, "Ingrid");
            Frame(2);
            return player;
        }

        public static void Frame(int count = 1)
        {
            for (int i = 0; i < count; i++) Frames.Step();
        }

        /// <summary>Runs frames until done holds, letting journal writes on other threads land.</summary>
        public static bool RunUntil(Func<bool> done, int frames = 3000)
        {
            for (int i = 0; i < frames; i++)
            {
                if (done()) return true;
                Frames.Step();
                if (i % 20 == 19) Thread.Sleep(1);
            }
            return done();
        }

        /// <summary>Closes the game: every object is destroyed, the plug-in's OnDestroy runs.</summary>
        public static void Stop() => Frames.Quit();
    }
}
