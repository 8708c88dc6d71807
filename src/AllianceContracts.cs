/*
 * Keeps directed permission pairs, where an owner lets another player act for them, and records
 * every change in a journal file. The journal publishes its pair set as a sorted snapshot, and a
 * replica loads that snapshot only when its revision is newer. AllianceJournal replays the file
 * into an AllianceSet when it is built, and it rejects any repeated owner-and-nonce request. Its
 * revision is the number of journal rows. Writes copy the rows, add one line, and swap in the
 * whole file before memory changes. A writer lock keeps file rewrites one at a time, and a state
 * lock guards the in-memory data.
 */
namespace TrophyGuard;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

internal sealed class AllianceSet
{
    private readonly HashSet<Pair> pairs = new HashSet<Pair>();

    /// <summary>
    /// Zero ids never pass, and an owner always allows itself. Pairs are directed, so after Set(1,
    /// 2, true) Allows(1, 2) is true and Allows(2, 1) is still false.
    /// </summary>
    internal bool Allows(long owner, long actor) =>
        owner != 0 && actor != 0 && (owner == actor || pairs.Contains(new Pair(owner, actor)));

    internal void Set(long owner, long ally, bool allowed)
    {
        // Self pairs and zero ids throw, so a snapshot or journal row holding one such as "5:5"
        // fails as a whole.
        if (owner == 0 || ally == 0 || owner == ally)
            throw new InvalidDataException("Invalid ally pair");
        if (allowed)
            pairs.Add(new Pair(owner, ally));
        else
            pairs.Remove(new Pair(owner, ally));
    }

    /// <summary>
    /// Ordinal sorting makes equal sets encode to the same text whatever the hash set's order, for
    /// example "10:3" sorts before "2:7". An empty set encodes as "".
    /// </summary>
    internal string Encode() =>
        string.Join("\n", pairs.Select(p => p.Encode()).OrderBy(p => p, StringComparer.Ordinal));

    internal static AllianceSet Decode(string data)
    {
        AllianceSet result = new AllianceSet();
        // A non-empty string with a trailing or doubled newline yields an empty line, which has
        // one field and throws below.
        if (string.IsNullOrEmpty(data))
            return result;
        foreach (string line in data.Split('\n'))
        {
            string[] fields = line.Split(':');
            if (fields.Length != 2 ||
                !long.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long owner) ||
                !long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long ally))
                throw new InvalidDataException("Invalid allies snapshot");
            result.Set(owner, ally, true);
        }
        return result;
    }

    private readonly struct Pair : IEquatable<Pair>
    {
        private readonly long owner;
        private readonly long ally;

        internal Pair(long owner, long ally)
        {
            this.owner = owner;
            this.ally = ally;
        }

        public bool Equals(Pair other) => owner == other.owner && ally == other.ally;
        public override bool Equals(object obj) => obj is Pair pair && Equals(pair);
        /// <summary>
        /// The multiplication binds before the XOR, and unchecked lets the product wrap instead of
        /// overflowing.
        /// </summary>
        public override int GetHashCode() => unchecked(owner.GetHashCode() * 397 ^ ally.GetHashCode());
        internal string Encode() => owner.ToString(CultureInfo.InvariantCulture) + ':' +
            ally.ToString(CultureInfo.InvariantCulture);
    }
}

internal sealed class AllianceReplica
{
    private AllianceSet permissions = new AllianceSet();
    internal int Revision { get; private set; } = -1;

    internal bool Allows(long owner, long actor) => permissions.Allows(owner, actor);

    /// <summary>
    /// Revision starts at -1, so the first non-negative revision is accepted, while equal or older
    /// ones return false. Decode runs before either field is assigned, so a malformed snapshot
    /// throws and leaves the previous permissions and revision in place.
    /// </summary>
    internal bool Apply(int revision, string snapshot)
    {
        if (revision < 0 || revision <= Revision)
            return false;
        permissions = AllianceSet.Decode(snapshot);
        Revision = revision;
        return true;
    }
}

internal sealed class AllianceJournal
{
    private readonly object state = new object();
    private readonly object writer = new object();
    private readonly string path;
    /// <summary>
    /// Holds the raw journal lines in file order. Their count is the revision handed out by
    /// Snapshot.
    /// </summary>
    private readonly List<string> rows = new List<string>();
    /// <summary>
    /// Holds the owner|nonce keys of every applied request, used to reject replays.
    /// </summary>
    private readonly HashSet<string> requests = new HashSet<string>();
    private readonly AllianceSet permissions = new AllianceSet();
    /// <summary>
    /// Caches the snapshot text. Index clears it whenever a row is applied.
    /// </summary>
    private string encoded;

    internal AllianceJournal(string path)
    {
        this.path = path;
        if (!File.Exists(path)) return;
        // Any malformed or duplicate row throws here, so the journal cannot be built from a
        // damaged file.
        foreach (string line in File.ReadAllLines(path)) Index(line);
    }

    /// <summary>
    /// A row is owner|ally|nonce|flag, where the nonce is a 32-digit "N" Guid and the flag is "1"
    /// to allow or "0" to revoke. Rows apply in order, so the last row for a pair decides it.
    /// </summary>
    private void Index(string line)
    {
        string[] f = line.Split('|');
        if (f.Length != 4 ||
            !long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long owner) ||
            !long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long ally) ||
            !Guid.TryParseExact(f[2], "N", out _) || (f[3] != "0" && f[3] != "1") ||
            !requests.Add(Key(owner, f[2])))
            throw new InvalidDataException("Invalid allies journal");
        permissions.Set(owner, ally, f[3] == "1");
        rows.Add(line);
        encoded = null;
    }

    internal bool Allows(long owner, long actor)
    {
        lock (state) return permissions.Allows(owner, actor);
    }

    internal bool HasRequest(long owner, string nonce)
    {
        lock (state) return requests.Contains(Key(owner, nonce));
    }

    private static string Key(long owner, string nonce) =>
        owner.ToString(CultureInfo.InvariantCulture) + '|' + nonce;

    /// <summary>
    /// Returns null when the caller already holds the current revision. For example, with 3 rows a
    /// knownRevision of 3 gives null and 2 gives the full text. The default of -1 never matches a
    /// count, so it always returns text.
    /// </summary>
    internal string Snapshot(out int revision, int knownRevision = -1)
    {
        lock (state)
        {
            revision = rows.Count;
            return knownRevision == revision ? null : encoded ?? (encoded = permissions.Encode());
        }
    }

    /// <summary>
    /// Runs on the thread pool, so invalid input comes back as a faulted task rather than a
    /// synchronous throw.
    /// </summary>
    internal Task SetAsync(long owner, long ally, string nonce, bool allowed) => Task.Run(() =>
    {
        if (owner == 0 || ally == 0 || owner == ally || !Guid.TryParseExact(nonce, "N", out _))
            throw new InvalidDataException("Invalid ally request");
        string key = Key(owner, nonce);
        string line = owner.ToString(CultureInfo.InvariantCulture) + '|' +
            ally.ToString(CultureInfo.InvariantCulture) + '|' + nonce + '|' + (allowed ? "1" : "0");
        // Holding the writer lock for the whole rewrite stops two requests from copying the same
        // rows and overwriting each other's file. The state lock is held only briefly, so readers
        // are not blocked during file IO.
        lock (writer)
        {
            string[] copy;
            lock (state)
            {
                // A repeated nonce for the same owner completes without writing, so a retried
                // request has no further effect.
                if (requests.Contains(key)) return;
                copy = rows.ToArray();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The full journal goes to a temporary file first. A failure while writing leaves the
            // existing journal file untouched.
            string temporary = path + ".tmp";
            using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
            {
                foreach (string row in copy) writer.WriteLine(row);
                writer.WriteLine(line);
                writer.Flush();
                // Flush(true) pushes the operating system's buffers to disk before the file is
                // swapped in.
                stream.Flush(true);
            }
            // File.Replace needs an existing target and keeps the old journal as .bak. The first
            // write moves the file into place instead.
            if (File.Exists(path))
                File.Replace(temporary, path, path + ".bak");
            else
                File.Move(temporary, path);
            // Memory changes only after the file is in place, so if any IO step throws, the task
            // faults and the in-memory state still matches the file.
            lock (state) Index(line);
        }
    });
}
