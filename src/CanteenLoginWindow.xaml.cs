/*
 * Signs canteen staff in and produces a persisted CanteenSession. Each attempt opens a short-lived
 * API client for the current base URL and logs in with the username, password and tenant key. It
 * then uses the returned token to fetch current permissions and merges them into the session; a
 * failed permission fetch does not block sign-in. Changing the school code replaces the tenant key
 * and base URL from reloaded configuration, so the next attempt goes to the new school.
 */
using System.Windows;
using System.Windows.Input;

namespace MitaRix.CanteenPos;

public partial class CanteenLoginWindow : Window
{
    /// <summary>
    /// Stays null unless login succeeds; it is set and persisted just before the window closes with
    /// DialogResult true.
    /// </summary>
    public CanteenSession? Session { get; private set; }

    /// <summary>
    /// The server address and school key the next login uses; OnChangeSchoolCodeClicked replaces
    /// both.
    /// </summary>
    private string _apiBaseUrl;
    private string _tenantKey;

    public CanteenLoginWindow(string apiBaseUrl, string tenantKey, string schoolLabel)
    {
        InitializeComponent();
        _apiBaseUrl = apiBaseUrl;
        _tenantKey = tenantKey;
        TxtSchoolLabel.Text = schoolLabel;

        Loaded += (_, _) => TxtUsername.Focus();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Enter reuses the click handler; the IsEnabled check stops a second login while one is in
        // flight, since the button is disabled during the request.
        if (e.Key == Key.Enter && BtnLogin.IsEnabled) OnLoginClicked(sender, e);
    }

    private async void OnLoginClicked(object sender, RoutedEventArgs e)
    {
        var username = TxtUsername.Text.Trim();
        var password = TxtPassword.Password;

        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            ShowStatus("Kullanıcı adı ve şifre zorunludur.");
            return;
        }

        BtnLogin.IsEnabled = false;
        ShowStatus("Giriş yapılıyor…", isError: false);

        try
        {
            // A new client is made per attempt and disposed when the try block exits, whatever the
            // outcome.
            using var api = new CanteenApiClient(_apiBaseUrl);
            var loginResponse = await api.LoginAsync(username, password, _tenantKey);

            // A null response is reported as wrong credentials rather than a connection error.
            if (loginResponse is null)
            {
                ShowStatus("Kullanıcı adı veya şifre hatalı.");
                return;
            }

            var session = CanteenSession.FromLoginResponse(loginResponse, _tenantKey);

            // Login yanıtı yetki listesini taşımıyor — alınan tokenla güncel izinleri çek.
            try
            {
                // The token is set on the same client so GetMeAsync is authenticated; if it
                // returns null or throws, the session keeps what FromLoginResponse gave it.
                api.SetBearerToken(loginResponse.AccessToken);
                var me = await api.GetMeAsync();
                if (me is not null)
                {
                    session = session.WithPermissions(me.Permissions, me.IsSuperAdmin);
                }
            }
            catch (Exception permissionException)
            {
                KioskLogger.Warning("canteen_pos_permissions_fetch_failed", "Giriş sonrası izin listesi çekilemedi.", exception: permissionException);
            }

            Session = session;
            // Persisted only after permissions are merged, so the stored session includes them
            // when the fetch succeeded.
            Session.Persist();

            KioskLogger.Info("canteen_pos_login_success", "Kantin POS girişi başarılı.", new
            {
                username = Session.Username,
                role = Session.Role,
                permissionCount = Session.Permissions.Count,
            });

            // Tells the caller of ShowDialog that Session is ready.
            DialogResult = true;
            Close();
        }
        catch (Exception exception)
        {
            KioskLogger.Warning("canteen_pos_login_failed", "Kantin POS girişi başarısız.", exception: exception);
            ShowStatus("Sunucuya bağlanılamadı. İnternet bağlantınızı kontrol edin.");
        }
        finally
        {
            BtnLogin.IsEnabled = true;
        }
    }

    /// <summary>Durum kutusunu göster.</summary>
    private void ShowStatus(string message, bool isError = true)
    {
        TxtStatus.Text = message;
        // A blank message hides the status box altogether.
        StatusBox.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        StatusBox.Background = new System.Windows.Media.SolidColorBrush(
            isError ? System.Windows.Media.Color.FromRgb(254, 242, 242) : System.Windows.Media.Color.FromRgb(236, 253, 245));
        TxtStatus.Foreground = new System.Windows.Media.SolidColorBrush(
            isError ? System.Windows.Media.Color.FromRgb(220, 38, 38) : System.Windows.Media.Color.FromRgb(5, 150, 105));
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Okul kodunu değiştirme — yeni alt alan kaydedildikten sonra
    /// ConfigService üzerinden güncel yapılandırma yüklenip anında geçiş yapılıyor.
    /// </summary>
    private void OnChangeSchoolCodeClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new CanteenChangeSchoolCodeWindow(_tenantKey) { Owner = this };
        // Cancelling, or returning a blank subdomain, leaves the tenant key, URL and fields
        // untouched.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.NewSubdomain))
        {
            return;
        }

        _tenantKey = dialog.NewSubdomain;
        // The base URL and label come from the configuration as reloaded after the dialog, not
        // from the subdomain itself.
        var config = ConfigService.Load();
        _apiBaseUrl = config.EffectiveUrl;
        TxtSchoolLabel.Text = config.EffectiveDisplayTitle;
        // Clears the credentials so those typed for the previous school are not sent to the new
        // one.
        TxtUsername.Clear();
        TxtPassword.Clear();
        ShowStatus($"Okul kodu \"{_tenantKey}\" olarak güncellendi. Yeni okulun bilgileriyle giriş yapın.", isError: false);
        TxtUsername.Focus();
    }
}
