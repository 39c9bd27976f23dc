/*
 * Copies files under user-chosen local folders into a cloud folder tree, one pass at a time. Pass
 * loads the JSON record of what was sent, and a Run walks the folders and drops records for files
 * gone from the disk. It then resumes queued uploads and compares each local file with its record
 * by size and write time, hashing only when those differ. From that it queues an upload, updates
 * the stored stamps or adopts an identical cloud file. Each change to the record is saved at once,
 * so a pass cut short keeps what it finished, and each pass returns its state and when the next
 * should run.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PriteTro;

/// <summary>
/// Copies the folders the user picks from the disk to the cloud. In the cloud they go under
/// <c>«Компьютер &lt;name&gt;» / «имя папки»</c>, one per folder, named the way the user
/// gave them.
///
/// A changed file is sent as a new version of its node; what was copied and is unchanged is
/// not sent again. A file the cloud already holds at the same place with the same contents is
/// taken on as it is.
/// </summary>
public sealed class FolderCopy
{
    /// <summary>
    /// Five-minute gap to the next pass after a normal finish, an empty folder list or an
    /// unreadable record.
    /// </summary>
    private static readonly TimeSpan Every    = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Hour-long gap after a storage-full pass, and the length of the hold put on each file the
    /// cloud refused for space.
    /// </summary>
    private static readonly TimeSpan CapRetry = TimeSpan.FromHours(1);
    /// <summary>
    /// The offline retry delay starts at 30 seconds and doubles after each network failure, capped
    /// at 15 minutes: 30 s, 1, 2, 4 and 8 minutes, then 15 rather than 16.
    /// </summary>
    private static readonly TimeSpan OfflineFirst = TimeSpan.FromSeconds(30),
                                     OfflineLast  = TimeSpan.FromMinutes(15);

    private readonly CloudApi api;
    private readonly PartSender sender;
    private readonly string statePath;
    private readonly string top;
    private readonly Func<IReadOnlyList<CopyFolder>> folders;
    private readonly string[] skip;
    private readonly Func<DateTimeOffset> now;
    private readonly TimeSpan settle;
    /// <summary>
    /// The only field that changes between passes; Pass doubles it on network loss and resets it
    /// after a pass that runs through.
    /// </summary>
    private TimeSpan offlineWait = OfflineFirst;

    public FolderCopy(CloudApi api, PartSender sender, string home,
                      string computer, Func<IReadOnlyList<CopyFolder>> folders,
                      IEnumerable<string> skip, Func<DateTimeOffset>? now = null, TimeSpan? settle = null)
    {
        this.api        = api;
        this.sender     = sender;
        statePath       = StateFile(home);
        top             = Top(computer);
        this.folders    = folders;
        // Skipped paths are stored normalized for Inside, and the home folder holding the record
        // file is always added, so the record is never copied as part of a chosen folder.
        this.skip       = skip.Select(Full).Append(Full(home)).ToArray();
        // By default the clock is UTC and a file must be unchanged for ten seconds before it is
        // sent.
        this.now        = now ?? (() => DateTimeOffset.UtcNow);
        this.settle     = settle ?? TimeSpan.FromSeconds(10);
    }

    /// <summary>The top folder all copies go under, «Компьютер &lt;name&gt;».</summary>
    public static string Top(string computer) => "Компьютер " + computer.Trim();

    public static string StateFile(string home) => Path.Combine(home, "copy.json");

    /// <summary>Files on record in the cloud, and uploads still queued.</summary>
    public (int Entries, int Pending) Count { get; private set; }

    /// <summary>
    /// Absolute form with no trailing separator, so a folder written with or without a final slash
    /// compares equal.
    /// </summary>
    private static string Full(string p) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(p));

    /// <summary>
    /// A separator is appended to both sides before the case-insensitive prefix test, so a path
    /// counts as inside itself and its ancestors but not inside a sibling sharing a prefix:
    /// C:\Docs\a is inside C:\Docs, C:\Docs2 is not.
    /// </summary>
    public static bool Inside(string path, string folder) =>
        (Full(path) + Path.DirectorySeparatorChar)
            .StartsWith(Full(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    public event Action<Progress>? Moved;

    public event Action<Activity>? Happened;

    /// <summary>
    /// Runs one pass and turns each ending into a PassResult: cancellation, a lost session and
    /// network loss return what the Run counted so far, and Count is refreshed from the record in
    /// the finally block, even when an unexpected exception escapes.
    /// </summary>
    public async Task<PassResult> Pass(CancellationToken ct)
    {
        // With no folders chosen the record is not read at all, and the pass reports Done with the
        // next one due in five minutes.
        var chosen = folders();
        if (chosen.Count == 0)
            return new PassResult(PassState.Done, now() + Every, Fetched: 0, Waiting: 0, Failed: 0);

        SyncState state;
        try
        {
            // A record that can't be read or parsed ends the pass before any file is touched, and
            // nothing is written over it.
            state = SyncState.Load(statePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Note(new PassResult(PassState.Failed, now() + Every, 0, 0, 0),
                        $"Копия папок: запись не читается: {e.GetType().Name}");
        }
        catch (Exception e) when (e is InvalidDataException or JsonException)
        {
            return Note(new PassResult(PassState.Failed, now() + Every, 0, 0, 0),
                        "Копия папок: запись повреждена, ничего не делаю");
        }

        var copy = new Run(this, state, chosen, ct);
        try
        {
            await copy.Go();
            // Only a pass that ends without an exception resets the offline delay.
            offlineWait = OfflineFirst;
            return Note(copy.Result(), "Копия папок: проход закончен");
        }
        catch (ApiException e) when (e.Status == 401)
        {
            // A 401 from any call, rethrown by Send, ends the pass as NeedLogin with no next time
            // given.
            return Note(copy.Result(PassState.NeedLogin), "Копия папок: сервер завершил сессию");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Counted as stopped only when this pass's own token was cancelled; any other
            // OperationCanceledException falls through to the later filters.
            return copy.Result(PassState.Stopped);
        }
        catch (Exception e) when (DiskSync.IsNetwork(e))
        {
            // The retry uses the current delay and only then grows it: with 4 minutes stored, this
            // failure waits 4 minutes and stores 8.
            var at = now() + offlineWait;
            offlineWait = offlineWait * 2 < OfflineLast ? offlineWait * 2 : OfflineLast;
            return Note(copy.Result(PassState.Offline, at),
                        $"Копия папок: нет связи ({DiskSync.Why(e)}), сделанное сохранено");
        }
        finally { Count = copy.Count; }
    }

    /// <summary>
    /// Logs the pass counters with the message and hands the result back unchanged, so each return
    /// can be wrapped in it.
    /// </summary>
    private PassResult Note(PassResult r, string text)
    {
        Log.Info($"{text}. Отправлено: {r.Sent}, ждут: {r.Waiting}, проверяются: {r.Checking}, не удалось: {r.Failed}");
        return r;
    }

    /// <summary>
    /// Thrown by SendParts when the file's size or write time moves during sending; Send counts it
    /// as waiting and keeps the upload queued.
    /// </summary>
    private sealed class ChangedMeanwhile : Exception;

    /// <summary>
    /// One file found by Scan, with Folder as its cloud folder path and Name as its file name; Look
    /// leaves those two empty, since it only needs size and time.
    /// </summary>
    private sealed record LocalFile(string Path, long Size, long Mtime, string Folder, string Name);

    /// <summary>
    /// Holds one pass's working set: the scan result, the folders found missing, counters for the
    /// result and a lazily fetched view of the cloud. The shared SyncState is changed in place and
    /// saved after each step.
    /// </summary>
    private sealed class Run(FolderCopy c, SyncState state, IReadOnlyList<CopyFolder> chosen, CancellationToken ct)
    {
        private readonly Dictionary<string, LocalFile> local = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> missing = [];
        private int sent, waiting, failed, checking;
        private PassState? blocked;
        private bool cloudFull, fullWaiting;

        public (int Entries, int Pending) Count => (state.Entries.Count, state.Uploads.Count);

        /// <summary>
        /// Without an explicit state, the result is blocked if that is set, else CloudFull if a
        /// file met full storage this pass, else Done. Done is due again in 5 minutes, or 30
        /// seconds while checking is above zero, and any other derived state waits an hour. An
        /// explicit state takes the given time, which may be null.
        /// </summary>
        public PassResult Result(PassState? st = null, DateTimeOffset? next = null)
        {
            var s   = st ?? blocked ?? ((cloudFull || fullWaiting) ? PassState.CloudFull : PassState.Done);
            var due = st is null
                ? (s == PassState.Done
                    ? c.now() + (checking > 0 ? TimeSpan.FromSeconds(30) : Every)
                    : c.now() + CapRetry)
                : next;
            return new PassResult(s, due, Fetched: 0, Waiting: waiting, Failed: failed,
                                  Sent: sent, Checking: checking);
        }

        private void Save() => state.Save(c.statePath);

        /// <summary>
        /// True while a hold for the key is still in force; keys are "u:" plus path for failed
        /// uploads and "full:" plus path for storage-full holds.
        /// </summary>
        private bool Waits(string key) =>
            state.Backoff.TryGetValue(key, out var w) && c.now() < w.Until;

        private void Fail(string key)
        {
            // Each failure raises the stored count by one, starting at 1, and sets the hold from
            // DiskSync.Backoff for that count, so a third failure calls it with 3.
            var n = state.Backoff.GetValueOrDefault(key)?.Count + 1 ?? 1;
            state.Backoff[key] = new(n, c.now() + DiskSync.Backoff(n));
            failed++;
            Save();
        }

        private void Did(string what, string path, Guid? node = null)
        {
            Log.Info($"{what}: {path}");
            c.Happened?.Invoke(new(c.now(), what, path, node));
        }

        /// <summary>
        /// A file counts as settled once its last write is at least settle old, so a file still
        /// being written is held back as waiting.
        /// </summary>
        private bool Settled(LocalFile l) =>
            DateTime.UtcNow - new DateTime(l.Mtime, DateTimeKind.Utc) >= c.settle;

        /// <summary>
        /// Size and write time alone decide that a file is unchanged; the hash is computed only
        /// when they differ.
        /// </summary>
        private static bool Same(LocalFile l, SyncState.Entry e) =>
            l.Size == e.Size && l.Mtime == e.Mtime;

        private static LocalFile? Look(string path)
        {
            var f = new FileInfo(path);
            return f.Exists ? new(path, f.Length, f.LastWriteTimeUtc.Ticks, "", "") : null;
        }

        public async Task Go()
        {
            // A different account makes every record, queued upload and hold meaningless, so all
            // of them are cleared and saved before scanning.
            var account = await c.api.AccountId(ct);
            if (state.Account != account)
            {
                state.Account = account;
                state.Entries.Clear();
                state.Uploads.Clear();
                state.Backoff.Clear();
                Save();
            }

            Scan();

            // A file no longer on the disk drops out of the record, unless its whole folder
            // is missing (a disk taken off).
            var gone = state.Entries.Count;
            foreach (var e in state.Entries.Values.Where(e =>
                         !local.ContainsKey(e.Path) && !missing.Any(m => Inside(e.Path, m))).ToList())
                state.Entries.Remove(e.Node);
            if (state.Entries.Count != gone)
                Save();

            // Uploads queued by earlier passes run before the comparison, so files they finish are
            // already on record and files still queued are skipped below.
            await Uploads();

            // When several records share one path, the first one found stands for it.
            var known = state.Entries.Values.GroupBy(e => e.Path, StringComparer.OrdinalIgnoreCase)
                                     .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var going = state.Uploads.Select(u => u.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var l in local.Values)
            {
                if (going.Contains(l.Path))
                    continue;

                known.TryGetValue(l.Path, out var k);
                if (k is not null && Same(l, k))
                    continue;

                // A file under a failure hold counts as failed, and one held for full storage
                // counts as waiting; once a 507 has been hit this pass, each further changed file
                // is only held.
                if (Waits("u:" + l.Path)) { failed++; continue; }
                if (Waits("full:" + l.Path)) { fullWaiting = true; waiting++; continue; }
                if (cloudFull || !Settled(l)) { waiting++; continue; }

                // A file that can't be opened for hashing is counted as waiting and tried again on
                // a later pass.
                var sum = Sum(l.Path);
                if (sum is null) { waiting++; continue; }

                if (k is not null && sum == k.Sha)    // touched, not changed
                {
                    // Only the stamps are updated, so the next pass matches the file without
                    // hashing it again.
                    k.Size = l.Size;
                    k.Mtime = l.Mtime;
                    Save();
                    continue;
                }

                // With no record yet, a file the cloud already holds at the same place with the
                // same contents is taken on as it is; otherwise the upload becomes a new version
                // of the newest one there.
                Guid? target = k?.Node;
                // The cloud listing is needed only for files with no record, and it is fetched at
                // most once per pass.
                if (k is null && (await InCloud()).TryGetValue((l.Folder, l.Name), out var here))
                {
                    var twin = here.FirstOrDefault(r => r.Sha256 == sum);
                    if (twin is not null)
                    {
                        state.Entries[twin.NodeId] = new()
                        {
                            Node = twin.NodeId, Version = twin.VersionId, Path = l.Path,
                            Sha = sum, Size = l.Size, Mtime = l.Mtime,
                            RemoteFolder = twin.Folder, RemoteName = twin.Name,
                        };
                        Save();
                        continue;
                    }
                    // Among several cloud files at the same place, the one with the latest
                    // CreatedAt becomes the target.
                    target = here.OrderByDescending(r => r.CreatedAt).First().NodeId;
                }

                // Each queued upload gets a fresh random key, and it is saved at once so a later
                // pass can resume it.
                state.Uploads.Add(new()
                {
                    Path = l.Path, Key = Guid.NewGuid().ToString(), Target = target, Sha = sum,
                    Size = l.Size, Mtime = l.Mtime, Folder = l.Folder, Name = l.Name,
                });
                Save();
            }

            // The second round sends the uploads queued just above.
            await Uploads();
        }

        private Dictionary<(string Folder, string Name), List<CloudFile>>? inCloud;

        /// <summary>The cloud's files under the top folder, fetched once per pass, by place.</summary>
        private async Task<Dictionary<(string Folder, string Name), List<CloudFile>>> InCloud()
        {
            if (inCloud is not null)
                return inCloud;
            var byPlace = StringComparer.OrdinalIgnoreCase;
            // Tuples compare their strings exactly, so a comparer that folds case on both folder
            // and name is built to match the disk's case-insensitive paths.
            inCloud = new(EqualityComparer<(string, string)>.Create(
                (a, b) => byPlace.Equals(a.Item1, b.Item1) && byPlace.Equals(a.Item2, b.Item2),
                k => HashCode.Combine(byPlace.GetHashCode(k.Item1), byPlace.GetHashCode(k.Item2))));

            // Only files whose folder DiskSync.Within places under the top folder are kept; files
            // with the same folder and name share one list.
            foreach (var f in (await c.api.AllFiles(ct)).Where(r => DiskSync.Within(r.Folder, c.top)))
            {
                if (!inCloud.TryGetValue((f.Folder, f.Name), out var list))
                    inCloud[(f.Folder, f.Name)] = list = [];
                list.Add(f);
            }

            return inCloud;
        }

        private void Scan()
        {
            // Hidden, system and temporary files and reparse points are skipped, and entries that
            // can't be accessed are passed over instead of throwing.
            var opt = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System
                                 | FileAttributes.Temporary | FileAttributes.ReparsePoint,
            };

            foreach (var folder in chosen)
            {
                if (!Directory.Exists(folder.Path)) { missing.Add(folder.Path); continue; }  // disk taken off

                var root = Full(folder.Path);
                // Depth-first walk with an explicit stack; subfolders are pushed before the files
                // of the current folder are read.
                var pending = new Stack<string>([root]);
                while (pending.Count > 0)
                {
                    var dir = pending.Pop();
                    // A skipped folder is dropped along with everything under it, since its
                    // subfolders are never pushed.
                    if (c.skip.Any(s => Inside(dir, s)))
                        continue;

                    foreach (var sub in Directory.EnumerateDirectories(dir, "*", opt))
                        pending.Push(sub);

                    // With root C:\Docs, folder C:\Docs\a\b and cloud name Docs, the cloud path is
                    // the top folder, then Docs/a/b; the root itself maps to the top folder, then
                    // Docs.
                    var rel = Path.GetRelativePath(root, dir);
                    var cloud = string.Join('/', new[] { c.top, folder.CloudName }
                        .Concat(rel == "." ? [] : rel.Split(Path.DirectorySeparatorChar)));

                    foreach (var file in Directory.EnumerateFiles(dir, "*", opt))
                    {
                        var name = Path.GetFileName(file);
                        if (DiskSync.IsIgnored(name))
                            continue;

                        var i = new FileInfo(file);
                        if (i.Length == 0)     // empty files don't count
                            continue;

                        // TryAdd keeps the first folder's entry when chosen folders overlap, so a
                        // file goes to only one cloud place.
                        local.TryAdd(file, new(file, i.Length, i.LastWriteTimeUtc.Ticks, cloud, name));
                    }
                }
            }
        }

        /// <summary>The whole file. <c>null</c> when it can't be read — worth another try later.</summary>
        private static string? Sum(string path)
        {
            try
            {
                // Read sharing only: a file another process holds open for writing can fail to
                // open, which returns null.
                using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
                // Lowercase hex SHA-256 of the whole file, the form compared with recorded and
                // cloud hashes.
                return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        private async Task Uploads()
        {
            // Iterates over a copy, since sending removes finished or failed uploads from the
            // list.
            foreach (var u in state.Uploads.ToList())
            {
                if (ct.IsCancellationRequested)
                    return;
                if (Waits($"u:{u.Path}")) { waiting++; continue; }
                if (Waits($"full:{u.Path}")) { fullWaiting = true; waiting++; continue; }

                var l = Look(u.Path);
                // Size or time differs from what was queued. If the hash still matches, the queued
                // stamps follow the file and the upload is only held back; otherwise it is dropped.
                if (l is null || l.Size != u.Size || l.Mtime != u.Mtime)
                {
                    if (Sum(u.Path) != u.Sha)
                    {
                        state.Uploads.Remove(u);     // changed since; the next pass queues it afresh
                        Save();
                        continue;
                    }
                    (u.Size, u.Mtime) = (l!.Size, l.Mtime);
                    Save();
                    waiting++;
                    continue;
                }

                await Send(u);
            }
        }

        private async Task Send(SyncState.Upload u)
        {
            try
            {
                // An upload that already has a server id is asked about first; a null answer means
                // the server no longer knows it, and a new one is started.
                var answer = u.Id is { } id ? await c.api.UploadStatus(id, ct) : null;
                if (answer is null)
                {
                    // The key of an upload the server dropped would not begin a new one.
                    if (u.Id is not null)
                        u.Key = Guid.NewGuid().ToString();
                    // The id is saved right after starting, so a pass cut off mid-send asks about
                    // the same upload next time.
                    answer = await c.api.StartUpload(u.Key, u.Name, u.Size, u.Sha, null, u.Folder, u.Target, ct);
                    u.Id = answer.Id;
                    Save();
                }

                if (answer.State is "rejected_duplicate" or "quota_exceeded")
                    throw new ApiException(507, "no space");     // the server refused it outright

                // Deduplicated means the server needs no bytes; otherwise the parts are sent and
                // the final status is taken for the record.
                if (answer.State == "deduplicated")
                    Finish(u, answer);
                else
                {
                    await SendParts(u, answer);
                    Finish(u, (await c.api.UploadStatus(u.Id!.Value, ct))!);
                }
            }
            catch (ApiException e) when (e.Status == 507)
            {
                // Marks this pass as CloudFull and holds the file, so it is not retried within the
                // hour.
                cloudFull = true;
                fullWaiting = true;
                // The full-storage hold ends when the CloudFull pass retries, an hour on.
                state.Backoff[$"full:{u.Path}"] = new(0, c.now() + CapRetry);
                Save();
            }
            catch (ApiException e) when (e.Status == 401)
            {
                throw;      // the session is over; the pass reports it
            }
            catch (ChangedMeanwhile)
            {
                waiting++;          // the file changed while being sent; tried again later
            }
            catch (Exception e) when (DiskSync.IsNetwork(e))
            {
                throw;              // no connection is not this file's fault; the pass stops
            }
            catch (Exception)
            {
                // Any other error drops the upload and holds the path; once the hold ends, a later
                // pass finds the file unrecorded and queues it afresh.
                state.Uploads.Remove(u);
                Fail($"u:{u.Path}");
            }
        }

        private async Task SendParts(SyncState.Upload u, UploadAnswer a)
        {
            // Part numbers start at 1, and links are requested 100 parts at a time; parts the
            // server reports as already held count toward progress but are not sent again.
            var id = u.Id!.Value;
            var etags = new Dictionary<int, string>();
            long bytes = 0;

            foreach (var chunk in Enumerable.Range(1, a.PartCount).Chunk(100))
            {
                var (have, links) = await c.api.PartLinks(id, chunk, ct);
                foreach (var (k, v) in have)
                    etags[k] = v;

                foreach (var i in chunk)
                {
                    // With PartSize 8 MiB and Size 20 MiB, three parts, part 3 starts at 16 MiB
                    // and is 4 MiB long.
                    var offset = (i - 1) * a.PartSize;
                    var length = (int)Math.Min(a.PartSize, u.Size - offset);

                    if (etags.ContainsKey(i)) { bytes += length; continue; }    // the server has this part already

                    // The file is checked again before each part, so a change mid-upload stops it
                    // before mixed contents go out.
                    var l = Look(u.Path);
                    if (l is null || l.Size != u.Size || l.Mtime != u.Mtime)
                        throw new ChangedMeanwhile();

                    etags[i] = await c.sender.Put(links[i], u.Path, offset, length, ct);
                    bytes += length;
                    c.Moved?.Invoke(new(sent, sent + 1, u.Name, bytes, u.Size, true));
                }
            }

            // Complete receives each part's etag in ascending part order.
            await c.api.Complete(id, etags.OrderBy(p => p.Key)
                                          .Select(p => (p.Key, p.Value)).ToList(), ct);
        }

        private void Finish(SyncState.Upload u, UploadAnswer a)
        {
            // An answer without a node fails the upload through the general catch in Send.
            var node = a.NodeId ?? throw new InvalidDataException("no node");

            // Records of this path under another node are dropped; the new node takes their place.
            foreach (var old in state.Entries.Values
                                    .Where(e => e.Path.Equals(u.Path, StringComparison.OrdinalIgnoreCase)
                                             && e.Node != node)
                                    .ToList())
                state.Entries.Remove(old.Node);

            // A missing version id is stored as Guid.Empty.
            state.Entries[node] = new()
            {
                Node = node, Version = a.VersionId ?? Guid.Empty, Path = u.Path,
                Sha = u.Sha, Size = u.Size, Mtime = u.Mtime,
                RemoteFolder = u.Folder, RemoteName = u.Name,
            };
            state.Uploads.Remove(u);
            Save();
            sent++;
            // The message tells a first copy from a new version by whether the upload had a target
            // node.
            Did(u.Target is null ? "Скопирован в облако" : "Новая версия скопирована в облако", u.Path, node);
        }
    }
}
