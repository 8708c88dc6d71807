/*
 * Adjusts damage dealt by guardians and decides what their hits may affect. Guardian attacks are
 * scaled by Rules.StatFactor, with chop and pickaxe damage removed. Structures, destructibles and
 * trees ignore guardian hits entirely. Characters take guardian damage only when Guardian.Hostile
 * allows it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrophyGuard
{
  [HarmonyPatch(typeof(Attack), "ModifyDamage")]
  internal static class GuardianDamage
  {
    private static void Postfix(Humanoid ___m_character, HitData hitData)
    {
      if (!___m_character || !___m_character.GetComponent<Guardian>()) return;
      hitData.m_damage.Modify(Rules.StatFactor);
      hitData.m_damage.m_chop = 0f;
      hitData.m_damage.m_pickaxe = 0f;
    }
  }

  internal static class DamageSource
  {
    /// <summary>
    /// The attacker counts as a guardian if its object has the component, if its ZDOID is in
    /// KnownIds, or if its stored object carries a nonzero owner key. The last two checks cover
    /// hits whose attacker object is not found.
    /// </summary>
    internal static bool IsGuardian(HitData hit)
    {
      if (hit == null) return false;
      Character attacker = hit.GetAttacker();
      if (attacker && attacker.GetComponent<Guardian>()) return true;
      return Guardian.KnownIds.Contains(hit.m_attacker)
        || (ZDOMan.instance?.GetZDO(hit.m_attacker)?
          .GetLong(Guardian.OwnerKey, 0L) ?? 0L) != 0L;
    }
  }

  [HarmonyPatch(typeof(Character), "Damage")]
  internal static class FriendlyDamage
  {
    private static bool Prefix(Character __instance, HitData hit)
    {
      // A guardian that is being captured takes no damage from any source.
      if (__instance.GetComponent<Guardian>()?.Capturing == true) return false;
      if (!DamageSource.IsGuardian(hit)) return true;
      // Zero-damage support effects from a guardian still reach players, tamed creatures and other
      // guardians, and are dropped for everyone else.
      if (Catalog.IsSupportEffect(hit.m_statusEffectHash) && hit.GetTotalDamage() == 0f)
        return __instance.IsPlayer() || __instance.IsTamed()
          || __instance.GetComponent<Guardian>();
      return Guardian.Hostile(__instance);
    }
  }

  [HarmonyPatch]
  internal static class StructureDamage
  {
    private static IEnumerable<MethodBase> TargetMethods()
    {
      foreach (Type type in new[]
        { typeof(WearNTear), typeof(Destructible), typeof(TreeBase), typeof(TreeLog) })
        yield return AccessTools.Method(type, "Damage", new[] { typeof(HitData) })
          ?? throw new MissingMethodException(type.FullName, "Damage");
    }

    private static bool Prefix(HitData hit) => !DamageSource.IsGuardian(hit);
  }

}
