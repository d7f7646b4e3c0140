using Xunit;
using Provider = Licensing.MachineKeyLicenseProvider;

namespace Licensing.Tests
{
	public class HardwareIdentityTests
	{
		/// <summary>
		/// The key has six dash groups. The third and fifth are registered as MAC and NIC hashes
		/// only when the second and fourth flags are true.
		/// </summary>
		[Fact]
		public void StoredKeyMakesItsMacAndDiskGroupsKnownForIncludedComponents()
		{
			Provider.CheckStoredKey("AAAA-BBBB-M1M1-CCCC-D1D1-EEEE", true, true, true, true, true, true);
			Assert.True(Provider.IsKnownMacHash("M1M1"));
			Assert.True(Provider.IsKnownNicHash("D1D1"));

			Provider.CheckStoredKey("AAAA-BBBB-M2M2-CCCC-D2D2-EEEE", true, false, true, false, true, true);
			Assert.False(Provider.IsKnownMacHash("M2M2"));
			Assert.False(Provider.IsKnownNicHash("D2D2"));
		}
	}
}
