/*
 * Rewrites a guardian's death effects per species. TrollFrost keeps only its death sound. Other
 * species with a scale other than 1 get copies of their effect entries, with ragdoll prefabs
 * swapped for clones scaled to the species; each clone is created once per name and reused.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace TrophyGuard
{
  internal static class NorthGuardians
  {
    internal static void ConfigureDeath(Species species, Character character)
    {
      EffectList.EffectData[] effects = character.m_deathEffects.m_effectPrefabs;
      if (species.Id == "TrollFrost")
      {
        character.m_deathEffects = new EffectList
        {
          m_effectPrefabs = effects.Where(e => e.m_prefab
            && e.m_prefab.name == "sfx_gameltroll_death").ToArray()
        };
        return;
      }
      // Every field is copied into a new entry, so only the prefab reference differs from the
      // source.
      if (species.Scale == 1f) return;
      character.m_deathEffects = new EffectList
      {
        m_effectPrefabs = effects.Select(e => new EffectList.EffectData
        {
          m_prefab = ScaledRemains(e.m_prefab, species),
          m_enabled = e.m_enabled,
          m_variant = e.m_variant,
          m_attach = e.m_attach,
          m_follow = e.m_follow,
          m_inheritParentRotation = e.m_inheritParentRotation,
          m_inheritParentScale = e.m_inheritParentScale,
          m_multiplyParentVisualScale = e.m_multiplyParentVisualScale,
          m_randomRotation = e.m_randomRotation,
          m_scale = e.m_scale,
          m_childTransform = e.m_childTransform
        }).ToArray()
      };
    }

    private static GameObject ScaledRemains(GameObject original, Species species)
    {
      // Non-ragdoll effects are returned as they are. The clone name joins species and source, so
      // later calls find it through GetPrefab instead of cloning again, and a failed clone throws.
      // Example: scale 1.5 on a localScale of 1 gives 1.5.
      if (!original || !original.GetComponent<Ragdoll>()) return original;
      string name = "TG_Remains_" + species.Id + "_" + original.name;
      GameObject existing = PrefabManager.Instance.GetPrefab(name);
      if (existing) return existing;
      GameObject copy = PrefabManager.Instance.CreateClonedPrefab(name, original);
      if (!copy) throw new System.InvalidOperationException(
        "Guardian remains registration: " + name);
      copy.transform.localScale *= species.Scale;
      PrefabManager.Instance.AddPrefab(copy);
      return copy;
    }
  }

}
