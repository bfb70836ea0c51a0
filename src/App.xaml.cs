/*
 * Starts one of the two programs that share one config: with no argument the kiosk shell
 * (MainWindow, after SetupWindow when no school is configured); with --canteen-pos the canteen
 * till (the saved session, else the login window, then CanteenPosWindow). The dialogs before the
 * first window run under explicit shutdown, so closing them does not end the program by itself;
 * once the first window is shown, closing the last window does. Hidden windows still count, so the
 * till's relogin flows (hide, log in, show a replacement, close the old one) keep it running.
 */
using System.Text;
using System.Windows;
using MitaRix.CanteenPos;

namespace MitaRix;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // EscPosReceiptBuilder encodes receipts in code page 437, which .NET has only through this
        // provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        var cfg = ConfigService.Load();
        Window window;
        if (e.Args.Contains("--canteen-pos", StringComparer.OrdinalIgnoreCase))
        {
            var session = CanteenSession.TryLoad();
            if (session is null)
            {
                var login = new CanteenLoginWindow(cfg.EffectiveUrl, cfg.Subdomain, cfg.EffectiveDisplayTitle);
                if (login.ShowDialog() != true || login.Session is null)
                {
                    Shutdown();
                    return;
                }

                session = login.Session;
            }

            // Loaded again: the login window may have changed the school code.
            window = new CanteenPosWindow(session, ConfigService.Load().EffectiveUrl);
        }
        else
        {
            if (string.IsNullOrWhiteSpace(cfg.Subdomain) && string.IsNullOrWhiteSpace(cfg.CustomUrl)
                && new SetupWindow().ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            window = new MainWindow();
        }

        MainWindow = window;
        window.Show();
        ShutdownMode = ShutdownMode.OnLastWindowClose;
    }
}
