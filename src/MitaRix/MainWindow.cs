/*
 * Hosts the school site in a WebView2 control behind a splash window and turns messages posted by
 * the page into desktop actions. OnLoaded loads the config, shows the splash and calls
 * InitializeWebViewAsync, which wires settings, host objects, injected scripts and event handlers
 * before the first navigation starts. Two injected scripts post strings back to the host: a
 * diagnostics script that forwards sanitised console and error output, and a control-bar script
 * whose buttons request reload, settings, minimise and similar actions. Keyboard shortcuts reach
 * the same actions. Optional request logging pairs each web request with its response through a
 * shared dictionary of timing queues.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace MitaRix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set in OnLoaded and shown until the page posts "preload-complete"; it is then closed and set
    /// back to null, so the progress and completion branches in OnWebMessageReceived do nothing
    /// after that.
    /// </summary>
    private SplashWindow? _splashWindow;
    /// <summary>
    /// The flag on window makes a second run in the same document return at once. sanitize masks
    /// bearer tokens, token, password and secret query values, and dotted base64url strings. send
    /// trims message to 4000 and detail to 8000 characters and reports only origin plus path, so
    /// query strings never leave the page. It adds the "mitarix-log|" prefix that
    /// OnWebMessageReceived strips. console.error and console.warn are forwarded to the host;
    /// console.info and console.log are only sanitised in place and never sent.
    /// </summary>
    private const string BrowserDiagnosticsScript = """
        (function () {
            if (window.__mitarixDiagnosticsInstalled) return;
            window.__mitarixDiagnosticsInstalled = true;

            function sanitize(value) {
                return String(value ?? '')
                    .replace(/Bearer\s+[^\s,;]+/gi, 'Bearer [redacted]')
                    .replace(/([?&](?:access_token|refresh_token|token|password|secret)=)[^\s&#]+/gi, '$1[redacted]')
                    .replace(/\beyJ[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{10,}(?:\.[A-Za-z0-9_-]{10,})?\b/g, '[redacted-jwt]');
            }

            function send(level, eventName, message, detail) {
                try {
                    const payload = JSON.stringify({
                        level,
                        eventName,
                        message: sanitize(message).slice(0, 4000),
                        detail: detail ? sanitize(detail).slice(0, 8000) : null,
                        url: location.origin + location.pathname
                    });
                    window.chrome?.webview?.postMessage('mitarix-log|' + payload);
                } catch (_) { }
            }

            window.addEventListener('error', function (event) {
                send('Error', 'javascript_error', event.message, event.error?.stack || `${event.filename}:${event.lineno}:${event.colno}`);
            });
            window.addEventListener('unhandledrejection', function (event) {
                const reason = event.reason;
                send('Error', 'javascript_unhandled_rejection', reason?.message || reason, reason?.stack);
            });

            const originalError = console.error.bind(console);
            console.error = function (...args) {
                const safeArgs = args.map(sanitize);
                send('Error', 'javascript_console_error', safeArgs.join(' '), null);
                originalError(...safeArgs);
            };
            const originalWarn = console.warn.bind(console);
            console.warn = function (...args) {
                const safeArgs = args.map(sanitize);
                send('Warning', 'javascript_console_warning', safeArgs.join(' '), null);
                originalWarn(...safeArgs);
            };
            const originalInfo = console.info.bind(console);
            console.info = function (...args) {
                const safeArgs = args.map(sanitize);
                originalInfo(...safeArgs);
            };
            const originalLog = console.log.bind(console);
            console.log = function (...args) {
                const safeArgs = args.map(sanitize);
                originalLog(...safeArgs);
            };
        })();
        """;

    /// <summary>
    /// Fills each placeholder with the literal true or false so the result is valid JavaScript. It
    /// reads _config each time it is called, so reinjection after ReloadPage or OpenSettingsDialog
    /// uses the current flags.
    /// </summary>
    private string GetKioskControlsScript()
    {
        return KioskControlsScript
            .Replace("__ALLOW_DOMAIN_SETTINGS__", _config.AllowDomainSettings ? "true" : "false")
            .Replace("__ALLOW_DEVTOOLS__", _config.AllowDevTools ? "true" : "false")
            .Replace("__ALLOW_DIAGNOSTICS_FOLDER__", _config.AllowDiagnosticsFolder ? "true" : "false");
    }

    /// <summary>
    /// ensureSchoolyControls returns early while an element with the bar's id exists, so repeated
    /// runs never duplicate it. If neither body nor documentElement exists yet, it retries once on
    /// DOMContentLoaded. The 2000 ms interval re-adds the bar when the page removes it, and the
    /// window flag keeps one interval per document. Buttons for settings, devtools and the log
    /// folder are left out when their flag is false. The host still checks the same flags for these
    /// messages, so posting one by hand does nothing while the flag is off.
    /// </summary>
    private const string KioskControlsScript = """
        (function() {
            const allowDomainSettings = __ALLOW_DOMAIN_SETTINGS__;
            const allowDevTools = __ALLOW_DEVTOOLS__;
            const allowDiagnosticsFolder = __ALLOW_DIAGNOSTICS_FOLDER__;

            function ensureSchoolyControls() {
                if (document.getElementById('mitarix-bar')) return;
                const root = document.body || document.documentElement;
                if (!root) {
                    document.addEventListener('DOMContentLoaded', ensureSchoolyControls, { once: true });
                    return;
                }

                const bar = document.createElement('div');
                bar.id = 'mitarix-bar';
                Object.assign(bar.style, {
                    position: 'fixed',
                    top: '16px',
                    right: '16px',
                    display: 'flex',
                    alignItems: 'center',
                    gap: '8px',
                    zIndex: '2147483647',
                    background: 'rgba(15, 23, 42, 0.85)',
                    backdropFilter: 'blur(8px)',
                    padding: '6px 10px',
                    borderRadius: '30px',
                    border: '1px solid rgba(255, 255, 255, 0.15)',
                    boxShadow: '0 8px 24px rgba(0, 0, 0, 0.35)',
                    fontFamily: 'system-ui, -apple-system, sans-serif',
                    userSelect: 'none'
                });

                function createBtn(id, html, title, bg, hoverBg, onClick) {
                    const btn = document.createElement('button');
                    btn.id = id;
                    btn.innerHTML = html;
                    btn.title = title;
                    Object.assign(btn.style, {
                        width: '34px',
                        height: '34px',
                        borderRadius: '50%',
                        border: 'none',
                        background: bg,
                        color: 'white',
                        display: 'flex',
                        alignItems: 'center',
                        justifyContent: 'center',
                        fontSize: '15px',
                        cursor: 'pointer',
                        transition: 'all 0.18s ease',
                        outline: 'none'
                    });
                    btn.onmouseenter = () => { btn.style.transform = 'scale(1.1)'; btn.style.background = hoverBg; };
                    btn.onmouseleave = () => { btn.style.transform = 'scale(1)'; btn.style.background = bg; };
                    btn.onclick = onClick;
                    return btn;
                }

                // Ayarlar (Okul Değiştir) Butonu
                const settingsBtn = createBtn('schooly-btn-settings', '&#9881;', 'Okul / Alan Adı Ayarları (Ctrl+Shift+S)', '#334155', '#475569', () => {
                    if (window.chrome && window.chrome.webview) {
                        window.chrome.webview.postMessage('open-settings');
                    }
                });

                // Yenile Butonu
                const reloadBtn = createBtn('schooly-btn-reload', '&#8635;', 'Sayfayı Yenile', '#334155', '#475569', () => {
                    if (window.chrome && window.chrome.webview) {
                        window.chrome.webview.postMessage('reload-app');
                    } else {
                        location.reload();
                    }
                });

                const devToolsBtn = createBtn('mitarix-btn-devtools', '&#128736;', 'Geliştirici Araçları (F12)', '#334155', '#475569', () => {
                    window.chrome?.webview?.postMessage('open-devtools');
                });

                const logsBtn = createBtn('mitarix-btn-logs', '&#128193;', 'Ayar ve Log Klasörünü Aç (Ctrl+Shift+L)', '#334155', '#475569', () => {
                    window.chrome?.webview?.postMessage('open-diagnostics-folder');
                });

                // Küçült Butonu (Görev Çubuğuna Küçültme)
                const minimizeBtn = createBtn('mitarix-btn-minimize', '&#9472;', 'Görev Çubuğuna Küçült (Ctrl+Shift+M)', '#334155', '#475569', () => {
                    window.chrome?.webview?.postMessage('minimize-app');
                });

                // Kapat Butonu (Kırmızı)
                const closeBtn = createBtn('schooly-btn-close', '&#10005;', 'Uygulamayı Kapat', '#EF4444', '#DC2626', () => {
                    if (window.chrome && window.chrome.webview) {
                        window.chrome.webview.postMessage('close-app');
                    }
                });

                if (allowDomainSettings) bar.appendChild(settingsBtn);
                bar.appendChild(reloadBtn);
                if (allowDevTools) bar.appendChild(devToolsBtn);
                if (allowDiagnosticsFolder) bar.appendChild(logsBtn);
                bar.appendChild(minimizeBtn);
                bar.appendChild(closeBtn);

                root.appendChild(bar);
            }

            ensureSchoolyControls();
            if (!window.__schoolyControlsInterval) {
                window.__schoolyControlsInterval = setInterval(ensureSchoolyControls, 2000);
            }
        })();
        """;

    /// <summary>
    /// Holds defaults until OnLoaded replaces it. OpenSettingsDialog, ReloadPage and OpenDevTools
    /// replace it again, so handlers always read the most recently loaded values.
    /// </summary>
    private AppConfig _config = new();
    /// <summary>
    /// ToggleFullscreenMode is the only code that flips this. Because it starts true, the first
    /// toggle switches to a normal bordered window.
    /// </summary>
    private bool _isFullscreen = true;
    /// <summary>
    /// The id of the control-bar script registered at start, built with the flags of that time.
    /// ReloadPage removes it, so a changed flag is not overridden by the old bar.
    /// </summary>
    private string? _kioskControlsScriptId;
    /// <summary>
    /// Keyed by "METHOD|uri". A queue is kept per key because the same URL can be in flight several
    /// times, and responses are matched to requests in first-in, first-out order.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentQueue<WebRequestTrace>> _pendingWebRequests = new();

    /// <summary>
    /// Config loading and WebView setup wait for Loaded, so until then _config keeps its defaults.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void MinimizeToTaskbar()
    {
        WindowState = WindowState.Minimized;
        KioskLogger.Info("app_minimized_to_taskbar", "Uygulama görev çubuğuna küçültüldü.");
    }

    /// <summary>
    /// The main window stays hidden while the splash shows the subdomain. OnWebMessageReceived
    /// shows it again on "preload-complete". Setup failures are caught inside
    /// InitializeWebViewAsync, so none escape this async void handler.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _config = ConfigService.Load();
        Title = _config.EffectiveDisplayTitle;

        Hide();
        _splashWindow = new SplashWindow(_config.Subdomain);
        _splashWindow.Show();

        await InitializeWebViewAsync();
    }

    /// <summary>
    /// Source is assigned only after every setting, host object, script and handler is registered,
    /// so the first document already gets the scripts and its requests are already logged. Any
    /// exception in the sequence closes the splash, shows an error box and shuts the application
    /// down.
    /// </summary>
    private async Task InitializeWebViewAsync()
    {
        try
        {
            // Browser profile data and cache live under the application's data folder, which
            // OpenDiagnosticsFolder also opens.
            string cacheDir = Path.Combine(ConfigService.GetAppDataFolder(), "WebView2Cache");

            var options = new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = "--enable-service-workers --disk-cache-size=209715200"
            };

            // A null browser folder makes WebView2 use the installed runtime. When none is
            // available this throws and the catch block below handles it.
            var env = await CoreWebView2Environment.CreateAsync(
                null, cacheDir, options);

            await WebView.EnsureCoreWebView2Async(env);
            // Same colour as the control bar's background, so the view is dark rather than white
            // before the page paints.
            WebView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(15, 23, 42);
            KioskLogger.Info("webview_initialized", "WebView2 başarıyla başlatıldı.", new
            {
                browserVersion = WebView.CoreWebView2.Environment.BrowserVersionString,
                cacheDirectory = cacheDir,
                devToolsEnabled = _config.AllowDevTools
            });

            // Context menus and devtools both follow AllowDevTools. ReloadPage applies them again
            // after rereading the config.
            WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled =
                _config.AllowDevTools;
            WebView.CoreWebView2.Settings.AreDevToolsEnabled =
                _config.AllowDevTools;
            WebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            WebView.CoreWebView2.Settings.IsZoomControlEnabled = false;

            // Exposed to page script under the names "schooly" and "schoolySqlite", on pages of the
            // configured site only (OnNavigationStarting).
            var bridge = new SchoolyBridge(this);
            WebView.CoreWebView2.AddHostObjectToScript("schooly", bridge);

            var sqliteBridge = new SqliteBridge(null);
            WebView.CoreWebView2.AddHostObjectToScript("schoolySqlite", sqliteBridge);

            // Only requests whose scheme, host and port match EffectiveUrl are allowed
            // automatically; for any other origin the state is left unchanged.
            WebView.CoreWebView2.PermissionRequested += (_, pArgs) =>
            {
                if (IsConfiguredSiteOrigin(pArgs.Uri))
                {
                    pArgs.State = CoreWebView2PermissionState.Allow;
                }
            };

            // Registered for every future document until ReloadPage removes it.
            // OnNavigationCompleted also runs it in the current document, and its id check and
            // interval flag make that second run add nothing.
            if (_config.ShowKioskControls)
            {
                _kioskControlsScriptId = await WebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    GetKioskControlsScript());
            }

            WebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            WebView.CoreWebView2.NavigationStarting += OnNavigationStarting;
            WebView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            WebView.CoreWebView2.ProcessFailed += OnWebViewProcessFailed;
            // The "*" filter with All contexts raises WebResourceRequested for every request. The
            // handlers return early when LogAllWebRequests is off.
            WebView.CoreWebView2.AddWebResourceRequestedFilter(
                "*",
                CoreWebView2WebResourceContext.All);
            WebView.CoreWebView2.WebResourceRequested += OnWebResourceRequested;
            WebView.CoreWebView2.WebResourceResponseReceived += OnWebResourceResponseReceived;
            // Registered for documents created from now on. Its own window flag guards against
            // installing twice in one document.
            await WebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                BrowserDiagnosticsScript);

            // Assigning Source starts the first navigation, which raises OnNavigationStarting and
            // later OnNavigationCompleted.
            WebView.Source = new Uri(_config.EffectiveUrl);

            // Arka planda otomatik güncelleme kanalını kontrol et
            _ = Task.Run(async () =>
            {
                // The update check waits 4 seconds, then runs on the UI thread through this
                // window's dispatcher.
                await Task.Delay(4000);
                await Dispatcher.InvokeAsync(() => UpdaterService.CheckForUpdatesAsync(this));
            });
        }
        catch (Exception ex)
        {
            // Any exception from environment creation to navigation ends here. The splash is
            // closed before the message box appears, and the application exits after the box is
            // dismissed.
            KioskLogger.Error("webview_initialization_failed", "WebView2 başlatılamadı.", ex);
            _splashWindow?.Close();
            MessageBox.Show(
                "Microsoft Edge WebView2 Runtime başlatılamadı.\n\n" +
                "Lütfen WebView2 Runtime'ı kurun:\n" +
                "https://developer.microsoft.com/tr-tr/microsoft-edge/webview2/\n\n" +
                "Hata: " + ex.Message,
                "WebView2 Gerekli",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Application.Current.Shutdown();
        }
    }

    private bool IsConfiguredSiteOrigin(string? uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var requested) ||
            !Uri.TryCreate(_config.EffectiveUrl, UriKind.Absolute, out var configured))
        {
            return false;
        }

        return Uri.Compare(
            requested,
            configured,
            UriComponents.SchemeAndServer,
            UriFormat.Unescaped,
            StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// The log records WebView.Source rather than a URI from the event args. The control-bar script
    /// then runs again so the bar exists in the document that just finished loading.
    /// </summary>
    private async void OnNavigationCompleted(
        object sender,
        CoreWebView2NavigationCompletedEventArgs e)
    {
        KioskLogger.Info("navigation_completed", "Sayfa navigasyonu tamamlandı.", new
        {
            success = e.IsSuccess,
            webErrorStatus = e.WebErrorStatus.ToString(),
            navigationId = e.NavigationId,
            url = KioskLogger.SanitizeUrl(WebView.Source?.ToString())
        });

        if (_config.ShowKioskControls)
        {
            await WebView.CoreWebView2.ExecuteScriptAsync(
                GetKioskControlsScript());
        }
    }

    /// <summary>
    /// Single entry point for strings posted by page script. A message that is not a string makes
    /// TryGetWebMessageAsString throw, and malformed JSON in a log message throws in
    /// LogBrowserMessage. Both are caught below and logged as a warning, so a bad message never
    /// stops the window.
    /// </summary>
    private void OnWebMessageReceived(
        object? sender,
        CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            string message = e.TryGetWebMessageAsString();
            // Checked before the switch because the log payload follows the prefix. Only the JSON
            // after the prefix is passed on.
            if (message.StartsWith("mitarix-log|", StringComparison.Ordinal))
            {
                LogBrowserMessage(message["mitarix-log|".Length..]);
                return;
            }

            // Expected shape is "preload-progress|<percent>|<text>". For
            // "preload-progress|40|Ready" the splash gets 40 and "Ready". Only parts[2] is used,
            // so text after a further "|" is dropped. A non-numeric percent, too few parts or a
            // closed splash makes this a no-op.
            if (message.StartsWith("preload-progress|"))
            {
                string[] parts = message.Split('|');
                if (parts.Length >= 3 &&
                    _splashWindow != null &&
                    int.TryParse(parts[1], out int percent))
                {
                    _splashWindow.UpdateProgress(percent, parts[2]);
                }
                return;
            }

            switch (message)
            {
                case "preload-complete":
                    // Acts only while the splash is visible, so a repeated "preload-complete" is
                    // ignored. The main window is shown before the splash closes.
                    if (_splashWindow?.IsVisible == true)
                    {
                        Show();
                        _splashWindow.Close();
                        _splashWindow = null;
                    }
                    break;
                case "close-app":
                    Application.Current.Shutdown();
                    break;
                case "open-settings":
                    // Settings, devtools and the diagnostics folder are checked against the config
                    // again here because the page can post any string.
                    if (_config.AllowDomainSettings)
                    {
                        OpenSettingsDialog();
                    }
                    break;
                case "reload-app":
                    ReloadPage();
                    break;
                case "open-devtools":
                    if (_config.AllowDevTools)
                    {
                        OpenDevTools();
                    }
                    break;
                case "open-diagnostics-folder":
                    if (_config.AllowDiagnosticsFolder)
                    {
                        OpenDiagnosticsFolder();
                    }
                    break;
                case "toggle-fullscreen":
                    ToggleFullscreenMode();
                    break;
                case "minimize-app":
                    MinimizeToTaskbar();
                    break;
            }
        }
        catch (Exception ex)
        {
            KioskLogger.Warning(
                "web_message_processing_failed",
                "WebView mesajı işlenemedi.",
                exception: ex);
        }
    }

    /// <summary>
    /// Modal, with this window as owner. The config is reloaded and the page navigated only when
    /// the dialog returns true; cancel leaves everything unchanged.
    /// </summary>
    public void OpenSettingsDialog()
    {
        var dialog = new SetupWindow { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            _config = ConfigService.Load();
            Title = _config.EffectiveDisplayTitle;
            ReloadPage();
        }
    }

    /// <summary>
    /// Rereads the config from ConfigService, applies the devtools flags to an existing
    /// CoreWebView2 and navigates to EffectiveUrl again, or reloads it when the view is already
    /// there. A changed URL or flag takes effect without a restart: the control bar registered at
    /// start is removed, and OnNavigationCompleted builds it with the current flags. The null check
    /// lets this run before the WebView is ready.
    /// </summary>
    public void ReloadPage()
    {
        ConfigService.ClearCache();
        _config = ConfigService.Load();
        if (WebView.CoreWebView2 != null)
        {
            WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled =
                _config.AllowDevTools;
            WebView.CoreWebView2.Settings.AreDevToolsEnabled =
                _config.AllowDevTools;
            if (_kioskControlsScriptId != null)
            {
                WebView.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(_kioskControlsScriptId);
                _kioskControlsScriptId = null;
            }
        }
        string url = _config.EffectiveUrl;
        // Setting Source to the address it already has starts no navigation, so the page is
        // reloaded instead.
        if (WebView.CoreWebView2 != null && WebView.Source == new Uri(url))
        {
            WebView.CoreWebView2.Reload();
            return;
        }
        WebView.Source = new Uri(url);
    }

    /// <summary>
    /// Leaving full screen restores a normal bordered window. Entering removes the border and
    /// maximises.
    /// </summary>
    public void ToggleFullscreenMode()
    {
        if (_isFullscreen)
        {
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.SingleBorderWindow;
            _isFullscreen = false;
        }
        else
        {
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            _isFullscreen = true;
        }
    }

    /// <summary>
    /// Combined flags passed to HasFlag require every listed modifier but allow extra ones, so
    /// Ctrl+Shift+Alt+M still minimises. Ctrl+Shift+R reaches the reload branch because only
    /// Control is checked there. The branches are tested in order and only the first match runs.
    /// Settings, devtools and folder shortcuts respect the same config flags as the bar buttons.
    /// </summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (_config.AllowDomainSettings &&
            e.Key == Key.S &&
            Keyboard.Modifiers.HasFlag(ModifierKeys.Control | ModifierKeys.Shift))
        {
            OpenSettingsDialog();
            e.Handled = true;
        }
        else if (e.Key == Key.F11)
        {
            ToggleFullscreenMode();
            e.Handled = true;
        }
        else if (e.Key == Key.F5 || (e.Key == Key.R && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)))
        {
            ReloadPage();
            e.Handled = true;
        }
        else if (_config.AllowDevTools && (e.Key == Key.F12 || (e.Key == Key.I && Keyboard.Modifiers.HasFlag(ModifierKeys.Control | ModifierKeys.Shift))))
        {
            OpenDevTools();
            e.Handled = true;
        }
        else if (_config.AllowDiagnosticsFolder && e.Key == Key.L &&
            Keyboard.Modifiers.HasFlag(ModifierKeys.Control | ModifierKeys.Shift))
        {
            OpenDiagnosticsFolder();
            e.Handled = true;
        }
        else if (e.Key == Key.M && Keyboard.Modifiers.HasFlag(ModifierKeys.Control | ModifierKeys.Shift))
        {
            MinimizeToTaskbar();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The config is reloaded first, so editing AllowDevTools in the config file takes effect at
    /// the next attempt. When it is off, or the WebView is not ready, the user is shown the config
    /// file path instead.
    /// </summary>
    private void OpenDevTools()
    {
        ConfigService.ClearCache();
        _config = ConfigService.Load();
        if (!_config.AllowDevTools || WebView.CoreWebView2 == null)
        {
            KioskLogger.Warning("devtools_denied", "DevTools config ayarı tarafından kapalı.");
            MessageBox.Show(
                "DevTools kapalı. Şu dosyada AllowDevTools değerini true yapın:\n\n" +
                ConfigService.GetConfigPath(),
                "MitaRix DevTools",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Set explicitly before opening, in case the setting is still off from an earlier config.
        WebView.CoreWebView2.Settings.AreDevToolsEnabled = true;
        WebView.CoreWebView2.OpenDevToolsWindow();
        KioskLogger.Info("devtools_opened", "DevTools kullanıcı tarafından açıldı.");
    }

    /// <summary>
    /// Creates the log folder first, then opens the parent data folder in Explorer, which also
    /// holds the browser cache.
    /// </summary>
    private static void OpenDiagnosticsFolder()
    {
        Directory.CreateDirectory(KioskLogger.LogFolder);
        Process.Start(new ProcessStartInfo(
            "explorer.exe",
            ConfigService.GetAppDataFolder())
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Makes the WebView visible at the start of every navigation. The host objects ("schooly",
    /// "schoolySqlite") are allowed only when the new page is on the configured site's origin, so a
    /// link or redirect to another origin gets neither bridge; a setting changed here applies to
    /// this navigation. The URL is logged through SanitizeUrl.
    /// </summary>
    private void OnNavigationStarting(
        object sender,
        CoreWebView2NavigationStartingEventArgs e)
    {
        WebView.Visibility = Visibility.Visible;
        WebView.CoreWebView2.Settings.AreHostObjectsAllowed = IsConfiguredSiteOrigin(e.Uri);
        KioskLogger.Info("navigation_started", "Sayfa navigasyonu başladı.", new
        {
            navigationId = e.NavigationId,
            isRedirected = e.IsRedirected,
            isUserInitiated = e.IsUserInitiated,
            url = KioskLogger.SanitizeUrl(e.Uri)
        });
    }

    /// <summary>
    /// Records a correlation id (32 hex digits, "N" format) and a Stopwatch timestamp under the
    /// request key, and the start log carries the same id. OnWebResourceResponseReceived dequeues
    /// that entry to link the two log lines.
    /// </summary>
    private void OnWebResourceRequested(
        object? sender,
        CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (!_config.LogAllWebRequests)
        {
            return;
        }

        var request = e.Request;
        string correlationId = Guid.NewGuid().ToString("N");
        string key = $"{request.Method}|{request.Uri}";
        _pendingWebRequests.GetOrAdd(key, _ => new ConcurrentQueue<WebRequestTrace>())
            .Enqueue(new WebRequestTrace(correlationId, Stopwatch.GetTimestamp()));
        KioskLogger.Info("http_request_started", "Web isteği başladı.", new
        {
            method = request.Method,
            url = KioskLogger.SanitizeUrl(request.Uri),
            resourceContext = e.ResourceContext.ToString()
        }, correlationId);
    }

    /// <summary>
    /// Takes the oldest pending trace for the same method and URI, computes the elapsed time and
    /// drops the queue once it is empty so the dictionary does not keep stale keys. When no trace
    /// is found, correlationId and durationMs stay null. A status of 400 or more is logged as a
    /// warning and anything lower as info. A duration of 12.3456 ms is logged as 12.35.
    /// </summary>
    private void OnWebResourceResponseReceived(
        object? sender,
        CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        if (!_config.LogAllWebRequests)
        {
            return;
        }

        string key = $"{e.Request.Method}|{e.Request.Uri}";
        string? correlationId = null;
        double? durationMs = null;
        if (_pendingWebRequests.TryGetValue(key, out var queue) && queue.TryDequeue(out var trace))
        {
            correlationId = trace.CorrelationId;
            durationMs = Stopwatch.GetElapsedTime(trace.StartedAt).TotalMilliseconds;
            if (queue.IsEmpty)
            {
                _pendingWebRequests.TryRemove(key, out _);
            }
        }

        int statusCode = e.Response.StatusCode;
        var properties = new
        {
            method = e.Request.Method,
            url = KioskLogger.SanitizeUrl(e.Request.Uri),
            statusCode,
            reasonPhrase = e.Response.ReasonPhrase,
            durationMs = durationMs is null ? (double?)null : Math.Round(durationMs.Value, 2)
        };
        if (statusCode >= 400)
        {
            KioskLogger.Warning(
                "http_request_failed",
                "Web isteği hata cevabı döndürdü.",
                properties: properties,
                correlationId: correlationId);
        }
        else
        {
            KioskLogger.Info(
                "http_request_completed",
                "Web isteği tamamlandı.",
                properties: properties,
                correlationId: correlationId);
        }
    }

    /// <summary>
    /// Only logs the kind, reason and exit code. The page is not reloaded here.
    /// </summary>
    private void OnWebViewProcessFailed(
        object? sender,
        CoreWebView2ProcessFailedEventArgs e)
    {
        KioskLogger.Error("webview_process_failed", "WebView2 işlemi beklenmedik şekilde sonlandı.", properties: new
        {
            processFailedKind = e.ProcessFailedKind.ToString(),
            reason = e.Reason.ToString(),
            exitCode = e.ExitCode
        });
    }

    /// <summary>
    /// StartedAt is a raw Stopwatch.GetTimestamp value, meant only for Stopwatch.GetElapsedTime.
    /// </summary>
    private sealed record WebRequestTrace(string CorrelationId, long StartedAt);

    /// <summary>
    /// Parses the payload sent by the diagnostics script. A missing field falls back to a default
    /// name, level or message. Any level other than "Warning" (case ignored) is logged as an error.
    /// Message and detail are sanitised and capped again on the host side (4000 and 8000
    /// characters), and the URL goes through SanitizeUrl. Invalid JSON throws out to
    /// OnWebMessageReceived's catch block.
    /// </summary>
    private static void LogBrowserMessage(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        string level = root.TryGetProperty("level", out var levelElement)
            ? levelElement.GetString()!
            : "Error";
        string eventName = root.TryGetProperty("eventName", out var eventElement)
            ? eventElement.GetString()!
            : "javascript_log";
        string message = root.TryGetProperty("message", out var messageElement)
            ? messageElement.GetString()!
            : "JavaScript tanılama kaydı.";
        object properties = new
        {
            detail = root.TryGetProperty("detail", out var detailElement)
                ? KioskLogger.SanitizeText(detailElement.GetString(), 8000)
                : null,
            url = root.TryGetProperty("url", out var urlElement)
                ? KioskLogger.SanitizeUrl(urlElement.GetString())
                : null
        };

        if (string.Equals(level, "Warning", StringComparison.OrdinalIgnoreCase))
        {
            KioskLogger.Warning(
                eventName ?? "javascript_warning",
                KioskLogger.SanitizeText(message ?? "JavaScript uyarısı.", 4000)!,
                properties: properties);
        }
        else
        {
            KioskLogger.Error(
                eventName ?? "javascript_error",
                KioskLogger.SanitizeText(message ?? "JavaScript hatası.", 4000)!,
                properties: properties);
        }
    }
}
