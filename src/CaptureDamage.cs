/*
 * Skips Character.ApplyDamage while the character's Guardian reports Capturing; others take damage
 * normally.
 */
namespace TrophyGuard;

using HarmonyLib;

[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class CaptureDamage
{
    private static bool Prefix(Character __instance) =>
        !(__instance.GetComponent<Guardian>()?.Capturing ?? false);
}
