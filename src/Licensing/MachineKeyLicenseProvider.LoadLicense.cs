using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Licensing
{
	internal partial class MachineKeyLicenseProvider : LicenseProvider
	{
		/// <summary>
		/// The licence check. The licence comes from licenseBytes when they are handed in, else from
		/// the licence file beside the module; one that cannot be found, read or verified is no
		/// valid licence. readOnly only reads it. Otherwise the hardware lock, the licence servers
		/// and the trial watchers that the licence asks for run, the outcome goes to HostContext, and
		/// a refused licence throws when allowExceptions is set. Returns the LicenseSerializer
		/// holding the licence's LicenseDataLoader, or null.
		/// </summary>
		internal License LoadLicense(LicenseContext context, Type type, object instance, bool allowExceptions, bool readOnly, bool unusedFlag1, bool unusedFlag2, string unusedText1, string unusedText2, byte[] licenseBytes, bool silent, bool unusedFlag3, bool unusedFlag4)
		{
			string fileName = new LicenseDataLoader().LicenseFileName;
			string licenseFile = null;
			byte[] bytes = licenseBytes;
			LicenseDataLoader loader = null;
			try
			{
				if (bytes == null)
				{
					licenseFile = Path.Combine(GetLicenseDirectory(context), fileName);
					bytes = File.ReadAllBytes(licenseFile);
				}
				if (LicenseDataLoader.TryLoadLicense(bytes))
				{
					LicenseDataLoader signedLoader = new LicenseDataLoader();
					signedLoader.ReadSignedBody(bytes);
					loader = signedLoader;
				}
			}
			catch
			{
			}
			LicenseSerializer serializer = null;
			if (loader != null)
			{
				serializer = new LicenseSerializer(this, "");
				serializer.state = loader;
			}
			if (readOnly)
			{
				return serializer;
			}
			LicenseCodes.LicenseStatus status = loader != null ? LicenseCodes.LicenseStatus.Valid : LicenseCodes.LicenseStatus.Invalid;
			if (status == LicenseCodes.LicenseStatus.Valid && loader.ShowReminder)
			{
				bool internetPartMatches = false, machinePartMatches = false, startPartMatches = false, trialPartMatches = false, transferPartMatches = false, emailPartMatches = false;
				if (!ValidateMachineKey(loader.RetryDelaySeconds, loader, ref internetPartMatches, ref machinePartMatches, ref startPartMatches, ref trialPartMatches, ref transferPartMatches, ref emailPartMatches))
				{
					status = LicenseCodes.LicenseStatus.Invalid;
				}
			}
			if (status == LicenseCodes.LicenseStatus.Valid && loader.ServerUrl.Length > 0)
			{
				TryLoadLicense(KeyMaterial, IvMaterial, bytes, loader, loader, ref status, silent);
			}
			if (status == LicenseCodes.LicenseStatus.Valid && loader.FloatingLicense)
			{
				string sessionToken;
				TryActivateRemoteLicense(KeyMaterial, IvMaterial, loader, loader, ref status, silent, false, out sessionToken, System.ServiceModel.SecurityMode.None, null);
			}
			if (status == LicenseCodes.LicenseStatus.Valid)
			{
				SetUpWatchers(loader, bytes);
			}
			LicenseState.LicenseInfo info = status == LicenseCodes.LicenseStatus.Valid ? new LicenseState.LicenseInfo(bytes) : new LicenseState.LicenseInfo();
			LicenseHost.HostContext.Current().Store(info, status, licenseBytes != null ? ConnectionModel.ConnectionMode.ExternalAssembly : ConnectionModel.ConnectionMode.HDD, bytes, licenseFile);
			if (status == LicenseCodes.LicenseStatus.Valid)
			{
				return serializer;
			}
			if (allowExceptions)
			{
				// The message names the licence folder; where that cannot be found the exception
				// keeps its own message.
				string message = null;
				try
				{
					bool designTime = context != null && context.UsageMode == LicenseUsageMode.Designtime;
					message = designTime ? FormatDesignTimeError(fileName) : FormatRuntimeError(fileName);
				}
				catch
				{
				}
				throw new LicenseException(type, instance, message);
			}
			return null;
		}

		/// <summary>
		/// One watcher of each kind at most, with the LicenseData that LicenseInfo.LoadState reads
		/// and one AttemptCounter of MaxRetries; StartWatchers starts their timers.
		/// </summary>
		private static void SetUpWatchers(LicenseDataLoader loader, byte[] licenseBytes)
		{
			DataLoader = loader;
			GenerateLicenseKey(true);
			LicenseData data = null;
			LoadFromRegistry(ref data, null, true);
			LoadFromAssemblyAndDrives(ref data, typeof(LicenseState.LicenseInfo), null);
			LoadFromCommonAppData(ref data, null, true);
			if (data == null)
			{
				data = new LicenseData();
			}
			AttemptCounter counter = new AttemptCounter();
			counter.maxAttempts = loader.MaxRetries;
			Type owner = typeof(LicenseState.LicenseInfo);
			if (loader.RequireSignature && ExpiryWatcher.instance == null)
			{
				ExpiryWatcher.instance = new ExpiryWatcher(loader, data, owner, KeyMaterial, licenseBytes);
				ExpiryWatcher.instance.counter = counter;
			}
			if (loader.ShowWarnings && UsageWatcher.instance == null)
			{
				UsageWatcher.instance = new UsageWatcher(loader, data, owner, KeyMaterial, licenseBytes);
				UsageWatcher.instance.counter = counter;
			}
			if (loader.LogVerbose && RunCountWatcher.instance == null)
			{
				RunCountWatcher.instance = new RunCountWatcher(loader, data, owner, KeyMaterial, licenseBytes);
				RunCountWatcher.instance.counter = counter;
			}
		}

		/// <summary>
		/// Starts the watchers that are not running yet: the expiry and usage checks repeat every
		/// HeartbeatSeconds, the run count is checked once a run, and the clock every HeartbeatSeconds
		/// from a first reading taken here, when the licence does not allow clock rollback.
		/// </summary>
		internal static void StartWatchers()
		{
			lock (SyncRoot)
			{
				if (DataLoader == null)
				{
					return;
				}
				int period = DataLoader.HeartbeatSeconds * 1000;
				if (ExpiryWatcher.instance != null && ExpiryWatcher.instance.refreshTimer == null)
				{
					ExpiryWatcher.instance.refreshTimer = new System.Threading.Timer(new TimerCallback(ExpiryWatcher.instance.CheckExpiry), null, 0, period);
				}
				if (UsageWatcher.instance != null && UsageWatcher.instance.timer == null)
				{
					UsageWatcher.instance.timer = new System.Threading.Timer(new TimerCallback(UsageWatcher.instance.CheckUsage), null, 0, period);
				}
				if (RunCountWatcher.instance != null && RunCountWatcher.instance.timer == null)
				{
					RunCountWatcher.instance.timer = new System.Threading.Timer(new TimerCallback(RunCountWatcher.instance.CheckRunCount), null, 0, Timeout.Infinite);
				}
				if (!DataLoader.AllowClockRollback && validationTimer == null)
				{
					validationTimer = new System.Timers.Timer(period);
					validationTimer.Elapsed += new System.Timers.ElapsedEventHandler(CheckClockRollback);
					lastCheckTime = DateTime.Now;
					validationTimer.Start();
				}
			}
		}

		internal static void ShowMessage(string message)
		{
			MessageBox.Show(message);
		}

		/// <summary>
		/// The detections that the watchers of one check share. With CheckSystemClock a watcher
		/// acts only once attemptCount reaches maxAttempts.
		/// </summary>
		internal class AttemptCounter
		{
			internal int attemptCount;

			internal int maxAttempts;
		}

		internal partial class ExpiryWatcher
		{
			internal static ExpiryWatcher instance;

			internal System.Threading.Timer refreshTimer;

			private LicenseDataLoader settings;

			private LicenseData context;

			internal AttemptCounter counter;

			private bool isActive;

			private Type targetType;

			private byte[] keyData;

			private byte[] signatureData;

			public ExpiryWatcher(LicenseDataLoader settings, LicenseData context, Type targetType, byte[] keyData, byte[] signatureData)
			{
				this.settings = settings;
				this.context = context;
				this.targetType = targetType;
				this.keyData = keyData;
				this.signatureData = signatureData;
			}
		}

		/// <summary>
		/// Refreshes the stored identity once, 500 ms after CheckLicense found it.
		/// </summary>
		private static class Heartbeat
		{
			internal static System.Threading.Timer ReleaseTimer;

			/// <summary>
			/// Stops the timer and, unless the program is exiting, rebuilds the identity on a
			/// background worker.
			/// </summary>
			internal static void OnTimerTick(object state)
			{
				ReleaseTimer.Dispose();
				if (!isExiting)
				{
					BackgroundWorker worker = new BackgroundWorker();
					worker.DoWork += new DoWorkEventHandler(OnWorkerDoWork);
					worker.RunWorkerAsync();
				}
			}
		}

		private class ReminderTimer
		{
			internal static System.Threading.Timer shutdownTimer;

			/// <summary>
			/// Ends the process with exit code 1, as the callers do after their message.
			/// </summary>
			internal void OnShutdownTimer(object state)
			{
				try
				{
					TerminateProcess(GetCurrentProcess(), 1);
				}
				catch
				{
				}
			}
		}

		internal partial class LicenseDataLoader
		{
			internal bool IsSubscription;

			internal bool FloatingLicense;

			/// <summary>
			/// Reads the signed body that follows the Int32 length and the signature: UTF-16 text of
			/// name|value pairs, split as LicenseData splits its text. A name of one of this class's
			/// fields sets that field, its value parsed invariantly; other names go to ValueCache.
			/// </summary>
			internal void ReadSignedBody(byte[] signedBlob)
			{
				int signatureLength = BitConverter.ToInt32(signedBlob, 0);
				string[] parts = Encoding.Unicode.GetString(signedBlob, 4 + signatureLength, signedBlob.Length - 4 - signatureLength).Split('|');
				for (int index = 0; index < parts.Length / 2; index++)
				{
					string name = parts[index * 2];
					string value = parts[index * 2 + 1];
					FieldInfo field = typeof(LicenseDataLoader).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
					if (field != null && (field.FieldType.IsPrimitive || field.FieldType == typeof(string) || field.FieldType == typeof(DateTime)))
					{
						field.SetValue(this, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
					}
					else
					{
						ValueCache[name] = value;
					}
				}
			}
		}
	}
}
