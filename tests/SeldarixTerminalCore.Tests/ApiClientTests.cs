/*
 * Runs the terminal's API client against a fake HTTP handler that records every request and
 * answers with whatever response the current test has set. Each test swaps the handler's Respond
 * delegate, calls a client method, then checks the thrown exception, the outgoing URL and headers,
 * and the token and revoke state left on the terminal context. The client and the tests share that
 * one context object, so a token changed inside a response delegate is already visible when the
 * client decides whether to revoke. A counter attached to SessionRevoked in the constructor
 * records how many times the client ended the session.
 */
using System.Net;
using System.Text;
using Seldarix.Terminal.Core.Api;
using Xunit;

namespace Seldarix.Terminal.Core.Tests;

public class ApiClientTests
{
    /// <summary>
    /// The context starts with a known session token, tenant slug and branch id, so the header and
    /// revoke assertions have fixed values to compare against.
    /// </summary>
    private readonly TerminalContext _context = new()
        { BaseUrl = "http://server/api/v1/", Token = "session", TenantSlug = "acme", BranchId = "b1" };
    private readonly FakeHandler _handler = new();
    private readonly SeldarixApiClient _api;
    /// <summary>
    /// Stays 0 unless the client treats a response as ending the session.
    /// </summary>
    private int _revoked;

    public ApiClientTests()
    {
        _api = new SeldarixApiClient(new HttpClient(_handler), _context);
        // Subscribed before any request is sent, so every revoke raised during a test is counted.
        _api.SessionRevoked += () => _revoked++;
    }

    [Fact]
    public async Task ErrorBody_BecomesApiExceptionWithMessageCodeAndStringOnlyFieldErrors()
    {
        // The errors object mixes a string, a number and a non-array value. The assertions show
        // that only string entries inside arrays survive: plan_id keeps just "required", and note
        // is dropped entirely.
        _handler.Respond = _ => Reply(HttpStatusCode.UnprocessableEntity, """
            {"message":"Invalid plan","error_code":"SESSION_ACTIVE",
             "errors":{"plan_id":["required",5],"note":"not a list"}}
            """);
        var ex = await Assert.ThrowsAsync<SeldarixApiException>(() => _api.HeartbeatAsync());
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "Invalid plan", "SESSION_ACTIVE"), (ex.StatusCode, ex.Message, ex.ErrorCode));
        Assert.Equal(new[] { "plan_id" }, ex.ValidationErrors!.Keys);
        Assert.Equal(new[] { "required" }, ex.ValidationErrors["plan_id"]);
        // One response sets both flags: it carries the SESSION_ACTIVE error code and a plan_id
        // field error.
        Assert.True(ex.IsPlanRequired && ex.IsSessionActive);

        // A non-JSON body still becomes the API exception, with a generic message built from the
        // status code and no error code. A 502 neither revokes the session nor clears the token.
        _handler.Respond = _ => Reply(HttpStatusCode.BadGateway, "<html>bad gateway</html>");
        ex = await Assert.ThrowsAsync<SeldarixApiException>(() => _api.HeartbeatAsync());
        Assert.Equal(("Request failed (502).", (string?)null), (ex.Message, ex.ErrorCode));
        Assert.Equal((0, "session"), (_revoked, _context.Token));
    }

    [Fact]
    public async Task Unauthorized_OnSessionRequest_RevokesAndClearsToken_ButNotInAuthFlowOrForAStaleToken()
    {
        // Login answers 401, but as an auth-flow call it neither raises SessionRevoked nor clears
        // the token.
        _handler.Respond = _ => Reply(HttpStatusCode.Unauthorized, """{"message":"Bad credentials"}""");

        var login = await Assert.ThrowsAsync<SeldarixApiException>(() => _api.LoginAsync("a@b.c", "x"));
        Assert.Equal("Bad credentials", login.Message);
        Assert.Equal((0, "session"), (_revoked, _context.Token));

        // The delegate stores a newer token while the request is in flight, so the 401 belongs to
        // a stale token. The client leaves "newer" in place and does not revoke.
        _handler.Respond = _ => { _context.Token = "newer"; return Reply(HttpStatusCode.Unauthorized, "{}"); };
        await Assert.ThrowsAsync<SeldarixApiException>(() => _api.HeartbeatAsync());
        Assert.Equal((0, "newer"), (_revoked, _context.Token));

        // Only a 401 for the token that was actually sent clears Token and RevokeReason and raises
        // SessionRevoked, here exactly once.
        _handler.Respond = _ => Reply(HttpStatusCode.Unauthorized, "{}");
        var ex = await Assert.ThrowsAsync<SeldarixApiException>(() => _api.HeartbeatAsync());
        Assert.True(ex.IsUnauthorized);
        Assert.Equal((1, (string?)null, (string?)null), (_revoked, _context.Token, _context.RevokeReason));
    }

    [Fact]
    public async Task Forbidden_RevokesOnlyForExpiredTrial_WithTheServerReason()
    {
        // A 403 with a generic code leaves the session untouched.
        _handler.Respond = _ => Reply(HttpStatusCode.Forbidden, """{"message":"No access.","error_code":"FORBIDDEN"}""");
        await Assert.ThrowsAsync<SeldarixApiException>(() => _api.HeartbeatAsync());
        Assert.Equal((0, "session"), (_revoked, _context.Token));

        // TRIAL_EXPIRED is the 403 that revokes. RevokeReason becomes the server's message with a
        // sign-in hint appended.
        _handler.Respond = _ => Reply(HttpStatusCode.Forbidden, """{"message":"Trial ended.","error_code":"TRIAL_EXPIRED"}""");
        await Assert.ThrowsAsync<SeldarixApiException>(() => _api.HeartbeatAsync());
        Assert.Equal((1, (string?)null, "Trial ended. Sign in again to renew."), (_revoked, _context.Token, _context.RevokeReason));
    }

    [Fact]
    public async Task Headers_CarryTenantBranchAndSessionBearer_LoginSendsNone_PinLoginUsesTerminalToken()
    {
        // The same OK body answers both heartbeat and login. After login, the context holds its
        // token.
        _handler.Respond = _ => Reply(HttpStatusCode.OK, """{"token":"fresh"}""");
        await _api.HeartbeatAsync();
        var sent = _handler.Requests[^1];
        Assert.Equal("http://server/api/v1/auth/heartbeat", sent.RequestUri!.ToString());
        Assert.Equal(("acme", "b1"), (sent.Headers.GetValues("X-Tenant").Single(), sent.Headers.GetValues("X-Branch-Id").Single()));
        Assert.Equal("Bearer session", sent.Headers.Authorization!.ToString());
        Assert.Equal("application/json", sent.Headers.Accept.Single().MediaType);

        // Login goes out with no Authorization header at all.
        await _api.LoginAsync("a@b.c", "x");
        Assert.Null(_handler.Requests[^1].Headers.Authorization);
        Assert.Equal("fresh", _context.Token);

        // With no terminal token, PIN login throws before sending anything; the request count
        // staying at two proves nothing went out.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _api.PinLoginAsync(null, "1234"));
        Assert.Equal(2, _handler.Requests.Count);
        _context.TerminalToken = "till";
        // Once a terminal token is set, PIN login authenticates with it rather than the session
        // token and marks the context as a PIN session.
        await _api.PinLoginAsync(null, "1234");
        Assert.Equal("Bearer till", _handler.Requests[^1].Headers.Authorization!.ToString());
        Assert.True(_context.IsPinSession);
    }

    [Fact]
    public async Task SuccessWithNullBodyOrMissingWrapper_IsAnError()
    {
        // A literal JSON null body on a 200 is rejected instead of producing a null result.
        _handler.Respond = _ => Reply(HttpStatusCode.OK, "null");
        Assert.Equal("Empty response body.", (await Assert.ThrowsAsync<SeldarixApiException>(() => _api.MeAsync())).Message);

        // GetBranchAsync expects its payload wrapped in "data", so a bare object is rejected.
        _handler.Respond = _ => Reply(HttpStatusCode.OK, """{"id":"b1"}""");
        Assert.Equal("Response missing 'data'.",
            (await Assert.ThrowsAsync<SeldarixApiException>(() => _api.GetBranchAsync("b1"))).Message);
    }

    [Fact]
    public async Task SignOut_ClearsTokenOnlyOnceServerAccepts_PinSignOutAlsoEndsPinSession()
    {
        // A failed logout keeps the token, and only a successful one clears it.
        _handler.Respond = _ => Reply(HttpStatusCode.InternalServerError, "{}");
        await Assert.ThrowsAsync<SeldarixApiException>(() => _api.LogoutAsync());
        Assert.Equal("session", _context.Token);
        _handler.Respond = _ => Reply(HttpStatusCode.OK, "{}");
        await _api.LogoutAsync();
        Assert.Equal((HttpMethod.Post, "/api/v1/auth/logout"), (_handler.Requests[^1].Method, _handler.Requests[^1].RequestUri!.AbsolutePath));
        Assert.Null(_context.Token);

        (_context.Token, _context.IsPinSession) = ("pin", true);
        // PIN sign-out follows the same rule and also leaves IsPinSession set until the server
        // accepts.
        _handler.Respond = _ => Reply(HttpStatusCode.InternalServerError, "{}");
        await Assert.ThrowsAsync<SeldarixApiException>(() => _api.PinLogoutAsync());
        Assert.Equal(("pin", true), (_context.Token, _context.IsPinSession));
        _handler.Respond = _ => Reply(HttpStatusCode.OK, "{}");
        await _api.PinLogoutAsync();
        Assert.Equal((HttpMethod.Post, "/api/v1/pos/pin-logout"), (_handler.Requests[^1].Method, _handler.Requests[^1].RequestUri!.AbsolutePath));
        Assert.Equal(((string?)null, false), (_context.Token, _context.IsPinSession));
    }

    /// <summary>
    /// Every canned reply is labelled UTF-8 JSON, whatever its status.
    /// </summary>
    private static HttpResponseMessage Reply(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Records each request in arrival order and answers synchronously through the current Respond
    /// delegate, which defaults to 200 with an empty JSON object.
    /// </summary>
    private sealed class FakeHandler : HttpMessageHandler
    {
        public Func<HttpRequestMessage, HttpResponseMessage> Respond { get; set; } = _ => Reply(HttpStatusCode.OK, "{}");
        public List<HttpRequestMessage> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The request is recorded before the delegate runs, so it is counted even if the
            // delegate throws.
            Requests.Add(request);
            return Task.FromResult(Respond(request));
        }
    }
}
