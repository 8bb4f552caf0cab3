/*
 * Runs an OAuth authorization-code sign-in with PKCE through the default browser and a short-lived
 * HttpListener on 127.0.0.1. A random verifier is hashed into the S256 challenge, a random state
 * ties the reply to this request, and a probed free port forms the redirect URI. The first request
 * the listener receives is answered with a small HTML page and then checked. It must arrive within
 * five minutes or before the caller cancels. Only a reply with no error, the matching state and a
 * non-empty code returns; every other outcome becomes a GoogleSignInException.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Seldarix.Terminal.App.Services;

/// <summary>
/// Google sign-in for a desktop app: the system browser opens Google's authorize page with a PKCE
/// challenge, and the code comes back to a loopback redirect on a free local port. The server
/// exchanges the code; no token is handled here.
/// </summary>
public class GoogleSignInService : IGoogleSignInService
{
    private const string AuthorizeUrl = "https://accounts.google.com/o/oauth2/v2/auth";
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    public async Task<GoogleAuthorization> AuthorizeAsync(string clientId, CancellationToken ct = default)
    {
        // Thirty-two random bytes give a 43-character base64url verifier once the single '=' pad
        // is trimmed. The challenge is the base64url SHA-256 of the verifier's ASCII bytes.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));
        var redirectUri = $"http://127.0.0.1:{FreePort()}/";

        using var listener = new HttpListener();
        listener.Prefixes.Add(redirectUri);
        listener.Start();

        var url = AuthorizeUrl
            + "?response_type=code"
            + "&client_id=" + Uri.EscapeDataString(clientId)
            + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
            + "&scope=" + Uri.EscapeDataString("openid email profile")
            + "&code_challenge=" + challenge
            + "&code_challenge_method=S256"
            + "&state=" + state;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        // The linked source lets either the caller's token or the five-minute limit end the wait.
        // Both surface as OperationCanceledException and are reported with the same message.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);
        HttpListenerContext context;
        try
        {
            context = await listener.GetContextAsync().WaitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            throw new GoogleSignInException("Google sign-in was cancelled or timed out.");
        }

        var query = context.Request.QueryString;
        var error = query["error"];
        var code = query["code"];
        var ok = error == null && query["state"] == state && !string.IsNullOrEmpty(code);
        // The browser gets its page before any exception is thrown, so the tab always receives a
        // response, whichever check fails.
        var page = Encoding.UTF8.GetBytes(ok
            ? "<html><body>Signed in. You can close this window and return to the terminal.</body></html>"
            : "<html><body>Sign-in failed. You can close this window and return to the terminal.</body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page, CancellationToken.None);
        context.Response.Close();

        if (error != null)
            throw new GoogleSignInException(error == "access_denied"
                ? "Google sign-in was cancelled."
                : "Google sign-in failed: " + error);
        if (query["state"] != state)
            throw new GoogleSignInException("Google sign-in failed: the reply did not match this request.");
        if (string.IsNullOrEmpty(code))
            throw new GoogleSignInException("Google sign-in failed: no authorization code was returned.");
        return new GoogleAuthorization(code, verifier, redirectUri);
    }

    /// <summary>
    /// Binding to port 0 lets the operating system choose a free loopback port, which is released
    /// at once so HttpListener can claim it.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
