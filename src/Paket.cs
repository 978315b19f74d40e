/*
 * Builds and reads the part body format and wraps it in AES-GCM. GovdeYap writes the header and,
 * for each file, its path, plain length and Deflate data. Sifrele encrypts the body with a fresh
 * random nonce, and Coz checks the tag and decrypts. DosyalariAc walks the same layout and writes
 * each file wherever the caller's mapping says. The writer and the reader must change together,
 * because the reader expects the fields in exactly this order.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace RenmeRix;

/// <summary>Parça kabı: dosyalar Deflate ile sıkıştırılıp
/// [sihirli sayı][sürüm][sayı][yol uzunluğu+yol+açık boy+sıkışık boy+içerik...] biçiminde
/// toplanır; gövde launcher'a gömülü anahtarla AES-GCM ile şifrelenir.</summary>
static class Paket
{
    const uint Magic = 0x50_42_4F_50; // diske "POBP" olarak yazılır

    /// <summary>AES-GCM ile şifreler; nonce ve tag ayrıca döner.</summary>
    public static byte[] Sifrele(byte[] acik, out byte[] nonce, out byte[] tag)
    {
        // A new 12-byte nonce is drawn on each call, so one key never encrypts two bodies under
        // the same nonce. The nonce is returned so the manifest can store it.
        nonce = RandomNumberGenerator.GetBytes(12);
        tag = new byte[16];   // 16 bayt GCM etiketi
        var sifreli = new byte[acik.Length];
        using var aes = new AesGcm(Gizli.Anahtar(), 16);
        aes.Encrypt(nonce, acik, sifreli, tag);
        return sifreli;
    }

    public static byte[] Coz(byte[] veri, byte[] nonce, byte[] tag)
    {
        using var aes = new AesGcm(Gizli.Anahtar(), 16);
        // The input array is overwritten with plaintext and returned. If the tag does not match,
        // Decrypt throws instead of returning data.
        aes.Decrypt(nonce, veri, tag, veri);   // yerinde çözülür
        return veri;
    }

    /// <summary>Dosya kümesinden parça gövdesini yapar (şifreleme ayrı adımda).</summary>
    public static byte[] GovdeYap(IReadOnlyList<(string goreceli, byte[] icerik)> dosyalar)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the writer is disposed. Disposing the writer first
        // flushes everything before ToArray.
        using (var bw = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            bw.Write(Magic);
            bw.Write((byte)1);   // biçim sürümü
            bw.Write(dosyalar.Count);
            foreach (var (goreceli, icerik) in dosyalar)
            {
                var yolBayt = Encoding.UTF8.GetBytes(goreceli);
                bw.Write(yolBayt.Length); bw.Write(yolBayt);
                bw.Write(icerik.Length);    // açık boy (manifest.dosyalar[i].boy ile denetlenir)
                var sikiPaket = Sikistir(icerik);
                bw.Write(sikiPaket.Length);
                bw.Write(sikiPaket);
            }
        }
        return ms.ToArray();
    }

    /// <summary>Gövdedeki dosyaları hedefYol'un verdiği yerlere açar.</summary>
    public static void DosyalariAc(byte[] govde, Func<string, string> hedefYol, CancellationToken iptal)
    {
        using var ms = new MemoryStream(govde, writable: false);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        if (br.ReadUInt32() != Magic) throw new InvalidDataException("parça sihirli sayı tutmadı");
        br.ReadByte();   // biçim sürümü (şu an tek)
        var sayi = br.ReadInt32();
        for (int i = 0; i < sayi; i++)
        {
            iptal.ThrowIfCancellationRequested();
            var yolDizi = Encoding.UTF8.GetString(br.ReadBytes(br.ReadInt32()));
            var boy = br.ReadInt32();
            var paketBoy = br.ReadInt32();
            // The compressed bytes are read through a separate view over govde. The main stream is
            // then moved past them, so the next header is found no matter how much Deflate
            // consumed.
            long baslangic = ms.Position;
            var hedef = hedefYol(yolDizi);
            Directory.CreateDirectory(Path.GetDirectoryName(hedef)!);
            using (var girdi = new MemoryStream(govde, (int)baslangic, paketBoy, writable: false))
            using (var dz = new DeflateStream(girdi, CompressionMode.Decompress))
            using (var cikis = new FileStream(hedef, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                dz.CopyTo(cikis, 1 << 20);
                // The decompressed length must equal the stored plain length; otherwise the whole
                // unpack stops with an exception.
                if (cikis.Length != boy) throw new InvalidDataException($"açılan boy tutmadı: {yolDizi} {cikis.Length}/{boy}");
            }
            ms.Position = baslangic + paketBoy;
        }
    }

    static byte[] Sikistir(byte[] data)
    {
        using var ms = new MemoryStream();
        // Disposing the DeflateStream writes its final block, so ToArray must run after this block
        // ends.
        using (var dz = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            dz.Write(data, 0, data.Length);
        return ms.ToArray();
    }
}
