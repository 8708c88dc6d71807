/*
 * Keeps guardian creatures from latching onto targets they may not attack, or staying latched when
 * the rules no longer allow it. Both Harmony prefixes on Attack look up a Guardian on the
 * attacking Humanoid and let vanilla code run unchanged when there is none. Otherwise they ask
 * Allowed, which combines the guardian's validity, capture state and target filter with its
 * current order.
 */
using HarmonyLib;
using UnityEngine;

namespace TrophyGuard
{
  internal static class GuardianAttachment
  {
    private static readonly AccessTools.FieldRef<Humanoid, Attack> Current =
      AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

    /// <summary>
    /// Stops the humanoid's current attack only if that attack is attached to something;
    /// non-humanoids are ignored.
    /// </summary>
    internal static void Detach(Character character)
    {
      if (!(character is Humanoid humanoid)) return;
      Attack attack = Current(humanoid);
      if (attack != null && attack.IsAttached()) attack.Stop();
    }

    /// <summary>
    /// Recovery mode skips the position check. Guard passes the guardian's own Radius to Inside,
    /// and every other order passes a fixed 0.65.
    /// </summary>
    internal static bool Allowed(Guardian guardian, Character target)
    {
      if (!guardian.Valid || guardian.Capturing || !guardian.AllowedTarget(target)) return false;
      return guardian.Mode == Order.Recovery
        || guardian.Inside(guardian.transform.position,
          guardian.Mode == Order.Guard ? guardian.Radius : 0.65f);
    }
  }

  [HarmonyPatch(typeof(Attack), "TryAttach")]
  internal static class GuardianAttachTarget
  {
    private static bool Prefix(Humanoid ___m_character, Character hitCharacter, ref bool __result)
    {
      Guardian guardian = ___m_character
        ? ___m_character.GetComponent<Guardian>()
        : null;
      if (guardian == null || GuardianAttachment.Allowed(guardian, hitCharacter)) return true;
      __result = false;
      return false;
    }
  }

  [HarmonyPatch(typeof(Attack), "UpdateAttach")]
  internal static class GuardianAttachBounds
  {
    private static bool Prefix(
      Attack __instance,
      Humanoid ___m_character,
      Transform ___m_attachTarget)
    {
      Guardian guardian = ___m_character
        ? ___m_character.GetComponent<Guardian>()
        : null;
      Character target = ___m_attachTarget
        ? ___m_attachTarget.GetComponent<Character>()
        : null;
      if (guardian == null || GuardianAttachment.Allowed(guardian, target)) return true;
      __instance.Stop();
      return false;
    }
  }
}
