/*
 * Gives static access to the license that LicenseHost.HostContext reports as current, or to that
 * license's filtered type.
 */
namespace LicenseAccess
{
	internal static class LicenseAccessor
	{
		public static LicenseState.LicenseInfo GetLicenseInfo()
		{
			return LicenseHost.HostContext.GetCurrentLicense();
		}

		public static LicenseCodes.LicenseStatus GetLicenseType()
		{
			return LicenseHost.HostContext.GetCurrentLicense().GetLicenseType();
		}
	}
}
