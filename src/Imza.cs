using System.Security.Cryptography;

namespace RenmeRix;

/// <summary>Manifest imzası: RSA-SHA256, PKCS#1 v1.5. Anahtarlar çerçevenin RSA XML biçiminde;
/// launcher yalnız açık anahtarı taşır, özel anahtar yayıncıda kalır.</summary>
static class Imza
{
    const string AcikAnahtar =
        "<RSAKeyValue><Modulus>5ZdNJwVeB0U0UubxgWevxDpkqnc+0a4PE/O1Lu2+C4yQe62I9Vd/tqS836hCAzolBBntRWG3hDBREOIhd7HBxvoa0EYPmeAyEo5m1kXYcx6SNNSlfFbyXExin9foZN7dY+wxT0irki8Q1en/V8kFJoqHneMkQsckhzb6MdhKV3B7sXscd33pR+nIY0CYtl3s+BJnJuucMd9j1zUN0zDlPLvt1OsUT6SfMyuetrt7ubzX/IlKGTkqO6Xuq3eYbEX10cEuE30UjnhaonbvTF7GzQwMCTy5OhHF4uhn+Iv4Ghx27vpuppmA4wFIh5kpR9lZN2SoKTxkJAsY09dk4ofv/w==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>Özel anahtar dosyasıyla imzalar; yol boşsa ya da dosya yoksa null.</summary>
    public static byte[]? Imzala(byte[] veri, string? ozelYol)
    {
        if (string.IsNullOrEmpty(ozelYol) || !File.Exists(ozelYol)) return null;
        using var rsa = RSA.Create();
        rsa.FromXmlString(File.ReadAllText(ozelYol));
        return rsa.SignData(veri, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>Launcher'ın açık anahtarıyla denetler; her hata false sayılır.</summary>
    public static bool Dogrula(byte[] veri, byte[] imza)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(AcikAnahtar);
            return rsa.VerifyData(veri, imza, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }
}
