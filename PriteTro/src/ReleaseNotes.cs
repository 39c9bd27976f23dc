using System.Net.Http.Json;
using System.Text.Json;

namespace PriteTro;

/// <summary>The program's release history, as the site publishes it beside changes.html.</summary>
public static class ReleaseNotes
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <param name="Date">As the site writes it.</param>
    /// <param name="Note">A remark under the list, if any.</param>
    public sealed record Release(Version Version, string Date, IReadOnlyList<string> Added, string? Note);

    /// <summary>The releases in the site's order, newest first.</summary>
    public static async Task<IReadOnlyList<Release>> Load(Uri server) =>
        await Http.GetFromJsonAsync<List<Release>>(new Uri(server, "changes.json"), Json) ?? [];

    /// <summary>The highest release above <paramref name="current"/>, or null when this one is the newest.</summary>
    public static Release? Newer(IEnumerable<Release> releases, Version current) =>
        releases.Where(r => r.Version > current).MaxBy(r => r.Version);
}
