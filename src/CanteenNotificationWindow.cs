/*
 * Shows a short-lived, non-blocking notice window whose colours and lifetime depend on its kind,
 * and closes it automatically with a timer. All open notices share a static list, so they stack
 * vertically below a point centred on their owner, or on the screen work area when there is no
 * owner. ShowToast must run before Show so the window is already in the list when Loaded positions
 * it. Closing, by timer or button, removes the window from the list and re-positions the rest so
 * no gap is left.
 */
#pragma warning disable CA1416 // WPF is Windows-only.
namespace MitaRix.CanteenPos;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

/// <summary>
/// Kısa süreli, kendiliğinden kapanan bir bildirim (toast) penceresi.
/// Birden çok uyarı gelirse alt alta dizilir.
/// Odak almaz, akışı engellemez; kendiliğinden kapanır.
/// </summary>
public partial class CanteenNotificationWindow : Window
{
    private const double Spacing = 16;
    /// <summary>
    /// A fixed height is used instead of the measured one, so each stack slot is 110 + 16 = 126
    /// units; the toast at index 2 sits 252 below the first.
    /// </summary>
    private const double EstimatedHeight = 110;
    /// <summary>
    /// Shared by every instance; the order in which toasts were shown sets each toast's slot in the
    /// stack.
    /// </summary>
    private static readonly List<CanteenNotificationWindow> Active = new();

    private readonly DispatcherTimer _timer;

    public CanteenNotificationWindow(string message, CanteenNotifyKind kind, string? title)
    {
        InitializeComponent();

        TxtMessage.Text = message;
        if (!string.IsNullOrWhiteSpace(title))
        {
            TxtTitle.Text = title;
            TxtTitle.Visibility = Visibility.Visible;
        }

        (string bg, string border, string badge, string fore, string icon) =
            kind switch
            {
                CanteenNotifyKind.Success => ("#F0FDF4", "#A7F3D0", "#ECFDF5", "#059669", "✓"),
                CanteenNotifyKind.Warning => ("#FFFBEB", "#FDE68A", "#FEF3C7", "#B45309", "⚠"),
                CanteenNotifyKind.Error => ("#FEF2F2", "#FECACA", "#FEE2E2", "#DC2626", "✕"),
                _ => ("#EFF6FF", "#BFDBFE", "#DBEAFE", "#2563EB", "ℹ"),
            };

        RootBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg));
        RootBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(border));
        IconBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(badge));
        TxtIcon.Text = icon;
        TxtIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fore));
        CountdownBar.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fore));
        BtnClose.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(badge));
        BtnClose.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fore));

        // The same duration drives both the close timer and the countdown bar, so the bar reaches
        // zero width as the window closes.
        int duration = kind is CanteenNotifyKind.Warning or CanteenNotifyKind.Error ? 4500 : 3200;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(duration) };
        // Stopping first keeps the timer from ticking again on the closed window.
        _timer.Tick += (_, _) => { _timer.Stop(); Close(); };

        Loaded += (_, _) =>
        {
            Position();
            CountdownBar.Width = ActualWidth;
            var anim = new DoubleAnimation(ActualWidth, 0, TimeSpan.FromMilliseconds(duration))
            {
                EasingFunction = null,
            };
            CountdownBar.BeginAnimation(FrameworkElement.WidthProperty, anim);
        };
        // For example, if the toast at index 0 closes, the former index 1 moves up to the top
        // slot.
        Closed += (_, _) => { Active.Remove(this); RepositionAll(); };
    }

    /// <summary>Bildirimi gösterir ve ileride otomatik kapanması için zamanlayıcıyı başlatır.</summary>
    public void ShowToast()
    {
        // Show raises Loaded, which calls Position and needs this window's list index; an index
        // below zero would fall back to slot 0.
        Active.Add(this);
        Show();
        _timer.Start();
    }

    /// <summary>Pencereyi sahibinin ortasına konumlandırır; aynı anda açık bildirimler alt alta dizilir.</summary>
    private void Position()
    {
        double ownerLeft = Owner?.Left ?? SystemParameters.WorkArea.Left;
        double ownerTop = Owner?.Top ?? SystemParameters.WorkArea.Top;
        // An owner that has not been laid out yet reports zero size, so the work area is used
        // instead.
        double ownerWidth = Owner is { ActualWidth: > 0 } ? Owner.ActualWidth : SystemParameters.WorkArea.Width;
        double ownerHeight = Owner is { ActualHeight: > 0 } ? Owner.ActualHeight : SystemParameters.WorkArea.Height;

        // Centres horizontally: an owner 1200 wide at left 0 with a 400-wide toast gives Left =
        // 400.
        Left = ownerLeft + (ownerWidth - Width) / 2;
        int index = Active.IndexOf(this);
        double stackTop = ownerTop + (ownerHeight - EstimatedHeight) / 2;
        Top = stackTop + (index < 0 ? 0 : index) * (EstimatedHeight + Spacing);
    }

    private static void RepositionAll()
    {
        for (int i = 0; i < Active.Count; i++)
        {
            Active[i].Position();
        }
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
        Close();
    }
}
