// Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2.WinForms and .Core), which needs
// Edge's runtime and WebView2Loader.dll on Windows. Only the members MainForm calls. The runtime
// counts as present; Navigate names the file the host-to-folder mapping gives, and the page's side
// is played over standard input and output: each line read is one message from the page, each
// message to the page is written as one line.
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public double ZoomFactor { get; set; } = 1;
        /// <summary>null until EnsureCoreWebView2Async.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        /// <summary>
        /// Unlike WebView2, which starts Edge's runtime asynchronously and uses the given
        /// environment, this stub ignores ortam and finishes at once. The first call creates
        /// CoreWebView2, and later calls keep it.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? ortam = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2BrowsingDataKinds { DiskCache = 2 }
    public enum CoreWebView2MemoryUsageTargetLevel { Normal, Low }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// This always returns a fixed string, so the runtime always counts as present. The real
        /// method throws WebView2RuntimeNotFoundException when no runtime is installed.
        /// </summary>
        public static string GetAvailableBrowserVersionString() => "vekil";
        /// <summary>
        /// Both folder arguments are ignored here. The real method uses them for the browser
        /// executable and the user data.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? tarayiciKlasor = null, string? veriKlasor = null) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2Profile
    {
        /// <summary>
        /// This does nothing and completes at once, so no cache is cleared.
        /// </summary>
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds turler) => Task.FromResult(0);
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; set; }
    }

    public class CoreWebView2
    {
        readonly Control _kontrol;
        readonly Dictionary<string, string> _eslemeler = new(StringComparer.OrdinalIgnoreCase);
        string? _adres;
        Thread? _dinleyici;

        internal CoreWebView2(Control kontrol) => _kontrol = kontrol;

        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Profile Profile { get; } = new();
        public CoreWebView2MemoryUsageTargetLevel MemoryUsageTargetLevel { get; set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

        /// <summary>
        /// The access kind is ignored, and the host only maps to a folder that Navigate resolves. A
        /// later call with the same host, compared without regard to case, replaces the folder.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string ad, string klasor, CoreWebView2HostResourceAccessKind tur) =>
            _eslemeler[ad] = klasor;

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel)
            {
                Console.WriteLine("gezinme engellendi: " + uri);
                return;
            }
            _adres = uri;
            var u = new Uri(uri);
            var dosya = _eslemeler.TryGetValue(u.Host, out var kok)
                ? Path.Combine(kok, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')) : null;
            Console.WriteLine(dosya != null && File.Exists(dosya) ? "sayfa: " + dosya : "sayfa yok: " + uri);
            if (_dinleyici != null) return;
            // Sayfanın gönderdiği her satır arayüz iş parçacığında WebMessageReceived olur.
            _dinleyici = new Thread(() =>
            {
                string? satir;
                while ((satir = Console.In.ReadLine()) != null)
                {
                    var json = satir.Trim();
                    if (json.Length > 0)
                        _kontrol.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json))));
                }
            }) { IsBackground = true };
            _dinleyici.Start();
        }

        public void Reload()
        {
            if (_adres != null) Navigate(_adres);
        }

        public void PostWebMessageAsJson(string json) => Console.WriteLine(json);
    }
}
