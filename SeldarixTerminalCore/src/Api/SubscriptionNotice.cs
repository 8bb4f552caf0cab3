/*
 * Turns the server's expiry notice into banner text. DaysLeft drives urgency, the past-due state,
 * the title and the message, and dates are shown in local time.
 */
using System;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// Subscription expiry notice for the signed-in tenant — trial end or the
/// end of a paid plan.
/// </summary>
public class SubscriptionNotice
{
	public const int UrgentDays = 3;

	[JsonPropertyName("days_left")] public int DaysLeft { get; set; }
	[JsonPropertyName("ends_at")] public DateTime EndsAt { get; set; }
	[JsonPropertyName("locks_at")] public DateTime? LocksAt { get; set; }

	public string Kind { get; set; } = "";

	public bool IsTrial => Kind == "trial";

	// Urgent when 3 days or fewer remain.
	public bool IsUrgent => DaysLeft <= UrgentDays;

	/// <summary>
	/// Zero days is not past due, so the last day reads "ends today"; IsUrgent stays true for
	/// negative values too.
	/// </summary>
	public bool IsPastDue => DaysLeft < 0;

	public string Title => IsPastDue
		? "Subscription past due"
		: IsTrial ? "Free trial ending soon" : "Subscription ending soon";

	public string Text
	{
		get
		{
			var what = IsTrial ? "free trial" : "subscription";
			if (IsPastDue)
			{
				var text =
					$"This workspace's {what} ended on {EndsAt.ToLocalTime():MMM d, yyyy} and is past due.";
				return LocksAt is { } locks
					? text + $" Sign-in is blocked after {locks.ToLocalTime():MMM d, yyyy}."
					: text;
			}
			// DaysLeft 1 gives "ends tomorrow" and 5 gives "ends in 5 days". The <= 0 branch only
			// sees 0, because negative values return earlier.
			var when = DaysLeft <= 0 ? "today" : DaysLeft == 1 ? "tomorrow" : $"in {DaysLeft} days";
			return $"This workspace's {(IsTrial ? "free trial" : "subscription")} ends {when} " +
				$"({EndsAt.ToLocalTime():MMM d, yyyy}).";
		}
	}
}
