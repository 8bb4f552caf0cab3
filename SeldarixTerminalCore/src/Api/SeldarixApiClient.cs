/*
 * Wraps the terminal's HTTP API in one method per endpoint. Every call except the support-image
 * fetch goes through the private SendAsync, which builds the URL from the shared context's BaseUrl
 * and adds the tenant, branch and bearer headers. On a non-success status it throws the API
 * exception, first raising the context's session-revoked event for a 401 or trial-expired 403 on
 * the current token. Successful bodies are read by one of three helpers: ReadAsync deserializes
 * the root, ReadUnwrappedAsync takes a top-level data property when present, and ReadNestedAsync
 * requires a named property. Login, PIN and enrollment methods write tokens onto the shared
 * TerminalContext, which later requests read when they are sent. A few lookup methods catch every
 * exception and return an empty list instead.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// Typed client for the admin REST API used by the credit terminal.
/// </summary>
public class SeldarixApiClient
{
    /// <summary>
    /// The HttpClient that every request is sent through, including the support-image fetch that
    /// skips SendAsync. It is used as given, so its timeout and handlers are whatever the caller
    /// configured.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Shared session state. SendAsync reads BaseUrl, TenantSlug, BranchId and Token from it on
    /// each request. The login, logout, enrollment and PIN methods write tokens back to it, so
    /// every holder of the same context sees the change on its next call.
    /// </summary>
    private readonly TerminalContext _context;

    /// <summary>
    /// Stores both collaborators without checks and sends nothing. Because BaseUrl and the tokens
    /// are read per request rather than copied here, changing them on the context later affects
    /// every following call.
    /// </summary>
    public SeldarixApiClient(HttpClient http, TerminalContext context)
    {
        _http = http;
        _context = context;
    }

    /// <summary>
    /// Exposes the same context instance the client writes to, so callers can read the token,
    /// branch or PIN flag that the API methods set.
    /// </summary>
    public TerminalContext Context => _context;

    /// <summary>Non-empty while the session has been revoked; the UI listens to
    /// SessionRevoked to send the user back to sign-in.</summary>
    public string? RevokeReason => _context.RevokeReason;

    /// <summary>
    /// Handlers are added to and removed from the context's own event rather than stored on this
    /// client. They fire when SendAsync calls RaiseSessionRevoked after a 401 or trial-expired 403
    /// on the current token. Any other client built on the same context fires them too.
    /// </summary>
    public event Action? SessionRevoked
    {
        add => _context.SessionRevoked += value;
        remove => _context.SessionRevoked -= value;
    }

    // --- auth -----------------------------------------------------------

    /// <summary>
    /// POST /api/v1/auth/login. On success the session token lands on the shared
    /// <see cref="TerminalContext"/>.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(string email, string password,
        bool force = false, CancellationToken ct = default)
    {
        // Sent unauthenticated, so a leftover token is not attached and a 401 here cannot raise
        // the revoke event. The force flag is passed straight through in the body.
        using var response = await SendAsync(HttpMethod.Post, "/auth/login",
            new { email, password, force },
            authenticated: false, ct: ct).ConfigureAwait(false);
        var login = await ReadAsync<LoginResponse>(response, ct).ConfigureAwait(false);

        // The token is stored only after the body has deserialized. A failed request or an
        // unreadable body throws before this line and leaves the previous token on the context.
        _context.Token = login.Token;
        return login;
    }

    /// <summary>GET /api/v1/auth/google/desktop-config — null when no client id is
    /// configured.</summary>
    public async Task<string?> GetGoogleDesktopClientIdAsync(CancellationToken ct = default)
    {
        // Unauthenticated lookup in which only ClientId is used. An empty or whitespace id is
        // turned into null, so callers test a single condition.
        using var response = await SendAsync(HttpMethod.Get, "/auth/google/desktop-config",
            authenticated: false, ct: ct).ConfigureAwait(false);
        var config = await ReadAsync<GoogleDesktopConfig>(response, ct).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(config.ClientId) ? null : config.ClientId;
    }

    /// <summary>
    /// POST /api/v1/auth/login/google/desktop: sends the authorization code +
    /// PKCE verifier and wires the returned token onto the context like
    /// <see cref="LoginAsync"/> does.
    /// </summary>
    public async Task<LoginResponse> GoogleLoginAsync(string code, string codeVerifier,
        string redirectUri, bool force = false, CancellationToken ct = default)
    {
        // The snake_case keys code_verifier and redirect_uri are spelled directly in the anonymous
        // object. The token is then stored on the context exactly as in LoginAsync, only after a
        // successful read.
        using var response = await SendAsync(HttpMethod.Post, "/auth/login/google/desktop",
            new
            {
                code,
                code_verifier = codeVerifier,
                redirect_uri = redirectUri,
                force,
            }, authenticated: false, ct: ct).ConfigureAwait(false);
        var login = await ReadAsync<LoginResponse>(response, ct).ConfigureAwait(false);
        _context.Token = login.Token;
        return login;
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // The token is cleared only after the POST succeeds. If SendAsync throws, the method exits
        // before the next line and the context keeps its token.
        using var response = await SendAsync(HttpMethod.Post, "/auth/logout", ct: ct).ConfigureAwait(false);
        _context.Token = null;
    }

    /// <summary>GET /api/v1/auth/heartbeat.</summary>
    public async Task HeartbeatAsync(CancellationToken ct = default)
    {
        // Nothing is read from the body; the call only checks for a success status. Because it is
        // authenticated, a 401 with the current token raises the session-revoked event through
        // SendAsync before the exception propagates.
        using var response = await SendAsync(HttpMethod.Get, "/auth/heartbeat", ct: ct).ConfigureAwait(false);
    }

    public async Task<ApiUser> MeAsync(CancellationToken ct = default)
    {
        // The user is deserialized from the root object with ReadAsync, with no data unwrapping.
        using var response = await SendAsync(HttpMethod.Get, "/auth/me", ct: ct).ConfigureAwait(false);
        return await ReadAsync<ApiUser>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/pos/terminals/{id}/enroll. Stores the returned terminal
    /// token on the context.</summary>
    public async Task<EnrollResponse> EnrollTerminalAsync(string terminalId, CancellationToken ct = default)
    {
        // The terminal token goes to TerminalToken, not Token, so the signed-in user's session is
        // untouched. PinLoginAsync later reads it as its only credential.
        using var response = await SendAsync(HttpMethod.Post, $"/pos/terminals/{terminalId}/enroll",
            ct: ct).ConfigureAwait(false);
        var result = await ReadAsync<EnrollResponse>(response, ct).ConfigureAwait(false);
        _context.TerminalToken = result.Token;
        return result;
    }

    /// <summary>POST /api/v1/pos/device/enroll — device-identity enrollment. Stores
    /// the returned terminal token on the context.</summary>
    public async Task<EnrollDeviceResponse> EnrollDeviceAsync(string deviceId, string deviceName,
        CancellationToken ct = default)
    {
        // Works like EnrollTerminalAsync but is keyed by device identity. The request itself
        // carries the user's session token, and its result overwrites any TerminalToken already
        // stored.
        using var response = await SendAsync(HttpMethod.Post, "/pos/device/enroll",
            new { device_id = deviceId, device_name = deviceName }, ct: ct).ConfigureAwait(false);
        var result = await ReadAsync<EnrollDeviceResponse>(response, ct).ConfigureAwait(false);
        _context.TerminalToken = result.Token;
        return result;
    }

    /// <summary>
    /// POST /api/v1/pos/pin-login. Authorized with the terminal's enrolled token,
    /// so the till must be enrolled first (see <see cref="EnrollTerminalAsync"/>).
    /// </summary>
    public async Task<LoginResponse> PinLoginAsync(string? email, string pin,
        CancellationToken ct = default)
    {
        // Fails before any network call when no terminal token is stored, because the PIN request
        // has no other credential to carry.
        if (string.IsNullOrEmpty(_context.TerminalToken))
        {
            throw new InvalidOperationException(
                "This till is not enrolled. Sign in with a password and enroll it first.");
        }

        // authenticated: false stops SendAsync from attaching the user token and leaves sentToken
        // null, so a 401 here never raises the revoke event. The configure callback runs after
        // SendAsync's own header setup and sets the terminal token as the bearer, so that is the
        // only Authorization header sent.
        using var response = await SendAsync(HttpMethod.Post, "/pos/pin-login",
            new { email, pin },
            authenticated: false,
            configure: req => req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _context.TerminalToken),
            ct: ct).ConfigureAwait(false);
        var login = await ReadAsync<LoginResponse>(response, ct).ConfigureAwait(false);
        // The returned token becomes the session token and IsPinSession marks it. Later calls then
        // authenticate as the PIN user, and PinLogoutAsync knows which state to clear.
        _context.Token = login.Token;
        _context.IsPinSession = true;
        return login;
    }

    /// <summary>POST /api/v1/pos/pin-logout — revoke the PIN session.</summary>
    public async Task PinLogoutAsync(CancellationToken ct = default)
    {
        // The token and the PIN flag are both reset only after the POST succeeds. A failure throws
        // first and leaves the PIN session in place on the context.
        using var response = await SendAsync(HttpMethod.Post, "/pos/pin-logout", ct: ct).ConfigureAwait(false);
        _context.Token = null;
        _context.IsPinSession = false;
    }

    // --- pos ------------------------------------------------------------

    /// <summary>GET /api/v1/pos/products.</summary>
    public async Task<Paginated<PosProduct>> GetPosProductsAsync(string? search = null, int perPage = 40,
        int page = 1, CancellationToken ct = default)
    {
        // The paging parameters always come first, and search is added only when it is non-blank.
        // For a search of "a b" with the defaults, the query is per_page=40&page=1&search=a%20b.
        var query = new List<string> { $"per_page={perPage}", $"page={page}" };
        if (!string.IsNullOrWhiteSpace(search))
        {
            query.Add($"search={Uri.EscapeDataString(search)}");
        }

        using var response = await SendAsync(HttpMethod.Get, $"/pos/products?{string.Join('&', query)}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Paginated<PosProduct>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// GET /api/v1/pos/products/sync: the incremental catalog pull.
    /// <paramref name="since"/> blank means a full seed.
    /// </summary>
    public async Task<CatalogSyncPage> GetCatalogSyncPageAsync(string? since, int page = 1,
        int perPage = 100, CancellationToken ct = default)
    {
        // A null or blank since leaves the parameter out, which the summary treats as a full seed.
        // Otherwise the watermark is escaped, so characters such as ':' and '+' in it arrive
        // intact as %3A and %2B.
        var query = new List<string> { $"per_page={perPage}", $"page={page}" };
        if (!string.IsNullOrWhiteSpace(since))
        {
            query.Add($"since={Uri.EscapeDataString(since)}");
        }

        using var response = await SendAsync(HttpMethod.Get, $"/pos/products/sync?{string.Join('&', query)}",
            ct: ct).ConfigureAwait(false);
        return await ReadAsync<CatalogSyncPage>(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// GET /api/v1/pos/products/sync with <c>ids[]</c>: targeted fetch of
    /// specific sellable units.
    /// </summary>
    public async Task<CatalogSyncPage> GetCatalogByIdsAsync(IReadOnlyCollection<string> ids,
        CancellationToken ct = default)
    {
        // Each id becomes its own ids[]= pair, with the brackets left literal and the id escaped;
        // ids x and y give ids[]=x&ids[]=y. An empty collection leaves the query empty, so the
        // path ends in a bare '?'.
        var query = string.Join('&', ids.Select(id => $"ids[]={Uri.EscapeDataString(id)}"));
        using var response = await SendAsync(HttpMethod.Get, $"/pos/products/sync?{query}",
            ct: ct).ConfigureAwait(false);
        return await ReadAsync<CatalogSyncPage>(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// POST /api/v1/pos/products/{productId}/batches: resolve lot/expiry to a batch.
    /// </summary>
    public async Task<ResolveBatchResponse> ResolveProductBatchAsync(string productId,
        string? variantId, string? lotNumber, DateTime? expiryDate, CancellationToken ct = default)
    {
        // The expiry is formatted as yyyy-MM-dd with the invariant culture, so the digits and
        // calendar do not follow the machine's locale. A null expiry stays null instead of being
        // formatted, and a null variant or lot passes through as null too.
        var payload = new
        {
            variant_id = variantId,
            lot_number = lotNumber,
            expiry_date = expiryDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        };
        using var response = await SendAsync(HttpMethod.Post, $"/pos/products/{productId}/batches",
            payload, ct: ct).ConfigureAwait(false);
        return await ReadAsync<ResolveBatchResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/pos/price-snapshot (unwrapped from "data" when present).</summary>
    public async Task<PriceSnapshot> GetPriceSnapshotAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/pos/price-snapshot", ct: ct).ConfigureAwait(false);
        // ReadUnwrappedAsync accepts the snapshot either wrapped as a data property or as the root
        // object itself.
        return await ReadUnwrappedAsync<PriceSnapshot>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/discount-types/for-module/pos.</summary>
    public async Task<List<PosDiscountType>> GetPosDiscountTypesAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/discount-types/for-module/pos", ct: ct)
            .ConfigureAwait(false);
        // The collection wrapper is deserialized and only its Data list is returned, so any other
        // fields in the response are dropped here.
        var page = await ReadAsync<DiscountTypeCollection>(response, ct).ConfigureAwait(false);
        return page.Data;
    }

    /// <summary>Delta pull behind the offline discount catalog.
    /// <paramref name="since"/> is the watermark from the previous pull.</summary>
    public async Task<DiscountTypeSyncResponse> GetDiscountTypesSyncAsync(string since,
        CancellationToken ct = default)
    {
        // since has no null check, and Uri.EscapeDataString throws ArgumentNullException on null,
        // so callers must pass a watermark string. The path is the same as
        // GetPosDiscountTypesAsync, but with since added and a different response type.
        var query = $"since={Uri.EscapeDataString(since)}";
        using var response = await SendAsync(HttpMethod.Get, $"/discount-types/for-module/pos?{query}",
            ct: ct).ConfigureAwait(false);
        return await ReadAsync<DiscountTypeSyncResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/pos/validate-manager-pin.</summary>
    public async Task<ValidateManagerPinResponse> ValidateManagerPinAsync(string pin,
        CancellationToken ct = default)
    {
        // The PIN travels in the body while the request carries the context's current session
        // token, like any authenticated call.
        using var response = await SendAsync(HttpMethod.Post, "/pos/validate-manager-pin",
            new { pin }, ct: ct).ConfigureAwait(false);
        return await ReadAsync<ValidateManagerPinResponse>(response, ct).ConfigureAwait(false);
    }

    public async Task<Paginated<PosTerminal>> GetTerminalsAsync(CancellationToken ct = default)
    {
        // The page size is fixed at 100 and no page parameter is sent, so a single page of
        // terminals is requested.
        using var response = await SendAsync(HttpMethod.Get, "/pos/terminals?per_page=100", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Paginated<PosTerminal>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/admin/branches — active branches for the login-time branch picker.</summary>
    public async Task<Paginated<ApiBranch>> GetBranchesAsync(CancellationToken ct = default)
    {
        // The flags are fixed: per_page=100 and is_active=1. Unlike ListBranchesAsync, this sends
        // the active flag as 1 and reads the lighter ApiBranch rows.
        using var response = await SendAsync(HttpMethod.Get, "/admin/branches?per_page=100&is_active=1", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Paginated<ApiBranch>>(response, ct).ConfigureAwait(false);
    }

    // --- branches management (/admin/branches) --------------------------

    /// <summary>GET /api/v1/admin/branches — full management listing.</summary>
    public async Task<Paginated<Branch>> ListBranchesAsync(string? search = null, bool? isActive = null,
        int page = 1, int perPage = 15, CancellationToken ct = default)
    {
        // Filters are appended only when set. A blank search is dropped. A null isActive sends
        // nothing, while true and false send the literal words true and false rather than 1 and 0.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search)) query += "&search=" + Uri.EscapeDataString(search);
        if (isActive is not null) query += "&is_active=" + (isActive.Value ? "true" : "false");
        using var response = await SendAsync(HttpMethod.Get, $"/admin/branches?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Paginated<Branch>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/admin/branches/{id} — wrapped under "data".</summary>
    public async Task<Branch> GetBranchAsync(string id, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, $"/admin/branches/{id}", ct: ct).ConfigureAwait(false);
        // ReadNestedAsync requires a data property. A body without one throws the API exception
        // with the message Response missing 'data'.
        return await ReadNestedAsync<Branch>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/admin/branches — create.</summary>
    public async Task<Branch> CreateBranchAsync(UpsertBranchRequest payload, CancellationToken ct = default)
    {
        // The created branch is read from data, the same as the single-branch GET, so both calls
        // return the same Branch shape.
        using var response = await SendAsync(HttpMethod.Post, "/admin/branches", payload, ct: ct).ConfigureAwait(false);
        return await ReadNestedAsync<Branch>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>PUT /api/v1/admin/branches/{id}.</summary>
    public async Task<Branch> UpdateBranchAsync(string id, UpsertBranchRequest payload, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Put, $"/admin/branches/{id}", payload, ct: ct)
            .ConfigureAwait(false);
        return await ReadNestedAsync<Branch>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>DELETE /api/v1/admin/branches/{id}.</summary>
    public async Task DeleteBranchAsync(string id, CancellationToken ct = default)
    {
        // No body is read. Success is only the status check inside SendAsync, and a failure
        // surfaces as the thrown API exception.
        using var response = await SendAsync(HttpMethod.Delete, $"/admin/branches/{id}", ct: ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/pos/sessions. <paramref name="status"/> is "active",
    /// "closed", or null for all.</summary>
    public async Task<Paginated<PosSession>> GetSessionsAsync(string? status = null,
        CancellationToken ct = default)
    {
        // Only null omits the filter. An empty string is not null, so it still yields ?status=
        // with an empty value, whereas ListPosSessionsAsync tests IsNullOrEmpty instead.
        var query = status is null ? "" : $"?status={Uri.EscapeDataString(status)}";
        using var response = await SendAsync(HttpMethod.Get, $"/pos/sessions{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<Paginated<PosSession>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/pos/sessions/open.</summary>
    public async Task<PosSession> OpenSessionAsync(string terminalId, decimal openingCash,
        CancellationToken ct = default)
    {
        // The opening cash is a decimal, so it is serialized as an exact JSON number rather than a
        // binary floating-point value.
        using var response = await SendAsync(HttpMethod.Post, "/pos/sessions/open",
            new { terminal_id = terminalId, opening_cash = openingCash }, ct: ct).ConfigureAwait(false);
        return await ReadAsync<PosSession>(response, ct).ConfigureAwait(false);
    }

    /// <summary>PATCH /api/v1/pos/sessions/{id}/close.</summary>
    public async Task<CloseSessionResponse> CloseSessionAsync(string sessionId, decimal closingCash,
        string? notes = null, CancellationToken ct = default)
    {
        // notes is included in the body even when it is null, alongside the closing cash amount.
        using var response = await SendAsync(HttpMethod.Patch, $"/pos/sessions/{sessionId}/close",
            new { closing_cash = closingCash, notes }, ct: ct).ConfigureAwait(false);
        return await ReadAsync<CloseSessionResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>Branch currently selected on the context.</summary>
    public string? CurrentBranchId => _context.BranchId;

    /// <summary>GET /api/v1/pos/sessions — {data,meta}. status is "active"/"closed";
    /// empty string means All.</summary>
    public async Task<Paginated<PosSessionRow>> ListPosSessionsAsync(string? status,
        int page, int perPage, CancellationToken ct = default)
    {
        // Here both null and empty mean all statuses, because the filter is guarded with
        // IsNullOrEmpty. page and perPage have no defaults and are always sent.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrEmpty(status))
        {
            query += "&status=" + Uri.EscapeDataString(status);
        }

        using var response = await SendAsync(HttpMethod.Get, $"/pos/sessions?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Paginated<PosSessionRow>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/pos/sessions/{id}/summary.</summary>
    public async Task<PosSessionSummary> GetPosSessionSummaryAsync(string id, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, $"/pos/sessions/{id}/summary", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<PosSessionSummary>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/pos/terminals — {data,meta}.</summary>
    public async Task<Paginated<PosTerminalRow>> ListPosTerminalsAsync(int page, int perPage,
        CancellationToken ct = default)
    {
        // Page and page size are both required arguments and go straight into the query without
        // defaults.
        using var response = await SendAsync(HttpMethod.Get,
            $"/pos/terminals?page={page}&per_page={perPage}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<Paginated<PosTerminalRow>>(response, ct).ConfigureAwait(false);
    }

    public async Task CreatePosTerminalAsync(UpsertPosTerminalRequest payload,
        CancellationToken ct = default)
    {
        // The response body is ignored. The using only disposes the response once SendAsync has
        // confirmed a success status.
        using var response = await SendAsync(HttpMethod.Post, "/pos/terminals", payload, ct: ct)
            .ConfigureAwait(false);
    }

    public async Task UpdatePosTerminalAsync(string id, UpsertPosTerminalRequest payload,
        CancellationToken ct = default)
    {
        // Update is a PUT with the full payload; like create, it reads nothing back and relies on
        // the status check alone.
        using var response = await SendAsync(HttpMethod.Put, $"/pos/terminals/{id}", payload, ct: ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// DELETE /api/v1/pos/terminals/{id}.
    /// </summary>
    public async Task DeletePosTerminalAsync(string id, CancellationToken ct = default)
    {
        // Deletion reports success only through the status check; a failing status throws the API
        // exception built from the error body.
        using var response = await SendAsync(HttpMethod.Delete, $"/pos/terminals/{id}", ct: ct)
            .ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/inventory/warehouses for one branch; any failure yields
    /// an empty list.</summary>
    public async Task<List<WarehouseRow>> ListBranchWarehousesAsync(string? branchId,
        CancellationToken ct = default)
    {
        // The whole call is wrapped, so any exception returns an empty list. That includes a null
        // branchId, which makes Uri.EscapeDataString throw, and cancellation through ct, which is
        // caught like any other failure.
        try
        {
            // active_only=true and per_page=200 are fixed, so a single page of up to 200 active
            // warehouses for the branch is requested.
            using var response = await SendAsync(HttpMethod.Get,
                $"/inventory/warehouses?per_page=200&active_only=true&branch_id={Uri.EscapeDataString(branchId!)}", ct: ct)
                .ConfigureAwait(false);
            var page = await ReadAsync<Paginated<WarehouseRow>>(response, ct).ConfigureAwait(false);
            return page.Data;
        }
        catch (Exception)
        {
            return new List<WarehouseRow>();
        }
    }

    /// <summary>
    /// POST /api/v1/pos/transactions, with an Idempotency-Key so a retried tap
    /// can't double-post.
    /// </summary>
    public async Task<PosTransaction> CreateTransactionAsync(CreateTransactionRequest payload,
        string idempotencyKey, CancellationToken ct = default)
    {
        // The Idempotency-Key header is added in the configure callback, after the JSON body and
        // auth headers are set. Callers reuse the same key when retrying one sale, so the server
        // can recognize the repeat.
        using var response = await SendAsync(HttpMethod.Post, "/pos/transactions", payload,
            configure: req => req.Headers.Add("Idempotency-Key", idempotencyKey), ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<PosTransaction>(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Global search across products, customers, and POS receipts.
    /// </summary>
    public async Task<GlobalSearchResponse> GlobalSearchAsync(string q, string? type = null,
        CancellationToken ct = default)
    {
        // q is always sent, even when empty, and is escaped. type is appended only when it is
        // non-blank.
        var query = "q=" + Uri.EscapeDataString(q);
        if (!string.IsNullOrWhiteSpace(type))
        {
            query += "&type=" + type;
        }

        using var response = await SendAsync(HttpMethod.Get, $"/search?{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<GlobalSearchResponse>(response, ct).ConfigureAwait(false);
    }

    public async Task<Paginated<Customer>> SearchCustomersAsync(string? search = null, int perPage = 20,
        CancellationToken ct = default)
    {
        // No page parameter is sent, only per_page and an optional escaped search, so one page of
        // up to perPage customers is requested.
        var query = $"per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search))
        {
            query += "&search=" + Uri.EscapeDataString(search);
        }

        using var response = await SendAsync(HttpMethod.Get, $"/customers?{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<Paginated<Customer>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/customers.</summary>
    public async Task<Customer> CreateCustomerAsync(CreateCustomerRequest payload,
        CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "/customers", payload, ct: ct).ConfigureAwait(false);
        return await ReadAsync<Customer>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/customers — filtered, sorted, paginated list; pass
    /// null/blank to skip a filter.</summary>
    public async Task<CustomerListResponse> ListCustomersAsync(string? search = null, int page = 1,
        int perPage = 15, string? type = null, bool? isActive = null, bool transactable = false,
        string? status = null, string? sortBy = null, string? sortDir = null,
        CancellationToken ct = default)
    {
        // Every filter after paging is optional and appended in a fixed order. isActive sends 1 or
        // 0, transactable is sent only when true, and the sort fields pass through escaped. For
        // example, search "ann" with isActive false gives
        // page=1&per_page=15&search=ann&is_active=0.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search))
        {
            query += "&search=" + Uri.EscapeDataString(search);
        }

        if (!string.IsNullOrWhiteSpace(type))
        {
            query += "&type=" + Uri.EscapeDataString(type);
        }
        if (isActive is not null)
        {
            query += $"&is_active={(isActive == true ? 1 : 0)}";
        }
        if (transactable)
        {
            query += "&transactable=1";
        }
        if (!string.IsNullOrWhiteSpace(status))
        {
            query += "&status=" + Uri.EscapeDataString(status);
        }
        if (!string.IsNullOrWhiteSpace(sortBy))
        {
            query += "&sort_by=" + Uri.EscapeDataString(sortBy);
        }
        if (!string.IsNullOrWhiteSpace(sortDir))
        {
            query += "&sort_dir=" + Uri.EscapeDataString(sortDir);
        }

        using var response = await SendAsync(HttpMethod.Get, $"/customers?{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<CustomerListResponse>(response, ct).ConfigureAwait(false);
    }

    // --- reports / dashboard -------------------------------------------

    /// <summary>GET /api/v1/dashboard — KPI snapshot.</summary>
    public async Task<DashboardResponse> GetDashboardAsync(string period = "30d", string? branchId = null,
        CancellationToken ct = default)
    {
        // period defaults to 30d and is always sent. branchId is added only when non-blank, and
        // the context's X-Branch-Id header is sent by SendAsync either way.
        var query = "period=" + Uri.EscapeDataString(period);
        if (!string.IsNullOrWhiteSpace(branchId))
        {
            query += "&branch_id=" + Uri.EscapeDataString(branchId);
        }

        using var response = await SendAsync(HttpMethod.Get, $"/dashboard?{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<DashboardResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/reports/sales/transactions — the Sales-screen feed,
    /// optionally filtered by <paramref name="source"/> and <paramref name="voided"/>.</summary>
    public async Task<SalesTransactionListResponse> ListSalesTransactionsAsync(string from, string to,
        string? search = null, string? source = null, string? voided = null, int page = 1, int perPage = 15,
        CancellationToken ct = default)
    {
        // from and to are required and always escaped into the query together with paging. search,
        // source and voided are added only when non-blank. voided is a string, so the caller
        // chooses its literal value.
        var query = $"from={Uri.EscapeDataString(from)}&to={Uri.EscapeDataString(to)}&page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search))
        {
            query += "&search=" + Uri.EscapeDataString(search);
        }

        if (!string.IsNullOrWhiteSpace(source))
        {
            query += "&source=" + Uri.EscapeDataString(source);
        }

        if (!string.IsNullOrWhiteSpace(voided))
        {
            query += "&voided=" + Uri.EscapeDataString(voided);
        }

        using var response = await SendAsync(HttpMethod.Get, $"/reports/sales/transactions?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<SalesTransactionListResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/reports/sales/ar-payments — the Sales screen's AR
    /// Payments tab.</summary>
    public async Task<SalesArPaymentListResponse> ListArPaymentsAsync(string from, string to,
        string? search = null, int page = 1, int perPage = 15, CancellationToken ct = default)
    {
        // Uses the same range-and-paging query as the transactions feed, with search as the only
        // extra filter.
        var query = $"from={Uri.EscapeDataString(from)}&to={Uri.EscapeDataString(to)}&page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search))
        {
            query += "&search=" + Uri.EscapeDataString(search);
        }

        using var response = await SendAsync(HttpMethod.Get, $"/reports/sales/ar-payments?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<SalesArPaymentListResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/reports/sales — range summary cards.</summary>
    public async Task<SalesReportResponse> GetSalesReportSummaryAsync(string from, string to,
        CancellationToken ct = default)
    {
        // No paging here, only the escaped date range.
        var query = $"from={Uri.EscapeDataString(from)}&to={Uri.EscapeDataString(to)}";
        using var response = await SendAsync(HttpMethod.Get, $"/reports/sales?{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<SalesReportResponse>(response, ct).ConfigureAwait(false);
    }

    public async Task<List<SalesChartPoint>> GetSalesChartAsync(string from, string to, string groupBy = "daily",
        CancellationToken ct = default)
    {
        // groupBy defaults to daily and is sent escaped. The body is expected to be a bare JSON
        // array, which ReadAsync deserializes straight into the list.
        var query = $"from={Uri.EscapeDataString(from)}&to={Uri.EscapeDataString(to)}&group_by={Uri.EscapeDataString(groupBy)}";
        using var response = await SendAsync(HttpMethod.Get, $"/reports/sales/chart?{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<List<SalesChartPoint>>(response, ct).ConfigureAwait(false);
    }

    public async Task<SalesPaymentMethodsResponse> GetSalesPaymentMethodsAsync(string from, string to,
        CancellationToken ct = default)
    {
        var query = $"from={Uri.EscapeDataString(from)}&to={Uri.EscapeDataString(to)}";
        // Uses the same range-only query as the summary cards.
        using var response = await SendAsync(HttpMethod.Get, $"/reports/sales/payment-methods?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<SalesPaymentMethodsResponse>(response, ct).ConfigureAwait(false);
    }

    public async Task<SalesPrintData> GetSalesPrintDataAsync(string from, string to, CancellationToken ct = default)
    {
        // Print data shares the range-only query and deserializes the root with ReadAsync.
        var query = $"from={Uri.EscapeDataString(from)}&to={Uri.EscapeDataString(to)}";
        using var response = await SendAsync(HttpMethod.Get, $"/reports/sales/print-data?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<SalesPrintData>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/reports/expenses/summary — KPI cards for the Expense Transactions screen.</summary>
    public async Task<ExpenseReportSummary> GetExpenseReportSummaryAsync(string from, string to,
        string? status = null, string? categoryId = null, string? search = null, CancellationToken ct = default)
    {
        // The optional filters are appended in the order status, category, search, each only when
        // non-blank.
        var query = $"from={Uri.EscapeDataString(from)}&to={Uri.EscapeDataString(to)}";
        if (!string.IsNullOrWhiteSpace(status)) query += "&status=" + Uri.EscapeDataString(status);
        if (!string.IsNullOrWhiteSpace(categoryId)) query += "&category_id=" + Uri.EscapeDataString(categoryId);
        if (!string.IsNullOrWhiteSpace(search)) query += "&search=" + Uri.EscapeDataString(search);

        using var response = await SendAsync(HttpMethod.Get, $"/reports/expenses/summary?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<ExpenseReportSummary>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/reports/expenses/transactions — paginated expense receipts for the window.</summary>
    public async Task<ExpenseReportTransactionListResponse> ListExpenseReportTransactionsAsync(string from,
        string to, string? search = null, string? status = null, string? categoryId = null, int page = 1,
        int perPage = 25, CancellationToken ct = default)
    {
        // Paging defaults to page 1 of 25, and the three optional filters follow the escaped
        // range.
        var query = $"from={Uri.EscapeDataString(from)}&to={Uri.EscapeDataString(to)}&page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search)) query += "&search=" + Uri.EscapeDataString(search);
        if (!string.IsNullOrWhiteSpace(status)) query += "&status=" + Uri.EscapeDataString(status);
        if (!string.IsNullOrWhiteSpace(categoryId)) query += "&category_id=" + Uri.EscapeDataString(categoryId);

        using var response = await SendAsync(HttpMethod.Get, $"/reports/expenses/transactions?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<ExpenseReportTransactionListResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/reports/discounts — the Discount Transactions screen feed.</summary>
    public async Task<DiscountReportResponse> GetDiscountReportAsync(string from, string to,
        string? discountTypeId = null, string? source = null, string? search = null, int page = 1,
        int perPage = 25, CancellationToken ct = default)
    {
        // discountTypeId, source and search each appear only when non-blank. Paging defaults to
        // page 1 of 25.
        var query = $"from={Uri.EscapeDataString(from)}&to={Uri.EscapeDataString(to)}&page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(discountTypeId)) query += "&discount_type_id=" + Uri.EscapeDataString(discountTypeId);
        if (!string.IsNullOrWhiteSpace(source)) query += "&source=" + Uri.EscapeDataString(source);
        if (!string.IsNullOrWhiteSpace(search)) query += "&search=" + Uri.EscapeDataString(search);

        using var response = await SendAsync(HttpMethod.Get, $"/reports/discounts?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<DiscountReportResponse>(response, ct).ConfigureAwait(false);
    }

    // --- reports / inventory-dependent ----------------------------------

    /// <summary>GET /api/v1/reports/inventory/summary — inventory report KPI strip.</summary>
    public async Task<InventoryReportSummary> GetInventoryReportSummaryAsync(CancellationToken ct = default)
    {
        // No parameters are sent; branch scoping, if any, comes only from the X-Branch-Id header
        // that SendAsync adds from the context.
        using var response = await SendAsync(HttpMethod.Get, "/reports/inventory/summary", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<InventoryReportSummary>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/reports/inventory/stock-levels.</summary>
    public async Task<InventoryStockListResponse> ListInventoryStockLevelsAsync(string? search = null,
        string? status = null, int page = 1, int perPage = 25, CancellationToken ct = default)
    {
        // search and status are each escaped and appended only when non-blank.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search)) query += "&search=" + Uri.EscapeDataString(search);
        if (!string.IsNullOrWhiteSpace(status)) query += "&status=" + Uri.EscapeDataString(status);

        using var response = await SendAsync(HttpMethod.Get, $"/reports/inventory/stock-levels?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<InventoryStockListResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/inventory. <paramref name="warehouseId"/>/<paramref name="categoryId"/>
    /// null means "any"; <paramref name="activityFrom"/>/<paramref name="activityTo"/>
    /// null means no recent-activity filter.</summary>
    public async Task<Paginated<InventoryRow>> ListInventoryAsync(string? search = null, string? warehouseId = null,
        string? categoryId = null, bool lowStock = false, string? activityFrom = null, string? activityTo = null,
        int page = 1, int perPage = 25, bool outOfStock = false, CancellationToken ct = default)
    {
        // Filters are appended in a fixed order, starting with out_of_stock. Both booleans are
        // sent as =1 only when true and never as =0. The two activity bounds are independent, so
        // either can be sent alone.
        var query = $"page={page}&per_page={perPage}";
        if (outOfStock)
        {
            query += "&out_of_stock=1";
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            query += "&search=" + Uri.EscapeDataString(search);
        }

        if (!string.IsNullOrWhiteSpace(warehouseId))
        {
            query += "&warehouse_id=" + Uri.EscapeDataString(warehouseId);
        }

        if (!string.IsNullOrWhiteSpace(categoryId))
        {
            query += "&category_id=" + Uri.EscapeDataString(categoryId);
        }

        if (lowStock)
        {
            query += "&low_stock=1";
        }

        if (!string.IsNullOrWhiteSpace(activityFrom))
        {
            query += "&activity_from=" + Uri.EscapeDataString(activityFrom);
        }

        if (!string.IsNullOrWhiteSpace(activityTo))
        {
            query += "&activity_to=" + Uri.EscapeDataString(activityTo);
        }

        using var response = await SendAsync(HttpMethod.Get, $"/inventory?{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<Paginated<InventoryRow>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/inventory/low-stock.</summary>
    public async Task<LowStockResponse> GetLowStockCountAsync(CancellationToken ct = default)
    {
        // The low-stock figure comes from the deserialized body; no parameters are sent.
        using var response = await SendAsync(HttpMethod.Get, "/inventory/low-stock", ct: ct).ConfigureAwait(false);
        return await ReadAsync<LowStockResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/inventory/warehouses. Feeds the Inventory screen's
    /// warehouse filter; any failure yields an empty list.</summary>
    public async Task<List<WarehouseRow>> ListWarehousesAsync(bool activeOnly = true,
        CancellationToken ct = default)
    {
        // Every exception, including a failed status or cancellation, returns an empty list
        // instead of propagating.
        try
        {
            // When activeOnly is false, active_only is left out entirely rather than sent as
            // false. per_page=200 is fixed.
            var query = $"per_page=200" + (activeOnly ? "&active_only=true" : "");
            using var response = await SendAsync(HttpMethod.Get, $"/inventory/warehouses?{query}", ct: ct)
                .ConfigureAwait(false);
            var page = await ReadAsync<Paginated<WarehouseRow>>(response, ct).ConfigureAwait(false);
            return page.Data;
        }
        catch (Exception)
        {
            return new List<WarehouseRow>();
        }
    }

    /// <summary>GET /api/v1/inventory/batches/for-adjustment — batches for the
    /// adjust modal's batch picker.</summary>
    public async Task<BatchesForAdjustmentResponse> GetBatchesForAdjustmentAsync(string productId,
        string warehouseId, string? variantId = null, CancellationToken ct = default)
    {
        // The product and warehouse are required and escaped. The variant is appended only when
        // non-blank, so products without variants query without it.
        var query = $"product_id={Uri.EscapeDataString(productId)}&warehouse_id={Uri.EscapeDataString(warehouseId)}";
        if (!string.IsNullOrWhiteSpace(variantId)) query += $"&variant_id={Uri.EscapeDataString(variantId)}";
        using var response = await SendAsync(HttpMethod.Get, $"/inventory/batches/for-adjustment?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<BatchesForAdjustmentResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/inventory/adjustments.</summary>
    public async Task AdjustStockAsync(StockAdjustRequest payload, CancellationToken ct = default)
    {
        // The response body is ignored; only a non-success status matters, and that throws.
        using var response = await SendAsync(HttpMethod.Post, "/inventory/adjustments", payload, ct: ct)
            .ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/inventory/adjustments (Adjustment Transactions screen).</summary>
    public async Task<Paginated<StockAdjustment>> ListStockAdjustmentsAsync(string? status = null, int page = 1,
        int perPage = 20, CancellationToken ct = default)
    {
        // The status filter is optional and escaped; paging defaults to page 1 of 20.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(status)) query += $"&status={Uri.EscapeDataString(status)}";
        using var response = await SendAsync(HttpMethod.Get, $"/inventory/adjustments?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Paginated<StockAdjustment>>(response, ct).ConfigureAwait(false);
    }

    public async Task ApproveAdjustmentAsync(string id, string? reviewNotes = null,
        CancellationToken ct = default)
    {
        // Blank or whitespace notes become null, so the body carries a null ReviewNotes rather
        // than an empty string. RejectAdjustmentAsync passes its notes as given.
        var body = new AdjustmentReviewRequest
        {
            ReviewNotes = string.IsNullOrWhiteSpace(reviewNotes) ? null : reviewNotes,
        };
        using var response = await SendAsync(HttpMethod.Patch, $"/inventory/adjustments/{id}/approve",
            body, ct: ct).ConfigureAwait(false);
    }

    public async Task RejectAdjustmentAsync(string id, string reviewNotes,
        CancellationToken ct = default)
    {
        // The notes are sent exactly as passed, with no blank-to-null conversion, in the same
        // request shape that approval uses.
        var body = new AdjustmentReviewRequest { ReviewNotes = reviewNotes };
        using var response = await SendAsync(HttpMethod.Patch, $"/inventory/adjustments/{id}/reject",
            body, ct: ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/inventory/movements (Stock Movements screen).</summary>
    public async Task<Paginated<StockMovement>> ListStockMovementsAsync(string? type = null,
        string? productId = null, string? warehouseId = null, string? lotNumber = null, string? from = null,
        string? to = null, int page = 1, int perPage = 25, CancellationToken ct = default)
    {
        // Each filter is escaped and appended only when non-blank. With no filters, the query is
        // just page=1&per_page=25.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(type)) query += $"&type={Uri.EscapeDataString(type)}";
        if (!string.IsNullOrWhiteSpace(productId)) query += $"&product_id={Uri.EscapeDataString(productId)}";
        if (!string.IsNullOrWhiteSpace(warehouseId)) query += $"&warehouse_id={Uri.EscapeDataString(warehouseId)}";
        if (!string.IsNullOrWhiteSpace(lotNumber)) query += $"&lot_number={Uri.EscapeDataString(lotNumber)}";
        if (!string.IsNullOrWhiteSpace(from)) query += $"&from={Uri.EscapeDataString(from)}";
        if (!string.IsNullOrWhiteSpace(to)) query += $"&to={Uri.EscapeDataString(to)}";
        using var response = await SendAsync(HttpMethod.Get, $"/inventory/movements?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Paginated<StockMovement>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/inventory/expiry. <paramref name="urgency"/> blank = all.</summary>
    public async Task<ExpiryListResponse> ListExpiryBatchesAsync(string? urgency = null,
        string? warehouseId = null, string? productId = null, string? search = null, int page = 1,
        int perPage = 50, CancellationToken ct = default)
    {
        // A blank urgency omits the filter, which the summary treats as all urgencies. The other
        // filters follow the same non-blank rule.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(urgency)) query += $"&urgency={Uri.EscapeDataString(urgency)}";
        if (!string.IsNullOrWhiteSpace(warehouseId)) query += $"&warehouse_id={Uri.EscapeDataString(warehouseId)}";
        if (!string.IsNullOrWhiteSpace(productId)) query += $"&product_id={Uri.EscapeDataString(productId)}";
        if (!string.IsNullOrWhiteSpace(search)) query += $"&search={Uri.EscapeDataString(search)}";
        using var response = await SendAsync(HttpMethod.Get, $"/inventory/expiry?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<ExpiryListResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/inventory/disposals (Disposal Records screen).</summary>
    public async Task<Paginated<DisposalRecord>> ListDisposalsAsync(string? status = null,
        string? reason = null, string? productId = null, string? warehouseId = null, int page = 1,
        int perPage = 30, CancellationToken ct = default)
    {
        // status, reason, product and warehouse are each optional and appended only when
        // non-blank.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(status)) query += $"&status={Uri.EscapeDataString(status)}";
        if (!string.IsNullOrWhiteSpace(reason)) query += $"&reason={Uri.EscapeDataString(reason)}";
        if (!string.IsNullOrWhiteSpace(productId)) query += $"&product_id={Uri.EscapeDataString(productId)}";
        if (!string.IsNullOrWhiteSpace(warehouseId)) query += $"&warehouse_id={Uri.EscapeDataString(warehouseId)}";
        using var response = await SendAsync(HttpMethod.Get, $"/inventory/disposals?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Paginated<DisposalRecord>>(response, ct).ConfigureAwait(false);
    }

    public async Task DisposeBatchAsync(string batchId, DisposeBatchRequest payload,
        CancellationToken ct = default)
    {
        // The batch id goes in the path and the disposal details in the payload. No result is
        // read.
        using var response = await SendAsync(HttpMethod.Post, $"/inventory/batches/{batchId}/dispose",
            payload, ct: ct).ConfigureAwait(false);
    }

    public async Task ApproveDisposalAsync(string batchId, string disposalId,
        string? reviewNotes = null, CancellationToken ct = default)
    {
        // Blank notes collapse to null, as in ApproveAdjustmentAsync. Both ids are needed because
        // the route nests the disposal under its batch.
        var body = new DisposalReviewRequest
        {
            ReviewNotes = string.IsNullOrWhiteSpace(reviewNotes) ? null : reviewNotes,
        };
        using var response = await SendAsync(HttpMethod.Patch,
            $"/inventory/batches/{batchId}/disposals/{disposalId}/approve", body, ct: ct).ConfigureAwait(false);
    }

    public async Task DeclineDisposalAsync(string batchId, string disposalId, string reason,
        CancellationToken ct = default)
    {
        // The reason is sent unmodified as DeclineReason; no blank check is done here.
        var body = new DisposalDeclineRequest { DeclineReason = reason };
        using var response = await SendAsync(HttpMethod.Patch,
            $"/inventory/batches/{batchId}/disposals/{disposalId}/decline", body, ct: ct).ConfigureAwait(false);
    }

    // --- approvals (consolidated pending-queue screen) -------------------

    /// <summary>GET /api/v1/approvals — the Approvals screen's combined feed.</summary>
    public async Task<ApprovalListResponse> GetApprovalsAsync(string? status = null, string? type = null,
        string? search = null, string? from = null, string? to = null, string? branchId = null,
        int page = 1, int perPage = 20, CancellationToken ct = default)
    {
        // Six optional filters, each escaped and added only when non-blank. branchId here is a
        // query parameter, separate from the X-Branch-Id header that SendAsync adds from the
        // context.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(status)) query += $"&status={Uri.EscapeDataString(status)}";
        if (!string.IsNullOrWhiteSpace(type)) query += $"&type={Uri.EscapeDataString(type)}";
        if (!string.IsNullOrWhiteSpace(search)) query += $"&search={Uri.EscapeDataString(search)}";
        if (!string.IsNullOrWhiteSpace(from)) query += $"&from={Uri.EscapeDataString(from)}";
        if (!string.IsNullOrWhiteSpace(to)) query += $"&to={Uri.EscapeDataString(to)}";
        if (!string.IsNullOrWhiteSpace(branchId)) query += $"&branch_id={Uri.EscapeDataString(branchId)}";

        using var response = await SendAsync(HttpMethod.Get, $"/approvals?{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<ApprovalListResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/approvals/counts — the Approvals tab's badge.</summary>
    public async Task<ApprovalCounts> GetApprovalCountsAsync(string? branchId = null,
        CancellationToken ct = default)
    {
        // The variable holds the whole path. With a branch it becomes
        // /approvals/counts?branch_id=<escaped id>; otherwise it stays as the bare path.
        var query = "/approvals/counts";
        if (!string.IsNullOrWhiteSpace(branchId)) query += $"?branch_id={Uri.EscapeDataString(branchId)}";
        using var response = await SendAsync(HttpMethod.Get, query, ct: ct).ConfigureAwait(false);
        return await ReadAsync<ApprovalCounts>(response, ct).ConfigureAwait(false);
    }

    /// <summary>Approve or reject one Approvals-panel row. Purchase orders go through
    /// the purchase-order status endpoint; every other type uses the row's own
    /// approve/reject URL with a per-type body.</summary>
    public async Task ReviewApprovalAsync(ApprovalItem item, bool approve, string? reason,
        CancellationToken ct = default)
    {
        // A blank reason becomes null, and a non-blank one is trimmed, so "  late " is sent as
        // "late". This note feeds both the purchase-order body and the per-type bodies.
        var note = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();

        // Purchase orders ignore the row URLs. Approve sends status approved, and reject sends
        // status cancelled with the trimmed reason, both as a PATCH to the purchase-order status
        // route.
        if (item.Type == "purchase_order")
        {
            object purchaseOrderBody = approve ? new { status = "approved" } : new { status = "cancelled", reason = note };
            using var purchaseOrderResponse = await SendAsync(HttpMethod.Patch,
                $"/pharmacy/purchase-orders/{item.Id}/status", purchaseOrderBody, ct: ct).ConfigureAwait(false);
            return;
        }

        // Every other type uses the URL the row supplies, which SendAsync appends to BaseUrl like
        // any literal path. A missing URL for the chosen action throws a 400-coded API exception
        // without sending anything.
        var url = approve ? item.ApproveUrl : item.RejectUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new SeldarixApiException(HttpStatusCode.BadRequest,
                "This request can't be reviewed here.", null, null);
        }

        // The body is chosen per type by the two helpers below. A null body makes SendAsync send
        // the PATCH with no content at all.
        var body = approve ? ApprovalApproveBody(item.Type, note) : ApprovalRejectBody(item.Type, note);
        using var response = await SendAsync(HttpMethod.Patch, url, body, ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Approve bodies are optional. The four listed types send review_notes only when a note
    /// exists; every other type sends no body. For example, stock_adjustment with the note ok gives
    /// a review_notes of ok, while an unlisted type with the same note gives null.
    /// </summary>
    private static object? ApprovalApproveBody(string type, string? note) => type switch
    {
        "stock_adjustment" or "disposal" or "expense" or "order_return" =>
            note is null ? null : new { review_notes = note },
        _ => null,
    };

    /// <summary>
    /// Reject bodies are always sent, but the field name depends on the type: stock_adjustment uses
    /// review_notes, disposal uses decline_reason, expense_void uses reason, and anything else,
    /// including expense and order_return, uses note. The value is null when no reason was given.
    /// </summary>
    private static object ApprovalRejectBody(string type, string? note) => type switch
    {
        "stock_adjustment" => new { review_notes = note },
        "disposal" => new { decline_reason = note },
        "expense_void" => new { reason = note },
        _ => new { note },
    };

    // --- goods receipts -------------------------------------------------

    /// <summary>GET /api/v1/inventory/goods-receipts.</summary>
    public async Task<Paginated<GoodsReceipt>> ListGoodsReceiptsAsync(string? search = null,
        string? status = null, int page = 1, int perPage = 20, CancellationToken ct = default)
    {
        // search and status are optional, each escaped and added only when non-blank; paging
        // defaults to page 1 of 20.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search)) query += $"&search={Uri.EscapeDataString(search)}";
        if (!string.IsNullOrWhiteSpace(status)) query += $"&status={Uri.EscapeDataString(status)}";
        using var response = await SendAsync(HttpMethod.Get, $"/inventory/goods-receipts?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Paginated<GoodsReceipt>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/inventory/goods-receipts/{id}.</summary>
    public async Task<GoodsReceipt> GetGoodsReceiptAsync(string id, CancellationToken ct = default)
    {
        // The single-receipt, create, update and confirm calls all use ReadUnwrappedAsync, so each
        // accepts the receipt at the root or under data.
        using var response = await SendAsync(HttpMethod.Get, $"/inventory/goods-receipts/{id}", ct: ct)
            .ConfigureAwait(false);
        return await ReadUnwrappedAsync<GoodsReceipt>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/inventory/goods-receipts — create a draft receipt.</summary>
    public async Task<GoodsReceipt> CreateGoodsReceiptAsync(UpsertGoodsReceiptRequest payload,
        CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "/inventory/goods-receipts", payload, ct: ct)
            .ConfigureAwait(false);
        return await ReadUnwrappedAsync<GoodsReceipt>(response, ct).ConfigureAwait(false);
    }

    /// <summary>PUT /api/v1/inventory/goods-receipts/{id} — edit a draft.</summary>
    public async Task<GoodsReceipt> UpdateGoodsReceiptAsync(string id,
        UpsertGoodsReceiptRequest payload, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Put, $"/inventory/goods-receipts/{id}", payload,
            ct: ct).ConfigureAwait(false);
        return await ReadUnwrappedAsync<GoodsReceipt>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/inventory/goods-receipts/{id}/confirm — post the receipt.</summary>
    public async Task<GoodsReceipt> ConfirmGoodsReceiptAsync(string id, CancellationToken ct = default)
    {
        // A POST with no body, so SendAsync sets no content. The receipt the server returns is
        // read back unwrapped.
        using var response = await SendAsync(HttpMethod.Post, $"/inventory/goods-receipts/{id}/confirm", ct: ct)
            .ConfigureAwait(false);
        return await ReadUnwrappedAsync<GoodsReceipt>(response, ct).ConfigureAwait(false);
    }

    /// <summary>DELETE /api/v1/inventory/goods-receipts/{id}.</summary>
    public async Task DeleteGoodsReceiptAsync(string id, CancellationToken ct = default)
    {
        // Success is judged only by the status code; the response is disposed without reading.
        using var response = await SendAsync(HttpMethod.Delete, $"/inventory/goods-receipts/{id}", ct: ct)
            .ConfigureAwait(false);
    }

    // --- near-expiry / reports + AR aging -------------------------------

    /// <summary>GET /api/v1/reports/inventory/near-expiry.</summary>
    public async Task<InventoryExpiryListResponse> ListInventoryNearExpiryAsync(int days = 30,
        int page = 1, int perPage = 25, CancellationToken ct = default)
    {
        // days defaults to 30 and is sent as a plain integer alongside paging.
        var query = $"days={days}&page={page}&per_page={perPage}";
        using var response = await SendAsync(HttpMethod.Get, $"/reports/inventory/near-expiry?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<InventoryExpiryListResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/reports/aging/summary.</summary>
    public async Task<AgingReportSummary> GetAgingReportSummaryAsync(CancellationToken ct = default)
    {
        // Reads the aging summary from the root of the body with no parameters.
        using var response = await SendAsync(HttpMethod.Get, "/reports/aging/summary", ct: ct).ConfigureAwait(false);
        return await ReadAsync<AgingReportSummary>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/reports/aging/invoices.</summary>
    public async Task<AgingInvoiceListResponse> ListAgingInvoicesAsync(string? search = null,
        string? bucket = null, int page = 1, int perPage = 25, CancellationToken ct = default)
    {
        // bucket is passed as an escaped string when non-blank, without interpretation here.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search)) query += $"&search={Uri.EscapeDataString(search)}";
        if (!string.IsNullOrWhiteSpace(bucket)) query += $"&bucket={Uri.EscapeDataString(bucket)}";
        using var response = await SendAsync(HttpMethod.Get, $"/reports/aging/invoices?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<AgingInvoiceListResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/reports/customers/balances/summary — aggregate cards
    /// for the Customer Balances screen.</summary>
    public async Task<CustomerBalancesSummary> GetCustomerBalancesSummaryAsync(CancellationToken ct = default)
    {
        // No parameters are sent; the aggregate cards are deserialized from the root.
        using var response = await SendAsync(HttpMethod.Get, "/reports/customers/balances/summary", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<CustomerBalancesSummary>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/reports/customers/balances.</summary>
    public async Task<CustomerBalanceListResponse> ListCustomerBalancesAsync(string? search = null,
        int page = 1, int perPage = 25, CancellationToken ct = default)
    {
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search)) query += $"&search={Uri.EscapeDataString(search)}";
        using var response = await SendAsync(HttpMethod.Get, $"/reports/customers/balances?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<CustomerBalanceListResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/pos/transactions/{id} — full receipt detail.</summary>
    public async Task<PosTransaction> GetPosTransactionAsync(string id, CancellationToken ct = default)
    {
        // Receipt detail is read from the root with ReadAsync, not unwrapped.
        using var response = await SendAsync(HttpMethod.Get, $"/pos/transactions/{id}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<PosTransaction>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/orders/{id} — full order detail.</summary>
    public async Task<Order> GetOrderAsync(string id, CancellationToken ct = default)
    {
        // The order is read from the root here, while CreateOrderAsync and ConfirmOrderAsync use
        // the unwrapping reader for the same type.
        using var response = await SendAsync(HttpMethod.Get, $"/orders/{id}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<Order>(response, ct).ConfigureAwait(false);
    }

    // --- returns ----------------------------------------------------------

    /// <summary>GET /api/v1/invoices/{id}.</summary>
    public async Task<Invoice> GetInvoiceAsync(string id, CancellationToken ct = default)
    {
        // The invoice is read from the root with ReadAsync.
        using var response = await SendAsync(HttpMethod.Get, $"/invoices/{id}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<Invoice>(response, ct).ConfigureAwait(false);
    }

    public async Task<List<ReturnableItem>> GetReturnableItemsAsync(string orderId, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, $"/orders/{orderId}/returnable-items", ct: ct).ConfigureAwait(false);
        // Read with the unwrapping helper into a list, so both a bare array root and an object
        // with a data array work.
        return await ReadUnwrappedAsync<List<ReturnableItem>>(response, ct).ConfigureAwait(false);
    }

    public async Task<OrderReturnListResponse> ListOrderReturnsAsync(string orderId, CancellationToken ct = default)
    {
        // The return history is deserialized whole into its list-response type.
        using var response = await SendAsync(HttpMethod.Get, $"/orders/{orderId}/returns", ct: ct).ConfigureAwait(false);
        return await ReadAsync<OrderReturnListResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/orders/{id}/returns, with an Idempotency-Key so a
    /// retried submit can't double-process.</summary>
    public async Task<ProcessReturnResult> ProcessReturnAsync(string orderId, ProcessReturnRequest payload,
        string idempotencyKey, CancellationToken ct = default)
    {
        // The Idempotency-Key is attached in configure, after the JSON body is set. Reusing the
        // same key when retrying one return lets the server treat it as the same submission.
        using var response = await SendAsync(HttpMethod.Post, $"/orders/{orderId}/returns", payload,
            configure: req => req.Headers.Add("Idempotency-Key", idempotencyKey), ct: ct).ConfigureAwait(false);
        return await ReadUnwrappedAsync<ProcessReturnResult>(response, ct).ConfigureAwait(false);
    }

    /// <summary>The POS-sale equivalent of GetReturnableItemsAsync.</summary>
    public async Task<List<ReturnableItem>> GetPosReturnableItemsAsync(string transactionId, CancellationToken ct = default)
    {
        // Same unwrapping read as GetReturnableItemsAsync, keyed by the POS transaction instead of
        // an order.
        using var response = await SendAsync(HttpMethod.Get,
            $"/pos/transactions/{transactionId}/returnable-items", ct: ct).ConfigureAwait(false);
        return await ReadUnwrappedAsync<List<ReturnableItem>>(response, ct).ConfigureAwait(false);
    }

    public async Task<OrderReturnListResponse> ListPosReturnsAsync(string transactionId, CancellationToken ct = default)
    {
        // Shares OrderReturnListResponse with the order variant, so both screens can render the
        // same shape.
        using var response = await SendAsync(HttpMethod.Get,
            $"/pos/transactions/{transactionId}/returns", ct: ct).ConfigureAwait(false);
        return await ReadAsync<OrderReturnListResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/pos/transactions/{id}/returns, with an Idempotency-Key.</summary>
    public async Task<ProcessReturnResult> ProcessPosReturnAsync(string transactionId,
        ProcessPosReturnRequest payload, string idempotencyKey, CancellationToken ct = default)
    {
        // Mirrors ProcessReturnAsync for POS sales, with the key added in configure and the result
        // read unwrapped.
        using var response = await SendAsync(HttpMethod.Post, $"/pos/transactions/{transactionId}/returns", payload,
            configure: req => req.Headers.Add("Idempotency-Key", idempotencyKey), ct: ct).ConfigureAwait(false);
        return await ReadUnwrappedAsync<ProcessReturnResult>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/returns — the Customer Returns screen's table; all
    /// filters optional.</summary>
    public async Task<ReturnListResponse> ListAllReturnsAsync(string? search = null,
        string? status = null, string? from = null, string? to = null, int page = 1, int perPage = 15,
        CancellationToken ct = default)
    {
        // All four filters are optional and escaped; paging defaults to page 1 of 15.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search)) query += $"&search={Uri.EscapeDataString(search)}";
        if (!string.IsNullOrWhiteSpace(status)) query += $"&status={Uri.EscapeDataString(status)}";
        if (!string.IsNullOrWhiteSpace(from)) query += $"&from={Uri.EscapeDataString(from)}";
        if (!string.IsNullOrWhiteSpace(to)) query += $"&to={Uri.EscapeDataString(to)}";

        using var response = await SendAsync(HttpMethod.Get, $"/returns?{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<ReturnListResponse>(response, ct).ConfigureAwait(false);
    }

    // --- customers --------------------------------------------------------

    /// <summary>GET /api/v1/customers/{id}.</summary>
    public async Task<CustomerDetailResponse> GetCustomerAsync(string id, CancellationToken ct = default)
    {
        // The detail response type is read from the root, distinct from the Customer returned by
        // create and update.
        using var response = await SendAsync(HttpMethod.Get, $"/customers/{id}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<CustomerDetailResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/customers.</summary>
    public async Task<Customer> CreateCustomerAsync(UpsertCustomerRequest payload,
        CancellationToken ct = default)
    {
        // A second overload on the same route. The compiler picks it by payload type:
        // UpsertCustomerRequest here, CreateCustomerRequest in the earlier one.
        using var response = await SendAsync(HttpMethod.Post, "/customers", payload, ct: ct).ConfigureAwait(false);
        return await ReadAsync<Customer>(response, ct).ConfigureAwait(false);
    }

    /// <summary>PUT /api/v1/customers/{id}.</summary>
    public async Task<Customer> UpdateCustomerAsync(string id, UpsertCustomerRequest payload,
        CancellationToken ct = default)
    {
        // The full payload is PUT, and the updated customer is read from the root.
        using var response = await SendAsync(HttpMethod.Put, $"/customers/{id}", payload, ct: ct).ConfigureAwait(false);
        return await ReadAsync<Customer>(response, ct).ConfigureAwait(false);
    }

    /// <summary>DELETE /api/v1/customers/{id}.</summary>
    public async Task DeleteCustomerAsync(string id, CancellationToken ct = default)
    {
        // No body is read; a failing status throws.
        using var response = await SendAsync(HttpMethod.Delete, $"/customers/{id}", ct: ct).ConfigureAwait(false);
    }

    // --- products -------------------------------------------------------

    /// <summary>GET /api/v1/products — the product browse. nameExact is an exact-name
    /// filter; null = a normal search.</summary>
    public async Task<ProductListResponse> ListProductsAsync(string? search = null,
        string? categoryId = null, string? type = null, int page = 1, int perPage = 15,
        string? sortBy = null, string? sortDir = null, string? nameExact = null,
        CancellationToken ct = default)
    {
        // nameExact is added alongside search, not instead of it, so both can be present. The
        // other filters follow in the order category_id, type, sort_by, sort_dir.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search))
        {
            query += "&search=" + Uri.EscapeDataString(search);
        }

        if (!string.IsNullOrWhiteSpace(nameExact))
        {
            query += "&name_exact=" + Uri.EscapeDataString(nameExact);
        }

        if (!string.IsNullOrWhiteSpace(categoryId))
        {
            query += "&category_id=" + Uri.EscapeDataString(categoryId);
        }

        if (!string.IsNullOrWhiteSpace(type))
        {
            query += "&type=" + Uri.EscapeDataString(type);
        }

        if (!string.IsNullOrWhiteSpace(sortBy))
        {
            query += "&sort_by=" + Uri.EscapeDataString(sortBy);
        }

        if (!string.IsNullOrWhiteSpace(sortDir))
        {
            query += "&sort_dir=" + Uri.EscapeDataString(sortDir);
        }

        using var response = await SendAsync(HttpMethod.Get, $"/products?{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<ProductListResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/products/{id}.</summary>
    public async Task<Product> GetProductAsync(string id, CancellationToken ct = default)
    {
        // The product is deserialized from the root of the body.
        using var response = await SendAsync(HttpMethod.Get, $"/products/{id}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<Product>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/products — create.</summary>
    public async Task<Product> CreateProductAsync(UpsertProductRequest payload,
        CancellationToken ct = default)
    {
        // The created product is read back from the root, like update.
        using var response = await SendAsync(HttpMethod.Post, "/products", payload, ct: ct).ConfigureAwait(false);
        return await ReadAsync<Product>(response, ct).ConfigureAwait(false);
    }

    /// <summary>PUT /api/v1/products/{id} — full update.</summary>
    public async Task<Product> UpdateProductAsync(string id, UpsertProductRequest payload,
        CancellationToken ct = default)
    {
        // A full PUT of the payload; the server's product is returned from the root.
        using var response = await SendAsync(HttpMethod.Put, $"/products/{id}", payload,
            ct: ct).ConfigureAwait(false);
        return await ReadAsync<Product>(response, ct).ConfigureAwait(false);
    }

    /// <summary>DELETE /api/v1/products/{id}.</summary>
    public async Task DeleteProductAsync(string id, CancellationToken ct = default)
    {
        // Only the status matters; nothing is read.
        using var response = await SendAsync(HttpMethod.Delete, $"/products/{id}", ct: ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/products/bulk-delete.</summary>
    public async Task<BulkDeleteResult> BulkDeleteProductsAsync(IReadOnlyList<string> ids,
        CancellationToken ct = default)
    {
        // The list is wrapped as a single ids property, and the server's result object is returned
        // as is.
        using var response = await SendAsync(HttpMethod.Post, "/products/bulk-delete", new { ids }, ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<BulkDeleteResult>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/products/merge — folds every source into target.</summary>
    public async Task MergeProductsAsync(string targetId, IReadOnlyList<string> sourceIds,
        CancellationToken ct = default)
    {
        // The target and sources travel in one body as target_id and source_ids. No result is
        // read.
        using var response = await SendAsync(HttpMethod.Post, "/products/merge",
            new { target_id = targetId, source_ids = sourceIds }, ct: ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/products/{id}/batches. <paramref name="warehouseId"/>
    /// narrows to one warehouse.</summary>
    public async Task<Paginated<ProductBatchRow>> GetProductBatchesAsync(string productId,
        int page = 1, int perPage = 100, string? warehouseId = null, CancellationToken ct = default)
    {
        // warehouseId narrows the list only when non-blank. perPage defaults to 100.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(warehouseId))
            query += "&warehouse_id=" + Uri.EscapeDataString(warehouseId);
        using var response = await SendAsync(HttpMethod.Get,
            $"/products/{productId}/batches?{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<Paginated<ProductBatchRow>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>PATCH /api/v1/products/{productId}/batches/{batchId} — batch details.</summary>
    public async Task<ProductBatchRow> UpdateProductBatchDetailsAsync(string productId,
        string batchId, UpdateBatchDetailsRequest payload, CancellationToken ct = default)
    {
        // The batch path nests batchId under productId, and the result is read unwrapped.
        using var response = await SendAsync(HttpMethod.Patch,
            $"/products/{productId}/batches/{batchId}", payload, ct: ct).ConfigureAwait(false);
        return await ReadUnwrappedAsync<ProductBatchRow>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/distribution/by-product/{productId} — who received stock
    /// of this product.</summary>
    public async Task<Paginated<DistributionSnapshotRow>> GetDistributionByProductAsync(
        string productId, int page = 1, int perPage = 50, CancellationToken ct = default)
    {
        // Paging is placed directly in the path string with defaults of page 1 and 50 per page.
        using var response = await SendAsync(HttpMethod.Get,
            $"/distribution/by-product/{productId}?page={page}&per_page={perPage}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Paginated<DistributionSnapshotRow>>(response, ct).ConfigureAwait(false);
    }

    public async Task<List<UnitRef>> GetUnitsAsync(CancellationToken ct = default)
    {
        // Calls the same /units endpoint as ListMeasurementUnitsAsync but reads the lighter
        // UnitRef rows. Any failure, including a missing data property, returns an empty list.
        try
        {
            using var response = await SendAsync(HttpMethod.Get, "/units", ct: ct).ConfigureAwait(false);
            return await ReadNestedAsync<List<UnitRef>>(response, "data", ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return new List<UnitRef>();
        }
    }

    /// <summary>GET /api/v1/units (under "data").</summary>
    public async Task<List<MeasurementUnit>> ListMeasurementUnitsAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/units", ct: ct).ConfigureAwait(false);
        // Same endpoint as GetUnitsAsync but with no catch, so failures reach the caller.
        return await ReadNestedAsync<List<MeasurementUnit>>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/units.</summary>
    public async Task<MeasurementUnit> CreateMeasurementUnitAsync(UpsertMeasurementUnitRequest payload,
        CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "/units", payload, ct: ct).ConfigureAwait(false);
        // The created unit must come back under data, or ReadNestedAsync throws.
        return await ReadNestedAsync<MeasurementUnit>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>PATCH /api/v1/units/{id}.</summary>
    public async Task<MeasurementUnit> UpdateMeasurementUnitAsync(string id, object payload,
        CancellationToken ct = default)
    {
        // payload is an untyped object, so callers can send only the fields they change. It is
        // serialized with ApiJson.Options like any other body.
        using var response = await SendAsync(HttpMethod.Patch, $"/units/{id}", payload, ct: ct).ConfigureAwait(false);
        return await ReadNestedAsync<MeasurementUnit>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>DELETE /api/v1/units/{id}.</summary>
    public async Task DeleteMeasurementUnitAsync(string id, CancellationToken ct = default)
    {
        // Deletion reads nothing back; a non-success status throws.
        using var response = await SendAsync(HttpMethod.Delete, $"/units/{id}", ct: ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/customers/{id}/statement.
    /// <paramref name="from"/>/<paramref name="to"/> are optional.</summary>
    public async Task<CustomerStatement> GetCustomerStatementAsync(string id,
        string? from = null, string? to = null, CancellationToken ct = default)
    {
        // The helper returns either an empty string or a query already starting with '?', so it is
        // appended directly after the path.
        var query = BuildRangeQuery(from, to);
        using var response = await SendAsync(HttpMethod.Get, $"/customers/{id}/statement{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<CustomerStatement>(response, ct).ConfigureAwait(false);
    }

    public async Task<CreditAccountResponse> GetCreditAsync(string customerId,
        CancellationToken ct = default)
    {
        // The credit account response is read from the root.
        using var response = await SendAsync(HttpMethod.Get, $"/customers/{customerId}/credit", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<CreditAccountResponse>(response, ct).ConfigureAwait(false);
    }

    public async Task<CreditAccount> UpdateCreditAsync(string customerId, UpdateCreditRequest payload,
        CancellationToken ct = default)
    {
        // A PUT of the credit settings; the updated account is read from the root.
        using var response = await SendAsync(HttpMethod.Put, $"/customers/{customerId}/credit", payload, ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<CreditAccount>(response, ct).ConfigureAwait(false);
    }

    public async Task<CreditAccount> SetCreditHoldAsync(string customerId, HoldRequest payload,
        CancellationToken ct = default)
    {
        // The hold payload is POSTed to its own sub-route and the account returned.
        using var response = await SendAsync(HttpMethod.Post, $"/customers/{customerId}/credit/hold", payload, ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<CreditAccount>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/customers/{id}/credit/adjust.</summary>
    public async Task<ArLedgerEntry> PostAdjustmentAsync(string customerId, AdjustmentRequest payload,
        CancellationToken ct = default)
    {
        // The posted adjustment comes back as a single ledger entry.
        using var response = await SendAsync(HttpMethod.Post, $"/customers/{customerId}/credit/adjust", payload, ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<ArLedgerEntry>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/customers/{id}/credit/reverse/{entryId}.</summary>
    public async Task<ArLedgerEntry> ReverseEntryAsync(string customerId, string entryId,
        ReverseRequest payload, CancellationToken ct = default)
    {
        // Both the customer and the entry id go in the path; the reversing entry is returned.
        using var response = await SendAsync(HttpMethod.Post, $"/customers/{customerId}/credit/reverse/{entryId}", payload, ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<ArLedgerEntry>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/customers/{id}/credit/ledger — paginated.</summary>
    public async Task<Paginated<ArLedgerEntry>> GetCreditLedgerAsync(string customerId,
        string? from = null, string? to = null, string? entryType = null, int perPage = 30,
        CancellationToken ct = default)
    {
        // No page parameter, only per_page plus the optional from, to and entry_type.
        var query = $"per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(from)) query += "&from=" + Uri.EscapeDataString(from);
        if (!string.IsNullOrWhiteSpace(to)) query += "&to=" + Uri.EscapeDataString(to);
        if (!string.IsNullOrWhiteSpace(entryType)) query += "&entry_type=" + Uri.EscapeDataString(entryType);
        using var response = await SendAsync(HttpMethod.Get, $"/customers/{customerId}/credit/ledger?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Paginated<ArLedgerEntry>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/customers/{id}/credit/statement — account statement
    /// over a date range.</summary>
    public async Task<CreditStatement> GetCreditStatementAsync(string customerId,
        string from, string to, CancellationToken ct = default)
    {
        // Although from and to are non-nullable, blank values are still dropped, and the '?' is
        // added only when at least one remains. This is the same rule as BuildRangeQuery.
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(from)) query.Add("from=" + Uri.EscapeDataString(from));
        if (!string.IsNullOrWhiteSpace(to)) query.Add("to=" + Uri.EscapeDataString(to));
        var queryString = query.Count > 0 ? "?" + string.Join("&", query) : "";
        using var response = await SendAsync(HttpMethod.Get, $"/customers/{customerId}/credit/statement{queryString}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<CreditStatement>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/customers/{id}/credit/logs.</summary>
    public async Task<List<CreditLog>> GetCreditLogsAsync(string customerId,
        CancellationToken ct = default)
    {
        // The body is expected to be a bare JSON array of logs.
        using var response = await SendAsync(HttpMethod.Get, $"/customers/{customerId}/credit/logs", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<List<CreditLog>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/payments (Payments tab); hasCheck adds has_check=1.</summary>
    public async Task<Paginated<Payment>> GetCustomerPaymentsAsync(string customerId, bool hasCheck = false,
        int page = 1, int perPage = 15, CancellationToken ct = default)
    {
        // customer_id comes first and is always sent. has_check=1 is added only when hasCheck is
        // true.
        var query = $"customer_id={customerId}&page={page}&per_page={perPage}";
        if (hasCheck) query += "&has_check=1";
        using var response = await SendAsync(HttpMethod.Get, $"/payments?{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<Paginated<Payment>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/payments/collections for one customer.</summary>
    public async Task<Paginated<CheckCollection>> GetCustomerPaymentCollectionsAsync(string customerId,
        int page = 1, int perPage = 15, CancellationToken ct = default)
    {
        // The customer id and paging are always sent; there are no optional filters.
        var query = $"customer_id={customerId}&page={page}&per_page={perPage}";
        using var response = await SendAsync(HttpMethod.Get, $"/payments/collections?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Paginated<CheckCollection>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>Tenant-wide payment collections, or only checks when
    /// <paramref name="checksOnly"/> is true.</summary>
    public async Task<Paginated<CheckCollection>> GetPaymentCollectionsAsync(string? search,
        string? from, string? to, bool checksOnly, int page = 1, int perPage = 15,
        CancellationToken ct = default)
    {
        // search is trimmed before escaping. checksOnly switches the path rather than adding a
        // parameter, and both paths take the same query.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search)) query += "&search=" + Uri.EscapeDataString(search.Trim());
        if (!string.IsNullOrWhiteSpace(from)) query += "&from=" + Uri.EscapeDataString(from);
        if (!string.IsNullOrWhiteSpace(to)) query += "&to=" + Uri.EscapeDataString(to);
        var path = checksOnly ? "/payments/checks" : "/payments/collections";
        using var response = await SendAsync(HttpMethod.Get, $"{path}?{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<Paginated<CheckCollection>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/payments/{id}/collection — the collection a payment fed.</summary>
    public async Task<CheckCollection> GetPaymentCollectionForPaymentAsync(string paymentId,
        CancellationToken ct = default)
    {
        // The payment id is escaped into the path, and the collection must sit under data or
        // ReadNestedAsync throws.
        using var response = await SendAsync(HttpMethod.Get,
            $"/payments/{Uri.EscapeDataString(paymentId)}/collection", ct: ct).ConfigureAwait(false);
        return await ReadNestedAsync<CheckCollection>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/payments/customers/{id}/allocate. Returns the
    /// allocation list under "data".</summary>
    public async Task<List<AllocatedPayment>> AllocatePaymentAsync(string customerId,
        AllocatePaymentRequest payload, CancellationToken ct = default)
    {
        // The allocation result must be a data property holding the list.
        using var response = await SendAsync(HttpMethod.Post, $"/payments/customers/{customerId}/allocate",
            payload, ct: ct).ConfigureAwait(false);
        return await ReadNestedAsync<List<AllocatedPayment>>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>Open-invoice search for the allocation picker.</summary>
    public async Task<List<PayableInvoice>> GetPayableInvoicesAsync(string customerId, string? search = null,
        int perPage = 20, CancellationToken ct = default)
    {
        // payable=1 and picker=1 are fixed flags on the same /invoices route that
        // ListInvoicesAsync uses. The customer id is required and escaped, and search is trimmed.
        var query = $"customer_id={Uri.EscapeDataString(customerId)}&payable=1&picker=1&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search)) query += "&search=" + Uri.EscapeDataString(search.Trim());
        using var response = await SendAsync(HttpMethod.Get, $"/invoices?{query}", ct: ct).ConfigureAwait(false);
        return await ReadNestedAsync<List<PayableInvoice>>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/payments/receipt?ids= — the combined receipt for a batch
    /// of payments.</summary>
    public async Task<PaymentReceiptDocument> GetPaymentReceiptAsync(IEnumerable<string> paymentIds,
        CancellationToken ct = default)
    {
        // Blank ids are dropped before joining, and the joined string is escaped as one value, so
        // commas go out as %2C. The ids p1, a blank and p2 give ids=p1%2Cp2.
        var joined = string.Join(",", paymentIds.Where(id => !string.IsNullOrWhiteSpace(id)));
        using var response = await SendAsync(HttpMethod.Get,
            $"/payments/receipt?ids={Uri.EscapeDataString(joined)}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<PaymentReceiptDocument>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/credit-notes (Credit Notes tab): the all-customers list.</summary>
    public async Task<Paginated<CreditNote>> ListCreditNotesAsync(string? search, string? status,
        string? reason, int page = 1, int perPage = 15, CancellationToken ct = default)
    {
        // search is trimmed; status and reason are escaped as given, each only when non-blank.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search)) query += "&search=" + Uri.EscapeDataString(search.Trim());
        if (!string.IsNullOrWhiteSpace(status)) query += "&status=" + Uri.EscapeDataString(status);
        if (!string.IsNullOrWhiteSpace(reason)) query += "&reason=" + Uri.EscapeDataString(reason);
        using var response = await SendAsync(HttpMethod.Get, $"/credit-notes?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Paginated<CreditNote>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/orders — orders list with search/status/date-range
    /// filters (every param optional; null omitted from the query).</summary>
    public async Task<Paginated<Order>> ListOrdersAsync(string? search, string? status, DateTime? from,
        DateTime? to, int page = 1, int perPage = 15, CancellationToken ct = default)
    {
        // search is trimmed before escaping, and status is sent when non-blank.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search)) query += "&search=" + Uri.EscapeDataString(search.Trim());
        if (!string.IsNullOrWhiteSpace(status)) query += "&status=" + Uri.EscapeDataString(status);
        // Dates are sent as yyyy-MM-dd from the DateTime's date part, so the time of day is
        // dropped.
        if (from.HasValue) query += $"&from={from.Value:yyyy-MM-dd}";
        if (to.HasValue) query += $"&to={to.Value:yyyy-MM-dd}";
        using var response = await SendAsync(HttpMethod.Get, $"/orders?{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<Paginated<Order>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/invoices — invoice list; status "payable" maps to payable=1.</summary>
    public async Task<Paginated<Invoice>> ListInvoicesAsync(string? search, string? status,
        int page = 1, int perPage = 15, CancellationToken ct = default)
    {
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search)) query += "&search=" + Uri.EscapeDataString(search.Trim());
        // payable acts as a pseudo-status: it becomes payable=1 and suppresses the status
        // parameter. Any other non-blank status is sent as status.
        if (status == "payable")
        {
            query += "&payable=1";
        }
        else if (!string.IsNullOrWhiteSpace(status))
        {
            query += "&status=" + Uri.EscapeDataString(status);
        }
        using var response = await SendAsync(HttpMethod.Get, $"/invoices?{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<Paginated<Invoice>>(response, ct).ConfigureAwait(false);
    }

    public async Task<CreditNotesResponse> GetCustomerCreditNotesAsync(string customerId,
        CancellationToken ct = default)
    {
        // The customer's credit notes are read from the root of the body.
        using var response = await SendAsync(HttpMethod.Get, $"/customers/{customerId}/credit-notes", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<CreditNotesResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/credit-notes.</summary>
    public async Task<CreditNote> CreateCreditNoteAsync(CreateCreditNoteRequest payload,
        CancellationToken ct = default)
    {
        // The created note is read with the unwrapping helper, so a data wrapper is optional.
        using var response = await SendAsync(HttpMethod.Post, "/credit-notes",
            payload, ct: ct).ConfigureAwait(false);
        return await ReadUnwrappedAsync<CreditNote>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/credit-notes/{id}/void.</summary>
    public async Task VoidCreditNoteAsync(string creditNoteId, VoidCreditNoteRequest payload,
        CancellationToken ct = default)
    {
        // The void payload is POSTed; nothing is read back.
        using var response = await SendAsync(HttpMethod.Post, $"/credit-notes/{creditNoteId}/void",
            payload, ct: ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/invoices/{id}/void-request.</summary>
    public async Task RequestInvoiceVoidAsync(string invoiceId, VoidInvoiceRequest payload,
        CancellationToken ct = default)
    {
        // The request only asks for a void; the response body is ignored.
        using var response = await SendAsync(HttpMethod.Post, $"/invoices/{invoiceId}/void-request", payload, ct: ct)
            .ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/pos/transactions/{id}/void-request — the POS counterpart
    /// to RequestInvoiceVoidAsync.</summary>
    public async Task RequestPosVoidAsync(string transactionId, VoidInvoiceRequest payload,
        CancellationToken ct = default)
    {
        // Shares VoidInvoiceRequest with the invoice variant and, like it, reads no result.
        using var response = await SendAsync(HttpMethod.Post, $"/pos/transactions/{transactionId}/void-request", payload, ct: ct)
            .ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/loyalty/customers/{id}.</summary>
    public async Task<LoyaltyResponse> GetLoyaltyAsync(string customerId, CancellationToken ct = default)
    {
        // Loyalty state is read from the root for one customer.
        using var response = await SendAsync(HttpMethod.Get, $"/loyalty/customers/{customerId}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<LoyaltyResponse>(response, ct).ConfigureAwait(false);
    }

    public async Task<Paginated<LoyaltyTransaction>> GetLoyaltyTransactionsAsync(string customerId,
        int page = 1, int perPage = 15, CancellationToken ct = default)
    {
        // Paging is embedded in the path string, with defaults of page 1 and 15 per page.
        using var response = await SendAsync(HttpMethod.Get,
            $"/loyalty/customers/{customerId}/transactions?page={page}&per_page={perPage}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Paginated<LoyaltyTransaction>>(response, ct).ConfigureAwait(false);
    }

    public async Task AdjustLoyaltyAsync(string customerId, LoyaltyAdjustRequest payload,
        CancellationToken ct = default)
    {
        // The adjustment is POSTed and only a failing status is reported.
        using var response = await SendAsync(HttpMethod.Post, $"/loyalty/customers/{customerId}/adjust", payload, ct: ct)
            .ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/distribution/by-customer/{id}.</summary>
    public async Task<DistributionResponse> GetDistributionByCustomerAsync(string customerId,
        int page = 1, int perPage = 20, string? categoryId = null, CancellationToken ct = default)
    {
        // categoryId is escaped and added only when non-blank.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(categoryId)) query += "&category_id=" + Uri.EscapeDataString(categoryId);
        using var response = await SendAsync(HttpMethod.Get, $"/distribution/by-customer/{customerId}?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<DistributionResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/distribution/records — paginated feed; every filter is
    /// optional (null/blank omitted).</summary>
    public async Task<Paginated<DistributionRecord>> ListDistributionRecordsAsync(string? search = null,
        string? channel = null, string? categoryId = null, string? from = null, string? to = null,
        bool recalledOnly = false, string? biteCategory = null, string? incidentNo = null,
        string? recipientSearch = null, int page = 1, int perPage = 30, CancellationToken ct = default)
    {
        // Nine optional filters. The text filters appear only when non-blank, and recalledOnly is
        // sent as recalled_only=1 only when true.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search)) query += "&search=" + Uri.EscapeDataString(search);
        if (!string.IsNullOrWhiteSpace(channel)) query += "&channel=" + Uri.EscapeDataString(channel);
        if (!string.IsNullOrWhiteSpace(categoryId)) query += "&category_id=" + Uri.EscapeDataString(categoryId);
        if (!string.IsNullOrWhiteSpace(from)) query += "&from=" + Uri.EscapeDataString(from);
        if (!string.IsNullOrWhiteSpace(to)) query += "&to=" + Uri.EscapeDataString(to);
        if (recalledOnly) query += "&recalled_only=1";
        if (!string.IsNullOrWhiteSpace(biteCategory))
            query += "&bite_category=" + Uri.EscapeDataString(biteCategory);
        if (!string.IsNullOrWhiteSpace(incidentNo))
            query += "&incident_no=" + Uri.EscapeDataString(incidentNo);
        if (!string.IsNullOrWhiteSpace(recipientSearch))
            query += "&recipient_search=" + Uri.EscapeDataString(recipientSearch);

        using var response = await SendAsync(HttpMethod.Get, $"/distribution/records?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Paginated<DistributionRecord>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/distribution/categories — the Categories filter list;
    /// any failure yields an empty list.</summary>
    public async Task<List<DistributionCategoryOption>> ListDistributionCategoriesAsync(
        CancellationToken ct = default)
    {
        // Any exception, including a failed status or cancellation, returns an empty list.
        try
        {
            using var response = await SendAsync(HttpMethod.Get, "/distribution/categories", ct: ct)
                .ConfigureAwait(false);
            var resp = await ReadAsync<DistributionCategoriesResponse>(response, ct).ConfigureAwait(false);
            return resp.Data;
        }
        catch (Exception)
        {
            return new List<DistributionCategoryOption>();
        }
    }

    /// <summary>GET /api/v1/distribution/report?format=json.</summary>
    public async Task<DistributionReport> GetDistributionReportAsync(string? search = null,
        string? channel = null, string? categoryId = null, string? from = null, string? to = null,
        CancellationToken ct = default)
    {
        // format=json is fixed and comes first. The filters match the first five of
        // ListDistributionRecordsAsync.
        var query = "format=json";
        if (!string.IsNullOrWhiteSpace(search)) query += "&search=" + Uri.EscapeDataString(search);
        if (!string.IsNullOrWhiteSpace(channel)) query += "&channel=" + Uri.EscapeDataString(channel);
        if (!string.IsNullOrWhiteSpace(categoryId)) query += "&category_id=" + Uri.EscapeDataString(categoryId);
        if (!string.IsNullOrWhiteSpace(from)) query += "&from=" + Uri.EscapeDataString(from);
        if (!string.IsNullOrWhiteSpace(to)) query += "&to=" + Uri.EscapeDataString(to);

        using var response = await SendAsync(HttpMethod.Get, $"/distribution/report?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<DistributionReport>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/distribution/by-batch/{batchId} — one batch's records.</summary>
    public async Task<DistributionBatchTrace> GetDistributionByBatchAsync(string batchId,
        CancellationToken ct = default)
    {
        // The batch id is escaped into the path segment.
        using var response = await SendAsync(HttpMethod.Get,
            $"/distribution/by-batch/{Uri.EscapeDataString(batchId)}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<DistributionBatchTrace>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/distribution/recall/{batchId} — flag a batch as recalled.</summary>
    public async Task RecallDistributionBatchAsync(string batchId, string? notes,
        CancellationToken ct = default)
    {
        // notes is always in the body and is null when not given.
        using var response = await SendAsync(HttpMethod.Post,
            $"/distribution/recall/{Uri.EscapeDataString(batchId)}", new { notes }, ct: ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/distribution/report?format=csv, scoped to one batch,
    /// from 2000-01-01 to today.</summary>
    public async Task<string> ExportDistributionBatchCsvAsync(string batchId,
        CancellationToken ct = default)
    {
        // Today's local date, formatted invariantly, ends the window, so the export runs from the
        // fixed start in the URL through today. The body is returned as raw text without JSON
        // parsing.
        var today = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        using var response = await SendAsync(HttpMethod.Get,
            "/distribution/report?format=csv&product_batch_id=" + Uri.EscapeDataString(batchId) +
            "&from=2000-01-01&to=" + today, ct: ct).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    // --- product categories ---------------------------------------------

    /// <summary>GET /api/v1/products/categories?active_only&per_page; any failure
    /// yields an empty list.</summary>
    public async Task<List<CategoryRef>> GetCategoriesAsync(int perPage = 200, CancellationToken ct = default)
    {
        try
        {
            // active_only=true is fixed. One page of up to perPage categories is requested, and
            // only its Data list is returned.
            using var response = await SendAsync(HttpMethod.Get, $"/products/categories?active_only=true&per_page={perPage}", ct: ct)
                .ConfigureAwait(false);
            var page = await ReadAsync<Paginated<CategoryRef>>(response, ct).ConfigureAwait(false);
            return page.Data;
        }
        catch (Exception)
        {
            return new List<CategoryRef>();
        }
    }

    /// <summary>GET /api/v1/products/categories (management table).</summary>
    public async Task<ProductCategoryListResponse> ListProductCategoriesAsync(string? search = null,
        int page = 1, int perPage = 15, CancellationToken ct = default)
    {
        // search is escaped and added only when non-blank.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search))
        {
            query += "&search=" + Uri.EscapeDataString(search);
        }

        using var response = await SendAsync(HttpMethod.Get, $"/products/categories?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<ProductCategoryListResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/products/categories/{id}.</summary>
    public async Task<ProductCategory> GetProductCategoryAsync(string id, CancellationToken ct = default)
    {
        // The category is read from the root of the body.
        using var response = await SendAsync(HttpMethod.Get, $"/products/categories/{id}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<ProductCategory>(response, ct).ConfigureAwait(false);
    }

    public async Task<ProductCategory> CreateProductCategoryAsync(UpsertProductCategoryRequest payload,
        CancellationToken ct = default)
    {
        // The created category is read from the root, like the update call.
        using var response = await SendAsync(HttpMethod.Post, "/products/categories", payload, ct: ct).ConfigureAwait(false);
        return await ReadAsync<ProductCategory>(response, ct).ConfigureAwait(false);
    }

    public async Task<ProductCategory> UpdateProductCategoryAsync(string id, UpsertProductCategoryRequest payload,
        CancellationToken ct = default)
    {
        // A PUT of the full payload, with the updated category returned.
        using var response = await SendAsync(HttpMethod.Put, $"/products/categories/{id}", payload, ct: ct).ConfigureAwait(false);
        return await ReadAsync<ProductCategory>(response, ct).ConfigureAwait(false);
    }

    public async Task DeleteProductCategoryAsync(string id, CancellationToken ct = default)
    {
        // No body is read; failures throw.
        using var response = await SendAsync(HttpMethod.Delete, $"/products/categories/{id}", ct: ct).ConfigureAwait(false);
    }

    // --- price levels ---------------------------------------------------

    /// <summary>GET /api/v1/price-levels (name lookup); any failure yields an empty list.</summary>
    public async Task<List<PriceLevelRef>> GetPriceLevelsAsync(CancellationToken ct = default)
    {
        try
        {
            // The same endpoint as ListPriceLevelsAsync, read into name-lookup rows under data.
            // Any failure returns an empty list.
            using var response = await SendAsync(HttpMethod.Get, "/price-levels", ct: ct).ConfigureAwait(false);
            return await ReadNestedAsync<List<PriceLevelRef>>(response, "data", ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return new List<PriceLevelRef>();
        }
    }

    /// <summary>GET /api/v1/price-levels (full rows, management screen).</summary>
    public async Task<List<PriceLevel>> ListPriceLevelsAsync(CancellationToken ct = default)
    {
        // Full rows from the same endpoint, with no catch, so failures reach the caller.
        using var response = await SendAsync(HttpMethod.Get, "/price-levels", ct: ct).ConfigureAwait(false);
        return await ReadNestedAsync<List<PriceLevel>>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/price-levels.</summary>
    public async Task<PriceLevel> CreatePriceLevelAsync(UpsertPriceLevelRequest payload,
        CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "/price-levels", payload, ct: ct).ConfigureAwait(false);
        // The created level must be a data property, or ReadNestedAsync throws.
        return await ReadNestedAsync<PriceLevel>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>PUT /api/v1/price-levels/{id} (full update).</summary>
    public async Task<PriceLevel> UpdatePriceLevelAsync(string id, UpsertPriceLevelRequest payload,
        CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Put, $"/price-levels/{id}", payload, ct: ct).ConfigureAwait(false);
        // A full update via PUT; the result is read from data.
        return await ReadNestedAsync<PriceLevel>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>DELETE /api/v1/price-levels/{id}.</summary>
    public async Task DeletePriceLevelAsync(string id, CancellationToken ct = default)
    {
        // Deletion reads nothing back.
        using var response = await SendAsync(HttpMethod.Delete, $"/price-levels/{id}", ct: ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/price-levels/reorder — the complete list in display order.</summary>
    public async Task ReorderPriceLevelsAsync(IEnumerable<string> orderedIds, CancellationToken ct = default)
    {
        // The ids are copied into a list once, so a lazy sequence is enumerated only here. The
        // order of that list is the order sent.
        var payload = new ReorderPriceLevelsRequest { Order = orderedIds.ToList() };
        using var response = await SendAsync(HttpMethod.Post, "/price-levels/reorder", payload, ct: ct).ConfigureAwait(false);
    }

    // --- discount types -------------------------------------------------

    public async Task<List<DiscountTypeRecord>> ListDiscountTypesAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/discount-types", ct: ct).ConfigureAwait(false);
        // The list is read from data; there is no empty-list fallback.
        return await ReadNestedAsync<List<DiscountTypeRecord>>(response, "data", ct).ConfigureAwait(false);
    }

    public async Task<DiscountTypeRecord> CreateDiscountTypeAsync(UpsertDiscountTypeRequest payload,
        CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "/discount-types", payload, ct: ct).ConfigureAwait(false);
        // The created record comes back under data.
        return await ReadNestedAsync<DiscountTypeRecord>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>Partial update.</summary>
    public async Task<DiscountTypeRecord> UpdateDiscountTypeAsync(string id, object payload,
        CancellationToken ct = default)
    {
        // The object payload carries only the fields to change and is sent as a PATCH.
        using var response = await SendAsync(HttpMethod.Patch, $"/discount-types/{id}", payload, ct: ct).ConfigureAwait(false);
        return await ReadNestedAsync<DiscountTypeRecord>(response, "data", ct).ConfigureAwait(false);
    }

    public async Task DeleteDiscountTypeAsync(string id, CancellationToken ct = default)
    {
        // Only the status is checked.
        using var response = await SendAsync(HttpMethod.Delete, $"/discount-types/{id}", ct: ct).ConfigureAwait(false);
    }

    // --- settings -------------------------------------------------------

    public async Task<TenantSettings> GetTenantSettingsAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/settings/tenant", ct: ct).ConfigureAwait(false);
        // The settings must be a data property in the response.
        return await ReadNestedAsync<TenantSettings>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>PUT /api/v1/settings/tenant.</summary>
    public async Task<TenantSettings> UpdateTenantSettingsAsync(object payload, CancellationToken ct = default)
    {
        // The payload is untyped and PUT as is; the saved settings come back under data.
        using var response = await SendAsync(HttpMethod.Put, "/settings/tenant", payload, ct: ct).ConfigureAwait(false);
        return await ReadNestedAsync<TenantSettings>(response, "data", ct).ConfigureAwait(false);
    }

    public async Task UploadTenantLogoAsync(string filePath, string contentType,
        CancellationToken ct = default)
    {
        // The file is read before sending; the multipart body is built in the
        // request callback.
        var bytes = await File.ReadAllBytesAsync(filePath, ct).ConfigureAwait(false);
        // No body is passed, so SendAsync creates no JSON content, and the callback's multipart
        // content is the only body. The image part is named logo, carries the given content type,
        // and uses the file name without its directory.
        using var response = await SendAsync(HttpMethod.Post, "/settings/tenant/logo",
            configure: request =>
            {
                var imageContent = new ByteArrayContent(bytes);
                imageContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
                var content = new MultipartFormDataContent { { imageContent, "logo", Path.GetFileName(filePath) } };
                request.Content = content;
            }, ct: ct).ConfigureAwait(false);
    }

    public async Task RemoveTenantLogoAsync(CancellationToken ct = default)
    {
        // A DELETE with no body; success is only the status check.
        using var response = await SendAsync(HttpMethod.Delete, "/settings/tenant/logo", ct: ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/settings/modules.</summary>
    public async Task<TenantModulesResponse> GetTenantModulesAsync(CancellationToken ct = default)
    {
        // The modules response is read from the root.
        using var response = await SendAsync(HttpMethod.Get, "/settings/modules", ct: ct).ConfigureAwait(false);
        return await ReadAsync<TenantModulesResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/scan-sessions/usage.</summary>
    public async Task<ScanUsage> GetScanUsageAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/scan-sessions/usage", ct: ct).ConfigureAwait(false);
        // Usage is read from data.
        return await ReadNestedAsync<ScanUsage>(response, "data", ct).ConfigureAwait(false);
    }

    // --- loyalty config (settings) --------------------------------------

    public async Task<LoyaltyConfig> GetLoyaltyConfigAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/loyalty/config", ct: ct).ConfigureAwait(false);
        // The config is read from the root with ReadAsync.
        return await ReadAsync<LoyaltyConfig>(response, ct).ConfigureAwait(false);
    }

    public async Task UpdateLoyaltyConfigAsync(LoyaltyConfig payload, CancellationToken ct = default)
    {
        // The same LoyaltyConfig type is sent back as the PUT body, and no response is read.
        using var response = await SendAsync(HttpMethod.Put, "/loyalty/config", payload, ct: ct).ConfigureAwait(false);
    }

    // --- subscription (Settings screen) ---------------------------------

    /// <summary>POST /api/v1/settings/subscription/checkout.</summary>
    public async Task<RenewalCheckout> CreateRenewalCheckoutAsync(string? planId = null,
        CancellationToken ct = default)
    {
        // A null plan sends no body at all rather than a plan_id of null. The checkout is read
        // from data.
        using var response = await SendAsync(HttpMethod.Post, "/settings/subscription/checkout",
            planId == null ? null : new { plan_id = planId }, ct: ct).ConfigureAwait(false);
        return await ReadNestedAsync<RenewalCheckout>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/support/contact — submits a new support ticket.</summary>
    public async Task<string> ContactSupportAsync(object payload, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "/support/contact", payload, ct: ct)
            .ConfigureAwait(false);
        // Only the Message field of the response is returned to the caller.
        var message = await ReadAsync<ApiMessage>(response, ct).ConfigureAwait(false);
        return message.Message;
    }

    // --- support chat (In-app Customer Service window) ------------------

    /// <summary>The base URL with its last path segment removed (unless that would
    /// cut into the scheme).</summary>
    public string ApiRoot
    {
        get
        {
            // A base ending in /api/v1/ loses its trailing slash and then the v1 segment, ending
            // at /api. A base of only a scheme and host has its last slash inside the scheme
            // prefix, so it is returned trimmed but otherwise whole.
            var trimmed = _context.BaseUrl.TrimEnd('/');
            var lastSlash = trimmed.LastIndexOf('/');
            if (lastSlash <= "https://".Length)
            {
                return trimmed;
            }

            return trimmed[..lastSlash];
        }
    }

    /// <summary>GET /support/chat.</summary>
    public async Task<SupportChat> GetSupportChatAsync(CancellationToken ct = default)
    {
        // This goes through SendAsync with BaseUrl like every other call; only the image fetch
        // uses ApiRoot.
        using var response = await SendAsync(HttpMethod.Get, "/support/chat", ct: ct).ConfigureAwait(false);
        return await ReadAsync<SupportChat>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /support/chat/messages — multipart/form-data: body is optional
    /// (blank omitted) and image is the raw bytes.</summary>
    public async Task<SupportChatMessage> SendSupportMessageAsync(string? body,
        byte[]? image, string? fileName, string? contentType,
        IReadOnlyDictionary<string, string>? client = null, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "/support/chat/messages",
            configure: request =>
            {
                // source is always sent as desktop_terminal. Each client entry with a non-blank
                // value becomes a client[key] field, and a null dictionary adds nothing.
                var content = new MultipartFormDataContent();
                content.Add(new StringContent("desktop_terminal"), "source");
                foreach (var (key, value) in client ?? new Dictionary<string, string>())
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        content.Add(new StringContent(value), $"client[{key}]");
                    }
                }
                // A blank body is omitted, and a non-blank one is trimmed. With no body and no
                // image, the form still carries source and any client fields.
                if (!string.IsNullOrWhiteSpace(body))
                {
                    content.Add(new StringContent(body.Trim()), "body");
                }
                // When the arguments are null, the image defaults to content type image/png and
                // the file name screenshot.png.
                if (image is not null)
                {
                    var imageContent = new ByteArrayContent(image);
                    imageContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
                        contentType ?? "image/png");
                    content.Add(imageContent, "image", fileName ?? "screenshot.png");
                }
                request.Content = content;
            }, ct: ct).ConfigureAwait(false);
        var result = await ReadAsync<SupportChatSendResponse>(response, ct).ConfigureAwait(false);
        // Only the Message of the send response is returned.
        return result.Message;
    }

    /// <summary>POST /support/chat/read — dismisses the unread badge.</summary>
    public async Task MarkSupportChatReadAsync(CancellationToken ct = default)
    {
        // A POST with no content; nothing is read back.
        using var response = await SendAsync(HttpMethod.Post, "/support/chat/read", ct: ct).ConfigureAwait(false);
    }

    /// <summary>Fetches a support-chat image's bytes from <see cref="ApiRoot"/> plus
    /// <paramref name="relativeUrl"/>, bypassing SendAsync.</summary>
    public Task<byte[]> GetSupportImageAsync(string relativeUrl, CancellationToken ct = default)
        => _http.GetByteArrayAsync(ApiRoot + relativeUrl, ct);

    // --- profile (Update Profile window) --------------------------------

    /// <summary>PUT /api/v1/auth/profile/name.</summary>
    public async Task<string> UpdateProfileNameAsync(string firstName, string lastName,
        CancellationToken ct = default)
    {
        // Both name parts are sent together, and the server's message string is returned.
        using var response = await SendAsync(HttpMethod.Put, "/auth/profile/name",
            new { first_name = firstName, last_name = lastName }, ct: ct).ConfigureAwait(false);
        var result = await ReadAsync<ApiMessage>(response, ct).ConfigureAwait(false);
        return result.Message;
    }

    /// <summary>POST /api/v1/auth/profile/otp — requests a code for
    /// <paramref name="purpose"/>.</summary>
    public async Task<ProfileOtpResult> RequestProfileOtpAsync(string purpose,
        CancellationToken ct = default)
    {
        // The purpose string is sent as given, and the OTP result is read from the root.
        using var response = await SendAsync(HttpMethod.Post, "/auth/profile/otp",
            new { purpose }, ct: ct).ConfigureAwait(false);
        return await ReadAsync<ProfileOtpResult>(response, ct).ConfigureAwait(false);
    }

    /// <summary>PUT /api/v1/auth/profile/email.</summary>
    public async Task<string> UpdateProfileEmailAsync(string email, string otp,
        CancellationToken ct = default)
    {
        // The new email and the OTP travel together in one body; the server's message is returned.
        using var response = await SendAsync(HttpMethod.Put, "/auth/profile/email",
            new { email, otp }, ct: ct).ConfigureAwait(false);
        var result = await ReadAsync<ApiMessage>(response, ct).ConfigureAwait(false);
        return result.Message;
    }

    /// <summary>PUT /api/v1/auth/profile/password.</summary>
    public async Task<string> UpdateProfilePasswordAsync(string currentPassword, string password,
        string passwordConfirmation, string otp, CancellationToken ct = default)
    {
        // Both the confirmation and the OTP are passed through unchanged; no local comparison of
        // password and confirmation is done.
        using var response = await SendAsync(HttpMethod.Put, "/auth/profile/password",
            new { current_password = currentPassword, password, password_confirmation = passwordConfirmation, otp },
            ct: ct).ConfigureAwait(false);
        var result = await ReadAsync<ApiMessage>(response, ct).ConfigureAwait(false);
        return result.Message;
    }

    /// <summary>POST /api/v1/auth/renewal-checkout — credentials-authenticated.</summary>
    public async Task<RenewalCheckout> CreateTrialRenewalCheckoutAsync(string email, string password,
        string? planId = null, CancellationToken ct = default)
    {
        // Sent unauthenticated with credentials in the body, so it works without a session, and a
        // 401 here cannot raise the revoke event. plan_id is included even when null.
        using var response = await SendAsync(HttpMethod.Post, "/auth/renewal-checkout",
            new { email, password, plan_id = planId }, authenticated: false, ct: ct).ConfigureAwait(false);
        return await ReadNestedAsync<RenewalCheckout>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/auth/subscription-plans — public plan list.</summary>
    public async Task<List<SubscriptionPlanOption>> GetSubscriptionPlansAsync(
        CancellationToken ct = default)
    {
        // Unauthenticated, so it can run before sign-in. The plans must be a data property.
        using var response = await SendAsync(HttpMethod.Get, "/auth/subscription-plans",
            authenticated: false, ct: ct).ConfigureAwait(false);
        return await ReadNestedAsync<List<SubscriptionPlanOption>>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/auth/subscription-notice — null when the response has no
    /// "data" object.</summary>
    public async Task<SubscriptionNotice?> GetSubscriptionNoticeAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/auth/subscription-notice",
            authenticated: false, ct: ct).ConfigureAwait(false);
        // The document is parsed here instead of through the read helpers, so a missing data
        // property or a data of null yields null rather than an exception. Only an object under
        // data is deserialized.
        using var document = await System.Text.Json.JsonDocument.ParseAsync(
            await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), cancellationToken: ct).ConfigureAwait(false);
        return document.RootElement.TryGetProperty("data", out var data) && data.ValueKind == System.Text.Json.JsonValueKind.Object
            ? data.Deserialize<SubscriptionNotice>(ApiJson.Options)
            : null;
    }

    /// <summary>GET /api/v1/settings/subscription/plans — the authenticated plan list.</summary>
    public async Task<List<SubscriptionPlanOption>> GetSubscriptionPlanOptionsAsync(
        CancellationToken ct = default)
    {
        // Authenticated counterpart of GetSubscriptionPlansAsync, with the same data-wrapped list
        // shape.
        using var response = await SendAsync(HttpMethod.Get, "/settings/subscription/plans",
            ct: ct).ConfigureAwait(false);
        return await ReadNestedAsync<List<SubscriptionPlanOption>>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/settings/subscription/payments — paginated payment history.</summary>
    public async Task<Paginated<SubscriptionPayment>> GetSubscriptionPaymentsAsync(
        CancellationToken ct = default)
    {
        // The payment history is deserialized as a paginated root without paging parameters.
        using var response = await SendAsync(HttpMethod.Get, "/settings/subscription/payments",
            ct: ct).ConfigureAwait(false);
        return await ReadAsync<Paginated<SubscriptionPayment>>(response, ct).ConfigureAwait(false);
    }

    // --- helpers --------------------------------------------------------

    private static string BuildRangeQuery(string? from, string? to)
    {
        // Blank bounds are dropped. from alone gives ?from=<escaped value>, both give
        // ?from=…&to=…, and neither gives an empty string, so the caller's path stays bare.
        var params_ = new List<string>();
        if (!string.IsNullOrWhiteSpace(from)) params_.Add("from=" + Uri.EscapeDataString(from));
        if (!string.IsNullOrWhiteSpace(to)) params_.Add("to=" + Uri.EscapeDataString(to));
        return params_.Count > 0 ? "?" + string.Join("&", params_) : "";
    }

    /// <summary>POST /api/v1/orders, with an Idempotency-Key.</summary>
    public async Task<Order> CreateOrderAsync(CreateOrderRequest payload, string idempotencyKey,
        CancellationToken ct = default)
    {
        // The Idempotency-Key is set in configure after the body. The order is read unwrapped, so
        // a data wrapper is optional.
        using var response = await SendAsync(HttpMethod.Post, "/orders", payload,
            configure: req => req.Headers.Add("Idempotency-Key", idempotencyKey), ct: ct).ConfigureAwait(false);
        return await ReadUnwrappedAsync<Order>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/orders/complete, with an Idempotency-Key.</summary>
    public async Task<OrderCompletionResult> CompleteOrderAsync(CompleteOrderRequest payload,
        string idempotencyKey, CancellationToken ct = default)
    {
        // Same idempotency pattern as CreateOrderAsync; the completion result is read unwrapped.
        using var response = await SendAsync(HttpMethod.Post, "/orders/complete", payload,
            configure: req => req.Headers.Add("Idempotency-Key", idempotencyKey), ct: ct).ConfigureAwait(false);
        return await ReadUnwrappedAsync<OrderCompletionResult>(response, ct).ConfigureAwait(false);
    }

    public async Task<Order> ConfirmOrderAsync(string orderId, CancellationToken ct = default)
    {
        // Confirm and cancel share the PUT status route and differ only in the status literal.
        // Confirm reads back the unwrapped order, while cancel ignores the body.
        using var response = await SendAsync(HttpMethod.Put, $"/orders/{orderId}/status", new { status = "confirmed" }, ct: ct)
            .ConfigureAwait(false);
        return await ReadUnwrappedAsync<Order>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/orders/{id}/invoice.</summary>
    public async Task<Invoice> GenerateInvoiceAsync(string orderId, CancellationToken ct = default)
    {
        // A POST with no body; the generated invoice is read unwrapped.
        using var response = await SendAsync(HttpMethod.Post, $"/orders/{orderId}/invoice", ct: ct).ConfigureAwait(false);
        return await ReadUnwrappedAsync<Invoice>(response, ct).ConfigureAwait(false);
    }

    public async Task CancelOrderAsync(string orderId, CancellationToken ct = default)
    {
        // The same status route as ConfirmOrderAsync with status cancelled; no result is read.
        using var response = await SendAsync(HttpMethod.Put, $"/orders/{orderId}/status", new { status = "cancelled" }, ct: ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// GET /api/v1/orders/{id}/credit-check — the current server-side credit status.
    /// </summary>
    public async Task<OrderCreditCheck> GetOrderCreditCheckAsync(string orderId,
        CancellationToken ct = default)
    {
        // The credit check is read unwrapped from the order's sub-route.
        using var response = await SendAsync(HttpMethod.Get, $"/orders/{orderId}/credit-check", ct: ct).ConfigureAwait(false);
        return await ReadUnwrappedAsync<OrderCreditCheck>(response, ct).ConfigureAwait(false);
    }

    public async Task ApproveOrderReturnAsync(string orderId, string returnId,
        CancellationToken ct = default)
    {
        // An empty anonymous object is sent, so the PATCH carries a {} JSON body rather than none.
        using var response = await SendAsync(HttpMethod.Patch, $"/orders/{orderId}/returns/{returnId}/approve",
            new { }, ct: ct).ConfigureAwait(false);
    }

    public async Task RejectOrderReturnAsync(string orderId, string returnId, string reason,
        CancellationToken ct = default)
    {
        // The reason is sent in a field named note.
        using var response = await SendAsync(HttpMethod.Patch, $"/orders/{orderId}/returns/{returnId}/reject",
            new { note = reason }, ct: ct).ConfigureAwait(false);
    }

    public async Task<Invoice> SendInvoiceAsync(string invoiceId, CancellationToken ct = default)
    {
        // A POST with no body; the invoice comes back unwrapped.
        using var response = await SendAsync(HttpMethod.Post, $"/invoices/{invoiceId}/send", ct: ct).ConfigureAwait(false);
        return await ReadUnwrappedAsync<Invoice>(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// POST /api/v1/payments/invoices/{invoiceId}/apply. Returns a nested
    /// {payment:{...}} shape.
    /// </summary>
    public async Task<AllocatedPayment> ApplyPaymentAsync(string invoiceId, ApplyPaymentRequest payload,
        CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"/payments/invoices/{invoiceId}/apply", payload, ct: ct).ConfigureAwait(false);
        // The allocated payment sits under payment, not data, so ReadNestedAsync is given that
        // name. A response without it throws Response missing 'payment'.
        return await ReadNestedAsync<AllocatedPayment>(response, "payment", ct).ConfigureAwait(false);
    }

    public async Task<List<ApplicableCredit>> GetApplicableCreditsAsync(string customerId,
        CancellationToken ct = default)
    {
        // Credits for a customer at the POS are read from data.
        using var response = await SendAsync(HttpMethod.Get,
            $"/pos/customers/{customerId}/applicable-credits", ct: ct).ConfigureAwait(false);
        return await ReadNestedAsync<List<ApplicableCredit>>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/invoices/{id}/applicable-credits.</summary>
    public async Task<List<ApplicableCredit>> GetInvoiceApplicableCreditsAsync(string invoiceId,
        CancellationToken ct = default)
    {
        // The invoice-scoped credits come from the invoice route, with the same data-wrapped list
        // shape.
        using var response = await SendAsync(HttpMethod.Get,
            $"/invoices/{invoiceId}/applicable-credits", ct: ct).ConfigureAwait(false);
        return await ReadNestedAsync<List<ApplicableCredit>>(response, "data", ct).ConfigureAwait(false);
    }

    // --- expenses (transaction history) -----------------------------------

    /// <summary>GET /api/v1/expenses — paginated filtered list.</summary>
    public async Task<ExpenseListResponse> ListExpensesAsync(string? search = null, string? status = null,
        string? from = null, string? to = null, int page = 1, int perPage = 15, CancellationToken ct = default)
    {
        // Four optional filters, each escaped and added only when non-blank; paging defaults to
        // page 1 of 15.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search)) query += $"&search={Uri.EscapeDataString(search)}";
        if (!string.IsNullOrWhiteSpace(status)) query += $"&status={Uri.EscapeDataString(status)}";
        if (!string.IsNullOrWhiteSpace(from)) query += $"&from={Uri.EscapeDataString(from)}";
        if (!string.IsNullOrWhiteSpace(to)) query += $"&to={Uri.EscapeDataString(to)}";

        using var response = await SendAsync(HttpMethod.Get, $"/expenses?{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<ExpenseListResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/expenses/{id} — single row.</summary>
    public async Task<Expense> GetExpenseAsync(string id, CancellationToken ct = default)
    {
        // The expense is read from the root, unlike the void calls below, which unwrap.
        using var response = await SendAsync(HttpMethod.Get, $"/expenses/{id}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<Expense>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/expenses — create.</summary>
    public async Task<Expense> CreateExpenseAsync(UpsertExpenseRequest payload, CancellationToken ct = default)
    {
        // The created expense is read from the root.
        using var response = await SendAsync(HttpMethod.Post, "/expenses", payload, ct: ct).ConfigureAwait(false);
        return await ReadAsync<Expense>(response, ct).ConfigureAwait(false);
    }

    /// <summary>PUT /api/v1/expenses/{id}.</summary>
    public async Task<Expense> UpdateExpenseAsync(string id, UpsertExpenseRequest payload, CancellationToken ct = default)
    {
        // A full PUT; the updated expense is read from the root.
        using var response = await SendAsync(HttpMethod.Put, $"/expenses/{id}", payload, ct: ct).ConfigureAwait(false);
        return await ReadAsync<Expense>(response, ct).ConfigureAwait(false);
    }

    /// <summary>DELETE /api/v1/expenses/{id}.</summary>
    public async Task DeleteExpenseAsync(string id, CancellationToken ct = default)
    {
        // Deletion reads nothing back.
        using var response = await SendAsync(HttpMethod.Delete, $"/expenses/{id}", ct: ct).ConfigureAwait(false);
    }

    /// <summary>PATCH /api/v1/expenses/{id}/approve.</summary>
    public async Task<Expense> ApproveExpenseAsync(string id, string? reviewNotes = null,
        CancellationToken ct = default)
    {
        // Blank or whitespace notes become null before sending, so no empty-string note goes out.
        var body = new ApproveExpenseRequest
        {
            ReviewNotes = string.IsNullOrWhiteSpace(reviewNotes) ? null : reviewNotes,
        };
        using var response = await SendAsync(HttpMethod.Patch, $"/expenses/{id}/approve", body, ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Expense>(response, ct).ConfigureAwait(false);
    }

    /// <summary>PATCH /api/v1/expenses/{id}/reject.</summary>
    public async Task<Expense> RejectExpenseAsync(string id, string reason, CancellationToken ct = default)
    {
        // The reason is sent unmodified. RejectExpenseRequest is reused by the void-request and
        // void-reject calls for the same single reason field.
        var body = new RejectExpenseRequest { Reason = reason };
        using var response = await SendAsync(HttpMethod.Patch, $"/expenses/{id}/reject", body, ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Expense>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /void-request — marks the entry for a void decision.</summary>
    public async Task<Expense> RequestExpenseVoidAsync(string id, string reason, CancellationToken ct = default)
    {
        var body = new RejectExpenseRequest { Reason = reason };
        // Unlike approve and reject, the void calls read the expense with ReadUnwrappedAsync, so a
        // data wrapper is accepted.
        using var response = await SendAsync(HttpMethod.Post, $"/expenses/{id}/void-request", body, ct: ct)
            .ConfigureAwait(false);
        return await ReadUnwrappedAsync<Expense>(response, ct).ConfigureAwait(false);
    }

    /// <summary>PATCH /void-approve.</summary>
    public async Task<Expense> ApproveExpenseVoidAsync(string id, CancellationToken ct = default)
    {
        // A PATCH with no body; the updated expense is read unwrapped.
        using var response = await SendAsync(HttpMethod.Patch, $"/expenses/{id}/void-approve", ct: ct)
            .ConfigureAwait(false);
        return await ReadUnwrappedAsync<Expense>(response, ct).ConfigureAwait(false);
    }

    /// <summary>PATCH /void-reject.</summary>
    public async Task<Expense> RejectExpenseVoidAsync(string id, string reason, CancellationToken ct = default)
    {
        var body = new RejectExpenseRequest { Reason = reason };
        // The reason rides in the shared request type, and the result is unwrapped like the other
        // void calls.
        using var response = await SendAsync(HttpMethod.Patch, $"/expenses/{id}/void-reject", body, ct: ct)
            .ConfigureAwait(false);
        return await ReadUnwrappedAsync<Expense>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/expense-categories — list, optional is_active filter.</summary>
    public async Task<ExpenseCategoryListResponse> ListExpenseCategoriesAsync(bool? isActive = null,
        int page = 1, int perPage = 15, CancellationToken ct = default)
    {
        var query = $"page={page}&per_page={perPage}";
        // A null isActive omits the filter; true and false send 1 and 0.
        if (isActive is not null) query += $"&is_active={(isActive.Value ? 1 : 0)}";

        using var response = await SendAsync(HttpMethod.Get, $"/expense-categories?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<ExpenseCategoryListResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/expense-categories/{id} — single row.</summary>
    public async Task<ExpenseCategory> GetExpenseCategoryAsync(string id, CancellationToken ct = default)
    {
        // A single category is read from the root.
        using var response = await SendAsync(HttpMethod.Get, $"/expense-categories/{id}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<ExpenseCategory>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/expense-categories.</summary>
    public async Task<ExpenseCategory> CreateExpenseCategoryAsync(UpsertExpenseCategoryRequest payload,
        CancellationToken ct = default)
    {
        // The created category is read from the root.
        using var response = await SendAsync(HttpMethod.Post, "/expense-categories", payload, ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<ExpenseCategory>(response, ct).ConfigureAwait(false);
    }

    /// <summary>PUT /api/v1/expense-categories/{id}.</summary>
    public async Task<ExpenseCategory> UpdateExpenseCategoryAsync(string id, UpsertExpenseCategoryRequest payload,
        CancellationToken ct = default)
    {
        // A full PUT; the result is read from the root.
        using var response = await SendAsync(HttpMethod.Put, $"/expense-categories/{id}", payload, ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<ExpenseCategory>(response, ct).ConfigureAwait(false);
    }

    /// <summary>DELETE /api/v1/expense-categories/{id}.</summary>
    public async Task DeleteExpenseCategoryAsync(string id, CancellationToken ct = default)
    {
        // Only the status is checked.
        using var response = await SendAsync(HttpMethod.Delete, $"/expense-categories/{id}", ct: ct)
            .ConfigureAwait(false);
    }

    // --- suppliers (Supplier Management module) ---------------------------

    /// <summary>GET /api/v1/inventory/suppliers.</summary>
    public async Task<SupplierListResponse> ListSuppliersAsync(string? search = null,
        bool activeOnly = false, int page = 1, int perPage = 15, CancellationToken ct = default)
    {
        var query = $"page={page}&per_page={perPage}";
        // search is trimmed before escaping, and active_only=1 appears only when activeOnly is
        // true.
        if (!string.IsNullOrWhiteSpace(search)) query += "&search=" + Uri.EscapeDataString(search.Trim());
        if (activeOnly) query += "&active_only=1";

        using var response = await SendAsync(HttpMethod.Get, $"/inventory/suppliers?{query}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<SupplierListResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/inventory/suppliers/{id} — single row.</summary>
    public async Task<Supplier> GetSupplierAsync(string id, CancellationToken ct = default)
    {
        // The supplier is read from the root.
        using var response = await SendAsync(HttpMethod.Get, $"/inventory/suppliers/{id}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<Supplier>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/inventory/suppliers.</summary>
    public async Task<Supplier> CreateSupplierAsync(UpsertSupplierRequest payload, CancellationToken ct = default)
    {
        // The created supplier is read from the root.
        using var response = await SendAsync(HttpMethod.Post, "/inventory/suppliers", payload, ct: ct).ConfigureAwait(false);
        return await ReadAsync<Supplier>(response, ct).ConfigureAwait(false);
    }

    /// <summary>PUT /api/v1/inventory/suppliers/{id}.</summary>
    public async Task<Supplier> UpdateSupplierAsync(string id, UpsertSupplierRequest payload, CancellationToken ct = default)
    {
        // A full PUT; the updated supplier is read from the root.
        using var response = await SendAsync(HttpMethod.Put, $"/inventory/suppliers/{id}", payload, ct: ct).ConfigureAwait(false);
        return await ReadAsync<Supplier>(response, ct).ConfigureAwait(false);
    }

    /// <summary>DELETE /api/v1/inventory/suppliers/{id}.</summary>
    public async Task DeleteSupplierAsync(string id, CancellationToken ct = default)
    {
        // Deletion reads nothing back.
        using var response = await SendAsync(HttpMethod.Delete, $"/inventory/suppliers/{id}", ct: ct).ConfigureAwait(false);
    }

    // --- payment methods (admin CRUD: /payment-methods) ------------------

    /// <summary>GET /api/v1/payment-methods — accepts a bare array or one under "data".</summary>
    public async Task<List<PaymentMethod>> GetPaymentMethodsAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/payment-methods", ct: ct).ConfigureAwait(false);
        // The body is read as text and parsed by hand, so either response shape is accepted.
        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var document = JsonDocument.Parse(json);
        // A root array is used directly; otherwise the data property is taken if present. Any
        // other shape leaves default(JsonElement), whose kind is Undefined, so the next check
        // returns an empty list.
        var array = document.RootElement.ValueKind == JsonValueKind.Array
            ? document.RootElement
            : document.RootElement.TryGetProperty("data", out var data) ? data : default;
        if (array.ValueKind != JsonValueKind.Array) return new List<PaymentMethod>();
        // The chosen array is re-serialized to text and deserialized with the shared options. A
        // null result also falls back to an empty list.
        return JsonSerializer.Deserialize<List<PaymentMethod>>(array.GetRawText(), ApiJson.Options)
               ?? new List<PaymentMethod>();
    }

    /// <summary>POST /api/v1/payment-methods.</summary>
    public async Task<PaymentMethod> CreatePaymentMethodAsync(UpsertPaymentMethodRequest payload,
        CancellationToken ct = default)
    {
        // The created method is read from the root, not unwrapped.
        using var response = await SendAsync(HttpMethod.Post, "/payment-methods", payload, ct: ct).ConfigureAwait(false);
        return await ReadAsync<PaymentMethod>(response, ct).ConfigureAwait(false);
    }

    /// <summary>PUT /api/v1/payment-methods/{id}.</summary>
    public async Task<PaymentMethod> UpdatePaymentMethodAsync(string id, UpsertPaymentMethodRequest payload,
        CancellationToken ct = default)
    {
        // A full PUT; the updated method is read from the root.
        using var response = await SendAsync(HttpMethod.Put, $"/payment-methods/{id}", payload, ct: ct).ConfigureAwait(false);
        return await ReadAsync<PaymentMethod>(response, ct).ConfigureAwait(false);
    }

    /// <summary>DELETE /api/v1/payment-methods/{id}.</summary>
    public async Task DeletePaymentMethodAsync(string id, CancellationToken ct = default)
    {
        // Deletion reads nothing back.
        using var response = await SendAsync(HttpMethod.Delete, $"/payment-methods/{id}", ct: ct).ConfigureAwait(false);
    }

    // --- staff management -----------------------------------------------

    /// <summary>GET /api/v1/users — staff directory.</summary>
    public async Task<UsersPage> ListUsersAsync(string? search = null, string? roleId = null,
        bool? isActive = null, int page = 1, int perPage = 15, CancellationToken ct = default)
    {
        // is_active goes out as 1 or 0 when set. roleId is escaped and added when it is not null
        // or empty.
        var query = $"page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(search)) query += "&search=" + Uri.EscapeDataString(search);
        if (!string.IsNullOrEmpty(roleId)) query += "&role_id=" + Uri.EscapeDataString(roleId);
        if (isActive is not null) query += "&is_active=" + (isActive.Value ? "1" : "0");
        using var response = await SendAsync(HttpMethod.Get, $"/users?{query}", ct: ct).ConfigureAwait(false);
        return await ReadAsync<UsersPage>(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// PUT /api/v1/users/{id} — profile/role/PIN update.
    /// </summary>
    public async Task UpdateUserAsync(string id, UpdateUserRequest payload, CancellationToken ct = default)
    {
        // The full payload is PUT, and nothing is read back.
        using var response = await SendAsync(HttpMethod.Put, $"/users/{id}", payload,
            ct: ct).ConfigureAwait(false);
    }

    /// <summary>PATCH /api/v1/users/{id}/deactivate.</summary>
    public async Task DeactivateUserAsync(string id, CancellationToken ct = default)
    {
        // A PATCH with no body; success is the status alone.
        using var response = await SendAsync(HttpMethod.Patch, $"/users/{id}/deactivate", ct: ct).ConfigureAwait(false);
    }

    /// <summary>PATCH /api/v1/users/{id}/reactivate.</summary>
    public async Task ReactivateUserAsync(string id, CancellationToken ct = default)
    {
        // Mirrors deactivation with the reactivate sub-route and no body.
        using var response = await SendAsync(HttpMethod.Patch, $"/users/{id}/reactivate", ct: ct).ConfigureAwait(false);
    }

    /// <summary>PATCH /api/v1/users/{id}/pos-pin — set the cashier PIN
    /// (confirmation is sent equal).</summary>
    public async Task SetPosPinAsync(string id, string pin, CancellationToken ct = default)
    {
        // The confirmation is filled with the same pin, so the caller supplies it once.
        using var response = await SendAsync(HttpMethod.Patch, $"/users/{id}/pos-pin",
            new SetPosPinRequest { Pin = pin, PinConfirmation = pin }, ct: ct).ConfigureAwait(false);
    }

    /// <summary>DELETE /api/v1/users/{id}/pos-pin — clear the cashier PIN.</summary>
    public async Task ClearPosPinAsync(string id, CancellationToken ct = default)
    {
        // Clearing is a DELETE on the same sub-route that SetPosPinAsync PATCHes.
        using var response = await SendAsync(HttpMethod.Delete, $"/users/{id}/pos-pin", ct: ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/users/invitations.</summary>
    public async Task<Paginated<UserInvitation>> ListInvitationsAsync(int page = 1, int perPage = 15,
        CancellationToken ct = default)
    {
        // Paging is embedded in the path, with defaults of page 1 and 15 per page.
        using var response = await SendAsync(HttpMethod.Get, $"/users/invitations?page={page}&per_page={perPage}", ct: ct)
            .ConfigureAwait(false);
        return await ReadAsync<Paginated<UserInvitation>>(response, ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/users/invite.</summary>
    public async Task InviteUserAsync(InviteUserRequest payload, CancellationToken ct = default)
    {
        // The invitation is POSTed and only a failing status is reported.
        using var response = await SendAsync(HttpMethod.Post, "/users/invite", payload, ct: ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/users/invitations/{id}/resend.</summary>
    public async Task ResendInvitationAsync(string id, CancellationToken ct = default)
    {
        // A POST with no body on the invitation's resend route.
        using var response = await SendAsync(HttpMethod.Post, $"/users/invitations/{id}/resend", ct: ct).ConfigureAwait(false);
    }

    /// <summary>DELETE /api/v1/users/invitations/{id} — cancel an invitation.</summary>
    public async Task CancelInvitationAsync(string id, CancellationToken ct = default)
    {
        // Cancelling is a DELETE with no body.
        using var response = await SendAsync(HttpMethod.Delete, $"/users/invitations/{id}", ct: ct).ConfigureAwait(false);
    }

    // --- roles & permissions -------------------------------------------

    /// <summary>GET /api/v1/admin/roles.</summary>
    public async Task<List<AdminRole>> ListRolesAsync(CancellationToken ct = default)
    {
        // Roles must be a data property.
        using var response = await SendAsync(HttpMethod.Get, "/admin/roles", ct: ct).ConfigureAwait(false);
        return await ReadNestedAsync<List<AdminRole>>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>GET /api/v1/admin/roles/permissions — the permission catalog.</summary>
    public async Task<List<PermissionDef>> ListPermissionsAsync(CancellationToken ct = default)
    {
        // The permission catalog is read from data.
        using var response = await SendAsync(HttpMethod.Get, "/admin/roles/permissions", ct: ct).ConfigureAwait(false);
        return await ReadNestedAsync<List<PermissionDef>>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>POST /api/v1/admin/roles.</summary>
    public async Task<AdminRole> CreateRoleAsync(CreateRoleRequest payload, CancellationToken ct = default)
    {
        // The created role comes back under data.
        using var response = await SendAsync(HttpMethod.Post, "/admin/roles", payload, ct: ct).ConfigureAwait(false);
        return await ReadNestedAsync<AdminRole>(response, "data", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// PUT /api/v1/admin/roles/{id}/permissions.
    /// </summary>
    public async Task UpdateRolePermissionsAsync(string id, List<string> permissionIds,
        CancellationToken ct = default)
    {
        // The permission ids are wrapped in UpdateRolePermissionsRequest and sent as the PUT body;
        // nothing is read back.
        using var response = await SendAsync(HttpMethod.Put, $"/admin/roles/{id}/permissions",
            new UpdateRolePermissionsRequest { PermissionIds = permissionIds }, ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// DELETE /api/v1/admin/roles/{id}.
    /// </summary>
    public async Task DeleteRoleAsync(string id, CancellationToken ct = default)
    {
        // Deletion reads nothing back.
        using var response = await SendAsync(HttpMethod.Delete, $"/admin/roles/{id}", ct: ct).ConfigureAwait(false);
    }

    // --- transport ------------------------------------------------------

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null,
        bool authenticated = true, Action<HttpRequestMessage>? configure = null,
        CancellationToken ct = default)
    {
        // The path is appended to BaseUrl with its trailing slashes removed, so a base with or
        // without a final slash yields one separator before the path's leading slash. The request
        // is disposed when SendAsync returns.
        using var request = new HttpRequestMessage(method, _context.BaseUrl.TrimEnd('/') + path);
        // Every request asks for JSON, including the multipart uploads whose content is replaced
        // in configure.
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        // The tenant and branch headers are added only when the context holds values, and they are
        // sent on authenticated and unauthenticated calls alike.
        if (!string.IsNullOrEmpty(_context.TenantSlug))
        {
            request.Headers.Add("X-Tenant", _context.TenantSlug);
        }

        if (!string.IsNullOrEmpty(_context.BranchId))
        {
            request.Headers.Add("X-Branch-Id", _context.BranchId);
        }

        // Capture the token this request uses, so the revoke check below compares
        // against it rather than whatever the context holds on completion.
        var sentToken = authenticated ? _context.Token : null;
        // No token, or authenticated set to false, means no Authorization header here. A configure
        // callback can still set one, as PinLoginAsync does.
        if (!string.IsNullOrEmpty(sentToken))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", sentToken);
        }

        // A null body leaves Content unset, which the no-body POSTs and PATCHes rely on. Non-null
        // bodies are serialized with the shared ApiJson.Options.
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: ApiJson.Options);
        }

        // configure runs last, so it can replace the JSON content with multipart content or
        // override the Authorization header set above.
        configure?.Invoke(request);

        // ResponseContentRead buffers the whole body before returning, so the read helpers can
        // parse it after the request object has been disposed.
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Revoke only when the rejected request carried the current session's token.
            var ex = await BuildExceptionAsync(response, ct).ConfigureAwait(false);
            // The error body has already been parsed into the exception, so the response can be
            // released before the revoke decision.
            response.Dispose();
            // currentToken is true only when this request carried a token and the context still
            // holds that same token. For example, a request sent with token A gets its 401 after a
            // new sign-in stored token B; A differs from B, so no revoke is raised.
            var currentToken = !string.IsNullOrEmpty(sentToken) && sentToken == _context.Token;
            // A 401 on the current token raises the revoke event with a null reason. A 403 whose
            // error_code is TRIAL_EXPIRED raises it with the server message plus a sign-in hint.
            // Any other failure just throws.
            if (ex.StatusCode == HttpStatusCode.Unauthorized && currentToken)
            {
                _context.RaiseSessionRevoked(null);
            }
            else if (ex.StatusCode == HttpStatusCode.Forbidden &&
                     ex.ErrorCode == "TRIAL_EXPIRED" && currentToken)
            {
                _context.RaiseSessionRevoked(ex.Message + " Sign in again to renew.");
            }
            // The exception is thrown in every failure case, after any revoke event, so the
            // calling method sees the failure even when the UI has been told to return to sign-in.
            throw ex;
        }

        // On success the caller owns the response; the read helpers dispose it in their finally
        // blocks, and each caller's using disposes it as well.
        return response;
    }

    /// <summary>
    /// Deserializes the whole body as T with the shared options and disposes the response whether
    /// or not that succeeds.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // A JSON body of literal null deserializes to null, and it is turned into a
            // SeldarixApiException rather than returned.
            return await response.Content.ReadFromJsonAsync<T>(ApiJson.Options, ct).ConfigureAwait(false)
                   ?? throw new SeldarixApiException(response.StatusCode, "Empty response body.", null, null);
        }
        finally
        {
            response.Dispose();
        }
    }

    /// <summary>
    /// Reads a successful response, taking the "data" property when the root is an
    /// object that has one and the root itself otherwise.
    /// </summary>
    private static async Task<T> ReadUnwrappedAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // A wrapped body yields the object under data; a bare array or an object without data
            // is deserialized whole.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = document.RootElement;
            // The data property is taken only when the root is an object, so an array root is
            // never probed for data.
            var inner = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) ? data : root;
            return JsonSerializer.Deserialize<T>(inner.GetRawText(), ApiJson.Options)
                   ?? throw new SeldarixApiException(response.StatusCode, "Empty response body.", null, null);
        }
        finally
        {
            response.Dispose();
        }
    }

    /// <summary>
    /// Reads a specific named property out of an otherwise successful response,
    /// rather than deserializing the root as-is like ReadAsync/ReadUnwrappedAsync.
    /// </summary>
    private static async Task<T> ReadNestedAsync<T>(HttpResponseMessage response, string property, CancellationToken ct)
    {
        try
        {
            // Unlike ReadUnwrappedAsync, the property is required. A missing one throws the API
            // exception carrying the response's success status code and the property name.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            if (!document.RootElement.TryGetProperty(property, out var element))
            {
                throw new SeldarixApiException(response.StatusCode, $"Response missing '{property}'.", null, null);
            }

            // A JSON null under the property also counts as empty and throws.
            return JsonSerializer.Deserialize<T>(element.GetRawText(), ApiJson.Options)
                   ?? throw new SeldarixApiException(response.StatusCode, "Empty response body.", null, null);
        }
        finally
        {
            response.Dispose();
        }
    }

    /// <summary>
    /// Starts from a fallback message containing the numeric status, such as Request failed (404).,
    /// and overwrites parts of it from the body when the body is JSON.
    /// </summary>
    private static async Task<SeldarixApiException> BuildExceptionAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        string message = $"Request failed ({(int)response.StatusCode}).";
        string? errorCode = null;
        Dictionary<string, string[]>? validation = null;

        try
        {
            // An empty or non-JSON body fails parsing and lands in the catch below, which keeps
            // the fallback message and leaves the code and validation null.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = document.RootElement;

            // The message is replaced only when the property is a JSON string; a number or object
            // there leaves the fallback.
            if (root.TryGetProperty("message", out var msgElement) && msgElement.ValueKind == JsonValueKind.String)
            {
                message = msgElement.GetString() ?? message;
            }

            // error_code is what SendAsync compares against TRIAL_EXPIRED, so it is taken only
            // from a string value.
            if (root.TryGetProperty("error_code", out var codeElement) && codeElement.ValueKind == JsonValueKind.String)
            {
                errorCode = codeElement.GetString();
            }

            // Only array-valued errors entries are kept, and only the string elements within each.
            // An email entry holding "taken" and the number 5 yields email: [taken], and a name
            // entry whose value is a plain string is dropped.
            if (root.TryGetProperty("errors", out var errElement) && errElement.ValueKind == JsonValueKind.Object)
            {
                validation = new Dictionary<string, string[]>();
                foreach (var prop in errElement.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.Array)
                    {
                        validation[prop.Name] = prop.Value.EnumerateArray()
                            .Where(e => e.ValueKind == JsonValueKind.String)
                            .Select(e => e.GetString()!)
                            .ToArray();
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Non-JSON error body — keep the fallback message.
        }

        // The status code always comes from the response. The error code and validation map stay
        // null unless the body supplied them.
        return new SeldarixApiException(response.StatusCode, message, errorCode, validation);
    }
}
