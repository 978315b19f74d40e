using System.Security.Cryptography;
using System.Text.Json;

namespace RenmeRix;

/// <summary>Oyunun paketlenmiş parçalarının listesi; manifest bütün olarak imzalanır.</summary>
sealed class KurManifest
{
    public string surum { get; set; } = "";
    public string? olusturma { get; set; }
    /// <summary>
    /// Sum of plain file sizes over all parts, counted after the icon swap, so it matches the bytes
    /// that get unpacked.
    /// </summary>
    public long toplamBoyAcik { get; set; }
    public long toplamBoySifre { get; set; }
    public List<Parca> parcalar { get; set; } = new();
}

/// <summary>Bir AES‑GCM kutusunun üstbilgisi. AEAD etiketi açmada doğrulanır: dosya
/// kurcalanmışsa açma reddedilir.</summary>
sealed class Parca
{
    /// <summary>Şifreli parçanın özeti.</summary>
    public string sha256 { get; set; } = "";
    /// <summary>
    /// Base64 of the 12-byte nonce, which is drawn fresh for each part when it is packed.
    /// </summary>
    public string nonce { get; set; } = "";
    public string tag { get; set; } = "";
    public long boySifre { get; set; }
    /// <summary>Parçadaki dosyalar: yol → açık boy ve özet.</summary>
    public List<Dosya> dosyalar { get; set; } = new();
    /// <summary>
    /// Part file name such as p0001.bin. Numbering follows the sorted file order, so the same game
    /// folder gives the same names.
    /// </summary>
    public string ad { get; set; } = "";
}

sealed class Dosya
{
    public long boy { get; set; }
    public string yol { get; set; } = "";
    public string sha256 { get; set; } = "";
}

/// <summary>Yarım kurulumu sürdürmek için tamamlanan parçaların listesi.</summary>
sealed class IlerlemeDurum
{
    public string surum { get; set; } = "";
    public List<string> tamam { get; set; } = new();
}
