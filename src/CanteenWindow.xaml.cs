/*
 * Backs three modal dialogs for the canteen till. The category editor prefills from an existing
 * category, checks the name and leaves an UpsertCanteenCategoryRequestDto in Result. The checkout
 * dialog builds a cash amount from keypad digits, shows the change, and confirms only when the
 * cash covers the total. The confirm prompt styles its icon and confirm button by notification
 * kind. Each dialog reports its outcome through DialogResult and a public property that the caller
 * reads after the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MitaRix.CanteenPos;

public partial class CanteenCategoryEditWindow : Window
{
    public UpsertCanteenCategoryRequestDto? Result { get; private set; }
    /// <summary>
    /// Null when the window was opened for a new category; otherwise it holds the Id of the
    /// category being edited, so the caller can tell a create from an update.
    /// </summary>
    public Guid? CategoryId { get; }

    public CanteenCategoryEditWindow(CanteenCategoryDto? existing = null)
    {
        InitializeComponent();
        CategoryId = existing?.Id;

        if (existing != null)
        {
            TxtTitle.Text = "Kategoriyi Düzenle";
            TxtName.Text = existing.Name;
            TxtDisplayOrder.Text = existing.DisplayOrder.ToString();
            TxtIcon.Text = existing.Icon ?? "";
            ChkActive.IsChecked = existing.IsActive;
        }

        Loaded += (_, _) => TxtName.Focus();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        var name = TxtName.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            TxtStatus.Text = "Kategori adı zorunludur.";
            StatusBox.Visibility = Visibility.Visible;
            return;
        }

        // A blank or non-numeric order is not rejected: TryParse leaves order at 0, so "abc" saves
        // as display order 0.
        int.TryParse(TxtDisplayOrder.Text, out var order);

        // Icon becomes null when its box is blank, so whitespace is never sent. Result is set only
        // on a valid save, so it stays null after a cancel.
        Result = new UpsertCanteenCategoryRequestDto
        {
            Name = name,
            DisplayOrder = order,
            Icon = string.IsNullOrWhiteSpace(TxtIcon.Text) ? null : TxtIcon.Text.Trim(),
            IsActive = ChkActive.IsChecked == true,
        };
        DialogResult = true;
        Close();
    }
}

public partial class CanteenCheckoutWindow : Window
{
    private readonly decimal _total;
    // Tutar rakam-rakam: burada toplanır — "kuruş" olarak (5 + 0 + 0 = 5,00₺).
    private string _digits = "";

    public bool Confirmed { get; private set; }
    /// <summary>Tahsil edilen gerçek tutar (TL cinsinden, ondalık içeriyor).</summary>
    public decimal TenderedAmount { get; private set; }

    public CanteenCheckoutWindow(decimal total)
    {
        InitializeComponent();
        _total = total;
        TxtTotal.Text = $"{total:0.00} ₺";
        UpdateTenderedDisplay();
    }

    private void OnDigitClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        // The nine-digit cap keeps the kuruş value inside a long and limits the amount to at most
        // 9,999,999.99.
        if (_digits.Length >= 9) return;
        _digits += (string)b.Tag;
        UpdateTenderedDisplay();
    }

    private void OnBackspaceClicked(object sender, RoutedEventArgs e)
    {
        if (_digits.Length > 0) _digits = _digits[..^1];
        UpdateTenderedDisplay();
    }

    private void OnClearClicked(object sender, RoutedEventArgs e)
    {
        _digits = "";
        UpdateTenderedDisplay();
    }

    private void UpdateTenderedDisplay()
    {
        // Digits are read as kuruş and divided by 100: entering 1, 2, 5, 0 gives 1250, which shows
        // as 12.50.
        decimal tendered = _digits.Length == 0 ? 0 : long.Parse(_digits) / 100m;
        TenderedAmount = tendered;
        TxtTendered.Text = $"{tendered:0.00} ₺";

        // Change is negative while the cash is short. The label clamps it to zero and switches
        // brush, so a total of 15.00 with 12.50 tendered shows 0.00 in the shortfall colour.
        var change = tendered - _total;
        TxtChange.Text = $"Para üstü: {(change >= 0 ? change : 0):0.00} ₺";
        TxtChange.Foreground = change >= 0
            ? new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8))
            : new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71));

        // Confirm is enabled exactly when the change is zero or more.
        BtnConfirm.IsEnabled = tendered >= _total;
    }

    private void OnConfirmClicked(object sender, RoutedEventArgs e)
    {
        // Applies the same rule as the button state, so Confirmed can only become true when the
        // tendered amount covers the total.
        if (TenderedAmount < _total) return;
        Confirmed = true;
        DialogResult = true;
        Close();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        DialogResult = false;
        Close();
    }
}

public partial class CanteenConfirmWindow : Window
{
    public CanteenConfirmWindow(string title, string message, CanteenNotifyKind kind, string confirmText, string cancelText)
    {
        InitializeComponent();

        TxtTitle.Text = title;
        TxtMessage.Text = message;
        BtnConfirm.Content = confirmText;
        BtnCancel.Content = cancelText;

        // Any kind other than Error, Success or Info falls to the last arm and gets the warning
        // styling.
        var (badge, fg, icon, confirmBg) = kind switch
        {
            CanteenNotifyKind.Error => ("#FEE2E2", "#DC2626", "✕", "#DC2626"),
            CanteenNotifyKind.Success => ("#ECFDF5", "#059669", "✓", "#059669"),
            CanteenNotifyKind.Info => ("#DBEAFE", "#2563EB", "ℹ", "#2563EB"),
            _ => ("#FEF3C7", "#B45309", "⚠", "#D97706"),
        };
        IconBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(badge));
        TxtIcon.Text = icon;
        TxtIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fg));
        BtnConfirm.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(confirmBg));

        // Varsayılan odak: tehlikesiz "Vazgeç" düğmesi (Enter yanlışlıkla onaylamasın).
        Loaded += (_, _) => BtnCancel.Focus();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Escape takes the cancel path, so the window closes with DialogResult false, just as the
        // Vazgeç button does.
        if (e.Key == Key.Escape) OnCancelClicked(this, new RoutedEventArgs());
    }

    private void OnConfirmClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
