/*
 * Keeps a durable journal of server receipts, keyed by owner and request nonce, with a copy in
 * memory. Rows are only ever added. The constructor loads every line and rejects the whole file on
 * any malformed or duplicate row. Put rewrites the full file through a temp file and adds the row
 * to memory only afterwards, so a row is never visible before it is on disk. Rows whose code
 * starts with "stored:" are also indexed by bottle token. PutSpawnAsync chains a release receipt
 * for a resting bottle before the spawn receipt, and ReleaseResult tells which request owns that
 * release.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace TrophyGuard
{
    internal sealed class Receipts
    {
        private readonly string path;
        /// <summary>
        /// Maps "owner|nonce" to "species|code".
        /// </summary>
        private readonly Dictionary<string, string> rows = new Dictionary<string, string>();
        /// <summary>
        /// Bottle data from "stored:" codes, keyed by token; a token may occur only once in the
        /// whole journal.
        /// </summary>
        private readonly Dictionary<string, BottleState> bottles = new Dictionary<string, BottleState>();
        /// <summary>
        /// state guards both dictionaries for readers and writers. writerLock makes Put calls run
        /// one at a time, while Get and Bottle stay usable during a file rewrite.
        /// </summary>
        private readonly object state = new object();
        private readonly object writerLock = new object();
        internal Receipts(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path))
            {
                string[] cells = raw.Split('|');
                // Each line must split into exactly owner|nonce|species|code and pass the same
                // Valid check as Put. One bad line aborts the load instead of being skipped.
                long key; if (cells.Length != 4 || !long.TryParse(cells[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out key) || !Valid(key, cells[1], cells[2], cells[3])) throw new InvalidDataException("Invalid summon journal: " + path);
                string index = Key(key, cells[1]);
                if (rows.ContainsKey(index)) throw new InvalidDataException("Duplicate summon journal entry: " + path);
                // Index throws on a repeated bottle token, which also fails the load.
                rows.Add(index, cells[2] + "|" + cells[3]); Index(cells[3]);
            }
        }
        internal string Get(long owner, string nonce, string species)
        {
            // Returns null when no row exists, "busy" when the nonce was already recorded for a
            // different species, and otherwise the stored code.
            string v; lock (state) if (!rows.TryGetValue(Key(owner, nonce), out v)) return null; return v.Split('|')[0] == species ? v.Split('|')[1] : "busy";
        }
        internal void Put(long owner, string nonce, string species, string code)
        {
            if (!Valid(owner, nonce, species, code)) throw new ArgumentException("Invalid summon receipt");
            string key = Key(owner, nonce);
            lock (writerLock)
            {
                KeyValuePair<string, string>[] current;
                lock (state)
                {
                    // A repeated key is ignored without error, so the first code recorded for a
                    // nonce wins and a retry cannot overwrite it.
                    if (rows.ContainsKey(key)) return;
                    // Substring(7) drops the "stored:" prefix. A clashing token is rejected before
                    // anything touches the disk.
                    if (code.StartsWith("stored:", StringComparison.Ordinal) && bottles.ContainsKey(BottleState.Decode(code.Substring(7)).Token)) throw new InvalidDataException("Captured bottle token already exists");
                    current = new KeyValuePair<string, string>[rows.Count]; ((ICollection<KeyValuePair<string, string>>)rows).CopyTo(current, 0);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + ".tmp";
                using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    foreach (KeyValuePair<string, string> row in current) writer.WriteLine(row.Key + "|" + row.Value);
                    // Flush(true) pushes the bytes to disk before the swap below, so the replace
                    // never exposes a partly written file.
                    writer.WriteLine(key + "|" + species + "|" + code); writer.Flush(); stream.Flush(true);
                }
                // File.Replace keeps the previous journal as ".bak"; the very first write simply
                // moves the temp file into place.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path);
                // Memory changes only after the swap succeeds. If writing throws, the row stays
                // absent and a later Put can try again.
                lock (state) { rows.Add(key, species + "|" + code); Index(code); }
            }
        }
        internal Task PutAsync(long owner, string nonce, string species, string code)
        {
            return Task.Run(() => Put(owner, nonce, species, code));
        }
        internal async Task PutSpawnAsync(long owner, string nonce, string species, string token)
        {
            if (!string.IsNullOrEmpty(token))
            {
                // The token is later passed to Put as the nonce, so it must also pass Valid as an
                // N-format GUID.
                BottleState bottle = Bottle(token) ?? throw new InvalidOperationException("Unknown resting bottle");
                if (bottle.Species != species) throw new InvalidOperationException("Bottle species mismatch");
                string result = Claim(bottle.Owner, owner, nonce);
                // The release row is keyed by the bottle's owner and token. When two spawns race
                // on one bottle, Put keeps only the first claim, and the check below makes the
                // other request fail.
                await PutAsync(bottle.Owner, token, "Release_" + species, result).ConfigureAwait(false);
                if (ReleaseResult(token, owner, nonce) != "ok") throw new InvalidOperationException("Bottle was already released by another request");
            }
            await PutAsync(owner, nonce, species, "ok").ConfigureAwait(false);
        }
        private static string Claim(long originalOwner, long actor, string nonce)
        {
            // Example: owner 42 releasing with nonce n gives "released:n"; player 7 releasing the
            // same bottle gives "released2:7:n".
            return actor == originalOwner ? "released:" + nonce : "released2:" + actor.ToString(CultureInfo.InvariantCulture) + ":" + nonce;
        }
        internal string ReleaseResult(string token, long actor, string nonce)
        {
            BottleState bottle = Bottle(token); if (bottle == null) return "used";
            string result = Get(bottle.Owner, token, "Release_" + bottle.Species);
            // null means no release is recorded yet. "used" covers both a claim by another request
            // and a "busy" species mismatch from Get.
            return result == null ? null : result == Claim(bottle.Owner, actor, nonce) ? "ok" : "used";
        }
        private void Index(string code)
        {
            if (!code.StartsWith("stored:", StringComparison.Ordinal)) return;
            BottleState bottle = BottleState.Decode(code.Substring(7));
            if (bottles.ContainsKey(bottle.Token)) throw new InvalidDataException("Duplicate captured bottle token");
            bottles.Add(bottle.Token, bottle);
        }
        internal BottleState Bottle(string token) { lock (state) { BottleState result; return bottles.TryGetValue(token, out result) ? result : null; } }
        internal BottleState[] Bottles() { lock (state) { BottleState[] result = new BottleState[bottles.Count]; bottles.Values.CopyTo(result, 0); return result; } }
        private static string Key(long owner, string nonce) { return owner.ToString(CultureInfo.InvariantCulture) + "|" + nonce; }
        private static bool Valid(long owner, string nonce, string species, string code)
        {
            Guid parsed;
            // The nonce must be 32 hex digits ("N" format). The species may not contain '|' or
            // line breaks, so each row stays one line of four cells.
            return owner != 0L && Guid.TryParseExact(nonce, "N", out parsed) && !string.IsNullOrEmpty(species)
                && species.IndexOfAny(new[] { '|', '\r', '\n' }) < 0 && Code(owner, species, code);
        }
        private static bool Code(long owner, string species, string code)
        {
            // Plain outcome words are accepted for any owner and species.
            if (code == "ok" || code == "limit" || code == "position" || code == "combat" || code == "gone" || code == "denied" || code == "used") return true;
            if (code == null) return false;
            Guid claim;
            // "released:" is 9 characters; release codes are only valid on "Release_" rows.
            if (code.StartsWith("released:", StringComparison.Ordinal)) return species.StartsWith("Release_", StringComparison.Ordinal) && Guid.TryParseExact(code.Substring(9), "N", out claim);
            if (code.StartsWith("released2:", StringComparison.Ordinal)) { string[] part = code.Split(':'); long releasingPlayer; return species.StartsWith("Release_", StringComparison.Ordinal) && part.Length == 3 && long.TryParse(part[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out releasingPlayer) && releasingPlayer != 0 && Guid.TryParseExact(part[2], "N", out claim); }
            if (!code.StartsWith("stored:", StringComparison.Ordinal)) return false;
            // A stored bottle must have been stored by the row's owner, and the row species must
            // be "Capture_" plus the bottle's species.
            try { BottleState bottle = BottleState.Decode(code.Substring(7)); return bottle.StoredBy == owner && species == "Capture_" + bottle.Species; } catch (InvalidDataException) { return false; }
        }
    }
}
