using System.IO;
using System.Windows.Forms;

namespace LicenseHost
{
	/// <summary>
	/// The program's side of the licence check: holds the outcome of the last check and ends the
	/// program when a check refuses.
	/// </summary>
	internal class HostContext
	{
		internal delegate void ExitingHandler();

		/// <summary>
		/// Raised before the program is asked to exit.
		/// </summary>
		internal static event ExitingHandler Exiting;

		/// <summary>
		/// Set once a check was asked for through GetLicense.
		/// </summary>
		internal static bool CheckRequested;

		private static readonly HostContext current = new HostContext();

		private LicenseState.LicenseInfo license = new LicenseState.LicenseInfo();

		private byte[] licenseData;

		private string licenseFile;

		internal static HostContext Current()
		{
			return current;
		}

		/// <summary>
		/// A default licence, which is Invalid, until a check has run.
		/// </summary>
		internal static LicenseState.LicenseInfo GetCurrentLicense()
		{
			return current.license;
		}

		/// <summary>
		/// Starts the watchers that the last check set up.
		/// </summary>
		internal static void StartWatchers()
		{
			Licensing.MachineKeyLicenseProvider.StartWatchers();
		}

		internal static void Shutdown()
		{
			ExitingHandler handler = Exiting;
			if (handler != null)
			{
				handler();
			}
			Application.Exit();
		}

		internal static void NotifyLicenseFailure()
		{
			Shutdown();
		}

		internal void Store(LicenseState.LicenseInfo info, LicenseCodes.LicenseStatus status, ConnectionModel.ConnectionMode mode, byte[] data, string file)
		{
			info.SetLicenseType(status);
			info.SetConnectionMode(mode);
			// The watchers set these counts only when they change, so a new check keeps them.
			info.SetGracePeriod(license.GetGracePeriod());
			info.SetTimeSkewTolerance(license.GetTimeSkewTolerance());
			license = info;
			licenseData = data;
			licenseFile = file;
		}

		internal void SetStatus(LicenseCodes.LicenseStatus status)
		{
			license.SetLicenseType(status);
		}

		/// <summary>
		/// The days used, beside the licence's ExpirationDays.
		/// </summary>
		internal void SetUsedDays(int days)
		{
			license.SetGracePeriod(days);
		}

		/// <summary>
		/// The runs so far, beside the licence's GlobalTime.
		/// </summary>
		internal void SetRunCount(int runs)
		{
			license.SetTimeSkewTolerance(runs);
		}

		internal ConnectionModel.ConnectionMode GetConnectionMode()
		{
			return license.GetConnectionMode();
		}

		internal byte[] GetLicenseData()
		{
			return licenseData;
		}

		/// <summary>
		/// Writes the licence file the last check read. A failed write is silent, as the watchers
		/// that call this go on to end the program.
		/// </summary>
		internal void SaveToDisk(byte[] data)
		{
			try
			{
				File.WriteAllBytes(licenseFile, data);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Keeps the bytes as the handed-in licence.
		/// </summary>
		internal void SaveToAssembly(byte[] data)
		{
			licenseData = data;
		}
	}
}
