using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenmeRix;

/// <summary>Sunucu yayınını kullanıcı bilgisayarına kurar: gerekli parçaları indirir, SHA-256 ile
/// bütünlük kontrolü, paket içindeki dosyaların kurulum klasörüne çıkarılması, eski sürümün
/// arındırılması. Yayın sunucusunda yalnız imzalı manifest + şifreli parçalar dağıtılır; imzasız
/// manifestle kurulum yapılmaz.</summary>
internal sealed partial class Kurulum
{
    /// <summary>Varsayılan indirme adresi.
    /// "DALROVO_KUR_TABAN" ortam değişkeniyle ezilebilir.</summary>
    const string Cdn = "https://indir.oyun-dagitim.example/";

    const string KurYol = "kur/";

    /// <summary>Parça başına toplam deneme (ilk + 4 yeniden).</summary>
    const int Deneme = 5;

    static readonly TimeSpan Takilma = TimeSpan.FromSeconds(45);

    static readonly HttpClient Http;

    static Kurulum()
    {
        // One shared client is used for every request. The 20 minute timeout covers each chunk's
        // whole body download.
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromMinutes(20) };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("JalbeVo-Launcher/0.3");
    }

    public string Sonuc { get; private set; } = "";
    public string? Ek { get; private set; }

    public event Action<KurBildirim>? Ilerleme;

    /// <summary>
    /// Results are reported through Sonuc and Ek; the bool return only says success or failure.
    /// </summary>
    public async Task<bool> KurAsync(CancellationToken iptal)
    {
        try
        {
            Bildir("baglan");
            var taban = await UlasilabilirTaban(iptal);
            if (taban is null) return Bitti("ag", false);

            Bildir("bilgi");
            var man = await ManifestAl(taban, iptal);
            if (man is null || man.parcalar.Count == 0) return Bitti("bilgi", false);
            // Kurulu sürümün manifesti.
            var kuruluMan = DurumOku<KurManifest>(Yollar.KuruluManifest);

            var durum = DurumOku<IlerlemeDurum>(Yollar.Ilerleme);
            // Aynı sürüm, parça içeriği değişmemiş:
            // tamamlanan parçalar tekrar indirilmez → iptal edilen kurulum kaldığı yerden dönebilir.
            var kuruluDosya = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (kuruluMan is not null)
                foreach (var d in kuruluMan.parcalar.SelectMany(p => p.dosyalar))
                    kuruluDosya[d.yol] = d.sha256;

            // Completed chunk hashes are reused only when the progress file is for this same
            // version. Otherwise every chunk is judged again against the installed manifest.
            var tamamlanan = durum is not null && durum.surum == man.surum
                ? new HashSet<string>(durum.tamam, StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // İndirmeye aday YALNIZ kurulu manifestin sha'sıyla eşleşmeyen (YENİ/DEĞİŞEN)
            // dosyaları içeren parçalar.
            var parcalar = man.parcalar
                .Where(p => !tamamlanan.Contains(p.sha256)
                         && p.dosyalar.Any(d => !kuruluDosya.TryGetValue(d.yol, out var eski) || !eski.Equals(d.sha256, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            // The early "guncel" exit needs all three conditions. If the game is missing or the
            // version file disagrees, the code goes on with a possibly empty list so the records
            // below get rewritten.
            if (parcalar.Count == 0 && OyunBaslat.Kurulu && Yollar.KuruluSurum() == man.surum)
                return Bitti("guncel", true);

            var yeni = durum is null || durum.surum != man.surum ? new IlerlemeDurum { surum = man.surum } : durum;
            // The progress record is written before any download so an interrupted run can resume
            // against this version.
            DurumYaz(Yollar.Ilerleme, yeni);

            // ParcalariKur signals failure by throwing, and the handlers below turn that into a
            // result code.
            if (!await ParcalariKur(taban, parcalar, yeni, iptal)) return false;

            // Eski manifestte olup yeninde OLMAYAN dosyalar silinir.
            YetimTemizle(kuruluMan, man);

            // Order matters. If the process stops after this write, the next run finds nothing to
            // download but a stale version file. It then skips "guncel" and repeats these steps.
            DurumYaz(Yollar.KuruluManifest, man);
            File.Delete(Yollar.Ilerleme);
            await File.WriteAllTextAsync(Yollar.SurumDosya, man.surum, iptal);
            Yollar.Log("kurulum tamam: sürüm " + man.surum);

            OyunIkonu.Uygula();
            // Success also needs OyunBaslat.Kurulu after unpacking; otherwise the result is
            // "dosya".
            return OyunBaslat.Kurulu ? Bitti("tamam", true) : Bitti("dosya", false);
        }
        catch (OperationCanceledException) when (iptal.IsCancellationRequested)
        {
            return Bitti("iptal", false);
        }
        catch (Exception e)
        {
            Yollar.Log("kurulum hatası: " + e);
            return HataBitti(e);
        }
    }

    /// <summary>Bütünlük denetimi: kurulu her dosya manifestteki SHA-256 ile yeniden sınanır;
    /// eşleşmeyen PARÇA sunucudan yeniden kurulur. İndirme yalnız bozuk parçalar için yapılır.</summary>
    public async Task<bool> OnarAsync(CancellationToken iptal)
    {
        try
        {
            var man = DurumOku<KurManifest>(Yollar.KuruluManifest);
            if (man is null) return Bitti("kayit", false);

            Bildir("denetle");
            var bozukParca = new List<Parca>();
            // The floor of 1 keeps Yuzde from dividing by zero when the manifest lists no bytes.
            var toplam = Math.Max(1L, man.parcalar.Sum(p => p.dosyalar.Sum(d => d.boy)));
            long gozden = 0;
            foreach (var p in man.parcalar)
            {
                var hatali = false;
                foreach (var d in p.dosyalar)
                {
                    iptal.ThrowIfCancellationRequested();
                    if (!hatali) hatali = !DosyaSaglam(d); // bozuk parçanın kalan dosyalarının özetine hiç bakılmaz
                    gozden += d.boy;
                    Bildir("denetle", Yuzde(gozden, toplam));
                }
                if (hatali) bozukParca.Add(p);
            }

            if (bozukParca.Count == 0) return Bitti("saglam", true);

            Bildir("onar");
            var taban = await UlasilabilirTaban(iptal);
            if (taban is null) return Bitti("ag", false);
            // Repair passes no progress record, so an interrupted repair starts over.
            if (!await ParcalariKur(taban, bozukParca, null, iptal)) return false;
            await File.WriteAllTextAsync(Yollar.SurumDosya, man.surum, iptal);
            Yollar.Log($"onar: {bozukParca.Count} parça yenilendi");
            OyunIkonu.Uygula();
            return Bitti("onarildi", true);
        }
        catch (OperationCanceledException) when (iptal.IsCancellationRequested)
        {
            return Bitti("iptal", false);
        }
        catch (Exception e)
        {
            Yollar.Log("onar hatası: " + e);
            return HataBitti(e);
        }
    }

    /// <summary>Kurulu dosya manifestteki özetle uyuyor mu? Eksik ya da baytı değişmiş
    /// dosya bozuk sayılır.</summary>
    static bool DosyaSaglam(Dosya d)
    {
        var yol = Path.Combine(Yollar.GizliKok, d.yol.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(yol)) return false;
        try
        {
            // FileShare.ReadWrite lets files that another process holds open still be hashed. Any
            // read error counts as corrupt.
            using var fs = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, FileOptions.SequentialScan);
            var ham = SHA256.HashData(fs);
            return HashEsit(ham, d.sha256) || OyunIkonu.Esdeger(d.sha256, Convert.ToHexString(ham));
        }
        catch { return false; }
    }

    /// <summary>Oyun klasörünü ve kurulum kayıtlarını siler. Oyun zaten kapalı olmalı.
    /// Silinemezse false döner.</summary>
    public bool Kaldir()
    {
        try
        {
            if (Directory.Exists(Yollar.OyunKok)) Directory.Delete(Yollar.OyunKok, recursive: true);
            foreach (var p in new[] { Yollar.KuruluManifest, Yollar.Ilerleme })
                if (File.Exists(p)) File.Delete(p);
            Yollar.Log("oyun kaldırıldı: " + Yollar.OyunKok);
            return true;
        }
        catch (Exception e)
        {
            Yollar.Log("kaldırma hatası: " + e);
            return false;
        }
    }

    async Task<bool> ParcalariKur(string taban, List<Parca> parcalar, IlerlemeDurum? durum, CancellationToken iptal)
    {
        // Progress is measured in encrypted chunk bytes, not unpacked file sizes.
        var toplam = Math.Max(1L, parcalar.Sum(p => p.boySifre));
        long inen = 0;
        Directory.CreateDirectory(Yollar.GizliKok);
        Yollar.Log($"kurulacak: {parcalar.Count} parça, {Mb(toplam)}");
        foreach (var p in parcalar)
        {
            iptal.ThrowIfCancellationRequested();
            // Per-chunk progress is based on a copy of the running total. With chunks of 40 MB and
            // 60 MB, 30 MB into the second one shows (40+30)*100/100 = 70%.
            var onceki = inen;
            await ParcaKur(taban, p, g => Bildir("indir", Yuzde(onceki + g, toplam), onceki + g, toplam), iptal);
            Bellek.Bosalt(); // büyük ham parçalar hiçbir zaman işlem belleğinde kalmasın
            inen += p.boySifre;
            // A chunk is marked done only after it is fully unpacked, so a resume never skips a
            // half-written chunk.
            if (durum is not null)
            {
                durum.tamam.Add(p.sha256);
                DurumYaz(Yollar.Ilerleme, durum);
            }
            Bildir("indir", Yuzde(inen, toplam), inen, toplam);
        }
        return true;
    }

    /// <summary>Parçayı indirir, özetini doğrular (tutmazsa önbelleği atlayarak bir kez daha
    /// indirir), şifresini çözer ve dosyalarını kurulum klasörüne açar.</summary>
    static async Task ParcaKur(string taban, Parca p, Action<long> ilerleBytes, CancellationToken iptal)
    {
        var sifreli = await ParcaIndir(taban, p, ilerleBytes, iptal, "");
        if (!HashEsit(SHA256.HashData(sifreli), p.sha256)) // CDN önbelleğinden çıkan bayt için yeniden
        {
            Yollar.Log("parça özeti tutmadı, baştan indiriliyor: " + p.ad);
            // The changing query string makes the second request miss any cached copy. A second
            // mismatch throws, and the install ends as "genel".
            sifreli = await ParcaIndir(taban, p, ilerleBytes, iptal, "?t=" + DateTime.UtcNow.Ticks);
            if (!HashEsit(SHA256.HashData(sifreli), p.sha256))
                throw new InvalidDataException("parça bütünlüğü bozuk: " + p.ad);
        }
        // Malformed base64 in nonce or tag throws FormatException here.
        Paket.Coz(sifreli, Convert.FromBase64String(p.nonce), Convert.FromBase64String(p.tag));
        Paket.DosyalariAc(sifreli, yol => Path.Combine(Yollar.GizliKok, yol.Replace('/', Path.DirectorySeparatorChar)), iptal);
    }

    /// <summary>Yalnız eski kurulu manifestte olup yeni manifestte olmayan dosyalar silinir.
    /// Kurulu manifest yoksa silinecek yetim yoktur: bilinmeyen yollara dokunulmaz.</summary>
    static void YetimTemizle(KurManifest? eski, KurManifest yeni)
    {
        if (eski is null) return;
        // Paths are compared ignoring case, so a file whose name only changed case is kept.
        var yeniYollar = new HashSet<string>(yeni.parcalar.SelectMany(p => p.dosyalar.Select(d => d.yol)), StringComparer.OrdinalIgnoreCase);
        foreach (var d in eski.parcalar.SelectMany(p => p.dosyalar))
        {
            if (yeniYollar.Contains(d.yol)) continue;
            try
            {
                var yol = Path.Combine(Yollar.GizliKok, d.yol.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(yol)) { File.Delete(yol); Yollar.Log("yetim silindi: " + d.yol); }
            }
            catch (Exception e) { Yollar.Log("yetim silinemedi " + d.yol + ": " + e.Message); } // kullanıcıya ayrıca gösterilmez; kurulum yine de tamam
        }
    }

    async Task<KurManifest?> ManifestAl(string taban, CancellationToken iptal)
    {
        try
        {
            var manB = await Http.GetByteArrayAsync(taban + KurYol + "manifest.json", iptal);
            // İmzasız manifest = olası bozuk/yarım yayın: imzasız kurulum ASLA yapılmaz.
            byte[] sigB;
            try { sigB = await Http.GetByteArrayAsync(taban + KurYol + "manifest.sig", iptal); }
            catch { iptal.ThrowIfCancellationRequested(); Yollar.Log("manifest.sig yok → imzasız kurulum reddedildi"); return null; }
            // The signature is checked over the raw downloaded bytes before any JSON parsing.
            // Every failure path returns null, which KurAsync reports as "bilgi"; a caller cancel is
            // rethrown and ends as "iptal".
            if (!Imza.Dogrula(manB, sigB))
            {
                Yollar.Log("manifest imzası GEÇERSİZ → reddedildi (kurcalama/rollback)");
                return null;
            }
            return JsonSerializer.Deserialize<KurManifest>(manB);
        }
        catch (Exception e)
        {
            iptal.ThrowIfCancellationRequested();
            Yollar.Log("manifest alınamadı: " + e.Message);
            return null;
        }
    }

    /// <summary>İndirme tabanına en çok üç kez ulaşmayı dener; yanıt veren tabanı döndürür.
    /// "DALROVO_KUR_TABAN" ortam değişkeni doluysa varsayılan adres yerine o kullanılır.</summary>
    async Task<string?> UlasilabilirTaban(CancellationToken iptal)
    {
        var el = Environment.GetEnvironmentVariable("DALROVO_KUR_TABAN");
        var t = el is { Length: > 0 } ? (el.EndsWith('/') ? el : el + "/") : Cdn;
        for (var deneme = 1; ; deneme++)
        {
            try
            {
                // Each attempt has its own 15 second limit, linked to the caller's token.
                using var sure = CancellationTokenSource.CreateLinkedTokenSource(iptal);
                sure.CancelAfter(TimeSpan.FromSeconds(15));
                using var yanit = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Head, t + KurYol + "manifest.json"), HttpCompletionOption.ResponseHeadersRead, sure.Token);
                if (yanit.IsSuccessStatusCode) return t;
                Yollar.Log($"indirme sunucusu {(int)yanit.StatusCode} döndü: {t}");
            }
            catch (Exception e)
            {
                // A caller cancel is rethrown. A per-attempt timeout only counts as a failed
                // attempt.
                iptal.ThrowIfCancellationRequested();
                Yollar.Log($"indirme sunucusuna ulaşılamadı ({deneme}. deneme) {t}: {e.Message}");
            }
            if (deneme >= 3) return null;
            // Waits 1 s, then 2 s, between the three attempts.
            await Task.Delay(TimeSpan.FromSeconds(deneme), iptal);
        }
    }

    static T? DurumOku<T>(string yol) where T : class
    {
        // A missing or unreadable file gives null, which callers treat as no saved state.
        try { return File.Exists(yol) ? JsonSerializer.Deserialize<T>(File.ReadAllText(yol)) : null; }
        catch { return null; }
    }

    static void DurumYaz(string yol, object o)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
            // A failed write is only logged. Resume then falls back to whatever was written last.
            File.WriteAllText(yol, JsonSerializer.Serialize(o));
        }
        catch (Exception e) { Yollar.Log("durum yazılamadı " + yol + ": " + e.Message); }
    }

    static bool HashEsit(byte[] ham, string hex) => Convert.ToHexString(ham).Equals(hex, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, a=50 and b=200 gives 25. A value of b at or below 0 is treated as 1, and the
    /// result always stays within 0–100.
    /// </summary>
    static int Yuzde(long a, long b) => (int)Math.Clamp(a * 100 / Math.Max(1L, b), 0, 100);
    static string Mb(long b) => (b / 1048576.0).ToString("0.0") + " MB";

    void Bildir(string kod, int yuzde = -1, long inen = 0, long toplam = 0) => Ilerleme?.Invoke(new KurBildirim(kod, yuzde, inen, toplam));

    bool Bitti(string kod, bool tamam, string? ek = null) { Sonuc = kod; Ek = ek; return tamam; }

    /// <summary>Ağ kaynaklı hatalar "ag", diğerleri hata iletisiyle "genel" sonucuyla biter.</summary>
    bool HataBitti(Exception e) => e is HttpRequestException or HttpIOException or TaskCanceledException ? Bitti("ag", false) : Bitti("genel", false, e.Message);
}
