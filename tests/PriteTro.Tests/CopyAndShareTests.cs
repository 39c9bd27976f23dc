/*
 * Checks FolderCopy, which puts chosen local folders into the cloud under a computer's folder, and
 * the CloudApi calls for space, profile, avatar and share links. Each test gets its own test cloud
 * and two temporary folders: home, given to FolderCopy as its home, and pictures, the only folder
 * it copies. The clock field is the time FolderCopy reads, so a test moves time by changing it. A
 * Between handler inside a PartSender makes storage requests fail, or lets them pass, whenever a
 * test chooses.
 */
using System.Net;
using System.Text;
using CloudStub;

namespace PriteTro.Tests;

public sealed class CopyAndShareTests : IAsyncLifetime
{
    private readonly string home = Directory.CreateTempSubdirectory("pritetro-home-").FullName;
    private readonly string pictures = Directory.CreateTempSubdirectory("pritetro-pictures-").FullName;
    private Stand stand = null!;
    private DateTimeOffset clock = DateTimeOffset.UtcNow;

    public async Task InitializeAsync() => stand = await Stand.Start();

    public async Task DisposeAsync()
    {
        await stand.DisposeAsync();
        Directory.Delete(home, true);
        Directory.Delete(pictures, true);
    }

    /// <summary>
    /// Builds a FolderCopy for computer PC1 that copies only the pictures folder, named Изображения
    /// in the cloud.
    /// </summary>
    private FolderCopy Copy(CloudApi api, PartSender? sender = null) =>
        new(api, sender ?? new PartSender(), home, "PC1", () => [new CopyFolder(pictures, "Изображения")], [], () => clock, TimeSpan.Zero);

    [Fact]
    public async Task AChosenFolderIsCopiedAndAChangeBecomesANewVersion()
    {
        // A part size of 4 bytes splits the 9-byte file into parts of 4, 4 and 1 bytes.
        stand.Cloud.PartSize = 4;
        Directory.CreateDirectory(Path.Combine(pictures, "2026"));
        File.WriteAllText(Path.Combine(pictures, "2026", "sea.jpg"), "sea bytes");
        var copy = Copy(await stand.SignIn());

        var r = await copy.Pass(default);
        Assert.Equal((PassState.Done, 1), (r.State, r.Sent));
        var sent = Assert.Single(stand.Cloud.Files(stand.Seed));
        // The cloud folder joins the computer's folder, the copied folder's cloud name and the
        // subfolder 2026.
        Assert.Equal(("Компьютер PC1/Изображения/2026", "sea.jpg", "sea bytes"), (sent.Folder, sent.Name, Encoding.UTF8.GetString(sent.Bytes)));

        File.WriteAllText(Path.Combine(pictures, "2026", "sea.jpg"), "another sea");
        Assert.Equal(1, (await copy.Pass(default)).Sent);
        var changed = Assert.Single(stand.Cloud.Files(stand.Seed));
        // The changed file keeps its node, so the edit becomes a new version of the same cloud
        // file, not a second file.
        Assert.Equal((sent.Node, "another sea"), (changed.Node, Encoding.UTF8.GetString(changed.Bytes)));

        // Unchanged files are not sent again.
        Assert.Equal(0, (await copy.Pass(default)).Sent);
    }

    [Fact]
    public async Task AFullCloudHoldsTheFile()
    {
        var small = stand.Cloud.AddAccount("small@example.com", "+10000000001", "small-pass", "Вера", "", limit: 5);
        File.WriteAllText(Path.Combine(pictures, "big.jpg"), "more than five bytes");
        var copy = Copy(await stand.SignIn("small@example.com", "small-pass"));

        // The second pass must still report CloudFull, and nothing may reach the cloud meanwhile.
        Assert.Equal(PassState.CloudFull, (await copy.Pass(default)).State);
        Assert.Equal(PassState.CloudFull, (await copy.Pass(default)).State);
        Assert.Equal((0, 1), copy.Count);
        Assert.Empty(stand.Cloud.Files(small.Id));

        // Space freed meanwhile is used when the pass retries, an hour on.
        small.Limit = null;
        clock = clock.AddHours(1);
        Assert.Equal(1, (await copy.Pass(default)).Sent);
    }

    [Fact]
    public async Task AnUploadTheCloudDroppedIsBegunAgainUnderANewKey()
    {
        var api = await stand.SignIn();
        Guid? dropped = null;
        // The storage fails the first part, and the cloud drops the upload meanwhile.
        var copy = Copy(api, new PartSender(new Between(rq =>
        {
            // Only the first storage request fails. The upload id is read from the second-to-last
            // segment of its URI, so the test can abort that upload in the cloud.
            if (dropped is not null) return null;
            dropped = Guid.Parse(rq.RequestUri!.Segments[^2].TrimEnd('/'));
            return new(HttpStatusCode.ServiceUnavailable);
        })));
        File.WriteAllText(Path.Combine(pictures, "sea.jpg"), "sea bytes");
        // A 503 from the storage makes the pass report Offline rather than count the file as
        // failed.
        Assert.Equal(PassState.Offline, (await copy.Pass(default)).State);

        // Once the cloud has dropped the upload, the next pass has to start a new one. A single
        // cloud file holding the full bytes shows that it did.
        await api.Abort(dropped!.Value, default);
        Assert.Equal(1, (await copy.Pass(default)).Sent);
        Assert.Equal("sea bytes", Encoding.UTF8.GetString(Assert.Single(stand.Cloud.Files(stand.Seed)).Bytes));
    }

    [Fact]
    public async Task AQueuedFileThatWasOnlyTouchedIsSent()
    {
        var offline = true;
        // While offline is true, every storage request gets 503.
        var copy = Copy(await stand.SignIn(), new PartSender(new Between(_ => offline ? new(HttpStatusCode.ServiceUnavailable) : null)));
        var sea = Path.Combine(pictures, "sea.jpg");
        File.WriteAllText(sea, "sea bytes");
        Assert.Equal(PassState.Offline, (await copy.Pass(default)).State);

        offline = false;
        // Only the write time changes, moved a minute back, and the bytes stay the same. The file
        // still queued from the failed pass must be sent all the same.
        File.SetLastWriteTimeUtc(sea, DateTime.UtcNow.AddMinutes(-1));
        Assert.Equal(1, (await copy.Pass(default)).Sent);
    }

    [Fact]
    public async Task SpaceProfileAndAvatar()
    {
        var api = await stand.SignIn();
        // Puts a 1,500-byte file straight into the cloud, so Space must count it as used.
        stand.Cloud.Put(stand.Seed, "", "a.bin", new byte[1500]);

        var space = await api.Space(default);
        Assert.Equal((1500L, 10_000_000_000L, "Базовый"), (space.Used, space.Limit, space.Plan));

        var me = await api.Profile(default);
        Assert.Equal(("Анна Петрова", "АП"), (me.Shown, me.Initials));
        // The avatar must be a JPEG, whose data begins with the bytes FF D8.
        Assert.Equal([0xFF, 0xD8], (await api.Avatar(default))![..2]);
    }

    [Fact]
    public async Task AFileAndAnAlbumAreSharedByLink()
    {
        var api = await stand.SignIn();
        var a = stand.Cloud.Put(stand.Seed, "", "a.txt", "first"u8.ToArray());
        var b = stand.Cloud.Put(stand.Seed, "", "b.txt", "second"u8.ToArray());
        using var web = new HttpClient();

        // A link for seven days must expire more than six days from now, and fetching it must
        // return the file's bytes.
        var (one, expires) = await api.Share(a, 7, default);
        Assert.True(expires > DateTimeOffset.UtcNow.AddDays(6));
        Assert.Equal("first", await web.GetStringAsync(one));

        // An album shared with no lifetime has no expiry, and its page lists the file names one
        // per line.
        var (album, never) = await api.ShareAlbum([a, b], " Отпуск ", null, default);
        Assert.Null(never);
        Assert.Equal("a.txt\nb.txt", await web.GetStringAsync(album));

        // Sharing a file that is in the trash must fail with 404.
        stand.Cloud.Trash(b);
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => api.Share(b, null, default))).Status);
    }
}
