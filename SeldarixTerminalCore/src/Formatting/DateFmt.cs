using System.Globalization;

namespace Seldarix.Terminal.Core.Formatting;

/// <summary>
/// Dates as shown to the user: local time, invariant culture so the text doesn't move with
/// the machine locale. A missing value shows the fallback.
/// </summary>
public static class DateFmt
{
    public static string Date(DateTime? value, string fallback = "—")
        => value is { } v ? Local(v).ToString("MMM d, yyyy", CultureInfo.InvariantCulture) : fallback;

    public static string DateTime(DateTime? value, string fallback = "—")
        => value is { } v ? Local(v).ToString("MMM d, yyyy h:mm tt", CultureInfo.InvariantCulture) : fallback;

    /// <summary>
    /// UTC stamps move to local time; local and zone-less values (date-only fields such as
    /// expiry dates) are shown as written.
    /// </summary>
    private static System.DateTime Local(System.DateTime v)
        => v.Kind == DateTimeKind.Utc ? v.ToLocalTime() : v;
}
