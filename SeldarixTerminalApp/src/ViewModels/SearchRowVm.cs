using System.Globalization;
using System.Text.RegularExpressions;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// One search-results row — the C# mirror of React's SearchRow.jsx. The API returns only
/// raw data; this builds the display (split title for highlight, a 4-tone status, the
/// ₱ amount, subtitle, icon/route). "Resolve on the client".
/// </summary>
public sealed class SearchRowVm : ViewModelBase
{
    private bool _isSelected;

    public SearchRowVm(string type, string icon, string tone, SearchRow r, string q)
    {
        Type = type;
        // When the row has no navigation target of its own, the row type is used instead.
        Target = string.IsNullOrEmpty(r.Target) ? type : r.Target;
        Icon = icon;
        Tone = tone; // accent color for icon wash
        Kind = r.Kind ?? "";
        HasKind = Kind.Length > 0;
        Id = r.Id;
        Title = r.Title;
        (TitlePre, TitleHit, TitlePost) = Split(r.Title, q);
        Subtitle = r.Subtitle ?? "";
        (SubPre, SubHit, SubPost) = Split(Subtitle, q);
        HasSubtitle = Subtitle.Length > 0;
        HasValue = r.Value.HasValue;
        ValueText = r.Value.HasValue ? "₱" + r.Value.Value.ToString("N2", CultureInfo.InvariantCulture) : "";
        // Underscores become spaces and only the first letter is capitalised; the rest keeps its
        // casing. For example, "in_transit" becomes "In transit".
        string stRaw = (r.Status ?? "").Replace('_', ' ');
        Status = stRaw.Length == 0 ? "" : char.ToUpperInvariant(stRaw[0]) + stRaw[1..];
        HasStatus = Status.Length > 0;
        // The tone is matched on a lowercased copy, so the casing of the API's status text does
        // not matter.
        StatusTone = ToneFor(stRaw.ToLowerInvariant());
    }

    public string Type { get; }      // order / product / customer — drives graph focus + CEL
    public string Target { get; }    // navigation target (variant|batch map from `type`)
    public string Icon { get; }      // Lucide glyph name
    public string Tone { get; }      // accent color (var(--primary))
    public string Kind { get; }      // entity label: SALE / BATCH …
    public bool HasKind { get; }
    public string StatusTone { get; } // muted | ok | warn | bad

    public string Id { get; }
    public string Title { get; }
    public string TitlePre { get; }
    public string TitleHit { get; }
    public string TitlePost { get; }
    public string Subtitle { get; }
    public string SubPre { get; }
    public string SubHit { get; }
    public string SubPost { get; }
    public bool HasSubtitle { get; }
    public bool HasValue { get; }
    public string ValueText { get; }
    public string Status { get; }
    public bool HasStatus { get; }

    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    // ---------------- Status tone (React SearchRow.statusTone) ----------------

    private static string ToneFor(string s)
    {
        // The order of these checks matters. "unpaid" contains "paid" and would land on "ok" if
        // this came before the "warn" check. "cancelled" is caught here before anything else.
        if (Regex.IsMatch(s, "overdue|void|reject|cancel|blocked|declined")) return "bad";
        // This pattern is anchored at the start, so "partially paid" is "warn", while "paid" alone
        // falls through to "ok".
        if (Regex.IsMatch(s, @"^(unpaid|partial|pending|sent|processing)")) return "warn";
        if (Regex.IsMatch(s, "paid|active|confirmed|approved|completed|received|issued")) return "ok";
        return "muted";
    }

    private static (string Pre, string Hit, string Post) Split(string text, string q)
    {
        // An empty query gives no highlight. Only the first match is split out, compared without
        // regard to case, and the hit keeps the text's own casing.
        int i = q.Length == 0 ? -1 : text.IndexOf(q, StringComparison.OrdinalIgnoreCase);
        return i >= 0 ? (text[..i], text.Substring(i, q.Length), text[(i + q.Length)..])
                      : (text, "", "");
    }
}
