/*
 * Replaces idle wandering for guardians with Guardian.Idle, and clips every movement direction
 * through BoundDirection before the vanilla move runs.
 */
using HarmonyLib;
using UnityEngine;

namespace TrophyGuard
{
  [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
  internal static class GuardIdle
  {
    private static bool Prefix(BaseAI __instance, float dt)
    {
      Guardian g = __instance.GetComponent<Guardian>();
      if (!g) return true;
      g.Idle(dt);
      return false;
    }
  }

  [HarmonyPatch(typeof(BaseAI), "MoveTowards")]
  internal static class GuardBounds
  {
    private static bool Prefix(BaseAI __instance, ref Vector3 dir)
    {
      Guardian g = __instance.GetComponent<Guardian>();
      if (!g) return true;
      g.BoundDirection(ref dir);
      // A direction clipped to length below 0.01 stops the creature instead of moving it.
      if (dir.sqrMagnitude < 0.0001f)
      {
        __instance.StopMoving();
        return false;
      }
      return true;
    }
  }
}
