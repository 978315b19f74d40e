/*
 * Runs a borderless, DPI-scaled WinForms window whose whole surface is a WebView2 page served from
 * a local web folder, and carries JSON messages between that page and the launcher logic. On load
 * it makes sure the WebView2 runtime exists. If it is missing, the installer is downloaded and run
 * only after its signature checks pass; then the browser is configured and sent to the local page.
 * Page commands arrive in OnMesaj and start play, install, repair, uninstall, cancel or window
 * actions. Replies go back through Yolla as typed messages: status, progress, error, result, frame
 * rate, notes and light. Nothing is sent until the page reports it is ready, and one busy flag
 * keeps the long operations from overlapping, while timers, activation and process exit events
 * keep game, maintenance and frame-rate state current.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace RenmeRix;

/// Kök çatı. Tasarım tuvali 1200x675. Çatı renk basmaz, köprü mesajı taşır.
/// Her elemanın yeri/oranı web/index.html'de; burada yalnız davranış var.
internal sealed class MainForm : Form
{
    /// <summary>
    /// Boyutlandir scales the 1200x675 canvas as a whole, so its 16:9 ratio is kept, and IsikAc
    /// divides the on-screen width by TasarimG to get the canvas scale.
    /// </summary>
    private const int TasarimG = 1200, TasarimY = 675;
    /// <summary>
    /// The same colour is given to the form background and to the web control's default background.
    /// </summary>
    private static readonly Color Zemin = Color.FromArgb(8, 7, 6);

    // Oyuna iletilebilen dil kodları; listede olmayan değer iletilmez.
    private static readonly string[] Diller =
    {
        "tr", "en", "de", "es", "fr", "it", "pl", "pt", "br",
    };

    /// <summary>
    /// Created here but only usable after KabukBaslat has awaited EnsureCoreWebView2Async; before
    /// that CoreWebView2 is null, which Yolla checks.
    /// </summary>
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _web = new();
    /// <summary>
    /// Non-null only while KurulumIsi runs; the "iptal" message and form closing cancel it through
    /// the null-conditional, so a cancel with no job running does nothing.
    /// </summary>
    private CancellationTokenSource? _iptal;
    /// <summary>
    /// The game process, either returned by the launch in Oyna or found by OyunAcik; OyunaBaglan
    /// disposes the previous object when a different one replaces it.
    /// </summary>
    private Process? _oyun;
    /// <summary>
    /// Polls game state every 2.5 s; CizimHizi switches it off while minimised, or when the open
    /// game's Exited event can be watched instead.
    /// </summary>
    private readonly System.Windows.Forms.Timer _yokla = new() { Interval = 2500 };
    /// <summary>
    /// Every 20 s asks for maintenance state and patch notes; both callees apply their own
    /// throttles, so a tick does not always mean a request.
    /// </summary>
    private readonly System.Windows.Forms.Timer _bakimSaati = new() { Interval = 20000 };
    /// <summary>
    /// Set by Activated and Deactivate; CizimHizi uses it to pick the higher or lower frame rate.
    /// </summary>
    private bool _etkin = true;
    /// <summary>
    /// Last frame rate sent to the page; -1 means none sent yet, so the next CizimHizi always
    /// sends, and 0 marks the minimised state that CizimHizi uses to detect a return.
    /// </summary>
    private int _fps = -1;
    /// <summary>
    /// _mesajHazir turns true on the page's "hazir" message, and until then Yolla drops every
    /// message and the refresh methods return early; _mesgul is true while play, install, repair or
    /// uninstall runs, and keeps background refreshes from overwriting that job's status.
    /// </summary>
    private bool _mesajHazir, _mesgul;
    // Arayüze en son yazılan oyun açık/kapalı durumu.
    private bool _acikYazili;
    private bool _bakim;              // son bilinen bakım bayrağı
    private bool _bakimaBakiliyor;    // aynı anda tek istek
    private int _bakimHata;           // okunamama sayacı
    /// <summary>
    /// Starts far in the past so the first BakimaBak passes any minimum interval; using half of
    /// MinValue keeps TickCount64 minus this value from overflowing.
    /// </summary>
    private long _bakimSon = long.MinValue / 2;
    private bool _notlarOkunuyor;
    /// <summary>
    /// Tick count before which a timer-driven NotlaraBak does nothing; it starts at zero, so the
    /// first check is not held back.
    /// </summary>
    private long _notSonraki;

    /// <summary>
    /// SMTO_ABORTIFHUNG makes SendMessageTimeout return at once for a window the system already
    /// considers hung.
    /// </summary>
    private const int SMTO_BLOCK = 0x0001, SMTO_ABORTIFHUNG = 0x0002;
    /// <summary>
    /// WM_NULL does nothing in the target window; it is sent only to see whether the window
    /// answers.
    /// </summary>
    private const int WM_NULL = 0x0000;
    /// <summary>
    /// Sending a left-button-down on the caption area makes Windows begin a move drag, which is how
    /// the borderless window is dragged.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0x00A1;
    private const int HTCAPTION = 2;

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SendMessageTimeout(nint h, int msg, nint wParam, nint lParam, int flags, int timeout, out nint sonuc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string ad);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hWnd, int msg, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int pid);
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    /// <summary>
    /// WinVerifyTrust returns 0 only when the file's signature verifies under the given action.
    /// </summary>
    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    /// <summary>
    /// Field order and types must match the native structure, and cbStruct must hold its marshalled
    /// size; the Unicode char set marshals the path as a wide string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public int cbStruct;
        public string pcwszFilePath;
        public nint hFile, pgKnownSubject;
    }

    /// <summary>
    /// Mirrors the native trust data layout; fields not set in MicrosoftImzali stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public int cbStruct;
        public nint pPolicyCallbackData, pSIPClientData;
        public int dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public nint pFile;
        public int dwStateAction;
        public nint hWVTStateData, pwszURLReference;
        public int dwProvFlags, dwUIContext;
        public nint pSignatureSettings;
    }

    /// <summary>
    /// Auto-scaling is off because Boyutlandir computes the size from DPI and the working area
    /// itself; manual start position lets it centre the window.
    /// </summary>
    public MainForm()
    {
        Text = "Pirates of Barbarossa";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Zemin;
        DoubleBuffered = true;
        // If the executable's icon cannot be read, the default form icon stays.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        _web.Dock = DockStyle.Fill;
        _web.DefaultBackgroundColor = Zemin;
        Controls.Add(_web);
        // Sized once before the handle exists, using the primary screen, so the window has a size
        // before it is shown.
        Boyutlandir(true);

        // Sizing again at Load uses the screen the window is actually on; only then does the async
        // web start begin.
        Load += async (_, _) => { Boyutlandir(true); await KabukBaslat(); };
        // Yuvarlak köşe isteğe bağlı; istek reddedilirse köşeler keskin kalır, işlev aynıdır.
        HandleCreated += (_, _) => YuvarlakKose();
        // On activation the frame rate is raised, and maintenance is re-checked if the last check
        // is older than 5 s.
        Activated += (_, _) => { _etkin = true; CizimHizi(); BakimaBak(5000); };
        Deactivate += (_, _) => { _etkin = false; CizimHizi(); };
        Resize += (_, _) => CizimHizi();
        _yokla.Tick += (_, _) => OyunuTazele();
        _bakimSaati.Tick += (_, _) => { BakimaBak(0); NotlaraBak(false); };
        // Closing stops both timers and cancels a running install or repair so its worker can
        // stop.
        FormClosing += (_, _) => { _yokla.Stop(); _bakimSaati.Stop(); _iptal?.Cancel(); };
    }

    /// Tasarım tuvali çalışma alanına sığar, en çok DPI ölçeğine kadar büyür;
    /// oran hep 16:9.
    private void Boyutlandir(bool ortala = false)
    {
        // Minimised or maximised windows keep their size; only the normal state is resized and
        // centred.
        if (WindowState != FormWindowState.Normal)
        {
            return;
        }
        // A graphics object on the null window handle reads the screen's DPI; dividing by 96 gives
        // the scale factor, for example 144 DPI gives 1.5.
        using var ekranDc = Graphics.FromHwnd(nint.Zero);
        var dpi = ekranDc.DpiX / 96d;
        var ekran = IsHandleCreated
            ? Screen.FromControl(this)
            : Screen.PrimaryScreen ?? Screen.AllScreens[0];
        var alan = ekran.WorkingArea;
        // The canvas may take at most 96 % of the working area and never exceeds the DPI scale;
        // for example DPI 1.5 on a 1920x1040 area gives width limit 1.536 and height limit about
        // 1.479, so olcek is about 1.479 and the client size becomes 1775x998.
        var olcek = Math.Min(dpi, Math.Min(alan.Width * 0.96 / TasarimG, alan.Height * 0.96 / TasarimY));
        ClientSize = new Size((int)Math.Round(TasarimG * olcek), (int)Math.Round(TasarimY * olcek));
        // The page zoom is the scale divided by DPI, so in that example the zoom is about 0.986
        // and the 1200-wide design fills the 1775-pixel client area.
        _web.ZoomFactor = olcek / dpi;
        if (ortala)
        {
            // Centres with the outer Width and Height, so any non-client size is included.
            Location = new Point(alan.X + (alan.Width - Width) / 2, alan.Y + (alan.Height - Height) / 2);
        }
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.Style |= 0x00020000 | 0x00080000; // WS_MINIMIZEBOX | WS_SYSMENU
            cp.ClassStyle |= 0x00020000;         // CS_DROPSHADOW
            return cp;
        }
    }

    /// <summary>
    /// The runtime counts as present only if a non-empty version string comes back; an exception
    /// also means absent.
    /// </summary>
    private static bool WebView2Var()
    {
        try
        {
            return !string.IsNullOrEmpty(
                CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Turkish is chosen if either the default input language or the UI culture is Turkish; any
    /// failure falls back to English.
    /// </summary>
    private static bool Turkce()
    {
        try
        {
            var lang = InputLanguage.DefaultInputLanguage.Culture.TwoLetterISOLanguageName;
            return lang == "tr" || System.Globalization.CultureInfo.CurrentUICulture
                .TwoLetterISOLanguageName == "tr";
        }
        catch
        {
            return false;
        }
    }

    private const string WebView2Kurucu =
        "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    private static bool MicrosoftImzali(string yol)
    {
        try
        {
            // The file's own Authenticode signature must verify (WinVerifyTrust), so a file altered
            // after signing is refused. Then the signer certificate must name Microsoft Corporation
            // and chain to a trusted root. Revocation is checked by neither, so they do not depend on
            // reaching revocation servers.
            var dosya = new WINTRUST_FILE_INFO { cbStruct = Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = yol };
            // The file info is copied to unmanaged memory because the trust data holds only a
            // pointer to it.
            var dosyaBellek = Marshal.AllocHGlobal(dosya.cbStruct);
            Marshal.StructureToPtr(dosya, dosyaBellek, false);
            try
            {
                // WTD_UI_NONE (2), WTD_REVOKE_NONE (0), WTD_CHOICE_FILE (1)
                var veri = new WINTRUST_DATA { cbStruct = Marshal.SizeOf<WINTRUST_DATA>(), dwUIChoice = 2, dwUnionChoice = 1, pFile = dosyaBellek };
                var eylem = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
                // Any non-zero result rejects the file before the certificate is even read.
                if (WinVerifyTrust(-1, ref eylem, ref veri) != 0)
                {
                    return false;
                }
            }
            finally
            {
                // Destroying the structure frees the marshalled path string before the block
                // itself is freed, even when verification fails.
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(dosyaBellek);
                Marshal.FreeHGlobal(dosyaBellek);
            }
            // Reads the signer certificate embedded in the same file that was just verified.
            using var sertifika = new X509Certificate2(X509Certificate.CreateFromSignedFile(yol));
            // The subject must contain the organisation field as an exact, case-sensitive
            // substring.
            if (!sertifika.Subject.Contains("O=Microsoft Corporation", StringComparison.Ordinal))
            {
                return false;
            }
            using var zincir = new X509Chain();
            zincir.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // Build returns true only when the chain reaches a trusted root under the default
            // policy, with revocation checks turned off.
            return zincir.Build(sertifika);
        }
        catch
        {
            // Any exception, such as an unsigned file with no certificate, counts as not trusted.
            return false;
        }
    }

    /// WebView2 Runtime çatının tek dış bağımlılığı; yoksa indirilip sessizce kurulur.
    private async Task<bool> WebView2Hazirla()
    {
        if (WebView2Var())
        {
            return true;
        }

        var tr = Turkce();
        Yollar.Log("WebView2 Runtime yok: kurulum başlıyor");
        // The label covers the whole form while the download and install run, and the finally
        // block removes and disposes it.
        var yazi = new Label
        {
            Text = tr
                ? "Gerekli bileşen kuruluyor: Microsoft Edge WebView2\n\nBu yalnız bir kez yapılır, birkaç dakika sürebilir. Lütfen bekle…"
                : "Installing a required component: Microsoft Edge WebView2\n\nThis happens only once and may take a few minutes. Please wait…",
            ForeColor = Color.FromArgb(230, 207, 159),
            BackColor = Color.FromArgb(10, 15, 21),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 12f),
        };
        Controls.Add(yazi);
        yazi.BringToFront();
        try
        {
            // A fixed name in the temp folder; WriteAllBytesAsync overwrites a file already there.
            var yol = Path.Combine(Path.GetTempPath(), "DalroVo-WebView2-Kurulum.exe");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) })
            {
                // The whole installer is loaded into memory and then written; the 3 minute client
                // timeout limits the download.
                var veri = await http.GetByteArrayAsync(WebView2Kurucu);
                await File.WriteAllBytesAsync(yol, veri);
            }

            // İndirilen çalıştırılabilirin Microsoft sertifikalı olduğu doğrulanmadan
            // çalıştırmıyoruz.
            if (!MicrosoftImzali(yol))
            {
                Yollar.Log("WebView2 kurucusu Microsoft imzalı değil: çalıştırılmadı");
                try { File.Delete(yol); } catch { }
                return false;
            }

            // Silent install with no console window; the shell is not used, so the downloaded path
            // is run directly.
            var bas = new ProcessStartInfo(yol, "/silent /install")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Process.Start can return null, in which case nothing is awaited and only the runtime
            // re-check decides.
            using (var p = Process.Start(bas))
            {
                if (p != null)
                {
                    // takılmış kurucu sonsuza kadar tutmasın
                    using var zaman = new CancellationTokenSource(TimeSpan.FromMinutes(10));
                    // After 10 minutes the wait is given up and only logged; the installer may
                    // keep running.
                    try { await p.WaitForExitAsync(zaman.Token); }
                    catch (OperationCanceledException) { Yollar.Log("WebView2 kurulumu 10 dk'da bitmedi"); }
                    Yollar.Log("WebView2 kurucusu bitti, çıkış " + (p.HasExited ? p.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture) : "sürüyor"));
                }
            }
            // The installer file is removed after a run; a delete failure is ignored.
            try { File.Delete(yol); } catch { }
        }
        catch (Exception e)
        {
            // Errors are only logged; the return value comes from the runtime check below, not
            // from this block.
            Yollar.Log("WebView2 kurulamadı: " + e.Message);
        }
        finally
        {
            Controls.Remove(yazi);
            yazi.Dispose();
        }
        // The answer re-queries the runtime, so success depends on the runtime being present
        // afterwards, not on how the download or installer ended.
        var sonra = WebView2Var();
        Yollar.Log("WebView2 kurulum sonrası: " + (sonra ? "VAR" : "YOK"));
        return sonra;
    }

    /// <summary>
    /// Asks in Turkish or English whether to open the runtime download page in the default browser;
    /// ayrinti is appended when non-empty.
    /// </summary>
    private void WebView2Hatasi(string ayrinti)
    {
        var tr = Turkce();
        var mesaj = tr
            ? "Launcher'ın çalışması için Microsoft Edge WebView2 gerekiyor ve otomatik kurulamadı.\n\nİndirme sayfası açılsın mı? Kurduktan sonra Pirates of Barbarossa'yı yeniden aç."
            : "The launcher needs Microsoft Edge WebView2 and it couldn't be installed automatically.\n\nOpen the download page? After installing it, start Pirates of Barbarossa again.";
        if (MessageBox.Show(mesaj + (string.IsNullOrEmpty(ayrinti) ? "" : "\n\n" + ayrinti),
                "Pirates of Barbarossa", MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) == DialogResult.Yes)
        {
            try
            {
                Process.Start(new ProcessStartInfo(WebView2Kurucu) { UseShellExecute = true });
            }
            catch { }
        }
    }

    private async Task KabukBaslat()
    {
        // Without a runtime the user is told, and the form closes.
        if (!await WebView2Hazirla())
        {
            WebView2Hatasi("");
            Close();
            return;
        }
        try
        {
            // Browser profile data lives in a "webview" folder under the launcher data folder,
            // created first because the environment needs it.
            var userData = Path.Combine(Yollar.LauncherVeri, "webview");
            Directory.CreateDirectory(userData);
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await _web.EnsureCoreWebView2Async(env);
            var cw = _web.CoreWebView2;
            // Context menus, status bar, browser shortcuts, zoom, swipe navigation and dev tools
            // are all turned off, so the page behaves as an application surface.
            cw.Settings.AreDefaultContextMenusEnabled = false;
            cw.Settings.IsStatusBarEnabled = false;
            cw.Settings.AreBrowserAcceleratorKeysEnabled = false;
            cw.Settings.IsZoomControlEnabled = false;
            cw.Settings.IsPinchZoomEnabled = false;
            cw.Settings.IsSwipeNavigationEnabled = false;
            cw.Settings.AreDevToolsEnabled = false;
            var web = Path.Combine(AppContext.BaseDirectory, "web");
            // Maps the virtual host to the "web" folder beside the executable, which is where the
            // page is loaded from below.
            cw.SetVirtualHostNameToFolderMapping("dalrovo.launcher", web,
                CoreWebView2HostResourceAccessKind.Allow);
            // Every page command enters through OnMesaj.
            cw.WebMessageReceived += OnMesaj;
            // Pop-up requests never open in the control; the address goes to DisLinkAc, which only
            // passes http and https links to the default browser.
            cw.NewWindowRequested += (_, e) => { e.Handled = true; DisLinkAc(e.Uri); };
            // Çatı yalnız kendi sayfalarını gösterir.
            cw.NavigationStarting += (_, e) =>
            {
                // The prefix includes the trailing slash, so a host that merely starts with
                // dalrovo.launcher does not match.
                if (!e.Uri.StartsWith("https://dalrovo.launcher/", StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                }
            };
            // Only a renderer exit reloads the page; _fps is reset to -1 so the next CizimHizi
            // resends the frame rate to the new page.
            cw.ProcessFailed += (_, e) =>
            {
                Yollar.Log("WebView2 süreci düştü: " + e.ProcessFailedKind);
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
                {
                    _fps = -1;
                    cw.Reload();
                }
            };
            // Eski arayüz dosyaları disk önbelleğinden gelmesin.
            try { await cw.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache); }
            catch { }
            // Example: input language tr-TR and both cultures en-US give "tr-TR,en-US,en-US",
            // escaped and passed to the page as the diller query value.
            var diller = string.Join(",",
                InputLanguage.DefaultInputLanguage.Culture.Name,
                System.Globalization.CultureInfo.CurrentCulture.Name,
                System.Globalization.CultureInfo.CurrentUICulture.Name);
            cw.Navigate("https://dalrovo.launcher/index.html?diller=" + Uri.EscapeDataString(diller));
        }
        catch (Exception e)
        {
            // Any setup failure is logged in full, shown to the user with its message, and closes
            // the form.
            Yollar.Log("WebView2 başlatılamadı: " + e);
            WebView2Hatasi(e.Message);
            Close();
        }
    }

    /// <summary>
    /// async void, so every failure must be caught here; the catch logs it with the command name. A
    /// missing or null "cmd" becomes "" and matches no case.
    /// </summary>
    private async void OnMesaj(object? sender,
        CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? cmd = null;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson!);
            cmd = doc.RootElement.TryGetProperty("cmd", out var c) ? c.GetString() ?? "" : "";
            switch (cmd)
            {
                case "oyna":
                    // x and y are fractions of the client area for the light centre, passed to
                    // IsikAc through Oyna; invalid values fall back to the given defaults.
                    await Oyna(Oran(doc, "x", 0.2647), Oran(doc, "y", 0.4297),
                        Dil(doc));
                    break;
                case "kur":
                    await Kur();
                    break;
                case "onar":
                    await Onar();
                    break;
                case "kaldir":
                    await Kaldir();
                    break;
                case "iptal":
                    // Only install and repair create a token, so this has no effect on play or
                    // uninstall.
                    _iptal?.Cancel();
                    break;
                case "kucult":
                    WindowState = FormWindowState.Minimized;
                    break;
                case "kapat":
                    Close();
                    break;
                case "surukle":
                    PencereSurukle();
                    break;
                case "dislink":
                    // GetProperty throws if "url" is missing, and the catch below logs it.
                    DisLinkAc(doc.RootElement.GetProperty("url").GetString());
                    break;
                case "hazir":
                    // Web tarafı dinleyiciyi bağladı: artık durum ve ilerleme akabilir
                    _mesajHazir = true;
                    // Readiness is recorded first because CizimHizi, BakimaBak, NotlaraBak and
                    // Yolla all return early without it; the notes are read at once, ignoring
                    // their schedule.
                    CizimHizi();
                    BakimaBak(0);
                    NotlaraBak(true);
                    // While an operation runs, its own status stays on screen. DALROVO_OTOKUR=1 starts
                    // an install once the page is ready if the game is missing.
                    if (!_mesgul)
                    {
                        DurumYolla();
                        // Only the exact value "1" triggers the install, and only when the game is
                        // not installed.
                        if (Environment.GetEnvironmentVariable("DALROVO_OTOKUR") == "1"
                            && !OyunBaslat.Kurulu)
                        {
                            await Kur();
                        }
                    }
                    break;
            }
        }
        catch (Exception err)
        {
            Yollar.Log($"mesaj '{cmd}' hatası: {err.Message}");
        }
    }

    /// Tek oran alanı: yoksa, sayı değilse ya da [0,1] dışındaysa varsayılana düşülür.
    private static double Oran(JsonDocument doc, string ad, double varsayilan)
    {
        // Example: 0.3 is returned as is; 1.5, a string "0.3" or a missing field all give the
        // default.
        if (doc.RootElement.TryGetProperty(ad, out var el)
            && el.ValueKind == JsonValueKind.Number)
        {
            var v = el.GetDouble();
            if (v >= 0 && v <= 1)
            {
                return v;
            }
        }
        return varsayilan;
    }

    /// "dil" alanı → Diller'den biri ya da "" (tanınmayan dil).
    private static string Dil(JsonDocument doc)
    {
        if (!doc.RootElement.TryGetProperty("dil", out var el)
            || el.ValueKind != JsonValueKind.String)
        {
            return "";
        }
        // Example: " EN " becomes "en" and is accepted; "xx" or a non-string value gives "".
        var dil = (el.GetString() ?? "").Trim().ToLowerInvariant();
        return Array.IndexOf(Diller, dil) < 0 ? "" : dil;
    }

    private void DurumYolla(string? durum = null)
    {
        // With an explicit job status the open flag is recorded as false, since the page is not
        // showing "acik".
        _acikYazili = durum == null && OyunAcik();
        var d = new Dictionary<string, object?>
        {
            ["tip"] = "durum",
            ["durum"] = durum ?? (_bakim && OyunBaslat.Kurulu ? "bakim"
                : _acikYazili ? "acik" : OyunBaslat.Kurulu ? "kurulu" : OyunBaslat.Yarim ? "yarim" : "kurulu-degil"),
        };
        // The installed version is added only to computed statuses, not to job statuses such as
        // "kuruluyor".
        if (durum == null)
        {
            d["surum"] = Yollar.KuruluSurum();
        }
        Yolla(d);
    }

    private bool OyunAcik()
    {
        // If HasExited throws, the answer comes from a fresh AcikSurec lookup that is disposed
        // immediately, and _oyun is left as it is.
        if (_oyun != null)
        {
            try
            {
                if (!_oyun.HasExited)
                {
                    return true;
                }
            }
            catch
            {
                using var acik = OyunBaslat.AcikSurec();
                return acik != null;
            }
            // An exited process is disposed and forgotten before looking for another running copy.
            _oyun.Dispose();
            _oyun = null;
        }
        var surec = OyunBaslat.AcikSurec();
        if (surec == null)
        {
            return false;
        }
        // A copy found this way becomes _oyun and is watched for exit.
        OyunaBaglan(surec);
        return true;
    }

    private void OyunaBaglan(Process oyun)
    {
        // The same object is kept as it is; a different one replaces and disposes the old one.
        if (!ReferenceEquals(_oyun, oyun))
        {
            _oyun?.Dispose();
            _oyun = oyun;
        }
        try
        {
            // Exited fires off the UI thread, so the refresh is queued to the UI thread through
            // Arayuz; if enabling events throws, IzlenebilirMi stays false and the poll timer
            // remains on.
            oyun.Exited += (_, _) => Arayuz(OyunuTazele);
            oyun.EnableRaisingEvents = true;
        }
        catch (Exception e)
        {
            Yollar.Log("oyun süreci izlenemedi, yoklanacak: " + e.Message);
        }
    }

    private void OyunuTazele()
    {
        // Before the page is ready there is no one to tell, so nothing runs.
        if (!_mesajHazir || IsDisposed)
        {
            return;
        }
        // Status is resent only when open or closed differs from what the page last got, and not
        // during a job whose status would be overwritten.
        if (!_mesgul && OyunAcik() != _acikYazili)
        {
            DurumYolla();
        }
        CizimHizi();
    }

    private async void BakimaBak(int enAzMs)
    {
        // One request at a time, and none while minimised or before the page is ready.
        if (!_mesajHazir || _bakimaBakiliyor || IsDisposed
            || WindowState == FormWindowState.Minimized)
        {
            return;
        }
        // enAzMs 0 (timer, ready message) always passes; activation passes 5000, so a check is
        // skipped if the last one ended under 5 s ago.
        if (Environment.TickCount64 - _bakimSon < enAzMs)
        {
            return;
        }
        _bakimaBakiliyor = true;
        try
        {
            var bakimda = await SunucuDurumu.BakimdaMi();
            // A null answer counts as a failed read; any real answer resets the count.
            _bakimHata = bakimda == null ? _bakimHata + 1 : 0;
            // Trace while locked: the first null gives count 1 and karar true, the second gives 2
            // and still true, the third gives 3 and false, which drops the lock and logs it as
            // unreadable; when not locked, a null keeps false.
            var karar = bakimda ?? (_bakim && _bakimHata < 3); // geçici okuma hatası kilidi düşürmesin
            // An unchanged decision sends nothing.
            if (karar == _bakim || IsDisposed)
            {
                return;
            }
            _bakim = karar;
            Yollar.Log(karar ? "bakım başladı"
                : bakimda == null ? "bakım durumu okunamıyor, kilit kaldırıldı" : "bakım bitti");
            if (!_mesgul)
            {
                DurumYolla();
            }
        }
        catch (Exception e)
        {
            Yollar.Log("bakım durumu: " + e.Message);
        }
        finally
        {
            // The time is recorded in finally, also after errors, so the minimum interval counts
            // from the end of each attempt.
            _bakimSon = Environment.TickCount64;
            _bakimaBakiliyor = false;
        }
    }

    private async void NotlaraBak(bool hemen)
    {
        if (!_mesajHazir || _notlarOkunuyor || IsDisposed)
        {
            return;
        }
        // hemen skips the minimised and schedule checks but not the in-flight check.
        if (!hemen)
        {
            if (WindowState == FormWindowState.Minimized
                || Environment.TickCount64 < _notSonraki)
            {
                return;
            }
        }
        _notlarOkunuyor = true;
        string? gelen = null;
        try
        {
            gelen = await YamaNotlari.Oku();
            // A null result sends nothing and schedules the next try 2 minutes later rather than
            // 30.
            if (gelen != null && !IsDisposed)
            {
                Yolla(new Dictionary<string, object?> { ["tip"] = "notlar", ["veri"] = gelen });
            }
        }
        catch (Exception e)
        {
            Yollar.Log("güncelleme notları: " + e.Message);
        }
        finally
        {
            // Okunamadıysa 2 dk, okunduysa 30 dk sonra yeniden bakılır
            _notSonraki = Environment.TickCount64 + (gelen != null ? 1_800_000 : 120_000);
            _notlarOkunuyor = false;
        }
    }

    /// Hata kodları arayüz dizgeleriyle launcher tarafında eşleşiyor;
    /// ek, kısa açıklamadır.
    private void HataYolla(string? kod, string? ek = null)
    {
        // ek may be null; it is serialised as JSON null.
        Yolla(new Dictionary<string, object?> { ["tip"] = "hata", ["kod"] = kod, ["ek"] = ek });
    }

    private async Task Oyna(double gx, double gy, string dil = "")
    {
        // Ignored while busy; maintenance, a running game or a missing install each just resend
        // status, the last one also with the "dosya" error.
        if (_mesgul)
        {
            return;
        }
        if (_bakim)
        {
            DurumYolla();
            return;
        }
        if (OyunAcik())
        {
            DurumYolla();
            return;
        }
        if (!OyunBaslat.Kurulu)
        {
            DurumYolla();
            HataYolla("dosya");
            return;
        }
        _mesgul = true;
        IsikKatmani? isik = null;
        try
        {
            // The 3.3 s delay starts before the launch, so the game's start time overlaps it and
            // the minimise happens no sooner than 3.3 s after this point.
            var gecis = Task.Delay(3300);
            // Null when the window is not in normal state; then no light layer and no watcher.
            isik = IsikAc(gx, gy);
            // The language goes as two extra arguments only when Dil recognised it.
            var ek = dil.Length > 0 ? new[] { "--cos-lang", dil } : Array.Empty<string>();
            var s = await Task.Run(() => OyunBaslat.Baslat(ek));
            OyunaBaglan(s);
            if (isik != null)
            {
                // Not awaited; the watcher releases the light layer when the game window answers,
                // the process ends, or 12 s pass.
                _ = OyunHazirIzle(s, isik);
            }
            await gecis;
            // The launcher minimises only if the game is still running after the delay.
            if (OyunAcik())
            {
                WindowState = FormWindowState.Minimized;
            }
            DurumYolla();
        }
        catch (Exception e)
        {
            // On failure the light layer is cut at once instead of waiting for the watcher.
            isik?.Kes();
            Yollar.Log("oyna hatası: " + e);
            DurumYolla();
            HataYolla("baslat", e.Message);
        }
        finally
        {
            // Busy is cleared before waiting for the light layer, so new page commands are
            // accepted meanwhile.
            _mesgul = false;
            OyunuTazele();
        }
        if (isik != null)
        {
            // After the layer finishes, the launcher's memory is trimmed on the thread pool only
            // if the window ended up minimised.
            await isik.Bitti;
        }
        if (WindowState == FormWindowState.Minimized)
        {
            _ = Task.Run(Bellek.Kucult);
        }
    }

    private IsikKatmani? IsikAc(double gx, double gy)
    {
        if (WindowState != FormWindowState.Normal)
        {
            return null;
        }

        // Example: client area at screen (100,50) sized 1775x998 with x and y 0.5 gives centre
        // (988,549).
        var sinir = RectangleToScreen(ClientRectangle);
        var merkez = new Point(
            sinir.X + (int)Math.Round(sinir.Width * gx),
            sinir.Y + (int)Math.Round(sinir.Height * gy));
        // The last argument is the on-screen canvas scale, about 1.479 for a 1775-wide client.
        var k = new IsikKatmani(Screen.FromControl(this).Bounds, sinir, merkez, sinir.Width / (double)TasarimG);
        // Hazır bildirimi başka iş parçacığından geliyor; web tarafına arayüz iş parçacığından gider.
        _ = k.Hazir.ContinueWith(h =>
        {
            // Only a true result tells the page the light is up; a false result sends nothing.
            if (h.Result)
            {
                Arayuz(() => Yolla(new Dictionary<string, object?> { ["tip"] = "isik" }));
            }
        }, TaskScheduler.Default);
        return k;
    }

    /// Oyun penceresi görünür olup yanıt verene, süreç bitene ya da 12 sn dolana
    /// kadar bekler; ardından ışık katmanını serbest bırakır.
    private static async Task OyunHazirIzle(Process oyun, IsikKatmani isik)
    {
        try
        {
            var saat = Stopwatch.StartNew();
            var hwnd = nint.Zero;
            // Polls every 120 ms for at most 12 s.
            while (saat.ElapsedMilliseconds < 12_000)
            {
                try
                {
                    // An exited or inaccessible process ends the wait at once; finally still
                    // releases the layer.
                    if (oyun.HasExited)
                    {
                        return;
                    }
                }
                catch
                {
                    return;
                }
                if (hwnd == nint.Zero)
                {
                    // Process caches MainWindowHandle, so Refresh is needed before each read until
                    // a handle appears; once found it is kept.
                    try { oyun.Refresh(); hwnd = oyun.MainWindowHandle; } catch { }
                }
                if (hwnd != nint.Zero && IsWindowVisible(hwnd) && PencereYanitVeriyor(hwnd))
                {
                    // After the window first answers, a further 500 ms passes before the layer is
                    // released.
                    await Task.Delay(500).ConfigureAwait(false);
                    return;
                }
                await Task.Delay(120).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            Yollar.Log("oyun hazır izleme: " + e.Message);
        }
        finally
        {
            isik.Serbest();
        }
    }

    private static bool PencereYanitVeriyor(nint hwnd)
    {
        const int birKare = 350;
        // A zero return means the call timed out after 350 ms or failed, so the window counts as
        // not yet responding.
        return SendMessageTimeout(hwnd, WM_NULL, 0, 0,
            SMTO_ABORTIFHUNG | SMTO_BLOCK, birKare, out _) != 0;
    }

    private async Task Kur()
    {
        // Install and repair share KurulumIsi and differ only in the status string and the Kurulum
        // method they run.
        await KurulumIsi("kuruluyor", (k, t) => k.KurAsync(t));
    }

    private async Task Onar()
    {
        await KurulumIsi("onariliyor", (k, t) => k.OnarAsync(t));
    }

    private async Task KurulumIsi(string durum, Func<Kurulum, CancellationToken, Task<bool>> calistir)
    {
        if (!IseBasla(durum))
        {
            return;
        }
        // The token source is stored in the field so "iptal" can reach it; the local copy is what
        // finally disposes.
        var iptal = _iptal = new CancellationTokenSource();
        var k = new Kurulum();
        long son = 0;
        var sonKod = "";
        k.Ilerleme += b =>
        {
            var simdi = Environment.TickCount64;
            // Same code below 100 % within 100 ms of the last sent update is dropped; a new code
            // or 100 % always passes. Example: A 40 % at 1000 ms is sent, A 41 % at 1050 ms
            // dropped, B 0 % at 1060 ms sent.
            if (b.Kod == sonKod && b.Yuzde < 100 && simdi - son < 100)
            {
                return; // hızlı indirmede arayüz mesajla boğulmasın
            }
            son = simdi;
            sonKod = b.Kod;
            Arayuz(() => Yolla(new Dictionary<string, object?>
            {
                ["tip"] = "ilerleme", ["kod"] = b.Kod,
                ["yuzde"] = b.Yuzde, ["inen"] = b.Inen, ["toplam"] = b.Toplam,
            }));
        };
        bool tamam;
        try
        {
            // The job runs on the thread pool; if it throws, finally still clears busy and the
            // token, and the exception reaches OnMesaj's catch.
            tamam = await Task.Run(() => calistir(k, iptal.Token));
        }
        finally
        {
            _mesgul = false;
            _iptal = null;
            iptal.Dispose();
        }
        Bellek.Bosalt();
        DurumYolla();
        // Success sends a result only for "saglam" or "onarildi"; failure sends Sonuc as the error
        // code with Ek unless it was a cancellation.
        if (tamam && k.Sonuc is "saglam" or "onarildi")
        {
            Yolla(new Dictionary<string, object?> { ["tip"] = "sonuc", ["kod"] = k.Sonuc });
        }
        else if (!tamam && k.Sonuc != "iptal")
        {
            HataYolla(k.Sonuc, k.Ek);
        }
    }

    private async Task Kaldir()
    {
        if (!IseBasla("kaldiriliyor"))
        {
            return;
        }
        bool tamam;
        try
        {
            // Uninstall has no token, so "iptal" cannot stop it; false sends the "kaldir" error
            // after the status.
            tamam = await Task.Run(() => new Kurulum().Kaldir());
        }
        finally
        {
            _mesgul = false;
        }
        DurumYolla();
        if (!tamam)
        {
            HataYolla("kaldir");
        }
    }

    /// Kurulum/onarım/kaldırma tek seferde ve yalnız oyun kapalıyken koşar.
    private bool IseBasla(string durum)
    {
        // Busy rejects silently; an open game rejects with status plus the "acik" error. On
        // success the caller owns the busy flag and must clear it.
        if (_mesgul)
        {
            return false;
        }
        if (OyunAcik())
        {
            DurumYolla();
            HataYolla("acik");
            return false;
        }
        _mesgul = true;
        DurumYolla(durum);
        return true;
    }

    /// Arayüzün kare hızı: simge durumunda 0, oyun açıkken 30/5, değilse 60/30
    /// (öndeyken/arkadayken).
    private void CizimHizi()
    {
        if (!_mesajHazir || IsDisposed)
        {
            return;
        }
        var goruniyor = WindowState != FormWindowState.Minimized;
        // Simge durumundan dönerken oyun durumu değiştiyse arayüzü tazele.
        if (goruniyor && _fps == 0 && !_mesgul && OyunAcik() != _acikYazili)
        {
            DurumYolla();
        }
        // Example: visible, game open, window in background gives 5; visible, no game, in
        // foreground gives 60.
        var fps = !goruniyor ? 0 : _acikYazili ? (_etkin ? 30 : 5) : (_etkin ? 60 : 30);
        // Açık süreç olaya abone edilebildiyse anket gereksiz.
        _yokla.Enabled = goruniyor
            && (_oyun == null || !_acikYazili || !IzlenebilirMi(_oyun));
        // Both timers stop while minimised; otherwise the maintenance timer always runs.
        _bakimSaati.Enabled = goruniyor;
        // An unchanged rate sends nothing and leaves memory settings alone.
        if (fps == _fps)
        {
            return;
        }
        if (_fps == 0) // arka plandan dönüyor
        {
            BakimaBak(5000);
        }
        _fps = fps;
        Yolla(new Dictionary<string, object?> { ["tip"] = "cizim", ["fps"] = fps });
        try
        {
            // Minimised sets the low memory target, any other rate the normal one; a failure is
            // ignored.
            _web.CoreWebView2.MemoryUsageTargetLevel = fps == 0
                ? CoreWebView2MemoryUsageTargetLevel.Low : CoreWebView2MemoryUsageTargetLevel.Normal;
        }
        catch
        {
        }
        // Minimised and idle also trims memory on the thread pool.
        if (fps == 0 && !_mesgul)
        {
            _ = Task.Run(Bellek.Kucult);
        }
    }

    private static bool IzlenebilirMi(Process p)
    {
        try
        {
            // True only if exit events are on and the process is alive; any exception gives false,
            // which keeps polling on.
            return p.EnableRaisingEvents && !p.HasExited;
        }
        catch
        {
            return false;
        }
    }

    private void Yolla(Dictionary<string, object?> d)
    {
        if (!_mesajHazir || _web.CoreWebView2 == null)
        {
            return;
        }
        try
        {
            // The dictionary is serialised to a JSON object whose "tip" field names the message
            // kind; posting errors are swallowed.
            _web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(d));
        }
        catch
        {
        }
    }

    private void Arayuz(Action a)
    {
        try
        {
            if (IsHandleCreated && !IsDisposed)
            {
                // BeginInvoke queues the action on the UI thread without waiting; a handle torn
                // down in between raises InvalidOperationException, which is ignored.
                BeginInvoke(a);
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    private static void DisLinkAc(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }
        // Only http and https addresses are opened, through the shell's default handler; anything
        // else is dropped.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Yollar.Log("dış link açılamadı: " + e.Message);
        }
    }

    // İkinci kopya açılınca çalışan pencereyi öne getirmek için yayın mesajı.
    private static readonly int WmGoster = RegisterWindowMessage("PiratesOfBarbarossa.Launcher.Goster" + Yollar.OrnekEki);

    public static void AcikOlaniGoster()
    {
        // -1 lets any process take the foreground, so the running copy can bring itself forward
        // when it gets the broadcast.
        AllowSetForegroundWindow(-1);
        PostMessage(0xFFFF, WmGoster, 0, 0);
    }

    protected override void WndProc(ref Message m)
    {
        // The message id comes from RegisterWindowMessage on the same string, which includes
        // Yollar.OrnekEki, so only windows that registered that exact name react; the message is
        // consumed here.
        if (m.Msg == WmGoster)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            Activate();
            return;
        }
        base.WndProc(ref m);
    }

    private void PencereSurukle()
    {
        if (WindowState != FormWindowState.Normal)
        {
            return;
        }
        // Mouse capture held by the web control is released first, so the caption click can start
        // the drag.
        ReleaseCapture();
        _ = SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
    }

    private void YuvarlakKose()
    {
        try
        {
            int yuvarlak = 2; // ROUND
            // The return value is discarded, so a refused request just leaves square corners.
            _ = DwmSetWindowAttribute(Handle, 33, ref yuvarlak, sizeof(int));
        }
        catch
        {
            // Windows 11 öncesinde desteklenmez
        }
    }
}
