/*
 * Holds a terminal's settings as a mutable object with defaults: server and tenant connection,
 * branch and terminal identity, sale and ordering behaviour, printer choices, receipt and document
 * header text, company and branch contact details, stored tokens, enrolment identity, session kind
 * and theme. It contains no logic; the Core printing namespace is imported only for the
 * PrinterProfile list.
 */
using Seldarix.Terminal.Core.Printing;

namespace Seldarix.Terminal.App.Services;

public class TerminalSettings
{
    /// <summary>
    /// The default points to port 8000 on the loopback address under the /api/v1 path, so an
    /// unconfigured terminal targets a server on the same machine.
    /// </summary>
    public string ServerUrl { get; set; } = "http://127.0.0.1:8000/api/v1";
    public string MainServerUrl { get; set; } = "";
    public string LocalServerUrl { get; set; } = "";
    /// <summary>
    /// Defaults to "main", while both MainServerUrl and LocalServerUrl start empty.
    /// </summary>
    public string ServerMode    { get; set; } = "main";
    public string TenantSlug    { get; set; } = "";
    /// <summary>
    /// Update feed (a Velopack feed URL or folder); empty means updates are not checked.
    /// </summary>
    public string UpdateFeedUrl { get; set; } = "";

    public string BranchId   { get; set; } = "";
    public string BranchName { get; set; } = "";
    public string TerminalId { get; set; } = "";

    public bool OfferOrderHeaderChoice { get; set; }
    public bool OfferPosHeaderChoice   { get; set; }
    public bool AskPrinterAfterSale    { get; set; }
    public bool AllowLowStockOrdering  { get; set; }

    /// <summary>
    /// These two price level ids are nullable and default to null, unlike most other string
    /// settings, which default to an empty string.
    /// </summary>
    public string? OrderDefaultPriceLevelId { get; set; }
    public string? PosDefaultPriceLevelId   { get; set; }

    public bool InvoicePreprintEnabled   { get; set; }
    /// <summary>
    /// Both offsets default to 0, so preprinted invoices start with no positional shift until they
    /// are set.
    /// </summary>
    public double InvoicePreprintOffsetX { get; set; }
    public double InvoicePreprintOffsetY { get; set; }
    public bool InvoicePreprintVatInclusive { get; set; }

    public string PrinterName { get; set; } = "";
    /// <summary>
    /// Paper width is kept as text with its unit, such as "80mm", not as a number.
    /// </summary>
    public string PaperWidth  { get; set; } = "80mm";
    public bool OpenDrawerOnCashSale { get; set; } = true;

    /// <summary>
    /// The profile list starts empty, and the receipt, POS and order printer ids below also start
    /// as empty strings.
    /// </summary>
    public List<PrinterProfile> Printers { get; set; } = new();
    public string ReceiptPrinterId       { get; set; } = "";
    public string PosReceiptPrinterId    { get; set; } = "";
    public string OrderReceiptPrinterId  { get; set; } = "";
    public bool AutoPrintReceiptOnSale   { get; set; } = true;
    public bool AlwaysUseAdvancedAdd     { get; set; } = true;

    public string CompanyName  { get; set; } = "SELDARIX POS";
    public string TagLine      { get; set; } = "";
    public string CompanyLogoUrl  { get; set; } = "";
    public string CompanyLogoPath { get; set; } = "";
    public string FooterText      { get; set; } = "Thank you! Come again.";
    public bool ShowReceiptHeader { get; set; } = true;

    public string CatalogPricingSignature { get; set; } = "";

    public string FormPrinterName { get; set; } = "";

    public bool DocShowHeader  { get; set; } = true;
    /// <summary>
    /// Defaults to "branch"; the value is free text and is not checked here.
    /// </summary>
    public string DocHeaderSource { get; set; } = "branch";
    public bool DocShowBirNotice  { get; set; } = true;
    public bool DocShowContact    { get; set; }
    public string DocFooter       { get; set; } = "";

    public string CompanyAddress    { get; set; } = "";
    public string CompanyCity       { get; set; } = "";
    public string CompanyProvince   { get; set; } = "";
    public string CompanyPostalCode { get; set; } = "";
    public string CompanyPhone      { get; set; } = "";
    public string BranchAddress1    { get; set; } = "";
    public string BranchAddress2    { get; set; } = "";
    public string BranchCity        { get; set; } = "";
    public string BranchPhone       { get; set; } = "";

    public string UserFullName { get; set; } = "";

    /// <summary>
    /// Token values are stored as plain string properties and default to empty.
    /// </summary>
    public string ProtectedToken         { get; set; } = "";
    public string ProtectedTerminalToken { get; set; } = "";
    public string DeviceId               { get; set; } = "";
    public string EnrolledDeviceName     { get; set; } = "";
    public string EnrolledTerminalId     { get; set; } = "";
    public string EnrolledTerminalName   { get; set; } = "";

    public string SessionKind { get; set; } = "password";

    public string Theme { get; set; } = "light";
}
