/*
 * Talks to the Windows print spooler (winspool.drv) directly: lists the local and connected
 * printers, reads the default printer, and sends ready-made ESC/POS bytes as one RAW job so the
 * driver passes them to the receipt printer untouched. A failed send surfaces as Win32Exception;
 * listing printers or reading the default one gives an empty list or null instead.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace MitaRix.CanteenPos;

/// <summary>
/// Fiş yazıcısına ham (RAW) iş gönderimi ve kurulu yazıcıların listesi.
/// </summary>
public static class RawPrinterHelper
{
    private const int PrinterEnumLocal = 0x2;
    private const int PrinterEnumConnections = 0x4;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string DocName;
        public string? OutputFile;
        public string DataType;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo4
    {
        public string PrinterName;
        public string? ServerName;
        public int Attributes;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, ref DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(int flags, string? name, int level, IntPtr buffer, int bufferSize, out int needed, out int returned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDefaultPrinter(StringBuilder? buffer, ref int size);

    /// <summary>
    /// Yerel ve bağlı yazıcıların adları; liste alınamazsa boş döner.
    /// </summary>
    public static List<string> EnumeratePrinters()
    {
        var names = new List<string>();
        // The first call only reports the buffer size the second one needs.
        EnumPrinters(PrinterEnumLocal | PrinterEnumConnections, null, 4, IntPtr.Zero, 0, out var needed, out _);
        if (needed <= 0) return names;

        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumPrinters(PrinterEnumLocal | PrinterEnumConnections, null, 4, buffer, needed, out _, out var count))
                return names;

            var size = Marshal.SizeOf<PrinterInfo4>();
            for (var index = 0; index < count; index++)
            {
                names.Add(Marshal.PtrToStructure<PrinterInfo4>(buffer + index * size).PrinterName);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return names;
    }

    /// <summary>Windows'un varsayılan yazıcısı; tanımlı değilse null.</summary>
    public static string? GetDefaultPrinterName()
    {
        var size = 0;
        GetDefaultPrinter(null, ref size);
        if (size <= 0) return null;

        var buffer = new StringBuilder(size);
        return GetDefaultPrinter(buffer, ref size) ? buffer.ToString() : null;
    }

    /// <summary>
    /// Baytları tek bir RAW iş olarak yazıcıya gönderir; her adımın hatası Win32Exception olur.
    /// </summary>
    public static void SendRaw(string printerName, byte[] bytes)
    {
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero)) throw new Win32Exception();
        try
        {
            var docInfo = new DocInfo1 { DocName = "Kantin Fişi", DataType = "RAW" };
            if (StartDocPrinter(printer, 1, ref docInfo) == 0) throw new Win32Exception();
            try
            {
                if (!StartPagePrinter(printer)) throw new Win32Exception();
                if (!WritePrinter(printer, bytes, bytes.Length, out var written)) throw new Win32Exception();
                if (written != bytes.Length)
                    throw new Win32Exception($"Yazıcıya {bytes.Length} bayttan yalnızca {written} bayt gönderilebildi.");
                EndPagePrinter(printer);
            }
            finally
            {
                EndDocPrinter(printer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }
}
