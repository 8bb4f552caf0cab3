using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Seldarix.Terminal.Core.Offline;

/// <summary>
/// A sale captured while disconnected, awaiting upload.
/// </summary>
public class QueuedSale
{
    public long Id { get; init; }
    /// <summary>
    /// Key sent with the upload so a retried sale is not recorded twice.
    /// </summary>
    public string IdempotencyKey { get; init; } = "";
    public string OfflineRef { get; init; } = "";
    public string PayloadJson { get; init; } = "";
    public decimal TotalAmount { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    /// <summary>
    /// Number of upload tries so far; LastError holds the most recent failure text, if any.
    /// </summary>
    public int Attempts { get; init; }
    public string? LastError { get; init; }
}

/// <summary>
/// A completed transaction retained for recall / offline reprint.
/// </summary>
public class CachedTransaction
{
    public long Id { get; init; }
    public string Reference { get; init; } = "";
    public string? IdempotencyKey { get; init; }
    public string? CustomerName { get; init; }
    public decimal TotalAmount { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    /// <summary>
    /// False while the transaction has not yet reached the server.
    /// </summary>
    public bool Synced { get; init; }

    /// <summary>
    /// Defaults to a sale when no kind was recorded.
    /// </summary>
    public string Kind { get; init; } = "sale";

    public string? Cashier { get; init; }

    /// <summary>Full receipt snapshot for lines + reprint.</summary>
    public string PayloadJson { get; init; } = "";

    /// <summary>Serialized delivery destination.</summary>
    public string? DeliveryJson { get; init; }

    /// <summary>Serialized receipt invoice info.</summary>
    public string? InvoiceJson { get; init; }
}
