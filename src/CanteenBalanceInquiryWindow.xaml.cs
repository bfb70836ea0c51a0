/*
 * Shows the wallet balance of one student or staff member. A card scan (ResolveCardAsync, falling
 * back to ResolveCardFromLocalCache) or a click in the local search list leads to ShowAsync, which
 * shows the balance it was given and, unless the till is known to be offline, replaces it with the
 * server's wallet status. TxtSource says where the shown balance came from. Escape or the close
 * button closes the window; nothing is changed anywhere.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MitaRix.CanteenPos;

public partial class CanteenBalanceInquiryWindow : Window
{
    private const string ServerSource = "Sunucudan";
    private const string CacheSource = "Çevrimdışı önbellek";

    private readonly CanteenApiClient _api;
    private readonly CanteenPosDb _db;
    /// <summary>
    /// Raises CardScanned with a card UID; the handler wired in the constructor passes it to the UI
    /// thread before resolving it.
    /// </summary>
    private readonly CardScanCapture _cardScan;
    /// <summary>
    /// Set while a card is being resolved, so a second scan during the awaits is dropped; reset in
    /// finally.
    /// </summary>
    private bool _resolvingCard;
    /// <summary>
    /// Counts the people shown; a wallet status reply that finds it changed belongs to an earlier
    /// person and is dropped.
    /// </summary>
    private int _lookupGeneration;

    public CanteenBalanceInquiryWindow(CanteenApiClient api, CanteenPosDb db)
    {
        InitializeComponent();
        _api = api;
        _db = db;

        _cardScan = new CardScanCapture(this);
        // The scanner event may arrive off the UI thread; errors are handled inside
        // ResolveCardAsync, so the returned task is not awaited.
        _cardScan.CardScanned += uid =>
            Dispatcher.Invoke(() => ResolveCardAsync(uid));

        Loaded += (_, _) => TxtSearch.Focus();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();

    // ─── Kart okuma ────────────────────────────────────────────────────

    /// <summary>
    /// Tries the student card endpoint, then the staff one. A known offline state skips the API,
    /// and an exception from either call falls back to the local cache.
    /// </summary>
    private async Task ResolveCardAsync(string cardUid)
    {
        if (_resolvingCard) return;
        _resolvingCard = true;
        try
        {
            TxtSearch.Text = "";
            if (CanteenConnectivity.IsConfidentlyOffline)
            {
                ResolveCardFromLocalCache(cardUid);
                return;
            }

            var student = await _api.GetStudentByCardAsync(cardUid);
            if (student is not null)
            {
                await ShowStudentAsync(student, ServerSource);
                return;
            }

            var staff = await _api.GetStaffByCardAsync(cardUid);
            if (staff is not null)
            {
                await ShowStaffAsync(staff, ServerSource);
                return;
            }

            ShowError("Kart tanımlı değil veya öğrenci/personel bulunamadı.");
        }
        catch (Exception ex)
        {
            KioskLogger.Warning("canteen_pos_balance_inquiry_card_failed", "Bakiye sorgulama ekranında kart çözümlenemedi, yerel önbellek deneniyor.", exception: ex);
            ResolveCardFromLocalCache(cardUid);
        }
        finally
        {
            _resolvingCard = false;
        }
    }

    /// <summary>
    /// Students are checked before staff. The server is not asked again, since it has just failed
    /// or is known to be unreachable.
    /// </summary>
    private void ResolveCardFromLocalCache(string cardUid)
    {
        var student = _db.FindStudentByCardUid(cardUid);
        if (student is not null)
        {
            _ = ShowStudentAsync(student, CacheSource, askServer: false);
            return;
        }

        var staff = _db.FindStaffByCardUid(cardUid);
        if (staff is not null)
        {
            _ = ShowStaffAsync(staff, CacheSource, askServer: false);
            return;
        }

        ShowError(_db.GetLastSyncedAt("students") is null
            ? "Öğrenci verileri henüz senkronize edilmedi. Lütfen birkaç saniye sonra tekrar deneyin."
            : "Kart sorgulanamadı. Lütfen internet bağlantınızı kontrol edin.");
    }

    // ─── Arama ─────────────────────────────────────────────────────────

    /// <summary>
    /// Searches only the local database: up to 8 students followed by up to 8 staff.
    /// </summary>
    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        var query = TxtSearch.Text;
        TxtSearchPlaceholder.Visibility = string.IsNullOrEmpty(query) ? Visibility.Visible : Visibility.Collapsed;
        SearchResults.Children.Clear();

        if (string.IsNullOrWhiteSpace(query))
            return;

        foreach (var student in _db.SearchStudents(query, 8))
            SearchResults.Children.Add(BuildRow(student.FullName, StudentSubText(student), student.Balance,
                () => _ = ShowStudentAsync(student, CacheSource)));

        foreach (var staff in _db.SearchStaff(query, 8))
            SearchResults.Children.Add(BuildRow(staff.DisplayName, $"{staff.Category} · {staff.SubDetail}", staff.Balance,
                () => _ = ShowStaffAsync(staff, CacheSource)));
    }

    /// <summary>
    /// A clickable result row: name and detail on the left, the cached balance on the right.
    /// </summary>
    private static Border BuildRow(string name, string detail, decimal balance, Action onClick)
    {
        var row = new Border
        {
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 1, 0, 1),
            CornerRadius = new CornerRadius(8),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
        };
        row.MouseEnter += (_, _) => row.Background = new SolidColorBrush(Color.FromRgb(241, 245, 249));
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel();
        info.Children.Add(new TextBlock
        {
            Text = name,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
        });
        info.Children.Add(new TextBlock
        {
            Text = detail,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 0),
        });
        grid.Children.Add(info);

        var amount = new TextBlock
        {
            Text = $"{balance:0.00} ₺",
            Foreground = new SolidColorBrush(Color.FromRgb(5, 150, 105)),
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(amount, 1);
        grid.Children.Add(amount);

        row.Child = grid;
        row.MouseLeftButtonUp += (_, _) => onClick();
        return row;
    }

    // ─── Bakiye ────────────────────────────────────────────────────────

    private static string StudentSubText(StudentListItemDto student) =>
        string.IsNullOrWhiteSpace(student.Classroom)
            ? $"No: {student.StudentNumber}"
            : $"No: {student.StudentNumber} · {student.Classroom}";

    private Task ShowStudentAsync(StudentListItemDto student, string source, bool askServer = true) =>
        ShowAsync(student.FullName, StudentSubText(student), student.Balance, source,
            askServer ? async () => (await _api.GetWalletStatusAsync(student.Id))?.Balance : null);

    private Task ShowStaffAsync(StaffDirectoryItemDto staff, string source, bool askServer = true) =>
        ShowAsync(staff.DisplayName, $"{staff.Category} · {staff.SubDetail}", staff.Balance, source,
            askServer ? async () => (await _api.GetStaffWalletStatusAsync(staff.Id, staff.SourceType))?.Balance : null);

    /// <summary>
    /// Shows the given balance with its source at once. When a server lookup is given and the till
    /// is not known to be offline, its balance replaces the shown one; a null reply or an exception
    /// keeps the given balance and source.
    /// </summary>
    private async Task ShowAsync(string name, string detail, decimal balance, string source, Func<Task<decimal?>>? fetchServerBalance)
    {
        var generation = ++_lookupGeneration;
        // Clearing the text also empties the result list through OnSearchChanged.
        TxtSearch.Text = "";
        TxtStatus.Text = "";
        TxtName.Text = name;
        TxtSub.Text = detail;
        TxtBalance.Text = $"{balance:0.00} ₺";
        TxtSource.Text = source;
        ResultPanel.Visibility = Visibility.Visible;

        if (fetchServerBalance is null || CanteenConnectivity.IsConfidentlyOffline)
            return;

        TxtSource.Text = "Sunucudan sorgulanıyor…";
        try
        {
            var fresh = await fetchServerBalance();
            if (generation != _lookupGeneration) return;
            if (fresh is { } value)
            {
                TxtBalance.Text = $"{value:0.00} ₺";
                source = ServerSource;
            }
        }
        catch (Exception ex)
        {
            KioskLogger.Warning("canteen_pos_balance_inquiry_wallet_status_failed", "Bakiye sunucudan alınamadı, yerel bakiye gösteriliyor.", exception: ex);
            if (generation != _lookupGeneration) return;
        }

        TxtSource.Text = source;
    }

    private void ShowError(string message)
    {
        _lookupGeneration++;
        ResultPanel.Visibility = Visibility.Collapsed;
        TxtStatus.Text = message;
    }
}
