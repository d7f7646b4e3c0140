/*
 * Holds the terms of one license as plain fields, plus a sorted list of string attributes. The
 * parameterless constructor only sets defaults. The byte-array constructor decodes the bytes
 * through MachineKeyLicenseProvider.LoadLicense and copies the resulting loader's values field by
 * field. GetLicenseType lets a stored last type override the plain license type. LoadState and
 * SaveState work outside those fields: under the provider's SyncRoot lock they read or rewrite the
 * customer name kept in the provider's stored license data.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Threading;

namespace LicenseState
{
	internal class LicenseInfo
	{
		public bool FloatingLicense
		{
			get
			{
				return floatingLicense;
			}
			set
			{
				floatingLicense = value;
			}
		}

		/// <summary>
		/// The byte constructor fills this from the loader's LicenseFileName; otherwise it holds
		/// string-table entry 9804.
		/// </summary>
		public string LicenseServer
		{
			get
			{
				return licenseServer;
			}
			set
			{
				licenseServer = value;
			}
		}

		/// <summary>
		/// Both constructors start this at DateTime.Now, so a license built without data reports
		/// its own creation moment.
		/// </summary>
		public DateTime ExpirationDate
		{
			get
			{
				return expirationDate;
			}
			set
			{
				expirationDate = value;
			}
		}

		public int ExpirationDays
		{
			get
			{
				return expirationDays;
			}
			set
			{
				expirationDays = value;
			}
		}

		public int Executions
		{
			get
			{
				return executions;
			}
			set
			{
				executions = value;
			}
		}

		public int Runtime
		{
			get
			{
				return runtime;
			}
			set
			{
				runtime = value;
			}
		}

		public int GlobalTime
		{
			get
			{
				return globalTime;
			}
			set
			{
				globalTime = value;
			}
		}

		public int Instances
		{
			get
			{
				return instances;
			}
			set
			{
				instances = value;
			}
		}

		/// <summary>
		/// Defaults to ConfigKeys.SignatureKeyName until the byte constructor copies the loader's
		/// SignatureKeyLabel.
		/// </summary>
		public string HardwareID
		{
			get
			{
				return hardwareId;
			}
			set
			{
				hardwareId = value;
			}
		}

		private DateTime expirationDate;

		private bool isPerpetual;

		private bool isTimeLimited;

		private int expirationDays;

		private int gracePeriod;

		private int executions;

		private int revision;

		private int executionLimit;

		private bool requiresNetwork;

		private bool allowVirtualization;

		private int runtime;

		private bool requiresSignature;

		private int globalTime;

		private int timeSkewTolerance;

		private int instances;

		private bool usesHardwareLock;

		private bool isRevoked;

		private bool requiresHardwareId;

		private string hardwareId;

		/// <summary>
		/// Sorted by key, with keys and values stored as strings when filled by the byte
		/// constructor.
		/// </summary>
		private SortedList attributes;

		/// <summary>
		/// Neither constructor sets this, so it keeps the enum's zero value until SetLicenseType is
		/// called.
		/// </summary>
		private LicenseCodes.LicenseStatus licenseType;

		private LicenseCodes.LicenseStatus protectionLevel;

		private LicenseCodes.LicenseStatus validationLevel;

		private ConnectionModel.ConnectionMode connectionMode;

		private bool isActivated;

		private string licenseServer;

		private bool floatingLicense;

		private string activationKey;

		private bool allowsOffline;

		private bool allowsRenewal;

		private bool requiresInternet;

		private bool allowsTransfer;

		private bool logsUsage;

		private bool sendsNotifications;

		private bool isUnlimited;

		/// <summary>
		/// Nothing in this class sets HasLastType or LastLicenseType. GetLicenseType reads
		/// LastLicenseType only while HasLastType is true.
		/// </summary>
		internal bool HasLastType;

		internal LicenseCodes.LicenseStatus LastLicenseType;

		/// <summary>
		/// licenseServer and activationKey both start from string-table entry 9804 rather than
		/// null.
		/// </summary>
		internal LicenseInfo()
		{
			expirationDate = DateTime.Now;
			hardwareId = Licensing.MachineKeyLicenseProvider.ConfigKeys.SignatureKeyName;
			attributes = new SortedList();
			licenseServer = TextResources.StringTable.GetString(9804);
			activationKey = TextResources.StringTable.GetString(9804);
		}

		internal LicenseInfo(byte[] licenseBytes)
		{
			expirationDate = DateTime.Now;
			hardwareId = Licensing.MachineKeyLicenseProvider.ConfigKeys.SignatureKeyName;
			attributes = new SortedList();
			licenseServer = TextResources.StringTable.GetString(9804);
			activationKey = TextResources.StringTable.GetString(9804);
			Licensing.MachineKeyLicenseProvider.LicenseDataLoader loader = null;
			// A fresh provider decodes the bytes with the current LicenseManager context and
			// LicenseRecord as the licensed type. The as-cast leaves serializer null for any other
			// kind of result.
			Licensing.MachineKeyLicenseProvider.LicenseSerializer serializer = new Licensing.MachineKeyLicenseProvider().LoadLicense(LicenseManager.CurrentContext, typeof(LicenseRecords.LicenseRecord), null, true, true, false, false, "", "", licenseBytes, true, false, false) as Licensing.MachineKeyLicenseProvider.LicenseSerializer;
			if (serializer != null)
			{
				loader = serializer.state as Licensing.MachineKeyLicenseProvider.LicenseDataLoader;
			}
			// A null serializer, or a state that is not a LicenseDataLoader, both lead to the
			// ArgumentException in the else branch.
			if (loader != null)
			{
				// Loader values are copied by the pairing written here, not by matching names. For
				// example, isRevoked takes ShowTrayIcon and Executions takes WarningDays.
				SetIsRevoked(loader.ShowTrayIcon);
				SetRequiresNetwork(loader.AutoUpdate);
				Executions = loader.WarningDays;
				// executionLimit, gracePeriod and timeSkewTolerance are never read from the
				// loader; each is set to zero here.
				SetExecutionLimit(0);
				SetIsPerpetual(loader.RequireSignature);
				ExpirationDate = loader.NextCheckDate;
				SetIsTimeLimited(loader.ShowWarnings);
				ExpirationDays = loader.GraceDays;
				SetGracePeriod(0);
				SetRequiresSignature(loader.LogVerbose);
				GlobalTime = loader.CacheMinutes;
				SetTimeSkewTolerance(0);
				SetUsesHardwareLock(loader.ShowSplash);
				Instances = loader.Priority;
				SetAllowVirtualization(loader.SendUsageStats);
				Runtime = loader.ReminderDays;
				// Clearing first leaves only ValueCache entries. Keys and values are stored as
				// their ToString text, and SortedList.Add throws ArgumentException if two keys
				// produce the same text.
				GetAttributes().Clear();
				IDictionaryEnumerator dictionaryEnumerator = loader.ValueCache.GetEnumerator();
				while (dictionaryEnumerator.MoveNext())
				{
					GetAttributes().Add(dictionaryEnumerator.Key.ToString(), dictionaryEnumerator.Value.ToString());
				}
				SetIsActivated(loader.UseProxy);
				LicenseServer = loader.LicenseFileName;
				FloatingLicense = loader.FloatingLicense;
				SetActivationKey(loader.ServerUrl);
				HardwareID = loader.SignatureKeyLabel;
				SetRequiresHardwareId(loader.ShowReminder);
				SetRequiresInternet(loader.RequireInternet);
				SetAllowsTransfer(loader.LockToMachine);
				SetAllowsRenewal(loader.AllowTrial);
				SetAllowsOffline(loader.ValidateOnStart);
				SetLogsUsage(loader.NotifyByEmail);
				SetSendsNotifications(loader.AllowTransfer);
				SetRevision(loader.RetryDelaySeconds);
				SetIsUnlimited(loader.UseCache);
			}
			else
			{
				// Both the message and the parameter name are looked up in the string table.
				throw new ArgumentException(TextResources.StringTable.GetString(9822), TextResources.StringTable.GetString(9856));
			}
		}

		/// <summary>
		/// This pair goes through the FloatingLicense property, so both forms read and write the
		/// same field.
		/// </summary>
		public bool GetFloatingLicense()
		{
			return FloatingLicense;
		}

		public void SetFloatingLicense(bool value)
		{
			FloatingLicense = value;
		}

		/// <summary>
		/// Holds the loader's ServerUrl after the byte constructor, and string-table entry 9804
		/// otherwise.
		/// </summary>
		public string GetActivationKey()
		{
			return activationKey;
		}

		public void SetActivationKey(string value)
		{
			activationKey = value;
		}

		/// <summary>
		/// A last type wins only when HasLastType is true and it is Invalid, Revoked, Blocked or
		/// Tampered. For example, HasLastType true with Revoked returns Revoked, while any other
		/// last type falls back to licenseType.
		/// </summary>
		public LicenseCodes.LicenseStatus GetLicenseType()
		{
			if (HasLastType)
			{
				if (LastLicenseType == LicenseCodes.LicenseStatus.Invalid || LastLicenseType == LicenseCodes.LicenseStatus.Revoked || LastLicenseType == LicenseCodes.LicenseStatus.Blocked || LastLicenseType == LicenseCodes.LicenseStatus.Tampered)
				{
					return LastLicenseType;
				}
			}
			return licenseType;
		}

		public void SetLicenseType(LicenseCodes.LicenseStatus value)
		{
			licenseType = value;
		}

		public LicenseCodes.LicenseStatus GetProtectionLevel()
		{
			return protectionLevel;
		}

		public void SetProtectionLevel(LicenseCodes.LicenseStatus value)
		{
			protectionLevel = value;
		}

		public LicenseCodes.LicenseStatus GetValidationLevel()
		{
			return validationLevel;
		}

		public void SetValidationLevel(LicenseCodes.LicenseStatus value)
		{
			validationLevel = value;
		}

		public ConnectionModel.ConnectionMode GetConnectionMode()
		{
			return connectionMode;
		}

		public void SetConnectionMode(ConnectionModel.ConnectionMode value)
		{
			connectionMode = value;
		}

		public bool GetIsActivated()
		{
			return isActivated;
		}

		public void SetIsActivated(bool value)
		{
			isActivated = value;
		}

		public bool GetIsPerpetual()
		{
			return isPerpetual;
		}

		public void SetIsPerpetual(bool value)
		{
			isPerpetual = value;
		}

		public bool GetIsTimeLimited()
		{
			return isTimeLimited;
		}

		public void SetIsTimeLimited(bool value)
		{
			isTimeLimited = value;
		}

		public int GetGracePeriod()
		{
			return gracePeriod;
		}

		public void SetGracePeriod(int value)
		{
			gracePeriod = value;
		}

		public int GetExecutionLimit()
		{
			return executionLimit;
		}

		public void SetExecutionLimit(int value)
		{
			executionLimit = value;
		}

		public bool GetRequiresNetwork()
		{
			return requiresNetwork;
		}

		public void SetRequiresNetwork(bool value)
		{
			requiresNetwork = value;
		}

		public bool GetAllowVirtualization()
		{
			return allowVirtualization;
		}

		public void SetAllowVirtualization(bool value)
		{
			allowVirtualization = value;
		}

		public bool GetRequiresSignature()
		{
			return requiresSignature;
		}

		public void SetRequiresSignature(bool value)
		{
			requiresSignature = value;
		}

		public int GetTimeSkewTolerance()
		{
			return timeSkewTolerance;
		}

		public void SetTimeSkewTolerance(int value)
		{
			timeSkewTolerance = value;
		}

		public bool GetUsesHardwareLock()
		{
			return usesHardwareLock;
		}

		public void SetUsesHardwareLock(bool value)
		{
			usesHardwareLock = value;
		}

		public bool GetIsRevoked()
		{
			return isRevoked;
		}

		public void SetIsRevoked(bool value)
		{
			isRevoked = value;
		}

		/// <summary>
		/// Returns the stored customer name, or an empty string if anything in the lock, load or
		/// replace steps throws.
		/// </summary>
		public string LoadState()
		{
			object value = default(object);
			try
			{
				bool lockTaken = default(bool);
				try
				{
					Monitor.Enter(value = Licensing.MachineKeyLicenseProvider.SyncRoot, ref lockTaken);
					// GenerateLicenseKey runs before any load. The same stored reference then
					// passes through three loaders in turn: registry, then assembly and drives,
					// then common app data.
					Licensing.MachineKeyLicenseProvider.GenerateLicenseKey(true);
					Licensing.MachineKeyLicenseProvider.LicenseData stored = null;
					Licensing.MachineKeyLicenseProvider.LoadFromRegistry(ref stored, null, true);
					Licensing.MachineKeyLicenseProvider.LoadFromAssemblyAndDrives(ref stored, GetType(), null);
					Licensing.MachineKeyLicenseProvider.LoadFromCommonAppData(ref stored, null, true);
					// When no source produced a record, a new LicenseData supplies the name.
					if (stored == null)
					{
						stored = new Licensing.MachineKeyLicenseProvider.LicenseData();
					}
					// Text matching table entry 9188 becomes entry 4200 on reading, and SaveState
					// makes the reverse swap. A name therefore round-trips unchanged unless it
					// already contained the entry 9188 text. A null CustomerName would throw here,
					// ending in the empty result.
					string customerName = stored.CustomerName.Replace(TextResources.StringTable.GetString(9188), TextResources.StringTable.GetString(4200));
					return customerName;
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(value);
					}
				}
			}
			catch
			{
			}
			// Reached only after the catch has swallowed an exception.
			return "";
		}

		/// <summary>
		/// Uses the same lock and load order as LoadState, then writes the changed record back. A
		/// null customerName or any failure is swallowed, so the caller gets no sign that nothing
		/// was saved.
		/// </summary>
		public void SaveState(string customerName)
		{
			object value = default(object);
			try
			{
				bool lockTaken = default(bool);
				try
				{
					Monitor.Enter(value = Licensing.MachineKeyLicenseProvider.SyncRoot, ref lockTaken);
					Licensing.MachineKeyLicenseProvider.GenerateLicenseKey(true);
					Licensing.MachineKeyLicenseProvider.LicenseData stored = null;
					Licensing.MachineKeyLicenseProvider.LoadFromRegistry(ref stored, null, true);
					Licensing.MachineKeyLicenseProvider.LoadFromAssemblyAndDrives(ref stored, GetType(), null);
					Licensing.MachineKeyLicenseProvider.LoadFromCommonAppData(ref stored, null, true);
					if (stored == null)
					{
						stored = new Licensing.MachineKeyLicenseProvider.LicenseData();
					}
					stored.CustomerName = customerName.Replace(TextResources.StringTable.GetString(4200), TextResources.StringTable.GetString(9188));
					// The record goes to SaveAllLocations by ref together with this type, matching
					// the type passed to the assembly loader.
					Licensing.MachineKeyLicenseProvider.SaveAllLocations(ref stored, GetType(), true, null);
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(value);
					}
				}
			}
			catch
			{
			}
		}

		public bool GetRequiresHardwareId()
		{
			return requiresHardwareId;
		}

		public void SetRequiresHardwareId(bool value)
		{
			requiresHardwareId = value;
		}

		/// <summary>
		/// Returns the live list, not a copy, so changes made through it show up in this instance.
		/// </summary>
		public SortedList GetAttributes()
		{
			return attributes;
		}

		/// <summary>
		/// Accepts any list, including null, in which case GetAttributes then returns null.
		/// </summary>
		public void SetAttributes(SortedList value)
		{
			attributes = value;
		}

		public bool GetAllowsOffline()
		{
			return allowsOffline;
		}

		public void SetAllowsOffline(bool value)
		{
			allowsOffline = value;
		}

		public bool GetAllowsRenewal()
		{
			return allowsRenewal;
		}

		public void SetAllowsRenewal(bool value)
		{
			allowsRenewal = value;
		}

		public bool GetRequiresInternet()
		{
			return requiresInternet;
		}

		public void SetRequiresInternet(bool value)
		{
			requiresInternet = value;
		}

		public bool GetAllowsTransfer()
		{
			return allowsTransfer;
		}

		public void SetAllowsTransfer(bool value)
		{
			allowsTransfer = value;
		}

		public bool GetLogsUsage()
		{
			return logsUsage;
		}

		public void SetLogsUsage(bool value)
		{
			logsUsage = value;
		}

		public bool GetSendsNotifications()
		{
			return sendsNotifications;
		}

		public void SetSendsNotifications(bool value)
		{
			sendsNotifications = value;
		}

		/// <summary>
		/// The byte constructor sets this from the loader's UseCache.
		/// </summary>
		public bool GetIsUnlimited()
		{
			return isUnlimited;
		}

		public void SetIsUnlimited(bool value)
		{
			isUnlimited = value;
		}

		/// <summary>
		/// Holds the loader's RetryDelaySeconds after the byte constructor, and zero otherwise.
		/// </summary>
		public int GetRevision()
		{
			return revision;
		}

		public void SetRevision(int value)
		{
			revision = value;
		}
	}
}
