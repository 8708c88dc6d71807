/*
 * Keeps an append-only, checksummed event log on disk and in memory. A JournalEntry checks its
 * kind and decodes its ticket when built, and a "stored" entry must carry a captured payload whose
 * bottle matches the ticket's species and the entry's world. Each row is sequence, kind, world and
 * ticket joined by '|', followed by a SHA-256 hex hash of that text. ClientJournal loads rows in
 * strict sequence order, and AppendAsync rewrites the whole file through a temporary copy before
 * the list grows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace TrophyGuard;

internal sealed class JournalEntry
{
    internal readonly long Sequence;
    internal readonly long World;
    internal readonly string Kind;
    internal readonly string Ticket;
    internal readonly string Species;
    internal readonly OperationTicket Operation;
    private string encoded;

    internal JournalEntry(long sequence, long world, string kind, string ticket)
    {
        // && binds tighter than ||, so this rejects a sequence below 1, world 0, or any kind other
        // than the four listed.
        if (sequence < 1 || world == 0 || kind != "begin" && kind != "ok" && kind != "refund" && kind != "stored")
            throw new InvalidDataException("Invalid client journal entry");
        Operation = OperationTicket.Decode(ticket);
        if (kind == "stored")
        {
            if (!Operation.Capture)
                throw new InvalidDataException("Invalid captured bottle event");
            // Only "stored" rows check the payload: it must decode to a bottle of the same species
            // and world as the row.
            BottleState served = BottleState.Decode(Operation.Payload);
            if (served.Species != Operation.Species || served.World != world)
                throw new InvalidDataException(
                    "Captured bottle does not match its journal event");
        }
        Sequence = sequence;
        World = world;
        Kind = kind;
        Ticket = ticket;
        Species = Operation.Species;
    }

    internal string Encode()
    {
        if (encoded != null)
            return encoded;
        // Example: sequence 3, kind "ok", world 42 and ticket T give "3|ok|42|T|" plus the hash of
        // "3|ok|42|T".
        string body = Sequence.ToString(CultureInfo.InvariantCulture) + "|" + Kind + "|" +
                      World.ToString(CultureInfo.InvariantCulture) + "|" + Ticket;
        return encoded = body + "|" + Hash(body);
    }

    internal static JournalEntry Decode(string line)
    {
        // The last '|' is taken because the ticket itself holds '|' characters and the hex hash
        // holds none.
        int split = line.LastIndexOf('|');
        if (split < 0 || Hash(line.Substring(0, split)) != line.Substring(split + 1))
            throw new InvalidDataException("Client journal checksum mismatch");
        string[] fields = line.Substring(0, split).Split('|');
        // Three header fields plus the ticket's own fields, so only tickets of 5 or 8 fields are
        // accepted.
        if ((fields.Length != 8 && fields.Length != 11) ||
            !long.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out long sequence) ||
            !long.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out long world))
            throw new InvalidDataException("Invalid client journal row");
        return new JournalEntry(sequence, world, fields[1],
            string.Join("|", fields, 3, fields.Length - 3));
    }

    private static string Hash(string value)
    {
        // BitConverter writes uppercase pairs separated by '-'; removing them gives 64 uppercase
        // hex characters, which Decode compares case-sensitively.
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace(
                "-", "");
    }
}

internal sealed class ClientJournal
{
    private readonly string path;
    private readonly object state = new object();
    private readonly object writer = new object();
    private readonly List<JournalEntry> entries = new List<JournalEntry>();

    /// <summary>
    /// A missing file means an empty journal; the first row must be sequence 1 and each next one
    /// exactly one higher, and any bad row stops the whole load.
    /// </summary>
    internal ClientJournal(string path)
    {
        this.path = path;
        if (!File.Exists(path))
            return;
        foreach (string line in File.ReadAllLines(path))
        {
            JournalEntry entry = JournalEntry.Decode(line);
            if (entry.Sequence != entries.Count + 1)
                throw new InvalidDataException("Client journal sequence gap");
            entries.Add(entry);
        }
    }

    internal long Count
    {
        get
        {
            lock (state)
                return entries.Count;
        }
    }

    internal JournalEntry At(long sequence)
    {
        // Sequence is 1-based; 0 gives index -1 and the list throws, and a value above int range
        // throws OverflowException.
        lock (state)
            return entries[checked((int)sequence - 1)];
    }

    /// <summary>Publishes one event off the calling thread. The in-memory list changes only after
    /// the whole file is accepted by the operating system.</summary>
    internal Task AppendAsync(long world, string kind, string ticket)
    {
        return Task.Run(delegate
        {
            // Holding writer for the whole write keeps two appends from both taking Count + 1;
            // state is held only briefly, so Count and At do not wait on disk I/O.
            lock (writer)
            {
                JournalEntry entry;
                JournalEntry[] current;
                lock (state)
                {
                    entry = new JournalEntry(entries.Count + 1L, world, kind, ticket);
                    current = entries.ToArray();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temporary = path + ".tmp";
                using (FileStream file = new FileStream(temporary, FileMode.Create,
                           FileAccess.Write, FileShare.None))
                using (StreamWriter write = new StreamWriter(file, new UTF8Encoding(false)))
                {
                    foreach (JournalEntry existing in current)
                        write.WriteLine(existing.Encode());
                    write.WriteLine(entry.Encode());
                    write.Flush();
                    file.Flush(true);
                }
                // File.Replace needs an existing target and keeps the old journal as .bak; the
                // first append moves the file instead.
                if (File.Exists(path))
                    File.Replace(temporary, path, path + ".bak");
                else
                    File.Move(temporary, path);
                // If any step above throws, the task faults and the list and Count stay unchanged.
                lock (state)
                    entries.Add(entry);
            }
        });
    }
}
