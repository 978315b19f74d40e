// Stand-in for the game, JalbeVo.exe (a Unity game): writes its command line and DOTNET_GCgen0size
// to the file after -logFile, shows a small window and runs until it is closed.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

static class Oyun
{
    [STAThread]
    static void Main(string[] args)
    {
        var i = Array.IndexOf(args, "-logFile");
        if (i >= 0 && i + 1 < args.Length)
            File.WriteAllText(args[i + 1], "komut: " + string.Join(" ", args) + "\nDOTNET_GCgen0size: " + Environment.GetEnvironmentVariable("DOTNET_GCgen0size") + "\n");
        Application.Run(new Form { Text = "JalbeVo", StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(480, 270), BackColor = Color.FromArgb(20, 40, 60) });
    }
}
