using System.Security.Cryptography;

namespace PriteTro;

/// <summary>
/// One pass between one computer folder and the storage: files are copied both ways,
/// renames and moves are followed, and what is known about each file is kept in a state
/// file inside the folder and checked before anything is moved, copied or removed.
/// </summary>
public sealed partial class DiskSync
{
    /// <summary>The only folder this pass writes into, besides the files themselves.</summary>
    public const string ServiceFolder = ".pritetro";

    /// <summary>Free space that stays untouched on this computer no matter what.</summary>
    public const long Reserve = 5_000_000_000;

    /// <summary>
    /// Removals above this many, and above <see cref="HoldShare"/> of all entries,
    /// are held until confirmed.
    /// </summary>
    private const int HoldAbove = 10;

    /// <summary>This many removals from this computer are held until confirmed, whatever their share.</summary>
    public const int HoldHereFrom = 20;

    /// <summary>The share of all entries above which removals are held.</summary>
    private const double HoldShare = 0.25;

    /// <summary>How long after a refused download the storage is not tried again.</summary>
    private static readonly TimeSpan CapRetry = TimeSpan.FromHours(1);

    /// <summary>The first, and each next, breath between attempts while the network is away.</summary>
    private static readonly TimeSpan OfflineFirst = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan OfflineLast = TimeSpan.FromMinutes(15);

    private static readonly string[] Ignored = ["desktop.ini", "thumbs.db", ".ds_store"];

    private static readonly string[] IgnoredEnds = [".tmp", ".crdownload", ".part", ".partial", ".download"];

    private readonly CloudApi api;
    private readonly Downloader downloader;
    private readonly PartSender sender;
    private readonly string root;

    /// <summary>Storage downloads allowed in one UTC day summed across all files; 0 means no limit.</summary>
    private readonly long dailyAllowance;
    private readonly Func<DateTimeOffset> now;
    private readonly Func<string, long> freeSpace;
    private readonly Func<string, bool> recycle;

    /// <summary>A computer file is taken only after it is this long without a change.</summary>
    private readonly TimeSpan settle;

    /// <summary>The storage folder whose files are not brought to this computer, or null.</summary>
    private readonly string? notHere;

    /// <summary>Whether <paramref name="folder"/> is <paramref name="top"/> or inside it.</summary>
    public static bool Within(string folder, string top) =>
        folder.Equals(top, StringComparison.OrdinalIgnoreCase)
     || folder.StartsWith(top + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Raised as a file is fetched or sent, to show progress.</summary>
    public event Action<Progress>? Moved;

    /// <summary>Raised for each change done during a pass.</summary>
    public event Action<Activity>? Happened;

    /// <summary>The wait before trying again while the network is away, since the first one.</summary>
    private TimeSpan offlineWait = OfflineFirst;

    /// <summary>Nodes asked to be copied into the storage again, even though they look gone there.</summary>
    private readonly HashSet<Guid> uploadAgain = [];

    /// <summary>
    /// Brings another copy of each listed entry back into the storage the next passes.
    /// Meant for entries found gone there, which may instead be only hidden; asking twice
    /// is the same as asking once.
    /// </summary>
    public void UploadAgain(IEnumerable<Guid> nodes)
    {
        lock (uploadAgain)
            foreach (var n in nodes)
                uploadAgain.Add(n);
    }

    /// <summary>
    /// The entries this computer has that now look gone in the storage, with where each
    /// one is. Empty when the state cannot be read.
    /// </summary>
    public IReadOnlyList<(Guid Node, string Path)> GoneInCloud()
    {
        try
        {
            return [.. SyncState.Load(StatePath).Entries.Values
                .Where(e => e.GoneInCloud)
                .Select(e => (e.Node, e.Path))
                .OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase)];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidDataException or System.Text.Json.JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Set once the held removals are confirmed; the next pass applies them and clears it.
    /// </summary>
    public bool ConfirmDeletes { get; set; }

    /// <summary>
    /// Set once the held removals are answered by keeping the files in the storage; the next
    /// pass records them as kept there instead of removing anything, and clears it.
    /// </summary>
    public bool KeepInCloud { get; set; }

    /// <summary>Full path of the computer folder, with no trailing separator.</summary>
    public string Root => root;

    /// <summary>The folder this pass keeps its own state in, inside the computer folder.</summary>
    private string Service => Path.Combine(root, ServiceFolder);

    private string Parts => Path.Combine(Service, "parts");

    private string StatePath => Path.Combine(Service, "state.json");

    public DiskSync(
        CloudApi api,
        Downloader downloader,
        PartSender sender,
        string root,
        long dailyAllowance,
        Func<DateTimeOffset>? now = null,
        Func<string, long>? freeSpace = null,
        Func<string, bool>? recycle = null,
        TimeSpan? settle = null,
        string? notHere = null)
    {
        this.notHere = notHere;
        this.api = api;
        this.downloader = downloader;
        this.sender = sender;
        this.root = Path.GetFullPath(root);
        this.dailyAllowance = dailyAllowance;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.freeSpace = freeSpace ?? (p => new DriveInfo(Path.GetPathRoot(p)!).AvailableFreeSpace);
        this.recycle = recycle ?? RecycleBin.Send;
        this.settle = settle ?? TimeSpan.FromSeconds(3);
    }

    /// <summary>
    /// Does one pass. Everything done before can be trusted afterwards unless
    /// <see cref="PassResult.State"/> says the network left in the middle of it,
    /// which stops the pass where it stands and keeps what was finished.
    /// </summary>
    public async Task<PassResult> Pass(CancellationToken ct)
    {
        if (!Directory.Exists(root))
            return Note(new PassResult(PassState.Failed, now().AddMinutes(1), 0, 0, 0, 0, 0, 0, 0),
                "Папка недоступна");

        SyncState state;
        try
        {
            Directory.CreateDirectory(Parts);
            // The service folder is hidden, and the scan skips hidden items, so its files never
            // sync.
            File.SetAttributes(Service, File.GetAttributes(Service) | FileAttributes.Hidden);
            state = SyncState.Load(StatePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Note(new PassResult(PassState.Failed, now().AddMinutes(5), 0, 0, 0, 0, 0, 0, 0),
                "В папку нельзя записать: " + e.GetType().Name);
        }
        catch (Exception e) when (e is InvalidDataException or System.Text.Json.JsonException)
        {
            return Note(new PassResult(PassState.Failed, now().AddMinutes(5), 0, 0, 0, 0, 0, 0, 0),
                "Запись о синхронизации повреждена, ничего не делаю");
        }

        var run = new Run(this, state, ct);

        try
        {
            // Looked up before anything is copied in either direction: a folder already
            // linked to another account is left alone.
            if (!await run.Owner())
                return Note(run.Result(PassState.OtherAccount),
                    "Папка синхронизирована с другим аккаунтом, ничего не делаю");

            await run.Go();
            // Only a pass that finishes resets the offline wait.
            offlineWait = OfflineFirst;
            return Note(run.Result(), "Проход закончен");
        }
        catch (ApiException e) when (e.Status == 401)
        {
            return Note(run.Result(PassState.NeedLogin), "Сервер завершил сессию, нужен новый вход");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return run.Result(PassState.Stopped);
        }
        catch (Exception e) when (IsNetwork(e))
        {
            var next = now() + offlineWait;
            // Each offline pass doubles the wait up to the cap: 30 s, 1 min, 2 min, 4 min, 8 min,
            // then 15 min from there on. A pass that finishes resets it to the first wait.
            offlineWait = offlineWait * 2 < OfflineLast ? offlineWait * 2 : OfflineLast;
            return Note(run.Result(PassState.Offline, next), "Нет связи (" + Why(e) + "), сделанное сохранено");
        }
    }

    private PassResult Note(PassResult r, string text)
    {
        var when = r.Next?.ToLocalTime().ToString("dd.MM HH:mm",
                System.Globalization.CultureInfo.InvariantCulture) ?? "";

        var why = r.State switch
        {
            PassState.AllowanceUsed
                => $". Дневная норма скачивания ({StatusText.Size(dailyAllowance)}) использована, продолжу в {when}",

            PassState.CapReached => $". Дневной лимит скачивания хранилища исчерпан, продолжу в {when}",

            PassState.StorageRefused => $". Хранилище не отдаёт файлы, попробую в {when}",

            PassState.DiskFull => $". На диске компьютера мало места (нужно оставить {StatusText.Size(Reserve)} свободными), попробую в {when}",

            PassState.CloudFull => $". Место в облаке закончилось, попробую в {when}",

            _ => "",
        };

        Log.Info($"{text}. Скачано: {r.Fetched}, отправлено: {r.Sent}, ждут: {r.Waiting}, проверяются: {r.Checking}, не удалось: {r.Failed}, придержано удалений: {r.Held}{why}");

        return r;
    }

    internal static bool IsNetwork(Exception e) => e switch
    {
        NetworkTrouble or HttpRequestException or TaskCanceledException => true,
        ApiException a => a.Status is >= 500 or 429 or < 400,

        _ => false,
    };

    internal static string Why(Exception e) => e switch
    {
        ApiException a => $"сервер {a.Status}",
        NetworkTrouble n => n.Message,
        _ => e.GetType().Name,
    };

    /// <summary>The computer's own disk ran out: <see cref="DiskIsLow"/>, ERROR_HANDLE_DISK_FULL or ERROR_DISK_FULL.</summary>
    private static bool IsDiskFull(Exception e) =>
        e is DiskIsLow
     || (e is IOException && (e.HResult & 65535) is 39 /*ERROR_HANDLE_DISK_FULL*/ or 112 /*ERROR_DISK_FULL*/);

    /// <summary>How long a file that failed gets before it is taken again.</summary>
    internal static TimeSpan Backoff(int count) => count switch
    {
        <= 1 => TimeSpan.FromHours(1),
        2 => TimeSpan.FromHours(6),
        _ => TimeSpan.FromHours(24),
    };

    /// <summary>Whether a file in the folder is the program's own scratch and is left alone.</summary>
    public static bool IsIgnored(string name) =>
        name.StartsWith("~$") || name.StartsWith(".~lock")
     || Ignored.Contains(name, StringComparer.OrdinalIgnoreCase)
     || IgnoredEnds.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase));

    /// <summary>The content type of a file by its extension, or null when it is not known.</summary>
    internal static string? Mime(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".heic" => "image/heic",
        ".bmp" => "image/bmp",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        ".avi" => "video/x-msvideo",
        ".mkv" => "video/x-matroska",
        ".3gp" => "video/3gpp",
        ".pdf" => "application/pdf",
        ".txt" => "text/plain",
        ".zip" => "application/zip",
        ".mp3" => "audio/mpeg",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        _ => null,
    };

    /// <summary>A file on the computer and the facts about it found there.</summary>
    private sealed record LocalFile(string Path, long Size, long Mtime);

    /// <summary>The storage no longer has the version being fetched.</summary>
    private sealed class FileGone : Exception;

    /// <summary>The computer's own disk cannot take the copy it was about to have.</summary>
    private sealed class DiskIsLow : Exception;

    /// <summary>A file changed on this computer between being checked and written.</summary>
    private sealed class ChangedMeanwhile : Exception;

    /// <summary>One pass in progress, with what it learns along the way.</summary>
    private sealed partial class Run(DiskSync s, SyncState state, CancellationToken ct)
    {
        private Dictionary<Guid, CloudFile> remote = [];
        private Dictionary<string, LocalFile> local = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string?> sums = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Computer locations already spoken for during this pass, so anything decided later
        /// cannot be written onto a file this one just wrote somewhere else.
        /// </summary>
        private readonly HashSet<string> taken = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Files present in the folder just now that this pass has not decided anything about yet.</summary>
        private readonly List<LocalFile> fresh = [];

        /// <summary>Entries removed from this computer and unchanged in the storage, to be marked there as gone from it.</summary>
        private readonly List<SyncState.Entry> toCloudTrash = [];
        /// <summary>Entries to be deleted only if the file on the computer is still exactly as copied.</summary>
        private readonly List<SyncState.Entry> toRecycle = [];
        /// <summary>Storage downloads queued during the pass, fetched after the removals.</summary>
        private readonly List<(CloudFile Remote, string Path, SyncState.Entry? Existing)> downloads = [];

        private int fetched;
        private int sent;
        private int failed;
        private int waiting;
        private int checking;

        /// <summary>Removals held until confirmed.</summary>
        private int held;

        /// <summary>The part of them that were removed from this computer.</summary>
        private int heldHere;

        /// <summary>Why the pass stopped fetching early, and until when.</summary>
        private PassState? blocked;
        private DateTimeOffset? blockedUntil;

        /// <summary>Whether the storage refused an upload for lack of space this pass.</summary>
        private bool cloudFull;

        public PassResult Result(PassState? state = null, DateTimeOffset? next = null)
        {
            // An explicit state wins. Otherwise held removals come first, then a block, then a
            // full storage, then done.
            var how = state ?? (held > 0 ? PassState.ConfirmDelete : blocked ?? (cloudFull ? PassState.CloudFull : PassState.Done));

            // A finished pass with files still being checked looks again in 30 seconds. A blocked
            // pass waits until its block ends, and any other stop waits 10 minutes.
            var when = state is not null ? next
                : how is PassState.Done ? (checking > 0 ? s.now().AddSeconds(30) : null)
                : blockedUntil ?? s.now().AddMinutes(10);

            return new(how, when, fetched, waiting, failed, sent, held, checking, heldHere);
        }

        private void Save() => state.Save(s.StatePath);

        /// <summary>The full path of a location inside the folder. See <see cref="SafeNames.Inside"/>.</summary>
        private string Full(string rel) => SafeNames.Inside(s.root, rel);

        /// <summary>Whether this item failed lately enough that it is not taken again yet.</summary>
        private bool Waits(string key)
        {
            if (!state.Backoff.TryGetValue(key, out var w))
                return false;

            if (s.now() >= w.Until)
                return false;

            return true;
        }

        /// <summary>Records one more failure for the item and sets the next try further away.</summary>
        private void Fail(string key)
        {
            var count = (state.Backoff.GetValueOrDefault(key)?.Count ?? 0) + 1;

            state.Backoff[key] = new(count, s.now() + Backoff(count));
            failed++;

            Save();
        }

        /// <summary>One change done during the pass, written to the log and raised for the app's journal.</summary>
        private void Did(string what, string path, Guid? node = null)
        {
            Log.Info(what + ": " + path);

            s.Happened?.Invoke(new(s.now(), what, path, node));
        }

        /// <summary>
        /// Size and write time only. The content is compared by sum elsewhere, when this differs.
        /// </summary>
        private static bool Same(LocalFile l, SyncState.Entry e) => l.Size == e.Size && l.Mtime == e.Mtime;

        /// <summary>Whether a computer file has been left unchanged long enough to copy back or upload.</summary>
        private bool Settled(LocalFile l) =>
            DateTime.UtcNow - new DateTime(l.Mtime, DateTimeKind.Utc) >= s.settle;

        /// <summary>
        /// Whether the storage account is the one this folder remembers; a folder that
        /// remembers none takes this one.
        /// </summary>
        public async Task<bool> Owner()
        {
            var account = await s.api.AccountId(ct);

            // The first account seen is bound to the folder for good. A later pass with a
            // different one stops.
            if (state.Account is null)
            {
                state.Account = account;

                Save();
            }

            return state.Account == account;
        }

        public async Task Go()
        {
            remote = (await s.api.AllFiles(ct, "cloud")).ToDictionary(f => f.NodeId);
            Scan();
            // Uploads left queued by an earlier pass go out before anything else is decided, so
            // their entries exist for the checks below.
            await Uploads();

            var targets = state.Uploads.Where(u => u.Target is not null).Select(u => u.Target!.Value).ToHashSet();

            // Asked through the app since the last pass: these entries are forgotten,
            // so the files here are taken as new and copied into the storage again.
            Guid[] again;

            lock (s.uploadAgain)
            {
                again = [.. s.uploadAgain];

                s.uploadAgain.Clear();
            }

            // Only entries still marked gone are forgotten. Asking for an entry that has since
            // come back has no effect.
            foreach (var node in again)
                if (state.Entries.TryGetValue(node, out var hidden) && hidden.GoneInCloud)
                {
                    state.Entries.Remove(node);

                    Save();
                }

            // Every remembered and queued location is reserved first, so new storage files can't
            // be given the same place.
            foreach (var e in state.Entries.Values)
                taken.Add(e.Path);

            foreach (var u in state.Uploads)
                taken.Add(u.Path);

            // Moves are followed before anything else about the file is decided:
            // a moved file keeps every earlier change, it is not an addition and not a removal.
            fresh.AddRange(local.Values.Where(l => !taken.Contains(l.Path)));

            // Only entries missing at their own path, not already gone in the storage, and not the
            // target of a pending upload are matched against fresh files.
            foreach (var e in state.Entries.Values.Where(e => !e.GoneInCloud && !local.ContainsKey(e.Path) && !targets.Contains(e.Node)).ToList())
            {
                // The candidate must be the same size and settled. Files with the same name are
                // tried first, and hashing stops at the first sum that matches.
                var match = fresh.Where(f => f.Size == e.Size && Settled(f))
                    .OrderByDescending(f => Path.GetFileName(f.Path).Equals(Path.GetFileName(e.Path), StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault(f => Sum(f.Path) == e.Sha);

                // The fresh file is dropped only if the storage accepted the rename. Otherwise it
                // stays fresh and is handled as new.
                if (match is not null && await MovedHere(e, match))
                    fresh.Remove(match);
            }

            // The upload targets are left out because their new version is still on its way up,
            // and judging them now would race with it.
            foreach (var e in state.Entries.Values.ToList())
                if (!targets.Contains(e.Node))
                    await Guard("n:" + e.Node, e.Path, () => Known(e));

            // Smallest files first. Files under the excluded storage folder are never brought
            // here.
            foreach (var r in remote.Values.Where(r => !state.Entries.ContainsKey(r.NodeId) && !targets.Contains(r.NodeId) && (s.notHere is null || !DiskSync.Within(r.Folder, s.notHere))).OrderBy(r => r.Size))
                NewInCloud(r);

            foreach (var f in fresh.ToList())
                NewHere(f);

            await Removals();
            await Downloads();

            // A file may have been queued above.
            await Uploads();
        }

        /// <summary>
        /// What is really here: every file under the folder except hidden, system, temporary
        /// and linked ones, empty files and the scratch files <see cref="IsIgnored"/> names.
        /// </summary>
        private void Scan()
        {
            var skip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary | FileAttributes.ReparsePoint;

            var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = skip };
            var pending = new Stack<string>([s.root]);

            while (pending.Count > 0)
            {
                var folder = pending.Pop();

                foreach (var d in Directory.EnumerateDirectories(folder, "*", options))
                    pending.Push(d);

                foreach (var file in Directory.EnumerateFiles(folder, "*", options))
                {
                    if (IsIgnored(Path.GetFileName(file)))
                        continue;

                    var info = new FileInfo(file);

                    // An empty file is left alone.
                    if (info.Length == 0)
                        continue;

                    // Where it is inside the folder.
                    var rel = Path.GetRelativePath(s.root, file);

                    local[rel] = new(rel, info.Length, info.LastWriteTimeUtc.Ticks);
                }
            }
        }

        /// <summary>The sum of a computer file now, or null while it cannot be read.</summary>
        private string? Sum(string rel)
        {
            if (sums.TryGetValue(rel, out var cached))
                return cached;

            try
            {
                using var f = new FileStream(Full(rel), FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);

                return sums[rel] = Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
            }
            catch (IOException)
            {
                // A failed read is cached as null for the rest of the pass, so the file isn't
                // tried again until the next pass.
                return sums[rel] = null;
            }
            catch (UnauthorizedAccessException)
            {
                return sums[rel] = null;
            }
        }

        /// <summary>The live stat of a computer location, null when nothing is there now.</summary>
        private LocalFile? Look(string rel)
        {
            var info = new FileInfo(Full(rel));

            return info.Exists ? new(rel, info.Length, info.LastWriteTimeUtc.Ticks) : null;
        }

        /// <summary>The storage folder, with '/' separators, and the name a computer location is filed under.</summary>
        private static (string Folder, string Name) Label(string rel) =>
        ((Path.GetDirectoryName(rel) ?? "").Replace('\\', '/'),
            Path.GetFileName(rel));

        /// <summary>
        /// The computer folder a storage folder goes into: each part trimmed, empty and dot
        /// parts dropped, the rest made safe as a name.
        /// </summary>
        private static string LocalFolder(string folder) => Path.Combine(
            folder.Split('/', '\\')
                  .Select(static p => p.Trim())
                  .Where(static p => p is not ("" or "." or ".."))
                  .Select(SafeNames.FileName)
                  .ToArray());

        /// <summary>Where a storage file is put here, first free place, the file's own spelling kept.</summary>
        private IEnumerable<string> PathsFor(CloudFile r, string? self = null)
        {
            var folder = LocalFolder(r.Folder);

            foreach (var name in SafeNames.Candidates(s.root, folder, SafeNames.FileName(r.Name), r.NodeId))
            {
                var rel = Path.Combine(folder, name);

                // The entry's own current location ends the list, so it is never passed over for a
                // later spelling.
                if (self is not null && rel.Equals(self, StringComparison.OrdinalIgnoreCase))
                {
                    yield return rel;
                    break;
                }

                if (!taken.Contains(rel))
                    yield return rel;
            }
        }

        private bool Free(string rel) =>
            !local.ContainsKey(rel) && !File.Exists(Full(rel)) && !Directory.Exists(Full(rel));

        private void Block(PassState why, DateTimeOffset until)
        {
            blocked ??= why;
            blockedUntil ??= until;
        }

        /// <summary>Follows a file moved on the computer by moving it in the storage too, keeping what is known about it.</summary>
        private async Task<bool> MovedHere(SyncState.Entry e, LocalFile f)
        {
            var (folder, name) = Label(f.Path);

            if (!await s.api.Rename(e.Node, name, folder, ct))
                return false;

            CloudFile? cloud = await s.api.Node(e.Node, ct);

            if (cloud is not null)
                remote[e.Node] = cloud;

            e.Path = f.Path;
            e.Size = f.Size;
            e.Mtime = f.Mtime;
            e.RemoteFolder = cloud?.Folder ?? folder;
            e.RemoteName = cloud?.Name ?? name;
            e.KeptInCloud = false;

            taken.Add(f.Path);

            Save();

            Did("Перенесён на диске, в облаке тоже", f.Path, e.Node);

            return true;
        }

        /// <summary>What to do about a file that is already remembered.</summary>
        private async Task Known(SyncState.Entry e)
        {
            // A node missing from the full listing is asked for on its own before it is treated as
            // gone.
            if (!remote.TryGetValue(e.Node, out var r) && (r = await s.api.Node(e.Node, ct)) is not null)
                remote[e.Node] = r;

            local.TryGetValue(e.Path, out var l);

            // Kept in the storage only: forgotten once gone there too, taken again once back here.
            if (e.KeptInCloud)
            {
                if (l is null)
                {
                    if (r is null)
                    {
                        state.Entries.Remove(e.Node);

                        Save();
                    }

                    return;
                }

                e.KeptInCloud = false;

                Save();
            }

            // Gone in the storage before: taken again once it is back there, forgotten once gone here too.
            if (e.GoneInCloud)
            {
                if (r is not null)
                {
                    e.GoneInCloud = false;

                    Save();
                }
                else
                {
                    if (l is null)
                    {
                        state.Entries.Remove(e.Node);

                        Save();
                    }

                    return;
                }
            }

            if (r is null)
            {
                if (l is null)
                {
                    state.Entries.Remove(e.Node);

                    Save();

                    return;
                }

                // Unchanged here while gone in the storage: the file is kept here and marked, so
                // it is not uploaded again unasked.
                if (Same(l, e))
                {
                    e.GoneInCloud = true;

                    Save();

                    Did("Удалён в облаке, остался на компьютере", e.Path, e.Node);
                }
                else
                {
                    // Another file, another mind: this one is new where it is.
                    state.Entries.Remove(e.Node);
                    Save();

                    taken.Remove(e.Path);
                    fresh.Add(l);
                }

                return;
            }

            // Same content as another version of itself is recorded silently instead of being taken again.
            if (r.VersionId != e.Version && r.Sha256 == e.Sha)
            {
                e.Version = r.VersionId;

                Save();
            }

            var newer = r.Sha256 != e.Sha;

            if (l is null)
            {
                if (newer)
                    downloads.Add((r, e.Path, null));
                else
                    toCloudTrash.Add(e);

                return;
            }

            var changed = false;

            if (!Same(l, e))
            {
                if (!Settled(l))
                {
                    waiting++;

                    return;
                }

                var localSum = Sum(l.Path);

                if (localSum is null)
                {
                    waiting++;

                    return;
                }

                if (localSum == e.Sha)
                {
                    // Back to what was copied: recorded silently, nothing goes anywhere.
                    e.Size = l.Size;
                    e.Mtime = l.Mtime;

                    Save();
                }
                else
                    changed = true;
            }

            // Changed in both places since the last pass: when both now hold the same content,
            // it is only recorded.
            if (changed && newer)
            {
                // Both sides changed to the same bytes, so there is nothing to copy either way.
                if (Sum(l.Path) == r.Sha256)
                {
                    e.Version = r.VersionId;
                    e.Sha = r.Sha256;
                    e.Size = l.Size;
                    e.Mtime = l.Mtime;

                    Save();

                    return;
                }

                // Kept aside with its name, and the storage's version is taken under the original one.
                var conflict = ConflictPath(e.Path);

                // The local edit is moved aside first, so the storage version can come down under
                // the original name.
                File.Move(Full(e.Path), Full(conflict));

                local.Remove(e.Path);

                var kept = Look(conflict)!;

                local[conflict] = kept;
                taken.Add(conflict);
                // The set-aside copy goes into the fresh list, so it is uploaded as a new file
                // later in this pass.
                fresh.Add(kept);

                downloads.Add((r, e.Path, null));

                Did("Изменён и тут, и в облаке: сохранены обе копии", conflict);

                return;
            }

            // Renamed or moved in the storage: the file here follows.
            if (r.Folder != e.RemoteFolder || r.Name != e.RemoteName)
            {
                // A different spelling that got the folder first keeps it and is not matched again.
                var rel = PathsFor(r, e.Path).First(p => p.Equals(e.Path, StringComparison.OrdinalIgnoreCase) || Free(p));

                // An ordinal compare, so a change in case alone still renames the file here.
                if (!rel.Equals(e.Path, StringComparison.Ordinal))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Full(rel))!);
                    File.Move(Full(e.Path), Full(rel));

                    local.Remove(e.Path);
                    local[rel] = l = l with { Path = rel };
                    taken.Add(rel);

                    Did("Переименован в облаке, тут тоже", rel, e.Node);
                }

                e.Path = rel;
                e.RemoteFolder = r.Folder;
                e.RemoteName = r.Name;

                Save();
            }

            // A local change wins over a rename-only change in the storage. A plain newer version
            // is fetched over the recorded copy.
            if (changed)
                Queue(l, e.Node);
            else if (newer)
                downloads.Add((r, e.Path, e));
        }

        /// <summary>A computer name for a set-aside copy: "(конфликт)", then "(конфликт 2)", "(конфликт 3)", …</summary>
        private string ConflictPath(string rel)
        {
            var folder = Path.GetDirectoryName(rel) ?? "";
            var name = Path.GetFileNameWithoutExtension(rel);
            var ext = Path.GetExtension(rel);

            for (var i = 1; ; i++)
            {
                var joined = Path.Combine(folder, $"{name} (конфликт{(i > 1 ? $" {i}" : "")}){ext}");

                if (!taken.Contains(joined) && Free(joined))
                    return joined;
            }
        }

        /// <summary>A file this computer did not remember: either of it already, or new for it.</summary>
        private void NewInCloud(CloudFile r)
        {
            foreach (var rel in PathsFor(r))
            {
                if (local.TryGetValue(rel, out var same))
                {
                    // Identical already, not transferred again.
                    if (same.Size == r.Size && Settled(same) && Sum(rel) == r.Sha256 && fresh.Remove(same))
                    {
                        state.Entries[r.NodeId] = new()
                        {
                            Node = r.NodeId, Version = r.VersionId, Path = rel,
                            Sha = r.Sha256, Size = same.Size, Mtime = same.Mtime, RemoteFolder = r.Folder, RemoteName = r.Name,
                        };

                        taken.Add(rel);

                        Save();

                        return;
                    }

                    continue;
                }

                // A place that is occupied on disk but wasn't scanned, such as a hidden file or a
                // folder, is skipped.
                if (!Free(rel))
                    continue;

                taken.Add(rel);
                downloads.Add((r, rel, null));

                return;
            }
        }

        /// <summary>A computer file the storage did not know about.</summary>
        private void NewHere(LocalFile f)
        {
            // A failing upload is counted as failed. A path held back for lack of storage space
            // only waits.
            if (Waits("u:" + f.Path))
            {
                failed++;

                return;
            }

            if (Waits("full:" + f.Path))
            {
                waiting++;

                return;
            }

            if (!Settled(f))
            {
                waiting++;

                return;
            }

            Queue(f, null);
        }

        private void Queue(LocalFile f, Guid? target)
        {
            // Once the storage reported it is full, no more uploads are queued this pass.
            if (cloudFull || Waits("u:" + f.Path) || Waits("full:" + f.Path))
            {
                waiting++;

                return;
            }

            var sha = Sum(f.Path);

            if (sha is null)
            {
                waiting++;

                return;
            }

            var (folder, name) = Label(f.Path);

            // A fresh key for each queued upload.
            state.Uploads.Add(new()
            {
                Path = f.Path, Key = Guid.NewGuid().ToString(), Target = target,
                Sha = sha, Size = f.Size, Mtime = f.Mtime, Folder = folder, Name = name,
            });

            taken.Add(f.Path);

            Save();
        }

        /// <summary>
        /// Applies the removals: too many at once are held until confirmed; otherwise files gone
        /// from this computer are marked so in the storage, and files to recycle go to the
        /// Recycle Bin here.
        /// </summary>
        private async Task Removals()
        {
            // Only a "keep" answer that comes without a confirm turns this pass's storage removals
            // into kept entries. If both flags are set, the confirm wins.
            if (s.KeepInCloud && !s.ConfirmDeletes)
            {
                s.KeepInCloud = false;

                foreach (var node in toCloudTrash)
                {
                    // Answered by keeping them in the storage: recorded as kept there, nothing is removed.
                    node.KeptInCloud = true;

                    Did("Убран с диска, оставлен в облаке", node.Path, node.Node);
                }

                if (toCloudTrash.Count > 0)
                    Save();

                toCloudTrash.Clear();
            }

            var many = toCloudTrash.Count + toRecycle.Count;

            // Both limits must be passed. With 40 entries, 11 removals are held, since 11 is more
            // than 10 and more than 40 × 0.25.
            bool Hold(int n) => n > HoldAbove && n > state.Entries.Count * HoldShare;

            // Removals made on this computer are held from 20 on, whatever their share. All
            // removals together are held when above 10 and above a quarter of all entries. For
            // example, 30 out of 100 entries is held, while 12 out of 100 is not.
            if ((toCloudTrash.Count >= HoldHereFrom || Hold(many)) && !s.ConfirmDeletes)
            {
                held = many;
                heldHere = toCloudTrash.Count;

                return;
            }

            // Both answers are used up by this pass. The next batch of removals is judged afresh.
            s.ConfirmDeletes = false;
            s.KeepInCloud = false;

            foreach (var e in toCloudTrash)
            {
                await s.api.MarkOnPc(e.Node, ct);

                state.Entries.Remove(e.Node);

                Save();

                Did("Файл ушёл с компьютера, в облаке в разделе «На ПК»", e.Path);
            }

            foreach (var e in toRecycle)
                await Guard("r:" + e.Node, e.Path, () =>
                {
                    var f = Look(e.Path);

                    // Changed since copied: the next pass sees this computer's own newer copy.
                    if (f is null || !Same(f, e))
                        return Task.CompletedTask;

                    // A false return means nothing was recycled. Throwing lets the guard record
                    // the failure and back off the entry.
                    if (!s.recycle(Full(e.Path)))
                        throw new IOException("the Recycle Bin did not take the file");

                    state.Entries.Remove(e.Node);

                    Save();

                    Did("Удалён в облаке, тут в Корзине Windows", e.Path);

                    return Task.CompletedTask;
                });
        }

        /// <summary>Downloads in size order, recording each file as soon as it is safely in place.</summary>
        private async Task Downloads()
        {
            var total = downloads.Count;
            var done = 0;

            // Smallest first, so more files fit within an allowance or cap before a stop.
            foreach (var (r, rel, existing) in downloads.OrderBy(d => d.Remote.Size))
            {
                var n = done++;

                // After a block, the remaining downloads only count as waiting until the blocked
                // time passes.
                if (blocked is not null)
                {
                    waiting++;

                    continue;
                }

                await Guard("d:" + r.VersionId, rel, async () =>
                {
                    try
                    {
                        await Fetch(r, rel, existing, n, total);

                        fetched++;
                    }
                    catch (FileGone)
                    {
                        // Gone in the storage meanwhile, so the version found next time is the truth.
                    }
                    catch (StorageCapReached)
                    {
                        // Daily cap reached, so the next hour is the soonest that can change.
                        var retry = s.now() + CapRetry;
                        var reset = NextUtcDay();

                        Block(PassState.CapReached, retry < reset ? retry : reset);

                        waiting++;
                    }
                    catch (AllowanceUsed)
                    {
                        // The next UTC day has a fresh allowance, so that is the soonest this can change.
                        Block(PassState.AllowanceUsed, NextUtcDay());

                        waiting++;
                    }
                    catch (StorageRefused)
                    {
                        Block(PassState.StorageRefused, s.now() + CapRetry);

                        waiting++;
                    }
                });
            }
        }

        /// <summary>The next UTC midnight, with five minutes to spare.</summary>
        private DateTimeOffset NextUtcDay()
        {
            var t = s.now().UtcDateTime;

            // Midnight UTC plus five minutes. At 23:10 UTC that is 00:05 UTC the next day.
            return new DateTimeOffset(t.Date.AddDays(1), TimeSpan.Zero).AddMinutes(5);
        }

        private string Today => s.now().UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        private async Task Fetch(CloudFile r, string rel, SyncState.Entry? old, int done, int total)
        {
            // The part file is named after the version, so an interrupted download of the same
            // version picks up where it stopped. A newer version starts a fresh file.
            var part = Path.Combine(s.Parts, r.VersionId.ToString("N") + ".part");

            try
            {
                await Download(r, part, done, total);
            }
            catch (BadFile)
            {
                // A bad download deletes its part file, so the next attempt starts from zero.
                File.Delete(part);

                throw;
            }

            // Whatever was fetched is checked before it is allowed to replace anything here.
            if (await FileSum(part) != r.Sha256)
            {
                File.Delete(part);

                throw new BadFile("the sum differs");
            }

            var to = Full(rel);

            Directory.CreateDirectory(Path.GetDirectoryName(to)!);

            if (old is not null)
            {
                var here = Look(rel);

                // Changed here since it was last copied: this version is not put over it.
                if (here is not null && !Same(here, old))
                    throw new ChangedMeanwhile();

                // Overwriting is allowed only for a known entry. A new file uses the plain move,
                // which throws rather than replace something that appeared at that location.
                File.Move(part, to, true);
            }
            else
                File.Move(part, to);

            var l = Look(rel)!;

            local[rel] = l;

            state.Entries[r.NodeId] = new()
            {
                Node = r.NodeId,
                Version = r.VersionId,
                Path = rel,
                Sha = r.Sha256,
                Size = l.Size,
                Mtime = l.Mtime,
                RemoteFolder = r.Folder,
                RemoteName = r.Name,
            };

            Save();

            Did(old is null ? "Скачан" : "Новая версия из облака", rel, r.NodeId);
        }

        /// <summary>Downloads a file into a temporary file, counting what is spent against the day's allowance.</summary>
        private async Task Download(CloudFile r, string part, int done, int total)
        {
            var spentNow = 0L;
            var day = Today;

            // What an earlier attempt already fetched.
            var have = File.Exists(part) ? new FileInfo(part).Length : 0;

            try
            {
                var refused = 0;

                while (true)
                {
                    // A fresh link each round.
                    var link = await s.api.Link(r.VersionId, ct)
                        ?? throw new FileGone();

                    // The link must describe exactly this version.
                    if (link.Size != r.Size || !string.Equals(link.Sha256, r.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new BadFile("the link describes another file");

                    // Measured again each round, because a refused attempt may have grown the part
                    // file.
                    have = File.Exists(part) ? new FileInfo(part).Length : 0;

                    // The rest of the file must fit while the reserve stays free.
                    if (s.freeSpace(s.root) < r.Size - have + Reserve)
                        throw new DiskIsLow();

                    try
                    {
                        await s.downloader.Get(link.Url, part, r.Size, () =>
                        {
                            // A file still fetching across midnight gets the next day's own allowance.
                            if (Today != day)
                            {
                                // The bytes from before midnight are booked to the day they were
                                // fetched on, so the new day starts from its own stored count.
                                Spend(day, spentNow);

                                day = Today;
                                spentNow = 0;
                            }

                            // Bytes still allowed today: the allowance, minus what earlier fetches
                            // spent today, minus this fetch so far. With an allowance of 1,000 and
                            // 600 spent, 400 are left. A zero allowance means no limit, so there
                            // is no ceiling.
                            return s.dailyAllowance > 0 ? s.dailyAllowance - state.Spent.GetValueOrDefault(day) - spentNow : long.MaxValue;
                        }, n =>
                        {
                            spentNow += n;
                            have += n;

                            s.Moved?.Invoke(new(done, total, r.Name, have, r.Size, false));
                        }, ct);

                        return;
                    }
                    catch (StorageRefused) when (refused == 0)
                    {
                        // Tried once more through a new link.
                    }

                    refused++;
                }
            }
            finally
            {
                // Runs on every exit, including a failure or a cancel, so partial bytes still
                // count against the day.
                Spend(day, spentNow);
            }
        }

        /// <summary>Records downloaded bytes against the UTC day, so a cap reset does not restart the count.</summary>
        private void Spend(string day, long bytes)
        {
            if (bytes <= 0)
                return;

            state.Spent[day] = state.Spent.GetValueOrDefault(day) + bytes;

            // Days before this one would never be asked for again.
            foreach (var d in state.Spent.Keys.Where(d => string.CompareOrdinal(d, day) < 0).ToList())
                state.Spent.Remove(d);

            Save();
        }

        private static async Task<string> FileSum(string path)
        {
            await using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous);

            var hash = await SHA256.HashDataAsync(f);

            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>Uploads every finished file, then asks the storage to file it.</summary>
        private async Task Uploads()
        {
            foreach (var u in state.Uploads.ToList())
            {
                if (blocked == PassState.StorageRefused)
                {
                    waiting++;

                    continue;
                }

                await Guard("u:" + u.Path, u.Path, () => Send(u));
            }
        }

        private async Task SendParts(SyncState.Upload u, UploadAnswer a)
        {
            var id = u.Id!.Value;
            var etags = new Dictionary<int, string>();
            var parts = Enumerable.Range(1, a.PartCount).ToArray();
            var sentBytes = 0L;

            // Links are asked for a hundred parts at a time.
            foreach (var chunk in parts.Chunk(100))
            {
                var (got, links) = await s.api.PartLinks(id, chunk, ct);

                foreach (var (n, tag) in got)
                    etags[n] = tag;

                foreach (var part in chunk)
                {
                    // Parts are numbered from 1. The last part takes what is left: with a part
                    // size of 8 and a 20-byte file, part 3 starts at 16 with length 4.
                    var offset = (part - 1) * a.PartSize;
                    var length = (int)Math.Min(a.PartSize, u.Size - offset);

                    // Sent before: its tag is already there, no need to read it back.
                    if (etags.ContainsKey(part))
                    {
                        sentBytes += length;

                        continue;
                    }

                    // The file must still be as it was when queued.
                    var now = Look(u.Path);

                    // The size or time changed since the file was queued, so the parts already
                    // sent would belong to different bytes.
                    if (now is null || now.Size != u.Size || now.Mtime != u.Mtime)
                        throw new ChangedMeanwhile();

                    etags[part] = await s.sender.Put(links[part], Full(u.Path), offset, length, ct);

                    sentBytes += length;

                    s.Moved?.Invoke(new(sent, sent + 1, u.Name, sentBytes, u.Size, true));
                }
            }

            // The part tags are handed over in part order.
            await s.api.Complete(id, etags.OrderBy(p => p.Key).Select(p => (p.Key, p.Value)).ToArray(), ct);
        }

        /// <summary>Records a file the storage has finished taking.</summary>
        private async Task Finish(SyncState.Upload u, UploadAnswer a)
        {
            if (a.NodeId is not { } node)
                throw new InvalidDataException("no node");

            var cloud = await s.api.Node(node, ct);

            if (cloud is not null)
                remote[node] = cloud;

            state.Entries[node] = new()
            {
                Node = node,
                Version = a.VersionId ?? cloud?.VersionId ?? Guid.Empty,
                Path = u.Path,
                Sha = u.Sha,
                Size = u.Size,
                Mtime = u.Mtime,
                RemoteFolder = cloud?.Folder ?? u.Folder,
                RemoteName = cloud?.Name ?? u.Name,
            };

            state.Uploads.Remove(u);

            Save();

            sent++;
            Did(u.Target is null ? "Отправлен в облако" : "Новая версия отправлена в облако", u.Path, node);
        }
    }
}
