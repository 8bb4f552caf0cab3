namespace Seldarix.Terminal.App.Services;

/// <summary>
/// What the browser sign-in hands back: the authorization code with the PKCE verifier and the
/// redirect URI it was issued for, all three sent on to the server's Google login.
/// </summary>
public sealed record GoogleAuthorization(string Code, string CodeVerifier, string RedirectUri);

/// <summary>A Google sign-in that couldn't complete; the message is shown to the user as it is.</summary>
public class GoogleSignInException : Exception
{
    public GoogleSignInException(string message) : base(message)
    {
    }
}
