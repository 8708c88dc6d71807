/*
 * A checked request to spawn or capture for a species at an X, Y, Z position, carried as one
 * pipe-separated text line. Encode joins eight fields, and Decode splits them back and sends every
 * value through the constructor, so a decoded ticket meets the same rules as one built directly.
 */
namespace TrophyGuard;

using System;
using System.Globalization;
using System.IO;

internal sealed class OperationTicket
{
    internal readonly string Nonce;
    internal readonly string Species;
    internal readonly string Action;
    internal readonly string Payload;
    internal readonly string Vial;
    internal readonly float X;
    internal readonly float Y;
    internal readonly float Z;
    internal bool Capture => Action == "capture";

    internal OperationTicket(string nonce, string species, float x, float y,
        float z, string action = "spawn", string payload = "", string vial = "")
    {
        // Payload may hold no '|', CR or LF, and every other field is a GUID, identifier, number
        // or fixed action word, so the joined text always splits back into the same eight fields;
        // a capture must name a vial and a spawn must leave it empty.
        if (!Guid.TryParseExact(nonce, "N", out _) || !Identifier(species) || !Rules.Finite(x)
            || !Rules.Finite(y) || !Rules.Finite(z) || (action != "spawn" && action != "capture")
            || payload == null || payload.Length > 2048 || payload.IndexOfAny(new[] { '|', '\r', '\n' }) >= 0
            || (action == "capture" && !Identifier(vial)) || (action != "capture" && vial != ""))
        {
            throw new InvalidDataException("Invalid operation ticket");
        }
        Nonce = nonce; Species = species; X = x; Y = y; Z = z;
        Action = action; Payload = payload; Vial = vial;
    }

    internal static bool Identifier(string value)
    {
        // Accepts 1 to 128 letters, digits or underscores; char.IsLetterOrDigit also admits
        // non-ASCII letters and digits.
        if (string.IsNullOrEmpty(value) || value.Length > 128)
        {
            return false;
        }
        foreach (char c in value)
        {
            if (!char.IsLetterOrDigit(c) && c != '_')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Builds a new ticket, so the replacement payload is checked again.
    /// </summary>
    internal OperationTicket WithPayload(string payload) =>
        new OperationTicket(Nonce, Species, X, Y, Z, Action, payload, Vial);

    internal string Encode()
    {
        // "R" formatting lets each float parse back to the same value.
        var fields = new[] { Nonce, Species,
            X.ToString("R", CultureInfo.InvariantCulture),
            Y.ToString("R", CultureInfo.InvariantCulture),
            Z.ToString("R", CultureInfo.InvariantCulture), Action, Payload, Vial };
        return string.Join("|", fields);
    }

    internal static OperationTicket Decode(string text)
    {
        var fields = (text ?? "").Split('|');
        // Five fields are read as a spawn with empty payload and vial; null text becomes a single
        // field and is rejected.
        if ((fields.Length != 5 && fields.Length != 8)
            || !float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            || !float.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
            || !float.TryParse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
        {
            throw new InvalidDataException("Invalid operation ticket");
        }
        return new OperationTicket(fields[0], fields[1], x, y, z,
            fields.Length == 5 ? "spawn" : fields[5], fields.Length == 5 ? "" : fields[6],
            fields.Length == 5 ? "" : fields[7]);
    }
}
