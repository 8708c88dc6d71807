/*
 * Check reports "unavailable" for a non-live target, a zero or self pair, or health that is
 * non-finite or at most zero, before it tests distance, which must be finite and within 0 to 5
 * inclusive: 5 passes, 5.01 gives "distance".
 */
namespace TrophyGuard;

internal static class AllianceValidation
{
    internal static string DeniedMessage(bool synchronized) =>
        synchronized ? "tg_denied" : "tg_allies_loading";

    internal static string Check(long owner, long ally, bool live, float distance, float health)
    {
        if (!live || owner == 0 || ally == 0 || owner == ally ||
            float.IsNaN(health) || float.IsInfinity(health) || health <= 0)
            return "unavailable";
        if (float.IsNaN(distance) || float.IsInfinity(distance) || distance < 0 || distance > 5)
            return "distance";
        return "ok";
    }
}
