/*
 * Carries a failed API call's HTTP status, optional error code and per-field validation messages,
 * and exposes three flags derived from them.
 */
using System.Net;
using System.Text.Json;

namespace Seldarix.Terminal.Core.Api;

public class SeldarixApiException : Exception
{
    public HttpStatusCode StatusCode { get; }
    public string? ErrorCode { get; }
    public IReadOnlyDictionary<string, string[]>? ValidationErrors { get; }

    public SeldarixApiException(
        HttpStatusCode statusCode,
        string message,
        string? errorCode = null,
        IReadOnlyDictionary<string, string[]>? validationErrors = null)
        : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
        ValidationErrors = validationErrors;
    }

    /// <summary>
    /// Exact, case-sensitive match on the code; a null ErrorCode gives false.
    /// </summary>
    public bool IsSessionActive => ErrorCode == "SESSION_ACTIVE";
    /// <summary>
    /// A null ValidationErrors makes the lifted comparison null == true, which is false.
    /// </summary>
    public bool IsPlanRequired => ValidationErrors?.ContainsKey("plan_id") == true;
    public bool IsUnauthorized => StatusCode == HttpStatusCode.Unauthorized;
}
