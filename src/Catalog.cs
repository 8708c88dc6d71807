/*
 * Defines a fixed table of creature species and builds the game content that goes with each one.
 * For each species it registers a filled bottle item, a one-per-stack resting bottle, and a tuned
 * creature clone. Each creature clone carries its own weapon, projectile and status-effect clones.
 * It keeps lookups from a species id, a creature prefab hash or an item's drop-prefab name back to
 * the species entry. It also maps the hashes of its cloned support effects back to their names.
 * Tick runs from the outside every frame: it re-teaches the local player known recipes when
 * needed, and about every five seconds it resolves the configured empty-bottle ingredient and
 * enables or disables one artisan-station recipe per species. RegisterItems and RegisterCreatures
 * must both run before Tick can enable any recipe, and the end of RegisterCreatures calls
 * Invalidate so the next Tick rebuilds those recipes at once.
 */
using BepInEx;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TrophyGuard;

/// <summary>
/// Shared static state: the species table, its lookup dictionaries, the cloned status effects, and
/// the recipe-resolution state that Tick reads and writes.
/// </summary>
internal static class Catalog {
  /// <summary>
  /// Object names given to the cloned status effects; SupportName hashes these same strings to
  /// recognise the effects again.
  /// </summary>
  internal const string HealName = "TG_ShamanHealing";
  internal const string FrozenHealName = "TG_FrozenShamanHealing";
  internal const string ShieldName = "TG_ShamanShield";
  internal const string DvergrHealName = "TG_DvergrHealing";
  internal const string DvergrBuffName = "TG_DvergrBuff";

  /// <summary>
  /// Created on first use inside RegisterCreatures and then reused, so every weapon that needs one
  /// of these effects shares a single registered clone.
  /// </summary>
  private static SE_Stats dvergrHeal;
  private static SE_Stats dvergrBuff;
  private static SE_Shield shield;

  /// <summary>
  /// Each entry passes an id, a trophy prefab name, a localization key, a number, a biome and a
  /// pathfinding agent type to the Species constructor. Some trophies repeat, such as TrophyDvergr
  /// for four species, but every id is distinct, which ById relies on.
  /// </summary>
  internal static readonly Species[] All = {
    new("Greydwarf","TrophyGreydwarf","$tg_greydwarf",1,BottleBiome.BlackForest,Pathfinding.AgentType.Humanoid),
    new("Troll","TrophyForestTroll","$tg_troll",0.4F,BottleBiome.BlackForest,Pathfinding.AgentType.Humanoid),
    new("Neck","TrophyNeck","$tg_neck",1,BottleBiome.Meadows,Pathfinding.AgentType.Humanoid),
    new("Greydwarf_Elite","TrophyGreydwarfBrute","$tg_brute",0.85F,BottleBiome.BlackForest,
      Pathfinding.AgentType.Humanoid),
    new("Greydwarf_Shaman","TrophyGreydwarfShaman","$tg_shaman",1,BottleBiome.BlackForest,
      Pathfinding.AgentType.Humanoid),
    new("Skeleton","TrophySkeleton","$tg_skeleton",1,BottleBiome.BlackForest,Pathfinding.AgentType.Humanoid),
    new("Greyling","TrophyGreydwarf","$tg_greyling",1,BottleBiome.Meadows,Pathfinding.AgentType.Humanoid),
    new("Skeleton_Poison","TrophySkeletonPoison","$tg_rancid",1,BottleBiome.BlackForest,
      Pathfinding.AgentType.Humanoid),
    new("Ghost","TrophyGhost","$tg_ghost",1,BottleBiome.BlackForest,Pathfinding.AgentType.Humanoid),
    new("Bjorn","TrophyBjorn","$tg_bear",0.55F,BottleBiome.BlackForest,Pathfinding.AgentType.Humanoid),
    new("Abomination","TrophyAbomination","$tg_abomination",0.4F,BottleBiome.Swamp,Pathfinding.AgentType.Humanoid),
    new("Blob","TrophyBlob","$tg_blob",1,BottleBiome.Swamp,Pathfinding.AgentType.HumanoidNoSwim),
    new("Draugr","TrophyDraugr","$tg_draugr",1,BottleBiome.Swamp,Pathfinding.AgentType.HumanoidNoSwim),
    new("Draugr_Elite","TrophyDraugrElite","$tg_draugr_elite",0.85F,BottleBiome.Swamp,
      Pathfinding.AgentType.HumanoidNoSwim),
    new("Leech","TrophyLeech","$tg_leech",1,BottleBiome.Swamp,Pathfinding.AgentType.Fish),
    new("Surtling","TrophySurtling","$tg_surtling",1,BottleBiome.Swamp,Pathfinding.AgentType.HumanoidAvoidWater),
    new("Wraith","TrophyWraith","$tg_wraith",0.85F,BottleBiome.Swamp,Pathfinding.AgentType.Humanoid),
    new("BogWitchKvastur","TrophyKvastur","$tg_kvastur",1,BottleBiome.Swamp,Pathfinding.AgentType.Humanoid),
    new("Fenring_Cultist","TrophyCultist","$tg_cultist",0.85F,BottleBiome.Mountain,Pathfinding.AgentType.Humanoid),
    new("Hatchling","TrophyHatchling","$tg_drake",0.6F,BottleBiome.Mountain,Pathfinding.AgentType.Humanoid),
    new("Fenring","TrophyFenring","$tg_fenring",0.75F,BottleBiome.Mountain,Pathfinding.AgentType.Humanoid),
    new("StoneGolem","TrophySGolem","$tg_golem",0.5F,BottleBiome.Mountain,Pathfinding.AgentType.Humanoid),
    new("Ulv","TrophyUlv","$tg_ulv",1,BottleBiome.Mountain,Pathfinding.AgentType.Humanoid),
    new("Wolf","TrophyWolf","$tg_wolf",1,BottleBiome.Mountain,Pathfinding.AgentType.Humanoid),
    new("Deathsquito","TrophyDeathsquito","$tg_deathsquito",1,BottleBiome.Plains,Pathfinding.AgentType.Humanoid),
    new("Goblin","TrophyGoblin","$tg_fuling",1,BottleBiome.Plains,Pathfinding.AgentType.Humanoid),
    new("GoblinBrute","TrophyGoblinBrute","$tg_berserker",0.65F,BottleBiome.Plains,Pathfinding.AgentType.Humanoid),
    new("GoblinShaman","TrophyGoblinShaman","$tg_fuling_shaman",1,BottleBiome.Plains,Pathfinding.AgentType.Humanoid),
    new("BlobTar","TrophyGrowth","$tg_growth",1,BottleBiome.Plains,Pathfinding.AgentType.Humanoid),
    new("Dverger","TrophyDvergr","$tg_dvergr",1,BottleBiome.Mistlands,Pathfinding.AgentType.Humanoid),
    new("DvergerMageFire","TrophyDvergr","$tg_dvergr_fire",1,BottleBiome.Mistlands,Pathfinding.AgentType.Humanoid),
    new("DvergerMageIce","TrophyDvergr","$tg_dvergr_ice",1,BottleBiome.Mistlands,Pathfinding.AgentType.Humanoid),
    new("DvergerMageSupport","TrophyDvergr","$tg_dvergr_support",1,BottleBiome.Mistlands,
      Pathfinding.AgentType.Humanoid),
    new("Hare","TrophyHare","$tg_hare",1,BottleBiome.Mistlands,Pathfinding.AgentType.Humanoid),
    new("Gjall","TrophyGjall","$tg_gjall",0.3F,BottleBiome.Mistlands,Pathfinding.AgentType.Humanoid),
    new("Seeker","TrophySeeker","$tg_seeker",0.75F,BottleBiome.Mistlands,Pathfinding.AgentType.Humanoid),
    new("SeekerBrute","TrophySeekerBrute","$tg_seeker_soldier",0.55F,BottleBiome.Mistlands,
      Pathfinding.AgentType.Humanoid),
    new("Tick","TrophyTick","$tg_tick",1,BottleBiome.Mistlands,Pathfinding.AgentType.HumanoidNoSwim),
    new("Asksvin","TrophyAsksvin","$tg_asksvin",0.65F,BottleBiome.AshLands,Pathfinding.AgentType.HumanoidNoSwim),
    new("BonemawSerpent","TrophyBonemawSerpent","$tg_bonemaw",0.35F,BottleBiome.AshLands,Pathfinding.AgentType.Fish),
    new("FallenValkyrie","TrophyFallenValkyrie","$tg_valkyrie",0.45F,BottleBiome.AshLands,
      Pathfinding.AgentType.Humanoid),
    new("Charred_Archer","TrophyCharredArcher","$tg_charred_archer",0.85F,BottleBiome.AshLands,
      Pathfinding.AgentType.HumanoidNoSwim),
    new("Morgen","TrophyMorgen","$tg_morgen",0.55F,BottleBiome.AshLands,Pathfinding.AgentType.HumanoidNoSwim),
    new("Volture","TrophyVolture","$tg_volture",0.7F,BottleBiome.AshLands,Pathfinding.AgentType.Humanoid),
    new("Charred_Mage","TrophyCharredMage","$tg_charred_mage",0.85F,BottleBiome.AshLands,
      Pathfinding.AgentType.HumanoidNoSwim),
    new("Charred_Melee","TrophyCharredMelee","$tg_charred_warrior",0.85F,BottleBiome.AshLands,
      Pathfinding.AgentType.HumanoidNoSwim),
    new("TrollFrost","TrophyFrostTroll","$tg_gammeltroll",0.1F,BottleBiome.DeepNorth,
      Pathfinding.AgentType.HumanoidNoSwim),
    new("JotunWarrior","TrophyJotunWarrior","$tg_krigen",0.65F,BottleBiome.DeepNorth,
      Pathfinding.AgentType.HumanoidNoSwim),
    new("JotunWarriorDualWield","TrophyJotunWarrior","$tg_krigen_dual",0.65F,BottleBiome.DeepNorth,
      Pathfinding.AgentType.HumanoidNoSwim),
    new("JotunWitch","TrophyJotunWitch","$tg_hexen",0.65F,BottleBiome.DeepNorth,Pathfinding.AgentType.Humanoid),
    new("Elaking","TrophyElaking","$tg_elaking",1,BottleBiome.DeepNorth,Pathfinding.AgentType.Humanoid),
    new("ElakingLantern","TrophyElaking","$tg_elaking_lantern",1,BottleBiome.DeepNorth,Pathfinding.AgentType.Humanoid),
    new("Barka","TrophyBarka","$tg_barka",0.2F,BottleBiome.DeepNorth,Pathfinding.AgentType.HumanoidNoSwim),
    new("ElakingMole","TrophyMole","$tg_eyeless",0.75F,BottleBiome.DeepNorth,Pathfinding.AgentType.Humanoid),
    new("BlobMork","TrophyBlob_Morkhalla","$tg_pulp",1,BottleBiome.DeepNorth,Pathfinding.AgentType.HumanoidNoSwim),
    new("Moose","TrophyMoose","$tg_moose",0.6F,BottleBiome.DeepNorth,Pathfinding.AgentType.Humanoid),
    new("Seal","TrophySeal","$tg_seal",0.5F,BottleBiome.DeepNorth,Pathfinding.AgentType.Humanoid),
    new("Greydwarf_Frozen","TrophyGreydwarf","$tg_frozen_greydwarf",1,BottleBiome.DeepNorth,
      Pathfinding.AgentType.Humanoid),
    new("Greydwarf_Shaman_Frozen","TrophyGreydwarfShaman","$tg_frozen_shaman",1,BottleBiome.DeepNorth,
      Pathfinding.AgentType.Humanoid),
    new("Skeleton_DeepNorth","TrophySkeleton","$tg_frozen_skeleton",1,BottleBiome.DeepNorth,
      Pathfinding.AgentType.HumanoidNoSwim)
  };

  /// <summary>
  /// ToDictionary throws on a duplicate key, so a repeated id would fail when the class is first
  /// used. Ordinal comparison makes lookups case-sensitive.
  /// </summary>
  private static readonly Dictionary<string, Species> ById = All.ToDictionary(s => s.Id, StringComparer.Ordinal);

  /// <summary>
  /// Keyed by each species' creature hash, so FromPrefab can go straight from a prefab hash to its
  /// species.
  /// </summary>
  private static readonly Dictionary<int, Species> ByPrefab = All.ToDictionary(s => s.CreatureHash);

  /// <summary>
  /// Indexes both item names of every species, the bottle and the resting bottle, so FromItem works
  /// for either one. Dictionary.Add throws if two names collide.
  /// </summary>
  private static Dictionary<string, Species> IndexItems() {
    Dictionary<string, Species> result =
      new(StringComparer.Ordinal);
    foreach (Species species in All) {
      result.Add(species.BottleName, species);
      result.Add(species.RestingName, species);
    }

    return result;
  }

  private static readonly Dictionary<string, Species> ByItem = IndexItems();
  /// <summary>
  /// These are recomputed on each access rather than cached; both go through the same stable hash
  /// that SupportName compares against.
  /// </summary>
  internal static int HealHash => HealName.GetStableHashCode();
  internal static int ShieldHash => ShieldName.GetStableHashCode();

  /// <summary>
  /// Reverses a status-effect hash into one of the five names above by hashing each candidate in
  /// turn. It returns null for any other hash, including the original game effects that were
  /// cloned.
  /// </summary>
  internal static string SupportName(int hash) {
    if (hash == HealHash) {
      return HealName;
    }

    if (hash == ShieldHash) {
      return ShieldName;
    }

    if (hash == FrozenHealName.GetStableHashCode()) {
      return FrozenHealName;
    }

    if (hash == DvergrHealName.GetStableHashCode()) {
      return DvergrHealName;
    }

    return hash == DvergrBuffName.GetStableHashCode() ? DvergrBuffName : null;
  }

  internal static bool IsSupportEffect(int hash) => SupportName(hash) != null;
  /// <summary>
  /// A null id or an unknown id both give null, rather than throwing.
  /// </summary>
  internal static Species Find(string id) => id != null && ById.TryGetValue(id, out Species species) ? species : null;
  internal static Species FromPrefab(int hash) => ByPrefab.TryGetValue(hash, out Species species) ? species : null;

  /// <summary>
  /// Matches on the item's drop-prefab name, so an item with no drop prefab, or one that belongs to
  /// no species, yields null.
  /// </summary>
  internal static Species FromItem(ItemDrop.ItemData item) => item?.m_dropPrefab != null &&
    ByItem.TryGetValue(item.m_dropPrefab.name, out Species species)
    ? species
    : null;

  /// <summary>
  /// Holds the name of the resolved empty-bottle ingredient that Tick found. It stays null until a
  /// resolution succeeds.
  /// </summary>
  internal static string EmptyVial => resolved;
  internal static bool Ready => !string.IsNullOrEmpty(resolved);

  /// <summary>
  /// Clearing database makes the next Tick see a database that differs from ObjectDB.instance.
  /// Resetting next lets the five-second throttle pass straight away, so recipes are rebuilt on the
  /// following frame.
  /// </summary>
  internal static void Invalidate() {
    database = null;
    next = 0F;
  }

  /// <summary>
  /// Bound once to the private Player.UpdateKnownRecipesList through Harmony, so Tick can call it
  /// directly.
  /// </summary>
  private static readonly Action<Player> Refresh = AccessTools.MethodDelegate<Action<Player>>(
    AccessTools.Method(typeof(Player), "UpdateKnownRecipesList"));

  /// <summary>
  /// Cache of cloned shaman heals, keyed by effect name, so the normal and frozen shamans each get
  /// their own single clone.
  /// </summary>
  private static readonly Dictionary<string, SE_Stats> ShamanHeals = new();
  /// <summary>
  /// database and configured record which ObjectDB and which trimmed config text the last rebuild
  /// used. If both still match, Tick skips the rebuild.
  /// </summary>
  private static ObjectDB database;
  private static float next;
  private static string configured, resolved;
  /// <summary>
  /// Tick re-teaches recipes when the local player instance changes or when refreshRecipes is set
  /// after a rebuild.
  /// </summary>
  private static Player refreshedPlayer;
  private static bool refreshRecipes;

  /// <summary>
  /// Clones the game's BlobVial once per species for each of the two bottle items; species that
  /// already have a Bottle are skipped, so calling this again adds nothing.
  /// </summary>
  internal static void RegisterItems() {
    foreach (Species species in All) {
      if (species.Bottle != null) {
        continue;
      }

      // The description checks run in order, so Seal and Hare get their own text before the
      // water-only check applies. Greyling comes before the northern-ice rule. Every other species
      // falls back to the generic description.
      ItemConfig itemConfig = new() {
        Name = "$tg_bottle_" + species.Id,
        Description = species.Id == "Seal" ? "$tg_description_seal" :
          species.Id == "Hare" ? "$tg_description_hare" :
          species.WaterOnly ? "$tg_description_water" :
          species.Id == "Greyling" ? "$tg_description_greyling" :
          RecipeRules.UsesNorthIce(species.Id) ? "$tg_description_northern" : "$tg_description",
        Icon = BottleIcon.Get(species.Biome),
        Amount = 1,
        StackSize = 20,
        Weight = 1
      };
      species.Bottle = new CustomItem(species.BottleName, "BlobVial", itemConfig);
      ItemDrop.ItemData.SharedData bottle = species.Bottle.ItemDrop.m_itemData.m_shared;
      // Turning the clone into a Misc item with no food values and no consume effect keeps it from
      // acting like the vial it was copied from.
      bottle.m_itemType = ItemDrop.ItemData.ItemType.Misc;
      bottle.m_food = 0;
      bottle.m_foodStamina = 0;
      bottle.m_consumeStatusEffect = null;
      BottleModel.Install(species.Bottle.ItemDrop, species.Biome);
      // Registration failure stops loading with an exception that names the species, instead of
      // leaving a half-registered entry.
      if (!ItemManager.Instance.AddItem(species.Bottle)) {
        throw new InvalidOperationException("Bottle registration: " + species.Id);
      }

      // The resting bottle uses the same model and icon as the filled bottle, but it stacks to one
      // and has no Amount set.
      species.RestingBottle = new CustomItem(species.RestingName, "BlobVial", new ItemConfig {
        Name = "$tg_resting_" + species.Id,
        Description = "$tg_rest_description",
        Icon = BottleIcon.Get(species.Biome),
        StackSize = 1,
        Weight = 1
      });
      ItemDrop.ItemData.SharedData resting = species.RestingBottle.ItemDrop.m_itemData.m_shared;
      resting.m_itemType = ItemDrop.ItemData.ItemType.Misc;
      resting.m_food = 0;
      resting.m_foodStamina = 0;
      resting.m_consumeStatusEffect = null;
      BottleModel.Install(species.RestingBottle.ItemDrop, species.Biome);
      if (!ItemManager.Instance.AddItem(species.RestingBottle)) {
        throw new InvalidOperationException("Resting bottle registration: " + species.Id);
      }
    }
  }

  /// <summary>
  /// Builds one creature clone per species from the vanilla prefab whose name is the species id.
  /// The clone is rescaled, stripped of drops, taming and breeding, given calmer AI, and re-armed
  /// with per-species weapon clones. Species that already have a Creature are skipped.
  /// </summary>
  internal static void RegisterCreatures() {
    foreach (Species species in All) {
      if (species.Creature) {
        continue;
      }

      CustomCreature entry = new(species.CreatureName, species.Id, new CreatureConfig {
        Name = species.Label
      });
      GameObject prefab = entry.Prefab;
      Character character = prefab.GetComponent<Character>();
      Humanoid humanoid = prefab.GetComponent<Humanoid>();
      BaseAI ai = prefab.GetComponent<BaseAI>();
      MonsterAI monster = ai as MonsterAI;
      // The clone must have a Character and a BaseAI. It also needs a Humanoid with MonsterAI,
      // unless the species is a companion driven by AnimalAI. For example, an AnimalAI body passes
      // only when IsCompanion is true; otherwise an exception names the species.
      if (!character || !ai ||
          ((!humanoid || !monster) && (!species.IsCompanion || ai is not AnimalAI))) {
        throw new InvalidOperationException("Unsupported creature: " + species.Id);
      }

      // Health is multiplied by the shared stat factor. The same factor is applied below to attack
      // force and to the cloned heals and shields.
      character.m_health *= Rules.StatFactor;
      prefab.transform.localScale *= species.Scale;
      // Swim depth follows the body scale in every biome except Meadows and BlackForest.
      if (species.Biome is BottleBiome.Swamp or BottleBiome.Mountain or BottleBiome.Plains
        or BottleBiome.Mistlands or BottleBiome.AshLands or BottleBiome.DeepNorth) {
        character.m_swimDepth *= species.Scale;
      }

      // A persistent network view keeps spawned instances saved with the world.
      prefab.GetComponent<ZNetView>().m_persistent = true;
      // Mounts and charging bodies lose their saddles and run-over damage.
      if (species.Id == "Asksvin" || species.Id == "Moose" || species.Id == "TrollFrost") {
        // Each saddle's object is deactivated before the component is destroyed. DestroyImmediate
        // is used because these are prefab assets, not live scene objects.
        foreach (Sadle saddle in prefab.GetComponentsInChildren<Sadle>(true)) {
          saddle.gameObject.SetActive(false);
          UnityEngine.Object.DestroyImmediate(saddle);
        }

        // Only child transforms named RunHitDamager are affected; their area-damage and collider
        // components are removed as well.
        foreach (Transform damager in prefab.GetComponentsInChildren<Transform>(true)
                   .Where(t => t.name == "RunHitDamager")) {
          damager.gameObject.SetActive(false);
          foreach (Aoe area in damager.GetComponents<Aoe>()) {
            UnityEngine.Object.DestroyImmediate(area);
          }

          foreach (Collider collider in damager.GetComponents<Collider>()) {
            UnityEngine.Object.DestroyImmediate(collider);
          }
        }
      }

      // With drop, taming and breeding components removed, the creature leaves no loot, cannot be
      // tamed and does not breed.
      foreach (CharacterDrop drop in prefab.GetComponents<CharacterDrop>()) {
        UnityEngine.Object.DestroyImmediate(drop);
      }

      foreach (Tameable tameable in prefab.GetComponents<Tameable>()) {
        UnityEngine.Object.DestroyImmediate(tameable);
      }

      foreach (Procreation procreation in prefab.GetComponents<Procreation>()) {
        UnityEngine.Object.DestroyImmediate(procreation);
      }

      if (species.Biome == BottleBiome.DeepNorth) {
        NorthGuardians.ConfigureDeath(species, character);
      }

      // Fire no longer scares these creatures off, and MonsterAI bodies stop hunting players,
      // attacking player buildings, fleeing, sleeping, eating items and circling.
      ai.m_avoidFire = false;
      ai.m_afraidOfFire = false;
      if (monster) {
        monster.m_attackPlayerObjects = false;
        monster.m_enableHuntPlayer = false;
        monster.m_sleeping = false;
        monster.m_consumeItems = new List<ItemDrop>();
        monster.m_fleeIfHurtWhenTargetCantBeReached = false;
        monster.m_fleeIfNotAlerted = false;
        monster.m_fleeIfLowHealth = 0F;
        monster.m_circulateWhileCharging = false;
        monster.m_circleTargetDuration = 0F;
      }

      // A 25 m view range and zero hearing mean targets are only picked up by sight.
      ai.m_viewRange = 25F;
      ai.m_hearRange = 0F;
      // Each species uses the pathfinding agent from its table entry, such as Fish for Leech and
      // BonemawSerpent, so it can only path through the matching terrain.
      ai.m_pathAgentType = species.Navigation;
      // The serpent moves like a normal walker here, and its tail collision radius shrinks or
      // grows with the body.
      if (species.Id == "BonemawSerpent") {
        ai.m_serpentMovement = false;
        foreach (Tail tail in prefab.GetComponentsInChildren<Tail>(true)) {
          tail.m_tailRadius *= species.Scale;
        }
      }

      // Seeker is pinned to a height of 1, while other species use their own FlightHeight. For a
      // height of 1 the altitude band is 1 to 2; a height of 0 or less leaves flight settings
      // unchanged.
      float flightHeight = species.Id == "Seeker" ? 1F : species.FlightHeight;
      if (flightHeight > 0) {
        ai.m_flyAltitudeMin = flightHeight;
        ai.m_flyAltitudeMax = flightHeight + 1;
        if (monster) {
          monster.m_circulateWhileChargingFlying = false;
        }
      }

      if (species.Id == "JotunWitch") {
        ai.m_randomFly = false;
      }

      if (species.Id == "BogWitchKvastur") {
        ai.m_aggravatable = false;
      }

      if (species.Id.StartsWith("Dverger", StringComparison.Ordinal)) {
        ai.m_aggravatable = false;
      }

      // These filters drop the egg-laying attack and the summoning staff from the default
      // loadouts, and null slots are dropped along with them.
      if (species.Id == "Gjall") {
        humanoid.m_defaultItems = humanoid.m_defaultItems
          .Where(item => item && item.name != "gjall_attack_egg").ToArray();
      }

      if (species.Id == "Charred_Mage") {
        humanoid.m_defaultItems = humanoid.m_defaultItems
          .Where(item => item && item.name != "charred_magestaff_summon").ToArray();
      }

      // The support mage's missile staff is swapped for the Dverger_melee prefab. The swapped item
      // then goes through RegisterWeapon with the rest of the default items below.
      if (species.Id == "DvergerMageSupport") {
        humanoid.m_defaultItems = humanoid.m_defaultItems.Select(item =>
          item && item.name == "DvergerMistile"
            ? PrefabManager.Instance.GetPrefab("Dverger_melee")
            : item).ToArray();
      }

      // Per-creature cache from source item name to its clone, so an item that appears in several
      // loadout arrays is cloned and registered only once.
      Dictionary<string, GameObject> weapons = new();
      // Returns non-item objects unchanged. For an item it returns a species-specific clone named
      // TG_<id>_<source> with scaled attack geometry and force, so each species' weapons stay
      // separate from the vanilla ones.
      GameObject RegisterWeapon(GameObject source) {
        if (!source || !source.GetComponent<ItemDrop>()) {
          return source;
        }

        if (weapons.TryGetValue(source.name, out GameObject cached)) {
          return cached;
        }

        string weaponName = "TG_" + species.Id + "_" + source.name;
        CustomItem weaponItem = new(weaponName, source.name, new ItemConfig());
        ItemDrop.ItemData.SharedData weapon = weaponItem.ItemDrop.m_itemData.m_shared;
        weapon.m_aiAttackRange *= species.Scale;
        weapon.m_aiAttackRangeMin *= species.Scale;
        weapon.m_attackForce *= Rules.StatFactor;
        ScaleAttack(weapon.m_attack, species.Scale);
        ScaleAttack(weapon.m_secondaryAttack, species.Scale);
        // Projectiles are cloned and scaled only for Mountain and later biomes. Earlier biomes
        // keep the original projectile prefabs.
        if (species.Biome is BottleBiome.Mountain or BottleBiome.Plains or BottleBiome.Mistlands
          or BottleBiome.AshLands or BottleBiome.DeepNorth) {
          ScaleProjectile(weapon.m_attack, species);
          ScaleProjectile(weapon.m_secondaryAttack, species);
        }

        // Every cloned weapon loses its on-hit spawn, except the frost troll's ground-slam area,
        // which is kept as a scaled clone.
        weapon.m_spawnOnHit = species.Id == "TrollFrost" && weapon.m_spawnOnHit &&
          weapon.m_spawnOnHit.name == "trollsnow_groundslam_aoe" ? CloneProjectile(weapon.m_spawnOnHit, species) : null;
        if (species.Id == "DvergerMageSupport") {
          if (source.name == "DvergerStaffHeal_heal") {
            if (!dvergrHeal) {
              dvergrHeal = CloneDvergrEffect("SE_Dvergr_heal", DvergrHealName);
            }

            weapon.m_attackStatusEffect = dvergrHeal;
          } else if (source.name == "DvergerStaffSupport_buff") {
            if (!dvergrBuff) {
              dvergrBuff = CloneDvergrEffect("SE_Dvergr_buff", DvergrBuffName);
            }

            weapon.m_attackStatusEffect = dvergrBuff;
          }
        }

        // A shaman heal is replaced only on a weapon that targets hurt friends and applies an
        // SE_Stats effect. The frozen variant gets its own clone under FrozenHealName.
        if ((species.Id == "Greydwarf_Shaman" || species.Id == "Greydwarf_Shaman_Frozen") &&
            weapon.m_aiTargetType == ItemDrop.ItemData.AiTarget.FriendHurt &&
            weapon.m_attackStatusEffect is SE_Stats heal) {
          string healName =
            species.Id == "Greydwarf_Shaman_Frozen" ? FrozenHealName : HealName;
          // A cached entry is rebuilt if it is missing or if the Unity object has since been
          // destroyed.
          if (!ShamanHeals.TryGetValue(healName, out SE_Stats value) || !value) {
            value = UnityEngine.Object.Instantiate(heal);
            value.name = healName;
            // The private cached name hash is cleared so the clone can take its hash from its new
            // name, which is the name SupportName and HealHash match against.
            AccessTools.Field(typeof(StatusEffect), "m_nameHash").SetValue(value, 0);
            value.m_healthPerTick *= Rules.StatFactor;
            value.m_healthUpFront *= Rules.StatFactor;
            value.m_healthOverTime *= Rules.StatFactor;
            // Only the part above 1 is scaled, so a neutral multiplier stays neutral. For example,
            // 1.5 with a factor of 2 becomes 1 + 0.5 × 2 = 2.
            value.m_healthRegenMultiplier =
              1F + ((value.m_healthRegenMultiplier - 1F) * Rules.StatFactor);
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(value, false))) {
              throw new InvalidOperationException("Shaman healing registration failed");
            }

            ShamanHeals[healName] = value;
          }

          weapon.m_attackStatusEffect = value;
        }

        // The fuling shaman's shield is cloned once, with all three absorb amounts multiplied by
        // the stat factor, and then shared by every weapon that carries it.
        if (species.Id == "GoblinShaman" && weapon.m_attackStatusEffect is SE_Shield shamanShield) {
          if (!shield) {
            shield = UnityEngine.Object.Instantiate(shamanShield);
            shield.name = ShieldName;
            AccessTools.Field(typeof(StatusEffect), "m_nameHash").SetValue(shield, 0);
            shield.m_absorbDamage *= Rules.StatFactor;
            shield.m_absorbDamageWorldLevel *= Rules.StatFactor;
            shield.m_absorbDamagePerSkillLevel *= Rules.StatFactor;
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(shield, false))) {
              throw new InvalidOperationException("Shaman shield registration failed");
            }
          }

          weapon.m_attackStatusEffect = shield;
        }

        if (!ItemManager.Instance.AddItem(weaponItem)) {
          throw new InvalidOperationException("Weapon registration: " + weaponName);
        }

        // The cache is filled only after registration succeeds, so a failure never leaves a
        // half-made clone behind to be reused.
        weapons[source.name] = weaponItem.ItemPrefab;
        return weaponItem.ItemPrefab;
      }

      if (humanoid) {
        // Null loadout arrays become empty arrays, so Select can run over every slot list without
        // null checks.
        humanoid.m_defaultItems = (humanoid.m_defaultItems ?? Array.Empty<GameObject>())
          .Select(RegisterWeapon).ToArray();
        humanoid.m_randomWeapon = (humanoid.m_randomWeapon ?? Array.Empty<GameObject>())
          .Select(RegisterWeapon).ToArray();
        humanoid.m_randomShield = (humanoid.m_randomShield ?? Array.Empty<GameObject>())
          .Select(RegisterWeapon).ToArray();
        humanoid.m_randomArmor = (humanoid.m_randomArmor ?? Array.Empty<GameObject>())
          .Select(RegisterWeapon).ToArray();
        if (humanoid.m_randomItems != null) {
          foreach (Humanoid.RandomItem randomItem in humanoid.m_randomItems) {
            randomItem.m_prefab = RegisterWeapon(randomItem.m_prefab);
          }
        }

        // The unarmed weapon is stored as an ItemDrop, so it is passed through as its GameObject
        // and converted back afterwards.
        if (humanoid.m_unarmedWeapon) {
          humanoid.m_unarmedWeapon =
            RegisterWeapon(humanoid.m_unarmedWeapon.gameObject).GetComponent<ItemDrop>();
        }

        if (humanoid.m_randomSets != null) {
          foreach (Humanoid.ItemSet set in humanoid.m_randomSets) {
            set.m_items = set.m_items.Select(RegisterWeapon).ToArray();
          }
        }
      }

      // The Guardian marker records the species id on the prefab itself.
      prefab.AddComponent<Guardian>().SpeciesId = species.Id;
      if (!CreatureManager.Instance.AddCreature(entry)) {
        throw new InvalidOperationException("Creature registration: " + species.Id);
      }

      // Creature is set only after registration succeeds. Both Tick and the skip check at the top
      // of the loop depend on it.
      species.Creature = prefab;
    }

    // The replacement bodies now carry the scaled combat loadouts.
    Invalidate();
  }

  /// <summary>
  /// Scales reach, height, offset and ray widths by the body scale. It also stops the attack from
  /// hitting friends, terrain or through walls, and clears its spawn-on-hit and spawn-on-trigger
  /// objects.
  /// </summary>
  private static void ScaleAttack(Attack attack, float scale) {
    if (attack == null) {
      return;
    }

    attack.m_attackRange *= scale;
    attack.m_attackHeight *= scale;
    attack.m_attackOffset *= scale;
    attack.m_attackHeightChar1 *= scale;
    attack.m_attackHeightChar2 *= scale;
    attack.m_attackRayWidth *= scale;
    attack.m_attackRayWidthCharExtra *= scale;
    attack.m_hitFriendly = false;
    attack.m_hitTerrain = false;
    attack.m_hitThroughWalls = false;
    attack.m_spawnOnHit = null;
    attack.m_spawnOnTrigger = null;
  }

  private static void ScaleProjectile(Attack attack, Species species) {
    if (attack == null || !attack.m_attackProjectile) {
      return;
    }

    attack.m_attackProjectile = CloneProjectile(attack.m_attackProjectile, species);
  }

  /// <summary>
  /// Prefabs are named TG_Projectile_&lt;id&gt;_&lt;source&gt;. An existing clone with that name is
  /// returned unchanged, so scaling happens only once per species and source.
  /// </summary>
  private static GameObject CloneProjectile(GameObject source, Species species) {
    string projectileName = "TG_Projectile_" + species.Id + "_" + source.name;
    GameObject projectile = PrefabManager.Instance.GetPrefab(projectileName);
    if (!projectile) {
      projectile = PrefabManager.Instance.CreateClonedPrefab(projectileName, source);
      if (!projectile) {
        throw new InvalidOperationException("Projectile registration: " + projectileName);
      }

      projectile.transform.localScale *= species.Scale;
      foreach (Projectile missile in projectile.GetComponentsInChildren<Projectile>(true)) {
        missile.m_rayRadius *= species.Scale;
        missile.m_aoe *= species.Scale;
        missile.m_hitFriendly = false;
        // In Mistlands, AshLands and DeepNorth, impact spawns are removed, apart from three named
        // fire and explosion effects. Those are cloned recursively with the same scaling, so their
        // areas shrink or grow with the caster.
        if (species.Biome is BottleBiome.Mistlands or BottleBiome.AshLands or BottleBiome.DeepNorth) {
          GameObject impact = missile.m_spawnOnHit;
          bool preservedImpact =
            species.Id == "DvergerMageFire" && impact &&
            (impact.name == "DvergerStaffFire_fire_aoe" ||
              impact.name == "DvergerStaffFire_clusterbomb_aoe") ||
            species.Id == "Charred_Mage" && impact && impact.name == "charred_fireball_aoe" ||
            species.Id == "FallenValkyrie" && impact && impact.name == "FallenValkyrie_projectile_explosion";
          missile.m_spawnOnHit = preservedImpact
            ? CloneProjectile(impact, species)
            : null;
          // Random impact spawns, spawning on expiry and respawning an item on hit are all turned
          // off.
          missile.m_randomSpawnOnHit = new List<GameObject>();
          missile.m_spawnOnTtl = false;
          missile.m_respawnItemOnHit = false;
        }
      }

      // Area effects get a scaled radius and are limited to characters. They no longer hit props,
      // terrain or friends, and they no longer launch anyone.
      foreach (Aoe area in projectile.GetComponentsInChildren<Aoe>(true)) {
        area.m_radius *= species.Scale;
        area.m_hitProps = false;
        area.m_hitTerrain = false;
        area.m_hitFriendly = false;
        area.m_spawnOnHitTerrain = null;
        area.m_launchCharacters = false;
      }

      PrefabManager.Instance.AddPrefab(projectile);
    }

    return projectile;
  }

  /// <summary>
  /// Takes the dvergr effect from Jotunn's prefab cache and throws if it is absent. It scales the
  /// healing amounts by the stat factor and shifts the regen and damage multipliers around 1 the
  /// same way as the shaman heal.
  /// </summary>
  private static SE_Stats CloneDvergrEffect(string originalName, string name) {
    SE_Stats original = PrefabManager.Cache.GetPrefab<SE_Stats>(originalName);
    if (!original) {
      throw new InvalidOperationException("Missing dvergr effect: " + originalName);
    }

    SE_Stats clone = UnityEngine.Object.Instantiate(original);
    clone.name = name;
    AccessTools.Field(typeof(StatusEffect), "m_nameHash").SetValue(clone, 0);
    clone.m_healthPerTick *= Rules.StatFactor;
    clone.m_healthUpFront *= Rules.StatFactor;
    clone.m_healthOverTime *= Rules.StatFactor;
    clone.m_healthRegenMultiplier = 1 + ((clone.m_healthRegenMultiplier - 1) * Rules.StatFactor);
    clone.m_damageModifier = 1 + ((clone.m_damageModifier - 1) * Rules.StatFactor);
    // Only the buff clone gets its own display name, plus an empty tooltip.
    if (name == DvergrBuffName) {
      clone.m_name = "$tg_dvergr_blessing";
      clone.m_tooltip = "";
    }

    if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(clone, false))) {
      throw new InvalidOperationException("Dvergr effect registration: " + name);
    }

    return clone;
  }

  /// <summary>
  /// Called repeatedly from outside. The recipe refresh runs on every call; the database work below
  /// runs at most every five unscaled seconds, and only when the ObjectDB instance or the trimmed
  /// config value has changed.
  /// </summary>
  internal static void Tick() {
    if (Player.m_localPlayer) {
      if (refreshRecipes || refreshedPlayer != Player.m_localPlayer) {
        Refresh(Player.m_localPlayer);
        refreshedPlayer = Player.m_localPlayer;
        refreshRecipes = false;
      }
    }

    // The time check uses unscaled time, so pausing or slowing the game does not delay the
    // throttle.
    if (!ObjectDB.instance || !ZNetScene.instance || Time.unscaledTime < next) {
      return;
    }

    next = Time.unscaledTime + 5F;
    if (database == ObjectDB.instance && configured == Plugin.EmptyBottle.Value.Trim()) {
      return;
    }

    database = ObjectDB.instance;
    configured = Plugin.EmptyBottle.Value.Trim();
    resolved = null;
    // An empty config value falls back to BlobVial. A prefab is accepted only if it exists, has an
    // ItemDrop and does not start with TG_; otherwise resolved stays null and Ready is false.
    GameObject configuredPrefab =
      database.GetItemPrefab(configured.Length > 0 ? configured : "BlobVial");
    if (configuredPrefab && configuredPrefab.GetComponent<ItemDrop>() &&
        !configuredPrefab.name.StartsWith("TG_", StringComparison.Ordinal)) {
      resolved = configuredPrefab.name;
    }

    foreach (Species species in All) {
      // Any existing recipe for the bottle is disabled first. It is switched back on below only
      // when every requirement is met.
      Recipe trophyRecipe = database.m_recipes.FirstOrDefault(r =>
        r.name == "Recipe_" + species.BottleName);
      if (trophyRecipe) {
        trophyRecipe.m_enabled = false;
      }

      if (!Ready) {
        continue;
      }

      // A species with no registered bottle or creature keeps its recipe disabled.
      if (species.Bottle?.ItemDrop == null || !species.Creature) {
        continue;
      }

      CraftingStation station =
        ZNetScene.instance.GetPrefab("piece_artisanstation")?.GetComponent<CraftingStation>();
      // RecipeRules.Materials gives item names paired with amounts. If the artisan station or any
      // named item is missing from this database, the species is skipped.
      var materials = RecipeRules.Materials(resolved, species.Trophy, species.Id);
      if (!station ||
          materials.Any(i => !database.GetItemPrefab(i.Key)?.GetComponent<ItemDrop>())) {
        continue;
      }

      // An existing recipe object is reused; otherwise a new one is created under the same Recipe_
      // name that the lookup above searches for.
      Recipe recipe = trophyRecipe;
      if (recipe == null) {
        recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + species.BottleName;
        database.m_recipes.Add(recipe);
      }

      recipe.m_item = species.Bottle.ItemDrop;
      recipe.m_amount = 1;
      recipe.m_craftingStation = station;
      recipe.m_minStationLevel = 1;
      recipe.m_resources = materials.Select(i => new Piece.Requirement {
        m_resItem = database.GetItemPrefab(i.Key).GetComponent<ItemDrop>(),
        m_amount = i.Value,
        m_recover = false
      }).ToArray();
      recipe.m_enabled = true;
    }

    // Setting this flag makes the next Tick call UpdateKnownRecipesList for the local player, so
    // recipe changes reach the crafting menu.
    refreshRecipes = true;
    if (!Ready) {
      Plugin.Warn(
        "Merchant bottle unresolved. Recipes disabled. Set [Recipe] EmptyBottlePrefab; run tg_bottles in-game.");
    } else {
      Plugin.Info("Merchant bottle ingredient: " + resolved);
    }
  }

  /// <summary>
  /// Prints every non-TG_ item whose prefab name or localized name contains a bottle-like word in
  /// English or Spanish. It then prints the currently resolved ingredient, to help choose a value
  /// for EmptyBottlePrefab.
  /// </summary>
  internal static void Diagnose(Terminal terminal) {
    if (!ObjectDB.instance) {
      terminal.AddString("Enter a world first / Entra primero a un mundo.");
      return;
    }

    foreach (GameObject prefab in ObjectDB.instance.m_items) {
      ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
      if (!item || prefab.name.StartsWith("TG_", StringComparison.Ordinal)) {
        continue;
      }

      string display = Localization.instance.Localize(item.m_itemData.m_shared.m_name);
      string searchable = (prefab.name + " " + display).ToLowerInvariant();
      if (new[] { "bottle", "botell", "flask", "vial", "frasco" }.Any(searchable.Contains)) {
        terminal.AddString(prefab.name + " = " + display);
      }
    }

    terminal.AddString("EmptyBottlePrefab: " + (resolved ?? "UNRESOLVED / SIN RESOLVER"));
  }
}
