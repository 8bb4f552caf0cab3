namespace Seldarix.Terminal.Core.Printing;

public enum PrintMode
{
    /// <summary>
    /// Bytes go straight to the printer, skipping the operating system's driver.
    /// </summary>
    EscPos,      // raw ESC/POS bytes
    Driver       // system printer driver
}
