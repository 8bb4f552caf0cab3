/*
 * Turns TenantUser and UserInvitation API records into read-only display rows for the Users grid
 * and the Invitations table. Each constructor computes every label, colour token and
 * button-visibility flag once, so a row never changes after it is built and raises no change
 * notifications. The caller's canManage flag gates the manage actions, and isSelf is stored for
 * the deactivate tooltip. Dates go through DateFmt with a fallback text for missing values.
 */
using System.Linq;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>A user account for the Users grid (admin / POS manager).</summary>
public sealed class UserRow
{
    public UserRow(TenantUser user, bool canManage, bool isSelf)
    {
        User = user;
        IsSelf = isSelf;
        // Falls back to the email when FullName is null, empty or whitespace.
        Name = string.IsNullOrWhiteSpace(user.FullName) ? user.Email : user.FullName;
        Email = user.Email;
        Initials = InitialsOf(user.FirstName, user.LastName, user.Email);
        HasRole = user.Role is not null;
        RoleLabel = user.Role?.Name ?? "No role";
        RoleToken = HasRole ? "blue" : "neutral";
        BranchesText = BranchSummary(user.Branches);
        // An active user is always labelled "Active" whatever Status holds; otherwise the status
        // gets its first letter upper-cased ("pending" becomes "Pending"), and an empty status
        // reads "Inactive".
        StatusLabel = user.IsActive ? "Active" : user.Status.Length > 0
            ? char.ToUpperInvariant(user.Status[0]) + user.Status[1..] : "Inactive";
        // Only an inactive user whose status is exactly "pending" gets amber; every other inactive
        // status is red.
        StatusToken = user.IsActive ? "green" : user.Status == "pending" ? "amber" : "red";
        PinLabel = user.HasPosPin ? "Set" : "Not set";
        PinToken = user.HasPosPin ? "green" : "neutral";
        LastLoginText = DateFmt.DateTime(user.LastLoginAt, "Never");
        ShowManage = canManage;
        // Deactivate and reactivate never show together, and neither shows without canManage.
        ShowDeactivate = canManage && user.IsActive;
        ShowReactivate = canManage && !user.IsActive;
    }

    public TenantUser User { get; }
    public bool IsSelf { get; }
    public string Name { get; }
    public string Email { get; }
    public string Initials { get; }
    public bool HasRole { get; }
    public string RoleLabel { get; }
    public string RoleToken { get; }
    public string BranchesText { get; }
    public string StatusLabel { get; }
    public string StatusToken { get; }
    public string PinLabel { get; }
    public string PinToken { get; }
    public string LastLoginText { get; }

    public bool ShowManage { get; }
    public bool ShowDeactivate { get; }
    public bool ShowReactivate { get; }

    /// <summary>An account can't deactivate itself.</summary>
    public string DeactivateTip => IsSelf ? "You can't deactivate your own account" : "Deactivate";

    private static string InitialsOf(string? first, string? last, string email)
    {
        // Takes the first character of each non-blank, trimmed name part, upper-cased, so "ada"
        // and " lovelace" give "AL" and a single part gives one letter.
        var s = string.Concat(new[] { first, last }.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => char.ToUpperInvariant(p!.Trim()[0])));
        // With no usable name parts, the first letter of the email is used, then "?" if the email
        // is empty.
        return s.Length > 0 ? s : email.Length > 0 ? char.ToUpperInvariant(email[0]).ToString() : "?";
    }

    private static string BranchSummary(System.Collections.Generic.List<TenantUserBranch> branches)
    {
        if (branches.Count == 0) return "—";
        var two = string.Join(", ", branches.Take(2).Select(b => b.Name));
        // Names at most two branches: branches A, B and C give "A, B +1 more".
        return branches.Count <= 2 ? two : $"{two} +{branches.Count - 2} more";
    }
}

/// <summary>A user invitation for the Invitations table.</summary>
public sealed class InviteRow
{
    public InviteRow(UserInvitation invitation, bool canManage)
    {
        Invitation = invitation;
        Name = string.IsNullOrWhiteSpace(invitation.Name) ? invitation.Email : invitation.Name!;
        Email = invitation.Email;
        Initials = string.IsNullOrWhiteSpace(Name) ? "?" : char.ToUpperInvariant(Name.Trim()[0]).ToString();
        RoleLabel = invitation.Role?.Name ?? "—";
        // Trim drops the stray space when one name part is missing; both missing leaves an empty
        // string, shown as a dash.
        var inviter = invitation.InvitedBy is { } by ? (by.FirstName + " " + by.LastName).Trim() : "";
        InvitedByText = inviter.Length > 0 ? inviter : "—";
        InvitedOnText = DateFmt.DateTime(invitation.CreatedAt, "—");
        // The expiry is compared in UTC, so an invitation with no ExpiresAt is never expired and
        // stays "Pending".
        var expired = invitation.ExpiresAt is { } x && x.ToUniversalTime() < System.DateTime.UtcNow;
        ExpiryText = invitation.ExpiresAt is { } e ? DateFmt.Date(e.ToLocalTime()) : "—";
        StatusLabel = expired ? "Expired" : "Pending";
        StatusToken = expired ? "red" : "amber";
        ShowManage = canManage;
    }

    public UserInvitation Invitation { get; }
    public string Name { get; }
    public string Email { get; }
    public string Initials { get; }
    public string RoleLabel { get; }
    public string InvitedByText { get; }
    public string InvitedOnText { get; }
    public string ExpiryText { get; }
    public string StatusLabel { get; }
    public string StatusToken { get; }
    public bool ShowManage { get; }
}
