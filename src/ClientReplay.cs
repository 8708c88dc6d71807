/*
 * Replays journal entries into a character's key-value data and an inventory, strictly in
 * sequence. A checkpoint key holds the last applied sequence and a per-world pending key holds the
 * ticket of an open "begin". Apply writes both keys before calling the inventory and restores them
 * if that call fails.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TrophyGuard;

internal static class ClientReplay
{
    internal const string CheckpointKey = "TrophyGuard.clientSequence";

    internal static string PendingKey(long world)
    {
        return "TrophyGuard.pending." + world.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing key means nothing applied yet; NumberStyles.None rejects signs and spaces, so such
    /// text throws.
    /// </summary>
    internal static long Checkpoint(IDictionary<string, string> data)
    {
        if (!data.TryGetValue(CheckpointKey, out string raw))
            return 0;
        if (!long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture,
            out long value) || value < 0)
            throw new InvalidDataException("Invalid character journal checkpoint");
        return value;
    }

    internal static bool Apply(JournalEntry entry, IDictionary<string, string> data,
        IJournalInventory inventory)
    {
        // Example: with checkpoint 4, entry 3 returns true unchanged, entry 5 proceeds, entry 6
        // throws.
        long checkpoint = Checkpoint(data);
        if (entry.Sequence <= checkpoint)
            return true;
        if (entry.Sequence != checkpoint + 1)
            throw new InvalidDataException("Cannot skip a client journal event");
        // The Can checks return false before any data changes; "ok" has no check and only advances
        // the checkpoint and clears pending.
        if (entry.Kind == "begin" && !inventory.CanConsume(entry.Operation))
            return false;
        if (entry.Kind == "refund" && !inventory.CanRefund(entry.Operation))
            return false;
        if (entry.Kind == "stored" && !inventory.CanStore(entry.Operation))
            return false;
        string pendingKey = PendingKey(entry.World);
        data.TryGetValue(pendingKey, out string previousPending);
        data[CheckpointKey] = entry.Sequence.ToString(CultureInfo.InvariantCulture);
        if (entry.Kind == "begin")
            data[pendingKey] = entry.Ticket;
        else
            data.Remove(pendingKey);
        bool applied;
        if (entry.Kind == "begin")
            applied = inventory.Consume(entry.Operation);
        else if (entry.Kind == "refund")
            applied = inventory.Refund(entry.Operation);
        else applied = entry.Kind != "stored" || inventory.Store(entry.Operation);
        if (!applied)
        {
            // Rollback rewrites the old checkpoint, so an absent key comes back as "0", which
            // Checkpoint reads the same way.
            data[CheckpointKey] = checkpoint.ToString(CultureInfo.InvariantCulture);
            if (previousPending == null)
                data.Remove(pendingKey);
            else
                data[pendingKey] = previousPending;
            return false;
        }
        return true;
    }
}
