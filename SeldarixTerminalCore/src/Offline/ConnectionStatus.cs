/*
 * Turns the offline flag, the pending sale count and an optional job label into the text, hex
 * color and pulse flag that the connection indicator shows.
 */
namespace Seldarix.Terminal.Core.Offline;

/// <summary>
/// Connection indicator state. Offline wins over an in-flight sale upload, which wins
/// over a background job; otherwise online.
/// </summary>
public readonly record struct ConnectionStatus(string Label, string Color, bool Pulse)
{
    public const string OfflineColor = "#DC2626";
    public const string SyncingColor = "#2563EB";
    public const string OnlineColor = "#059669";

    public const string CatalogJob = "Updating catalog…";
    public const string StockJob = "Refreshing stock…";
    public const string PriceJob = "Updating prices…";
    public const string CreditJob = "Loading credits…";

    /// <summary>
    /// Only the sales and background-job states pulse and use the syncing color; a null, empty or
    /// whitespace-only job label falls through to "Online".
    /// </summary>
    public static ConnectionStatus For(bool isOffline, int pendingSales, string? backgroundJob)
    {
        if (isOffline)
        {
            return new ConnectionStatus("Offline", OfflineColor, false);
        }

        if (pendingSales > 0)
        {
            // The label carries the count, so 2 pending sales give "Syncing sales (2)".
            return new ConnectionStatus($"Syncing sales ({pendingSales})", SyncingColor, true);
        }

        if (!string.IsNullOrWhiteSpace(backgroundJob))
        {
            return new ConnectionStatus(backgroundJob!, SyncingColor, true);
        }

        return new ConnectionStatus("Online", OnlineColor, false);
    }
}
