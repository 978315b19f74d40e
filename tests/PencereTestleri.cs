/*
 * Drives the launcher's window end to end by playing the page's side through the WebView2 stub.
 * The tests write JSON lines to the process's standard input and read JSON lines back from its
 * standard output. Incoming messages go into the _gelen queue. Bekle moves them into _hepsi in
 * arrival order until one matches, so later assertions can look at everything received so far. The
 * constructor packages the game first. Dispose kills the launcher and any game started from its
 * log.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace RenmeRix.Tests;

/// <summary>Pencere: yerleşik exe Xvfb altında açılır; WebView2 vekili sayfanın yerine standart
/// girdi ve çıktıdan satır satır JSON konuşur.</summary>
public class PencereTestleri : IDisposable
{
    readonly Ortam _o = new();
    Process? _p;
    readonly BlockingCollection<JsonElement> _gelen = new();
    readonly List<JsonElement> _hepsi = new();

    public PencereTestleri() => _o.Paketle();

    void Ac()
    {
        // Standard input is redirected so that Gonder can act as the page.
        _p = Yardim.Baslat(_o.Degiskenler, true);
        _p.OutputDataReceived += (_, e) =>
        {
            // Only lines starting with "{" are page messages, so the stub's own "sayfa:" lines are
            // skipped. Clone makes each element independent of its parsed document.
            if (e.Data?.StartsWith("{") == true) _gelen.Add(JsonDocument.Parse(e.Data).RootElement.Clone());
        };
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
        // The page's first message announces that it is ready.
        Gonder("{\"cmd\":\"hazir\"}");
    }

    void Gonder(string json) => _p!.StandardInput.WriteLine(json);

    /// <summary>Koşula uyan ilk iletiyi bekler; arada gelenler de _hepsi'ne eklenir.</summary>
    JsonElement Bekle(string tip, Func<JsonElement, bool>? kosul = null, int sn = 60)
    {
        var son = DateTime.UtcNow.AddSeconds(sn);
        // The time left is clamped at zero. TryTake waits forever on -1 and throws on any other
        // negative value, so an expired deadline becomes a single non-blocking try.
        while (_gelen.TryTake(out var m, Math.Max(0, (int)(son - DateTime.UtcNow).TotalMilliseconds)))
        {
            _hepsi.Add(m);
            if (m.GetProperty("tip").GetString() == tip && (kosul == null || kosul(m))) return m;
        }
        throw new TimeoutException(tip + " gelmedi; gelenler: " + string.Join(" ", _hepsi));
    }

    static Func<JsonElement, bool> Durum(string d) => m => m.GetProperty("durum").GetString() == d;

    /// <summary>
    /// Returns "" when no game log exists. SingleOrDefault throws if there is more than one.
    /// </summary>
    string OyunGunlugu() => Directory.GetFiles(Path.Combine(_o.Kok, "launcher", "logs"), "oyun-*.log").SingleOrDefault() ?? "";

    public void Dispose()
    {
        try { _p?.Kill(); } catch { }
        // Oyun vekili launcher'dan bağımsız yaşar: günlükteki pid'den kapatılır.
        var log = Path.Combine(_o.Kok, "launcher", "logs", "launcher.log");
        if (File.Exists(log))
            foreach (var satir in File.ReadAllLines(log).Where(l => l.Contains("oyun başlatıldı")))
                try { Process.GetProcessById(int.Parse(satir.Split(new[] { "(pid ", ")" }, StringSplitOptions.None)[1])).Kill(); } catch { }
        _o.Dispose();
    }

    [Fact]
    public void Pencere_HazirKurOynaKapat()
    {
        // The server serves Cikti, so this file answers DALROVO_NOT_URL.
        File.WriteAllText(Path.Combine(_o.Cikti, "notlar.json"), "{\"notlar\":[\"Yeni harita\"]}");
        Ac();
        Assert.Equal(JsonValueKind.Null, Bekle("durum", Durum("kurulu-degil")).GetProperty("surum").ValueKind);
        // _hepsi holds only the messages read up to the matched durum, so a "cizim" with a
        // positive fps must have arrived before it.
        Assert.Contains(_hepsi, m => m.GetProperty("tip").GetString() == "cizim" && m.GetProperty("fps").GetInt32() > 0);
        Assert.Contains("Yeni harita", Bekle("notlar").GetProperty("veri").GetString());

        Gonder("{\"cmd\":\"kur\"}");
        Bekle("ilerleme", m => m.GetProperty("kod").GetString() == "indir");
        Assert.Equal("1.0", Bekle("durum", Durum("kurulu")).GetProperty("surum").GetString());

        Gonder("{\"cmd\":\"oyna\",\"x\":0.5,\"y\":0.5,\"dil\":\"tr\"}");
        Bekle("isik");
        Bekle("durum", Durum("acik"));
        var log = OyunGunlugu();
        // The game stub writes its command line into the file named after -logFile, which pins the
        // argument order.
        Assert.Contains($"komut: --cos-noupdate -monitor 1 -logFile {log} --cos-lang tr", File.ReadAllText(log));

        Gonder("{\"cmd\":\"kapat\"}");
        Assert.True(_p!.WaitForExit(30_000));
        Assert.DoesNotContain(_hepsi, m => m.GetProperty("tip").GetString() == "hata");
    }

    [Fact]
    public void Pencere_BakimdaOyunBaslamaz()
    {
        _o.Kur();
        File.WriteAllText(Path.Combine(_o.Cikti, "durum.json"), "{\"bakim\": true}");
        Ac();
        Bekle("durum", Durum("bakim"));
        Gonder("{\"cmd\":\"oyna\",\"dil\":\"tr\"}");
        Bekle("durum", Durum("bakim"));
        // The pause gives a wrongly started game time to write its log. No log and no "isik"
        // message means it never launched.
        Thread.Sleep(2000);
        Assert.Equal("", OyunGunlugu());
        Assert.DoesNotContain(_hepsi, m => m.GetProperty("tip").GetString() == "isik");
    }

    [Fact]
    public void Pencere_OtokurKurmayaBaslar_IptalYarimBirakirHataGostermez()
    {
        _o.Degiskenler["DALROVO_OTOKUR"] = "1";
        var istendi = new ManualResetEventSlim();
        _o.Sunucu.Ozel = c =>
        {
            if (!c.Request.Url.AbsolutePath.EndsWith(".bin")) return false;
            // Yavaş sunucu: başlıklar gelir, gövde hiç gelmez.
            c.Response.ContentLength64 = 1_000_000;
            c.Response.OutputStream.Write(new byte[1], 0, 1);
            c.Response.OutputStream.Flush();
            istendi.Set();
            Thread.Sleep(60_000);
            return true;
        };
        Ac();
        Bekle("durum", Durum("kurulu-degil"));
        Bekle("durum", Durum("kuruluyor"));
        Assert.True(istendi.Wait(60_000));
        Gonder("{\"cmd\":\"iptal\"}");
        Bekle("durum", Durum("yarim"), 15);
        Thread.Sleep(1000);
        while (_gelen.TryTake(out var m)) _hepsi.Add(m);
        Assert.DoesNotContain(_hepsi, m => m.GetProperty("tip").GetString() == "hata");
    }
}
