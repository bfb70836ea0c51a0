/*
 * Runs a canteen point-of-sale screen: it pages cached categories and products into tiles, builds
 * a cart from tile clicks or scanned barcodes, picks a customer by card scan or student search,
 * and completes sales paid by wallet, cash or card. Scans from the local capture and from the
 * SignalR client both go through ResolveCardAsync, which tries a product barcode first, then an
 * online student or staff lookup, and falls back to the local database. Choosing a customer while
 * Wallet is selected and the cart has items starts checkout at once. CompleteSaleAsync sends the
 * cart to the API, and when the call throws before an answer it queues the request locally, debits
 * a cached student balance and prints an offline receipt. The handlers share _cart, _customer,
 * _paymentMethod, _page and two busy flags, and each render method rebuilds its panel from that
 * state.
 */
using System;
using System.Collections.Generic;
using System.Net.Cache;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using MitaRix.Services;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Ellipse = System.Windows.Shapes.Ellipse;
using Key = System.Windows.Input.Key;

namespace MitaRix.CanteenPos
{
    /// <summary>
    /// Kantin POS ana ekranı: kategori/ürün kartları üzerinde hızlı satış.
    /// Cüzdan (Wallet) ödemesinde müşteri; kartın klavye/tarayıcı girdisi (Bkz. CardScanCapture)
    /// ya da SignalR kanalıyla okutulmasıyla veya öğrenci aramasıyla belirlenir. Bağlantı
    /// bulunmayınca satış yerel kuyruğa alınır ve bağlantı sağlandığında sisteme aktarılır.
    /// </summary>
    public partial class CanteenPosWindow : Window
    {
        /// <summary>
        /// Number of product tiles per grid page; the paging buttons and RenderProductGrid both
        /// derive the page count from it, so 50 products give ceil(50 / 24) = 3 pages.
        /// </summary>
        private const int PageSize = 24;

        /// <summary>
        /// Not readonly: token refresh and permission refresh each replace it with a new copy from
        /// WithTokens or WithPermissions and persist that copy, so later reads see the latest
        /// tokens and permissions.
        /// </summary>
        private CanteenSession _session;
        /// <summary>
        /// Created only in the Loaded handler, so it is null if the window closes before loading;
        /// the Closed handler disposes it with a null check for that reason.
        /// </summary>
        private UpdateCheckScheduler? _updateChecker;
        private readonly CanteenApiClient _api;
        private readonly CanteenPosDb _db;
        private readonly CanteenSyncService _sync;
        private readonly CardScanCapture _cardScan;
        private readonly CanteenSignalRClient _signalR;
        /// <summary>
        /// Cart lines in the order they were added, one per product id because AddToCart increments
        /// an existing line; the cart panel, checkout totals and receipt lines are all read from
        /// it.
        /// </summary>
        private readonly List<CartLine> _cart = new();

        /// <summary>
        /// Null selects the "Tümü" chip and passes no category filter to GetProducts.
        /// </summary>
        private Guid? _selectedCategoryId;
        private string _productSearch = "";
        private int _page;
        /// <summary>
        /// Result of the last GetProducts query for the current category and search text; paging
        /// slices this list and does not query the database again.
        /// </summary>
        private List<CanteenProductDto> _filteredProducts = new();

        /// <summary>
        /// Null means the general customer; wallet checkout cannot start without a customer.
        /// </summary>
        private ActiveCustomer? _customer;
        /// <summary>
        /// Set for the whole of one ResolveCardAsync run; a scan that arrives while it is set is
        /// dropped, not queued.
        /// </summary>
        private bool _resolvingCard;
        /// <summary>
        /// True while a sale is awaiting the server; a card scan or search pick that arrives then is
        /// dropped, so it cannot swap the customer and send the same cart a second time.
        /// </summary>
        private bool _completingSale;
        /// <summary>
        /// Holds "Wallet", "Cash" or "Card", taken from the payment buttons' Tag; every comparison
        /// in this class uses these exact strings, and the screen starts on Wallet.
        /// </summary>
        private string _paymentMethod = "Wallet";

        /// <summary>
        /// Builds the services in dependency order: the API client gets both tokens before the sync
        /// service, the database and the SignalR client use it, and each event handler goes through
        /// Dispatcher.Invoke so it touches controls on the window's thread whatever thread raises
        /// the event.
        /// </summary>
        public CanteenPosWindow(CanteenSession session, string apiBaseUrl)
        {
            InitializeComponent();
            _session = session;

            // A blank or whitespace display name falls back to the username.
            TxtCashierLabel.Text = string.IsNullOrWhiteSpace(session.DisplayName) ? session.Username : session.DisplayName;

            _api = new CanteenApiClient(apiBaseUrl);
            _api.SetBearerToken(session.AccessToken);
            _api.SetRefreshToken(session.RefreshToken);
            // Refresh-token yenilendiğinde güncel token çifti bu pencere üzerinden kalıcı olarak saklanır.
            _api.TokenRefreshed += (newAccessToken, newRefreshToken) =>
            {
                // The field is replaced before persisting, so a later permission refresh builds
                // its copy on the new token pair.
                _session = _session.WithTokens(newAccessToken, newRefreshToken);
                _session.Persist();
            };

            // The local database is scoped by tenant, school and username, so a different cashier
            // opens a different store.
            _db = new CanteenPosDb(session.TenantKey, session.SchoolId, session.Username);

            _sync = new CanteenSyncService(_api, _db);
            _sync.ConnectionStateChanged += state => Dispatcher.Invoke(() => UpdateOnlineBadge(state));
            _sync.CatalogUpdated += () => Dispatcher.Invoke(RenderCategoriesAndProducts);
            // After queued sales are sent the badge is redrawn with the current state, which also
            // recounts the pending items it shows.
            _sync.SalesDrained += () => Dispatcher.Invoke(() => UpdateOnlineBadge(_sync.State));

            _cardScan = new CardScanCapture(this);
            // The returned task is discarded; the _resolvingCard flag is what keeps two scans from
            // being resolved together.
            _cardScan.CardScanned += uid => Dispatcher.Invoke(() => _ = ResolveCardAsync(uid));

            // The SignalR client gets the API client's token method as a delegate rather than a
            // fixed token string.
            _signalR = new CanteenSignalRClient(apiBaseUrl, _api.GetSessionAccessTokenAsync, session.SchoolId);
            _signalR.CardScanReceived += uid => Dispatcher.Invoke(() => _ = ResolveCardAsync(uid));

            // Lists are drawn from the local database before any network call, so the screen fills
            // even when offline; the update scheduler starts only after the permission refresh has
            // finished.
            Loaded += async (_, _) =>
            {
                RenderCategoriesAndProducts();
                UpdatePaymentMethodButtons();
                UpdateGeneralCustomerButtonState();
                UpdateOnlineBadge(_sync.State);
                // This call is not awaited, so the permission refresh below does not wait on the
                // hub connection.
                _signalR.StartAsync();

                await RefreshPermissionGatedButtonsAsync();

                _updateChecker = new UpdateCheckScheduler(this);
                _updateChecker.Start();
            };
            // Disposal of the SignalR client is started but not awaited; the update checker may
            // still be null here.
            Closed += (_, _) =>
            {
                _sync.Dispose();
                _ = _signalR.DisposeAsync();
                _updateChecker?.Dispose();
            };
        }

        /// <summary>
        /// Oturumu başlatırken sorgulanan izin listesi eskiyebilir: bu ekran açıldığında
        /// kullanıcının izin listesi sunucudan tazelenir. Çevrimdışıysa (ya da tazeleme
        /// başarısız olursa) Yönetim/Bakiye Yükleme düğmeleri son kalıcı olarak bilinen
        /// izinlere göre gösterilir.
        /// </summary>
        private async Task RefreshPermissionGatedButtonsAsync()
        {
            // The server is asked only when the app is not known to be offline and the user is not
            // a super admin; otherwise the buttons are set from the stored session permissions.
            if (!CanteenConnectivity.IsConfidentlyOffline && !_session.IsSuperAdmin)
            {
                try
                {
                    var me = await _api.GetMeAsync();
                    // A null reply leaves the stored session unchanged.
                    if (me != null)
                    {
                        _session = _session.WithPermissions(me.Permissions, me.IsSuperAdmin);
                        _session.Persist();
                    }
                }
                catch (Exception ex)
                {
                    // A failed refresh is only logged; the buttons below still use the last
                    // persisted permissions.
                    KioskLogger.Warning("canteen_pos_permissions_refresh_failed", "İzin listesi tazelenemedi, son bilinen izinlerle devam ediliyor.", exception: ex);
                }
            }

            // A button shows when the session holds at least one permission from its list; both
            // click handlers rerun this method, so visibility is also refreshed on every click.
            BtnManagement.Visibility = _session.HasAnyPermission(ManagementPermissions) ? Visibility.Visible : Visibility.Collapsed;
            BtnBalanceTopUpBar.Visibility = _session.HasAnyPermission(BalanceTopUpPermissions) ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---------- Bağlantı / Senkronizasyon Durum Rozeti ----------
        private void UpdateOnlineBadge(CanteenConnectionState state)
        {
            // Every branch sets the same five properties so no style from a previous state is left
            // over; the default branch covers Offline and any other value.
            switch (state)
            {
                case CanteenConnectionState.InitialSyncing:
                    OnlineBadge.Background = AccentAmberBg;
                    OnlineBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(253, 230, 138));
                    // Only this state gets a hand cursor, matching OnOnlineBadgeClicked, which
                    // opens the diagnostics window only during the first sync.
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
                default:
                    OnlineBadge.Background = AccentRedBg;
                    OnlineBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(254, 202, 202));
                    OnlineBadge.Cursor = Cursors.Arrow;
                    OnlineDot.Fill = AccentRed;
                    TxtOnlineStatus.Text = "Çevrimdışı (önbellek)";
                    TxtOnlineStatus.Foreground = AccentRed;
                    break;
            }

            // Both queue counts are read from the local database on every badge update, so any
            // state change also refreshes the pending figures.
            var pendingSales = _db.GetPendingSalesCount();
            var pendingWalletOps = _db.GetPendingWalletOperationsCount();
            if (pendingSales + pendingWalletOps > 0)
            {
                PendingBadge.Visibility = Visibility.Visible;
                // For example 3 sales and 0 wallet operations give "3 satış bekliyor", 0 and 2
                // give "2 bakiye işlemi bekliyor", and 3 and 2 give the combined text.
                TxtPendingSales.Text = pendingWalletOps == 0
                    ? $"{pendingSales} satış bekliyor"
                    : pendingSales == 0
                        ? $"{pendingWalletOps} bakiye işlemi bekliyor"
                        : $"{pendingSales} satış, {pendingWalletOps} bakiye işlemi bekliyor";
            }
            else
            {
                PendingBadge.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Üst bardaki rozetin tıklanabilirliği yalnız <see cref="CanteenConnectionState.InitialSyncing"/>
        /// (ilk senkronizasyon sorun giderme) durumunda açık (diğer durumlarda
        /// salt bilgilendirme, tıklanmıyor).
        /// </summary>
        private void OnOnlineBadgeClicked(object sender, MouseButtonEventArgs e)
        {
            // The state is checked at click time, because the badge may have changed state since
            // it was drawn.
            if (_sync.State != CanteenConnectionState.InitialSyncing)
            {
                return;
            }

            // Shown modelessly, so the cashier can keep selling while it is open.
            new CanteenSyncDiagnosticsWindow(_sync) { Owner = this }.Show();
        }

        // ---------- Kategori / Ürün Listesi ----------
        private void RenderCategoriesAndProducts()
        {
            // Categories come from the local database; CatalogUpdated and the management window
            // both call this method again after the catalog changes.
            var categories = _db.GetCategories();

            // All chips are rebuilt on each call; each chip's click stores its filter, resets the
            // page and calls this method again to redraw the active styling.
            CategoryList.Items.Clear();
            // The "Tümü" chip is active exactly when no category is selected.
            CategoryList.Items.Add(BuildCategoryChip("🏷️", "Tümü", !_selectedCategoryId.HasValue, () =>
            {
                _selectedCategoryId = null;
                _page = 0;
                RenderCategoriesAndProducts();
            }));

            foreach (var category in categories)
            {
                // A blank icon key or one missing from CategoryIconMap falls back to the tag
                // emoji; the map ignores case, so "Cookie" maps like "cookie".
                var icon = !string.IsNullOrWhiteSpace(category.Icon) && CategoryIconMap.TryGetValue(category.Icon, out var mapped) ? mapped : "🏷️";
                // The click lambda captures the foreach variable, and C# gives each iteration its
                // own variable, so every chip selects its own category id.
                CategoryList.Items.Add(BuildCategoryChip(icon, category.Name, _selectedCategoryId == category.Id, () =>
                {
                    _selectedCategoryId = category.Id;
                    _page = 0;
                    RenderCategoriesAndProducts();
                }));
            }

            // Requeries with both the category and the search text; RenderProductGrid then clamps
            // the page.
            _filteredProducts = _db.GetProducts(_selectedCategoryId, _productSearch);
            RenderProductGrid();
        }

        private static Button BuildCategoryChip(string icon, string label, bool active, Action onSelected)
        {
            // The active state changes border thickness, background, drop shadow, font weight and
            // text colour together.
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
            if (active)
            {
                // The shadow colour uses the same values as AccentIndigo, the active chip
                // background.
                button.Effect = new DropShadowEffect { Color = Color.FromRgb(79, 70, 229), Opacity = 0.35, BlurRadius = 14, ShadowDepth = 3 };
            }

            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            var iconCircle = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16),
                Margin = new Thickness(0, 0, 10, 0),
                Background = active ? new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)) : SurfaceMuted
            };
            iconCircle.Child = new System.Windows.Controls.TextBlock
            {
                Text = icon,
                FontSize = 15,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(iconCircle);

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = label,
                FontSize = 13.5,
                FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold,
                Foreground = active ? Brushes.White : new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                VerticalAlignment = VerticalAlignment.Center
            });
            button.Content = panel;

            // The implicit Border style in the button's resources gives rounded corners to Border
            // elements inside it; the icon circle keeps its own radius of 16 because a local value
            // overrides a style setter.
            button.Resources[typeof(Border)] = new System.Windows.Style(typeof(Border))
            {
                Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(14)) }
            };

            button.Click += (_, _) => onSelected();
            return button;
        }

        /// <summary>
        /// Runs on every keystroke: it stores the text, returns to the first page and queries the
        /// local database again.
        /// </summary>
        private void OnProductSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            _productSearch = TxtProductSearch.Text;
            // The placeholder shows only for an empty box; whitespace hides it even though the
            // text looks empty.
            TxtProductSearchPlaceholder.Visibility = string.IsNullOrEmpty(_productSearch) ? Visibility.Visible : Visibility.Collapsed;
            _page = 0;
            _filteredProducts = _db.GetProducts(_selectedCategoryId, _productSearch);
            RenderProductGrid();
        }

        private void OnPrevPageClicked(object sender, RoutedEventArgs e)
        {
            // Does nothing on the first page.
            if (_page <= 0)
            {
                return;
            }
            _page--;
            RenderProductGrid();
        }

        private void OnNextPageClicked(object sender, RoutedEventArgs e)
        {
            // The page count is at least 1 even for an empty list; 24 products give 1 page so Next
            // does nothing, while 25 give 2.
            var totalPages = Math.Max(1, (int)Math.Ceiling(_filteredProducts.Count / (double)PageSize));
            if (_page >= totalPages - 1)
            {
                return;
            }
            _page++;
            RenderProductGrid();
        }

        private void RenderProductGrid()
        {
            // The page is clamped because a narrower filter can leave it past the end; for example
            // page index 2 with 30 products gives 2 pages, so the index becomes 1.
            var totalPages = Math.Max(1, (int)Math.Ceiling(_filteredProducts.Count / (double)PageSize));
            if (_page >= totalPages)
            {
                _page = totalPages - 1;
            }
            // Keeps the index at zero or above.
            if (_page < 0)
            {
                _page = 0;
            }

            // The index is shown 1-based next to the total match count.
            TxtPageInfo.Text = $"Sayfa {_page + 1} / {totalPages}  ·  {_filteredProducts.Count} ürün";

            // Page index 1 shows the products at positions 24 to 47 of the filtered list.
            var visibleProducts = _filteredProducts.Skip(_page * PageSize).Take(PageSize).ToList();

            ProductGrid.Children.Clear();
            // With no visible tiles the grid stays empty and only the message shows.
            TxtEmptyState.Visibility = visibleProducts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (visibleProducts.Count == 0)
            {
                TxtEmptyState.Text = _filteredProducts.Count == 0 ? "Kritere uygun ürün bulunamadı." : "Bu sayfada ürün yok.";
                return;
            }

            foreach (var product in visibleProducts)
            {
                ProductGrid.Children.Add(BuildProductTile(product));
            }
        }

        private Border BuildProductTile(CanteenProductDto product)
        {
            // Zero or negative stock counts as out of stock; this changes only the stock label,
            // and a click on the tile still adds the product to the cart.
            var outOfStock = product.StockQuantity <= 0;

            var tile = new Border
            {
                Width = 216,
                Height = 232,
                CornerRadius = new CornerRadius(16),
                Background = SurfaceWhite,
                BorderBrush = BorderLight,
                BorderThickness = new Thickness(1.5),
                Margin = new Thickness(0, 0, 16, 16),
                Cursor = Cursors.Hand,
                ClipToBounds = true,
            };

            var inner = new Grid();
            inner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(138) });
            inner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var imageHolder = new Border { Background = SurfaceMuted };
            // Only a non-blank absolute URI is loaded; anything else gets the placeholder.
            if (!string.IsNullOrWhiteSpace(product.ImageUrl) && Uri.TryCreate(product.ImageUrl, UriKind.Absolute, out var imageUri))
            {
                var img = new Image { Stretch = Stretch.UniformToFill };
                // If creating the image source throws, the placeholder replaces the image for this
                // tile.
                try
                {
                    img.Source = GetOrLoadProductImage(product.ImageUrl, imageUri);
                    imageHolder.Child = img;
                }
                catch
                {
                    imageHolder.Child = BuildImagePlaceholder();
                }
            }
            else
            {
                imageHolder.Child = BuildImagePlaceholder();
            }
            Grid.SetRow(imageHolder, 0);
            inner.Children.Add(imageHolder);

            var info = new StackPanel { Margin = new Thickness(12, 8, 12, 10), VerticalAlignment = VerticalAlignment.Center };
            // The name may wrap to two lines and is cut with an ellipsis beyond the 38-pixel
            // height.
            info.Children.Add(new System.Windows.Controls.TextBlock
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

            var priceText = new System.Windows.Controls.TextBlock
            {
                Text = $"{product.Price:0.00} ₺",
                Foreground = AccentGreen,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 6, 0, 0)
            };
            Grid.SetColumn(priceText, 0);

            var stockText = new System.Windows.Controls.TextBlock
            {
                Text = outOfStock ? "Stok yok" : $"x{product.StockQuantity}",
                Foreground = outOfStock ? AccentRed : TextMuted,
                FontSize = 10.5,
                Margin = new Thickness(0, 8, 0, 0),
                VerticalAlignment = VerticalAlignment.Bottom
            };
            Grid.SetColumn(stockText, 1);

            priceRow.Children.Add(priceText);
            priceRow.Children.Add(stockText);
            info.Children.Add(priceRow);

            Grid.SetRow(info, 1);
            inner.Children.Add(info);

            tile.Child = inner;

            // A left click anywhere on the tile adds one unit of the product.
            tile.MouseLeftButtonUp += (_, _) => AddToCart(product);
            return tile;
        }

        private static System.Windows.Controls.TextBlock BuildImagePlaceholder()
        {
            // Shown when a product has no usable image URL or its image fails to load.
            return new System.Windows.Controls.TextBlock
            {
                Text = "🍽️",
                FontSize = 46,
                Opacity = 0.35,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        // Peş peşe / tekrarlanan satışlarda aynı ürün görseli için indirme-çözümleme tekrarlanmasın —
        // ProductImageCache statik olduğu için pencerenin ömrü dışında da yaşar.
        private static BitmapImage GetOrLoadProductImage(string url, Uri imageUri)
        {
            // The cache key is the URL string, so two products with the same URL share one bitmap.
            if (ProductImageCache.TryGetValue(url, out var cached))
            {
                return cached;
            }

            // The bitmap is stored in the cache as soon as it is initialised, before its download
            // finishes, so later tiles reuse the same object.
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = imageUri;
            bitmap.CacheOption = BitmapCacheOption.Default;
            // CacheIfAvailable lets WPF serve the image from the HTTP cache when a copy is there
            // and only ask the server otherwise.
            bitmap.UriCachePolicy = new RequestCachePolicy(RequestCacheLevel.CacheIfAvailable);
            bitmap.EndInit();

            ProductImageCache[url] = bitmap;
            return bitmap;
        }

        // ---------- Sepet ----------
        private void AddToCart(CanteenProductDto product)
        {
            // Lines are matched by product id; a repeat click raises the quantity of the existing
            // line, with no check against stock.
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
        }

        private void RenderCart()
        {
            // The panel is rebuilt from _cart on every call, so restricted-product badges follow
            // the current customer.
            CartList.Children.Clear();

            var hasItems = _cart.Count > 0;
            CartEmptyState.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
            CartList.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;

            foreach (var line in _cart)
            {
                CartList.Children.Add(BuildCartRow(line));
            }

            // Lines of 2 × 5.00 and 1 × 3.50 give a total of 13.50 and an item count of 3, since
            // the count adds quantities rather than lines.
            var total = _cart.Sum(x => x.LineTotal);
            var itemCount = _cart.Sum(x => x.Quantity);
            TxtCartCount.Text = $"{itemCount} Kalem Ürün Ekli";
            TxtCartTotal.Text = $"{total:0.00} ₺";

            // The checkout button and scan hint both depend on the cart and customer, so they are
            // refreshed with every cart redraw.
            UpdateCheckoutButtonState();
            UpdateScanHintVisibility();
        }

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

            var rowStack = new StackPanel();

            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameStack = new StackPanel();
            var name = new System.Windows.Controls.TextBlock
            {
                Text = line.Product.Name,
                Foreground = TextDark,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameStack.Children.Add(name);

            // Restrictions are matched by product name, not id; the badge shows only while a
            // customer with that name in their list is selected.
            if (_customer != null && _customer.RestrictedProducts.Contains(line.Product.Name))
            {
                nameStack.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(254, 226, 226)),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(6, 2, 6, 2),
                    Margin = new Thickness(0, 4, 0, 0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Child = new System.Windows.Controls.TextBlock
                    {
                        Text = "🚫 Bu öğrenciye kısıtlı",
                        FontSize = 10,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38))
                    }
                });
            }

            Grid.SetColumn(nameStack, 0);
            headerGrid.Children.Add(nameStack);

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
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
            removeButton.Resources[typeof(Border)] = new System.Windows.Style(typeof(Border))
            {
                Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(15)) }
            };
            // The closure holds the line object, so removal is by reference and does not depend on
            // its position.
            removeButton.Click += (_, _) =>
            {
                _cart.Remove(line);
                RenderCart();
            };
            Grid.SetColumn(removeButton, 1);
            headerGrid.Children.Add(removeButton);

            rowStack.Children.Add(headerGrid);

            var actionsGrid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var priceCalc = new System.Windows.Controls.TextBlock
            {
                Text = $"{line.Product.Price:0.00} ₺ × {line.Quantity}\n= {line.LineTotal:0.00} ₺",
                Foreground = TextMuted,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(priceCalc, 0);
            actionsGrid.Children.Add(priceCalc);

            var qtyStepper = new Border
            {
                Background = Brushes.White,
                BorderBrush = BorderLight,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(3),
                VerticalAlignment = VerticalAlignment.Center
            };
            var stepperStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            var minusButton = BuildQtyButton("−", () =>
            {
                // Going from 1 to 0 removes the whole line instead of keeping a zero-quantity row.
                line.Quantity--;
                if (line.Quantity <= 0)
                {
                    _cart.Remove(line);
                }
                RenderCart();
            });
            stepperStack.Children.Add(minusButton);

            var qtyText = new System.Windows.Controls.TextBlock
            {
                Text = line.Quantity.ToString(),
                Foreground = TextDark,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Width = 36,
                TextAlignment = System.Windows.TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            stepperStack.Children.Add(qtyText);

            var plusButton = BuildQtyButton("+", () =>
            {
                // No upper limit is applied to the quantity.
                line.Quantity++;
                RenderCart();
            });
            stepperStack.Children.Add(plusButton);

            qtyStepper.Child = stepperStack;
            Grid.SetColumn(qtyStepper, 1);
            actionsGrid.Children.Add(qtyStepper);

            rowStack.Children.Add(actionsGrid);

            row.Child = rowStack;
            return row;
        }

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
            // A radius of 19 on a 38-pixel button makes it a circle.
            button.Resources[typeof(Border)] = new System.Windows.Style(typeof(Border))
            {
                Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(19)) }
            };
            button.Click += (_, _) => onClick();
            return button;
        }

        private void OnClearCartClicked(object sender, RoutedEventArgs e)
        {
            // An empty cart is left alone; the selected customer is kept either way.
            if (_cart.Count == 0)
            {
                return;
            }
            _cart.Clear();
            RenderCart();
        }

        private void OnPaymentMethodClicked(object sender, RoutedEventArgs e)
        {
            // A sender that is not a Button or has no string Tag is ignored.
            if (sender is not Button button || button.Tag is not string method)
            {
                return;
            }
            _paymentMethod = method;
            UpdatePaymentMethodButtons();
            // Wallet readiness depends on the method, so changing it also re-evaluates the
            // checkout button and the scan hint.
            UpdateCheckoutButtonState();
            UpdateScanHintVisibility();
        }

        private void UpdatePaymentMethodButtons()
        {
            // Only the button matching the current method is styled as active; any other value
            // leaves all three inactive.
            StylePaymentButton(BtnPayWallet, _paymentMethod == "Wallet");
            StylePaymentButton(BtnPayCash, _paymentMethod == "Cash");
            StylePaymentButton(BtnPayCard, _paymentMethod == "Card");
        }

        private static void StylePaymentButton(Button button, bool active)
        {
            button.Background = active ? AccentGreen : SurfaceMuted;
            button.BorderThickness = new Thickness(active ? 0 : 1.5);
            button.BorderBrush = BorderLight;
            button.Foreground = active ? Brushes.White : new SolidColorBrush(Color.FromRgb(71, 85, 105));
            button.Cursor = Cursors.Hand;
            // A new rounded-corner style is set on each call, as part of the same restyle.
            button.Resources[typeof(Border)] = new System.Windows.Style(typeof(Border))
            {
                Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(12)) }
            };
        }

        private void UpdateScanHintVisibility()
        {
            // The scan hint shows only when Wallet is chosen and no customer is selected yet.
            ScanHintBox.Visibility = (_paymentMethod == "Wallet" && _customer == null) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateCheckoutButtonState()
        {
            var hasItems = _cart.Count > 0;
            // Cash or Card with no customer counts as ready; Wallet needs a customer.
            var walletReady = _paymentMethod != "Wallet" || _customer != null;
            // Stays disabled while a sale is awaiting the server, even when the cart changes meanwhile.
            BtnCheckout.IsEnabled = !_completingSale && hasItems && walletReady;
        }

        // ---------- Kart Okutma Çözümleme ----------
        private async Task ResolveCardAsync(string cardUid)
        {
            // The early return comes before the try, so the finally block of the run already in
            // progress is the one that clears the flag.
            if (_resolvingCard)
            {
                return;
            }
            _resolvingCard = true;

            try
            {
                // 1) Önce okunan değeri ürün barkodu olarak dene.
                var barcodeProduct = _db.FindProductByBarcode(cardUid);
                // Every scanned value is first tried as a product barcode in the local database,
                // so products can be scanned offline as well.
                if (barcodeProduct != null)
                {
                    // An inactive product is found but not added; the scan ends here without
                    // trying it as a card.
                    if (!barcodeProduct.IsActive)
                    {
                        CanteenNotify.Warning(this, $"\"{barcodeProduct.Name}\" ürünü pasif durumda — sepete eklenemedi.");
                        return;
                    }
                    // A product match ends the scan; the customer stays as it was.
                    AddToCart(barcodeProduct);
                    return;
                }

                // Checked only after the local lookup has failed; a value of 8 or 12 to 14 digits
                // stops here and is never looked up as a card.
                if (LooksLikeBarcode(cardUid))
                {
                    KioskLogger.Info("canteen_pos_barcode_not_found", "Barkod okutuldu ama eşleşen ürün bulunamadı.", new { cardUid }, exception: null);
                    CanteenNotify.Warning(this, "Ürün bulunamadı.");
                    return;
                }

                // 2) Çevrimdışı modda öğrenci/personel kart bilgisi yerel önbellekten aranır.
                if (CanteenConnectivity.IsConfidentlyOffline)
                {
                    // Offline, the card is looked up only in the local cache and no API call is
                    // made.
                    await ResolveCardFromLocalCacheAsync(cardUid);
                    return;
                }

                // 3) Önce öğrenci kartı uid'si olarak dene.
                var student = await _api.GetStudentByCardAsync(cardUid);
                // The student's wallet status comes from a second API call; where it returns null
                // the list balance is used, with no restrictions and no limits.
                if (student != null)
                {
                    var wallet = await _api.GetWalletStatusAsync(student.Id);
                    await SetCustomerAndMaybeAutoCheckoutAsync(new ActiveCustomer
                    {
                        DisplayName = student.FullName,
                        SubLabel = string.IsNullOrWhiteSpace(student.Classroom) ? student.StudentNumber : $"{student.Classroom} · {student.StudentNumber}",
                        Balance = wallet?.Balance ?? student.Balance,
                        RestrictedProducts = wallet?.RestrictedProducts ?? new List<string>(),
                        DailyLimit = wallet?.DailyLimit,
                        RemainingToday = wallet?.RemainingToday,
                        StudentId = student.Id
                    });
                    return;
                }

                // 4) Öğrenci bulunamazsa personel kartı uid'si olarak dene.
                var staff = await _api.GetStaffByCardAsync(cardUid);
                // Staff customers get no restricted products, daily limit or remaining amount, so
                // only the balance check applies to them at wallet checkout.
                if (staff != null)
                {
                    await SetCustomerAndMaybeAutoCheckoutAsync(new ActiveCustomer
                    {
                        DisplayName = staff.FullName,
                        SubLabel = $"{staff.Category} · {staff.SubDetail}",
                        Balance = staff.Balance,
                        StaffId = staff.Id,
                        StaffType = staff.SourceType
                    });
                    return;
                }

                // A clean "not found" online does not fall back to the local cache; only an
                // exception does.
                KioskLogger.Info("canteen_pos_card_not_found", "Kart okutuldu ama eşleşen öğrenci/personel bulunamadı (çevrimiçi).", new { cardUid }, exception: null);
                CanteenNotify.Warning(this, "Kart tanımlı değil veya öğrenci/personel bulunamadı.");
            }
            catch (Exception ex)
            {
                // Any exception thrown in the try, not only a network error, lands here and
                // retries the card against the local cache.
                KioskLogger.Warning("canteen_pos_card_resolve_failed", "Kart okutma çözümlenemedi, yerel önbellek deneniyor.", exception: ex);
                // Sistemle bağlantı/API hata verirse son çare yerel önbellekten dene.
                await ResolveCardFromLocalCacheAsync(cardUid);
            }
            finally
            {
                // Cleared on every path out of the try, including the returns inside it.
                _resolvingCard = false;
            }
        }

        private static bool LooksLikeBarcode(string value)
        {
            // The pattern reads as length 8 or 12 to 14, and all characters must be digits:
            // "12345678" and a 13-digit value match, while 9 digits or "12345678A" do not.
            return value.Length is 8 or >= 12 and <= 14 && value.All(char.IsDigit);
        }

        private async Task ResolveCardFromLocalCacheAsync(string cardUid)
        {
            // Students are tried before staff; cached entries carry no restriction list, daily
            // limit or remaining amount, so an offline wallet sale is checked only against the
            // cached balance.
            var student = _db.FindStudentByCardUid(cardUid);
            if (student != null)
            {
                await SetCustomerAndMaybeAutoCheckoutAsync(new ActiveCustomer
                {
                    DisplayName = student.FullName,
                    SubLabel = $"{(string.IsNullOrWhiteSpace(student.Classroom) ? student.StudentNumber : $"{student.Classroom} · {student.StudentNumber}")} · çevrimdışı önbellek",
                    Balance = student.Balance,
                    StudentId = student.Id
                });
                return;
            }

            var staff = _db.FindStaffByCardUid(cardUid);
            if (staff != null)
            {
                await SetCustomerAndMaybeAutoCheckoutAsync(new ActiveCustomer
                {
                    DisplayName = staff.FullName,
                    SubLabel = $"{staff.Category} · {staff.SubDetail} · çevrimdışı önbellek",
                    Balance = staff.Balance,
                    StaffId = staff.Id,
                    StaffType = staff.SourceType
                });
                return;
            }

            // The message depends on whether students were ever synced: with a recorded sync time
            // the card is treated as unknown while offline, without one the cashier is asked to
            // wait for the sync.
            var studentsCached = _db.GetLastSyncedAt("students").HasValue;
            CanteenNotify.Error(this, studentsCached
                ? "Kart sorgulanamadı. Lütfen internet bağlantınızı kontrol edin."
                : "Öğrenci verileri henüz senkronize edilmedi. Lütfen birkaç saniye sonra tekrar deneyin.");
        }

        // ---------- Müşteri (Öğrenci/Personel) Paneli ----------
        private void SetCustomer(ActiveCustomer customer)
        {
            // Replaces the customer outright; any previous customer's restrictions and limits are
            // dropped with it.
            _customer = customer;
            TxtCustomerName.Text = customer.DisplayName;
            TxtCustomerSub.Text = customer.SubLabel;
            TxtCustomerBalance.Text = $"Bakiye: {customer.Balance:0.00} ₺";
            // A null or zero daily limit reads as unlimited; with a limit of 100 and 35 remaining
            // the text is "35.00 ₺ / 100.00 ₺", and with no remaining value it shows 100.00 /
            // 100.00.
            TxtCustomerLimit.Text = customer.DailyLimit.HasValue && customer.DailyLimit.Value != 0
                ? $"Bugün kalan limit: {(customer.RemainingToday ?? customer.DailyLimit.Value):0.00} ₺ / {customer.DailyLimit:0.00} ₺"
                : "Günlük limit: Sınırsız";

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
            // Emptying the search box also runs OnStudentSearchChanged, which closes the popup for
            // empty text.
            TxtStudentSearch.Text = "";
            StudentSearchPopup.IsOpen = false;
            // Redrawing the cart updates restricted badges, the checkout button and the scan hint
            // for the new customer.
            RenderCart();
        }

        private void UpdateGeneralCustomerButtonState()
        {
            // The general-customer button is highlighted exactly when no customer is selected.
            var active = _customer == null;
            BtnGeneralCustomer.Background = active
                ? new SolidColorBrush(Color.FromRgb(79, 70, 229))
                : new SolidColorBrush(Color.FromRgb(241, 245, 249));
            BtnGeneralCustomer.Foreground = active ? Brushes.White : new SolidColorBrush(Color.FromRgb(51, 65, 85));
        }

        private async Task SetCustomerAndMaybeAutoCheckoutAsync(ActiveCustomer customer)
        {
            // While a sale awaits the server, a new customer is ignored entirely, so the cart
            // being sent keeps its customer.
            if (_completingSale) return;
            SetCustomer(customer);
            // Ödeme tipi zaten Cüzdan iken satış otomatik tamamlanmaya çalışılır —
            // personelin ayrıca "Tamamla" düğmesine basması gerekmez.
            if (_paymentMethod == "Wallet" && _cart.Count > 0)
            {
                // Runs the same restriction, balance and limit checks as a manual wallet checkout.
                await TryWalletCheckoutAsync();
            }
        }

        private void OnClearCustomerClicked(object sender, RoutedEventArgs e)
        {
            // Clears only the customer; the cart stays.
            _customer = null;
            CustomerPanel.Visibility = Visibility.Collapsed;
            UpdateGeneralCustomerButtonState();
            RenderCart();
        }

        private void OnGeneralCustomerClicked(object sender, RoutedEventArgs e)
        {
            // Reuses the clear-customer handler, then also empties the search box and closes its
            // popup.
            OnClearCustomerClicked(sender, e);
            TxtStudentSearch.Clear();
            StudentSearchPopup.IsOpen = false;
        }

        private async void OnManagementClicked(object sender, RoutedEventArgs e)
        {
            // Permissions are refreshed at click time, so a permission revoked since login is
            // caught before the window opens.
            await RefreshPermissionGatedButtonsAsync();
            if (!_session.HasAnyPermission(ManagementPermissions))
            {
                CanteenNotify.Error(this, "Bu bölüm için yetkiniz bulunmuyor.");
                return;
            }

            var managementWindow = new CanteenManagementWindow(_api, _db, _session) { Owner = this };
            managementWindow.ShowDialog();
            // Redraws the catalog from the local database after the window closes, in case it
            // changed there.
            RenderCategoriesAndProducts();
        }

        private void OnBalanceInquiryClicked(object sender, RoutedEventArgs e)
        {
            // Opened without a permission check, unlike management and top-up.
            new CanteenBalanceInquiryWindow(_api, _db) { Owner = this }.ShowDialog();
        }

        private async void OnBalanceTopUpClicked(object sender, RoutedEventArgs e)
        {
            await RefreshPermissionGatedButtonsAsync();
            if (!_session.HasAnyPermission(BalanceTopUpPermissions))
            {
                CanteenNotify.Error(this, "Bu bölüm için yetkiniz bulunmuyor.");
                return;
            }

            var topUpWindow = new CanteenBalanceTopUpWindow(_api, _db, _session, null) { Owner = this };
            // Subscribes so a top-up of the student already on screen shows the new balance at
            // once.
            topUpWindow.BalanceChanged += OnTopUpBalanceChanged;
            topUpWindow.ShowDialog();
        }

        private void OnTopUpBalanceChanged(Guid studentId, decimal newBalance)
        {
            // Applies only when the changed student is the current customer.
            if (_customer?.StudentId is { } selectedStudentId && selectedStudentId == studentId)
            {
                // Builds a copy with only the balance changed; staff fields are not copied, which
                // is consistent with this branch matching only students.
                _customer = new ActiveCustomer
                {
                    DisplayName = _customer.DisplayName,
                    SubLabel = _customer.SubLabel,
                    Balance = newBalance,
                    RestrictedProducts = _customer.RestrictedProducts,
                    DailyLimit = _customer.DailyLimit,
                    RemainingToday = _customer.RemainingToday,
                    StudentId = _customer.StudentId
                };
                SetCustomer(_customer);
            }
        }

        // ---------- Öğrenci Arama ----------
        private void OnStudentSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Searches only the local database, with at most 15 results.
            var query = TxtStudentSearch.Text;
            TxtStudentSearchPlaceholder.Visibility = string.IsNullOrEmpty(query) ? Visibility.Visible : Visibility.Collapsed;
            StudentSearchResults.Children.Clear();

            // Empty or whitespace text closes the popup and shows no results.
            if (string.IsNullOrWhiteSpace(query))
            {
                StudentSearchPopup.IsOpen = false;
                return;
            }

            var results = _db.SearchStudents(query, 15);
            if (results.Count == 0)
            {
                // With no match the popup still opens, holding a single "no results" line.
                StudentSearchResults.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Sonuç bulunamadı.",
                    Foreground = TextMuted,
                    FontSize = 12,
                    Margin = new Thickness(10)
                });
                StudentSearchPopup.IsOpen = true;
                return;
            }

            foreach (var student in results)
            {
                StudentSearchResults.Children.Add(BuildStudentSearchRow(student));
            }
            StudentSearchPopup.IsOpen = true;
        }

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
            // Hover highlighting is done by hand because the row is a plain Border, not a button.
            row.MouseEnter += (_, _) => row.Background = SurfaceMuted;
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textStack = new StackPanel();
            textStack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = student.FullName,
                Foreground = TextDark,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold
            });
            textStack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = string.IsNullOrWhiteSpace(student.Classroom) ? student.StudentNumber : $"{student.Classroom} · {student.StudentNumber}",
                Foreground = TextMuted,
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(textStack, 0);
            grid.Children.Add(textStack);

            var balanceText = new System.Windows.Controls.TextBlock
            {
                Text = $"{student.Balance:0.00} ₺",
                Foreground = AccentGreen,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(balanceText, 1);
            grid.Children.Add(balanceText);

            row.Child = grid;
            // The returned task is discarded; SelectStudentFromSearchAsync catches its own
            // exceptions.
            row.MouseLeftButtonUp += (_, _) => _ = SelectStudentFromSearchAsync(student);
            return row;
        }

        private async Task SelectStudentFromSearchAsync(StudentListItemDto student)
        {
            // The popup is closed before the API call, so a second row cannot be clicked while the
            // wallet status loads.
            StudentSearchPopup.IsOpen = false;
            TxtStudentSearch.Text = "";

            var subLabel = string.IsNullOrWhiteSpace(student.Classroom) ? student.StudentNumber : $"{student.Classroom} · {student.StudentNumber}";
            try
            {
                // Wallet status comes from the API even for a locally found student; where it
                // returns null the list balance is used.
                var wallet = await _api.GetWalletStatusAsync(student.Id);
                await SetCustomerAndMaybeAutoCheckoutAsync(new ActiveCustomer
                {
                    DisplayName = student.FullName,
                    SubLabel = subLabel,
                    Balance = wallet?.Balance ?? student.Balance,
                    RestrictedProducts = wallet?.RestrictedProducts ?? new List<string>(),
                    DailyLimit = wallet?.DailyLimit,
                    RemainingToday = wallet?.RemainingToday,
                    StudentId = student.Id
                });
            }
            catch (Exception ex)
            {
                KioskLogger.Warning("canteen_pos_student_select_failed", "Aranan öğrenci seçilemedi.", exception: ex);
                // On failure the student is still selected with the list balance and no
                // restrictions or limits, but no automatic checkout is started.
                SetCustomer(new ActiveCustomer
                {
                    DisplayName = student.FullName,
                    SubLabel = subLabel,
                    Balance = student.Balance,
                    StudentId = student.Id
                });
            }
        }

        // ---------- Satış ----------
        private async void OnCheckoutClicked(object sender, RoutedEventArgs e)
        {
            // An empty cart does nothing for any payment method.
            if (_cart.Count == 0)
            {
                return;
            }

            switch (_paymentMethod)
            {
                case "Cash":
                {
                    // The cashier must confirm in the cash window; a closed or unconfirmed dialog
                    // leaves the cart as it is.
                    var checkoutWindow = new CanteenCheckoutWindow(_cart.Sum(x => x.LineTotal)) { Owner = this };
                    if (checkoutWindow.ShowDialog() != true || !checkoutWindow.Confirmed)
                    {
                        return;
                    }

                    // Disabled before the await so a second click cannot send the same cart; the
                    // finally block then recomputes the state from cart, customer and
                    // _completingSale.
                    BtnCheckout.IsEnabled = false;
                    try
                    {
                        await CompleteSaleAsync("Cash");
                    }
                    finally
                    {
                        UpdateCheckoutButtonState();
                    }
                    break;
                }
                case "Card":
                {
                    var total = _cart.Sum(x => x.LineTotal);
                    // Card payments are taken on a separate terminal; the sale is recorded only
                    // after the cashier answers yes.
                    if (!CanteenConfirm.Ask(this, $"Kredi kartı POS cihazından {total:0.00} ₺ tahsil edildi mi?", "Kredi Kartı Ödemesi", CanteenNotifyKind.Info, "Evet", "Hayır"))
                    {
                        return;
                    }

                    BtnCheckout.IsEnabled = false;
                    try
                    {
                        await CompleteSaleAsync("Card");
                    }
                    finally
                    {
                        UpdateCheckoutButtonState();
                    }
                    break;
                }
                case "Wallet":
                    await TryWalletCheckoutAsync();
                    break;
            }
        }

        private async Task TryWalletCheckoutAsync()
        {
            // Also reached from automatic checkout, so it checks cart and customer itself.
            if (_cart.Count == 0 || _customer == null)
            {
                return;
            }

            if (_customer.RestrictedProducts.Count > 0)
            {
                // Restricted items only prompt; the cashier may still sell them by answering yes.
                var restrictedInCart = _cart
                    .Where(x => _customer.RestrictedProducts.Contains(x.Product.Name))
                    .Select(x => x.Product.Name)
                    .ToList();
                if (restrictedInCart.Count > 0 &&
                    !CanteenConfirm.Ask(this, "Kısıtlanan ürünler: " + string.Join(", ", restrictedInCart) + ".\n\nYine de satışa devam edilsin mi?", "Kısıtlı Ürün Uyarısı", CanteenNotifyKind.Warning, "Evet", "Hayır"))
                {
                    return;
                }
            }

            var total = _cart.Sum(x => x.LineTotal);
            // Balance is checked before the daily limit: with a balance of 20.00 and a cart of
            // 25.00 the sale stops here.
            if (_customer.Balance < total)
            {
                CanteenNotify.Warning(this, $"Bakiye yetersiz! Mevcut bakiye: {_customer.Balance:0.00} ₺, satış tutarı: {total:0.00} ₺.");
                return;
            }

            // A null remaining amount skips this check; with 10.00 left today and a 12.00 cart the
            // sale stops.
            if (_customer.RemainingToday is { } remainingToday && total > remainingToday)
            {
                CanteenNotify.Warning(this, $"Günlük harcama limiti aşılıyor. Bugün kalan limit: {remainingToday:0.00} ₺, satış tutarı: {total:0.00} ₺.");
                return;
            }

            // The button stays disabled during the call; UpdateCheckoutButtonState in finally
            // decides whether it comes back.
            BtnCheckout.IsEnabled = false;
            try
            {
                await CompleteSaleAsync("Wallet");
            }
            finally
            {
                UpdateCheckoutButtonState();
            }
        }

        /// <summary>
        /// Completes a sale for the current cart and customer. On an exception thrown by the call
        /// the request is queued offline. The cart and customer are cleared and a receipt is still
        /// printed, so the cashier can move to the next sale. A returned failure (success false) is
        /// not queued: the cart and customer stay as they are, and only an error is shown.
        /// </summary>
        private async Task CompleteSaleAsync(string paymentType)
        {
            // This id is created before the first attempt and sent with it, so the same value ends
            // up in the queued payload. The server can then recognise a sale it committed before a
            // timeout when the queued copy is replayed, and book it only once.
            var offlineClientId = Guid.NewGuid().ToString();
            // StudentName is set only when a student id exists; a cash or card sale with no
            // customer sends all customer fields as null.
            var request = new CreateCheckoutRequestDto
            {
                PaymentType = paymentType,
                Items = _cart.Select(x => new CheckoutItemRequestDto { ProductId = x.Product.Id, Quantity = x.Quantity }).ToList(),
                StudentId = _customer?.StudentId,
                StudentName = (_customer?.StudentId).HasValue ? _customer!.DisplayName : null,
                StaffId = _customer?.StaffId,
                StaffType = _customer?.StaffType,
                OfflineClientId = offlineClientId
            };

            // Receipt data is copied before the await because the cart and customer are cleared
            // afterwards and may change meanwhile.
            var receiptItems = _cart.Select(x => new ReceiptPrintItem(x.Product.Name, x.Quantity, x.Product.Price, x.LineTotal)).ToList();
            var receiptTotal = _cart.Sum(x => x.LineTotal);
            var receiptCustomerName = _customer?.DisplayName;
            // Unknown payment types are printed as the raw string.
            var receiptPaymentLabel = paymentType switch
            {
                "Wallet" => "Cüzdan",
                "Cash" => "Nakit",
                "Card" => "Kart",
                _ => paymentType
            };

            // Set just before the call, this blocks customer changes from scans and searches and
            // keeps the checkout button disabled until the server answers or the call fails.
            _completingSale = true;
            // Set once the server has answered, so a later exception is not taken for a lost connection.
            var answered = false;
            try
            {
                var (success, response, error) = await _api.CompleteSaleAsync(request);
                answered = true;
                // Cleared as soon as the answer arrives, before printing, so the caller's finally
                // can re-enable the button.
                _completingSale = false;
                if (success)
                {
                    KioskLogger.Info("canteen_pos_sale_completed", "Kantin POS satışı tamamlandı.",
                        new { ReceiptNumber = response?.ReceiptNumber, TotalAmount = response?.TotalAmount, paymentType }, exception: null);

                    // Cart and customer are cleared before printing, so a print problem does not
                    // hold the next sale.
                    _cart.Clear();
                    OnClearCustomerClicked(this, new RoutedEventArgs());

                    // The receipt uses the server's number and total when given, else "-" and the
                    // local cart total.
                    await PrintReceiptAsync(new ReceiptPrintRequest(
                        _session.TenantKey,
                        response?.ReceiptNumber ?? "-",
                        DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
                        receiptCustomerName,
                        receiptPaymentLabel,
                        receiptItems,
                        response?.TotalAmount ?? receiptTotal,
                        "CepteKampüs Kantin POS"));

                    CanteenNotify.Success(this, $"Fiş No: {response?.ReceiptNumber}  ·  Tutar: {response?.TotalAmount:0.00} ₺", "Satış Tamamlandı");
                    return;
                }

                // A refused sale changes nothing locally; a retry builds a new request with a new
                // client id.
                CanteenNotify.Error(this, "Satış tamamlanamadı: " + error);
            }
            catch (Exception ex)
            {
                _completingSale = false;
                // An exception after the server answered (printing, notices) is no lost connection:
                // the server's answer stands and nothing is queued, so an accepted sale is not
                // booked twice.
                if (answered)
                {
                    // Only logged; nothing is queued or cleared here.
                    KioskLogger.Warning("canteen_pos_sale_after_answer_failed", "Satış sunucuya iletildi ancak sonraki adımda hata oluştu.", new { offlineClientId, paymentType }, exception: ex);
                    return;
                }

                KioskLogger.Warning("canteen_pos_sale_offline_queue", "Satış çevrimdışı kuyruğa alındı.", new { offlineClientId, paymentType }, exception: ex);

                // The offline markers are set only on the queued copy, so a successful online
                // request never carries them; the client id was already sent with it.
                request.IsOfflineSync = true;
                // The occurrence time is stored in UTC.
                request.OfflineOccurredAt = DateTime.UtcNow;
                request.OfflineClientId = offlineClientId;
                // Serialised with the web defaults, which use camelCase property names.
                var payload = JsonSerializer.Serialize(request, JsonOptions);
                // The queue entry is keyed by the same client id that was sent in the failed
                // request.
                _db.QueueOfflineSale(offlineClientId, payload);

                // Only student wallets are debited in the local cache. Staff wallet and cash/card
                // sales leave cached balances untouched. For example, a cached balance of 50.00
                // with a 12.50 cart becomes 37.50, so a second offline scan checks against the
                // reduced amount. The student is the one the sale was sent for, even if the
                // customer was changed while the request ran.
                if (paymentType == "Wallet" && request.StudentId is { } studentId)
                {
                    // The debit uses the cart total captured before the call, not a recomputed
                    // one.
                    _db.AdjustStudentBalance(studentId, -receiptTotal);
                }

                _cart.Clear();
                OnClearCustomerClicked(this, new RoutedEventArgs());
                // The badge is forced to Offline whatever the sync state, and its pending count
                // now includes this sale.
                UpdateOnlineBadge(CanteenConnectionState.Offline);

                // The offline receipt number is built from local time, so a sale at 14:05:09
                // prints "OFC-140509" and two offline sales in the same second share a number.
                await PrintReceiptAsync(new ReceiptPrintRequest(
                    _session.TenantKey,
                    $"OFC-{DateTime.Now:HHmmss}",
                    DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
                    receiptCustomerName,
                    receiptPaymentLabel,
                    receiptItems,
                    receiptTotal,
                    "ÇEVRİMDIŞI SATIŞ — CepteKampüs Kantin POS"));

                CanteenNotify.Warning(this, "Satış yerel olarak kaydedildi ve bağlantı sağlandığında otomatik olarak sisteme aktarılacaktır.", "Bağlantı Kesintisi — Satış Kaydedildi");
            }
        }

        // ---------- Fiş Yazdırma ----------
        private async Task PrintReceiptAsync(ReceiptPrintRequest receipt)
        {
            // The configured printer is used first, then the system default; with neither, the
            // cashier is warned and nothing is printed.
            var printerName = ConfigService.Load().CanteenPosPrinterName;
            if (string.IsNullOrWhiteSpace(printerName))
            {
                printerName = RawPrinterHelper.GetDefaultPrinterName();
                if (string.IsNullOrWhiteSpace(printerName))
                {
                    CanteenNotify.Warning(this, "Satış tamamlandı ancak fiş yazıcısı seçili değil. Üst bardaki \"Yazıcı\" düğmesinden bir yazıcı seçin.");
                    return;
                }
            }

            try
            {
                // Builds ESC/POS bytes and sends them on a thread-pool thread so the window stays
                // responsive while the printer is written.
                var bytes = EscPosReceiptBuilder.Build(receipt);
                await Task.Run(() => RawPrinterHelper.SendRaw(printerName, bytes));
            }
            catch (Exception ex)
            {
                // Build or send errors are logged and shown but not rethrown, so the sale itself
                // is unaffected.
                KioskLogger.Warning("canteen_pos_print_failed", "Fiş yazdırılamadı.", new { printerName }, exception: ex);
                CanteenNotify.Error(this, "Satış tamamlandı ancak fiş yazdırılamadı: " + ex.Message, "Yazdırma Hatası");
            }
        }

        private void OnChoosePrinterClicked(object sender, RoutedEventArgs e)
        {
            var config = ConfigService.Load();
            var picker = new CanteenPrinterPickerWindow(config.CanteenPosPrinterName) { Owner = this };
            // A cancelled dialog or a blank selection leaves the saved printer unchanged.
            if (picker.ShowDialog() != true || string.IsNullOrWhiteSpace(picker.SelectedPrinterName))
            {
                return;
            }

            config.CanteenPosPrinterName = picker.SelectedPrinterName;
            ConfigService.Save(config);
            CanteenNotify.Success(this, "Fiş yazıcısı olarak \"" + picker.SelectedPrinterName + "\" kaydedildi.");
        }

        // ---------- Çıkış / Klavye ----------
        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            // No choice, or a closed menu, keeps the window as it is.
            var exitMenu = new CanteenExitMenuWindow { Owner = this };
            if (exitMenu.ShowDialog() != true || exitMenu.Choice == CanteenExitChoice.None)
            {
                return;
            }

            if (exitMenu.Choice == CanteenExitChoice.CloseApp)
            {
                // The sync service is disposed before closing, then the whole application shuts
                // down.
                _sync.Dispose();
                Close();
                System.Windows.Application.Current.Shutdown();
                return;
            }

            var config = ConfigService.Load();
            // The window is hidden, not closed, while the login dialog runs, so a cancelled login
            // can show it again with its cart intact.
            Hide();
            var loginWindow = new CanteenLoginWindow(config.EffectiveUrl, _session.TenantKey, config.EffectiveDisplayTitle);
            if (loginWindow.ShowDialog() != true || loginWindow.Session == null)
            {
                Show();
                return;
            }

            // The new window gets the new session; closing this one runs its Closed handler, which
            // disposes its services.
            new CanteenPosWindow(loginWindow.Session, config.EffectiveUrl).Show();
            Close();
        }

        private void OnWindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // F2 jumps to the student search and selects its text, so typing replaces the previous
            // query.
            if (e.Key == Key.F2)
            {
                TxtStudentSearch.Focus();
                TxtStudentSearch.SelectAll();
            }
        }

        /// <summary>
        /// Shared by every offline queue payload this class serialises.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// Any one of these permissions is enough to show and open management.
        /// </summary>
        private static readonly string[] ManagementPermissions = new[]
        {
            "canteen:products:write",
            "canteen:categories:write",
            "canteen:sales:read",
            "canteen:balance:report"
        };

        /// <summary>
        /// Any one of these permissions is enough to show and open the top-up window.
        /// </summary>
        private static readonly string[] BalanceTopUpPermissions = new[]
        {
            "canteen:balance:topup",
            "canteen:balance:deduct"
        };

        /// <summary>
        /// Keys are matched ignoring case; an unknown key falls back to the tag emoji in
        /// RenderCategoriesAndProducts.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> CategoryIconMap = new(StringComparer.OrdinalIgnoreCase)
        {
            ["utensils"] = "🍴",
            ["cup-soda"] = "🥤",
            ["cookie"] = "🍪",
            ["cake"] = "🎂",
            ["pencil"] = "✏️"
        };

        /// <summary>
        /// These brushes are static, so every window instance shares the same brush objects.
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
        /// <summary>
        /// Static and keyed by URL; no entry is removed in this class, so it grows with each
        /// distinct product image URL.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, BitmapImage> ProductImageCache = new();
    }
}
