/*
 * Tests the client journal and its replay. JournalEntry encodes a sequence, world, kind and ticket
 * as one checked line. ClientJournal appends entries with contiguous sequences and reloads them
 * from its file. ClientReplay moves a checkpoint and a per-world pending ticket in a player data
 * dictionary, acting through an IJournalInventory. FakeInventory lets each test refuse the check
 * or fail the inventory step.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace TrophyGuard.Tests.Rules;

/// <summary>
/// Every Can* method returns Can. Every action counts one call in Done and returns Does.
/// </summary>
internal sealed class FakeInventory : IJournalInventory
{
    internal bool Can = true, Does = true;
    internal int Done;
    private bool Do() { Done++; return Does; }
    public bool CanConsume(OperationTicket t) => Can;
    public bool Consume(OperationTicket t) => Do();
    public bool CanRefund(OperationTicket t) => Can;
    public bool Refund(OperationTicket t) => Do();
    public bool CanStore(OperationTicket t) => Can;
    public bool Store(OperationTicket t) => Do();
}

public class JournalTests
{
    /// <summary>
    /// Spawn is a ticket built from coordinates only. Capture adds the capture action, a bottle
    /// payload and the vial name.
    /// </summary>
    private static readonly string Spawn = new OperationTicket(Fx.Id(), "Boar", 1, 2, 3).Encode();
    private static string Capture(BottleState b, string species = "Boar") =>
        new OperationTicket(Fx.Id(), species, 0, 0, 0, "capture", b.Encode(), "Vial").Encode();

    [Fact]
    public void ChecksumCoversEveryField()
    {
        string line = new JournalEntry(4, 77, "begin", Spawn).Encode();
        JournalEntry e = JournalEntry.Decode(line);
        Assert.Equal((4L, 77L, "begin", Spawn, "Boar"), (e.Sequence, e.World, e.Kind, e.Ticket, e.Species));
        // The first five fields of the encoded spawn ticket form a shorter ticket, and an entry
        // keeps it verbatim.
        string five = string.Join("|", Spawn.Split('|'), 0, 5);
        Assert.Equal(five, JournalEntry.Decode(new JournalEntry(1, 77, "ok", five).Encode()).Ticket);
        // Each change is refused: swapping the kind, changing the first digit of the sequence, a
        // line with no separator, and an appended digit.
        foreach (string bad in new[] { line.Replace("|begin|", "|refund|"), "5" + line.Substring(1), "no separator", line + "0" })
            Assert.Throws<InvalidDataException>(() => JournalEntry.Decode(bad));
    }

    [Fact]
    public void RejectsInvalidEntries()
    {
        Assert.Equal("stored", new JournalEntry(1, 77, "stored", Capture(Fx.Bottle())).Kind);
        // Refused in order: sequence 0, world 0, unknown kind "done", "stored" with a spawn
        // ticket, a bottle from world 78 in an entry for world 77, and a bottle species that
        // differs from the ticket species.
        foreach (var (seq, world, kind, ticket) in new[] { (0L, 77L, "begin", Spawn), (1, 0, "begin", Spawn), (1, 77, "done", Spawn),
            (1, 77, "stored", Spawn), (1, 77, "stored", Capture(Fx.Bottle(world: 78))), (1, 77, "stored", Capture(Fx.Bottle(), "Wolf")) })
            Assert.Throws<InvalidDataException>(() => new JournalEntry(seq, world, kind, ticket));
    }

    [Fact]
    public async Task AppendsInOrderAndReloads()
    {
        string path = Fx.TempFile();
        var journal = new ClientJournal(path);
        await journal.AppendAsync(77, "begin", Spawn);
        await journal.AppendAsync(77, "ok", Spawn);
        var loaded = new ClientJournal(path);
        Assert.Equal((2L, 2L), (journal.Count, loaded.Count));
        // At is indexed by sequence, starting at 1.
        Assert.Equal(("begin", "ok", Spawn), (loaded.At(1).Kind, loaded.At(2).Kind, loaded.At(2).Ticket));
    }

    [Fact]
    public void SequenceGapRefusesTheFile()
    {
        string path = Fx.TempFile();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string E(long s) => new JournalEntry(s, 77, "begin", Spawn).Encode();
        // Each file is refused: a gap from 1 to 3, a first sequence of 2, and sequence 1 repeated.
        foreach (string[] lines in new[] { new[] { E(1), E(3) }, new[] { E(2) }, new[] { E(1), E(1) } })
        {
            File.WriteAllLines(path, lines);
            Assert.Throws<InvalidDataException>(() => new ClientJournal(path));
        }
    }
}

public class ClientReplayTests
{
    private static readonly string Ticket = new OperationTicket(Fx.Id(), "Boar", 1, 2, 3).Encode();
    private static JournalEntry E(long s, string kind) => new JournalEntry(s, 77, kind, Ticket);
    /// <summary>
    /// The pending ticket is kept under a key derived from world 77.
    /// </summary>
    private static readonly string Pending = ClientReplay.PendingKey(77);

    [Fact]
    public void CheckpointIsZeroWhenMissingAndRejectsGarbage()
    {
        Assert.Equal(0L, ClientReplay.Checkpoint(new Dictionary<string, string>()));
        Assert.Equal(3L, ClientReplay.Checkpoint(new Dictionary<string, string> { [ClientReplay.CheckpointKey] = "3" }));
        // Only plain digits are accepted, so both "-1" and the "+1" sign are refused.
        foreach (string bad in new[] { "-1", "+1" })
            Assert.Throws<InvalidDataException>(() => ClientReplay.Checkpoint(new Dictionary<string, string> { [ClientReplay.CheckpointKey] = bad }));
    }

    [Fact]
    public void AppliesEachEventOnceAndNeverSkips()
    {
        var data = new Dictionary<string, string>();
        var inv = new FakeInventory();
        Assert.True(ClientReplay.Apply(E(1, "begin"), data, inv));
        // Replaying sequence 1 at checkpoint 1 returns true without touching the inventory again,
        // so Done stays 1.
        Assert.True(ClientReplay.Apply(E(1, "begin"), data, inv));
        Assert.Equal((1, "1", Ticket), (inv.Done, data[ClientReplay.CheckpointKey], data[Pending]));
        // Sequence 3 after checkpoint 1 would skip 2, so it throws instead of applying.
        Assert.Throws<InvalidDataException>(() => ClientReplay.Apply(E(3, "ok"), data, inv));
        Assert.True(ClientReplay.Apply(E(2, "ok"), data, inv));
        // "ok" moves the checkpoint to 2 and removes the pending ticket.
        Assert.Equal(("2", false), (data[ClientReplay.CheckpointKey], data.ContainsKey(Pending)));
    }

    [Fact]
    public void RefusedCheckLeavesDataUntouched()
    {
        var data = new Dictionary<string, string> { [ClientReplay.CheckpointKey] = "1", [Pending] = Ticket };
        var inv = new FakeInventory { Can = false };
        // When the check refuses, no inventory action runs and both entries are left as they were.
        Assert.False(ClientReplay.Apply(E(2, "refund"), data, inv));
        Assert.Equal((0, 2, "1", Ticket), (inv.Done, data.Count, data[ClientReplay.CheckpointKey], data[Pending]));
    }

    [Fact]
    public void FailedInventoryStepRollsBack()
    {
        var data = new Dictionary<string, string> { [ClientReplay.CheckpointKey] = "1", [Pending] = Ticket };
        var inv = new FakeInventory { Does = false };
        // The inventory step runs once and fails. The checkpoint and the pending ticket are put
        // back to their earlier values.
        Assert.False(ClientReplay.Apply(E(2, "refund"), data, inv));
        Assert.Equal((1, 2, "1", Ticket), (inv.Done, data.Count, data[ClientReplay.CheckpointKey], data[Pending]));
        var fresh = new Dictionary<string, string>();
        // With empty data, a failed begin leaves no checkpoint, so it reads as 0, and adds no
        // pending ticket.
        Assert.False(ClientReplay.Apply(E(1, "begin"), fresh, inv));
        Assert.Equal((0L, false), (ClientReplay.Checkpoint(fresh), fresh.ContainsKey(Pending)));
    }
}
