/*
 * Turns a PaymentMethod into fixed display strings for one read-only table row, computing them
 * once in the constructor so the view binds to plain properties. PaymentMethodTypes supplies both
 * the text label, looked up in a fixed list of six type codes, and the icon path data for the
 * method's Type.
 */
using System.Collections.Generic;
using System.Linq;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Display-ready projection of a <see cref="PaymentMethod"/> for the
/// Settings read-only Payment Methods table.
/// </summary>
public class PaymentMethodRow
{
    public PaymentMethodRow(PaymentMethod method)
    {
        Method = method;
        // Blank or whitespace-only names show as an em dash rather than an empty cell.
        Name = string.IsNullOrWhiteSpace(method.Name) ? "—" : method.Name;
        TypeLabel = PaymentMethodTypes.Label(method.Type);
        TypeIcon = PaymentMethodTypes.Icon(method.Type);
        // A missing sort order shows as "0", so an unset order and an explicit zero look the same.
        SortOrderText = (method.SortOrder ?? 0).ToString();
        StatusLabel = method.IsActive ? "Active" : "Inactive";
        StatusToken = method.IsActive ? "green" : "neutral"; // BoolToBrushConverter tokens
    }

    /// <summary>
    /// Keeps the source record so anything bound to the row can still reach the unformatted method.
    /// </summary>
    public PaymentMethod Method { get; }
    public string Name { get; }
    public string TypeLabel { get; }
    public string TypeIcon { get; }
    public string SortOrderText { get; }
    public string StatusLabel { get; }
    public string StatusToken { get; }
}

/// <summary>
/// The payment-method type vocabulary plus icons for the
/// Payment Methods table's Type column.
/// </summary>
public static class PaymentMethodTypes
{
    /// <summary>
    /// Value is the code as stored on the method; Label is the text shown for it.
    /// </summary>
    public sealed record Option(string Value, string Label);

    public static IReadOnlyList<Option> All { get; } = new[]
    {
        new Option("cash", "Cash"),
        new Option("bank", "Bank Transfer"),
        new Option("ewallet", "E-Wallet"),
        new Option("card", "Credit/Debit"),
        new Option("check", "Check"),
        new Option("other", "Other"),
    };

    /// <summary>
    /// Matching is exact and case-sensitive: "cash" gives "Cash", but "Cash" or a code not in All
    /// is shown exactly as stored, and a null or blank type gives an em dash.
    /// </summary>
    public static string Label(string? type) => All.FirstOrDefault(o => o.Value == type)?.Label
                                                ?? (string.IsNullOrWhiteSpace(type) ? "—" : type);

    // Stroke-line glyphs, one per type, as path data (24x24 canvas).
    // Anything unrecognized gets the card glyph.
    public static string Icon(string? type) => type switch
    {
        "cash" => "M4 6h16a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2Z M12 10a2 2 0 1 0 0 4a2 2 0 1 0 0-4Z M6 12h.01 M18 12h.01",
        "bank" => "M6 22V4a2 2 0 0 1 2-2h8a2 2 0 0 1 2 2v18Z M6 12H4a2 2 0 0 0-2 2v6a2 2 0 0 0 2 2h2 M18 9h2a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2h-2 M10 6h4 M10 10h4 M10 14h4 M10 18h4",
        "ewallet" => "M7 2h10a2 2 0 0 1 2 2v16a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2Z M12 18h.01",
        "check" => "M15 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V7Z M14 2v4a2 2 0 0 0 2 2h4 M9 15l2 2 4-4",
        _ => CardIcon,
    };

    /// <summary>
    /// Used by the default arm, which also catches "card" and "other" since neither has its own
    /// arm, so those types and any null or unknown type all get this glyph.
    /// </summary>
    private const string CardIcon = "M4 5h16a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V7a2 2 0 0 1 2-2Z M2 10h20";
}
