using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace RenmeRix;

/// <summary>
/// Eski oyun exe'sini, boyu ve özeti tutuyorsa, gömülü ikonlu sürümüyle değiştirir.
/// </summary>
static class OyunIkonu
{
    const string EskiOzet = "0eeff7e4b3d5b1f7bd9d8d59588d55052f2f9549a75a185e17b300fdd6b9a0db";
    const string YeniOzet = "5b30fb9a6246e16793c37d53f6f9d832e6edea20a8e83fe81ae5be47b13326fe";
    const long EskiBoy = 261_632;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern void SHChangeNotify(int olay, uint bayrak, string yol, IntPtr bos);

    /// <summary>Diskteki oyun exe'si eski sabit değilse dokunulmaz (sürüm değişmiş olabilir).</summary>
    public static void Uygula()
    {
        string exe = Yollar.OyunExe;
        string gecici = exe + ".yeni";
        try
        {
            var fi = new FileInfo(exe);
            // The cheap length check comes first, so the file is read and hashed only when its
            // size is exactly EskiBoy.
            if (!fi.Exists || fi.Length != EskiBoy) return;
            var veri = File.ReadAllBytes(exe);
            if (Ozet(veri) != EskiOzet) return;

            // The new content is written beside the exe and then moved over it. The exe is
            // replaced only after the full new file is on disk.
            File.WriteAllBytes(gecici, Yeni());
            File.Move(gecici, exe, overwrite: true);
            // Tells the shell that the file changed, so the icon it shows is refreshed.
            SHChangeNotify(0x2000 /*SHCNE_UPDATEITEM*/, 0x5 /*SHCNF_PATHW*/, exe, IntPtr.Zero);
            Yollar.Log("oyun exe'sinin ikonu yenilendi");
        }
        catch (Exception ex)
        {
            // Oyun yine de çalışsın diye engellemiyoruz.
            Yollar.Log("oyun ikonu yenilenemedi (sonraki açılışta denenecek): " + ex.Message);
            // Removes a leftover side file. Errors are ignored here because this cleanup is best
            // effort.
            try { File.Delete(gecici); } catch { }
        }
    }

    /// <summary>Paketlemede eski oyun exe'sini ikonlu sürümüyle değiştirir; diğer
    /// dosyalar olduğu gibi döner.</summary>
    public static byte[] Duzelt(byte[] dosya) =>
        dosya.Length == EskiBoy && Ozet(dosya) == EskiOzet ? Yeni() : dosya;

    /// <summary>Beklenen eski exe özeti ile diskteki ikonlu exe özeti aynı sayılır.</summary>
    public static bool Esdeger(string beklenen, string diskteki) =>
        beklenen.Equals(EskiOzet, StringComparison.OrdinalIgnoreCase) &&
        diskteki.Equals(YeniOzet, StringComparison.OrdinalIgnoreCase);

    static byte[] Yeni()
    {
        using var akis = typeof(OyunIkonu).Assembly.GetManifestResourceStream("oyun-exe.gz")
            ?? throw new InvalidDataException("oyun-exe.gz gömülü değil");
        using var cozucu = new GZipStream(akis, CompressionMode.Decompress);
        using var cikis = new MemoryStream(400_000);
        cozucu.CopyTo(cikis);
        var dosya = cikis.ToArray();
        // If the embedded copy does not hash to YeniOzet, it throws, so a wrong resource never
        // replaces the exe.
        if (Ozet(dosya) != YeniOzet) throw new InvalidDataException("gömülü exe özeti tutmuyor");
        return dosya;
    }

    /// <summary>
    /// Lowercase hex, so it compares directly with the lowercase constants.
    /// </summary>
    static string Ozet(byte[] v) => Convert.ToHexString(SHA256.HashData(v)).ToLowerInvariant();
}
