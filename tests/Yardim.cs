/*
 * Provides the shared test fixtures. They find the built exe, the game stub and the signing key
 * from assembly metadata, and launch the exe under mono with a given environment. They also
 * capture its output, hash files, serve a packaged folder over loopback HTTP and build a fresh
 * folder tree for each test. Test parallelization is off for the whole assembly, so each test's
 * processes and server run alone. Ortam ties the pieces together: it copies the game stub, adds a
 * large data file, starts a Sunucu on the output folder and fills the variables that point the
 * launcher at them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenmeRix.Tests;

/// <summary>Yerleşik exe'yi kullanıcı gibi mono ile çalıştırır; oyun vekilini paketler.</summary>
static class Yardim
{
    /// <summary>
    /// First throws when the metadata key is missing, which fails the type's static initialization.
    /// </summary>
    static string Yol(string ad) => Path.GetFullPath(typeof(Yardim).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == ad).Value!);

    public static readonly string Exe = Yol("exe"), OyunVekili = Yol("oyun"), ImzaAnahtari = Yol("imza");

    public static string GeciciKlasor()
    {
        var d = Path.Combine(Path.GetTempPath(), "renmerix-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static Process Baslat(IDictionary<string, string> ortam, bool girdi, params string[] arg)
    {
        // Each argument is wrapped in double quotes, so paths with spaces stay a single argument.
        var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { Exe }.Concat(arg).Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = girdi,
        };
        // The given variables are added to the inherited environment or override it.
        foreach (var k in ortam) psi.EnvironmentVariables[k.Key] = k.Value;
        return Process.Start(psi)!;
    }

    /// <summary>Komut satırı modu: çıkış kodu ve tüm çıktı.</summary>
    public static (int kod, string cikti) Calistir(IDictionary<string, string> ortam, params string[] arg)
    {
        using var p = Baslat(ortam, false, arg);
        // Both streams are drained asynchronously before waiting, so a full pipe cannot block the
        // child.
        var cikti = p.StandardOutput.ReadToEndAsync();
        var hata = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(180_000)) { p.Kill(); throw new TimeoutException(string.Join(" ", arg)); }
        // Standard output comes first and standard error is appended after it, without
        // interleaving.
        return (p.ExitCode, cikti.Result + hata.Result);
    }

    public static string Ozet(string dosya)
    {
        using var sha = SHA256.Create();
        // This is the Base64 of SHA-256, which differs from the hex form that the manifest uses.
        return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(dosya)));
    }

    /// <summary>Klasördeki dosyalar: göreceli yol → özet.</summary>
    public static Dictionary<string, string> Dosyalar(string kok) =>
        Directory.GetFiles(kok, "*", SearchOption.AllDirectories)
            .ToDictionary(f => f.Substring(kok.Length + 1), Ozet);
}

/// <summary>Paketlenmiş klasörü 127.0.0.1'de sunan HttpListener; gelen istekleri sırayla tutar.</summary>
sealed class Sunucu : IDisposable
{
    readonly HttpListener _dinleyici = new();
    public string Taban { get; }
    public string Klasor { get; }
    public ConcurrentQueue<string> Istekler { get; } = new();
    /// <summary>İsteği kendisi yanıtladıysa true döner.</summary>
    public Func<HttpListenerContext, bool>? Ozel { get; set; }

    public Sunucu(string klasor)
    {
        Klasor = klasor;
        // Binding to port 0 gets a free port, which is released and handed to HttpListener.
        var bos = new TcpListener(IPAddress.Loopback, 0);
        bos.Start();
        var port = ((IPEndPoint)bos.LocalEndpoint).Port;
        bos.Stop();
        Taban = $"http://127.0.0.1:{port}/";
        _dinleyici.Prefixes.Add(Taban);
        _dinleyici.Start();
        _ = Task.Run(Dongu);
    }

    async Task Dongu()
    {
        while (_dinleyici.IsListening)
        {
            HttpListenerContext c;
            // GetContextAsync throws once Dispose closes the listener, and the loop then ends.
            try { c = await _dinleyici.GetContextAsync(); }
            catch { return; }
            // Each request runs on its own task, so a stalling Ozel handler does not hold up other
            // requests.
            _ = Task.Run(() => Yanitla(c));
        }
    }

    void Yanitla(HttpListenerContext c)
    {
        try
        {
            // The request is recorded before Ozel runs, so intercepted requests count too.
            // PathAndQuery keeps any ?t= query.
            Istekler.Enqueue(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery);
            if (Ozel?.Invoke(c) == true) return;
            var yol = Path.Combine(Klasor, c.Request.Url.AbsolutePath.TrimStart('/'));
            if (!File.Exists(yol)) { c.Response.StatusCode = 404; c.Response.Close(); return; }
            var veri = File.ReadAllBytes(yol);
            c.Response.ContentLength64 = veri.Length;
            // A HEAD request gets only the length header.
            if (c.Request.HttpMethod != "HEAD") c.Response.OutputStream.Write(veri, 0, veri.Length);
            c.Response.Close();
        }
        catch { }
    }

    /// <summary>
    /// This is an ordinal prefix match, so "GET /kur/p0001.bin" also counts the "?t=" retries.
    /// </summary>
    public int Sayi(string yolBasi) => Istekler.Count(i => i.StartsWith(yolBasi, StringComparison.Ordinal));

    public void Dispose() { try { _dinleyici.Close(); } catch { } }
}

/// <summary>Bir denemenin dünyası: iki parçalık oyun klasörü, paketlenmiş çıktı, sunucu ve
/// DALROVO_GIZLI_KOK olarak boş bir kök.</summary>
sealed class Ortam : IDisposable
{
    public string Oyun { get; }
    public string Cikti { get; }
    public string Kok { get; }
    public Sunucu Sunucu { get; }
    public Dictionary<string, string> Degiskenler { get; }

    public Ortam()
    {
        // All three folders share one temporary parent, which Dispose deletes as a whole.
        var ust = Yardim.GeciciKlasor();
        Oyun = Path.Combine(ust, "oyun");
        Cikti = Path.Combine(ust, "cikti");
        Kok = Path.Combine(ust, "kok");
        foreach (var f in Directory.GetFiles(Yardim.OyunVekili, "*", SearchOption.AllDirectories))
        {
            var hedef = Path.Combine(Oyun, f.Substring(Yardim.OyunVekili.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(hedef)!);
            File.Copy(f, hedef);
        }
        // 1 MB'lık parçalarla iki parça: p0001 = BepInEx + Data, p0002 = oyun exe'si ve yanındakiler.
        var rastgele = new byte[1_100_000];
        // The fixed seed gives the same 1,100,000 bytes on every run.
        new Random(7).NextBytes(rastgele);
        Directory.CreateDirectory(Path.Combine(Oyun, "Data"));
        File.WriteAllBytes(Path.Combine(Oyun, "Data", "seviye.bin"), rastgele);
        // The server serves the packaging output, and the launcher's download base points at it.
        Sunucu = new Sunucu(Cikti);
        Degiskenler = new()
        {
            ["DALROVO_GIZLI_KOK"] = Kok,
            ["DALROVO_KUR_TABAN"] = Sunucu.Taban,
            ["DALROVO_IMZA_OZEL"] = Yardim.ImzaAnahtari,
            ["DALROVO_DURUM_URL"] = Sunucu.Taban + "durum.json",
            ["DALROVO_NOT_URL"] = Sunucu.Taban + "notlar.json",
        };
    }

    public (int kod, string cikti) Calistir(params string[] arg) => Yardim.Calistir(Degiskenler, arg);

    public void Paketle(string surum = "1.0")
    {
        var (kod, cikti) = Calistir("--paketle", Oyun, Cikti, surum, "1");
        // When packaging fails, its output becomes the assertion message.
        Assert.True(kod == 0, cikti);
    }

    public void Kur(string beklenen = "kur: TAMAM (tamam)") => Assert.Contains(beklenen, Calistir("--kur").cikti);

    public string OyunDosyasi(string goreceli) => Path.Combine(Kok, "game", goreceli);

    public void Dispose()
    {
        Sunucu.Dispose();
        // Errors during deletion are ignored.
        try { Directory.Delete(Path.GetDirectoryName(Oyun)!, true); } catch { }
    }
}
