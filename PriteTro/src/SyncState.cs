using System.Text.Json;

namespace PriteTro;

/// <summary>
/// What a pass knows between runs: the account the folder belongs to, each copied file by node,
/// the uploads still queued, the failures waiting out their backoff and the bytes fetched per UTC day.
/// DiskSync keeps it in state.json, FolderCopy in copy.json.
/// </summary>
public sealed class SyncState
{
    public Guid? Account { get; set; }

    public Dictionary<Guid, Entry> Entries { get; set; } = [];

    public List<Upload> Uploads { get; set; } = [];

    /// <summary>By item key ("u:path", "full:path", "d:version"…): how often it failed and until when it waits.</summary>
    public Dictionary<string, Wait> Backoff { get; set; } = [];

    /// <summary>Bytes downloaded per UTC day, "yyyy-MM-dd".</summary>
    public Dictionary<string, long> Spent { get; set; } = [];

    /// <summary>No file yet is an empty state; a file that does not read as one throws.</summary>
    public static SyncState Load(string path)
    {
        if (!File.Exists(path))
            return new();

        return JsonSerializer.Deserialize<SyncState>(File.ReadAllBytes(path))
            ?? throw new InvalidDataException("the state file is empty");
    }

    /// <summary>Written whole beside the file, then moved over it, so a crash never leaves half a state.</summary>
    public void Save(string path)
    {
        File.WriteAllBytes(path + ".new", JsonSerializer.SerializeToUtf8Bytes(this));
        File.Move(path + ".new", path, overwrite: true);
    }

    public sealed record Wait(int Count, DateTimeOffset Until);

    /// <summary>A file that is the same here and in the cloud, as it was when last copied.</summary>
    public sealed class Entry
    {
        public Guid Node { get; set; }
        public Guid Version { get; set; }
        public string Path { get; set; } = "";
        public string Sha { get; set; } = "";
        public long Size { get; set; }
        public long Mtime { get; set; }
        public string RemoteFolder { get; set; } = "";
        public string RemoteName { get; set; } = "";

        /// <summary>Removed here and kept in the cloud on the person's answer.</summary>
        public bool KeptInCloud { get; set; }

        /// <summary>Removed in the cloud and left here.</summary>
        public bool GoneInCloud { get; set; }
    }

    /// <summary>A file on its way to the cloud; <see cref="Id"/> is set once the cloud has started it.</summary>
    public sealed class Upload
    {
        public string Path { get; set; } = "";

        /// <summary>The idempotency key, so a start repeated after a lost answer is the same upload.</summary>
        public string Key { get; set; } = "";

        /// <summary>The node this is a new version of, or null for a new file.</summary>
        public Guid? Target { get; set; }

        public string Sha { get; set; } = "";
        public long Size { get; set; }
        public long Mtime { get; set; }
        public string Folder { get; set; } = "";
        public string Name { get; set; } = "";
        public Guid? Id { get; set; }
    }
}
