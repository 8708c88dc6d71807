/*
 * Describes one guardian species: identity, size, biome and navigation values fixed by the
 * constructor, derived prefab names and a stable hash of the creature name. The bottle items and
 * creature object are writable and are not set by the constructor.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace TrophyGuard {
  internal sealed class Species {
    internal readonly string Id;
    internal readonly string Trophy;
    internal readonly string Label;
    internal readonly float Scale;
    internal readonly BottleBiome Biome;
    internal readonly Pathfinding.AgentType Navigation;
    internal CustomItem Bottle;
    internal CustomItem RestingBottle;
    internal GameObject Creature;
    internal readonly string BottleName, CreatureName, RestingName;
    internal readonly int CreatureHash;

    /// <summary>
    /// Water-only exactly when the navigation agent is Fish. The constructor defaults to Humanoid.
    /// </summary>
    internal bool WaterOnly => Navigation == Pathfinding.AgentType.Fish;
    /// <summary>
    /// Hover height chosen by id. For example, "Volture" gives 0.6, and any unlisted id gives 0.
    /// </summary>
    internal float FlightHeight => Id == "Hatchling" ? 1.5f : Id == "Gjall" || Id == "FallenValkyrie" || Id == "JotunWitch" ? 1f : Id == "Deathsquito" || Id == "Volture" ? 0.6f : 0f;
    internal bool IsCompanion => Id == "Hare" || Id == "Seal";
    internal Species(string id, string trophy, string label, float scale, BottleBiome biome, Pathfinding.AgentType navigation = Pathfinding.AgentType.Humanoid) {
      Id = id; Trophy = trophy; Label = label; Scale = scale; Biome = biome; Navigation = navigation;
      BottleName = $"TG_Bottle_{id}";
      CreatureName = $"TG_Guardian_{id}";
      RestingName = $"TG_Resting_{id}";
      // Hashes the prefixed name, so id "Boar" hashes "TG_Guardian_Boar".
      CreatureHash = CreatureName.GetStableHashCode();
    }
  }
}
