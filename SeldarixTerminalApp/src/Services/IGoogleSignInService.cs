namespace Seldarix.Terminal.App.Services;

/// <summary>Runs the Google sign-in flow for the app.</summary>
public interface IGoogleSignInService
{
    /// <summary>
    /// Signs the user in with Google for the given client id and returns the authorization.
    /// </summary>
    Task<GoogleAuthorization> AuthorizeAsync(string clientId, CancellationToken ct = default);
}
