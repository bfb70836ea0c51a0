/*
 * Runs the canteen point-of-sale window: it shows the product catalogue from the local SQLite
 * cache, keeps a cart, binds a customer, and takes Wallet, Cash or Card payments. Card reader and
 * SignalR scan events, sync-service events and token-refresh callbacks can arrive off the UI
 * thread, so they are marshalled through the Dispatcher before they touch controls. The cart, the
 * customer (or the general-customer flag) and the payment method are shared state; the render and
 * update methods recompute the button and badge states from them after every change. A sale is
 * sent to the API first; if the call throws, the request is queued locally and a receipt is
 * printed either way. Session tokens and permissions are re-persisted as they change, and an
 * expired session hands control to a fresh login and a new window.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace MitaRix.CanteenPos;

public partial class CanteenPosWindow : Window
{
    /// <summary>
    /// Web defaults give camelCase property names, so queued offline sales serialize the same way
    /// the API client would send them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Maps a category's Icon key to an emoji, ignoring case, so "Cookie" and "cookie" match; any
    /// key not listed here falls back to the tag emoji in RenderCategoriesAndProducts.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryIconMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["utensils"] = "🍴",
        ["cup-soda"] = "🥤",
        ["cookie"] = "🍪",
        ["cake"] = "🎂",
        ["pencil"] = "✏️"
    };

    /// <summary>
    /// Static brushes shared by every control this class builds; several builders still create
    /// fresh brushes inline for one-off colours.
    /// </summary>
    private static readonly SolidColorBrush SurfaceWhite = new(Color.FromRgb(255, 255, 255));
    private static readonly SolidColorBrush SurfaceMuted = new(Color.FromRgb(241, 245, 249));
    private static readonly SolidColorBrush BorderLight = new(Color.FromRgb(226, 232, 240));
    private static readonly SolidColorBrush TextDark = new(Color.FromRgb(15, 23, 42));
    private static readonly SolidColorBrush TextMuted = new(Color.FromRgb(100, 116, 139));
    private static readonly SolidColorBrush AccentIndigo = new(Color.FromRgb(79, 70, 229));
    private static readonly SolidColorBrush AccentGreen = new(Color.FromRgb(5, 150, 105));
    private static readonly SolidColorBrush AccentGreenBg = new(Color.FromRgb(236, 253, 245));
    private static readonly SolidColorBrush AccentRed = new(Color.FromRgb(220, 38, 38));
    private static readonly SolidColorBrush AccentRedBg = new(Color.FromRgb(254, 242, 242));
    private static readonly SolidColorBrush AccentAmber = new(Color.FromRgb(180, 83, 9));
    private static readonly SolidColorBrush AccentAmberBg = new(Color.FromRgb(255, 251, 235));

    // Yönetim penceresi için gerekli izinlerden en az biri varsa buton açılır.
    private static readonly string[] ManagementPermissions =
    {
        "canteen:products:write",
        "canteen:categories:write",
        "canteen:sales:read",
        "canteen:balance:report"
    };

    /// <summary>
    /// Holding either permission is enough to show the top-up button and to open the top-up dialog.
    /// </summary>
    private static readonly string[] BalanceTopUpPermissions =
    {
        "canteen:balance:topup",
        "canteen:balance:deduct"
    };

    /// <summary>
    /// Static, so loaded bitmaps are reused across re-renders and across replacement windows;
    /// entries are keyed by the raw URL string, and nothing in this class removes them.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> ProductImageCache = new();
    /// <summary>
    /// Created only once the window has loaded and disposed in the Closed handler.
    /// </summary>
    private UpdateCheckScheduler? _updateChecker;

    /// <summary>
    /// Number of product tiles per page; page counts and Skip offsets in the paging methods are all
    /// based on it.
    /// </summary>
    private const int PageSize = 24;

    /// <summary>
    /// Not readonly: the token-refresh handler and the permission refresh replace it with updated
    /// copies, and both persist the new copy.
    /// </summary>
    private CanteenSession _session;
    private readonly CanteenApiClient _api;
    private readonly CanteenPosDb _db;
    private readonly CanteenSyncService _sync;
    private readonly CardScanCapture _cardScan;
    private readonly CanteenSignalRClient _signalR;

    /// <summary>
    /// Null means the "all" chip is active and products from every category are listed.
    /// </summary>
    private Guid? _selectedCategoryId;
    /// <summary>
    /// Current product search text; it is passed to the local database query together with the
    /// category filter.
    /// </summary>
    private string _productSearch = "";
    /// <summary>
    /// Zero-based page index into _filteredProducts; RenderProductGrid clamps it into range.
    /// </summary>
    private int _page;
    /// <summary>
    /// Result of the latest category and search query; paging slices this list without querying
    /// again.
    /// </summary>
    private List<CanteenProductDto> _filteredProducts = new();
    /// <summary>
    /// Each product appears at most once; adding the same product again raises that line's Quantity
    /// instead.
    /// </summary>
    private readonly List<CartLine> _cart = new();
    /// <summary>
    /// Guards the session-expired flag together with session persistence, so a token refresh cannot
    /// write an old session after a relogin has persisted a new one.
    /// </summary>
    private readonly object _sessionPersistenceLock = new();
    /// <summary>
    /// Holds "Wallet", "Cash" or "Card", the same strings as the payment buttons' Tag values and
    /// the PaymentType sent to the API.
    /// </summary>
    private string _paymentMethod = "Wallet";
    /// <summary>
    /// Identified student or staff customer; the code keeps it null whenever
    /// _isGeneralCustomerSelected is true.
    /// </summary>
    private ActiveCustomer? _customer;
    /// <summary>
    /// True for an anonymous sale, which may be paid only with Cash or Card.
    /// </summary>
    private bool _isGeneralCustomerSelected;
    /// <summary>
    /// Reentrancy guard for ResolveCardAsync: a scan that arrives while another is being resolved
    /// is dropped, not queued.
    /// </summary>
    private bool _resolvingCard;
    /// <summary>
    /// True while a sale is awaiting the server; a card scan or search pick that arrives then is
    /// dropped, so it cannot swap the customer and send the same cart a second time.
    /// </summary>
    private bool _completingSale;
    // Ardı ardına gelen oturum-süresi-doldu olaylarında yeniden giriş isteği
    // yalnızca ilk olayda gösterilir; sonrakiler hiçbir şey yapmaz.
    private int _sessionExpiredHandled;

    /// <summary>
    /// The caller supplies a logged-in session and the API base URL; this window builds its own API
    /// client, local database, sync service, card reader and SignalR client from them.
    /// </summary>
    public CanteenPosWindow(CanteenSession session, string apiBaseUrl)
    {
        InitializeComponent();
        _session = session;
        // Falls back to the username when no display name is set.
        TxtCashierLabel.Text = string.IsNullOrWhiteSpace(session.DisplayName) ? session.Username : session.DisplayName;

        // The client gets both tokens so it can refresh the access token on its own and report the
        // result through TokenRefreshed or SessionExpired.
        _api = new CanteenApiClient(apiBaseUrl);
        _api.SetBearerToken(session.AccessToken);
        _api.SetRefreshToken(session.RefreshToken);
        // May run on a background thread, which is why the handler touches only the session and
        // the lock, never the UI.
        _api.TokenRefreshed += (newAccessToken, newRefreshToken) =>
        {
            // Refresh olunca diskteki oturum da yenilensin; oturum-süre-doldu
            // akışı başlamışsa eski oturum artık yazılmaz.
            lock (_sessionPersistenceLock)
            {
                // Once the expired or relogin path has set the flag, persisting here would
                // overwrite the session on disk with this window's stale one.
                if (Volatile.Read(ref _sessionExpiredHandled) != 0) return;
                // WithTokens returns a new session, so the field is swapped rather than changed in
                // place, keeping the permissions already loaded.
                _session = _session.WithTokens(newAccessToken, newRefreshToken);
                _session.Persist();
            }
        };
        // Refresh de başarısız olursa sessiz kalmak yerine kasiyeri giriş
        // ekranına yönlendir.
        _api.SessionExpired += OnApiSessionExpired;
        // The local database is scoped by tenant, school and user, so different cashiers on the
        // same machine keep separate caches and queues.
        _db = new CanteenPosDb(session.TenantKey, session.SchoolId, session.Username);
        _sync = new CanteenSyncService(_api, _db);
        // Sync events are raised outside the UI thread; Dispatcher.Invoke runs the badge update
        // where WPF controls can be touched.
        _sync.ConnectionStateChanged += state => Dispatcher.Invoke(() => UpdateOnlineBadge(state));
        // A new catalogue from the server rebuilds the category chips and the product grid from
        // the local database.
        _sync.CatalogUpdated += () => Dispatcher.Invoke(RenderCategoriesAndProducts);
        // After queued sales are sent, the badge is redrawn so the pending-count label drops to
        // the new totals.
        _sync.SalesDrained += () => Dispatcher.Invoke(() => UpdateOnlineBadge(_sync.State));

        // Takes the window itself so it can pick up keyboard-wedge scans typed into it; each
        // completed scan raises CardScanned with the scanned value.
        _cardScan = new CardScanCapture(this);
        // Scans from the local reader and from SignalR go to the same resolver, which first treats
        // the value as a product barcode and then as a card.
        _cardScan.CardScanned += uid => Dispatcher.Invoke(() => ResolveCardAsync(uid));

        // Gets the API client's token getter, so SignalR always uses the current, possibly
        // refreshed, access token.
        _signalR = new CanteenSignalRClient(apiBaseUrl, _api.GetSessionAccessTokenAsync, session.SchoolId);
        _signalR.CardScanReceived += uid => Dispatcher.Invoke(() => ResolveCardAsync(uid));

        // Setup waits until the window is loaded because rendering and badge updates need the
        // named controls and the Dispatcher.
        Loaded += async (_, _) =>
        {
            // Draws whatever is already in the local cache first, so the cashier can sell before
            // the first sync finishes.
            RenderCategoriesAndProducts();
            // Started after the first render, so a CatalogUpdated event can only ever redraw a
            // grid that already exists.
            _sync.Start();
            UpdatePaymentMethodButtons();
            UpdateGeneralCustomerButtonState();
            UpdateCheckoutButtonState();
            UpdateOnlineBadge(_sync.State);
            _signalR.StartAsync();
            // Awaited, so the management and top-up buttons reflect fresh permissions before the
            // update checker starts.
            await RefreshPermissionGatedButtonsAsync();

            // Gets this window as its owner context; it is disposed when the window closes.
            _updateChecker = new UpdateCheckScheduler(this);
            _updateChecker.Start();
        };
        // Releases the background services when the window closes, whether through the close menu,
        // a relogin or an expired session.
        Closed += (_, _) =>
        {
            _sync.Dispose();
            _signalR.DisposeAsync();
            _updateChecker?.Dispose();
        };
    }

    // Oturumdaki izinler önbellekte kalır; çevrimiçiyse taze izinler çekilip
    // butonlar buna göre ayarlanır, ulaşılamazsa son bilinen izinlerle devam edilir.
    private async Task RefreshPermissionGatedButtonsAsync()
    {
        // Super admins skip the fetch, and so does a confidently offline terminal, which keeps the
        // permissions already stored in the session.
        if (!CanteenConnectivity.IsConfidentlyOffline && !_session.IsSuperAdmin)
        {
            try
            {
                var me = await _api.GetMeAsync();
                if (me != null)
                {
                    // The fetched permissions replace the cached ones and are persisted, so a
                    // later offline start uses this latest list; under the token refresh's lock and
                    // flag, so newer tokens are kept and an expired session is not written back.
                    lock (_sessionPersistenceLock)
                    {
                        _session = _session.WithPermissions(me.Permissions, me.IsSuperAdmin);
                        if (Volatile.Read(ref _sessionExpiredHandled) == 0) _session.Persist();
                    }
                }
            }
            catch (Exception ex)
            {
                KioskLogger.Warning("canteen_pos_permissions_refresh_failed",
                    "İzin listesi tazelenemedi, son bilinen izinlerle devam ediliyor.", exception: ex);
            }
        }

        // Visibility alone is not the gate: the click handlers check the permissions again before
        // opening any dialog.
        BtnManagement.Visibility = _session.HasAnyPermission(ManagementPermissions)
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The top-up button appears when the session holds either top-up or deduct permission.
        BtnBalanceTopUpBar.Visibility = _session.HasAnyPermission(BalanceTopUpPermissions)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Redraws the connection badge for the given state and then always reloads the pending counts
    /// from the local database, so callers can use it just to refresh the pending label.
    /// </summary>
    private void UpdateOnlineBadge(CanteenConnectionState state)
    {
        switch (state)
        {
            // Only this state gets a hand cursor, because the badge click opens diagnostics only
            // during the first sync.
            case CanteenConnectionState.InitialSyncing:
                OnlineBadge.Background = AccentAmberBg;
                OnlineBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(253, 230, 138));
                OnlineBadge.Cursor = Cursors.Hand;
                OnlineDot.Fill = AccentAmber;
                TxtOnlineStatus.Text = "İlk senkronizasyon yapılıyor… (ayrıntılar için tıklayın)";
                TxtOnlineStatus.Foreground = AccentAmber;
                break;
            case CanteenConnectionState.Online:
                OnlineBadge.Background = AccentGreenBg;
                OnlineBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(167, 243, 208));
                OnlineBadge.Cursor = Cursors.Arrow;
                OnlineDot.Fill = AccentGreen;
                TxtOnlineStatus.Text = "Çevrimiçi";
                TxtOnlineStatus.Foreground = AccentGreen;
                break;
            case CanteenConnectionState.Unstable:
                OnlineBadge.Background = AccentAmberBg;
                OnlineBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(253, 230, 138));
                OnlineBadge.Cursor = Cursors.Arrow;
                OnlineDot.Fill = AccentAmber;
                TxtOnlineStatus.Text = "Bağlantı Zayıf";
                TxtOnlineStatus.Foreground = AccentAmber;
                break;
            // Offline and any state not listed above show the red cached-data badge.
            default:
                OnlineBadge.Background = AccentRedBg;
                OnlineBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(254, 202, 202));
                OnlineBadge.Cursor = Cursors.Arrow;
                OnlineDot.Fill = AccentRed;
                TxtOnlineStatus.Text = "Çevrimdışı (önbellek)";
                TxtOnlineStatus.Foreground = AccentRed;
                break;
        }

        // Counts unsent queued sales and unsent wallet operations separately so the label can name
        // each kind.
        var pendingSales = _db.GetPendingSalesCount();
        var pendingWallet = _db.GetPendingWalletOperationsCount();
        var pendingTotal = pendingSales + pendingWallet;
        // The badge is hidden when both queues are empty.
        if (pendingTotal > 0)
        {
            PendingBadge.Visibility = Visibility.Visible;
            // With 2 sales and 0 wallet operations it shows only the sales text; with 0 sales and
            // 3 operations only the balance text; with both non-zero it shows both counts.
            TxtPendingSales.Text = pendingWallet == 0
                ? $"{pendingSales} satış bekliyor"
                : pendingSales == 0
                    ? $"{pendingWallet} bakiye işlemi bekliyor"
                    : $"{pendingSales} satış, {pendingWallet} bakiye işlemi bekliyor";
        }
        else
        {
            PendingBadge.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The badge click does nothing unless the first sync is still running.
    /// </summary>
    private void OnOnlineBadgeClicked(object sender, MouseButtonEventArgs e)
    {
        if (_sync.State != CanteenConnectionState.InitialSyncing) return;
        new CanteenSyncDiagnosticsWindow(_sync) { Owner = this }.Show();
    }

    #region Kategori + ürün

    /// <summary>
    /// Chip styling depends on the selected category, so every selection change rebuilds all chips
    /// rather than restyling one.
    /// </summary>
    private void RenderCategoriesAndProducts()
    {
        var categories = _db.GetCategories();

        // The "all" chip always comes first and is active while no category is selected.
        CategoryList.Items.Clear();
        // Each chip's click sets the filter, returns to page 0 and calls this method again, which
        // re-queries the products as well.
        CategoryList.Items.Add(BuildCategoryChip("🏷️", "Tümü", _selectedCategoryId == null, () =>
        {
            _selectedCategoryId = null;
            _page = 0;
            RenderCategoriesAndProducts();
        }));

        foreach (var category in categories)
        {
            // A blank or unknown Icon key shows the generic tag emoji.
            var icon = !string.IsNullOrWhiteSpace(category.Icon) && CategoryIconMap.TryGetValue(category.Icon, out var mapped) ? mapped : "🏷️";
            CategoryList.Items.Add(BuildCategoryChip(icon, category.Name, _selectedCategoryId == category.Id, () =>
            {
                _selectedCategoryId = category.Id;
                _page = 0;
                RenderCategoriesAndProducts();
            }));
        }

        // Products are filtered by both category and search text in the local database, not over
        // the network.
        _filteredProducts = _db.GetProducts(_selectedCategoryId, _productSearch);
        RenderProductGrid();
    }

    /// <summary>
    /// Builds one category chip; active chips get indigo fill, white bold text, no border and a
    /// drop shadow, inactive ones a light border and muted text.
    /// </summary>
    private static Button BuildCategoryChip(string icon, string label, bool active, Action onClick)
    {
        var button = new Button
        {
            Height = 52,
            Padding = new Thickness(10, 0, 20, 0),
            Margin = new Thickness(0, 0, 10, 0),
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(active ? 0 : 1.5),
            BorderBrush = BorderLight,
            Background = active ? AccentIndigo : SurfaceWhite
        };
        // Only the selected chip gets the shadow, which makes it stand out in the row.
        if (active)
        {
            button.Effect = new DropShadowEffect
            {
                Color = AccentIndigo.Color,
                Opacity = 0.35,
                BlurRadius = 14,
                ShadowDepth = 3
            };
        }

        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The icon circle sets its own CornerRadius of 16, and a local value beats the implicit
        // Border style added below, so it stays round.
        panel.Children.Add(new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            Margin = new Thickness(0, 0, 10, 0),
            Background = active
                ? new SolidColorBrush(Color.FromArgb(51, 255, 255, 255))
                : SurfaceMuted,
            Child = new TextBlock
            {
                Text = icon,
                FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        // The label colour changes with active so the text stays readable on the indigo fill.
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 13.5,
            FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = active ? Brushes.White : new SolidColorBrush(Color.FromRgb(71, 85, 105)),
            VerticalAlignment = VerticalAlignment.Center
        });
        button.Content = panel;

        // Border köşe yumuşaklığı (14)
        button.Resources.Add(typeof(Border), new Style(typeof(Border))
        {
            Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(14)) }
        });

        // The chip holds no state; the caller's callback decides what a click does.
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Runs on every keystroke: stores the text, toggles the placeholder and resets to page 0,
    /// since old page numbers no longer match the new result set.
    /// </summary>
    private void OnProductSearchChanged(object sender, TextChangedEventArgs e)
    {
        _productSearch = TxtProductSearch.Text;
        TxtProductSearchPlaceholder.Visibility = string.IsNullOrEmpty(_productSearch) ? Visibility.Visible : Visibility.Collapsed;
        _page = 0;

        // Arama yapılırken bir kategori seçiliyse "Tümü"ne geç ki diğer
        // kategorilerdeki ürünler de bulunsun.
        if (!string.IsNullOrWhiteSpace(_productSearch) && _selectedCategoryId != null)
        {
            // A search runs across all categories; with a category still selected, matches in
            // other categories would stay hidden.
            _selectedCategoryId = null;
            RenderCategoriesAndProducts();
            // Returns early because RenderCategoriesAndProducts already re-queries the products
            // with the new search text.
            return;
        }

        // Without a category change, only the product query and the grid are refreshed; the chips
        // stay as they are.
        _filteredProducts = _db.GetProducts(_selectedCategoryId, _productSearch);
        RenderProductGrid();
    }

    /// <summary>
    /// Stops at page 0; going back does not wrap to the last page.
    /// </summary>
    private void OnPrevPageClicked(object sender, RoutedEventArgs e)
    {
        if (_page <= 0) return;
        _page--;
        RenderProductGrid();
    }

    private void OnNextPageClicked(object sender, RoutedEventArgs e)
    {
        // An empty list still counts as one page, so the bound below is page 0 and Next does
        // nothing.
        var pages = Math.Max(1, (int)Math.Ceiling(_filteredProducts.Count / (double)PageSize));
        if (_page >= pages - 1) return;
        _page++;
        RenderProductGrid();
    }

    /// <summary>
    /// Draws one page of _filteredProducts as tiles, plus the page label and the empty-state text.
    /// </summary>
    private void RenderProductGrid()
    {
        // With 50 products: 50 / 24 = 2.08, rounded up to 3 pages; with 0 products Math.Max gives
        // 1 page, so the label reads "1 / 1".
        var pages = Math.Max(1, (int)Math.Ceiling(_filteredProducts.Count / (double)PageSize));
        // Clamps a page that ran past the end after a smaller result set, for example page 2 when
        // only 1 page is left.
        if (_page >= pages) _page = pages - 1;
        if (_page < 0) _page = 0;

        TxtPageInfo.Text = $"Sayfa {_page + 1} / {pages}  ·  {_filteredProducts.Count} ürün";

        // The page at index 2 (shown as "Sayfa 3") of 50 products skips 48 and takes the remaining 2.
        var current = _filteredProducts.Skip(_page * PageSize).Take(PageSize).ToList();
        ProductGrid.Children.Clear();
        TxtEmptyState.Visibility = current.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (current.Count == 0)
        {
            // Tells apart "nothing matched the filter" from "this page is empty".
            TxtEmptyState.Text = _filteredProducts.Count == 0 ? "Kritere uygun ürün bulunamadı." : "Bu sayfada ürün yok.";
            return;
        }

        foreach (var product in current)
        {
            ProductGrid.Children.Add(BuildProductTile(product));
        }
    }

    /// <summary>
    /// Builds a clickable product tile; a click adds the product to the cart.
    /// </summary>
    private Border BuildProductTile(CanteenProductDto product)
    {
        // A quantity of zero or below is shown as out of stock, but the tile can still be clicked
        // and the product added.
        var outOfStock = product.StockQuantity <= 0;
        var border = new Border
        {
            Width = 216,
            Height = 232,
            CornerRadius = new CornerRadius(16),
            Background = SurfaceWhite,
            BorderBrush = BorderLight,
            BorderThickness = new Thickness(1.5),
            Margin = new Thickness(0, 0, 16, 16),
            Cursor = Cursors.Hand,
            ClipToBounds = true
        };

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(138) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var imageHolder = new Border { Background = SurfaceMuted };
        // Only absolute URLs are loaded; a blank or relative ImageUrl shows the plate placeholder.
        if (!string.IsNullOrWhiteSpace(product.ImageUrl) && Uri.TryCreate(product.ImageUrl, UriKind.Absolute, out var imageUri))
        {
            var image = new Image { Stretch = Stretch.UniformToFill };
            // Any exception from creating or loading the bitmap falls back to the placeholder
            // instead of breaking the whole tile.
            try { image.Source = GetOrLoadProductImage(product.ImageUrl, imageUri); imageHolder.Child = image; }
            catch { imageHolder.Child = BuildImagePlaceholder(); }
        }
        else
        {
            imageHolder.Child = BuildImagePlaceholder();
        }
        Grid.SetRow(imageHolder, 0);
        grid.Children.Add(imageHolder);

        var details = new StackPanel { Margin = new Thickness(12, 8, 12, 10), VerticalAlignment = VerticalAlignment.Center };
        details.Children.Add(new TextBlock
        {
            Text = product.Name,
            Foreground = TextDark,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 38,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        var priceRow = new Grid();
        priceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        priceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var price = new TextBlock
        {
            Text = $"{product.Price:0.00} ₺",
            Foreground = AccentGreen,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 6, 0, 0)
        };
        Grid.SetColumn(price, 0);

        // The right-hand label shows either the out-of-stock text in red or the quantity, for
        // example "x12".
        var stock = new TextBlock
        {
            Text = outOfStock ? "Stok yok" : $"x{product.StockQuantity}",
            Foreground = outOfStock ? AccentRed : TextMuted,
            FontSize = 10.5,
            Margin = new Thickness(0, 8, 0, 0),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetColumn(stock, 1);

        priceRow.Children.Add(price);
        priceRow.Children.Add(stock);
        details.Children.Add(priceRow);

        Grid.SetRow(details, 1);
        grid.Children.Add(details);
        border.Child = grid;

        // The product object is captured, so the cart gets the snapshot from the latest query,
        // including its price.
        border.MouseLeftButtonUp += (_, _) => AddToCart(product);
        return border;
    }

    /// <summary>
    /// Shared fallback content for tiles without a usable image.
    /// </summary>
    private static TextBlock BuildImagePlaceholder()
    {
        return new TextBlock
        {
            Text = "🍽️",
            FontSize = 46,
            Opacity = 0.35,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Returns the cached bitmap for a URL, or starts loading a new one and caches it.
    /// </summary>
    private static BitmapImage GetOrLoadProductImage(string url, Uri imageUri)
    {
        // The lookup is by exact URL string, so two spellings of the same address load twice.
        if (ProductImageCache.TryGetValue(url, out var cached)) return cached;
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = imageUri;
        image.CacheOption = BitmapCacheOption.Default;
        // CacheIfAvailable lets the HTTP layer serve an image it already has before going back to
        // the network.
        image.UriCachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.CacheIfAvailable);
        image.EndInit();
        // Stored only after EndInit returns, so a load that throws there leaves nothing in the
        // cache and is tried again on the next render.
        ProductImageCache[url] = image;
        return image;
    }

    #endregion

    #region Sepet

    /// <summary>
    /// Adds one unit of the product, or one more unit to its existing line, and then redraws the
    /// cart.
    /// </summary>
    private void AddToCart(CanteenProductDto product)
    {
        // Lines are matched by product Id, not by name.
        var existing = _cart.FirstOrDefault(x => x.Product.Id == product.Id);
        if (existing != null)
        {
            existing.Quantity++;
        }
        else
        {
            _cart.Add(new CartLine { Product = product, Quantity = 1 });
        }
        RenderCart();
        // Clearing the search runs OnProductSearchChanged, which resets the page and lists the
        // full catalogue again for the next item.
        if (!string.IsNullOrEmpty(TxtProductSearch.Text))
        {
            TxtProductSearch.Clear();
        }
    }

    /// <summary>
    /// Rebuilds every cart row and the totals from _cart, then refreshes the checkout button and
    /// the scan hint, so each cart change only has to call this method.
    /// </summary>
    private void RenderCart()
    {
        CartList.Children.Clear();
        var hasLines = _cart.Count > 0;
        CartEmptyState.Visibility = hasLines ? Visibility.Collapsed : Visibility.Visible;
        CartList.Visibility = hasLines ? Visibility.Visible : Visibility.Collapsed;

        foreach (var line in _cart)
        {
            CartList.Children.Add(BuildCartRow(line));
        }

        // Total is the sum of each line's LineTotal.
        var total = _cart.Sum(x => x.LineTotal);
        // Counts units, not lines: lines with quantities 3 and 1 show "4".
        var count = _cart.Sum(x => x.Quantity);
        TxtCartCount.Text = $"{count} Kalem Ürün Ekli";
        TxtCartTotal.Text = $"{total:0.00} ₺";

        // Called here because every change to cart or customer ends in RenderCart, which keeps the
        // checkout button in step.
        UpdateCheckoutButtonState();
        UpdateScanHintVisibility();
    }

    /// <summary>
    /// Builds one cart row with a remove button, the price times quantity text and minus/plus
    /// buttons; every button changes _cart and redraws everything.
    /// </summary>
    private Border BuildCartRow(CartLine line)
    {
        var row = new Border
        {
            Background = SurfaceMuted,
            BorderBrush = BorderLight,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 12, 10, 12),
            Margin = new Thickness(0, 0, 0, 10)
        };

        var stack = new StackPanel();
        var topRow = new Grid();
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var name = new TextBlock
        {
            Text = line.Product.Name,
            Foreground = TextDark,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        var nameStack = new StackPanel();
        nameStack.Children.Add(name);

        // Restrictions are matched by exact product name, not Id, and the badge appears only while
        // an identified customer with a restriction list is selected.
        if (_customer != null && _customer.RestrictedProducts.Contains(line.Product.Name))
        {
            nameStack.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(254, 226, 226)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = "🚫 Bu öğrenciye kısıtlı",
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = AccentRed
                }
            });
        }

        Grid.SetColumn(nameStack, 0);
        topRow.Children.Add(nameStack);

        var removeButton = new Button
        {
            Content = "🗑",
            Width = 30,
            Height = 30,
            FontSize = 13,
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            VerticalAlignment = VerticalAlignment.Top
        };
        // The implicit Border style rounds the remove button's background to a circle.
        removeButton.Resources.Add(typeof(Border), new Style(typeof(Border))
        {
            Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(15)) }
        });
        // The line object is captured, so removal deletes exactly this line by reference.
        removeButton.Click += (_, _) =>
        {
            _cart.Remove(line);
            RenderCart();
        };
        Grid.SetColumn(removeButton, 1);
        topRow.Children.Add(removeButton);
        stack.Children.Add(topRow);

        var bottomRow = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        bottomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bottomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var lineTotal = new TextBlock
        {
            Text = $"{line.Product.Price:0.00} ₺ × {line.Quantity}\n= {line.LineTotal:0.00} ₺",
            Foreground = TextMuted,
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(lineTotal, 0);
        bottomRow.Children.Add(lineTotal);

        var qtyBox = new Border
        {
            Background = Brushes.White,
            BorderBrush = BorderLight,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(3),
            VerticalAlignment = VerticalAlignment.Center
        };
        var qtyPanel = new StackPanel { Orientation = Orientation.Horizontal };

        // Going below 1 deletes the line, so the cart never keeps a line with zero quantity.
        qtyPanel.Children.Add(BuildQtyButton("−", () =>
        {
            line.Quantity--;
            // From 1 to 0 the line is removed; higher quantities just drop by one.
            if (line.Quantity <= 0) _cart.Remove(line);
            RenderCart();
        }));

        qtyPanel.Children.Add(new TextBlock
        {
            Text = line.Quantity.ToString(),
            Foreground = TextDark,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Width = 36,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        // Plus adds one unit without any stock check.
        qtyPanel.Children.Add(BuildQtyButton("+", () =>
        {
            line.Quantity++;
            RenderCart();
        }));

        qtyBox.Child = qtyPanel;
        Grid.SetColumn(qtyBox, 1);
        bottomRow.Children.Add(qtyBox);

        stack.Children.Add(bottomRow);
        row.Child = stack;
        return row;
    }

    /// <summary>
    /// Builds a round minus or plus button that runs the given action on click.
    /// </summary>
    private static Button BuildQtyButton(string label, Action onClick)
    {
        var button = new Button
        {
            Content = label,
            Width = 38,
            Height = 38,
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Color.FromRgb(239, 246, 255)),
            Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235))
        };
        button.Resources.Add(typeof(Border), new Style(typeof(Border))
        {
            Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(19)) }
        });
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Clears the cart but leaves the chosen customer and payment method as they are.
    /// </summary>
    private void OnClearCartClicked(object sender, RoutedEventArgs e)
    {
        if (_cart.Count == 0) return;
        _cart.Clear();
        RenderCart();
    }

    /// <summary>
    /// Reads the method from the button's Tag, so the Tag strings must match the values compared
    /// elsewhere.
    /// </summary>
    private void OnPaymentMethodClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string method)
        {
            return;
        }

        // A wallet sale needs an identified customer, so Wallet is ignored while the general
        // customer is selected.
        if (method == "Wallet" && _isGeneralCustomerSelected)
        {
            return;
        }

        _paymentMethod = method;
        UpdatePaymentMethodButtons();
        UpdateCheckoutButtonState();
        UpdateScanHintVisibility();
    }

    /// <summary>
    /// Highlights the active method and disables Wallet for general-customer sales, showing a
    /// tooltip that explains why.
    /// </summary>
    private void UpdatePaymentMethodButtons()
    {
        StylePaymentButton(BtnPayWallet, _paymentMethod == "Wallet");
        StylePaymentButton(BtnPayCash, _paymentMethod == "Cash");
        StylePaymentButton(BtnPayCard, _paymentMethod == "Card");

        // The button is disabled and dimmed to 0.42 opacity, so a general-customer sale cannot
        // switch to Wallet.
        BtnPayWallet.IsEnabled = !_isGeneralCustomerSelected;
        BtnPayWallet.Opacity = _isGeneralCustomerSelected ? 0.42 : 1;
        BtnPayWallet.Cursor = _isGeneralCustomerSelected ? Cursors.Arrow : Cursors.Hand;
        BtnPayWallet.ToolTip = _isGeneralCustomerSelected
            ? "Genel müşteri satışlarında yalnızca nakit veya kredi kartı kullanılabilir."
            : null;
    }

    /// <summary>
    /// Sets the colours for one payment button; the active one is green with white text.
    /// </summary>
    private static void StylePaymentButton(Button button, bool active)
    {
        button.Background = active ? AccentGreen : SurfaceMuted;
        button.BorderThickness = new Thickness(active ? 0 : 1.5);
        button.BorderBrush = BorderLight;
        button.Foreground = active ? Brushes.White : new SolidColorBrush(Color.FromRgb(71, 85, 105));
        button.Cursor = Cursors.Hand;
        // Uses the indexer instead of Add because this runs again and again on the same buttons,
        // and Add would throw on a key that already exists.
        button.Resources[typeof(Border)] = new Style(typeof(Border))
        {
            Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(12)) }
        };
    }

    /// <summary>
    /// The scan hint shows only while Wallet is chosen and no customer, general or identified, has
    /// been picked yet.
    /// </summary>
    private void UpdateScanHintVisibility()
    {
        ScanHintBox.Visibility = _paymentMethod == "Wallet" && _customer == null && !_isGeneralCustomerSelected
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Recomputes whether the checkout button may be pressed from the cart, the customer and the
    /// payment method.
    /// </summary>
    private void UpdateCheckoutButtonState()
    {
        var hasItems = _cart.Count > 0;
        var hasCustomer = _customer != null || _isGeneralCustomerSelected;
        // With items in the cart: Wallet needs an identified customer; Cash or Card accept either
        // an identified customer or the general customer. A general customer with Cash is enabled;
        // the same with Wallet is disabled. It stays disabled while a sale is awaiting the server,
        // even when the cart changes meanwhile.
        BtnCheckout.IsEnabled = !_completingSale && (_paymentMethod == "Wallet"
            ? hasItems && _customer != null && !_isGeneralCustomerSelected
            : hasItems && hasCustomer);
    }

    /// <summary>
    /// Resolves a scanned value in this order: product barcode in the local cache, barcode-shaped
    /// miss, offline cache, online student, online staff. Any exception drops to the local cache
    /// lookup.
    /// </summary>
    private async Task ResolveCardAsync(string cardUid)
    {
        // A second scan that arrives during the awaits below is ignored; the flag is cleared in
        // finally on every path.
        if (_resolvingCard) return;
        _resolvingCard = true;
        try
        {
            // Ürün barkodu mu? Barkod eşleşmesi kart aramasından önce denenir;
            // ürün bulunamazsa kart olarak çözülür.
            var product = _db.FindProductByBarcode(cardUid);
            // The barcode lookup is local only, so product scans also work offline.
            if (product is not null)
            {
                // An inactive product is reported and not added to the cart.
                if (!product.IsActive)
                {
                    CanteenNotify.Warning(this, $"\"{product.Name}\" ürünü pasif durumda — sepete eklenemedi.");
                    return;
                }
                AddToCart(product);
                return;
            }

            // Barkoda benzeyen (yalnızca rakam, barkod uzunluğunda) bir okumada
            // eşleşen ürün yoksa kart olarak aramak anlamsız; ürün bulunamadı bildirilir.
            if (LooksLikeBarcode(cardUid))
            {
                KioskLogger.Info("canteen_pos_barcode_not_found",
                    "Barkod okutuldu ama eşleşen ürün bulunamadı.", new { cardUid });
                CanteenNotify.Warning(this, "Ürün bulunamadı.");
                return;
            }

            // With no connection the server is not tried at all; card lookup goes straight to the
            // cached student and staff tables.
            if (CanteenConnectivity.IsConfidentlyOffline)
            {
                await ResolveCardFromLocalCacheAsync(cardUid);
                return;
            }

            // Students are tried before staff, so a value known in both resolves to the student.
            var student = await _api.GetStudentByCardAsync(cardUid);
            if (student is not null)
            {
                // Wallet status adds restrictions and daily limits; if it returns null, the
                // balance from the card lookup is used and the customer has no restrictions.
                var status = await _api.GetWalletStatusAsync(student.Id);
                await SetCustomerAndMaybeAutoCheckoutAsync(new ActiveCustomer
                {
                    DisplayName = student.FullName,
                    SubLabel = string.IsNullOrWhiteSpace(student.Classroom) ? student.StudentNumber : $"{student.Classroom} · {student.StudentNumber}",
                    Balance = status?.Balance ?? student.Balance,
                    RestrictedProducts = status?.RestrictedProducts ?? new List<string>(),
                    DailyLimit = status?.DailyLimit,
                    RemainingToday = status?.RemainingToday,
                    StudentId = student.Id
                });
                return;
            }

            // Staff customers carry no restriction list or daily limit, so only the balance check
            // applies to their wallet sales.
            var staffMember = await _api.GetStaffByCardAsync(cardUid);
            if (staffMember is not null)
            {
                await SetCustomerAndMaybeAutoCheckoutAsync(new ActiveCustomer
                {
                    DisplayName = staffMember.FullName,
                    SubLabel = $"{staffMember.Category} · {staffMember.SubDetail}",
                    Balance = staffMember.Balance,
                    StaffId = staffMember.Id,
                    StaffType = staffMember.SourceType,
                    StaffCategory = staffMember.Category
                });
                return;
            }

            // Reached only when the server answered and neither directory matched; the local cache
            // is not consulted then.
            KioskLogger.Info("canteen_pos_card_not_found",
                "Kart okutuldu ama eşleşen öğrenci/personel bulunamadı (çevrimiçi).", new { cardUid });
            CanteenNotify.Warning(this, "Kart tanımlı değil veya öğrenci/personel bulunamadı.");
        }
        catch (Exception ex)
        {
            // Network or API errors from any lookup above end up here, and the cached directory is
            // tried instead.
            KioskLogger.Warning("canteen_pos_card_resolve_failed",
                "Kart okutma çözümlenemedi, yerel önbellek deneniyor.", exception: ex);
            await ResolveCardFromLocalCacheAsync(cardUid);
        }
        finally
        {
            // Runs even after an early return, so the next scan is always accepted.
            _resolvingCard = false;
        }
    }

    // Yalnızca rakamdan oluşan ve EAN-8, UPC, EAN-13 veya EAN-14 uzunluğundaki
    // değerler barkod sayılır.
    private static bool LooksLikeBarcode(string value)
    {
        // Example: "12345678" (8 digits) counts as a barcode, while an 8-character value with a
        // letter in it does not.
        return value.Length is 8 or 12 or 13 or 14
               && value.All(char.IsDigit);
    }

    /// <summary>
    /// Builds a customer from the local student or staff cache; such customers carry no
    /// restrictions or daily limits, and their label is marked as cached data.
    /// </summary>
    private async Task ResolveCardFromLocalCacheAsync(string cardUid)
    {
        var cachedStudent = _db.FindStudentByCardUid(cardUid);
        if (cachedStudent is not null)
        {
            await SetCustomerAndMaybeAutoCheckoutAsync(new ActiveCustomer
            {
                DisplayName = cachedStudent.FullName,
                SubLabel = $"{(string.IsNullOrWhiteSpace(cachedStudent.Classroom) ? cachedStudent.StudentNumber : $"{cachedStudent.Classroom} · {cachedStudent.StudentNumber}")} · çevrimdışı önbellek",
                Balance = cachedStudent.Balance,
                StudentId = cachedStudent.Id
            });
            return;
        }

        var cachedStaff = _db.FindStaffByCardUid(cardUid);
        if (cachedStaff is not null)
        {
            await SetCustomerAndMaybeAutoCheckoutAsync(new ActiveCustomer
            {
                DisplayName = cachedStaff.FullName,
                SubLabel = $"{cachedStaff.Category} · {cachedStaff.SubDetail} · çevrimdışı önbellek",
                Balance = cachedStaff.Balance,
                StaffId = cachedStaff.Id,
                StaffType = cachedStaff.SourceType,
                StaffCategory = cachedStaff.Category
            });
            return;
        }

        // Staff misses use the student sync time too; if students were never synced, the cashier
        // is told to wait rather than to check the connection.
        var lastSync = _db.GetLastSyncedAt("students");
        CanteenNotify.Error(this, lastSync == null
            ? "Öğrenci verileri henüz senkronize edilmedi. Lütfen birkaç saniye sonra tekrar deneyin."
            : "Kart sorgulanamadı. Lütfen internet bağlantınızı kontrol edin.");
    }

    /// <summary>
    /// Makes the given customer active and fills the customer panel; it also clears the
    /// general-customer flag, so the two stay mutually exclusive.
    /// </summary>
    private void SetCustomer(ActiveCustomer customer)
    {
        _customer = customer;
        // Selecting a real customer always ends any general-customer sale.
        _isGeneralCustomerSelected = false;
        TxtCustomerName.Text = customer.CustomerDisplayName;
        TxtCustomerSub.Text = customer.SubLabel;
        TxtCustomerBalance.Text = $"Bakiye: {customer.Balance:0.00} ₺";
        // A null or zero DailyLimit reads as unlimited; with limit 50 and no RemainingToday the
        // line shows 50.00 of 50.00.
        TxtCustomerLimit.Text = customer.DailyLimit is { } dailyLimit && dailyLimit != 0
            ? $"Bugün kalan limit: {customer.RemainingToday ?? dailyLimit:0.00} ₺ / {dailyLimit:0.00} ₺"
            : "Günlük limit: Sınırsız";

        // The restricted list is shown by name, as received; an empty list hides the red line.
        if (customer.RestrictedProducts.Count > 0)
        {
            TxtCustomerRestricted.Text = "🚫 Kısıtlanan ürünler: " + string.Join(", ", customer.RestrictedProducts);
            TxtCustomerRestricted.Visibility = Visibility.Visible;
        }
        else
        {
            TxtCustomerRestricted.Visibility = Visibility.Collapsed;
        }

        CustomerPanel.Visibility = Visibility.Visible;
        UpdateGeneralCustomerButtonState();
        UpdatePaymentMethodButtons();
        // Clearing the text runs OnStudentSearchChanged, which empties the results; the popup is
        // also closed directly.
        TxtStudentSearch.Text = "";
        StudentSearchPopup.IsOpen = false;
        // Redraws the cart so restriction badges match the new customer and the checkout state is
        // recomputed.
        RenderCart();
    }

    /// <summary>
    /// Restyles the general-customer toggle: indigo with a check mark when selected, light grey
    /// otherwise.
    /// </summary>
    private void UpdateGeneralCustomerButtonState()
    {
        BtnGeneralCustomer.Content = _isGeneralCustomerSelected ? "✓ Genel Müşteri Seçildi" : "👤 Genel Müşteri";
        BtnGeneralCustomer.Background = _isGeneralCustomerSelected
            ? AccentIndigo
            : SurfaceMuted;
        BtnGeneralCustomer.Foreground = _isGeneralCustomerSelected
            ? Brushes.White
            : new SolidColorBrush(Color.FromRgb(51, 65, 85));
        BtnGeneralCustomer.BorderBrush = _isGeneralCustomerSelected
            ? new SolidColorBrush(Color.FromRgb(129, 140, 248))
            : BorderLight;
        BtnGeneralCustomer.BorderThickness = new Thickness(_isGeneralCustomerSelected ? 2 : 1);
    }

    // Müşteri seçildiğinde cüzdan ödemesi seçiliyse ve sepette ürün varsa
    // ödeme otomatik başlatılır.
    private async Task SetCustomerAndMaybeAutoCheckoutAsync(ActiveCustomer customer)
    {
        if (_completingSale) return;
        // Every customer selection goes through SetCustomer first, so the panel is already updated
        // before any automatic wallet attempt.
        SetCustomer(customer);
        if (_paymentMethod == "Wallet" && _cart.Count > 0)
        {
            await TryWalletCheckoutAsync();
        }
    }

    /// <summary>
    /// Clears both the identified customer and the general flag; the payment method stays as it
    /// was.
    /// </summary>
    private void OnClearCustomerClicked(object sender, RoutedEventArgs e)
    {
        _customer = null;
        _isGeneralCustomerSelected = false;
        CustomerPanel.Visibility = Visibility.Collapsed;
        UpdateGeneralCustomerButtonState();
        UpdatePaymentMethodButtons();
        RenderCart();
    }

    /// <summary>
    /// Toggles the general customer: a second click clears it, the first replaces any identified
    /// customer.
    /// </summary>
    private void OnGeneralCustomerClicked(object sender, RoutedEventArgs e)
    {
        // Deselecting behaves like the clear-customer button and also empties the search box.
        if (_isGeneralCustomerSelected)
        {
            OnClearCustomerClicked(sender, e);
            TxtStudentSearch.Clear();
            StudentSearchPopup.IsOpen = false;
            return;
        }

        _customer = null;
        _isGeneralCustomerSelected = true;
        CustomerPanel.Visibility = Visibility.Collapsed;
        // Wallet is not allowed for general customers, so it becomes Cash; Card stays as chosen.
        if (_paymentMethod == "Wallet")
        {
            _paymentMethod = "Cash";
        }
        TxtStudentSearch.Clear();
        StudentSearchPopup.IsOpen = false;
        UpdateGeneralCustomerButtonState();
        UpdatePaymentMethodButtons();
        RenderCart();
    }

    /// <summary>
    /// Async void because it is a click handler; the permissions are fetched again so a revoked
    /// permission blocks the dialog even if the button is still visible.
    /// </summary>
    private async void OnManagementClicked(object sender, RoutedEventArgs e)
    {
        // This also updates the button visibility as a side effect.
        await RefreshPermissionGatedButtonsAsync();
        if (!_session.HasAnyPermission(ManagementPermissions))
        {
            CanteenNotify.Error(this, "Bu bölüm için yetkiniz bulunmuyor.");
            return;
        }

        var dialog = new CanteenManagementWindow(_api, _db, _session) { Owner = this };
        dialog.ShowDialog();
        // Re-renders the catalogue once the modal dialog closes, since the dialog shares the local
        // database.
        RenderCategoriesAndProducts();
    }

    /// <summary>
    /// Balance inquiry has no permission gate here and uses the same API client and database.
    /// </summary>
    private void OnBalanceInquiryClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new CanteenBalanceInquiryWindow(_api, _db) { Owner = this };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Checks the permission again before opening, like management, because visibility was set at
    /// an earlier time.
    /// </summary>
    private async void OnBalanceTopUpClicked(object sender, RoutedEventArgs e)
    {
        await RefreshPermissionGatedButtonsAsync();
        if (!_session.HasAnyPermission(BalanceTopUpPermissions))
        {
            CanteenNotify.Error(this, "Bu bölüm için yetkiniz bulunmuyor.");
            return;
        }

        var dialog = new CanteenBalanceTopUpWindow(_api, _db, _session) { Owner = this };
        // Only the active customer is refreshed, and only when the changed student is the one
        // shown.
        dialog.BalanceChanged += (changedPersonId, newBalance) =>
        {
            if (_customer?.StudentId == changedPersonId)
            {
                // A copy with the new balance keeps restrictions, limits and identifiers, so later
                // wallet checks use the updated balance.
                _customer = new ActiveCustomer
                {
                    DisplayName = _customer.DisplayName,
                    SubLabel = _customer.SubLabel,
                    Balance = newBalance,
                    RestrictedProducts = _customer.RestrictedProducts,
                    DailyLimit = _customer.DailyLimit,
                    RemainingToday = _customer.RemainingToday,
                    StudentId = _customer.StudentId,
                    StaffId = _customer.StaffId,
                    StaffType = _customer.StaffType,
                    StaffCategory = _customer.StaffCategory
                };
                SetCustomer(_customer);
            }
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Searches the local cache on every keystroke, so the popup also works offline.
    /// </summary>
    private void OnStudentSearchChanged(object sender, TextChangedEventArgs e)
    {
        var query = TxtStudentSearch.Text;
        TxtStudentSearchPlaceholder.Visibility = string.IsNullOrEmpty(query) ? Visibility.Visible : Visibility.Collapsed;
        StudentSearchResults.Children.Clear();

        // Blank or whitespace-only text closes the popup without searching.
        if (string.IsNullOrWhiteSpace(query))
        {
            StudentSearchPopup.IsOpen = false;
            return;
        }

        // Up to 15 students and 15 staff are fetched separately, so the popup lists at most 30
        // rows.
        var studentMatches = _db.SearchStudents(query, 15);
        var staffMatches = _db.SearchStaff(query, 15);
        // With no match at all the popup still opens, showing the no-result message.
        if (studentMatches.Count == 0 && staffMatches.Count == 0)
        {
            StudentSearchResults.Children.Add(new TextBlock
            {
                Text = "Sonuç bulunamadı.",
                Foreground = TextMuted,
                FontSize = 12,
                Margin = new Thickness(10)
            });
            StudentSearchPopup.IsOpen = true;
            return;
        }

        foreach (var student in studentMatches)
        {
            StudentSearchResults.Children.Add(BuildStudentSearchRow(student));
        }

        foreach (var staff in staffMatches)
        {
            StudentSearchResults.Children.Add(BuildStaffSearchRow(staff));
        }

        StudentSearchPopup.IsOpen = true;
    }

    /// <summary>
    /// Builds a clickable staff row with the display name, category, sub detail and cached balance.
    /// </summary>
    private Border BuildStaffSearchRow(StaffDirectoryItemDto staff)
    {
        var row = new Border
        {
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 1, 0, 1),
            CornerRadius = new CornerRadius(8),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent
        };
        row.MouseEnter += (_, _) => row.Background = SurfaceMuted;
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel();
        // The row shows DisplayName, while the selected customer uses FullName.
        info.Children.Add(new TextBlock { Text = staff.DisplayName, Foreground = TextDark, FontSize = 13, FontWeight = FontWeights.SemiBold });
        info.Children.Add(new TextBlock { Text = $"{staff.Category} · {staff.SubDetail}", Foreground = TextMuted, FontSize = 11, Margin = new Thickness(0, 2, 0, 0) });
        grid.Children.Add(info);

        var balance = new TextBlock
        {
            Text = $"{staff.Balance:0.00} ₺",
            Foreground = AccentGreen,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(balance, 1);
        grid.Children.Add(balance);

        row.Child = grid;
        // The returned task is discarded; the async method handles its own errors.
        row.MouseLeftButtonUp += (_, _) => _ = SelectStaffFromSearchAsync(staff);
        return row;
    }

    /// <summary>
    /// Closes the popup and selects the staff member, refreshing the balance first when online.
    /// </summary>
    private async Task SelectStaffFromSearchAsync(StaffDirectoryItemDto staff)
    {
        StudentSearchPopup.IsOpen = false;
        TxtStudentSearch.Text = "";

        // Arama sonucundaki bakiye yerel önbellekten gelir; çevrimiçiyse
        // sunucudan tazelenir.
        StaffWalletStatusDto? wallet = null;
        try
        {
            if (!CanteenConnectivity.IsConfidentlyOffline)
            {
                wallet = await _api.GetStaffWalletStatusAsync(staff.Id, staff.SourceType);
            }
        }
        catch (Exception ex)
        {
            KioskLogger.Warning("canteen_pos_staff_select_failed",
                "Personel bakiyesi tazelenemedi, yerel bakiye kullanılıyor.", exception: ex);
        }

        // If the refresh was skipped or failed, wallet is null and the cached balance from the
        // search result is used.
        await SetCustomerAndMaybeAutoCheckoutAsync(new ActiveCustomer
        {
            DisplayName = staff.FullName,
            SubLabel = $"{staff.Category} · {staff.SubDetail}",
            Balance = wallet?.Balance ?? staff.Balance,
            StaffId = staff.Id,
            StaffType = staff.SourceType,
            StaffCategory = staff.Category
        });
    }

    /// <summary>
    /// Builds a clickable student row; the classroom is omitted from the second line when blank.
    /// </summary>
    private Border BuildStudentSearchRow(StudentListItemDto student)
    {
        var row = new Border
        {
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 1, 0, 1),
            CornerRadius = new CornerRadius(8),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent
        };
        row.MouseEnter += (_, _) => row.Background = SurfaceMuted;
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel();
        info.Children.Add(new TextBlock { Text = student.FullName, Foreground = TextDark, FontSize = 13, FontWeight = FontWeights.SemiBold });
        info.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(student.Classroom) ? student.StudentNumber : $"{student.Classroom} · {student.StudentNumber}", Foreground = TextMuted, FontSize = 11, Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        var balance = new TextBlock
        {
            Text = $"{student.Balance:0.00} ₺",
            Foreground = AccentGreen,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(balance, 1);
        grid.Children.Add(balance);

        row.Child = grid;
        // Selection runs as a discarded task, as for staff rows.
        row.MouseLeftButtonUp += (_, _) => _ = SelectStudentFromSearchAsync(student);
        return row;
    }

    /// <summary>
    /// Unlike staff selection, this calls the server without checking the offline state first and
    /// relies on the catch to fall back.
    /// </summary>
    private async Task SelectStudentFromSearchAsync(StudentListItemDto student)
    {
        StudentSearchPopup.IsOpen = false;
        TxtStudentSearch.Text = "";
        // The customer is built from server wallet status when available, otherwise from the
        // cached search result.
        try
        {
            var status = await _api.GetWalletStatusAsync(student.Id);
            await SetCustomerAndMaybeAutoCheckoutAsync(new ActiveCustomer
            {
                DisplayName = student.FullName,
                SubLabel = string.IsNullOrWhiteSpace(student.Classroom) ? student.StudentNumber : $"{student.Classroom} · {student.StudentNumber}",
                Balance = status?.Balance ?? student.Balance,
                RestrictedProducts = status?.RestrictedProducts ?? new List<string>(),
                DailyLimit = status?.DailyLimit,
                RemainingToday = status?.RemainingToday,
                StudentId = student.Id
            });
        }
        catch (Exception ex)
        {
            // On failure the customer is set with the cached balance and no restrictions or
            // limits, and without the automatic wallet checkout.
            KioskLogger.Warning("canteen_pos_student_select_failed", "Aranan öğrenci seçilemedi.", exception: ex);
            SetCustomer(new ActiveCustomer
            {
                DisplayName = student.FullName,
                SubLabel = string.IsNullOrWhiteSpace(student.Classroom) ? student.StudentNumber : $"{student.Classroom} · {student.StudentNumber}",
                Balance = student.Balance,
                StudentId = student.Id
            });
        }
    }

    #endregion

    #region Ödeme

    /// <summary>
    /// Async void click handler; the checks below repeat the button-enable rules because the
    /// handler may also run while the button state is out of date.
    /// </summary>
    private async void OnCheckoutClicked(object sender, RoutedEventArgs e)
    {
        // An empty cart does nothing and shows no message.
        if (_cart.Count == 0) return;

        // Every sale needs either an identified customer or the explicit general customer.
        if (_customer is null && !_isGeneralCustomerSelected)
        {
            CanteenNotify.Warning(this, "Ödeme almadan önce bir öğrenci/personel ya da Genel Müşteri seçin.");
            return;
        }

        // Blocks wallet payment for an anonymous sale before any dialog opens.
        if (_paymentMethod == "Wallet" && _isGeneralCustomerSelected)
        {
            CanteenNotify.Warning(this, "Genel müşteri satışlarında cüzdan kullanılamaz. Nakit veya kredi kartı seçin.");
            return;
        }

        switch (_paymentMethod)
        {
            // Cash opens a dialog with the cart total; the sale is recorded only when the dialog
            // returns true and reports Confirmed.
            case "Cash":
                var checkout = new CanteenCheckoutWindow(_cart.Sum(x => x.LineTotal)) { Owner = this };
                var confirmed = checkout.ShowDialog() == true;
                // Either value alone is not enough to go on.
                if (!confirmed || !checkout.Confirmed) return;
                // Disabled during the await to block a second submit; finally recomputes the
                // state, which stays disabled after success because the cart is empty.
                BtnCheckout.IsEnabled = false;
                try { await CompleteSaleAsync("Cash"); } finally { UpdateCheckoutButtonState(); }
                break;
            // No card terminal is driven here; the cashier confirms the charge, and only then is
            // the sale recorded.
            case "Card":
                var cardTotal = _cart.Sum(x => x.LineTotal);
                var cardMessage = $"Kredi kartı POS cihazından {cardTotal:0.00} ₺ tahsil edildi mi?";
                var ok = CanteenConfirm.Ask(this, cardMessage, "Kredi Kartı Ödemesi",
                    kind: CanteenNotifyKind.Info, confirmText: "Evet", cancelText: "Hayır");
                if (!ok) return;
                BtnCheckout.IsEnabled = false;
                try { await CompleteSaleAsync("Card"); } finally { UpdateCheckoutButtonState(); }
                break;
            // Wallet runs its own identity, restriction, balance and limit checks before sending.
            case "Wallet":
                await TryWalletCheckoutAsync();
                break;
        }
    }

    // Cüzdan ödemesi için öğrencide StudentId, personelde StaffId ile birlikte
    // StaffType dolu olmalıdır.
    private static bool HasWalletCustomerIdentity(ActiveCustomer? customer)
    {
        // Student identity wins first; a non-empty StudentId is enough.
        if (customer is null) return false;
        if (customer.StudentId is { } studentId && studentId != Guid.Empty) return true;
        // Staff need both a non-empty StaffId and a StaffType; a StaffId with a blank type is
        // rejected.
        if (customer.StaffId is { } staffId && staffId != Guid.Empty)
            return !string.IsNullOrWhiteSpace(customer.StaffType);
        return false;
    }

    /// <summary>
    /// Checks the active customer for a wallet sale and sends it only when every check passes;
    /// called from checkout and from automatic checkout after a scan.
    /// </summary>
    private async Task TryWalletCheckoutAsync()
    {
        // Does nothing silently without items or customer, which the automatic checkout after a
        // scan relies on.
        if (_cart.Count == 0 || _customer is null) return;

        // Blocks wallet use for a customer without a usable identity.
        if (!HasWalletCustomerIdentity(_customer))
        {
            KioskLogger.Warning("canteen_pos_wallet_customer_missing",
                "Kimliksiz müşteri ile cüzdan ödemesi denendi, engellendi.");
            CanteenNotify.Warning(this, "Cüzdan ile ödeme için geçerli bir öğrenci veya personel kartı seçilmelidir. Genel müşteri satışlarında nakit veya kredi kartı kullanın.");
            return;
        }

        // Restrictions only warn: the cashier may confirm and sell restricted items anyway.
        if (_customer.RestrictedProducts.Count > 0)
        {
            // Lists every restricted cart line by name for the confirmation text.
            var restricted = _cart
                .Where(x => _customer.RestrictedProducts.Contains(x.Product.Name))
                .Select(x => x.Product.Name)
                .ToList();

            if (restricted.Count > 0)
            {
                var warnMsg = "Kısıtlanan ürünler: " + string.Join(", ", restricted) + ".\n\nYine de satışa devam edilsin mi?";
                var proceed = CanteenConfirm.Ask(this, warnMsg, "Kısıtlı Ürün Uyarısı",
                    kind: CanteenNotifyKind.Warning, confirmText: "Evet", cancelText: "Hayır");
                if (!proceed) return;
            }
        }

        // The total comes from local prices; the server's total may differ and is used on the
        // receipt after success.
        var total = _cart.Sum(x => x.LineTotal);
        // Balance is a hard stop: balance 20.00 and total 25.00 blocks the sale.
        if (_customer.Balance < total)
        {
            CanteenNotify.Warning(this, $"Bakiye yetersiz! Mevcut bakiye: {_customer.Balance:0.00} ₺, satış tutarı: {total:0.00} ₺.");
            return;
        }

        // Only applies when RemainingToday is known: 10.00 left and a 12.00 total is blocked;
        // cached customers have no value and skip this check.
        if (_customer.RemainingToday is { } remaining && total > remaining)
        {
            CanteenNotify.Warning(this, $"Günlük harcama limiti aşılıyor. Bugün kalan limit: {remaining:0.00} ₺, satış tutarı: {total:0.00} ₺.");
            return;
        }

        // The button is disabled for the duration of the send to prevent a double charge.
        BtnCheckout.IsEnabled = false;
        try { await CompleteSaleAsync("Wallet"); } finally { UpdateCheckoutButtonState(); }
    }

    /// <summary>
    /// Sends the cart as a sale; on success it prints the server receipt, on an exception from the
    /// call it queues the sale locally, adjusts cached student balances and prints an offline
    /// receipt.
    /// </summary>
    private async Task CompleteSaleAsync(string paymentType)
    {
        // A second identity check at the point of sale, because Cash and Card also come through
        // here and only wallet sales need an identity.
        if (string.Equals(paymentType, "Wallet", StringComparison.OrdinalIgnoreCase) && !HasWalletCustomerIdentity(_customer))
        {
            KioskLogger.Warning("canteen_pos_wallet_sale_blocked",
                "Kimliksiz cüzdan satışı istemci tarafında engellendi.");
            CanteenNotify.Error(this, "Cüzdan ile ödeme için geçerli bir öğrenci veya personel kartı seçilmelidir.");
            return;
        }

        // Her satış için yeni bir istemci kimliği üretilir; çevrimiçi istek de
        // kuyruğa alınan kopya da bu kimlikle gönderilir, böylece sunucunun zaman
        // aşımından önce kaydettiği satış kuyruktan ikinci kez işlenmez.
        var offlineClientId = Guid.NewGuid().ToString();

        // The request carries only product Ids and quantities, no prices; StudentName is filled
        // for staff customers too.
        var request = new CreateCheckoutRequestDto
        {
            PaymentType = paymentType,
            Items = _cart.Select(x => new CheckoutItemRequestDto { ProductId = x.Product.Id, Quantity = x.Quantity }).ToList(),
            StudentId = _customer?.StudentId,
            StudentName = _customer?.StudentId is not null || _customer?.StaffId is not null ? _customer?.DisplayName : null,
            StaffId = _customer?.StaffId,
            StaffType = _customer?.StaffType,
            OfflineClientId = offlineClientId
        };

        // Fiş bilgileri sepet temizlenmeden önce alınır.
        var receiptItems = _cart.Select(x => new ReceiptPrintItem(x.Product.Name, x.Quantity, x.Product.Price, x.LineTotal)).ToList();
        // Captured before the cart is cleared, for the receipt and for the local balance change.
        var receiptTotal = _cart.Sum(x => x.LineTotal);
        var receiptCustomerName = _customer?.DisplayName;
        // Turns the payment type into a receipt label; an unknown type is printed as is.
        var receiptPaymentLabel = paymentType switch
        {
            "Wallet" => "Cüzdan",
            "Cash" => "Nakit",
            "Card" => "Kart",
            _ => paymentType
        };

        _completingSale = true;
        // Set once the server has answered, so a later exception is not taken for a lost connection.
        var answered = false;
        try
        {
            // The API result separates a rejected sale (ok false with an error) from a transport
            // failure, which throws.
            var (ok, response, error) = await _api.CompleteSaleAsync(request);
            answered = true;
            _completingSale = false;
            // Only a successful sale clears cart and customer; a rejected sale keeps both so the
            // cashier can fix and retry.
            if (ok)
            {
                KioskLogger.Info("canteen_pos_sale_completed", "Kantin POS satışı tamamlandı.",
                    new { response?.ReceiptNumber, response?.TotalAmount, paymentType });
                _cart.Clear();
                // Müşteri temizlenmezse sonraki okutmada yanlış müşteriye
                // otomatik ödeme başlatılabilir.
                OnClearCustomerClicked(this, new RoutedEventArgs());

                // Missing receipt number prints as "-"; the server total is preferred over the
                // local total.
                var receipt = new ReceiptPrintRequest(
                    _session.TenantKey,
                    response?.ReceiptNumber ?? "-",
                    DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
                    receiptCustomerName,
                    receiptPaymentLabel,
                    receiptItems,
                    response?.TotalAmount ?? receiptTotal,
                    "CepteKampüs Kantin POS");
                // Printing errors are handled inside and never undo the recorded sale.
                await PrintReceiptAsync(receipt);

                CanteenNotify.Success(this, $"Fiş No: {response?.ReceiptNumber}  ·  Tutar: {response?.TotalAmount:0.00} ₺", "Satış Tamamlandı");
            }
            else
            {
                // The server's error text is shown as given and nothing is queued, since the
                // server did answer.
                CanteenNotify.Error(this, "Satış tamamlanamadı: " + error);
            }
        }
        catch (Exception ex)
        {
            _completingSale = false;
            // An exception after the server answered (printing, notices) is no lost connection: the
            // server's answer stands and nothing is queued, so an accepted sale is not booked twice.
            if (answered)
            {
                KioskLogger.Warning("canteen_pos_sale_after_answer_failed", "Satış sunucuya iletildi ancak sonraki adımda hata oluştu.",
                    new { ClientId = offlineClientId, paymentType }, ex);
                return;
            }

            // A wallet sale without a valid customer is not queued; queuing it would add a wallet
            // sale with no customer to charge.
            if (request.IsWalletPayment && !request.HasValidWalletCustomer)
            {
                KioskLogger.Warning(
                    "canteen_pos_offline_wallet_sale_not_queued",
                    "Kimliksiz cüzdan satışı çevrimdışı kuyruğa alınmadı.",
                    new { ClientId = offlineClientId },
                    ex);

                CanteenNotify.Error(
                    this,
                    "Cüzdan ile ödeme için geçerli bir öğrenci veya personel kartı seçilmelidir. Satış kaydedilmedi.");
                return;
            }

            // Any other exception before the server's answer is treated as a lost connection, and
            // the sale is stored for the sync service.
            KioskLogger.Warning("canteen_pos_sale_offline_queue", "Satış çevrimdışı kuyruğa alındı.",
                new { ClientId = offlineClientId, paymentType }, ex);
            // These flags, with the client Id the online request already carried, let the server
            // tell queued sales apart and match them when the queue is sent.
            request.IsOfflineSync = true;
            request.OfflineOccurredAt = DateTime.UtcNow;
            // The request is stored as JSON under its client Id; the web serializer options match
            // the API's naming.
            var requestJson = JsonSerializer.Serialize(request, JsonOptions);
            // Queued sales are counted in the pending badge until the sync service sends them.
            _db.QueueOfflineSale(offlineClientId, requestJson);

            // Only cached student balances are reduced, so further offline scans show the lower
            // balance; staff balances are not adjusted here.
            if (request.IsWalletPayment && request.StudentId is { } localStudentId && localStudentId != Guid.Empty)
            {
                _db.AdjustStudentBalance(localStudentId, -receiptTotal);
            }

            // Cart and customer are cleared like on success, so the cashier can go on selling
            // offline.
            _cart.Clear();
            OnClearCustomerClicked(this, new RoutedEventArgs()); // sonraki okunan kartta yanlış müşteriye ödeme başlamasın
            // Forces the red badge and reloads the pending counts, which now include this sale.
            UpdateOnlineBadge(CanteenConnectionState.Offline);

            // Offline receipts get a local number from the current time, for example 14:05:09
            // gives "OFC-140509", so two sales in the same second share a number.
            var receipt = new ReceiptPrintRequest(
                _session.TenantKey,
                $"OFC-{DateTime.Now:HHmmss}",
                DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
                receiptCustomerName,
                receiptPaymentLabel,
                receiptItems,
                receiptTotal,
                "ÇEVRİMDIŞI SATIŞ — CepteKampüs Kantin POS");
            // Printed with the local total, since no server total exists.
            await PrintReceiptAsync(receipt);

            CanteenNotify.Warning(this, "Satış yerel olarak kaydedildi ve bağlantı sağlandığında otomatik olarak sisteme aktarılacaktır.",
                "Bağlantı Kesintisi — Satış Kaydedildi");
        }
    }

    /// <summary>
    /// Picks the printer from config or else the system default, builds the receipt bytes and sends
    /// them raw to the spooler.
    /// </summary>
    private async Task PrintReceiptAsync(ReceiptPrintRequest receipt)
    {
        // The config is loaded on every print, so a printer chosen in the picker applies to the
        // next sale.
        var printerName = ConfigService.Load().CanteenPosPrinterName;
        if (string.IsNullOrWhiteSpace(printerName))
        {
            // With no printer in config, the system default printer is used; if that is also
            // blank, printing is skipped with a warning.
            printerName = RawPrinterHelper.GetDefaultPrinterName();
            if (string.IsNullOrWhiteSpace(printerName))
            {
                CanteenNotify.Warning(this, "Satış tamamlandı ancak fiş yazıcısı seçili değil. Üst bardaki \"Yazıcı\" düğmesinden bir yazıcı seçin.");
                return;
            }
        }

        try
        {
            // Receipt bytes are built on the UI thread; only the send moves to the thread pool.
            var bytes = EscPosReceiptBuilder.Build(receipt);
            // Spooler'a iş göndermek senkron olduğundan arka planda çalıştırılır.
            await Task.Run(() => RawPrinterHelper.SendRaw(printerName, bytes));
        }
        catch (Exception ex)
        {
            // Yazdırma hatası satışı geçersiz kılmaz; sadece bilgilendir ve logla.
            KioskLogger.Warning("canteen_pos_print_failed", "Fiş yazdırılamadı.", new { printerName }, ex);
            CanteenNotify.Error(this, "Satış tamamlandı ancak fiş yazdırılamadı: " + ex.Message, "Yazdırma Hatası");
        }
    }

    /// <summary>
    /// Lets the cashier pick a printer and saves the choice to the config.
    /// </summary>
    private void OnChoosePrinterClicked(object sender, RoutedEventArgs e)
    {
        var config = ConfigService.Load();
        var picker = new CanteenPrinterPickerWindow(config.CanteenPosPrinterName) { Owner = this };
        // Cancelling or picking nothing leaves the saved printer unchanged.
        if (picker.ShowDialog() != true || string.IsNullOrWhiteSpace(picker.SelectedPrinterName)) return;

        config.CanteenPosPrinterName = picker.SelectedPrinterName;
        ConfigService.Save(config);
        CanteenNotify.Success(this, $"Fiş yazıcısı olarak \"{picker.SelectedPrinterName}\" kaydedildi.");
    }

    // Çıkış menüsü: uygulamayı kapat ya da oturumu kapatıp yeniden giriş yap.
    private async void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        // The exit menu offers closing the app or logging in again; cancel or None keeps the POS
        // open.
        var exitMenu = new CanteenExitMenuWindow { Owner = this };
        if (exitMenu.ShowDialog() != true || exitMenu.Choice == CanteenExitChoice.None) return;

        // Closing stops sync before closing the window and shutting down the application.
        if (exitMenu.Choice == CanteenExitChoice.CloseApp)
        {
            _sync.Dispose();
            Close();
            Application.Current.Shutdown();
            return;
        }

        // Relogin hides this window while the login dialog is modal and shows it again if login is
        // cancelled.
        var cfg = ConfigService.Load();
        // The current window stays alive while hidden, so its cart and customer are still there if
        // the login is cancelled.
        Hide();
        var login = new CanteenLoginWindow(cfg.EffectiveUrl, _session.TenantKey, cfg.EffectiveDisplayTitle);
        // Cancelling or a login without a session returns to the same POS state.
        if (login.ShowDialog() != true || login.Session is null)
        {
            Show();
            return;
        }

        // Bu pencerenin token yenileme olayı yeni oturumun üzerine yazmasın diye
        // bayrak yeni oturum kaydedilmeden önce kaldırılır.
        lock (_sessionPersistenceLock)
        {
            Interlocked.Exchange(ref _sessionExpiredHandled, 1);
            login.Session.Persist();
        }

        // The new window gets the new session and builds its own clients and database; this window
        // is closed only after it is shown.
        var replacement = new CanteenPosWindow(login.Session, cfg.EffectiveUrl);
        replacement.Show();
        // Logs out with the old API client, which still holds the old tokens, then closes this
        // window; its Closed handler stops sync and SignalR.
        await _api.LogoutAsync(); // eski oturumu kapat
        Close();
    }

    // Access token sessiz refresh ile yenilenemediğinde kasiyer yeniden
    // oturum açmalı.
    private void OnApiSessionExpired()
    {
        // Only the first expiry event continues; later events, and events after a relogin has set
        // the flag, return here.
        if (Interlocked.Exchange(ref _sessionExpiredHandled, 1) != 0) return;

        var dispatcher = Dispatcher;
        // The handler can be raised from the API client's thread while the window is shutting
        // down; then there is nothing to prompt.
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;

        // BeginInvoke queues the prompt without blocking the caller's thread.
        dispatcher.BeginInvoke(PromptSessionExpiredRelogin);
    }

    /// <summary>
    /// Clears the stored session, tells the cashier and opens the login dialog; declining it shuts
    /// down the app instead of returning to the POS.
    /// </summary>
    private void PromptSessionExpiredRelogin()
    {
        KioskLogger.Warning("canteen_pos_session_expired", "Oturum süresi doldu; yeniden giriş isteniyor.");
        // Clears the stored session first, so a restart cannot reuse the expired tokens.
        CanteenSession.Clear();
        CanteenNotify.Warning(this, "Oturumunuzun süresi doldu. Lütfen tekrar giriş yapın.", "Oturum Sona Erdi");

        var cfg = ConfigService.Load();
        Hide();
        var login = new CanteenLoginWindow(cfg.EffectiveUrl, _session.TenantKey, cfg.EffectiveDisplayTitle);
        // Unlike the voluntary relogin, a cancelled login here ends the application, since the old
        // session cannot be used any more.
        if (login.ShowDialog() != true || login.Session is null)
        {
            // Closing this window runs the Closed cleanup before the application shuts down.
            Close();
            Application.Current.Shutdown();
            return;
        }

        // A successful login starts a new POS window with the new session, as the voluntary
        // relogin does.
        var replacement = new CanteenPosWindow(login.Session, cfg.EffectiveUrl);
        replacement.Show();
        Close();
    }

    /// <summary>
    /// Window-wide keyboard shortcut handler.
    /// </summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F2)
        {
            TxtStudentSearch.Focus();
            // Selecting all lets the next typed text replace the old query.
            TxtStudentSearch.SelectAll();
        }
    }

    #endregion
}
