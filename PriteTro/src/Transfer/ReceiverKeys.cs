using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace PriteTro.Transfer;

/// <summary>What the agent remembers: a self-signed certificate and, after pairing, the receiver identity.</summary>
public sealed class ReceiverKeys(string home)
{
    /// <summary>Extra entropy for the at-rest protection.</summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("IXVERIO Cloud Wi-Fi transfer v1");

    string CertPath => Path.Combine(home, "transfer-cert.dat");
    string RegistrationPath => Path.Combine(home, "transfer.dat");

    /// <summary>The long-lived certificate, made on first use. A corrupt file is replaced, so the computer keeps working.</summary>
    public X509Certificate2 Certificate(string computer)
    {
        // The certificate is stored and read back as a PFX with no password; the at-rest
        // protection is the only wrapping.
        if (Read(CertPath) is { } stored)
        {
            try
            {
                // A file that decrypts but does not hold a usable PFX throws here and falls
                // through to making a new certificate.
                return new X509Certificate2(stored, (string?)null, X509KeyStorageFlags.UserKeySet);
            }
            catch (CryptographicException) { }
        }

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Clean keeps the subject to letters, digits, space, hyphen and underscore, so a computer
        // name cannot inject extra name parts.
        var request = new CertificateRequest($"CN=IXVERIO Cloud {Clean(computer)}", key, HashAlgorithmName.SHA256)
        {
            CertificateExtensions =
            {
                new X509BasicConstraintsExtension(false, false, 0, true),
                new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: true),
                new X509EnhancedKeyUsageExtension(
                    new OidCollection { new("1.3.6.1.5.5.7.3.1") }, // serverAuth
                    critical: false),
            },
        };
        // Backdating by a day lets a phone whose clock runs slightly behind still accept the
        // certificate.
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
        var plain = made.Export(X509ContentType.Pfx);
        Write(CertPath, plain);

        // A new certificate no longer matches a registration made with the old one.
        Forget();
        // The key is reloaded from the exported bytes so it is kept in the user key set, as when
        // read from disk.
        return new X509Certificate2(plain, (string?)null, X509KeyStorageFlags.UserKeySet);
    }

    /// <summary>The certificate's SHA-256 fingerprint in lowercase hex.</summary>
    public static string Pin(X509Certificate2 c) =>
        Convert.ToHexString(SHA256.HashData(c.RawData)).ToLowerInvariant();

    /// <summary>
    /// A missing, undecryptable or malformed file all come back as null, meaning "not paired".
    /// </summary>
    public Registration? Load() => Read(RegistrationPath) is { } b ? Parse(b) : null;

    public void Save(Registration r) => Write(RegistrationPath, JsonSerializer.SerializeToUtf8Bytes(r));

    public void Forget()
    {
        // Deleting only the registration keeps the certificate, so a later pairing reuses the same
        // pin.
        if (File.Exists(RegistrationPath)) File.Delete(RegistrationPath);
    }

    static Registration? Parse(byte[] b)
    {
        try { return JsonSerializer.Deserialize<Registration>(b); }
        catch (JsonException) { return null; }
    }

    static string Clean(string s)
    {
        var t = new string(s.Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_').ToArray()).Trim();

        // A name made only of dropped characters, or empty, falls back to a fixed word so the
        // subject never ends with a bare prefix.
        return t.Length > 0 ? t : "computer";
    }

    /// <returns>Null when the file is missing or cannot be read.</returns>
    static byte[]? Read(string path)
    {
        // Decryption is bound to the current Windows user and the fixed entropy; another user, or
        // a changed entropy string, reads null.
        try { return ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    static void Write(string path, byte[] plain)
    {
        // The stored file is what is encrypted, never the plain bytes, so nothing unprotected
        // touches disk.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var enc = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);

        // An interruption in the middle of writing must not leave this half-written; the next start would not be able to
        // make it out and treat a paired computer as new.
        var tmp = path + ".new";
        using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            f.Write(enc);
            // Flushing to disk before the rename means the move never publishes a file whose bytes
            // are still in cache.
            f.Flush(true);
        }

        // The rename replaces the old file in one step, so readers see either the old or the new
        // content.
        File.Move(tmp, path, overwrite: true);
    }

    /// <param name="ReceiverId">The id the cloud gave this computer.</param>
    /// <param name="Secret">Proves a ticket came from the cloud, which holds the same secret.</param>
    /// <param name="UserId">Tickets made for another user are not taken.</param>
    /// <param name="Server">The cloud address.</param>
    public sealed record Registration(Guid ReceiverId, string Secret, Guid UserId, string Server)
    {
        /// <summary>The secret as bytes; an unreadable one gives an empty array and so refuses every ticket.</summary>
        public byte[] SecretBytes => Ticket.FromB64(Secret) ?? [];
    }
}
