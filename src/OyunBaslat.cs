/*
 * Finds and starts the game executable. AcikSurec matches running processes first by name and then
 * by full image path. Baslat runs the icon step, builds the argument line and a log path for each
 * launch, removes DOORSTOP_ variables from the inherited environment, and lets GcAyari add a gen0
 * size when the largest L3 cache is big enough. Kurulu and Yarim check only whether files exist,
 * so a leftover progress file makes Kurulu false and Yarim true at the same time.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace RenmeRix;

/// <summary>
/// Oyun exe'si doğrudan başlatılır; GC ayarı ortam değişkeniyle verilir.
/// </summary>
static class OyunBaslat
{
    /// <summary>Paketlenmiş mi (oyun açılabilir)? Oyun dosyaları sonra büyüdüğü için
    /// "kök var" demek "açılabilir" değil.</summary>
    public static bool Kurulu => File.Exists(Yollar.OyunExe) && File.Exists(Yollar.KuruluManifest) && !File.Exists(Yollar.Ilerleme);
    /// <summary>Yarım kurulum var mı (ilerleme işareti duruyor)?</summary>
    public static bool Yarim => File.Exists(Yollar.Ilerleme);

    [DllImport("kernel32")] static extern IntPtr OpenProcess(uint yetki, bool miras, int pid);
    [DllImport("kernel32")] static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageNameW(IntPtr h, uint bayrak, StringBuilder ad, ref int boy);

    /// <summary>Adı oyun exe'siyle aynı olan ve YOLU bizim oyun klasöründe olan süreç.</summary>
    public static Process? AcikSurec()
    {
        // Only the first process whose path matches is kept and returned. Every other process
        // object from the name search is disposed here, so the caller owns the returned one and
        // should dispose it.
        Process? bulunan = null;
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Yollar.OyunExe)))
        {
            if (bulunan == null && string.Equals(SurecYolu(p.Id), Yollar.OyunExe, StringComparison.OrdinalIgnoreCase))
                bulunan = p;
            else
                p.Dispose();
        }
        return bulunan;
    }

    static string? SurecYolu(int pid)
    {
        // When the process cannot be opened, the handle is zero and the result is null. Null never
        // equals the game path, so that process is skipped.
        var h = OpenProcess(0x1000 /* QUERY_LIMITED_INFORMATION */, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(1024);
            int n = sb.Capacity;
            return QueryFullProcessImageNameW(h, 0, sb, ref n) ? sb.ToString() : null;
        }
        finally { CloseHandle(h); }
    }

    /// <exception cref="FileNotFoundException"/>
    public static Process Baslat(params string[] ekArg)
    {
        string exe = Yollar.OyunExe;
        if (!File.Exists(exe)) throw new FileNotFoundException("Oyun bulunamadı: " + exe, exe);

        // Oyun exe'si eski sürümdeyse ikonlu sürümüyle değiştirilir.
        OyunIkonu.Uygula();

        Directory.CreateDirectory(Yollar.Loglar);
        string log = Path.Combine(Yollar.Loglar, "oyun-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");

        var args = new StringBuilder();
        args.Append("--cos-noupdate -monitor 1 -logFile " + Quote(log));
        foreach (var a in ekArg) args.Append(' ').Append(Quote(a));

        // Changes to EnvironmentVariables below reach the child process only when UseShellExecute
        // is false.
        var psi = new ProcessStartInfo(exe, args.ToString())
        {
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false,
        };

        // Miras kalan DOORSTOP_* ortam değişkenleri oyuna geçmesin.
        foreach (var k in psi.EnvironmentVariables.Keys.Cast<string>().ToList())
            if (k != null && k.StartsWith("DOORSTOP_", StringComparison.OrdinalIgnoreCase))
                psi.EnvironmentVariables.Remove(k);
        // This runs after the DOORSTOP_ cleanup and reads the same environment copy, so a gen0
        // value the user already exported is found and kept.
        GcAyari(psi);

        var p = Process.Start(psi) ?? throw new Exception("süreç başlatılamadı");
        Yollar.Log("oyun başlatıldı: " + exe + " (pid " + p.Id + ")");
        return p;
    }

    /// <summary>
    /// Examples: abc is returned as is, my file becomes "my file", and an empty string becomes ""
    /// so it still counts as an argument.
    /// </summary>
    static string Quote(string a) => a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? a : "\"" + a.Replace("\"", "\\\"") + "\"";

    /// <summary>L3 önbelleği en az 16 MB ise gen0 bütçesini 12 MB yapar; kullanıcı
    /// kendi değerini vermişse dokunmaz.</summary>
    static void GcAyari(ProcessStartInfo psi)
    {
        try
        {
            if (psi.EnvironmentVariables.ContainsKey("DOTNET_GCgen0size") ||
                psi.EnvironmentVariables.ContainsKey("COMPlus_GCgen0size"))
            {
                Yollar.Log("GC: kullanıcı DOTNET_GCgen0size vermiş, dokunulmadı");
                return;
            }
            long l3 = EnBuyukL3();
            // Example: a 32 MB L3 is 33554432 bytes, which is above the 16777216 threshold, so the
            // variable is set. An 8 MB cache, or the -1 returned on a read failure, falls to the
            // default branch.
            if (l3 >= 16 * 1024 * 1024)
            {
                // 12 MB gen0 bütçesi.
                psi.EnvironmentVariables["DOTNET_GCgen0size"] = "0xC00000";
                Yollar.Log($"GC: L3 {l3 / 1048576} MB → gen0 12 MB");
            }
            else
                Yollar.Log("GC: L3 " + (l3 < 0 ? "okunamadı" : $"{l3 / 1048576} MB") + " → varsayılan");
        }
        catch (Exception ex) { Yollar.Log("GC ayarı atlandı: " + ex.Message); }
    }

    /// <summary>En büyük L3 önbelleği (bayt). -1 = okunamadı.</summary>
    static long EnBuyukL3()
    {
        uint n = 0;
        // This first call passes no buffer and only reports the needed size in n. If n stays 0,
        // the cache size is reported as unreadable.
        GetLogicalProcessorInformation(IntPtr.Zero, ref n);
        if (n == 0) return -1;
        var buf = Marshal.AllocHGlobal((int)n);
        try
        {
            if (!GetLogicalProcessorInformation(buf, ref n)) return -1;
            const int adim = 32;
            long en = -1;
            // The 32-byte stride and the reads at offsets 16 (level) and 20 (size) follow the
            // 64-bit layout of SYSTEM_LOGICAL_PROCESSOR_INFORMATION. The loop stops before any
            // partial entry at the end, and the largest level-3 size wins.
            for (long off = 0; off + adim <= n; off += adim)
            {
                var ptr = buf + (int)off;
                if (Marshal.ReadInt32(ptr, IntPtr.Size) != 2) continue;   // RelationCache
                byte seviye = Marshal.ReadByte(ptr, 16);
                uint boy = (uint)Marshal.ReadInt32(ptr, 20);
                if (seviye == 3 && boy > en) en = boy;
            }
            return en;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    [DllImport("kernel32", SetLastError = true)]
    static extern bool GetLogicalProcessorInformation(IntPtr buffer, ref uint returnLength);
}
