/*
 * Host object "schooly" for page script: exposes the window's public actions. Each call is queued
 * on the window's Dispatcher and returns at once, so a modal dialog never runs inside the
 * WebView2 callback. OpenSettingsDialog does nothing while AllowDomainSettings is off, as for the
 * "open-settings" message.
 */
using System.Runtime.InteropServices;

namespace MitaRix;

[ClassInterface(ClassInterfaceType.AutoDual)]
[ComVisible(true)]
public class SchoolyBridge
{
    private readonly MainWindow _window;

    public SchoolyBridge(MainWindow window)
    {
        _window = window;
    }

    public void OpenSettingsDialog()
    {
        if (ConfigService.Load().AllowDomainSettings)
        {
            _window.Dispatcher.InvokeAsync(_window.OpenSettingsDialog);
        }
    }

    public void ReloadPage() => _window.Dispatcher.InvokeAsync(_window.ReloadPage);

    public void ToggleFullscreenMode() => _window.Dispatcher.InvokeAsync(_window.ToggleFullscreenMode);
}
