/*
 * Tests the alliance rules. AllianceSet holds directed owner-to-ally grants and a sorted text
 * snapshot of them. AllianceReplica applies such snapshots only when their revision is newer.
 * AllianceJournal stores grants as file rows keyed by nonce and counts a revision per row.
 * AllianceValidation and PlayerIdentity decide whether a request may proceed and which player sent
 * it.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace TrophyGuard.Tests.Rules;

public class AllianceTests
{
    [Fact]
    public void GrantsAreDirected()
    {
        var set = new AllianceSet();
        set.Set(1, 2, true);
        // A grant from 1 to 2 gives nothing back from 2 to 1. A player always allows itself (3,3),
        // but id 0 is never a player, even for itself.
        Assert.Equal((true, false, true, false), (set.Allows(1, 2), set.Allows(2, 1), set.Allows(3, 3), set.Allows(0, 0)));
        set.Set(1, 2, false);
        Assert.False(set.Allows(1, 2));
        // A self-grant and a zero id are both refused when set, not only when read.
        Assert.Throws<InvalidDataException>(() => set.Set(4, 4, true));
        Assert.Throws<InvalidDataException>(() => set.Set(0, 4, true));
    }

    [Fact]
    public void SnapshotIsSortedAndStrict()
    {
        var set = new AllianceSet();
        set.Set(9, 2, true); set.Set(5, 7, true);
        // Pairs are written as "owner:ally" lines ordered by owner and joined without a trailing
        // newline, so 9:2, though set first, comes after 5:7.
        Assert.Equal("5:7\n9:2", set.Encode());
        AllianceSet back = AllianceSet.Decode(set.Encode());
        // Decoding null gives an empty set, whose snapshot is the empty string.
        Assert.Equal((true, false, "5:7\n9:2", ""), (back.Allows(9, 2), back.Allows(2, 9), back.Encode(), AllianceSet.Decode(null).Encode()));
        // Refused: a third field, a non-number, a self pair, a trailing newline that leaves an
        // empty line, and a zero id.
        foreach (string bad in new[] { "1:2:3", "x:1", "4:4", "1:2\n", "0:3" })
            Assert.Throws<InvalidDataException>(() => AllianceSet.Decode(bad));
    }

    [Fact]
    public void ReplicaIgnoresStaleAndKeepsStateOnBadSnapshot()
    {
        var replica = new AllianceReplica();
        // A negative revision is refused. Revision 3 is taken, and after that the same or an older
        // revision returns false without a change.
        Assert.False(replica.Apply(-1, "1:2"));
        Assert.True(replica.Apply(3, "1:2"));
        Assert.False(replica.Apply(3, "") || replica.Apply(2, ""));
        // A bad snapshot at a newer revision throws before anything is replaced, so revision 3 and
        // its grant survive.
        Assert.Throws<InvalidDataException>(() => replica.Apply(4, "bad"));
        Assert.Equal((3, true), (replica.Revision, replica.Allows(1, 2)));
        // An empty snapshot at a newer revision clears every grant.
        Assert.True(replica.Apply(4, "") && !replica.Allows(1, 2));
    }

    [Fact]
    public async Task JournalRevisionsCountRowsAndIgnoreRepeats()
    {
        string path = Fx.TempFile(), n = Fx.Id();
        var journal = new AllianceJournal(path);
        Assert.Equal("", journal.Snapshot(out int r0));
        await journal.SetAsync(1, 2, n, true);
        // The second call reuses nonce n, so it is ignored: the grant stays and the revision stays
        // at 1.
        await journal.SetAsync(1, 2, n, false);
        Assert.Equal(("1:2", 1, true), (journal.Snapshot(out int r1), r1, journal.Allows(1, 2)));
        // Passing the revision the caller already has returns null when nothing was written since.
        Assert.Null(journal.Snapshot(out _, r1));
        await journal.SetAsync(1, 2, Fx.Id(), true);
        // A fresh nonce that sets an existing grant still adds a row, so the revision goes to 2
        // although the snapshot is unchanged.
        Assert.Equal(("1:2", 2), (journal.Snapshot(out int r2, r1), r2));
        await journal.SetAsync(1, 2, Fx.Id(), false);
        Assert.Equal(("", 3, 0), (journal.Snapshot(out int r3), r3, r0));
        await Assert.ThrowsAsync<InvalidDataException>(() => journal.SetAsync(3, 3, Fx.Id(), true));
    }

    [Fact]
    public async Task JournalReloadsAndRefusesRepeatedNonceInFile()
    {
        string path = Fx.TempFile(), n = Fx.Id();
        var journal = new AllianceJournal(path);
        await journal.SetAsync(1, 2, n, true);
        await journal.SetAsync(5, 6, Fx.Id(), true);
        var loaded = new AllianceJournal(path);
        // Reloading restores the snapshot and the row count. HasRequest ties nonce n to owner 1
        // only.
        Assert.Equal(("1:2\n5:6", 2, true, false), (loaded.Snapshot(out int r), r, loaded.HasRequest(1, n), loaded.HasRequest(2, n)));
        foreach (string owner in new[] { "1", "01" })
        {
            // Rows are owner|ally|nonce|flag. The owner "01" is refused like "1", so repeated
            // nonces are compared by parsed owner, not by text.
            File.WriteAllText(path, $"1|2|{n}|1\n{owner}|3|{n}|1\n");
            Assert.Throws<InvalidDataException>(() => new AllianceJournal(path));
        }
    }

    [Fact]
    public void ValidationChecksPlayersBeforeDistance()
    {
        string C(long o, long a, bool live, float d, float h) => AllianceValidation.Check(o, a, live, d, h);
        // A distance of exactly 5 passes, and so does 0.
        Assert.Equal(("ok", "ok"), (C(1, 2, true, 5f, 1f), C(1, 2, true, 0f, 0.1f)));
        foreach (float d in new[] { 5.01f, -0.1f, float.NaN, float.PositiveInfinity })
            Assert.Equal("distance", C(1, 2, true, d, 1f));
        // Player faults give "unavailable": a dead sender, a zero id, the same id twice, and a
        // fifth argument that is 0 or NaN. That last check wins even at distance 99, so it runs
        // before the distance check.
        foreach (string c in new[] { C(1, 2, false, 1, 1), C(0, 2, true, 1, 1), C(1, 0, true, 1, 1), C(2, 2, true, 1, 1), C(1, 2, true, 99, 0), C(1, 2, true, 1, float.NaN) })
            Assert.Equal("unavailable", c);
        Assert.Equal(("tg_denied", "tg_allies_loading"), (AllianceValidation.DeniedMessage(true), AllianceValidation.DeniedMessage(false)));
    }

    [Fact]
    public void IdentityNeedsTheSenderToOwnTheCharacter()
    {
        // The character id is returned only when the two sender ids match and are nonzero;
        // otherwise the result is 0.
        Assert.Equal((42L, 0L, 0L), (PlayerIdentity.Resolve(5, 5, 42), PlayerIdentity.Resolve(5, 6, 42), PlayerIdentity.Resolve(0, 0, 42)));
    }
}
