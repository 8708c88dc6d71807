/*
 * Lets support-type guardians choose whom to help. For the three listed species, the vanilla
 * friend and hurt-friend searches are replaced by Guardian.SupportTarget, called with false for
 * the friend search and true for the hurt-friend search. All other creatures keep the vanilla
 * search.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrophyGuard
{
  [HarmonyPatch(typeof(BaseAI), "HaveFriendInRange",
    new Type[] { typeof(List<Character>), typeof(float) })]
  internal static class SupportFriend
  {
    private static bool Prefix(
      BaseAI __instance,
      List<Character> characters,
      float range,
      ref Character __result)
    {
      Guardian guardian = __instance.GetComponent<Guardian>();
      if (guardian == null || !SupportSpecies(guardian.SpeciesId))
        return true;
      __result = guardian.SupportTarget(characters, range, false);
      return false;
    }

    // The id must match exactly, including case; a new support species must be added here.
    internal static bool SupportSpecies(string id) =>
      id == "DvergerMageSupport" || id == "Greydwarf_Shaman"
        || id == "Greydwarf_Shaman_Frozen";
  }

  [HarmonyPatch(typeof(BaseAI), "HaveHurtFriendInRange",
    new Type[] { typeof(List<Character>), typeof(float) })]
  internal static class SupportHurtFriend
  {
    private static bool Prefix(
      BaseAI __instance,
      List<Character> characters,
      float range,
      ref Character __result)
    {
      Guardian guardian = __instance.GetComponent<Guardian>();
      if (guardian == null || !SupportFriend.SupportSpecies(guardian.SpeciesId))
        return true;
      __result = guardian.SupportTarget(characters, range, true);
      return false;
    }
  }
}
