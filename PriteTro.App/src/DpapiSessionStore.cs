using System.Security.Cryptography;
using System.Text;

namespace PriteTro.App;

/// <summary>The session's refresh token in a file only this Windows user can read (DPAPI).</summary>
internal sealed class DpapiSessionStore(string path) : ISessionStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("IXVERIO Cloud session v1");

    private readonly object gate = new();

    private string? token = Read(path);

    public string? Token { get { lock (gate) return token; } }

    public void Rotated(string token)
    {
        lock (gate)
        {
            this.token = token;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written whole beside the file and moved over it: a half-written token would sign the user out.
            File.WriteAllBytes(path + ".new", ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
            File.Move(path + ".new", path, overwrite: true);
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            token = null;
            File.Delete(path);
        }
    }

    /// <summary>No file, or one this user can't open, is no session.</summary>
    private static string? Read(string path)
    {
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }
}
