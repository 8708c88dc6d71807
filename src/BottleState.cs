/*
 * Holds a checked snapshot of a resting guardian, turned by Encode into a Base64 string kept under
 * ItemKey in item custom data and rebuilt by Decode. Health recovers linearly from StoredTicks and
 * is full after FullRestSeconds; HealthAt and SecondsLeft compute this from a UTC tick count the
 * caller supplies. Format 2 adds the owner name and the storer, and format 1 payloads still
 * decode.
 */
namespace TrophyGuard;

using System;
using System.IO;
using System.Text;

internal sealed class BottleState
{
    internal const string ItemKey = "TrophyGuard.resting";
    /// <summary>
    /// Seconds for health to climb from 0 to 1, so a guardian stored at 0.5 needs 120 s.
    /// </summary>
    internal const double FullRestSeconds = 240.0;
    internal readonly string Token;
    internal readonly string Species;
    internal readonly string Name;
    internal readonly string OwnerName;
    internal readonly long StoredBy;
    /// <summary>
    /// Layout version, written first by Encode; 1 omits OwnerName and StoredBy.
    /// </summary>
    private readonly int format;
    internal readonly long Owner;
    internal readonly long World;
    internal readonly long StoredTicks;
    internal readonly long SourceUser;
    internal readonly uint SourceId;
    internal readonly float Health;

    internal BottleState(string token, string species, string name, long owner,
        long world, float health, long ticks, long sourceUser, uint sourceId,
        string ownerName = "", long storedBy = 0, int format = 2)
    {
        // Every field is checked here, so no instance, whether built directly or by Decode, holds
        // a bad value: health must lie in (0, 1], ticks within DateTime's range, names must
        // already equal their Rules.CleanName form, and only formats 1 and 2 pass.
        if (!Guid.TryParseExact(token, "N", out _)
            || !OperationTicket.Identifier(species) || owner == 0 || world == 0
            || !Rules.Finite(health) || health <= 0f || health > 1f
            || ticks <= 0 || ticks > DateTime.MaxValue.Ticks
            || sourceUser == 0 || sourceId == 0 || name == null
            || Rules.CleanName(name) != name || ownerName == null
            || Rules.CleanName(ownerName) != ownerName || (format != 1 && format != 2))
        {
            throw new InvalidDataException("Invalid resting guardian");
        }
        Token = token; Species = species; Name = name;
        Owner = owner; World = world; Health = health;
        StoredTicks = ticks; SourceUser = sourceUser; SourceId = sourceId;
        // A storedBy of 0 means the owner stored it.
        OwnerName = ownerName; StoredBy = storedBy == 0 ? owner : storedBy; this.format = format;
    }

    internal float HealthAt(long utcTicks)
    {
        // Elapsed seconds are clamped at zero, so a clock earlier than StoredTicks never lowers
        // health; Health 0.5 after 60 s gives 0.5 + 60/240 = 0.75, capped at 1.
        return (float)Math.Min(1.0, Health + Math.Max(0.0,
            ((double)utcTicks - StoredTicks) / TimeSpan.TicksPerSecond) / FullRestSeconds);
    }

    internal double SecondsLeft(long utcTicks)
    {
        // Continuing the example, (1 - 0.75) * 240 = 60 s, and a full guardian gives 0.
        return Math.Max(0.0, (1f - HealthAt(utcTicks)) * FullRestSeconds);
    }

    internal string Encode()
    {
        using var stream = new MemoryStream();
        // The writer leaves the stream open and is disposed in its own block, so its bytes are
        // flushed before ToArray reads them.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(format); writer.Write(Token); writer.Write(Species);
            writer.Write(Name); writer.Write(Owner); writer.Write(World);
            writer.Write(Health); writer.Write(StoredTicks); writer.Write(SourceUser);
            writer.Write(SourceId);
            // Field order must match the read order in Decode.
            if (format >= 2) { writer.Write(OwnerName); writer.Write(StoredBy); }
        }
        return Convert.ToBase64String(stream.ToArray());
    }

    internal static BottleState Decode(string encoded)
    {
        // Payloads over 2048 characters are refused before any Base64 decoding.
        if (string.IsNullOrEmpty(encoded) || encoded.Length > 2048)
        {
            throw new InvalidDataException("Invalid bottle payload length");
        }
        try
        {
            using var stream = new MemoryStream(Convert.FromBase64String(encoded));
            using var reader = new BinaryReader(stream, Encoding.UTF8);
            int version = reader.ReadInt32();
            if (version != 1 && version != 2)
            {
                throw new InvalidDataException("Unknown bottle format");
            }
            var token = reader.ReadString();
            var species = reader.ReadString();
            var name = reader.ReadString();
            var owner = reader.ReadInt64();
            var world = reader.ReadInt64();
            var health = reader.ReadSingle();
            var ticks = reader.ReadInt64();
            var user = reader.ReadInt64();
            var id = reader.ReadUInt32();
            // Version 1 payloads get an empty owner name and the owner as storer.
            string ownerName = version == 1 ? "" : reader.ReadString();
            long storedBy = version == 1 ? owner : reader.ReadInt64();
            // An explicit zero storer in a version 2 payload is refused, not replaced by the owner
            // as the constructor would do.
            if (storedBy == 0)
            {
                throw new InvalidDataException("Missing bottle recipient");
            }
            var bottle = new BottleState(token, species, name, owner,
                world, health, ticks, user, id, ownerName, storedBy, version);
            // Bytes left after the last field mean the payload does not match its declared format.
            if (stream.Position != stream.Length)
            {
                throw new InvalidDataException("Extra bottle data");
            }
            return bottle;
        }
        catch (Exception ex) when (ex is FormatException || ex is EndOfStreamException
            || ex is ArgumentException)
        {
            // Bad Base64, truncated data and argument errors all surface as InvalidDataException,
            // the one type callers catch; an InvalidDataException thrown inside passes through
            // unchanged.
            throw new InvalidDataException("Invalid bottle payload", ex);
        }
    }
}
