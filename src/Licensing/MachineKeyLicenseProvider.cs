using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Licensing
{
    [DesignTimeVisible(false)]
    internal partial class MachineKeyLicenseProvider : LicenseProvider
	{
		private const int validationToken = 1718264361;

		private const double twoToMinus31 = 4.656612873077393e-10;

		private const double twoToMinus32 = 2.3283064365386963e-10;

		private const uint seedMultiplierA = 842502087u;

		private const uint seedMultiplierB = 3579807591u;

		private const uint seedIncrement = 273326509u;

		private const uint genericWrite = 1073741824u;

		private const uint signBitMask = 2147483648u;

		private const uint fileShareRead = 1u;

		private const uint fileShareWrite = 2u;

		private const uint createNew = 1u;

		private const uint createAlways = 2u;

		private const uint openExisting = 3u;

		private const uint openAlways = 4u;

		internal static object SyncRoot;

		internal static object InitLock;

		private static SortedList resourceTable;

		private static SortedList resourceIndex;

		private static bool isLicensing;

		private static bool isInitialized;

		internal static byte[] PendingData;

		private uint checksumA;

		private uint checksumB;

		private uint checksumC;

		private uint checksumD;

		private uint checksumE;

		internal static byte[] KeyMaterial;

		internal static byte[] IvMaterial;

		internal static string KeyPrefix;

		internal static string LicenseKeyText;

		private static System.Timers.Timer validationTimer;

		private static DateTime lastCheckTime;

		private static byte[] signatureData;

		private static bool isActivated;

		private static string hostFingerprint;

		private static string userFingerprint;

		private static string machineFingerprint;

		private static string hardwareSerial;

		private static bool isValidated;

		private static bool isReleaseTimerStarted;

		private static object cacheLock;

		private static bool isExiting;

		private static bool hasDrives;

		private static List<DriveInfo> Drives;

		internal static bool IsFingerprinted;

		internal static int ErrorCode;

		internal static LicenseDataLoader DataLoader;

		private static string productKey;

		internal static string ActivationCode;

		internal static string SerialNumber;

		private static string cachedSerialNumber;

		private static bool isSerialNumberQueried;

		private static string cachedSystemId;

		private static bool isSystemIdQueried;

		private static string cachedAdapterMac;

		private static bool isAdapterMacQueried;

		private static string cachedMacId;

		private static bool isMacQueried;

		private static Hashtable knownMacHashes;

		private static string cachedMotherboardId;

		private static bool isMotherboardIdQueried;

		private static string cachedProcessorId;

		private static bool isProcessorIdQueried;

		private static string cachedDiskSerial;

		private static bool isDiskSerialQueried;

		private static Hashtable knownNicHashes;

		private static string cachedNicId;

		private static bool isNicIdQueried;

		private static string cachedVolumeId;

		private static bool isVolumeIdQueried;

		[DllImport("user32.dll")]
		internal static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern uint GetModuleFileName([In] IntPtr hModule, [Out] StringBuilder lpFilename, [MarshalAs(UnmanagedType.U4), In] int nSize);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool TerminateProcess(IntPtr hProcess, int uExitCode);

		[DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		internal static extern IntPtr GetCurrentProcess();

		[DllImport("kernel32", SetLastError = true)]
		private static extern uint GetFileSize(uint hFile, IntPtr lpFileSizeHigh);

		[DllImport("kernel32", SetLastError = true)]
		private static extern uint ReadFile(uint hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, ref uint lpNumberOfBytesRead, IntPtr lpOverlapped);

		[DllImport("kernel32", SetLastError = true)]
		private static extern uint CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll")]
		private static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, int dwShareMode, IntPtr lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool WriteFile(uint hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, ref uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(uint hObject);

		[DllImport("iphlpapi.dll", CharSet = CharSet.Ansi)]
		internal static extern int GetAdaptersInfo(IntPtr pAdapterInfo, ref long pOutBufLen);

		private void OnLicenseWorkerDoWork(object sender, DoWorkEventArgs eventArgs)
		{
			// The argument array must keep the order built in GetLicense (context, type, instance,
			// allowExceptions); each element is read back by position here.
			object[] array = (object[])eventArgs.Argument;
			LicenseContext context = array[0] as LicenseContext;
			Type type = array[1] as Type;
			object instance = array[2];
			// This is an unboxing cast, so it throws if the fourth element is not a boxed bool.
			bool allowExceptions = (bool)array[3];
			bool lockTaken = false;
			object obj = default;
			try
			{
				// The worker takes the same SyncRoot lock as EnsureInitialized and the completion
				// handler, so licence checks never run at the same time.
				Monitor.Enter(obj = SyncRoot, ref lockTaken);
				eventArgs.Result = LoadLicense(context, type, instance, allowExceptions, false, false, false, "", "", null, false, false, false);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(obj);
				}
			}
		}

		private void OnLicenseWorkerCompleted(object sender, RunWorkerCompletedEventArgs eventArgs)
		{
			bool lockTaken = false;
			object obj = default;
			try
			{
				// The completion handler takes the lock again because it runs after DoWork has
				// released it, often on a different thread.
				Monitor.Enter(obj = SyncRoot, ref lockTaken);
				LicenseHost.HostContext.StartWatchers();
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(obj);
				}
			}
		}

		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			LicenseHost.HostContext.CheckRequested = true;
			// isLicensing guards against re-entry. A GetLicense call made while a check is already
			// under way gets a placeholder licence instead of starting a second check.
			if (isLicensing)
            {
				return new LicenseSerializer(this, "");
			}
			isLicensing = true;
			bool runInBackground = true;
			// At design time the check always runs synchronously on the calling thread. The
			// background path is only taken when the context is missing or the mode is runtime.
			if (context != null && context.UsageMode == LicenseUsageMode.Designtime)
			{
				runInBackground = false;
			}
			if (GetValidationToken() != validationToken)
			{
				if (runInBackground)
				{
					BackgroundWorker backgroundWorker = new BackgroundWorker();
					backgroundWorker.DoWork += new DoWorkEventHandler(OnLicenseWorkerDoWork);
					backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnLicenseWorkerCompleted);
					// Element order here must match how OnLicenseWorkerDoWork unpacks the array.
					object[] argument = new object[4] { context, type, instance, allowExceptions };
					backgroundWorker.RunWorkerAsync(argument);
					// The caller gets a placeholder licence at once; the actual result is set on
					// the worker's Result when DoWork finishes.
					return new LicenseSerializer(this, "");
				}
			}
			// In the synchronous path the flag is cleared only after the check returns or throws.
			// Any GetLicense call made during the check therefore gets the placeholder.
			License result;
			try
			{
				result = LoadLicense(context, type, instance, allowExceptions, false, false, false, "", "", null, false, false, false);
			}
			finally
			{
				isLicensing = false;
			}
			LicenseHost.HostContext.StartWatchers();
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static MachineKeyLicenseProvider()
		{
			// SyncRoot and InitLock must exist before any other static member is used, because the
			// lock blocks in this class enter SyncRoot.
			SyncRoot = new object();
			InitLock = new object();
			resourceTable = new SortedList();
			resourceIndex = new SortedList();
			isLicensing = false;
			isInitialized = false;
			PendingData = new byte[0];
			// KeyMaterial holds 32 bytes and IvMaterial 16 bytes; code that fills them should keep
			// these lengths.
			KeyMaterial = new byte[32];
			IvMaterial = new byte[16];
			KeyPrefix = "";
			LicenseKeyText = "";
			signatureData = new byte[0];
			isActivated = false;
			hostFingerprint = string.Empty;
			userFingerprint = string.Empty;
			machineFingerprint = string.Empty;
			hardwareSerial = string.Empty;
			isValidated = false;
			isReleaseTimerStarted = false;
			cacheLock = new object();
			isExiting = false;
			hasDrives = false;
			Drives = new List<DriveInfo>();
			IsFingerprinted = false;
			// -1 means no error code has been recorded yet.
			ErrorCode = -1;
			DataLoader = null;
			productKey = null;
			ActivationCode = "";
			SerialNumber = "";
			cachedSerialNumber = "";
			isSerialNumberQueried = false;
			cachedSystemId = "";
			isSystemIdQueried = false;
			cachedAdapterMac = "";
			isAdapterMacQueried = false;
			cachedMacId = "";
			isMacQueried = false;
			knownMacHashes = new Hashtable();
			cachedMotherboardId = "";
			isMotherboardIdQueried = false;
			cachedProcessorId = "";
			isProcessorIdQueried = false;
			cachedDiskSerial = "";
			isDiskSerialQueried = false;
			knownNicHashes = new Hashtable();
			cachedNicId = "";
			isNicIdQueried = false;
			cachedVolumeId = "";
			isVolumeIdQueried = false;
		}

		internal static void EnsureInitialized()
		{
			if (!isInitialized)
			{
				// The flag is set before the check runs, so a call that comes back into
				// EnsureInitialized during the check returns at once instead of recursing.
				isInitialized = true;
				bool lockTaken = false;
				object obj = default;
				try
				{
					Monitor.Enter(obj = SyncRoot, ref lockTaken);
					// The instance argument is the boxed value true rather than a component, and
					// no licence context is passed.
					new MachineKeyLicenseProvider().LoadLicense(null, typeof(MachineKeyLicenseProvider), true, true, false, false, false, "", "", null, false, false, false);
					LicenseHost.HostContext.StartWatchers();
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(obj);
					}
				}
			}
		}

		private static int GetValidationToken()
		{
			// This always returns the constant, so callers that compare against validationToken
			// get a fixed result.
			return validationToken;
		}

		internal static string FormatDesignTimeError(string name)
		{
			string text = GetLicenseDirectory(LicenseManager.CurrentContext);
			// The format string receives two arguments: the text derived from the current context,
			// and the assembly name joined to the given name.
			return string.Format(TextResources.StringTable.GetString(0), text, typeof(ILLicenseModule).Assembly.GetName().Name + TextResources.StringTable.GetString(26) + name);
		}

		internal static string FormatRuntimeError(string name)
		{
			string text = GetLicenseDirectory(LicenseManager.CurrentContext);
			// This builds the message the same way as FormatDesignTimeError, using a different
			// format string.
			return string.Format(TextResources.StringTable.GetString(32), text, typeof(ILLicenseModule).Assembly.GetName().Name + TextResources.StringTable.GetString(26) + name);
		}
	}
}
