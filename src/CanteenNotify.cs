#pragma warning disable CA1416 // The CanteenPos app must run on Windows.
namespace MitaRix.CanteenPos;

using System.Windows;

/// <summary>
/// Kantin POS <c>alert()</c> / <c>confirm()</c> çağrılarının yerini alan yardımcılar:
/// <see cref="CanteenNotificationWindow"/> (bilgi amaçlı toast) ve
/// <see cref="CanteenConfirmWindow"/> (Evet / Hayır).
/// </summary>
public static class CanteenNotify
{
    /// <summary>Önceden var olan <c>alert()</c> davranışı: pencerenin ortasında beliren toast bildirim.</summary>
    public static void Show(Window? owner, string message, CanteenNotifyKind kind, string? title = null)
    {
        // Any failure to build or show the toast is logged and swallowed. The caller's flow
        // continues without the notice.
        try
        {
            // A null title is passed on as is. The constructor treats null or blank as no title
            // and keeps the title line hidden.
            new CanteenNotificationWindow(message, kind, title) { Owner = owner }.ShowToast();
        }
        catch (Exception ex)
        {
            // Bildirim gösterilemediyse akışı bozmamak için sessizce yaz ve geç.
            KioskLogger.Warning("canteen_pos_notify_failed", "Bildirim penceresi gösterilemedi.", exception: ex);
        }
    }

    public static void Info(Window? owner, string message, string? title = null) => Show(owner, message, CanteenNotifyKind.Info, title);

    public static void Success(Window? owner, string message, string? title = null) => Show(owner, message, CanteenNotifyKind.Success, title);

    public static void Warning(Window? owner, string message, string? title = null) => Show(owner, message, CanteenNotifyKind.Warning, title);

    public static void Error(Window? owner, string message, string? title = null) => Show(owner, message, CanteenNotifyKind.Error, title);
}

public static class CanteenConfirm
{
    /// <summary>
    /// Önceden var olan <c>confirm()</c> davranışının Evet/Hayır penceresiyle değişimi.
    /// Kullanıcı onaylarsa <c>true</c>, aksi halde <c>false</c> döner.
    /// </summary>
    public static bool Ask(Window? owner, string message, string title = "Kantin POS", CanteenNotifyKind kind = CanteenNotifyKind.Warning, string confirmText = "Evet", string cancelText = "Hayır")
    {
        // A null owner is allowed. The dialog then opens without an owning window.
        CanteenConfirmWindow confirm = new(title, message, kind, confirmText, cancelText) { Owner = owner };
        // ShowDialog returns null or false when the window is closed without confirming. Only an
        // explicit true counts as yes.
        return confirm.ShowDialog() == true;
    }
}
#pragma warning restore CA1416
