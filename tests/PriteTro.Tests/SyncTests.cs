/*
 * Checks DiskSync, the two-way sync between one local folder and the cloud account, against a
 * fresh test cloud in each test. Sync builds a DiskSync whose clock is the clock field, with a
 * delegate that records a path in recycled and deletes that file, so tests can move time and see
 * what was removed. Cloud() reads the account's files back as path and text, leaving out files
 * marked OnPc. Node finds a file's cloud id by its name.
 */
using System.Net;
using System.Text;

namespace PriteTro.Tests;

public sealed class SyncTests : IAsyncLifetime
{
    private readonly string folder = Directory.CreateTempSubdirectory("pritetro-sync-").FullName;
    private readonly List<string> recycled = [];
    private DateTimeOffset clock = DateTimeOffset.UtcNow;
    private Stand stand = null!;
    private CloudApi api = null!;

    public async Task InitializeAsync()
    {
        stand = await Stand.Start();
        api = await stand.SignIn();
    }

    public async Task DisposeAsync()
    {
        await stand.DisposeAsync();
        Directory.Delete(folder, true);
    }

    private DiskSync Sync(CloudApi? with = null, long allowance = 0, Downloader? downloader = null, PartSender? sender = null) =>
        new(with ?? api, downloader ?? new Downloader(), sender ?? new PartSender(), folder, allowance, () => clock, _ => long.MaxValue,
            p => { recycled.Add(p); File.Delete(p); return true; }, TimeSpan.Zero);

    private string Here(string rel) => Path.Combine(folder, rel);

    private void Write(string rel, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Here(rel))!);
        File.WriteAllText(Here(rel), text);
    }

    /// <summary>
    /// Folder and name are joined with a slash, and a file at the root has an empty folder.
    /// </summary>
    private Dictionary<string, string> Cloud() => stand.Cloud.Files(stand.Seed).Where(f => !f.OnPc)
        .ToDictionary(f => f.Folder.Length == 0 ? f.Name : f.Folder + "/" + f.Name, f => Encoding.UTF8.GetString(f.Bytes));

    private Guid Node(string name) => stand.Cloud.Files(stand.Seed).Single(f => f.Name == name).Node;

    [Fact]
    public async Task FilesGoBothWaysAndRenamesAreFollowed()
    {
        stand.Cloud.Put(stand.Seed, "Фото", "from-cloud.txt", Encoding.UTF8.GetBytes("cloud bytes"));
        Write("from-here.txt", "local bytes");
        var sync = Sync();

        // One pass both fetches the cloud file into its folder and sends the local file up.
        var r = await sync.Pass(default);
        Assert.Equal(PassState.Done, r.State);
        Assert.Equal((1, 1), (r.Fetched, r.Sent));
        Assert.Equal("cloud bytes", File.ReadAllText(Here(Path.Combine("Фото", "from-cloud.txt"))));
        Assert.Equal("local bytes", Cloud()["from-here.txt"]);

        // A local move and a cloud rename in the same pass must both be followed. Afterwards the
        // cloud holds only the new local name, and the old local path is gone.
        File.Move(Here("from-here.txt"), Here("renamed-here.txt"));
        stand.Cloud.Rename(Node("from-cloud.txt"), "Архив", "renamed-there.txt");
        Assert.Equal(PassState.Done, (await sync.Pass(default)).State);

        Assert.Equal("local bytes", Cloud()["renamed-here.txt"]);
        Assert.False(Cloud().ContainsKey("from-here.txt"));
        Assert.Equal("cloud bytes", File.ReadAllText(Here(Path.Combine("Архив", "renamed-there.txt"))));
        Assert.False(File.Exists(Here(Path.Combine("Фото", "from-cloud.txt"))));
    }

    [Fact]
    public async Task AChangeOnBothSidesKeepsBothCopies()
    {
        Write("doc.txt", "first");
        var sync = Sync();
        await sync.Pass(default);

        // Writes new content under the same node while the local copy also changes. The cloud
        // version keeps the name doc.txt, and the local edit is kept as doc (конфликт).txt on both
        // sides.
        stand.Cloud.Put(stand.Seed, "", "doc.txt", Encoding.UTF8.GetBytes("changed in the cloud"), Node("doc.txt"));
        Write("doc.txt", "changed here");
        Assert.Equal(PassState.Done, (await sync.Pass(default)).State);

        Assert.Equal("changed in the cloud", File.ReadAllText(Here("doc.txt")));
        Assert.Equal("changed here", File.ReadAllText(Here("doc (конфликт).txt")));
        Assert.Equal("changed here", Cloud()["doc (конфликт).txt"]);
        Assert.Equal("changed in the cloud", Cloud()["doc.txt"]);
    }

    [Fact]
    public async Task ManyRemovalsAreHeldUntilAnswered()
    {
        for (var i = 0; i < 40; i++)
            stand.Cloud.Put(stand.Seed, "", $"f{i}.txt", Encoding.UTF8.GetBytes($"file {i}"));
        var sync = Sync();
        Assert.Equal(40, (await sync.Pass(default)).Fetched);

        for (var i = 0; i < 20; i++)
            File.Delete(Here($"f{i}.txt"));
        // Deleting 20 of the 40 files locally is held back. The pass reports ConfirmDelete with
        // Held and HeldHere both at 20, and nothing is removed.
        var held = await sync.Pass(default);
        Assert.Equal((PassState.ConfirmDelete, 20, 20), (held.State, held.Held, held.HeldHere));

        // KeepInCloud answers the hold by keeping the cloud files, so all 40 remain.
        sync.KeepInCloud = true;
        Assert.Equal(PassState.Done, (await sync.Pass(default)).State);
        Assert.Equal(40, Cloud().Count);

        for (var i = 20; i < 40; i++)
            File.Delete(Here($"f{i}.txt"));
        Assert.Equal(PassState.ConfirmDelete, (await sync.Pass(default)).State);
        // ConfirmDeletes lets the held removals go through. Twenty files are left outside OnPc,
        // and twenty are expected to be marked OnPc.
        sync.ConfirmDeletes = true;
        Assert.Equal(PassState.Done, (await sync.Pass(default)).State);
        Assert.Equal(20, Cloud().Count);
        Assert.Equal(20, stand.Cloud.Files(stand.Seed).Count(f => f.OnPc));
    }

    [Fact]
    public async Task TheDailyAllowanceAndTheStorageCapStopFetching()
    {
        // With a 10-byte allowance, the 8-byte a.txt fits, but the 9-byte b.txt would bring the
        // day to 17 bytes. So the pass stops after one file with AllowanceUsed and a Next in the
        // future.
        stand.Cloud.Put(stand.Seed, "", "a.txt", Encoding.UTF8.GetBytes("12345678"));
        stand.Cloud.Put(stand.Seed, "", "b.txt", Encoding.UTF8.GetBytes("abcdefghi"));
        var sync = Sync(allowance: 10);

        var r = await sync.Pass(default);
        Assert.Equal((PassState.AllowanceUsed, 1), (r.State, r.Fetched));
        Assert.True(r.Next > clock);
        Assert.False(File.Exists(Here("b.txt")));

        // A day later the allowance is fresh again and b.txt comes down.
        clock = clock.AddDays(1);
        r = await sync.Pass(default);
        Assert.Equal((PassState.Done, 1), (r.State, r.Fetched));
        Assert.Equal("abcdefghi", File.ReadAllText(Here("b.txt")));

        // A DownloadCap of 0 set in the cloud stops fetching with CapReached, separately from the
        // daily allowance.
        stand.Cloud.DownloadCap = 0;
        stand.Cloud.Put(stand.Seed, "", "c.txt", Encoding.UTF8.GetBytes("c"));
        Assert.Equal(PassState.CapReached, (await sync.Pass(default)).State);
    }

    [Fact]
    public async Task AFolderOfAnotherAccountIsLeftAlone()
    {
        // The folder is first synced for the seeded account. A pass signed in as another account
        // must then stop with OtherAccount and send nothing, not even the new later.txt.
        Write("mine.txt", "mine");
        await Sync().Pass(default);

        stand.Cloud.AddAccount("other@example.com", "+10000000000", "other-pass", "Борис", "", null);
        var other = await stand.SignIn("other@example.com", "other-pass");
        Write("later.txt", "later");

        Assert.Equal(PassState.OtherAccount, (await Sync(other).Pass(default)).State);
        Assert.Empty(await other.AllFiles(default));
    }

    [Fact]
    public async Task AFileGoneInTheCloudStaysAndCanBeUploadedAgain()
    {
        Write("keep.txt", "keep me");
        var sync = Sync();
        await sync.Pass(default);
        var node = Node("keep.txt");

        // A file trashed in the cloud is kept on disk and listed by GoneInCloud with its node and
        // path. UploadAgain makes the next pass send it and empties that list.
        stand.Cloud.Trash(node);
        Assert.Equal(PassState.Done, (await sync.Pass(default)).State);
        Assert.True(File.Exists(Here("keep.txt")));
        Assert.Equal([(node, "keep.txt")], sync.GoneInCloud());

        sync.UploadAgain([node]);
        Assert.Equal(1, (await sync.Pass(default)).Sent);
        Assert.Equal("keep me", Cloud()["keep.txt"]);
        Assert.Empty(sync.GoneInCloud());
    }

    [Fact]
    public async Task AFailedFileWaitsOutItsBackoff()
    {
        stand.Cloud.Put(stand.Seed, "", "lost.txt", Encoding.UTF8.GetBytes("not in the storage"));
        var asked = 0;
        // Every download gets 404, and asked counts how often the storage was reached.
        var sync = Sync(downloader: new Downloader(new Between(_ => { asked++; return new(HttpStatusCode.NotFound); })));

        // Each pass counts the file as failed, but only the first reaches the storage while the
        // backoff runs. Two hours later the file is tried again.
        for (var i = 0; i < 3; i++)
            Assert.Equal(1, (await sync.Pass(default)).Failed);
        Assert.Equal(1, asked);

        clock = clock.AddHours(2);
        await sync.Pass(default);
        Assert.Equal(2, asked);
    }

    [Fact]
    public async Task AFileHeldForAFullCloudIsTriedAgainWhenThePassRetries()
    {
        // The 5-byte limit refuses the 20-byte file with CloudFull.
        var small = stand.Cloud.AddAccount("small@example.com", "+10000000001", "small-pass", "Вера", "", limit: 5);
        var sync = Sync(await stand.SignIn("small@example.com", "small-pass"));
        Write("big.txt", "twenty bytes of text");
        Assert.Equal(PassState.CloudFull, (await sync.Pass(default)).State);

        small.Limit = null;
        Write("big.txt", "twenty bytes, edited");
        // Eleven minutes on, with the limit lifted, the retried pass sends the file's current,
        // edited bytes.
        clock = clock.AddMinutes(11);
        Assert.Equal(1, (await sync.Pass(default)).Sent);
        Assert.Equal("twenty bytes, edited", Encoding.UTF8.GetString(Assert.Single(stand.Cloud.Files(small.Id)).Bytes));
    }

    [Fact]
    public async Task AnUploadTheCloudDroppedIsBegunAgainUnderANewKey()
    {
        var puts = 0;
        // The first part changes on the way, so the cloud refuses the sum and drops the upload.
        var sync = Sync(sender: new PartSender(new Between(rq =>
        {
            // Only the first part request gets other bytes as its body, and every later request
            // passes unchanged.
            if (++puts == 1) rq.Content = new ByteArrayContent("other bytes"u8.ToArray());
            return null;
        })));
        Write("report.txt", "the report");
        // The pass counts the file as failed. Two hours later a fresh upload succeeds, and the
        // cloud holds the right text.
        Assert.Equal(1, (await sync.Pass(default)).Failed);

        clock = clock.AddHours(2);
        Assert.Equal(1, (await sync.Pass(default)).Sent);
        Assert.Equal("the report", Cloud()["report.txt"]);
    }
}
