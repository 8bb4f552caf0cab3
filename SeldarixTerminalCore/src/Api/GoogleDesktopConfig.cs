using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// Google sign-in configuration for the desktop client — public values only.
/// </summary>
public class GoogleDesktopConfig
{
	/// <summary>
	/// Null when the workspace has no Google sign-in configured; only the public client id is
	/// carried.
	/// </summary>
	[JsonPropertyName("client_id")] public string? ClientId { get; set; }
}
