namespace MitaRix.CanteenPos;

using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

public sealed class CardScanCapture
{
    // Kısa bir yazı kazara kart gibi okutulmasın diye alt sınır.
    private const int MinScanLength = 4;

    // Karakter aralığı okuyucu olanağı 20-130 ms iken insan yazarken genelde 300+ ms. Esnek değer:
    // ortalama 150 ms/karakterin altındaysa bu bir okuyucu tuş vuruşudur, üstü ise insan yazar.
    private const int DebounceMs = 450; // son karakterden itibaren okuyucunun "Enter" henüz gönderilmediğinin varsayımı
    /// <summary>
    /// A character arriving within 150 ms of the previous one is treated as reader input and kept
    /// out of the focused control.
    /// </summary>
    private const double MaxAverageMsPerChar = 150; // okuyucu olduğuna dair üst sınır eşiğimiz (ms/karakter)
    /// <summary>
    /// A gap longer than this drops the half-typed buffer and starts a new scan from the current
    /// character.
    /// </summary>
    private const int StaleResetMs = 1200; // yarım kalan okutmaya gitmeyen stick'lemeleri atmak için süre

    private readonly StringBuilder _buffer = new();
    private readonly Stopwatch _stopwatch = new();
    private readonly DispatcherTimer _debounceTimer;
    private long _scanStartAt;
    private long _lastCharAt;
    private bool _suppressingFocusedInput;

    public event Action<string>? CardScanned;

    public CardScanCapture(Window window)
    {
        _debounceTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(DebounceMs)
        };
        _debounceTimer.Tick += (_, _) =>
        {
            _debounceTimer.Stop();
            Flush();
        };

        // PreviewTextInput penceredeki aktif input'a girmeden *önce* tetikleniyor.
        // Yazacağımız karakteri burada tüketiyoruz ki odaklı input'ta kart UID'si tek harflerle dökülmesin.
        window.PreviewTextInput += OnPreviewTextInput;
        window.PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        if (!_stopwatch.IsRunning)
        {
            _stopwatch.Start();
        }

        var now = _stopwatch.ElapsedMilliseconds;
        // On the very first character _lastCharAt is 0, so the gap is just the stopwatch time; the
        // isFirst branch ignores it.
        var gap = now - _lastCharAt;
        _lastCharAt = now;

        // One olan karakter eski/asılı ise, bunu atmak için sıfırlayalım. Daha sonraki
        // okuyucu basışı yine doğru ortalamayı alabilsin diye.
        var isFirst = _buffer.Length == 0;
        // The first character can never be suppressed, because there is no gap yet to judge its
        // speed; it reaches the focused input.
        if (isFirst)
        {
            _scanStartAt = now;
        }
        else if (gap > StaleResetMs)
        {
            _buffer.Clear();
            _scanStartAt = now;
            isFirst = true;
        }

        _buffer.Append(e.Text);

        // Debounce: Flush, son karakterden DebounceMs sonra çalışsın.
        _debounceTimer.Stop();
        _debounceTimer.Start();

        // Karakter aralığına bakarak "okuyucu mu" yoksa "insan mı yazıyor" diye karar ver.
        // Okuyucu bir Enter olmadan da sonlandırabildiği için DebounceMs + bu eşik birlikte çalışıyor.
        if (!isFirst && gap <= MaxAverageMsPerChar)
        {
            e.Handled = true;

            // Okuyucu bekleme süresi içinde tam input'un içine kart UID'si karakteri düştüyse bunu temizle
            // (sadece o anki tek seferlik geri karışma; sonraki odak değişimlerinde de aşağıdaki
            // OnPreviewKeyDown bastırması devreye giriyor).
            if (!_suppressingFocusedInput)
            {
                _suppressingFocusedInput = true;
                if (Keyboard.FocusedElement is TextBox focused)
                {
                    focused.Clear();
                }
            }
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return && e.Key != Key.Enter)
        {
            return;
        }

        // An empty buffer means no scan is in progress, so Enter passes through normally and
        // nothing is flushed.
        if (_buffer.Length == 0)
        {
            return;
        }

        if (_suppressingFocusedInput)
        {
            // Okuyucu okutma akıyorsa fokuslanan input'a Enter'ın (yeni satır ekleyip formu
            // submit edebilecek olan) ulaşmasını engelle — bu formlara dokunmaya gerek kalmadan
            // "form submit tetiklendi + kart UID'si girildi" karmaşasını bitirir.
            e.Handled = true;
        }

        // Okuma akışı bittiyse debounce beklemeye gerek yok, hemen flush'la.
        _debounceTimer.Stop();
        Flush();
    }

    private void Flush()
    {
        // Suppression ends with every flush, so the next scan clears the focused box again.
        _suppressingFocusedInput = false;
        var text = _buffer.ToString();
        _buffer.Clear();

        var length = text.Length;
        if (length < MinScanLength)
        {
            return;
        }

        // İlk/son karakter arası süre bölü (karakter sayısı - 1) ortalama.
        var averageMsPerChar = (double)(_lastCharAt - _scanStartAt) / Math.Max(1, length - 1);
        var trimmed = text.Trim();

        // Çok yavaş olan (eski buffer) veya ortalama çok yüksek (insan yazıyor) diye fırlatma.
        if (averageMsPerChar > MaxAverageMsPerChar || trimmed.Length == 0)
        {
            return;
        }

        CardScanned?.Invoke(trimmed);
    }
}
