using System.Text.Json;

namespace PriteTro;

/// <summary>Where the refresh token of the session lives between runs.</summary>
public interface ISessionStore
{
    /// <summary>The refresh token, or null when nobody is signed in.</summary>
    string? Token { get; }

    /// <summary>The server handed out a new refresh token; the old one is spent.</summary>
    void Rotated(string token);

    void Clear();
}

/// <summary>
/// Trades the stored refresh token for a new pair. A failure of the network or the server is tried
/// again with the same operation id, so a refresh whose answer was lost is not counted as a second use
/// of the token; a refused token ends the session.
/// </summary>
public sealed class Refresher(ISessionStore store,
    Func<string, string, CancellationToken, Task<JsonElement>> post,
    Func<int, CancellationToken, Task>? pause = null)
{
    private const int Tries = 4;

    private readonly Func<int, CancellationToken, Task> pause = pause ?? Task.Delay;

    public async Task<JsonElement> Run(CancellationToken ct)
    {
        var operation = Guid.NewGuid().ToString();

        for (var attempt = 1; ; attempt++)
        {
            if (store.Token is not { } token)
            {
                store.Clear();
                throw new ApiException(401, "no_session");
            }

            try
            {
                var answer = await post(token, operation, ct);
                store.Rotated(answer.GetProperty("refreshToken").GetString()
                    ?? throw new ApiException(502, "bad_answer"));
                return answer;
            }
            catch (ApiException e) when (e.Status == 401)
            {
                store.Clear();
                throw;
            }
            catch (Exception e) when (attempt < Tries && DiskSync.IsNetwork(e) && !ct.IsCancellationRequested)
            {
                // 1 s, 2 s, 4 s between the tries.
                await this.pause(1000 << (attempt - 1), ct);
            }
        }
    }
}
