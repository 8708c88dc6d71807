/*
 * Trusts the character's player id only when the sender owns that character.
 */
namespace TrophyGuard
{
  internal static class PlayerIdentity
  {
    internal static long Resolve(
      long sender, long characterOwner, long characterPlayerId) =>
      sender != 0L && characterOwner == sender ? characterPlayerId : 0L;
  }
}
