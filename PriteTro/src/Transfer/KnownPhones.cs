using System.Text.Json;

namespace PriteTro.Transfer;

/// <summary>
/// The phones this machine has put a code on a screen for, and so has accepted.
/// Kept in phones.json under the given home folder.
/// </summary>
public sealed class KnownPhones
{
    private readonly string dir;
    /// <summary>
    /// Every read-modify-write of the file happens under this one lock, so two accepts on the same
    /// instance can't lose each other's phone.
    /// </summary>
    private readonly object gate = new();

    /// <summary>
    /// Raised after a phone is accepted or forgotten, so the status line tracks the
    /// list.
    /// </summary>
    public event Action? Changed;

    public KnownPhones(string home) { dir = home; }

    private string FilePath => Path.Combine(dir, "phones.json");

    /// <summary>The accepted phones, oldest first — the order one was met, which is the order to show them in.</summary>
    public IReadOnlyList<Phone> All { get { lock (gate) return Read(); } }

    /// <summary>Whether the phone with this device id has been accepted.</summary>
    public bool Knows(string deviceId) { lock (gate) return Read().Any(p => p.DeviceId == deviceId); }

    /// <summary>
    /// Accept a phone. Replaces whatever name and time it had, so accepting again
    /// brings the record up to the phone that is standing in front of them now.
    /// </summary>
    public void Accept(Sender s)
    {
        lock (gate)
        {
            // Dropping any record with the same id before adding keeps each device id at most
            // once, and the re-accepted phone moves to the end of the list.
            var list = Read().Where(p => p.DeviceId != s.DeviceId).ToList();
            list.Add(new Phone(s.DeviceId, s.Name, DateTimeOffset.Now));
            Write(list);
        }
        // Changed is raised outside the lock, so a handler that reads All or Knows doesn't run
        // while the gate is held.
        Changed?.Invoke();
    }

    /// <summary>
    /// Forget a phone, so a later code from it is asked about afresh rather than
    /// remembered.
    /// </summary>
    public void Forget(string deviceId)
    {
        lock (gate) Write(Read().Where(p => p.DeviceId != deviceId).ToList());
        Changed?.Invoke();
    }

    /// <summary>Forget them all. Same rationale as <see cref="Forget"/>.</summary>
    public void Clear()
    {
        // Clear writes an empty list rather than deleting the file.
        lock (gate) Write([]);
        Changed?.Invoke();
    }

    private List<Phone> Read()
    {
        try
        {
            // A missing or half-written file comes back as "nothing accepted", which
            // is the harmless direction for this one.
            return JsonSerializer.Deserialize<List<Phone>>(File.ReadAllBytes(FilePath)) ?? [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    private void Write(List<Phone> list)
    {
        Directory.CreateDirectory(dir);
        var tmp = FilePath + ".new";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(list));
        // The list is written whole to a side file and then moved over phones.json, so a reader
        // never sees half a list; if the write fails, the old file stays as it was.
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>A phone as the person at this computer was shown it.</summary>
    public sealed record Phone(string DeviceId, string Name, DateTimeOffset AcceptedAt);
}
