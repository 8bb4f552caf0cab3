/*
 * Sends the bytes as one print job. Send opens the named queue, starts a RAW document, opens one
 * page, writes the whole array in one WritePrinter call, then ends the page, ends the document and
 * closes the handle in nested finally blocks. Each failing winspool call becomes a Win32Exception
 * carrying the last Win32 error code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Seldarix.Terminal.Core.Printing;

/// <summary>
/// Sends a raw byte stream to a Windows print queue through winspool.drv. The
/// <c>RAW</c> data type tells the spooler to pass the bytes through untouched,
/// which is what a receipt printer needs for an ESC/POS receipt.
/// </summary>
[SupportedOSPlatform("windows")]
public static class RawPrinter
{
  /// <summary>
  /// The field order and the Unicode layout must match the DOC_INFO_1 structure that
  /// StartDocPrinterW reads.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct DOC_INFO_1
  {
    [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
    /// <summary>
    /// A null output file sends the job to the printer's port rather than to a file.
    /// </summary>
    [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
    [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
  }

  /// <summary>
  /// SetLastError lets Marshal.GetLastWin32Error report why each of these calls failed.
  /// </summary>
  [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern bool OpenPrinter(string pPrinterName, out nint phPrinter, nint pDefault);

  /// <summary>
  /// Returns the job id, or zero on failure, which is how the result is checked below.
  /// </summary>
  [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern int StartDocPrinter(nint hPrinter, int level, ref DOC_INFO_1 pDocInfo);

  [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
  private static extern bool StartPagePrinter(nint hPrinter);

  [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
  private static extern bool WritePrinter(nint hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

  [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
  private static extern bool EndPagePrinter(nint hPrinter);

  [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
  private static extern bool EndDocPrinter(nint hPrinter);

  [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
  private static extern bool ClosePrinter(nint hPrinter);

  public static void Send(string printerName, byte[] data, string documentName = "Seldarix Receipt")
  {
    if (string.IsNullOrWhiteSpace(printerName))
      throw new ArgumentException("Printer name is required.", nameof(printerName));
    if (!OpenPrinter(printerName, out var hPrinter, nint.Zero))
      throw new Win32Exception(Marshal.GetLastWin32Error(), $"OpenPrinter failed for '{printerName}'.");

    // Each cleanup sits in a finally that is reached only after its matching start call succeeded,
    // so steps end in reverse order and the handle closes even when a later step throws.
    try
    {
      var doc = new DOC_INFO_1 { pDocName = documentName, pOutputFile = null, pDataType = "RAW" };
      // Level 1 tells the spooler the structure passed is DOC_INFO_1.
      if (StartDocPrinter(hPrinter, 1, ref doc) == 0)
        throw new Win32Exception(Marshal.GetLastWin32Error(), "StartDocPrinter failed.");
      try
      {
        if (!StartPagePrinter(hPrinter))
          throw new Win32Exception(Marshal.GetLastWin32Error(), "StartPagePrinter failed.");
        try
        {
          // A call that reports success but writes fewer bytes than given is also treated as a
          // failure.
          if (!WritePrinter(hPrinter, data, data.Length, out var written) || written != data.Length)
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"WritePrinter wrote {written} of {data.Length} bytes.");
        }
        finally { EndPagePrinter(hPrinter); }
      }
      finally { EndDocPrinter(hPrinter); }
    }
    finally { ClosePrinter(hPrinter); }
  }
}
