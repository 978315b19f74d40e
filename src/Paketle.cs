/*
 * Packs a game folder for the launcher. Files are read in sorted order and passed through
 * OyunIkonu.Duzelt, then grouped until a size target is reached. Each group becomes an encrypted
 * p####.bin part through Paket. Every part and file is recorded in a KurManifest, whose serialized
 * bytes are written and then signed with the key named by an environment variable.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RenmeRix;

/// <summary>
/// Oyun klasörünü kur/*.bin (AES-GCM ile şifreli parçalar) ve kur/manifest.json (+ manifest.sig) olarak paketler.
///
///   --paketle &lt;oyunKok&gt; &lt;ciktiDizin&gt; &lt;surum&gt; [parcaMB=48]
///
/// Manifest her parçayı, içindeki her dosyayı ve sürüm numarasını verir; imza
/// DALROVO_IMZA_OZEL ile atılır, imzasız manifest launcher'da reddedilir.
/// </summary>
static class Paketle
{
    /// <summary>Konsoldan çağrıldıysa çıktı o konsola gitsin.</summary>
    [System.Runtime.InteropServices.DllImport("kernel32")]
    static extern bool AttachConsole(int pid);

    public static int Calistir(string[] a)
    {
        // Attaches to the parent process console so that Console output appears when the tool is
        // run from a command prompt.
        AttachConsole(-1);
        try { return Yap(a); }
        catch (Exception ex) { Console.Error.WriteLine("PAKETLEME HATASI: " + ex); return 1; }
    }

    static int Yap(string[] a)
    {
        // Exit codes are 2 for bad usage or a missing game root, 1 for any thrown exception, and 0
        // on success.
        if (a.Length < 4) { Console.WriteLine("kullanım: --paketle <oyunKok> <ciktiDir> <surum> [parcaMB=48]"); return 2; }
        string oyunKok = Path.GetFullPath(a[1]), cikti = Path.GetFullPath(a[2]), surum = a[3];
        // A missing or non-numeric fifth argument falls back to 48, which gives a target of 48 ×
        // 1024 × 1024 = 50331648 bytes.
        int parcaMB = a.Length > 4 && int.TryParse(a[4], out var p) ? p : 48;
        long parcaHedef = parcaMB * 1024L * 1024;

        if (!Directory.Exists(oyunKok)) { Console.Error.WriteLine("oyun kök yok: " + oyunKok); return 2; }
        var kur = Path.Combine(cikti, "kur");
        Directory.CreateDirectory(kur);
        foreach (var x in Directory.GetFiles(kur, "*.bin")) File.Delete(x);   // önceki paketlemeden kalan parçalar

        var tumDosyalar = Directory.GetFiles(oyunKok, "*", SearchOption.AllDirectories);
        Array.Sort(tumDosyalar, StringComparer.OrdinalIgnoreCase);   // deterministik paket — aynı oyun aynı özetleri verir
        Console.WriteLine($"paketleniyor: {tumDosyalar.Length} dosya, {oyunKok} → {kur} (sürüm {surum}, ~{parcaMB}MB/parça)");

        var man = new KurManifest { surum = surum, olusturma = DateTime.UtcNow.ToString("o") };
        var kova = new List<(string goreceli, byte[] icerik)>();
        long kovaBoy = 0; int no = 0;

        void Flush()
        {
            if (kova.Count == 0) return;
            // Parts are numbered from 1 in the order they are created: p0001.bin, p0002.bin and so
            // on.
            var ad = $"p{++no:0000}.bin";
            var bu = new Parca { ad = ad };
            foreach (var (g, icerik) in kova)
                bu.dosyalar.Add(new Dosya { yol = g, boy = icerik.Length, sha256 = Hex(SHA256.HashData(icerik)) });
            var govde = Paket.GovdeYap(kova);
            var paket = Paket.Sifrele(govde, out var nonce, out var tag);
            File.WriteAllBytes(Path.Combine(kur, ad), paket);
            bu.boySifre = paket.Length;
            bu.sha256 = Hex(SHA256.HashData(paket));   // şifreli parçanın özeti
            bu.nonce = Convert.ToBase64String(nonce);
            bu.tag = Convert.ToBase64String(tag);
            man.parcalar.Add(bu);
            man.toplamBoySifre += paket.Length;
            Console.WriteLine($"  {ad}: {kova.Count} dosya, açık {kovaBoy / 1024}KB → şifreli {paket.Length / 1024}KB");
            kova.Clear(); kovaBoy = 0;
        }

        foreach (var yol in tumDosyalar)
        {
            var icerik = OyunIkonu.Duzelt(File.ReadAllBytes(yol));
            // Göreceli yol '/' ayraçlı — manifest platforma göre değişmez.
            var gor = "game/" + Path.GetRelativePath(oyunKok, yol).Replace('\\', '/');
            kova.Add((gor, icerik));
            kovaBoy += icerik.Length; man.toplamBoyAcik += icerik.Length;
            // The target is checked after a file is added, so a part can exceed it by up to one
            // file. With a 48 MB target, files of 30 MB and 25 MB close a 55 MB part.
            if (kovaBoy >= parcaHedef) Flush();
        }
        Flush();   // kalan

        var opt = new JsonSerializerOptions { WriteIndented = true };
        var manBayt = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(man, opt));
        File.WriteAllBytes(Path.Combine(kur, "manifest.json"), manBayt);
        // The signature is made over the exact bytes written to manifest.json, so the file must
        // not be serialized again after signing.
        var imza = Imza.Imzala(manBayt, Environment.GetEnvironmentVariable("DALROVO_IMZA_OZEL"));
        var imzaYol = Path.Combine(kur, "manifest.sig");
        // Without a signature, any older manifest.sig is removed so it never sits beside a new
        // manifest.
        if (imza != null) { File.WriteAllBytes(imzaYol, imza); Console.WriteLine("imzalandı → manifest.sig"); }
        else { File.Delete(imzaYol); Console.WriteLine("⚠ İMZASIZ (DALROVO_IMZA_OZEL yok/dosya yok) — launcher bunu REDDEDER"); }
        Console.WriteLine($"tamam: {man.parcalar.Count} parça, açık {man.toplamBoyAcik / 1024}KB, şifreli {man.toplamBoySifre / 1024}KB");
        return 0;
    }

    static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
}
