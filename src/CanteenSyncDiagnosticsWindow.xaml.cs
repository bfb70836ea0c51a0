/*
 * Window listing the steps of the last sync cycle, one row per step with its state badge and, for
 * failed steps, the error text. It reads LastSyncSteps from the shared CanteenSyncService, redraws
 * on every SyncStepsChanged and stops listening when closed. Retry runs a fresh cycle on the same
 * service, whose step updates arrive through that same event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MitaRix.CanteenPos;

/// <summary>
/// Immutable step snapshot; a new step starts Pending with no error.
/// </summary>
public sealed record CanteenSyncStep(
    string Name,
    CanteenSyncStepState State = CanteenSyncStepState.Pending,
    string? Error = null);

public partial class CanteenSyncDiagnosticsWindow : Window
{
    private readonly CanteenSyncService _sync;

    public CanteenSyncDiagnosticsWindow(CanteenSyncService sync)
    {
        InitializeComponent();
        _sync = sync;
        // Drawn once up front so the last cycle shows before any change event arrives.
        RenderSteps();

        _sync.SyncStepsChanged += OnSyncStepsChanged;
        // Unsubscribing on close stops the service from holding on to, and redrawing, a closed
        // window.
        Closed += (_, _) => _sync.SyncStepsChanged -= OnSyncStepsChanged;
    }

    private void OnSyncStepsChanged()
    {
        // The event may fire off the UI thread. Invoke runs the redraw on the window's thread and
        // blocks the raiser until it ends.
        Dispatcher.Invoke(RenderSteps);
    }

    private void RenderSteps()
    {
        // Rows are rebuilt from scratch on every change rather than updated in place. A sync cycle
        // may replace entries meanwhile on another thread, so a copy is walked, not the list.
        StepsPanel.Children.Clear();
        foreach (var step in _sync.LastSyncSteps.ToArray())
        {
            StepsPanel.Children.Add(BuildStepRow(step));
        }
    }

    private static Border BuildStepRow(CanteenSyncStep step)
    {
        // Pending and any unlisted state fall to the default bullet and accent.
        var (icon, accentHex) = step.State switch
        {
            CanteenSyncStepState.Succeeded => ("✓", "#059669"),
            CanteenSyncStepState.InProgress => ("…", "#B45309"),
            CanteenSyncStepState.Failed => ("✕", "#DC2626"),
            _ => ("•", "#94A3B8")
        };

        // The badge takes the accent colour; only the text differs per state.
        var badgeText = step.State switch
        {
            CanteenSyncStepState.Succeeded => "Tamamlandı",
            CanteenSyncStepState.InProgress => "İşleniyor…",
            CanteenSyncStepState.Failed => "Hata",
            _ => "Bekliyor"
        };

        var border = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F8FAFC")!),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 6)
        };

        var content = new StackPanel();
        var header = new Grid();
        // The star column gives the title the remaining width and pushes the auto-sized badge to
        // the right edge.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var title = new TextBlock
        {
            Text = step.Name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A")!),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 0);
        header.Children.Add(title);

        var badge = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        badge.Children.Add(new TextBlock
        {
            Text = icon,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(accentHex)!),
            Margin = new Thickness(0, 0, 6, 0)
        });
        badge.Children.Add(new TextBlock
        {
            Text = badgeText,
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(accentHex)!)
        });
        Grid.SetColumn(badge, 1);
        header.Children.Add(badge);

        content.Children.Add(header);

        // A Failed step without error text shows just its header.
        if (step.State == CanteenSyncStepState.Failed && !string.IsNullOrWhiteSpace(step.Error))
        {
            content.Children.Add(new TextBlock
            {
                Text = step.Error,
                FontSize = 11,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626")!),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
        }

        border.Child = content;
        return border;
    }

    private void OnWindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            Close();
        }
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();

    private async void OnRetryClicked(object sender, RoutedEventArgs e)
    {
        // Disabled while the cycle runs so this window cannot start overlapping retries; finally
        // re-enables it even when the cycle throws.
        BtnRetry.IsEnabled = false;
        try
        {
            await _sync.RunSyncCycleAsync();
        }
        finally
        {
            BtnRetry.IsEnabled = true;
        }
    }
}
