/*
 * Runs one installer command without a window. "--kaldir" removes the game through Kurulum.Kaldir,
 * "--onar" runs repair, and any other value runs a full install. Progress events are printed to
 * the console, and the exit code is 0 on success or 1 on failure or any exception.
 */
using System.Runtime.InteropServices;

namespace RenmeRix;

/// <summary>--kur / --onar / --kaldir komut satırı yolu: penceresiz çalışır, çıkış kodu döner.
/// Çıktı için üst sürecin konsoluna iliştirilir.</summary>
internal static class KurulumCli
{
    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int pid);

    public static int Calistir(string komut)
    {
        // -1 attaches to the parent process's console, so Console output reaches the terminal that
        // started the program.
        AttachConsole(-1);
        try
        {
            if (komut == "--kaldir")
            {
                var k = new Kurulum().Kaldir();
                Console.WriteLine("kaldir: " + (k ? "TAMAM" : "BAŞARISIZ"));
                return k ? 0 : 1;
            }
            var kur = new Kurulum();
            kur.Ilerleme += b => Console.WriteLine($"[{b.Yuzde,3}%] {b.Kod} {b.Inen}/{b.Toplam}");
            // Blocks on the async method with no cancellation token, so a run can only end by
            // finishing or failing.
            var ok = komut == "--onar" ? kur.OnarAsync(CancellationToken.None).GetAwaiter().GetResult() : kur.KurAsync(CancellationToken.None).GetAwaiter().GetResult();
            Console.WriteLine((komut == "--onar" ? "onar" : "kur") + ": " + (ok ? "TAMAM" : "BAŞARISIZ") + " (" + kur.Sonuc + (kur.Ek is null ? "" : ": " + kur.Ek) + ")");
            return ok ? 0 : 1;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("HATA: " + e);
            return 1;
        }
    }
}
