/*
 * Hosts the web panel in a WebView2 control and bridges it to local services: sync, idle-time
 * encrypted backup, serial caller ID and raw printing. The constructor builds the services and a
 * 30-second timer but starts neither; InitializeWebViewAsync does that once the browser core is
 * ready, and then sets _webViewInitialized, which gates later use of CoreWebView2. Cookies from
 * the panel origin are handed to SyncService before each sync: a full sync after a successful
 * navigation, a delta sync on each tick. Page requests arrive as JSON web messages, and replies go
 * back as a desktop_ipc DOM event.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using ZenleVo.Services;
using Microsoft.Web.WebView2.Core;

namespace ZenleVo
{
    public partial class MainWindow : Window
    {
        private readonly SyncService _syncService;
        private readonly BackupService _backupService;
        private readonly CallerIdService _callerIdService;

        private readonly System.Windows.Threading.DispatcherTimer _syncTimer;
        /// <summary>
        /// Set only after EnsureCoreWebView2Async succeeds. CoreWebView2 is null before then, so
        /// SendIpcResponse and ExtractCookiesAndSyncAsync return early while this is false.
        /// </summary>
        private bool _webViewInitialized = false;

        public MainWindow()
        {
            App.Log("MainWindow: InitializeComponent() baslatiliyor...");
            InitializeComponent();
            App.Log("MainWindow: InitializeComponent() tamamlandi.");

            // Load application icon safely
            try
            {
                // Tries the embedded pack resource first, then app_icon.ico beside the executable;
                // if both fail, the window keeps its default icon.
                Uri iconUri = new Uri("pack://application:,,,/app_icon.ico", UriKind.RelativeOrAbsolute);
                this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(iconUri);
                App.Log("MainWindow: Uygulama simgesi gömülü kaynaklardan yüklendi.");
            }
            catch (Exception iconEx)
            {
                App.Log("[Simgesel Uyarı] Gömülü simge yüklenemedi: " + iconEx.Message + ". Diskten aranıyor...");
                try
                {
                    string localIcon = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_icon.ico");
                    if (System.IO.File.Exists(localIcon))
                    {
                        this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(localIcon));
                        App.Log("MainWindow: Uygulama simgesi yerel diskten yüklendi.");
                    }
                }
                catch (Exception fallbackEx)
                {
                    App.Log("[Simgesel Uyarı] Diskten simge yükleme başarısız: " + fallbackEx.Message + ". Varsayılan simge kullanılacak.");
                }
            }

            // Initialize backend modules
            App.Log("MainWindow: Servisler baslatiliyor...");
            _syncService = new SyncService();
            // 300 is the idle threshold in seconds, so a backup is considered only after five
            // minutes without input.
            _backupService = new BackupService(300);
            _callerIdService = new CallerIdService();
            App.Log("MainWindow: Servisler baslatildi.");

            // Events
            _syncService.ConnectionStatusChanged += SyncService_ConnectionStatusChanged;
            _callerIdService.CallerIdReceived += CallerIdService_CallerIdReceived;

            // Sync timer running every 30 seconds
            _syncTimer = new System.Windows.Threading.DispatcherTimer();
            // Configured here but started only after WebView2 is ready, so no tick can try to read
            // cookies earlier.
            _syncTimer.Interval = TimeSpan.FromSeconds(30);
            _syncTimer.Tick += SyncTimer_Tick;

            // WebView2 async initialization
            InitializeWebViewAsync();
        }

        /// <summary>
        /// Declared async void so the constructor can start it without awaiting. Any failure, such
        /// as a missing WebView2 Runtime, is caught here, reported, and ends the application.
        /// </summary>
        private async void InitializeWebViewAsync()
        {
            try
            {
                App.Log("InitializeWebView: WebView2 alt yapisi kuruluyor...");
                await MyWebView.EnsureCoreWebView2Async();
                _webViewInitialized = true;
                App.Log("InitializeWebView: WebView2 alt yapisi basariyla kuruldu.");

                // Configure WebView2 settings
                var settings = MyWebView.CoreWebView2.Settings;
                settings.AreDefaultContextMenusEnabled = false; // Disable right-click for desktop feel
                settings.AreDevToolsEnabled = false;            // Disable DevTools in production
                settings.AreHostObjectsAllowed = false;
                settings.IsScriptEnabled = true;
                settings.IsWebMessageEnabled = true;

                // Attach navigation events
                MyWebView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;

                // Attach IPC listener for messages from the web panel
                MyWebView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                App.Log("InitializeWebView: Olay dinleyicileri baglandi.");

                // Hide loading overlay
                LoadingOverlay.Visibility = Visibility.Collapsed;

                // Start timer
                _syncTimer.Start();
                App.Log("InitializeWebView: Zamanlayicilar baslatildi.");

                // Start Caller ID (defaults configured to COM3)
                _callerIdService.StartListening("COM3");
            }
            catch (Exception ex)
            {
                App.Log($"InitializeWebView HATA: {ex}");
                MessageBox.Show($"WebView2 başlatılamadı. Lütfen WebView2 Runtime'ın yüklü olduğundan emin olun.\nHata: {ex.Message}", 
                                "Kritik Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        private async void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Every successful navigation, including the first page load, triggers a full sync;
            // failed navigations trigger none.
            if (e.IsSuccess)
            {
                await ExtractCookiesAndSyncAsync(true);
            }
        }

        // Inter-Process Communication (IPC) handler for Web App requests
        private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Only accept messages from the official trusted origin
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var sourceUri)
                || !string.Equals(sourceUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(sourceUri.Host, "panel.torrirex.example", StringComparison.OrdinalIgnoreCase))
            {
                // Reached when the sender URI fails to parse, is not HTTPS, or names another host.
                // The host comparison ignores case.
                return;
            }

            try
            {
                // Expects a string holding JSON such as {action: print, payload: base64 text}. A
                // non-string message or invalid JSON throws and is swallowed below, and any other
                // action is ignored.
                var jsonStr = e.TryGetWebMessageAsString();
                using var doc = JsonDocument.Parse(jsonStr);
                var root = doc.RootElement;

                if (root.TryGetProperty("action", out var actionElement))
                {
                    var action = actionElement.GetString() ?? "";
                    if (action == "print")
                    {
                        // Handle print command
                        if (root.TryGetProperty("payload", out var payloadElement))
                        {
                            var base64Payload = payloadElement.GetString() ?? "";
                            var defaultPrinter = GetDefaultPrinterName();
                            // An empty payload produces no print_status reply at all, while a
                            // payload that is not valid base64 produces success false.
                            if (!string.IsNullOrEmpty(base64Payload))
                            {
                                var status = PrintService.SendBase64ToPrinter(defaultPrinter, base64Payload);
                                SendIpcResponse("print_status", new { success = status, printer = defaultPrinter });
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently ignore malformed json messages
            }
        }

        private void SendIpcResponse(string action, object data)
        {
            if (!_webViewInitialized) return;
            var response = new { action = action, data = data };
            string jsonResponse = JsonSerializer.Serialize(response);
            // Backslashes are doubled before quotes are escaped so the JSON fits inside the
            // single-quoted JS string below; the reverse order would double the backslashes added
            // for quotes. Example: {"ok":true} becomes {\"ok\":true}, and the page must JSON.parse
            // detail to get the object back.
            var escapedJson = jsonResponse.Replace("\\", "\\\\").Replace("\"", "\\\"");

            string jsCommand = $"window.dispatchEvent(new CustomEvent('desktop_ipc', {{ detail: '{escapedJson}' }}))";
            // Dispatcher.Invoke moves the call onto the UI thread, because caller-ID events arrive
            // on the serial port's thread. The script task is not awaited.
            Dispatcher.Invoke(() => MyWebView.CoreWebView2.ExecuteScriptAsync(jsCommand));
        }

        private string GetDefaultPrinterName()
        {
            try
            {
                var defaultQueue = System.Printing.LocalPrintServer.GetDefaultPrintQueue();
                return defaultQueue.FullName;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs every 30 s on the UI thread: first the backup check, which applies its own idle and
        /// hourly limits, then a delta sync.
        /// </summary>
        private async void SyncTimer_Tick(object? sender, EventArgs e)
        {
            // Check for idle trigger backup
            _backupService.CheckAndTriggerBackup();

            // Proactively sync cookies and delta sync
            await ExtractCookiesAndSyncAsync();
        }

        private async Task ExtractCookiesAndSyncAsync(bool fullSync = false)
        {
            if (!_webViewInitialized) return;

            try
            {
                var cookies = await MyWebView.CoreWebView2.CookieManager.GetCookiesAsync("https://panel.torrirex.example");
                var sb = new StringBuilder();
                foreach (var cookie in cookies)
                {
                    // Builds a Cookie header. For example, cookies a=1 and b=2 give "a=1; b=2; ",
                    // which TrimEnd reduces to "a=1; b=2". With no cookies the result is empty and
                    // no sync runs.
                    sb.Append($"{cookie.Name}={cookie.Value}; ");
                }

                var cookieHeader = sb.ToString().TrimEnd(' ', ';');
                if (!string.IsNullOrEmpty(cookieHeader))
                {
                    _syncService.UpdateCookies(cookieHeader);

                    if (fullSync)
                    {
                        await _syncService.PerformFullSyncAsync();
                    }
                    else
                    {
                        await _syncService.PerformDeltaSyncAsync();
                    }
                }
            }
            catch (Exception)
            {
                // Silent fail to ensure smooth user experience
            }
        }

        private void SyncService_ConnectionStatusChanged(object? sender, bool isOnline)
        {
            // Dispatcher.Invoke lets the event be raised from any thread. The status panel is
            // shown in both states; only the banner and the text change.
            Dispatcher.Invoke(() =>
            {
                if (isOnline)
                {
                    OfflineBanner.Visibility = Visibility.Collapsed;
                    StatusPanel.Visibility = Visibility.Visible;
                    StatusText.Text = "Çevrimiçi";
                }
                else
                {
                    OfflineBanner.Visibility = Visibility.Visible;
                    StatusPanel.Visibility = Visibility.Visible;
                    StatusText.Text = "Çevrimdışı (Yedekler Aktif)";
                }
            });
        }

        private void CallerIdService_CallerIdReceived(object? sender, CallerIdEventArgs e)
        {
            SendIpcResponse("caller_id", new { phone = e.PhoneNumber });
        }

        // Panel Controls
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
            }
            else
            {
                this.WindowState = WindowState.Maximized;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _callerIdService.StopListening();
            this.Close();
        }
    }
}
