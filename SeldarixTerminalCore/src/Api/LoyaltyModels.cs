/*
 * Read models for a customer's loyalty points: the account inside a response envelope, and
 * individual point transactions, each with the balance left after it.
 */
using System;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

public class LoyaltyResponse
{
	/// <summary>
	/// Null when the response has no loyalty object.
	/// </summary>
	public LoyaltyAccount? Loyalty { get; set; }
}

public class LoyaltyAccount
{
	public decimal Balance { get; set; }
	[JsonPropertyName("peso_equivalent")] public decimal PesoEquivalent { get; set; }
	[JsonPropertyName("total_earned")] public decimal TotalEarned { get; set; }
	[JsonPropertyName("total_redeemed")] public decimal TotalRedeemed { get; set; }
	[JsonPropertyName("can_redeem")] public bool CanRedeem { get; set; }
	[JsonPropertyName("minimum_redeem_points")] public decimal MinimumRedeemPoints { get; set; }
	[JsonPropertyName("earn_rate")] public decimal EarnRate { get; set; }
	[JsonPropertyName("points_per_peso")] public decimal PointsPerPeso { get; set; }
	[JsonPropertyName("last_earned_at")] public DateTime? LastEarnedAt { get; set; }
}

public class LoyaltyTransaction
{
	public string Id { get; set; } = "";
	public string? Type { get; set; }
	public decimal Points { get; set; }
	/// <summary>
	/// Points and BalanceAfter are taken as sent; nothing here checks that consecutive rows add up.
	/// </summary>
	[JsonPropertyName("balance_after")] public decimal BalanceAfter { get; set; }
	[JsonPropertyName("transacted_at")] public DateTime? TransactedAt { get; set; }
	public string? Description { get; set; }
	[JsonPropertyName("performed_by")] public UserRef? PerformedBy { get; set; }
}
