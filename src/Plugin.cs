/*
 * Plugin entry point that wires the mod into the game. Awake binds the admin-only bottle setting
 * and registers texts, the item and creature hooks, and cache invalidation on config changes. It
 * also applies all Harmony patches and adds the tg_bottles command, and OnDestroy undoes these
 * registrations. Each frame, Update runs the catalog, network, summoning and map ticks in that
 * order, and LateUpdate then restyles the map pins.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TrophyGuard
{
  [BepInPlugin(Guid, "9 Bottle Guardians", Version)]
  [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
  [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,
    VersionStrictness.Patch)]
  public sealed class Plugin : BaseUnityPlugin
  {
    public const string Guid = "com.ixnora.trophyguard";
    public const string Version = "0.14.4";
    internal static Plugin Instance;
    internal static ConfigEntry<string> EmptyBottle;
    private Harmony harmony;
    private bool reported;
    /// <summary>
    /// Kept so OnDestroy can unsubscribe the same delegate; a lambda written again there would not
    /// match.
    /// </summary>
    private EventHandler<ConfigurationSynchronizationEventArgs> synchronized;

    internal static void Info(string text) => Instance.Logger.LogInfo(text);
    internal static void Warn(string text) => Instance.Logger.LogWarning(text);

    private void Awake()
    {
      Instance = this;
      EmptyBottle = Config.Bind("Recipe", "EmptyBottlePrefab", "BlobVial",
        new ConfigDescription(
          "Existing merchant bottle prefab. Default (also when blank): BlobVial, " +
          "Corked Vial. / Frasco existente del mercader: BlobVial, frasco con " +
          "corcho. Si falta, las recetas se desactivan.",
          null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
      Texts.Register();
      PrefabManager.OnVanillaPrefabsAvailable += Catalog.RegisterItems;
      CreatureManager.OnVanillaCreaturesAvailable += Catalog.RegisterCreatures;
      Config.SettingChanged += (_, __) => Catalog.Invalidate();
      SynchronizationManager.OnConfigurationSynchronized += synchronized =
        (_, __) => Catalog.Invalidate();
      harmony = new Harmony(Guid);
      harmony.PatchAll(typeof(Plugin).Assembly);
      new Terminal.ConsoleCommand("tg_bottles",
        "List existing bottle/flask items and recipe status / Buscar botella existente",
        args => Catalog.Diagnose(args.Context));
      Info("9 Bottle Guardians " + Version + " | Ixnora");
    }

    private void Update()
    {
      try
      {
        // A failure is logged only once until a frame succeeds again, so a persistent error does
        // not flood the log. A throw skips the remaining ticks for that frame.
        Catalog.Tick();
        Network.Tick();
        Summoning.Tick();
        GuardianMap.Tick();
        reported = false;
      }
      catch (Exception failure)
      {
        if (!reported)
          Warn("Update failed; pending summons retained: " + failure);
        reported = true;
      }
    }

    private void OnDestroy()
    {
      GuardianMap.Clear();
      Texts.Unregister();
      PrefabManager.OnVanillaPrefabsAvailable -= Catalog.RegisterItems;
      CreatureManager.OnVanillaCreaturesAvailable -= Catalog.RegisterCreatures;
      SynchronizationManager.OnConfigurationSynchronized -= synchronized;
      harmony?.UnpatchSelf();
    }

    /// <summary>
    /// Runs after Update, once GuardianMap.Tick has placed this frame's pins.
    /// </summary>
    private void LateUpdate() => GuardianMap.StylePins();

  }
}
