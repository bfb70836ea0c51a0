/*
 * Tells card-reader input from human typing by timing keystrokes through the window's preview
 * events, which arrive before the focused control handles them. Characters gather in a buffer. A
 * pause longer than the debounce time, or an Enter key, flushes it. A burst of at least four
 * characters averaging 150 ms or less each raises CardScanned with the trimmed text. Fast
 * characters are kept out of the focused text box.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MitaRix.CanteenPos;

public sealed class CardScanCapture
{
    private const int MinScanLength = 4;
    private const int DebounceMs = 450;
    private const double MaxAverageMsPerChar = 150;

    private readonly Stopwatch _stopwatch = new();
    private readonly System.Windows.Threading.DispatcherTimer _debounceTimer;
    private readonly StringBuilder _buffer = new();
    private long _scanStartAt;
    private long _lastCharAt;
    private const int StaleResetMs = 1200;
    private bool _suppressingFocusedInput;

    public event Action<string>? CardScanned;

    public CardScanCapture(Window window)
    {
        _debounceTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DebounceMs) };
        _debounceTimer.Tick += (_, _) =>
        {
            _debounceTimer.Stop();
            Flush();
        };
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
        var gap = now - _lastCharAt;
        _lastCharAt = now;

        var isFirstChar = _buffer.Length == 0;
        if (isFirstChar)
        {
            _scanStartAt = now;
        }
        else if (gap > StaleResetMs)
        {
            _buffer.Clear();
            _scanStartAt = now;
            isFirstChar = true;
        }

        _buffer.Append(e.Text);
        _debounceTimer.Stop();
        _debounceTimer.Start();

        // The first character cannot be judged yet, so it still reaches the focused control. When
        // a fast follower arrives, the focused TextBox is emptied once per scan, which also
        // removes that first character.
        if (!isFirstChar && gap <= MaxAverageMsPerChar)
        {
            e.Handled = true;
            if (!_suppressingFocusedInput)
            {
                _suppressingFocusedInput = true;
                if (Keyboard.FocusedElement is TextBox box)
                {
                    box.Clear();
                }
            }
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter && e.Key != Key.Return)
        {
            return;
        }

        if (_buffer.Length == 0)
        {
            return;
        }

        // Enter is swallowed only when the scan was being hidden from the focused control.
        if (_suppressingFocusedInput)
        {
            e.Handled = true;
        }

        _debounceTimer.Stop();
        Flush();
    }

    private void Flush()
    {
        _suppressingFocusedInput = false;
        var length = _buffer.Length;
        if (length < MinScanLength)
        {
            _buffer.Clear();
            return;
        }

        // Elapsed time runs from the first character to the last, so neither the 450 ms debounce
        // wait nor the Enter counts. Example: ten characters 20 ms apart give 180 / 9 = 20 ms per
        // character, which is accepted.
        var elapsedMs = _lastCharAt - _scanStartAt;
        var averageMsPerChar = (double)elapsedMs / Math.Max(1, length - 1);
        var value = _buffer.ToString().Trim();
        _buffer.Clear();

        if (averageMsPerChar > MaxAverageMsPerChar || value.Length == 0)
        {
            return;
        }

        CardScanned?.Invoke(value);
    }
}
