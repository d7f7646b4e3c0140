using System.ComponentModel;

namespace Licensing
{
	internal partial class MachineKeyLicenseProvider : LicenseProvider
	{
		/// <summary>
		/// Makes the stored fingerprint's MAC group (offset 10) and disk group (offset 20) known, for
		/// the included components, so a licence made before that part went missing still matches.
		/// The readers run first, so their own hashes are in place before the stored ones.
		/// </summary>
		internal static void CheckStoredKey(string storedKey, bool includeComponent1, bool includeComponent2, bool includeComponent3, bool includeComponent4, bool includeComponent5, bool includeComponent6)
		{
			if (includeComponent2)
			{
				QueryMacId();
				knownMacHashes[storedKey.Substring(10, 4)] = storedKey.Substring(10, 4);
			}
			if (includeComponent4)
			{
				QueryNicId();
				knownNicHashes[storedKey.Substring(20, 4)] = storedKey.Substring(20, 4);
			}
		}

		/// <summary>
		/// The key prefix is the protected module's name.
		/// </summary>
		private static void RefreshKeyPrefix()
		{
			KeyPrefix = typeof(ILLicenseModule).Assembly.GetName().Name;
		}
	}
}
