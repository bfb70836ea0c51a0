/*
 * Lets canteen staff pick a student or staff member and add an amount to, or take it from, that
 * wallet. A card scan (ResolveCardAsync, falling back to ResolveCardFromLocalCache) or a click in
 * the local search list leads to SelectStudentAsync or SelectStaffAsync, which fill the profile
 * strip and the wallet info. Keypad and preset buttons edit the text in _amountRaw, and each
 * change runs UpdateAmountDisplay and UpdateSubmitState, which parse it through CurrentAmount.
 * OnSubmitClicked calls the API; for students, a thrown exception leads to ApplyOfflineFallback,
 * which changes the local balance and queues the operation.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MitaRix.CanteenPos
{
    public partial class CanteenBalanceTopUpWindow : Window
    {
        private readonly CanteenApiClient _api;
        private readonly CanteenPosDb _db;
        private readonly CanteenSession _session;
        /// <summary>
        /// Raises CardScanned with a card UID; the handler wired in the constructor passes it to
        /// the UI thread before resolving it.
        /// </summary>
        private readonly CardScanCapture _cardScan;
        /// <summary>
        /// Set while a card is being resolved, so a second scan that arrives during the awaits is
        /// dropped rather than starting a parallel lookup; it is reset in finally, so a failure
        /// never leaves scanning blocked.
        /// </summary>
        private bool _resolvingCard;
        /// <summary>
        /// Set while the submit request awaits the server, so a card scan, the clear button or a
        /// mode button cannot change the person or the mode the request was sent for, which the
        /// result and the offline fallback read afterwards; it is reset in finally.
        /// </summary>
        private bool _submitting;

        /// <summary>
        /// Selects between deposit and deduction. It is compared as a raw string throughout, and
        /// the same strings are the Tag values of the mode buttons and the mode stored in the
        /// offline queue.
        /// </summary>
        private string _mode = "Deposit"; // "Deposit" | "Deduct"
        /// <summary>
        /// At most one of _selectedStudent and _selectedStaff is non-null: every select and clear method
        /// resets both, and the code below takes the staff path first when _selectedStaff is set.
        /// </summary>
        private StudentListItemDto? _selectedStudent;
        private StaffDirectoryItemDto? _selectedStaff;
        // Secilen ogrencinin gunluk limiti (null = sinirsiz).
        private decimal? _selectedDailyLimit;
        private decimal? _selectedRemainingToday;
        /// <summary>
        /// The amount as typed, with a comma as the decimal separator, e.g. "12,5"; it is never
        /// empty and starts as "0". CurrentAmount turns it into a decimal.
        /// </summary>
        private string _amountRaw = "0";

        /// <summary>
        /// Permission keys checked through the session both at construction and on every
        /// UpdateSubmitState call.
        /// </summary>
        private const string DepositPermission = "canteen:balance:topup";
        private const string DeductPermission = "canteen:balance:deduct";

        /// <summary>
        /// Whole-lira amounts shown as quick-pick buttons; a click replaces the typed amount rather
        /// than adding to it.
        /// </summary>
        private static readonly decimal[] PresetAmounts = { 50m, 100m, 200m, 500m, 700m };

        /// <summary>
        /// Raised with the person's id and new balance after a successful server change, or with
        /// the locally computed balance after a student operation is queued offline, so the owner
        /// can refresh its view.
        /// </summary>
        public event Action<Guid, decimal>? BalanceChanged;

        public CanteenBalanceTopUpWindow(CanteenApiClient api, CanteenPosDb db, CanteenSession session, StudentListItemDto? preselected = null)
        {
            InitializeComponent();
            _api = api;
            _db = db;
            _session = session;

            // Caps the height at 900 but keeps 40 pixels of the work area free on small screens,
            // e.g. a work area 768 high gives a height of 728.
            Height = Math.Min(900, SystemParameters.WorkArea.Height - 40);

            var canDeposit = _session.HasAnyPermission(DepositPermission);
            var canDeduct = _session.HasAnyPermission(DeductPermission);
            BtnModeDeposit.IsEnabled = canDeposit;
            BtnModeDeduct.IsEnabled = canDeduct;
            BtnModeDeposit.ToolTip = canDeposit ? null : "Bu işlem için yetkiniz bulunmuyor.";
            BtnModeDeduct.ToolTip = canDeduct ? null : "Bu işlem için yetkiniz bulunmuyor.";
            // With only one permission the mode is forced to the allowed one; with both or neither
            // it stays on Deposit, and with neither the submit button is disabled below.
            if (!canDeposit && canDeduct)
                _mode = "Deduct";
            else if (canDeposit && !canDeduct)
                _mode = "Deposit";
            // The preset and keypad buttons are created in code because the XAML only declares
            // empty grids for them.
            UpdateModeButtons();
            BuildPresetRow();
            BuildKeypad();

            if (!canDeposit && !canDeduct)
            {
                // UpdateSubmitState checks the permission again on every later change, so typing
                // an amount does not re-enable this button.
                BtnSubmit.IsEnabled = false;
                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                TxtStatus.Text = "Bu işlem için yetkiniz bulunmuyor.";
            }

            _cardScan = new CardScanCapture(this);
            // The scanner event may arrive off the UI thread, so resolution goes through the
            // Dispatcher; the returned task is not awaited, and errors are handled inside
            // ResolveCardAsync.
            _cardScan.CardScanned += uid =>
                Dispatcher.Invoke(() => ResolveCardAsync(uid));

            // A preselected student is selected only once the window has loaded, so the window is
            // shown before the wallet status call starts; otherwise the search box gets focus for
            // typing or scanning.
            Loaded += (_, _) =>
            {
                if (preselected is not null)
                    _ = SelectStudentAsync(preselected);
                else
                    TxtSearch.Focus();
            };
        }

        // ─── Kart okuma ────────────────────────────────────────────────────
        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the window without setting DialogResult, so the caller sees the dialog
            // as cancelled.
            if (e.Key == Key.Escape)
                Close();
        }

        /// <summary>
        /// The online lookup tries the student card endpoint first and then the staff endpoint,
        /// copying whichever DTO is found into the list-item type that the select methods take. A
        /// known offline state skips the API, and an exception from either call falls back to the
        /// local cache, so every scan ends in a selection or a status message.
        /// </summary>
        private async Task ResolveCardAsync(string cardUid)
        {
            if (_resolvingCard) return;
            _resolvingCard = true;
            try
            {
                // Clearing the search text also runs OnSearchChanged, which empties the result
                // list and shows the placeholder.
                TxtSearch.Text = "";
                SearchResults.Children.Clear();
                // Bilinen cevrimdisi durumda API cagrilmaz; kart dogrudan yerel veriden cozulur.
                if (CanteenConnectivity.IsConfidentlyOffline)
                {
                    ResolveCardFromLocalCache(cardUid);
                    return;
                }
                var studentDto = await _api.GetStudentByCardAsync(cardUid);
                if (studentDto is null)
                {
                    // Ogrenci bulunamadiysa personel kartina da bak.
                    var staffDto = await _api.GetStaffByCardAsync(cardUid);
                    if (staffDto is not null)
                    {
                        await SelectStaffAsync(new StaffDirectoryItemDto
                        {
                            Id = staffDto.Id,
                            FullName = staffDto.FullName,
                            Category = staffDto.Category,
                            SubDetail = staffDto.SubDetail,
                            SourceType = staffDto.SourceType,
                            Balance = staffDto.Balance,
                        });
                        return;
                    }

                    // Reached only when both online lookups returned null; the local cache is not
                    // consulted in this case.
                    KioskLogger.Info("canteen_pos_balance_topup_card_not_found", "Kart okutuldu ama eşleşen öğrenci/personel bulunamadı (çevrimiçi).", new { cardUid });
                    TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                    TxtStatus.Text = "Kart tanımlı değil veya öğrenci/personel bulunamadı.";
                    return;
                }

                await SelectStudentAsync(new StudentListItemDto
                {
                    Id = studentDto.Id,
                    FirstName = studentDto.FirstName,
                    LastName = studentDto.LastName,
                    StudentNumber = studentDto.StudentNumber,
                    Classroom = studentDto.Classroom,
                    Balance = studentDto.Balance,
                });
            }
            catch (Exception ex)
            {
                KioskLogger.Warning("canteen_pos_balance_topup_card_failed", "Bakiye yükleme ekranında kart çözümlenemedi, yerel önbellek deneniyor.", exception: ex);
                ResolveCardFromLocalCache(cardUid);
            }
            finally
            {
                _resolvingCard = false;
            }
        }

        /// <summary>API'ye ulasilamadiginda karttan ogrenci/personel
        /// yerel onbellekte aranir.</summary>
        private void ResolveCardFromLocalCache(string cardUid)
        {
            // Students are checked before staff, so a UID found in both local tables selects the
            // student. The select call is not awaited, and the amber status is written right after
            // it starts.
            var local = _db.FindStudentByCardUid(cardUid);
            if (local is not null)
            {
                _ = SelectStudentAsync(local);
                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
                TxtStatus.Text = "Öğrenci yerel veriden bulundu. İşlemi tamamlamak için internet bağlantısı gereklidir.";
                return;
            }

            var localStaff = _db.FindStaffByCardUid(cardUid);
            if (localStaff is not null)
            {
                _ = SelectStaffAsync(localStaff);
                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
                TxtStatus.Text = "Personel yerel veriden bulundu. İşlemi tamamlamak için internet bağlantısı gereklidir.";
                return;
            }

            TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            // When nothing matches, the message depends on whether the students table has ever
            // been synced: with no sync time the cache may simply be empty so far, otherwise the
            // lookup failed for lack of a connection.
            TxtStatus.Text = _db.GetLastSyncedAt("students") is null
                ? "Öğrenci verileri henüz senkronize edilmedi. Lütfen birkaç saniye sonra tekrar deneyin."
                : "Kart sorgulanamadı. Lütfen internet bağlantınızı kontrol edin.";
        }

        /// <summary>
        /// Searches only the local database, even when online: up to 8 students followed by up to 8
        /// staff, so at most 16 rows. The placeholder hides for any non-empty text, but
        /// whitespace-only text lists nothing.
        /// </summary>
        private void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            var query = TxtSearch.Text;
            TxtSearchPlaceholder.Visibility = string.IsNullOrEmpty(query) ? Visibility.Visible : Visibility.Collapsed;
            SearchResults.Children.Clear();

            if (string.IsNullOrWhiteSpace(query))
                return;

            foreach (var student in _db.SearchStudents(query, 8))
                SearchResults.Children.Add(BuildStudentRow(student));

            // Ogrenci listesinden sonra eslesen personel de ayni listede gosterilir.
            foreach (var staff in _db.SearchStaff(query, 8))
                SearchResults.Children.Add(BuildStaffRow(staff));
        }

        /// <summary>
        /// Builds a clickable result row for a staff member, with name, category and sub-detail on
        /// the left and the locally stored balance on the right; a click hands the same object to
        /// SelectStaffAsync.
        /// </summary>
        private Border BuildStaffRow(StaffDirectoryItemDto staff)
        {
            var row = new Border
            {
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 1, 0, 1),
                CornerRadius = new CornerRadius(8),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
            };
            // The hover colour is set on enter and removed on leave, since a plain Border has no
            // built-in hover state.
            row.MouseEnter += (_, _) => row.Background = new SolidColorBrush(Color.FromRgb(241, 245, 249));
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel();
            info.Children.Add(new TextBlock
            {
                Text = staff.DisplayName,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
            });
            info.Children.Add(new TextBlock
            {
                Text = $"{staff.Category} · {staff.SubDetail}",
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 0),
            });
            grid.Children.Add(info);

            var balance = new TextBlock
            {
                Text = $"{staff.Balance:0.00} ₺",
                Foreground = new SolidColorBrush(Color.FromRgb(5, 150, 105)),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(balance, 1);
            grid.Children.Add(balance);

            row.Child = grid;
            // Mouse-up is used because Border has no Click event; the select task is discarded, so
            // its errors are handled inside it.
            row.MouseLeftButtonUp += (_, _) => _ = SelectStaffAsync(staff);
            return row;
        }

        /// <summary>
        /// Same layout as BuildStaffRow, for a student; when no classroom is set, the second line
        /// drops the classroom and the separator and shows only the student number.
        /// </summary>
        private Border BuildStudentRow(StudentListItemDto student)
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
                Text = student.FullName,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
            });
            info.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(student.Classroom)
                    ? student.StudentNumber
                    : $"{student.Classroom} · {student.StudentNumber}",
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 0),
            });
            Grid.SetColumn(info, 0);
            grid.Children.Add(info);

            var balance = new TextBlock
            {
                Text = $"{student.Balance:0.00} ₺",
                Foreground = new SolidColorBrush(Color.FromRgb(5, 150, 105)),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(balance, 1);
            grid.Children.Add(balance);

            row.Child = grid;
            row.MouseLeftButtonUp += (_, _) => _ = SelectStudentAsync(student);
            return row;
        }

        /// <summary>
        /// Resets both selections and the limit fields before showing the student, so nothing from
        /// a previous person survives. The cached balance appears at once and is replaced by the
        /// server's wallet status when online, in the student object too, so the preview and the
        /// offline fallback start from it; a failed or skipped status call keeps it and marks the
        /// limit unknown. The amount is reset after the await, so keys pressed while
        /// waiting are discarded.
        /// </summary>
        private async Task SelectStudentAsync(StudentListItemDto student)
        {
            if (_submitting) return;
            _selectedStudent = student;
            _selectedStaff = null;
            _selectedDailyLimit = null;
            _selectedRemainingToday = null;
            SearchResults.Children.Clear();
            TxtSearch.Text = "";

            TxtSelectedInitials.Text = BuildInitials(student.FirstName, student.LastName);
            TxtSelectedName.Text = student.FullName;
            TxtSelectedSub.Text = string.IsNullOrWhiteSpace(student.Classroom)
                ? $"No: {student.StudentNumber}"
                : $"No: {student.StudentNumber} • {student.Classroom}";

            ProfileStrip.Visibility = Visibility.Visible;
            SearchPanel.Visibility = Visibility.Collapsed;
            BodyPanel.Visibility = Visibility.Visible;

            TxtInfoBalance.Text = $"₺{student.Balance:0.00}";
            TxtInfoLimit.Text = "Sorgulanıyor…";
            RestrictedBanner.Visibility = Visibility.Collapsed;

            // Limit ve kisitli urun bilgisi secili ogrenci icin yenilenir.
            if (!CanteenConnectivity.IsConfidentlyOffline)
            {
                try
                {
                    var status = await _api.GetWalletStatusAsync(student.Id);
                    if (status is not null)
                    {
                        student.Balance = status.Balance;
                        TxtInfoBalance.Text = $"₺{status.Balance:0.00}";
                        _selectedDailyLimit = status.DailyLimit;
                        _selectedRemainingToday = status.RemainingToday;
                        // A null or zero daily limit counts as unlimited. Otherwise today's
                        // remaining amount is shown, falling back to the full limit when the
                        // server sends none: a limit of 100 with 35 remaining shows ₺35.00, and a
                        // limit of 100 with remaining null shows ₺100.00.
                        TxtInfoLimit.Text = status.DailyLimit is { } limit && limit != 0m
                            ? $"₺{status.RemainingToday ?? limit:0.00}"
                            : "Sınırsız";

                        // The banner shows only for a non-empty list; it was hidden above, so a
                        // person with no restrictions never inherits another person's banner.
                        if (status.RestrictedProducts.Count > 0)
                        {
                            TxtRestricted.Text = $"🚫 Kısıtlanan ürünler: {string.Join(", ", status.RestrictedProducts)}";
                            RestrictedBanner.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        // A null status is treated as no limit rather than as an error.
                        TxtInfoLimit.Text = "Sınırsız";
                    }
                }
                catch (Exception ex)
                {
                    KioskLogger.Warning("canteen_pos_balance_topup_wallet_status_failed", "Öğrenci bakiye/limit bilgisi alınamadı.", exception: ex);
                    TxtInfoLimit.Text = "Bilinmiyor";
                }
            }
            else
            {
                TxtInfoLimit.Text = "Bilinmiyor (çevrimdışı)";
            }

            _amountRaw = "0";
            UpdateAmountDisplay();
            UpdateSubmitState();
        }

        /// <summary>
        /// Mirrors SelectStudentAsync for staff: the limit stays unlimited and no restriction
        /// banner is shown. A successful status call writes the fresh balance into the staff object
        /// itself, so UpdateAmountDisplay previews from it; on failure the local balance stays.
        /// </summary>
        private async Task SelectStaffAsync(StaffDirectoryItemDto staff)
        {
            if (_submitting) return;
            _selectedStudent = null;
            _selectedStaff = staff;
            _selectedDailyLimit = null;
            _selectedRemainingToday = null;
            SearchResults.Children.Clear();
            TxtSearch.Text = "";

            // Staff have a single FullName, so passing it with an empty last name gives one
            // initial, e.g. "ayşe yılmaz" gives "A".
            TxtSelectedInitials.Text = BuildInitials(staff.FullName, "");
            TxtSelectedName.Text = staff.DisplayName;
            TxtSelectedSub.Text = $"{staff.Category} • {staff.SubDetail}";

            ProfileStrip.Visibility = Visibility.Visible;
            SearchPanel.Visibility = Visibility.Collapsed;
            BodyPanel.Visibility = Visibility.Visible;

            TxtInfoBalance.Text = $"₺{staff.Balance:0.00}";
            TxtInfoLimit.Text = "Sınırsız";
            RestrictedBanner.Visibility = Visibility.Collapsed;

            // Personel gunluk limite tabi degil — limit "Sinirsiz" kalir,
            // kisitli urun kontrolu yok.
            if (!CanteenConnectivity.IsConfidentlyOffline)
            {
                try
                {
                    var status = await _api.GetStaffWalletStatusAsync(staff.Id, staff.SourceType);
                    if (status is not null)
                    {
                        staff.Balance = status.Balance;
                        TxtInfoBalance.Text = $"₺{status.Balance:0.00}";
                    }
                }
                catch (Exception ex)
                {
                    KioskLogger.Warning("canteen_pos_staff_wallet_status_failed", "Personel bakiyesi tazelenemedi, yerel bakiye kullanılıyor.", exception: ex);
                }
            }

            _amountRaw = "0";
            UpdateAmountDisplay();
            UpdateSubmitState();
        }

        /// <summary>
        /// Takes the first character of each trimmed name and upper-cases it with the invariant
        /// culture; blank parts contribute nothing, and if both parts are blank the result is "?".
        /// For example, " mehmet" and "kaya" give "MK".
        /// </summary>
        private static string BuildInitials(string firstName, string lastName)
        {
            var first = string.IsNullOrWhiteSpace(firstName) ? "" : firstName.Trim()[..1];
            var last = string.IsNullOrWhiteSpace(lastName) ? "" : lastName.Trim()[..1];
            var initials = (first + last).ToUpperInvariant();
            return string.IsNullOrEmpty(initials) ? "?" : initials;
        }

        /// <summary>
        /// Returns to the search state. The typed amount and the note are left as they are, and the
        /// next selection resets the amount.
        /// </summary>
        private void OnClearSelectedClicked(object sender, RoutedEventArgs e)
        {
            if (_submitting) return;
            _selectedStudent = null;
            _selectedStaff = null;
            _selectedDailyLimit = null;
            _selectedRemainingToday = null;
            ProfileStrip.Visibility = Visibility.Collapsed;
            SearchPanel.Visibility = Visibility.Visible;
            BodyPanel.Visibility = Visibility.Collapsed;
            TxtStatus.Text = "";
            TxtSearch.Focus();
            UpdateSubmitState();
        }

        // ─── İşlem türü ────────────────────────────────────────────────────
        private void OnModeClicked(object sender, RoutedEventArgs e)
        {
            // The mode comes from the button's Tag, "Deposit" or "Deduct" in the XAML. Refreshing
            // the display afterwards recomputes the after-operation preview with the new sign.
            if (_submitting || sender is not Button button || button.Tag is not string mode) return;
            _mode = mode;
            UpdateModeButtons();
            UpdateSubmitState();
            UpdateAmountDisplay();
        }

        private void UpdateModeButtons()
        {
            // Any value other than "Deposit" is styled and labelled as a deduction.
            var isDeposit = _mode == "Deposit";
            StyleModeButton(BtnModeDeposit, isDeposit);
            StyleModeButton(BtnModeDeduct, !isDeposit);

            BtnSubmit.Content = isDeposit ? "💳 BAKİYEYİ YÜKLE & ONAYLA" : "💳 BAKİYEDEN DÜŞ & ONAYLA";
            BtnSubmit.Background = isDeposit
                ? new SolidColorBrush(Color.FromRgb(5, 150, 105))
                : new SolidColorBrush(Color.FromRgb(220, 38, 38));

            // The hint states the rule that OnSubmitClicked enforces: a note is optional for
            // deposits and required for deductions.
            TxtNoteHint.Text = isDeposit
                ? "Not (opsiyonel) — örn. elden nakit alındı"
                : "Not (zorunlu) — düşüm nedeni belirtilmelidir";
            // Clears any earlier status message, so an error from the other mode does not linger.
            TxtStatus.Text = "";
        }

        private static void StyleModeButton(Button button, bool active)
        {
            button.Background = active
                ? new SolidColorBrush(Color.FromRgb(79, 70, 229))
                : new SolidColorBrush(Color.FromRgb(241, 245, 249));
            button.Foreground = active ? Brushes.White : new SolidColorBrush(Color.FromRgb(71, 85, 105));
            button.BorderThickness = new Thickness(active ? 0 : 1.5);
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240));
            button.Cursor = Cursors.Hand;
            // An implicit Border style in the button's own resources rounds the Border inside the
            // default button template. The indexer is used because this method runs on every mode
            // change, and Add would throw on the second call.
            button.Resources[typeof(Border)] = new Style(typeof(Border))
            {
                Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(12)) }
            };
        }

        // ─── Tutar tuşları ─────────────────────────────────────────────────
        private void BuildPresetRow()
        {
            PresetRow.Children.Clear();
            foreach (var amount in PresetAmounts)
            {
                var button = new Button
                {
                    Content = $"₺{amount:0}",
                    Height = 42,
                    Margin = new Thickness(4, 0, 4, 0),
                    Background = new SolidColorBrush(Color.FromRgb(238, 242, 255)),
                    Foreground = new SolidColorBrush(Color.FromRgb(79, 70, 229)),
                    BorderThickness = new Thickness(0),
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Cursor = Cursors.Hand,
                };
                // A corner radius of 21 is half the 42 height, which makes the buttons
                // pill-shaped.
                button.Resources.Add(typeof(Border), new Style(typeof(Border))
                {
                    Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(21)) }
                });
                button.Click += (_, _) =>
                {
                    // The amount is written back in the keypad's comma format so typing can
                    // continue from it: 50 becomes "50", and a fractional preset such as 12.5
                    // would become "12,5".
                    _amountRaw = amount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
                    UpdateAmountDisplay();
                };
                PresetRow.Children.Add(button);
            }
        }

        // ─── Sayısal tuş takımı ────────────────────────────────────────────
        private void BuildKeypad()
        {
            Keypad.Children.Clear();
            // Laid out in three columns: digits 1 to 9, then the decimal comma, zero and backspace
            // on the last row.
            var keys = new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", ",", "0", "⌫" };
            foreach (var key in keys)
            {
                var isBackspace = key == "⌫";
                var button = new Button
                {
                    Content = key,
                    Height = 58,
                    Margin = new Thickness(4),
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand,
                    Background = isBackspace
                        ? new SolidColorBrush(Color.FromRgb(254, 226, 226))
                        : new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                    Foreground = isBackspace
                        ? new SolidColorBrush(Color.FromRgb(220, 38, 38))
                        : new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                };
                button.Resources.Add(typeof(Border), new Style(typeof(Border))
                {
                    Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(12)) }
                });
                // Each click edits _amountRaw and then refreshes the display, the preview and the
                // submit state through UpdateAmountDisplay.
                button.Click += (_, _) =>
                {
                    if (isBackspace)
                        RemoveLastDigit();
                    else
                        AppendDigit(key);
                    UpdateAmountDisplay();
                };
                Keypad.Children.Add(button);
            }
        }

        /// <summary>
        /// Keeps _amountRaw a valid amount with at most one comma and two decimals. A leading "0"
        /// is replaced by the first digit, so "0" plus "7" gives "7", but "0," plus "5" gives
        /// "0,5". In "12,34" the comma sits at index 2, so 5 - 2 - 1 = 2 decimals already exist and
        /// a further digit is ignored. No limit is placed on the number of whole digits.
        /// </summary>
        private void AppendDigit(string digit)
        {
            if (digit == ",")
            {
                // A second comma is ignored.
                if (_amountRaw.Contains(',')) return;
                _amountRaw += ",";
                return;
            }

            // En fazla 2 kuruş hanesi.
            var commaIndex = _amountRaw.IndexOf(',');
            if (commaIndex >= 0 && _amountRaw.Length - commaIndex - 1 >= 2) return;

            _amountRaw = _amountRaw == "0" ? digit : _amountRaw + digit;
        }

        private void RemoveLastDigit()
        {
            // Deleting the only remaining character leaves "0" rather than an empty string, so
            // CurrentAmount and AppendDigit always see a number: "5" becomes "0", and "12,"
            // becomes "12".
            if (_amountRaw.Length <= 1)
            {
                _amountRaw = "0";
                return;
            }
            _amountRaw = _amountRaw[..^1];
            if (_amountRaw.Length == 0) _amountRaw = "0";
        }

        private decimal CurrentAmount()
        {
            // Converts to the invariant format and drops a trailing decimal point left by a
            // just-typed comma, so "12," parses as 12. Anything that does not parse counts as
            // zero, which keeps submit disabled.
            var raw = _amountRaw.Replace(',', '.').TrimEnd('.');
            return decimal.TryParse(raw, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
                ? value
                : 0m;
        }

        private void UpdateAmountDisplay()
        {
            var amount = CurrentAmount();
            TxtAmountDisplay.Text = $"{amount:0.00} ₺";

            // Only one of the two selections is set; with neither, the preview starts from zero.
            var currentBalance = _selectedStaff?.Balance ?? _selectedStudent?.Balance ?? 0m;
            // No lower bound is applied here: deducting 50 from a balance of 30 previews ₺-20.00.
            var delta = _mode == "Deposit" ? amount : -amount;
            var newBalance = currentBalance + delta;
            TxtPreviewCurrent.Text = $"₺{currentBalance:0.00}";
            TxtPreviewNew.Text = $"₺{newBalance:0.00}";

            // Every amount change therefore also re-evaluates whether submit is allowed.
            UpdateSubmitState();
        }

        private void UpdateSubmitState()
        {
            // The required permission follows the current mode, so switching to a mode the session
            // lacks disables submit even with a valid person and amount.
            var requiredPermission = _mode == "Deposit" ? DepositPermission : DeductPermission;
            if (!_session.HasAnyPermission(requiredPermission))
            {
                BtnSubmit.IsEnabled = false;
                return;
            }

            // Submit needs a selected student or staff member and a positive amount.
            BtnSubmit.IsEnabled = (_selectedStudent is not null || _selectedStaff is not null) && CurrentAmount() > 0m;
        }

        // ─── Onay ───────────────────────────────────────────────────────────
        private async void OnSubmitClicked(object sender, RoutedEventArgs e)
        {
            // These checks repeat those in UpdateSubmitState and add the mandatory note for
            // deductions; a deposit sends a blank note as null.
            if (_selectedStudent is null && _selectedStaff is null) return;
            var amount = CurrentAmount();
            if (amount <= 0m)
            {
                TxtStatus.Text = "Geçerli bir tutar girin.";
                return;
            }
            var note = TxtNote.Text.Trim();
            if (_mode == "Deduct" && string.IsNullOrWhiteSpace(note))
            {
                TxtStatus.Text = "Bakiye düşümü için bir neden yazmalısınız.";
                return;
            }

            // Submit is disabled while the request runs, so a second press cannot send the
            // operation twice; every failure path enables it again, and success closes the window.
            BtnSubmit.IsEnabled = false;
            TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            TxtStatus.Text = "İşleniyor…";

            // When the connection is already known to be down, students go straight to the offline
            // queue with a constructed exception for the log, and staff operations are refused.
            if (CanteenConnectivity.IsConfidentlyOffline)
            {
                // Personel bakiye islemi cevrimdisi kuyruga alinamaz
                // — acikca reddedilir.
                if (_selectedStaff is not null)
                {
                    TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                    TxtStatus.Text = "Personel bakiye işlemleri için internet bağlantısı gereklidir.";
                    BtnSubmit.IsEnabled = true;
                    return;
                }
                ApplyOfflineFallback(new Exception("Bağlantı zaten çevrimdışı olarak işaretliydi — istek hiç gönderilmedi."), amount, note);
                return;
            }

            _submitting = true;
            try
            {
                bool ok;
                decimal? newBalance;
                string? message;

                // Staff use one endpoint with a flag for deduction; students have separate deposit
                // and deduct calls, and the deduct call always receives the non-empty note.
                if (_selectedStaff is not null)
                {
                    (ok, newBalance, message) = await _api.ChangeStaffWalletAsync(
                        _selectedStaff.Id,
                        _selectedStaff.SourceType,
                        amount,
                        string.IsNullOrWhiteSpace(note) ? null : note,
                        _mode == "Deduct");
                }
                else if (_mode == "Deposit")
                {
                    (ok, newBalance, message) = await _api.DepositToWalletAsync(
                        _selectedStudent!.Id,
                        amount,
                        string.IsNullOrWhiteSpace(note) ? null : note);
                }
                else
                {
                    (ok, newBalance, message) = await _api.DeductFromWalletAsync(
                        _selectedStudent!.Id,
                        amount,
                        note);
                }

                // A reply with ok set to false is a refusal, not a connection problem: it shows
                // the server's message and is never queued offline.
                if (!ok)
                {
                    TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                    TxtStatus.Text = message ?? "İşlem gerçekleştirilemedi.";
                    BtnSubmit.IsEnabled = true;
                    return;
                }

                // Staff fields are checked first, matching the selection order used above.
                var personId = _selectedStaff?.Id ?? _selectedStudent!.Id;
                var personName = _selectedStaff?.DisplayName ?? _selectedStudent!.FullName;

                KioskLogger.Info("canteen_pos_wallet_balance_change",
                    "Kantin POS bakiye işlemi tamamlandı.",
                    new { selectedId = personId, amount, mode = _mode, newBalance });

                // BalanceChanged is raised only when the server returned a balance.
                if (newBalance.HasValue)
                    BalanceChanged?.Invoke(personId, newBalance.Value);

                var verb = _mode == "Deposit" ? "yüklendi" : "düşüldü";
                CanteenNotify.Success(Owner ?? this,
                    $"{personName} için {amount:0.00} ₺ {verb}. Güncel bakiye: {newBalance:0.00} ₺",
                    "Bakiye İşlemi Tamamlandı");

                // DialogResult true tells the caller that the balance changed. A window closed while
                // the request ran takes none, which would throw and queue the done change offline.
                if (IsVisible) DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Any exception from the calls above, not only a lost connection, takes the
                // offline route; staff operations are refused there and student operations are
                // queued.
                ApplyOfflineFallback(ex, amount, note);
            }
            finally
            {
                _submitting = false;
            }
        }

        /// <summary>API'ye ulasilamadiginda — islem iptal edilmez; yerel bakiye
        /// guncellenir ve cevrimdisi kuyrugunda saklanir, baglanti saglandiginda sisteme
        /// aktarilir. Kullaniciya acik bir sekilde cevrimdisi uyari penceresi gosterilir.</summary>
        private void ApplyOfflineFallback(Exception ex, decimal baseAmount, string note)
        {
            // Staff operations are never queued: the status shows the refusal, and submit is
            // enabled again for another try.
            if (_selectedStaff is not null)
            {
                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                TxtStatus.Text = "Bağlantı kesildiği için personel bakiye işlemi yapılmadı.";
                BtnSubmit.IsEnabled = true;
                return;
            }

            KioskLogger.Warning("canteen_pos_wallet_balance_change_offline_queue", "Bakiye işlemi çevrimdışı kuyruğa alınıyor.", new { studentId = _selectedStudent!.Id, mode = _mode }, ex);

            // A new GUID is created for each queued operation and stored with it as its request
            // id.
            var requestId = Guid.NewGuid().ToString();
            // The queue stores the positive amount together with the mode, while the local balance
            // change needs the signed value: deducting 15 gives a delta of -15.
            var delta = _mode == "Deposit" ? baseAmount : -baseAmount;

            // Yerel bakiye guncellenir; ekran bu arada tutarsizlasmasin.
            _db.AdjustStudentBalance(_selectedStudent.Id, delta);
            // The local balance is changed before the operation is queued, and a blank note is
            // stored as null, as for the online deposit.
            _db.QueueOfflineWalletOperation(
                requestId, _selectedStudent.Id, _selectedStudent.FullName,
                baseAmount, _mode, string.IsNullOrWhiteSpace(note) ? null : note);
            // The reported balance is computed from the balance held in _selectedStudent; for example, 40
            // with a deduction of 15 gives 25. BalanceChanged reports this same value.
            var localBalance = _selectedStudent.Balance + delta;

            CanteenNotify.Warning(Owner ?? this,
                $"{_selectedStudent.FullName} için {baseAmount:0.00} ₺ tutarındaki işlem yerel olarak kaydedildi ve " +
                $"bağlantı sağlandığında otomatik olarak sisteme aktarılacaktır. Güncel yerel bakiye: {localBalance:0.00} ₺",
                "Bağlantı Kesintisi — İşlem Kaydedildi");

            BalanceChanged?.Invoke(_selectedStudent.Id, localBalance);
            // A queued operation also ends with DialogResult true, the same as a server success,
            // unless the window was closed while the request ran.
            if (IsVisible) DialogResult = true;
            Close();
        }

        /// <summary>
        /// Closing this way, like Escape, leaves DialogResult unset.
        /// </summary>
        private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();
    }
}
