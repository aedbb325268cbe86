/*
 * Supplies licenses to the .NET component-licensing system by overriding
 * LicenseProvider.GetLicense and sending each request to ValidateLicense, then reporting the end
 * of the check through LicenseServices.LicenseService.CompleteCheck. The static constructor gives
 * all shared state a starting value, and the static syncLock serializes the validations run by the
 * worker handlers and by EnsureInitialized. GetLicense refuses to re-enter itself through the
 * isLicensing flag. It can also hand the validation to a BackgroundWorker, whose DoWork and
 * completion handlers both take syncLock. EnsureInitialized runs one validation per process with
 * no license context, and FormatLicenseInfo builds a display string from string-table entries.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Runtime.Metadata;

namespace Licensing
{
	[DesignTimeVisible(false)]
	internal partial class RuntimeLicenseProvider : LicenseProvider
	{
		private const int ExpectedToken = 1718264361;
		private const double int32ToUnitScale = 4.656612873077393e-10;
		private const double uint32ToUnitScale = 2.3283064365386963e-10;
		private const uint seedMultiplierA = 842502087u;
		private const uint seedMultiplierB = 3579807591u;
		private const uint seedOffset = 273326509u;
		private const uint flagBit30 = 1073741824u;
		private const uint flagBit31 = 2147483648u;
		private const uint stateReady = 1u;
		private const uint stateRunning = 2u;
		private const uint stateIdle = 1u;
		private const uint stateSuspended = 2u;
		private const uint stateStopped = 3u;
		private const uint stateFaulted = 4u;

		/// <summary>
		/// Held by OnLicenseDoWork, OnLicenseWorkCompleted and EnsureInitialized around their
		/// ValidateLicense or CompleteCheck calls, so those calls never overlap each other.
		/// </summary>
		internal static object syncLock;

		internal static object cacheLock;

		private static SortedList designTimeLicenses;

		private static SortedList runtimeLicenses;

		/// <summary>
		/// Re-entry guard for GetLicense: any GetLicense call made while this is true returns a
		/// placeholder license at once, including one made from inside a validation that is still
		/// running.
		/// </summary>
		private static bool isLicensing;

		/// <summary>
		/// Set before syncLock is taken, so a second EnsureInitialized call returns at once even
		/// while the first validation is still running.
		/// </summary>
		private static bool isInitialized;

		internal static byte[] licenseKeyBytes;

		private uint rngStateA;

		private uint rngStateB;

		private uint rngStateC;

		private uint rngStateD;

		private uint rngStateE;

		internal static byte[] keyMaterial;

		internal static byte[] licenseKey;

		internal static string licenseFileName;

		internal static string licenseSecret;

		private static System.Timers.Timer expiryTimer;

		private static DateTime lastCheckTime;

		private static byte[] cachedLicenseData;

		private static bool hasCachedLicense;

		private static string primaryLicenseText;

		private static string secondaryLicenseText;

		private static string licenseSignature;

		private static string licenseHash;

		private static bool isDesignTimeChecked;

		private static bool isRuntimeChecked;

		private static object stateLock;

		private static bool isGranted;

		internal static bool IsLicensed;

		internal static int LicenseStatus;

		internal static LicenseState CurrentState;

		private static string pendingMessage;

		internal static string ProductName;

		internal static string LicenseEdition;

		private static string lastErrorText;

		private static bool isTrialMode;

		private static string trialMessage;

		private static bool isOfflineAllowed;

		private static string hardwareIdentifier;

		private static bool isHardwareBound;

		private static string networkAddress;

		private static bool isNetworkChecked;

		private static Hashtable licenseCache;

		private static string serverEndpoint;

		private static bool isServerChecked;

		private static string serverToken;

		private static bool isDeactivated;

		private static string activationCode;

		private static bool isActivated;

		private static Hashtable activationCache;

		private static string machineId;

		private static bool isMachineChecked;

		private static string keyHint;

		private static bool isKeyHintChecked;

		[DllImport("user32.dll", EntryPoint = "EnableWindow")]
		internal static extern bool EnableWindow(IntPtr windowHandle, bool enable);

		[DllImport("kernel32.dll", EntryPoint = "TerminateProcess", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool TerminateProcess(IntPtr processHandle, int exitCode);

		[DllImport("kernel32.dll", EntryPoint = "GetModuleFileName", SetLastError = true)]
		public static extern uint GetModuleFileName([In] IntPtr moduleHandle, [Out] StringBuilder fileName, [In][MarshalAs(UnmanagedType.U4)]
			int capacity);

		[DllImport("kernel32.dll", CharSet = CharSet.Ansi, EntryPoint = "GetCurrentProcess", SetLastError = true)]
		internal static extern IntPtr GetCurrentProcess();

		[DllImport("kernel32", EntryPoint = "GetFileSize", SetLastError = true)]
		private static extern uint GetFileSize(uint fileHandle, IntPtr fileSizeHigh);

		[DllImport("kernel32", EntryPoint = "ReadFile", SetLastError = true)]
		private static extern uint ReadFile(uint fileHandle, byte[] buffer, uint bytesToRead, ref uint bytesRead, IntPtr overlapped);

		[DllImport("kernel32", EntryPoint = "CreateFile", SetLastError = true)]
		private static extern uint CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

		[DllImport("kernel32.dll", EntryPoint = "CreateFile")]
		private static extern IntPtr CreateFile(string lpFileName, uint desiredAccess, int shareMode, IntPtr securityAttributes, int creationDisposition, int flagsAndAttributes, IntPtr templateFile);

		[DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
		private static extern bool WriteFile(uint fileHandle, byte[] buffer, uint bytesToWrite, ref uint bytesWritten, IntPtr overlapped);

		[DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
		private static extern bool CloseHandle(uint handle);

		[DllImport("iphlpapi.dll", EntryPoint = "GetAdaptersInfo", CharSet = CharSet.Ansi)]
		internal static extern int GetAdaptersInfo(IntPtr pAdapterInfo, ref long pOutBufLen);

		/// <summary>
		/// Gives every static field a non-null starting value, so the locks, sorted lists and
		/// hashtables exist before the first GetLicense or EnsureInitialized call.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static RuntimeLicenseProvider()
		{
			syncLock = new object();
			cacheLock = new object();
			designTimeLicenses = new SortedList();
			runtimeLicenses = new SortedList();
			isLicensing = false;
			isInitialized = false;
			licenseKeyBytes = new byte[0];
			// Placeholder key material; supply the product's own values.
			keyMaterial = new byte[32];
			licenseKey = new byte[16];
			licenseFileName = "";
			licenseSecret = "";
			cachedLicenseData = new byte[0];
			hasCachedLicense = false;
			primaryLicenseText = string.Empty;
			secondaryLicenseText = string.Empty;
			licenseSignature = string.Empty;
			licenseHash = string.Empty;
			isDesignTimeChecked = false;
			isRuntimeChecked = false;
			stateLock = new object();
			isGranted = false;
			IsLicensed = false;
			LicenseStatus = -1;
			CurrentState = null;
			pendingMessage = null;
			ProductName = "";
			LicenseEdition = "";
			lastErrorText = "";
			isTrialMode = false;
			trialMessage = "";
			isOfflineAllowed = false;
			hardwareIdentifier = "";
			isHardwareBound = false;
			networkAddress = "";
			isNetworkChecked = false;
			licenseCache = new Hashtable();
			serverEndpoint = "";
			isServerChecked = false;
			serverToken = "";
			isDeactivated = false;
			activationCode = "";
			isActivated = false;
			activationCache = new Hashtable();
			machineId = "";
			isMachineChecked = false;
			keyHint = "";
			isKeyHintChecked = false;
		}

		private static int GetExpectedToken()
		{
			return ExpectedToken;
		}

		/// <summary>
		/// Unpacks the four-element array that GetLicense passes to RunWorkerAsync, in the same
		/// order: context, type, instance, allowExceptions. The unboxing of element 3 to bool
		/// throws if the array is built any other way. The license is stored in e.Result for the
		/// worker's completion event.
		/// </summary>
		private void OnLicenseDoWork(object sender, DoWorkEventArgs e)
		{
			object[] array = (object[])e.Argument;
			LicenseContext context = array[0] as LicenseContext;
			Type type = array[1] as Type;
			object instance = array[2];
			bool allowExceptions = (bool)array[3];
			bool lockTaken = false;
			try
			{
				// The ref lockTaken form lets the finally block release the monitor only when it
				// was actually acquired, even if Enter itself fails.
				Monitor.Enter(syncLock, ref lockTaken);
				e.Result = ValidateLicense(context, type, instance, allowExceptions, false, false, false, "", "", null, false, false, false);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(syncLock);
				}
			}
		}

		/// <summary>
		/// Runs CompleteCheck under the same lock as the DoWork validation, so it cannot interleave
		/// with another validation that holds syncLock. It does not read e.Result or e.Error.
		/// </summary>
		private void OnLicenseWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(syncLock, ref lockTaken);
				LicenseServices.LicenseService.CompleteCheck();
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(syncLock);
				}
			}
		}

		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			// Set before the re-entry test, so nested calls also mark a check as requested.
			LicenseServices.LicenseService.CheckRequested = true;
			if (isLicensing)
			{
				// A RuntimeLicense with an empty key string is what a re-entrant call receives
				// instead of a validated license.
				return new RuntimeLicense(this, "");
			}
			isLicensing = true;
			// The flag stays true for runtime use and for a null context; only a Designtime usage
			// mode clears it, which keeps the worker path out of designers.
			bool flag = true;
			if (context != null)
			{
				if (context.UsageMode == LicenseUsageMode.Designtime)
				{
					flag = false;
				}
			}
			if (GetExpectedToken() != ExpectedToken && flag)
			{
				// On this path the caller gets a placeholder license at once, without waiting for
				// the validation; the validated result goes only to the worker's DoWork and
				// completion events.
				BackgroundWorker val = new BackgroundWorker();
				val.DoWork += OnLicenseDoWork;
				val.RunWorkerCompleted += OnLicenseWorkCompleted;
				val.RunWorkerAsync(new object[4] { context, type, instance, allowExceptions });
				return new RuntimeLicense(this, "");
			}
			// The finally block clears the re-entry flag and signals CompleteCheck even when
			// ValidateLicense throws, so a failed check does not leave later GetLicense calls
			// stuck on the placeholder branch.
			try
			{
				return ValidateLicense(context, type, instance, allowExceptions, false, false, false, "", "", null, false, false, false);
			}
			finally
			{
				isLicensing = false;
				LicenseServices.LicenseService.CompleteCheck();
			}
		}

		internal static void EnsureInitialized()
		{
			if (isInitialized)
			{
				return;
			}
			isInitialized = true;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(syncLock, ref lockTaken);
				// A fresh provider instance is created only because ValidateLicense is an instance
				// method. The boxed value true is passed as the instance argument, and
				// allowExceptions is true.
				new RuntimeLicenseProvider().ValidateLicense(null, Type.GetTypeFromHandle(MetadataResolver.GetTypeHandle(33554460)), true, true, false, false, false, "", "", null, false, false, false);
				LicenseServices.LicenseService.CompleteCheck();
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(syncLock);
				}
			}
		}

		/// <summary>
		/// Fills string-table entry 4970 with two arguments: {0} is the description of
		/// LicenseManager.CurrentContext, and {1} is the owning assembly's simple name, then entry
		/// 3848, then str. For example, with str "X", {1} becomes the assembly name followed by
		/// entry 3848 and then "X".
		/// </summary>
		internal static string FormatLicenseInfo(string str)
		{
			string text = DescribeContext(LicenseManager.CurrentContext);
			string name = Type.GetTypeFromHandle(MetadataResolver.GetTypeHandle(33554453)).Assembly.GetName().Name;
			return string.Format(Resources2.StringTable.GetString(4970), text, name + Resources2.StringTable.GetString(3848) + str);
		}
	}
}
