namespace LicenseCodes
{
	/// <summary>
	/// The outcome of a licence check. Invalid comes first, so a status that was never set refuses.
	/// </summary>
	internal enum LicenseStatus
	{
		Invalid,
		Revoked,
		Blocked,
		Tampered,
		Rejected,
		Expired,
		SubscriptionExpired,
		Valid
	}
}
