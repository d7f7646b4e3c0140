/*
 * Turns six boolean options into a hardware id string and reads them back from such a string, both
 * through Licensing.MachineKeyLicenseProvider. BuildLicenseString holds the provider's InitLock
 * while it checks the license and builds the fingerprint. ParseLicenseFlags runs
 * ValidateMachineKey over a loader labelled with the id and returns the six results in the
 * caller's order.
 */
using System.Threading;

namespace LicenseHelpers
{
	internal class HardwareIdGenerator
	{
		/// <summary>
		/// Builds a hardware id under InitLock after CheckLicense. The flags reach BuildMachineFingerprint
		/// reordered: second is passed fourth, third second, fourth third.
		/// </summary>
		public static string BuildLicenseString(bool first, bool second, bool third, bool fourth, bool fifth, bool sixth)
		{
			bool lockTaken = false;
			string result;
			object value = null;
			try
			{
				// Assigning InitLock to value inside Enter means the finally releases exactly the
				// object that was locked, and lockTaken keeps Exit from running if Enter never
				// acquired it.
				Monitor.Enter(value = Licensing.MachineKeyLicenseProvider.InitLock, ref lockTaken);
				Licensing.MachineKeyLicenseProvider.CheckLicense(false);
				result = Licensing.MachineKeyLicenseProvider.BuildMachineFingerprint(first, third, fourth, second, fifth, sixth, true);
				return result;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(value);
				}
			}
		}

		public static void ParseLicenseFlags(string hardwareId, out bool first, out bool second, out bool third, out bool fourth, out bool fifth, out bool sixth)
		{
			Licensing.MachineKeyLicenseProvider.LicenseDataLoader loader = new Licensing.MachineKeyLicenseProvider.LicenseDataLoader();
			loader.AllowTransfer = true;
			loader.RequireInternet = true;
			loader.LockToMachine = true;
			loader.ValidateOnStart = true;
			loader.AllowTrial = true;
			loader.NotifyByEmail = true;
			// The id reaches ValidateMachineKey only as the loader's SignatureKeyLabel, after all
			// six loader flags are switched on.
			loader.SignatureKeyLabel = hardwareId;
			bool parsed1 = false;
			bool parsed2 = false;
			bool parsed3 = false;
			bool parsed4 = false;
			bool parsed5 = false;
			bool parsed6 = false;
			Licensing.MachineKeyLicenseProvider.ValidateMachineKey(0, loader, ref parsed1, ref parsed2, ref parsed3, ref parsed4, ref parsed5, ref parsed6);
			// Results arrive in provider order, so second reads slot four, third slot two and
			// fourth slot three, undoing the swap in BuildLicenseString: a caller's second of true
			// built into slot four comes back as second true.
			first = parsed1;
			second = parsed4;
			third = parsed2;
			fourth = parsed3;
			fifth = parsed5;
			sixth = parsed6;
		}
	}
}
