/*
 * Derives every launcher and game path from one root folder, which is DALROVO_GIZLI_KOK when that
 * is set and otherwise a JalbeVo folder under local application data. Derived paths are recomputed
 * from GizliKok on each access. The class also appends timestamped lines to a launcher log and
 * reads the installed version file, and it swallows errors in both.
 */
using System.Security.Cryptography;
using System.Text;

namespace RenmeRix;

/// <summary>Tüm dosya yolları burada.</summary>
internal static class Yollar
{
    public static string GizliKok { get; } =
        Environment.GetEnvironmentVariable("DALROVO_GIZLI_KOK") is { Length: > 0 } elle
            ? Path.GetFullPath(elle)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalbeVo");

    /// <summary>
    /// With an overridden root, the suffix is a dot and the first eight uppercase hex characters of
    /// the SHA-256 of the lowercased full path, so roots differing only in case share a suffix.
    /// With the default root it is empty.
    /// </summary>
    public static string OrnekEki { get; } =
        Environment.GetEnvironmentVariable("DALROVO_GIZLI_KOK") is { Length: > 0 }
            ? "." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(GizliKok.ToLowerInvariant())))[..8]
            : "";

    public static string OyunKok => Path.Combine(GizliKok, "game");
    public static string OyunExe => Path.Combine(OyunKok, "JalbeVo.exe");

    public static string LauncherVeri => Path.Combine(GizliKok, "launcher");
    public static string Loglar => Path.Combine(LauncherVeri, "logs");
    public static string SurumDosya => Path.Combine(OyunKok, "BepInEx", "guncelleme-surum.txt");
    public static string KuruluManifest => Path.Combine(LauncherVeri, "kurulu-manifest.json");
    public static string Ilerleme => Path.Combine(LauncherVeri, "ilerleme.json");

    /// <summary>
    /// This lock serializes appends only among threads of this process.
    /// </summary>
    private static readonly object _kilit = new();

    public static void Log(string m)
    {
        try
        {
            Directory.CreateDirectory(Loglar);
            lock (_kilit)
            {
                File.AppendAllText(Path.Combine(Loglar, "launcher.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {m}{Environment.NewLine}");
            }
        }
        catch { }
    }

    public static string? KuruluSurum()
    {
        // The content is trimmed, so a whitespace-only file gives an empty string, while a missing
        // file or a read error gives null.
        try { return File.Exists(SurumDosya) ? File.ReadAllText(SurumDosya).Trim() : null; }
        catch { return null; }
    }
}
