// Part of the stand-in for the shop's backend server (see Program.cs).
using System.Text.Json.Nodes;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Stub.Server;

/// <summary>Sign-in by password and by PIN, till enrolment, the session user and the
/// subscription notice.</summary>
static class Auth
{
    public static IResult Login(Call call)
    {
        if (WrongTenant(call) is { } wrong) return wrong;

        var email = call.Body.Str("email")?.Trim();
        var user = call.Store.Rows("users")
            .FirstOrDefault(u => string.Equals(u.Str("email"), email, StringComparison.OrdinalIgnoreCase));
        if (user is null || !call.Store.Credentials.TryGetValue(user.Str("id")!, out var credential)
            || credential.Password != call.Body.Str("password"))
        {
            return Reply.Error(422, "These credentials do not match our records.", "INVALID_CREDENTIALS",
                new() { ["email"] = ["These credentials do not match our records."] });
        }

        if (user.Str("status") == "inactive")
        {
            return Reply.Error(403, "This account has been deactivated.", "ACCOUNT_INACTIVE");
        }
        if (Unpaid(call.Store) is { } unpaid) return unpaid;

        return Reply.Json(new LoginResponse { Token = SignIn(call.Store, user, "password"), User = UserView(call.Store, user) });
    }

    /// <summary>The seed configures no Google client (desktop-config answers without a client id).</summary>
    public static IResult GoogleLogin(Call call) =>
        Reply.Error(422, "Google sign-in is not enabled on this server.", "GOOGLE_DISABLED");

    /// <summary>Password and PIN sign-out: the token stops working.</summary>
    public static IResult Logout(Call call)
    {
        call.Store.Tokens.Remove(call.Token!);
        return Reply.Json(new { message = "Signed out." });
    }

    public static IResult Heartbeat(Call call)
    {
        call.User!["last_seen_at"] = Store.Now();
        return Reply.Json(new { status = "ok", server_time = Store.Now() });
    }

    public static IResult Me(Call call) => Reply.Json(UserView(call.Store, call.User!));

    public static IResult EnrollTerminal(Call call)
    {
        var terminal = call.Store.Find("pos/terminals", call.Args["terminalId"]);
        if (terminal is null) return Reply.NotFound("Terminal");
        if (!terminal.Bool("is_active", true))
        {
            return Reply.Error(422, "This terminal is inactive.", "TERMINAL_INACTIVE");
        }

        var token = Enrol(call.Store, new Enrolment("terminal:" + terminal.Str("id"), terminal.Str("name") ?? "", terminal.Str("id")));
        return Reply.Json(new EnrollResponse
        {
            Token = token,
            Terminal = new EnrolledTerminal { Id = terminal.Str("id")!, Name = terminal.Str("name") ?? "", Code = terminal.Str("code") },
        });
    }

    public static IResult EnrollDevice(Call call)
    {
        var deviceId = call.Body.Str("device_id")?.Trim();
        if (string.IsNullOrEmpty(deviceId)) return Reply.Invalid("device_id", "The device id is required.");
        var name = call.Body.Str("device_name")?.Trim() is { Length: > 0 } n ? n : deviceId;

        var token = Enrol(call.Store, new Enrolment("device:" + deviceId, name, null));
        return Reply.Json(new EnrollDeviceResponse { Token = token, Device = new EnrolledDevice { Id = deviceId, Name = name } });
    }

    /// <summary>PIN sign-in: authorised by the till's terminal token, not a session token.</summary>
    public static IResult PinLogin(Call call)
    {
        var terminalToken = call.Bearer();
        if (terminalToken is null || !call.Store.TerminalTokens.TryGetValue(terminalToken, out var till))
        {
            return Reply.Error(401, "This till is not enrolled.", "TERMINAL_TOKEN_REQUIRED");
        }

        var pin = call.Body.Str("pin");
        var email = call.Body.Str("email")?.Trim();
        var user = call.Store.Rows("users").FirstOrDefault(u =>
            u.Str("status") != "inactive"
            && (string.IsNullOrEmpty(email) || string.Equals(u.Str("email"), email, StringComparison.OrdinalIgnoreCase))
            && call.Store.Credentials.TryGetValue(u.Str("id")!, out var c) && !string.IsNullOrEmpty(c.Pin) && c.Pin == pin);
        if (user is null)
        {
            return Reply.Error(401, "The PIN is incorrect.", "INVALID_PIN");
        }
        if (Unpaid(call.Store) is { } unpaid) return unpaid;

        return Reply.Json(new LoginResponse
        {
            Token = SignIn(call.Store, user, "pin"),
            TerminalId = till.TerminalId,
            User = UserView(call.Store, user),
        });
    }

    /// <summary>A manager PIN is the PIN of an active tenant admin.</summary>
    public static IResult ValidateManagerPin(Call call)
    {
        var pin = call.Body.Str("pin");
        var manager = call.Store.Rows("users").FirstOrDefault(u =>
            u.Str("status") != "inactive" && u.Bool("is_tenant_admin")
            && call.Store.Credentials.TryGetValue(u.Str("id")!, out var c) && !string.IsNullOrEmpty(c.Pin) && c.Pin == pin);
        return Reply.Json(manager is null
            ? new ValidateManagerPinResponse { Valid = false }
            : new ValidateManagerPinResponse
            {
                Valid = true,
                ManagerId = manager.Str("id"),
                ManagerName = $"{manager.Str("first_name")} {manager.Str("last_name")}".Trim(),
                Role = manager["role"].Str("name"),
            });
    }

    public static IResult SubscriptionNotice(Call call) =>
        WrongTenant(call) ?? Reply.Json(new { data = Notice(call.Store) });

    public static IResult SetPin(Call call)
    {
        var user = call.Store.Find("users", call.Args["id"]);
        if (user is null) return Reply.NotFound("User");
        var pin = call.Body.Str("pin") ?? "";
        if (pin.Length is < 4 or > 6 || !pin.All(char.IsAsciiDigit))
        {
            return Reply.Invalid("pin", "The PIN must be 4 to 6 digits.");
        }

        if (pin != call.Body.Str("pin_confirmation"))
        {
            return Reply.Invalid("pin_confirmation", "The PIN confirmation does not match.");
        }

        CredentialOf(call.Store, user).Pin = pin;
        user["has_pos_pin"] = true;
        return Reply.Json(new { message = "PIN saved." });
    }

    public static IResult ClearPin(Call call)
    {
        var user = call.Store.Find("users", call.Args["id"]);
        if (user is null) return Reply.NotFound("User");
        CredentialOf(call.Store, user).Pin = null;
        user["has_pos_pin"] = false;
        return Reply.Json(new { message = "PIN cleared." });
    }

    /// <summary>The signed-in user as the client reads it: branches, tenant, role, modules and the
    /// subscription notice.</summary>
    public static ApiUser UserView(Store store, JsonObject user)
    {
        var view = user.To<ApiUser>();
        var branchIds = view.Branches.Select(b => b.Id).ToHashSet();
        view.Branches = store.Rows("admin/branches")
            .Where(b => b.Bool("is_active", true) && (view.IsTenantAdmin || branchIds.Contains(b.Str("id")!)))
            .Select(b => b.To<ApiBranch>())
            .ToList();
        view.Tenant = store.Tenant.To<ApiTenant>();
        var role = store.Find("admin/roles", user["role"].Str("id"));
        view.Role = role is null ? null : new ApiRole
        {
            Id = role.Str("id")!,
            Name = role.Str("name") ?? "",
            Slug = role.Str("slug") ?? "",
            Permissions = (role["permissions"] as JsonArray ?? new JsonArray())
                .Select(p => new ApiPermission { Id = p.Str("id") ?? "", Name = p.Str("id") ?? "" })
                .ToList(),
        };
        view.Modules = store.Modules.ToDictionary(m => m.Str("key")!, m => m.Bool("is_enabled"));
        view.SubscriptionNotice = Notice(store);
        return view;
    }

    /// <summary>The tenant's trial or plan end, once it is no more than notice_days away.</summary>
    public static SubscriptionNotice? Notice(Store store)
    {
        var trial = store.Tenant.Str("status") == "trial";
        var ends = store.Tenant.Time(trial ? "trial_ends_at" : "subscription_ends_at");
        if (ends is null) return null;
        var daysLeft = (int)Math.Floor((ends.Value - DateTimeOffset.UtcNow).TotalDays);
        if (daysLeft > store.Tenant.Dec("notice_days")) return null;
        return new SubscriptionNotice { DaysLeft = daysLeft, EndsAt = ends.Value.UtcDateTime, Kind = trial ? "trial" : "subscription" };
    }

    /// <summary>
    /// This stand-in is no billing service: nothing here marks the workspace paid, so once the trial
    /// or plan end in the seed has passed, sign-in is refused the way the client expects.
    /// </summary>
    private static IResult? Unpaid(Store store)
    {
        var trial = store.Tenant.Str("status") == "trial";
        var ends = store.Tenant.Time(trial ? "trial_ends_at" : "subscription_ends_at");
        return ends is null || ends.Value <= DateTimeOffset.UtcNow
            ? Reply.Error(403, trial ? "This workspace's free trial has ended." : "This workspace's subscription has ended.",
                "TRIAL_EXPIRED")
            : null;
    }

    /// <summary>The workspace a request names in X-Tenant must be the seeded one.</summary>
    private static IResult? WrongTenant(Call call) =>
        call.Header("X-Tenant") is { } slug && !string.Equals(slug, call.Store.Tenant.Str("slug"), StringComparison.OrdinalIgnoreCase)
            ? Reply.Error(404, $"No workspace named \"{slug}\".", "TENANT_NOT_FOUND")
            : null;

    private static string SignIn(Store store, JsonObject user, string kind)
    {
        var token = Store.NewToken();
        store.Tokens[token] = new SignIn(user.Str("id")!, kind);
        user["last_login_at"] = Store.Now();
        return token;
    }

    /// <summary>A new terminal token; an earlier one for the same device or terminal stops working.</summary>
    private static string Enrol(Store store, Enrolment till)
    {
        foreach (var old in store.TerminalTokens.Where(t => t.Value.Key == till.Key).Select(t => t.Key).ToList())
        {
            store.TerminalTokens.Remove(old);
        }

        var token = Store.NewToken();
        store.TerminalTokens[token] = till;
        return token;
    }

    private static Credential CredentialOf(Store store, JsonObject user)
    {
        var id = user.Str("id")!;
        if (!store.Credentials.TryGetValue(id, out var credential))
        {
            store.Credentials[id] = credential = new Credential();
        }

        return credential;
    }
}
