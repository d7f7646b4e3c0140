using System;
using System.ComponentModel;
using System.IO;
using LicenseAccess;
using LicenseHelpers;
using LicenseState;
using Licensing;

namespace Example
{
	/// <summary>
	/// Does the protected program's part: starts the check, reads the licence, validates a
	/// licensed component, and tries the hardware id and customer name calls.
	/// Arguments, each optional: a licence file, a hardware id, a customer name.
	/// </summary>
	internal static class Program
	{
		[LicenseProvider(typeof(MachineKeyLicenseProvider))]
		private class ProtectedComponent
		{
		}

		/// <summary>
		/// Runs one call and prints its result, or the exception type and message, so a failing
		/// call never stops the calls after it.
		/// </summary>
		private static void Report(string call, Func<object> action)
		{
			try
			{
				Console.WriteLine("{0}: {1}", call, action());
			}
			catch (Exception error)
			{
				Console.WriteLine("{0} threw {1}: {2}", call, error.GetType().FullName, error.Message);
			}
		}

		private static void Main(string[] args)
		{
			// The check is started first so the calls that follow read the licence state it sets
			// up.
			Report("EnsureInitialized", () => { MachineKeyLicenseProvider.EnsureInitialized(); return "returned"; });
			Report("GetLicenseType", () => LicenseAccessor.GetLicenseType());
			Report("GetLicenseInfo", () =>
			{
				LicenseInfo info = LicenseAccessor.GetLicenseInfo();
				return string.Format("ExpirationDate {0:u}, ExpirationDays {1}, Executions {2}, HardwareID '{3}', FloatingLicense {4}", info.ExpirationDate, info.ExpirationDays, info.Executions, info.HardwareID, info.FloatingLicense);
			});
			// Validate reads the LicenseProvider attribute on ProtectedComponent and throws
			// LicenseException when the provider refuses, which Report prints.
			Report("LicenseManager.Validate", () => { LicenseManager.Validate(typeof(ProtectedComponent)); return "granted"; });
			if (args.Length > 0)
			{
				// A missing or unreadable file throws from File.ReadAllBytes, which is reported
				// like any other failure.
				Report("new LicenseInfo(" + args[0] + ")", () => new LicenseInfo(File.ReadAllBytes(args[0])).ExpirationDate);
			}
			Report("BuildLicenseString", () => "'" + HardwareIdGenerator.BuildLicenseString(true, true, true, true, true, true) + "'");
			if (args.Length > 1)
			{
				Report("ParseLicenseFlags(" + args[1] + ")", () =>
				{
					bool first, second, third, fourth, fifth, sixth;
					HardwareIdGenerator.ParseLicenseFlags(args[1], out first, out second, out third, out fourth, out fifth, out sixth);
					return string.Join(" ", first, second, third, fourth, fifth, sixth);
				});
			}
			if (args.Length > 2)
			{
				// SaveState and LoadState use the same instance, so LoadState runs after the state
				// has been saved.
				LicenseInfo info = LicenseAccessor.GetLicenseInfo();
				Report("SaveState('" + args[2] + "')", () => { info.SaveState(args[2]); return "returned"; });
				Report("LoadState", () => "'" + info.LoadState() + "'");
			}
		}
	}
}
