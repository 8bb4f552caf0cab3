/*
 * Settings for an ESC/POS receipt: column width, cutting, drawer opening, header and footer text.
 */
namespace Seldarix.Terminal.Core.EscPos;

public class ReceiptOptions
{
    public int Cols { get; set; } = 48;
    public bool AutoCut { get; set; } = true;
    public bool OpenDrawer { get; set; }

    public bool ShowHeader { get; set; } = true;
    public string CompanyName { get; set; } = "SELDARIX POS";
    public string TagLine { get; set; } = "";

    public string FooterText { get; set; } = "Thank you! Come again.";

    /// <summary>
    /// Only the exact string "80mm" gives 48 columns; any other width gets 32.
    /// </summary>
    public static int ColsFor(string paperWidth) => paperWidth == "80mm" ? 48 : 32;

}
