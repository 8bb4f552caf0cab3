/*
 * Loads TerminalSettings from settings.json when the service is created and keeps that one
 * instance for the service's life. Each setter changes it in place and writes the whole file back
 * through Save. Tokens pass through Protect and Unprotect, which store them as base64 DPAPI blobs.
 * ApplyTenantPreferences copies the tenant profile and preferences onto the settings and downloads
 * the company logo beside the file when it changes. Printer properties resolve stored ids through
 * PrinterSelection with fallbacks. CompanyLogoChanged fires after the save whenever the logo
 * changed.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Printing;

namespace Seldarix.Terminal.App.Services;

/// <summary>
/// The terminal's settings, kept as one JSON file in the given folder. Tokens are stored encrypted
/// for the current Windows user (DPAPI).
/// </summary>
public class SettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _folder;
    private readonly string _path;

    public SettingsService(string folder)
    {
        _folder = folder;
        _path = Path.Combine(folder, "settings.json");
        // A missing file, or JSON that deserializes to null, starts from defaults; malformed JSON
        // makes the deserializer throw from the constructor.
        Settings = File.Exists(_path)
            ? JsonSerializer.Deserialize<TerminalSettings>(File.ReadAllText(_path), Json) ?? new TerminalSettings()
            : new TerminalSettings();
        // A terminal saved before printers became a list carries its single printer over.
        if (PrinterSelection.Migrate(Settings.Printers, Settings.PrinterName, Settings.PaperWidth) is { } migrated)
            Settings.ReceiptPrinterId = migrated;
    }

    public TerminalSettings Settings { get; }

    public event Action? CompanyLogoChanged;

    // Nothing manages the server URL on this terminal; the update feed is read from settings.json.
    public bool IsServerUrlManaged => false;
    public string UpdateFeedUrl => Settings.UpdateFeedUrl;

    public void Save()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(_path, JsonSerializer.Serialize(Settings, Json));
    }

    public void SetServer(string mode, string mainUrl, string localUrl)
    {
        Settings.ServerMode = mode;
        Settings.MainServerUrl = mainUrl;
        Settings.LocalServerUrl = localUrl;
        var url = string.Equals(mode, "local", StringComparison.OrdinalIgnoreCase) ? localUrl : mainUrl;
        if (!string.IsNullOrWhiteSpace(url)) Settings.ServerUrl = url.Trim().TrimEnd('/');
        Save();
    }

    // The shared receipt printer falls to the only printer when none is picked; the POS and order
    // printers fall back to the shared one.
    public PrinterProfile ReceiptPrinter => PrinterSelection.Resolve(Settings.Printers, Settings.ReceiptPrinterId)!;
    public PrinterProfile PosReceiptPrinter =>
        PrinterSelection.Resolve(Settings.Printers, Settings.PosReceiptPrinterId) ?? ReceiptPrinter;
    public PrinterProfile OrderReceiptPrinter =>
        PrinterSelection.Resolve(Settings.Printers, Settings.OrderReceiptPrinterId) ?? ReceiptPrinter;

    public void ApplyTenantPreferences(ApiTenant tenant)
    {
        var s = Settings;
        s.CompanyName = tenant.Name;
        s.TagLine = tenant.Tagline ?? "";
        s.CompanyAddress = tenant.Address ?? "";
        s.CompanyCity = tenant.City ?? "";
        s.CompanyProvince = tenant.Province ?? "";
        s.CompanyPostalCode = tenant.PostalCode ?? "";
        s.CompanyPhone = tenant.Phone ?? "";
        s.AllowLowStockOrdering = tenant.PreferenceBool("allow_low_stock_ordering", false);
        s.PosDefaultPriceLevelId = tenant.PreferenceString("pos_default_price_level_id");
        s.OrderDefaultPriceLevelId = tenant.PreferenceString("order_default_price_level_id");
        s.DocShowHeader = tenant.PreferenceBool("document_show_header", true);
        // Any value other than exactly "company", null included, falls back to "branch".
        s.DocHeaderSource = tenant.PreferenceString("print_header_source") == "company" ? "company" : "branch";
        s.DocShowContact = tenant.PreferenceBool("print_show_branch_contact", false);
        s.DocShowBirNotice = tenant.PreferenceBool("document_show_bir_notice", true);
        s.DocFooter = tenant.PreferenceString("document_footer") ?? "";
        s.InvoicePreprintEnabled = tenant.PreferenceBool("invoice_preprint_enabled", false);
        s.InvoicePreprintVatInclusive = tenant.PreferenceBool("invoice_preprint_vat_inclusive", false);
        // Offsets parse with the invariant culture, so "1.5" reads as 1.5 on every machine, and a
        // missing or unparsable value becomes 0.
        s.InvoicePreprintOffsetX = Number(tenant.PreferenceString("invoice_preprint_offset_x"));
        s.InvoicePreprintOffsetY = Number(tenant.PreferenceString("invoice_preprint_offset_y"));

        var logoUrl = tenant.LogoUrl ?? "";
        // A new URL triggers a download, and so does an unchanged one whose saved file has gone
        // missing. An empty URL clears the path.
        var logoChanged = logoUrl != s.CompanyLogoUrl || (logoUrl != "" && !File.Exists(s.CompanyLogoPath));
        s.CompanyLogoUrl = logoUrl;
        if (logoChanged) s.CompanyLogoPath = logoUrl == "" ? "" : DownloadLogo(logoUrl);
        Save();
        // The event fires after Save, so handlers see a logo path that is already persisted.
        if (logoChanged) CompanyLogoChanged?.Invoke();
    }

    private static double Number(string? text) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;

    // The logo is kept beside the settings; a failed download leaves no logo rather than a stale one.
    private string DownloadLogo(string url)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // This blocks the calling thread for up to the 15-second timeout while the logo
            // downloads.
            var bytes = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
            Directory.CreateDirectory(_folder);
            // The file keeps the extension of the URL path, so ".../logo.png?v=2" saves as
            // company-logo.png, because the query isn't part of AbsolutePath.
            var path = Path.Combine(_folder, "company-logo" + Path.GetExtension(new Uri(url).AbsolutePath));
            File.WriteAllBytes(path, bytes);
            return path;
        }
        catch
        {
            return "";
        }
    }

    public string? GetToken() => Unprotect(Settings.ProtectedToken);

    public void SetToken(string? token)
    {
        Settings.ProtectedToken = Protect(token);
        Save();
    }

    public string? GetTerminalToken() => Unprotect(Settings.ProtectedTerminalToken);

    public void SetTerminalToken(string? token)
    {
        Settings.ProtectedTerminalToken = Protect(token);
        Save();
    }

    public string GetOrCreateDeviceId()
    {
        // The id is generated once and saved at once, so later calls and later runs return the
        // same 32-hex-digit value.
        if (string.IsNullOrEmpty(Settings.DeviceId))
        {
            Settings.DeviceId = Guid.NewGuid().ToString("n");
            Save();
        }
        return Settings.DeviceId;
    }

    /// <summary>
    /// A null or empty token is stored as an empty string, which Unprotect reads back as null, so
    /// SetToken(null) clears the stored token.
    /// </summary>
    private static string Protect(string? value) =>
        string.IsNullOrEmpty(value)
            ? ""
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null,
                DataProtectionScope.CurrentUser));

    // A value that can't be decrypted (another user, another machine) reads as no token.
    private static string? Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null,
                DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }
}
