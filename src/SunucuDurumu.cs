/*
 * Asks a status URL whether the server is in maintenance and turns the answer into true, false, or
 * null for unknown.
 */
using System.Text.Json;

namespace RenmeRix;

/// <summary>Sunucu bakımda mı? null = bilinmiyor.</summary>
static class SunucuDurumu
{
    public static async Task<bool?> BakimdaMi()
    {
        try
        {
            // The timestamp query value and the no-cache header keep a cached copy from being
            // returned.
            using var istek = new HttpRequestMessage(HttpMethod.Get, Adres + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            istek.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using var yanit = await Http.SendAsync(istek);
            if (yanit.StatusCode == System.Net.HttpStatusCode.NotFound) return false;  // durum dosyası yoksa bakım yok
            if (!yanit.IsSuccessStatusCode) return null;  // bilinmiyor
            using var doc = JsonDocument.Parse(await yanit.Content.ReadAsStringAsync());
            // Only an object with a boolean bakim property gives a definite answer; any other
            // shape gives null.
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty("bakim", out var v)
                        ? v.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null }
                        : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// A non-empty DALROVO_DURUM_URL replaces the built-in address.
    /// </summary>
    static readonly string Adres = Environment.GetEnvironmentVariable("DALROVO_DURUM_URL") is { Length: > 0 } u
        ? u
        : "https://durum-sunucusu.example/durum.json";

    static HttpClient Olustur()
    {
        // A timeout surfaces as cancellation, and a body over 4096 bytes fails while buffering.
        // Both are caught in BakimdaMi and give null.
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(8), MaxResponseContentBufferSize = 4_096 };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("RenmeRix");
        return h;
    }

    static readonly HttpClient Http = Olustur();
}
