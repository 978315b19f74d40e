using System.Threading;
using System.Windows.Forms;

namespace RenmeRix;

/// <summary>
/// Tek örnek: ikinci açılış, açık olan pencereyi öne getirip kapanır.
///
/// "--paketle <oyunKok> <cikti> <surum>": oyun dosyalarını şifreli parçalara paketler;
/// bu mod pencere AÇMAZ.
/// "--kur", "--onar", "--kaldir": kurulum işlemleri pencere açmadan yürütülür.
/// </summary>
static class Program
{
    [STAThread]
    static void Main()
    {
        var args = Environment.GetCommandLineArgs();
        // args[0] is the exe path, so args[1..] hands Calistir the flag at a[0] and its arguments
        // from a[1]. Packing and install modes exit before the mutex, so they run even while a
        // window is open.
        if (args.Length > 1 && args[1] == "--paketle")
            Environment.Exit(Paketle.Calistir(args[1..]));
        if (args.Length > 1 && (args[1] == "--kur" || args[1] == "--onar" || args[1] == "--kaldir"))
            Environment.Exit(KurulumCli.Calistir(args[1]));

        // The using keeps the mutex held for the whole of Main.
        using var ornek = new Mutex(true, @"PiratesOfBarbarossa.Launcher.Tek" + Yollar.OrnekEki, out bool ilk);
        if (!ilk) { MainForm.AcikOlaniGoster(); return; }

        ApplicationConfiguration.Initialize();
        // UI-thread exceptions go to the handler below instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            Yollar.Log("işlenmeyen hata: " + e.Exception);
            MessageBox.Show(e.Exception.Message, "Pirates of Barbarossa", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };

        try { Application.Run(new MainForm()); }
        catch (Exception ex) { Yollar.Log("başlatma hatası: " + ex); throw; }
    }
}
