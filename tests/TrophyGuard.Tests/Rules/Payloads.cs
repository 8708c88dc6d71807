/*
 * Tests the binary bottle payload, the pipe-separated operation ticket and the receipt store. Fx
 * supplies ids, a reference time, temp paths, sample bottles and hand-written raw payloads. Bottle
 * tests cover both payload layouts, rejection and healing over time. Ticket tests cover both field
 * counts and culture. Receipt tests cover first-write-wins, reloading, line checks and claiming a
 * bottle token for a spawn.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace TrophyGuard.Tests.Rules;

internal static class Fx
{
    internal static readonly long T0 = new DateTime(2024, 1, 1).Ticks;
    /// <summary>
    /// A GUID in "N" form: 32 hex digits without dashes.
    /// </summary>
    internal static string Id() => Guid.NewGuid().ToString("N");
    /// <summary>
    /// Each call names a file in a new directory, which this method does not create.
    /// </summary>
    internal static string TempFile() => Path.Combine(Path.GetTempPath(), "tg-rules-" + Id(), "data.txt");
    internal static BottleState Bottle(long storedBy = 0, long world = 77, string name = "Bob") =>
        new BottleState(Id(), "Boar", name, 5, world, 0.25f, T0, 11, 12, "Ann", storedBy);

    /// <summary>
    /// Writes the payload fields by hand in the layout Decode reads. BinaryWriter prefixes each
    /// string with its length. tail=false leaves out the owner name and storer, and extra adds one
    /// trailing byte.
    /// </summary>
    internal static string Raw(int version, bool tail = true, float health = 0.5f, long storedBy = 5, bool extra = false)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(version); w.Write(Id()); w.Write("Boar"); w.Write("Bob"); w.Write(5L); w.Write(77L);
        w.Write(health); w.Write(T0); w.Write(11L); w.Write(12u);
        if (tail) { w.Write("Ann"); w.Write(storedBy); }
        if (extra) w.Write((byte)0);
        w.Flush();
        return Convert.ToBase64String(stream.ToArray());
    }
}

public class BottleStateTests
{
    [Fact]
    public void Format2RoundTrips()
    {
        BottleState a = Fx.Bottle(storedBy: 9), b = BottleState.Decode(a.Encode());
        Assert.Equal((a.Token, "Ann", 5L, 9L, 0.25f, 12u), (b.Token, b.OwnerName, b.Owner, b.StoredBy, b.Health, b.SourceId));
        Assert.Equal(a.Encode(), b.Encode());
    }

    [Fact]
    public void Format1RoundTripsWithOwnerAsStorer()
    {
        // A version-1 payload has no owner name, and its storer falls back to the owner, 5.
        // Re-encoding gives the same text, so it is written back as version 1.
        string v1 = Fx.Raw(1, false);
        BottleState b = BottleState.Decode(v1);
        Assert.Equal(("", 5L), (b.OwnerName, b.StoredBy));
        Assert.Equal(v1, b.Encode());
    }

    [Fact]
    public void DecodeRejectsBadPayloads()
    {
        Assert.Equal(5L, BottleState.Decode(Fx.Raw(2)).StoredBy);
        // Refused: null, empty, a name of one letter plus 800 combining marks, text that is not
        // base64, version 3, version 2 without its tail, version 1 with one, a trailing byte,
        // storer 0 and health 0.
        foreach (string bad in new[] { null, "", Fx.Bottle(name: "e" + new string('\u0301', 800)).Encode(), "!!", Fx.Raw(3),
            Fx.Raw(2, false), Fx.Raw(1), Fx.Raw(2, extra: true),
            Fx.Raw(2, storedBy: 0), Fx.Raw(2, health: 0f) })
            Assert.Throws<InvalidDataException>(() => BottleState.Decode(bad));
    }

    [Fact]
    public void HealsLinearlyToFull()
    {
        BottleState b = Fx.Bottle();
        (float, double) At(long sec) { long t = Fx.T0 + sec * TimeSpan.TicksPerSecond; return (b.HealthAt(t), b.SecondsLeft(t)); }
        // Health 0.25 at T0 reaches 0.75 after 120 s, a rate of 1/240 per second, so it is full at
        // 180 s and 60 s remain. Before T0 it holds at 0.25 with 180 s left; after 1000 s it is 1
        // with 0 left.
        Assert.Equal(new[] { (0.75f, 60.0), (0.25f, 180.0), (1f, 0.0) }, new[] { At(120), At(-500), At(1000) });
    }
}

public class OperationTicketTests
{
    [Fact]
    public void EightFieldFormRoundTripsInAnyCulture()
    {
        CultureInfo before = CultureInfo.CurrentCulture;
        try
        {
            // German culture uses a decimal comma. The round trip must still give the same floats,
            // and the old culture is restored in finally.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            string nonce = Fx.Id();
            // The eight fields are nonce, species, x, y, z, action, payload and vial.
            var t = OperationTicket.Decode(new OperationTicket(nonce, "Boar", 0.1f, -1234.567f, 3e-7f, "capture", "abc=", "Vial").Encode());
            Assert.Equal((nonce, "Boar", 0.1f, -1234.567f, 3e-7f, true, "abc=", "Vial"),
                (t.Nonce, t.Species, t.X, t.Y, t.Z, t.Capture, t.Payload, t.Vial));
        }
        finally { CultureInfo.CurrentCulture = before; }
    }

    [Fact]
    public void FiveFieldFormIsAPlainSpawn()
    {
        // Five fields decode as a spawn with empty payload and vial.
        var t = OperationTicket.Decode(Fx.Id() + "|Boar|1|2.5|-3");
        Assert.Equal(("spawn", "", "", 2.5f), (t.Action, t.Payload, t.Vial, t.Y));
    }

    [Fact]
    public void RejectsMalformedTickets()
    {
        string n = Fx.Id();
        // Refused: null, six fields, a non-number, a nonce that is not 32 hex digits, a hyphen in
        // the species, a NaN coordinate, unknown action "fly", a capture without payload, a spawn
        // with a vial, and a 129-character species.
        foreach (string bad in new[] { null, n + "|Boar|1|2|3|spawn", n + "|Boar|1|x|3", "nonce|Boar|1|2|3", n + "|Bo-ar|1|2|3",
            n + "|Boar|NaN|2|3", n + "|Boar|1|2|3|fly||", n + "|Boar|1|2|3|capture||", n + "|Boar|1|2|3|spawn||Vial",
            n + "|" + new string('a', 129) + "|1|2|3" })
            Assert.Throws<InvalidDataException>(() => OperationTicket.Decode(bad));
        // A payload containing the field separator is refused when the ticket is built.
        Assert.Throws<InvalidDataException>(() => new OperationTicket(n, "Boar", 1, 2, 3, "spawn", "a|b"));
    }
}

public class ReceiptsTests
{
    /// <summary>
    /// Capture receipts use this species key rather than the bare species.
    /// </summary>
    private const string Cap = "Capture_Boar";

    [Fact]
    public void FirstPutWinsAndOtherSpeciesIsBusy()
    {
        var r = new Receipts(Fx.TempFile());
        string n = Fx.Id();
        // Receipts are keyed by player and nonce. The second Put does not replace "limit". Another
        // species under the same key reads "busy", and another player reads null.
        r.Put(5, n, "Boar", "limit");
        r.Put(5, n, "Boar", "ok");
        Assert.Equal(("limit", "busy", null), (r.Get(5, n, "Boar"), r.Get(5, n, "Wolf"), r.Get(6, n, "Boar")));
        // Put refuses an unknown code, and a stored bottle whose storer (6) is not the putting
        // player (5).
        Assert.Throws<ArgumentException>(() => r.Put(5, Fx.Id(), "Boar", "maybe"));
        Assert.Throws<ArgumentException>(() => r.Put(5, Fx.Id(), Cap, "stored:" + Fx.Bottle(storedBy: 6).Encode()));
    }

    [Fact]
    public void ReloadsFromItsFileAndKeepsTokensUnique()
    {
        string path = Fx.TempFile(), n = Fx.Id(), m = Fx.Id(), code = "stored:" + Fx.Bottle().Encode();
        new Receipts(path).Put(5, n, Cap, code);
        var r = new Receipts(path);
        Assert.Equal(code, r.Get(5, n, Cap));
        Assert.Equal(code, "stored:" + r.Bottles()[0].Encode());
        // The same bottle token under a new nonce is refused, and nothing is kept, either in
        // memory or in the file.
        Assert.Throws<InvalidDataException>(() => r.Put(5, m, Cap, code));
        Assert.Null(new Receipts(path).Get(5, m, Cap) ?? r.Get(5, m, Cap));
    }

    [Fact]
    public void MalformedOrDuplicateLineRefusesTheFile()
    {
        // Lines are player|nonce|species|code; Substring(2, 32) takes the nonce after "5|".
        string path = Fx.TempFile(), line = "5|" + Fx.Id() + "|Boar|ok";
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, new[] { line });
        Assert.Equal("ok", new Receipts(path).Get(5, line.Substring(2, 32), "Boar"));
        // Refused: a duplicate line, a missing code, a non-number player, and the player written
        // as "05".
        foreach (string[] lines in new[] { new[] { line, line }, new[] { line, "5|" + Fx.Id() + "|Boar" }, new[] { "x|" + Fx.Id() + "|Boar|ok" }, new[] { line, "0" + line } })
        {
            File.WriteAllLines(path, lines);
            Assert.Throws<InvalidDataException>(() => new Receipts(path));
        }
    }

    [Fact]
    public async Task ReleaseClaimsOkUsedOrNone()
    {
        var r = new Receipts(Fx.TempFile());
        BottleState b = Fx.Bottle();
        r.Put(5, Fx.Id(), Cap, "stored:" + b.Encode());
        string n = Fx.Id(), late = Fx.Id();
        // A token that no spawn has claimed gives null.
        Assert.Null(r.ReleaseResult(b.Token, 7, n));
        await r.PutSpawnAsync(7, n, "Boar", b.Token);
        // Only the exact player, nonce and token gives "ok". Changing the player, the nonce or the
        // token gives "used".
        Assert.Equal(("ok", "used", "used", "used"), (r.ReleaseResult(b.Token, 7, n), r.ReleaseResult(b.Token, 5, n),
            r.ReleaseResult(b.Token, 7, late), r.ReleaseResult(Fx.Id(), 7, n)));
        Assert.Equal("ok", r.Get(7, n, "Boar"));
        // A second claim of the same token throws and writes no receipt for player 8.
        await Assert.ThrowsAsync<InvalidOperationException>(() => r.PutSpawnAsync(8, late, "Boar", b.Token));
        Assert.Null(r.Get(8, late, "Boar"));
    }
}
