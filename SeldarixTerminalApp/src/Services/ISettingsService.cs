using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Printing;

namespace Seldarix.Terminal.App.Services;

public interface ISettingsService
{
    TerminalSettings Settings { get; }
    void Save();

    /// <summary>True when the server URL is managed and cannot be changed locally.</summary>
    bool IsServerUrlManaged { get; }

    /// <summary>
    /// Saves a server URL choice.
    /// </summary>
    void SetServer(string mode, string mainUrl, string localUrl);

    /// <summary>
    /// URL to check for app updates.
    /// </summary>
    string UpdateFeedUrl { get; }

    /// <summary>Printer profiles in effect for the receipt printers.</summary>
    PrinterProfile ReceiptPrinter { get; }
    /// <summary>
    /// Separate profiles let POS and order receipts go to different printers.
    /// </summary>
    PrinterProfile PosReceiptPrinter { get; }
    PrinterProfile OrderReceiptPrinter { get; }

    /// <summary>Applies a tenant's preferences to the settings.</summary>
    void ApplyTenantPreferences(ApiTenant tenant);

    /// <summary>Raised when the company logo changes.</summary>
    event Action? CompanyLogoChanged;

    /// <summary>
    /// Null means no sign-in token is stored.
    /// </summary>
    string? GetToken();
    /// <summary>
    /// Passing null clears the stored token.
    /// </summary>
    void SetToken(string? token);

    /// <summary>
    /// Kept apart from the user token so each can be cleared on its own.
    /// </summary>
    string? GetTerminalToken();
    void SetTerminalToken(string? token);
    /// <summary>
    /// Creates the id only when none exists, so later calls return the same value.
    /// </summary>
    string GetOrCreateDeviceId();
}
