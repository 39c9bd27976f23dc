namespace PriteTro;

/// <summary>
/// Runs a pass again and again: each time the pass asked for (<see cref="PassResult.Next"/>), five
/// minutes when it asked for none, or at once when woken.
/// </summary>
public sealed class Runner(Func<CancellationToken, Task<PassResult>> pass)
{
    private static readonly TimeSpan Idle = TimeSpan.FromMinutes(5);

    /// <summary>At most one wake-up is kept, however often it is asked for during a pass.</summary>
    private readonly SemaphoreSlim wake = new(0, 1);

    public event Action? Started;

    public event Action<PassResult>? Ended;

    /// <summary>Ends when <paramref name="ct"/> is cancelled.</summary>
    public async Task Run(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Started?.Invoke();
            var result = await pass(ct);
            Ended?.Invoke(result);

            var wait = result.Next is { } next ? next - DateTimeOffset.UtcNow : Idle;
            try
            {
                await wake.WaitAsync(wait > TimeSpan.Zero ? wait : TimeSpan.Zero, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
        }
    }

    /// <summary>Starts the next pass now, or right after the one running.</summary>
    public void WakeNow()
    {
        try { wake.Release(); }
        catch (SemaphoreFullException) { }
    }
}
