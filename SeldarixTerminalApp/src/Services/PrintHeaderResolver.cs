using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Documents;

namespace Seldarix.Terminal.App.Services;

/// <summary>Maps terminal settings to the header a printed document carries: either the company or, when the
/// header source is the branch and a branch name is set, the branch with its own name and address.</summary>
public static class PrintHeaderResolver
{
    public static DeliveryReceiptHeader Resolve(TerminalSettings s)
    {
        // Choosing the branch without a branch name falls back to the company, so the header is
        // never nameless for that reason.
        var branch = s.DocHeaderSource == "branch" && !string.IsNullOrWhiteSpace(s.BranchName);
        var name = branch ? s.BranchName : s.CompanyName;
        // When DocShowContact is off, contact is null whatever the address fields hold.
        string? contact = !s.DocShowContact ? null : branch
            ? JoinContact([s.BranchAddress1, s.BranchAddress2, s.BranchCity], s.BranchPhone)
            : JoinContact([s.CompanyAddress, s.CompanyCity, s.CompanyProvince, s.CompanyPostalCode], s.CompanyPhone);
        // DocShowHeader passes through unchanged; name and contact are filled even when the header
        // is hidden.
        return new DeliveryReceiptHeader(s.DocShowHeader, name, contact);
    }

    /// <summary>Joins the populated address parts with ", " and appends the phone after " · " (either part
    /// omitted when empty). Null when both are empty, so the field stays blank rather than showing
    /// a dangling separator.</summary>
    public static string? JoinContact(IEnumerable<string> parts, string? phone)
    {
        // Blank parts are dropped, e.g. ["1 Main", "", "Cebu"] with phone "555" gives "1 Main,
        // Cebu · 555".
        var address = string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        var joined = string.Join(" · ", new[] {address, phone}.Where(x => !string.IsNullOrWhiteSpace(x)));
        // Both empty gives null, never an empty string.
        return string.IsNullOrWhiteSpace(joined) ? null : joined;
    }
}
