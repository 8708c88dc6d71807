/*
 * Sends several vanilla AI and UI hooks to the Guardian component when the creature has one, and
 * intercepts item use for bottle items. Each prefix returns true, so the original runs, when no
 * Guardian or species applies. Otherwise it writes __result itself and returns false. This gives
 * guardians their own hover text, targeting, enemy search, AI step and hostility checks.
 */
using HarmonyLib;
using UnityEngine;

namespace TrophyGuard
{
  [HarmonyPatch(typeof(Humanoid), "UseItem")]
  internal static class BottleUse
  {
    /// <summary>
    /// Using a bottle from the hotbar while hovering an item stand falls through to vanilla, which
    /// places the bottle on the stand. Using it from the inventory screen always summons.
    /// </summary>
    private static bool Prefix(
      Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
      Species species = Catalog.FromItem(item);
      if (species == null || !(__instance is Player player)) return true;
      GameObject hover = player.GetHoverObject();
      if (!fromInventoryGui && hover && hover.GetComponentInParent<ItemStand>())
        return true;
      Summoning.Use(player, inventory, item, species);
      return false;
    }
  }

  [HarmonyPatch(typeof(Character), "GetHoverText")]
  internal static class HoverText
  {
    private static bool Prefix(Character __instance, ref string __result)
    {
      Guardian g = __instance.GetComponent<Guardian>();
      if (!g) return true;
      __result = g.Hover();
      return false;
    }
  }

  [HarmonyPatch(typeof(Character), "GetHoverName")]
  internal static class HoverName
  {
    private static bool Prefix(Character __instance, ref string __result)
    {
      Guardian g = __instance.GetComponent<Guardian>();
      if (!g) return true;
      __result = g.DisplayName();
      return false;
    }
  }

  [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
  internal static class GuardAI
  {
    /// <summary>
    /// When BeforeAI returns false, the original UpdateAI is skipped and reported as handled
    /// (true). When it returns true, vanilla AI runs for this frame.
    /// </summary>
    private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
    {
      Guardian g = __instance.GetComponent<Guardian>();
      if (!g || g.BeforeAI(dt)) return true;
      __result = true;
      return false;
    }
  }

  [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
  internal static class GuardAnimalAI
  {
    private static bool Prefix(AnimalAI __instance, float dt, ref bool __result)
    {
      Guardian g = __instance.GetComponent<Guardian>();
      if (!g || g.BeforeAnimalAI(dt)) return true;
      __result = true;
      return false;
    }
  }
  [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
  internal static class GuardTarget
  {
    /// <summary>
    /// Runs after vanilla target selection so the guardian can adjust the target vanilla chose.
    /// </summary>
    private static void Postfix(MonsterAI __instance) =>
      __instance.GetComponent<Guardian>()?.FilterTarget();
  }

  [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
  internal static class GuardFindEnemy
  {
    private static bool Prefix(BaseAI __instance, ref Character __result)
    {
      Guardian g = __instance.GetComponent<Guardian>();
      if (!g) return true;
      __result = g.FindEnemy();
      return false;
    }
  }

  [HarmonyPatch(typeof(BaseAI), "IsEnemy",
    new System.Type[] { typeof(Character), typeof(Character) })]
  internal static class GuardEnemy
  {
    // When either side is a guardian, Guardian.Hostile on the other creature decides hostility. a
    // is checked first, so if both are guardians the result is Hostile(b).
    private static bool Prefix(Character a, Character b, ref bool __result)
    {
      if (!a || !b) return true;
      if (a.GetComponent<Guardian>())
      {
        __result = Guardian.Hostile(b);
        return false;
      }
      if (b.GetComponent<Guardian>())
      {
        __result = Guardian.Hostile(a);
        return false;
      }
      return true;
    }
  }
}
