/*
 * Runs the built launcher exe in its command-line modes against the local HTTP server that Ortam
 * creates. Outcomes are judged by the exit code, the printed result line, the files under the test
 * root and the server's request log. Each test gets a fresh Ortam through the field, and Dispose
 * removes it. Most tests first call Paketle, because the server serves Cikti. Several tests then
 * damage the served part, manifest or signature to drive one particular failure path.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenmeRix.Tests;

/// <summary>--paketle, --kur, --onar, --kaldir: yerleşik exe, 127.0.0.1'deki sunucuya karşı.</summary>
public class KurulumTestleri : IDisposable
{
    readonly Ortam _o = new();

    public void Dispose() => _o.Dispose();

    /// <summary>
    /// Paketle writes the manifest, the signature and the parts here, and the server serves them
    /// under /kur/.
    /// </summary>
    string Kur => Path.Combine(_o.Cikti, "kur");

    /// <summary>Sunulan p0001.bin'in bir baytını çevirir; yeni baytları döner.</summary>
    byte[] ParcayiBoz()
    {
        var parca = Path.Combine(Kur, "p0001.bin");
        var bayt = File.ReadAllBytes(parca);
        // XOR with 0xFF changes every bit of the byte, so the part always differs from what was
        // packaged. For example, 0x3C becomes 0xC3.
        bayt[10] ^= 0xFF;
        File.WriteAllBytes(parca, bayt);
        return bayt;
    }

    [Fact]
    public void Paketle_ParcalariManifestiVeImzayiYazar_AnahtarsizImzalamaz()
    {
        _o.Paketle();
        var man = JsonNode.Parse(File.ReadAllText(Path.Combine(Kur, "manifest.json")))!;
        Assert.Equal("1.0", (string?)man["surum"]);
        var parcalar = man["parcalar"]!.AsArray();
        // The 1.1 MB seviye.bin plus the game stub's files make exactly two parts at this part
        // size.
        Assert.Equal(new[] { "p0001.bin", "p0002.bin" }, parcalar.Select(p => (string?)p!["ad"]));
        Assert.All(parcalar, p => Assert.True(File.Exists(Path.Combine(Kur, (string)p!["ad"]!))));
        var yollar = parcalar.SelectMany(p => p!["dosyalar"]!.AsArray().Select(d => (string)d!["yol"]!)).OrderBy(y => y);
        // The manifest lists paths under "game/" with forward slashes, while Dosyalar keys use the
        // platform separator. The keys are converted before the sorted lists are compared.
        Assert.Equal(Yardim.Dosyalar(_o.Oyun).Keys.Select(k => "game/" + k.Replace('\\', '/')).OrderBy(y => y), yollar);
        Assert.True(File.Exists(Path.Combine(Kur, "manifest.sig")));

        // Without the private-key variable, packaging still exits 0 but warns İMZASIZ. It must
        // also remove the manifest.sig left by the first packaging.
        _o.Degiskenler.Remove("DALROVO_IMZA_OZEL");
        var (kod, cikti) = _o.Calistir("--paketle", _o.Oyun, _o.Cikti, "1.0", "1");
        Assert.Equal(0, kod);
        Assert.Contains("İMZASIZ", cikti);
        Assert.False(File.Exists(Path.Combine(Kur, "manifest.sig")));
    }

    [Fact]
    public void Kur_PaketlenenDosyalariKurarVeSurumuYazar()
    {
        _o.Paketle();
        var (kod, cikti) = _o.Calistir("--kur");
        Assert.Equal(0, kod);
        Assert.Contains("kur: TAMAM (tamam)", cikti);
        var kurulu = Yardim.Dosyalar(Path.Combine(_o.Kok, "game"));
        Assert.Equal("1.0", File.ReadAllText(_o.OyunDosyasi(Path.Combine("BepInEx", "guncelleme-surum.txt"))));
        // Install writes this version file itself, so it is removed before the tree is compared
        // with the source folder.
        kurulu.Remove(Path.Combine("BepInEx", "guncelleme-surum.txt"));
        Assert.Equal(Yardim.Dosyalar(_o.Oyun), kurulu);
    }

    [Fact]
    public void Onar_YalnizBozukDosyaninParcasiniYenidenIndirir()
    {
        _o.Paketle();
        _o.Kur();
        var pdb = _o.OyunDosyasi("JalbeVo.pdb");
        File.WriteAllText(pdb, "bozuk");
        // Only requests after this count belong to the repair.
        var once = _o.Sunucu.Istekler.Count;

        var (kod, cikti) = _o.Calistir("--onar");

        Assert.Equal(0, kod);
        Assert.Contains("onar: TAMAM (onarildi)", cikti);
        var yeni = _o.Sunucu.Istekler.Skip(once).Where(i => i.StartsWith("GET /kur/p")).ToList();
        // The .pdb sits beside the exe in p0002, so a correct repair fetches that part alone and
        // never asks for p0001.
        Assert.Equal(new[] { "GET /kur/p0002.bin" }, yeni);
        Assert.Equal(Yardim.Ozet(Path.Combine(_o.Oyun, "JalbeVo.pdb")), Yardim.Ozet(pdb));
    }

    [Fact]
    public void Kaldir_OyunuVeKayitlariSiler()
    {
        _o.Paketle();
        _o.Kur();
        var (kod, cikti) = _o.Calistir("--kaldir");
        Assert.Equal(0, kod);
        Assert.Contains("kaldir: TAMAM", cikti);
        Assert.False(Directory.Exists(Path.Combine(_o.Kok, "game")));
        Assert.False(File.Exists(Path.Combine(_o.Kok, "launcher", "kurulu-manifest.json")));
        Assert.False(File.Exists(Path.Combine(_o.Kok, "launcher", "ilerleme.json")));
    }

    [Theory]
    [InlineData("imzasiz")]
    [InlineData("degismis")]
    public void Kur_ImzasizYaDaDegismisManifestiReddeder(string hal)
    {
        _o.Paketle();
        if (hal == "imzasiz") File.Delete(Path.Combine(Kur, "manifest.sig"));
        else File.WriteAllText(Path.Combine(Kur, "manifest.json"), File.ReadAllText(Path.Combine(Kur, "manifest.json")).Replace("\"1.0\"", "\"9.9\""));
        var (kod, cikti) = _o.Calistir("--kur");
        Assert.Equal(1, kod);
        Assert.Contains("kur: BAŞARISIZ (bilgi)", cikti);
        // A rejected manifest stops the install before the game folder is created.
        Assert.False(Directory.Exists(Path.Combine(_o.Kok, "game")));
    }

    [Fact]
    public void Kur_OzetiTutmayanParcayiSorguylaBirKezDahaIsterSonraGenel()
    {
        _o.Paketle();
        ParcayiBoz();

        var (kod, cikti) = _o.Calistir("--kur");

        Assert.Equal(1, kod);
        Assert.Contains("kur: BAŞARISIZ (genel: parça bütünlüğü bozuk: p0001.bin)", cikti);
        var istekler = _o.Sunucu.Istekler.Where(i => i.StartsWith("GET /kur/p0001.bin")).ToList();
        // A hash mismatch is retried exactly once, and the retry adds a ?t= query. When the second
        // copy is just as bad, the run fails with the "genel" reason.
        Assert.Equal(2, istekler.Count);
        Assert.Equal("GET /kur/p0001.bin", istekler[0]);
        Assert.StartsWith("GET /kur/p0001.bin?t=", istekler[1]);
    }

    [Fact]
    public void Kur_SifresiDegismisParcayiAcmaz()
    {
        // Özeti ve imzası yeni baytlara göre yapılmış, ama içeriği kurcalanmış parça: AES-GCM etiketi tutmaz.
        _o.Paketle();
        var bayt = ParcayiBoz();
        var man = JsonNode.Parse(File.ReadAllText(Path.Combine(Kur, "manifest.json")))!;
        using (var sha = SHA256.Create())
            man["parcalar"]![0]!["sha256"] = BitConverter.ToString(sha.ComputeHash(bayt)).Replace("-", "");
        var manBayt = System.Text.Encoding.UTF8.GetBytes(man.ToJsonString());
        File.WriteAllBytes(Path.Combine(Kur, "manifest.json"), manBayt);
        using (var rsa = RSA.Create())
        {
            rsa.FromXmlString(File.ReadAllText(Yardim.ImzaAnahtari));
            // The test signs with the same key that Paketle used, so the signature and hash checks
            // both pass and only decryption can notice the change.
            File.WriteAllBytes(Path.Combine(Kur, "manifest.sig"), rsa.SignData(manBayt, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        var (kod, cikti) = _o.Calistir("--kur");

        Assert.Equal(1, kod);
        Assert.Contains("kur: BAŞARISIZ (genel", cikti);
        // A failed AES-GCM tag is not retried the way a hash mismatch is, so p0001 is fetched only
        // once.
        Assert.Equal(1, _o.Sunucu.Sayi("GET /kur/p0001.bin"));
        // seviye.bin comes from p0001, and nothing from the rejected part is written.
        Assert.False(File.Exists(_o.OyunDosyasi(Path.Combine("Data", "seviye.bin"))));
    }

    [Fact]
    public void Kur_YarimKalanKurulumBitenParcalariYenidenIndirmedenSurer()
    {
        _o.Paketle();
        var takildi = new ManualResetEventSlim();
        var birak = new ManualResetEventSlim();
        _o.Sunucu.Ozel = c =>
        {
            // Only p0002 is held. It blocks until birak is set, then the connection is aborted
            // without a response.
            if (!c.Request.Url.AbsolutePath.EndsWith("p0002.bin")) return false;
            takildi.Set();
            birak.Wait(60_000);
            c.Response.Abort();
            return true;
        };
        using (var p = Yardim.Baslat(_o.Degiskenler, false, "--kur"))
        {
            // Reaching p0002 means p0001 has been downloaded. The process is then killed in the
            // middle of the install.
            Assert.True(takildi.Wait(60_000));
            p.Kill();
            p.WaitForExit();
        }
        // This releases the blocked handler thread so it can finish, and it turns the interception
        // off for the resumed run.
        birak.Set();
        _o.Sunucu.Ozel = null;
        Assert.True(File.Exists(Path.Combine(_o.Kok, "launcher", "ilerleme.json")));
        Assert.Equal(1, _o.Sunucu.Sayi("GET /kur/p0001.bin"));

        _o.Kur();

        // The count is still 1, so the resumed install reused the finished p0001 instead of
        // downloading it again.
        Assert.Equal(1, _o.Sunucu.Sayi("GET /kur/p0001.bin"));
        Assert.Equal(Yardim.Dosyalar(_o.Oyun)["JalbeVo.exe"], Yardim.Ozet(_o.OyunDosyasi("JalbeVo.exe")));
    }

    [Fact]
    public void Kur_GuncelseGuncelDer_YeniSurumdeDusenDosyalariSiler()
    {
        _o.Paketle();
        _o.Kur();
        // A second install of the same version reports "guncel" instead of "tamam".
        _o.Kur("kur: TAMAM (guncel)");

        File.Delete(Path.Combine(_o.Oyun, "JalbeVo.pdb"));
        _o.Paketle("2.0");
        _o.Kur();

        // A file that the 2.0 package no longer lists is deleted from the installed game, while
        // files that are still listed stay.
        Assert.False(File.Exists(_o.OyunDosyasi("JalbeVo.pdb")));
        Assert.True(File.Exists(_o.OyunDosyasi("JalbeVo.exe")));
        Assert.Equal("2.0", File.ReadAllText(_o.OyunDosyasi(Path.Combine("BepInEx", "guncelleme-surum.txt"))));
    }

    [Fact]
    public void Kur_SunucuYoksaAg()
    {
        // With the listener closed, the connection fails and the result is reported as "ag".
        _o.Sunucu.Dispose();
        var (kod, cikti) = _o.Calistir("--kur");
        Assert.Equal(1, kod);
        Assert.Contains("kur: BAŞARISIZ (ag)", cikti);
    }

    [Fact]
    public void Onar_SaglamKurulumaSaglam_KurulumYoksaKayit()
    {
        // Repair with nothing installed fails with "kayit", before any packaging has happened.
        Assert.Contains("onar: BAŞARISIZ (kayit)", _o.Calistir("--onar").cikti);
        _o.Paketle();
        _o.Kur();
        var once = _o.Sunucu.Istekler.Count;
        var (kod, cikti) = _o.Calistir("--onar");
        Assert.Equal(0, kod);
        Assert.Contains("onar: TAMAM (saglam)", cikti);
        // Verifying a healthy install makes no HTTP request at all.
        Assert.Equal(once, _o.Sunucu.Istekler.Count);
    }
}
