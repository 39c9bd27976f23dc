using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PriteTro.Transfer;

/// <summary>Who may send to this computer.</summary>
/// <param name="DeviceId">The phone's own id.</param>
/// <param name="Name">Shown on this computer; a default when the ticket carries none.</param>
public sealed record Sender(string DeviceId, string Name);

/// <summary>What the cloud hands a phone to hand it to us: a signed token, time-limited and bound to one receiver and user.</summary>
public static class Ticket
{
    /// <summary>Null when the ticket does not check out for this receiver and user, or has run out.</summary>
    public static Sender? Check(string? ticket, byte[] secret, Guid receiverId, Guid userId, DateTimeOffset now)
    {
        // A ticket is "v1.<body>.<mac>", each part URL-safe base64 except the fixed version tag.
        var parts = (ticket ?? "").Split('.');
        // An empty secret is refused up front so a broken registration cannot accept a MAC
        // computed with an empty key.
        if (parts.Length != 3 || parts[0] != "v1" || secret.Length == 0) return null;

        // The MAC covers the version tag and the body as sent, so the body is checked before its
        // JSON is trusted at all.
        if (FromB64(parts[2]) is not { } got ||
            HMACSHA256.HashData(secret, Encoding.ASCII.GetBytes("v1." + parts[1])) is not { } expected ||
            !CryptographicOperations.FixedTimeEquals(got, expected))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(FromB64(parts[1]) ?? []);
            var body = doc.RootElement;
            if (body.GetProperty("r").GetGuid() != receiverId || body.GetProperty("u").GetGuid() != userId)
                return null;

            // Expiry is in Unix seconds; a ticket whose exp equals now is already out.
            if (DateTimeOffset.FromUnixTimeSeconds(body.GetProperty("exp").GetInt64()) <= now) return null;

            var device = body.GetProperty("d").GetString();
            if (string.IsNullOrWhiteSpace(device)) return null;

            var name = body.TryGetProperty("n", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString()!.Trim() : "";

            // Missing or blank names fall back to a fixed default name.
            return new Sender(device, name.Length > 0 ? name : "Телефон");
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException
            or FormatException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>Decodes URL-safe base64; null when it is not valid.</summary>
    public static byte[]? FromB64(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of four, e.g. a 6-character string gets two '='.
        t = t.PadRight(t.Length + (4 - t.Length % 4) % 4, '=');
        try { return Convert.FromBase64String(t); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// The inverse of FromB64: padding dropped and '+', '/' swapped for '-', '_'.
    /// </summary>
    public static string ToB64(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
