/*
 * Fetches a JSON changelog over HTTP and returns its raw text only when the body is a JSON object
 * whose "notlar" property is a non-empty array. Every other outcome returns null, including a bad
 * status, a timeout or unparsable JSON. One HttpClient is built once and shared by all calls.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace RenmeRix;

/// <summary>Siteden sürüm-notu JSON'u çeker.</summary>
internal static class YamaNotlari
{
    /// <summary>
    /// A non-empty DALROVO_NOT_URL takes precedence, and an unset or empty variable falls back to
    /// the built-in address.
    /// </summary>
    private static readonly string Adres =
        Environment.GetEnvironmentVariable("DALROVO_NOT_URL")
        is { Length: > 0 } elle ? elle : "https://game-updates.example/changelog.json";

    private static readonly HttpClient Http = Olustur();

    private static HttpClient Olustur()
    {
        // A body larger than 256 KiB makes the request throw, which Oku turns into null.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = 256 * 1024 };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RenmeRix");
        return http;
    }

    public static async Task<string?> Oku()
    {
        try
        {
            // The seconds timestamp plus the no-cache header ask for a fresh copy on each call.
            using var istek = new HttpRequestMessage(HttpMethod.Get,
                Adres + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            istek.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var yanit = await Http.SendAsync(istek).ConfigureAwait(true);
            if (!yanit.IsSuccessStatusCode) return null;
            string metin = await yanit.Content.ReadAsStringAsync().ConfigureAwait(true);
            using var dok = JsonDocument.Parse(metin);
            var kok = dok.RootElement;
            if (kok.ValueKind != JsonValueKind.Object) return null;
            if (!kok.TryGetProperty("notlar", out var arr) ||
                arr.ValueKind != JsonValueKind.Array ||
                arr.GetArrayLength() == 0) return null;
            // The original text is returned, not the parsed document, which is disposed here, so
            // callers must parse it again.
            return metin;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or OperationCanceledException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
