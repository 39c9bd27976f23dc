/*
 * Checks client logic that needs little or no cloud: the Runner's loop of passes with its wait and
 * wake-up, picking a newer release from the server's notes, and the Russian status texts, sizes
 * and moods built from a PassResult. Result builds a PassResult with only the fields these tests
 * vary.
 */
using System.Diagnostics;

namespace PriteTro.Tests;

public sealed class AppLogicTests
{
    private static PassResult Result(PassState state, DateTimeOffset? next = null, int waiting = 0, int failed = 0) =>
        new(state, next, 0, waiting, failed);

    [Fact]
    public async Task RunnerWaitsForNextUnlessWokenAndEndsOnCancel()
    {
        using var stop = new CancellationTokenSource();
        var passes = new List<TimeSpan>();
        var clock = Stopwatch.StartNew();
        Runner? runner = null;
        // Each pass records when it ran and returns Done with a Next time, which the runner must
        // wait for before the next pass.
        runner = new Runner(ct =>
        {
            passes.Add(clock.Elapsed);
            // First a short wait that runs out, then a long one that only a wake-up ends.
            var next = passes.Count == 1 ? TimeSpan.FromMilliseconds(300) : TimeSpan.FromHours(1);
            // Cancelling inside the third pass lets Run end right after it, so exactly three
            // passes and three Ended events are expected.
            if (passes.Count == 3) stop.Cancel();
            return Task.FromResult(Result(PassState.Done, DateTimeOffset.UtcNow + next));
        });
        var ended = 0;
        runner.Ended += _ => ended++;

        var run = runner.Run(stop.Token);
        while (passes.Count < 2) await Task.Delay(20);
        // At least 250 ms of the 300 ms asked for must pass, which leaves room for timer slack.
        Assert.True(passes[1] - passes[0] >= TimeSpan.FromMilliseconds(250));

        // With Next an hour away, no third pass may start within these 200 ms; only WakeNow brings
        // it on.
        await Task.Delay(200);
        Assert.Equal(2, passes.Count);
        runner.WakeNow();
        // The ten-second limit keeps a Run that ignores cancellation from hanging the test.
        await run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((3, 3), (passes.Count, ended));
    }

    [Fact]
    public async Task ReleaseNotesComeFromTheServerAndTheNewestHigherIsOffered()
    {
        await using var stand = await Stand.Start();
        var releases = await ReleaseNotes.Load(stand.Url);

        // Notes must come newest first. Newer returns the highest version above the current one,
        // or null when the current one is already the highest.
        Assert.Equal([new Version(1, 1, 0), new Version(1, 0, 0)], releases.Select(r => r.Version));
        Assert.NotEmpty(releases[0].Added);
        Assert.Equal(new Version(1, 1, 0), ReleaseNotes.Newer(releases, new Version(1, 0, 0))?.Version);
        Assert.Null(ReleaseNotes.Newer(releases, new Version(1, 1, 0)));
    }

    [Fact]
    public void StatusTextSaysEachStateWithItsMood()
    {
        // Sizes use decimal units and a comma as the decimal mark: 700,000,000 bytes is 700 МБ,
        // and 999,600 bytes is shown as 1 МБ.
        Assert.Equal(("900 Б", "700 МБ", "1,5 ГБ"), (StatusText.Size(900), StatusText.Size(700_000_000), StatusText.Size(1_500_000_000)));
        Assert.Equal("1 МБ", StatusText.Size(999_600));

        var done = Result(PassState.Done);
        Assert.Equal(StatusText.Mood.Good, StatusText.MoodOf(done));
        Assert.Equal(StatusText.Mood.Working, StatusText.MoodOf(Result(PassState.Done, waiting: 2)));
        Assert.Equal(StatusText.Mood.Warning, StatusText.MoodOf(Result(PassState.Done, failed: 1)));
        Assert.Equal(StatusText.Mood.Warning, StatusText.MoodOf(Result(PassState.Offline)));
        Assert.Equal(StatusText.Mood.Attention, StatusText.MoodOf(Result(PassState.NeedLogin)));

        var full = StatusText.Of(Result(PassState.CloudFull), "C:", 10_000_000_000, 10_000_000_000);
        Assert.Contains("занято 10 ГБ из 10 ГБ", full);
        Assert.Contains("диске C:", StatusText.Of(Result(PassState.DiskFull), "C:", null, null));
        Assert.Contains("нужен новый вход", StatusText.Of(Result(PassState.NeedLogin), null, null, null));

        // Every PassState must give its own text for the same inputs, so a new state needs its own
        // wording.
        var texts = Enum.GetValues<PassState>().Select(s => StatusText.Of(Result(s, DateTimeOffset.UtcNow), "C:", 1, 2)).ToList();
        Assert.Equal(texts.Count, texts.Distinct().Count());

        // The label shows the free space, limit minus used: 2,000,000,000 − 500,000,000 = 1.5 GB.
        Assert.Equal("IXVERIO Cloud · свободно 1,5 ГБ", StatusText.DriveLabel(500_000_000, 2_000_000_000));
        Assert.Contains("до", StatusText.Plan("Плюс", DateTimeOffset.Now.AddDays(30), 1));
        Assert.Contains("закончился", StatusText.Plan("Плюс", DateTimeOffset.Now.AddDays(-1), 1));
    }
}
