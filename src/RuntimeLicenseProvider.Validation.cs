/*
 * Validates the runtime licence of a licensed component from shared static state. LoadLicenseFile
 * resets that state, then fills it from a signed licence file. ValidateLicense reads the result
 * with the server status and picks one outcome: a refusal, a server heartbeat for a licensed
 * machine, or evaluation use counting. The heartbeat goes to a SOAP or a net.tcp server. The
 * heartbeat, trial check and usage save then run on System.Threading timers, so ShowMessage sends
 * message boxes back to the UI context that ValidateLicense captured.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using static Licensing.LicenseServices;

namespace Licensing
{
	internal partial class RuntimeLicenseProvider : LicenseProvider
	{
		/// <summary>
		/// Milliseconds, used as both due time and period of the heartbeat and poll timers, so the
		/// first server check comes 10 s after validation and then every 10 s.
		/// </summary>
		private const int HeartbeatInterval = 10000;

		private static bool isBaseboardChecked;

		private static bool isDriveChecked;

		/// <summary>
		/// Holds the last non-null context seen by ValidateLicense; it stays null if validation
		/// only ran on threads without one, and then ShowMessage shows boxes on whatever thread
		/// calls it.
		/// </summary>
		private static SynchronizationContext hostContext;

		//---------------------------------------------------------------------------------------------
		internal static string BuildMachineCode(bool useId1, bool useId2, bool useId3, bool useId4, bool useBaseId, bool useId5, bool checkSignature)
		{
			// The three builders differ only in the two reader delegates handed to the shared
			// overload; this one pairs GetPrimaryNetworkId with GetBestAdapterKey.
			return BuildMachineCode(useId1, useId2, useId3, useId4, useBaseId, useId5, checkSignature, GetPrimaryNetworkId, GetBestAdapterKey);
		}
		//---------------------------------------------------------------------------------------------
		internal static string BuildLegacyHardwareSignature(bool useId1, bool useId2, bool useId3, bool useId4, bool useBaseId, bool useId5, bool checkSignature)
		{
			// Pairs GetAdapterMacAddress with GetMatchedAdapterSerial instead.
			return BuildMachineCode(useId1, useId2, useId3, useId4, useBaseId, useId5, checkSignature, GetAdapterMacAddress, GetMatchedAdapterSerial);
		}
		//---------------------------------------------------------------------------------------------
		internal static string BuildFallbackHardwareSignature(bool useId1, bool useId2, bool useId3, bool useId4, bool useBaseId, bool useId5, bool checkSignature)
		{
			// Keeps GetPrimaryNetworkId but reads GetDriveName as the second source.
			return BuildMachineCode(useId1, useId2, useId3, useId4, useBaseId, useId5, checkSignature, GetPrimaryNetworkId, GetDriveName);
		}
		//---------------------------------------------------------------------------------------------
		// Segments 2 and 4 of a licence's hardware ID also match any adapter of this machine, so
		// the readers that fill those two tables run before the comparison.
		private static void ApplyLicenseSignature(string signature, bool useId1, bool useId2, bool useId3, bool useId4, bool useBaseId, bool useId5)
		{
			GetPrimaryNetworkId();
			GetBestAdapterKey();
		}
		//---------------------------------------------------------------------------------------------
		// The licence is the first *.lic file, in ordinal name order, beside the assembly that holds the provider. Only a
		// licence that verifies replaces the evaluation settings.
		internal static void LoadLicenseFile()
		{
			// Everything is reset to evaluation defaults first, so a missing, unreadable or
			// unverified file can't leave an earlier load's licence in force; any exception below
			// is swallowed and leaves this reset state.
			IsLicensed = false;
			hasCachedLicense = false;
			licenseFileName = "";
			licenseSignature = "";
			CurrentState = new LicenseState();
			try
			{
				string[] files = Directory.GetFiles(Path.GetDirectoryName(Resources2.StringTable.GetAssemblyLocation(typeof(RuntimeLicenseProvider).Assembly)), "*.lic");
				if (files.Length == 0)
					return;
				// Ordinal comparison makes the choice independent of culture and directory listing
				// order: "B.lic" wins over "a.lic" because 'B' (66) sorts before 'a' (97).
				Array.Sort(files, (first, second) => string.CompareOrdinal(first, second));
				cachedLicenseData = ReadAllBytes(files[0]);
				// Set as soon as the bytes are read, even if verification or deserialization then
				// fails; ValidateLicense treats that case (a file present but not licensed) as a
				// violation rather than as evaluation.
				hasCachedLicense = true;
				if (LicenseState.VerifySignature(cachedLicenseData))
				{
					// The file is a 4-byte signature length, the signature, then the XML state;
					// with a length of 128 the XML starts at offset 132 and runs to the end.
					int signatureLength = BitConverter.ToInt32(cachedLicenseData, 0);
					using (MemoryStream content = new MemoryStream(cachedLicenseData, 4 + signatureLength, cachedLicenseData.Length - 4 - signatureLength))
						CurrentState = (LicenseState)new XmlSerializer(typeof(LicenseState)).Deserialize(content);
					licenseFileName = Path.GetFileName(files[0]);
					licenseSignature = CurrentState.MachineCode;
					// Set last, so it becomes true only after deserialization succeeded.
					IsLicensed = true;
				}
			}
			catch { }
		}
		//---------------------------------------------------------------------------------------------
		internal static void ShowMessage(string text)
		{
			// A box asked for on another thread, such as a timer's, is shown on the host's UI thread
			// through the context that was current there when it validated.
			SynchronizationContext context = hostContext;
			// On the UI thread itself the box is shown directly; Send from another thread blocks
			// that thread until the box is closed.
			if (context != null && SynchronizationContext.Current != context)
				context.Send(unused => MessageBox.Show(text), null);
			else
				MessageBox.Show(text);
		}
		//---------------------------------------------------------------------------------------------
		internal static bool CompareBytes(byte[] first, byte[] second, int firstOffset, int secondOffset, int count)
		{
			// Checking both ranges first turns an offset or count past either array's end into
			// false instead of an exception; for example, length 10, offset 8 and count 4 gives 12
			// > 10 and returns false, and a count of 0 within range returns true.
			if (first.Length < firstOffset + count || second.Length < secondOffset + count)
				return false;
			for (int i = 0; i < count; i++)
			{
				if (first[firstOffset + i] != second[secondOffset + i])
					return false;
			}
			return true;
		}
		//---------------------------------------------------------------------------------------------
		internal static string DescribeContext(LicenseContext context)
		{
			// A null context gives an empty string rather than throwing; otherwise the UsageMode
			// name, Runtime or Designtime.
			if (context == null)
				return "";
			return context.UsageMode.ToString();
		}
		//---------------------------------------------------------------------------------------------
		internal License ValidateLicense(LicenseContext context, Type type, object instance, bool allowExceptions, bool option1, bool option2, bool option3, string text1, string text2, object data, bool option4, bool option5, bool option6)
		{
			// Only a non-null context overwrites the stored one, so a later call from a worker
			// thread keeps the UI context.
			if (SynchronizationContext.Current != null)
				hostContext = SynchronizationContext.Current;
			string productKey = BuildProductKey(true);
			string machineKey = GetMachineKey();
			LicenseState state = CurrentState;
			string reason = null;
			// The order of tests sets the priority: expiry or deactivation first, then a server
			// validation failure or a licence file that failed to load, then a verified licence,
			// and only with no licence file at all the evaluation.
			ConnectionStatus.LicenseStatus status = LicenseService.GetInstance().GetStatus();
			if (status == ConnectionStatus.LicenseStatus.EvaluationExpired || status == ConnectionStatus.LicenseStatus.Deactivated)
				reason = state.ExpiryMessage;
			else if (status == ConnectionStatus.LicenseStatus.ServerValidationFailed || hasCachedLicense && !IsLicensed)
				reason = state.ViolationMessage;
			else if (IsLicensed)
			{
				bool segment0 = false, segment1 = false, segment2 = false, segment3 = false, segment4 = false, segment5 = false;
				// An empty MachineCode skips the hardware comparison, so such a licence runs on
				// any machine; the segment flags are filled by the overload but not read here.
				if (state.MachineCode.Length > 0 && !ValidateLicense(state.Tolerance, state, ref segment1, ref segment2, ref segment3, ref segment4, ref segment0, ref segment5))
					reason = state.ViolationMessage;
				else
				{
					LicenseService.GetInstance().SetStatus(ConnectionStatus.LicenseStatus.Licensed);
					// The server check is started only once the licence has passed, with the
					// machine key as UTF-16 bytes for its payload.
					StartServerCheck(state, Encoding.Unicode.GetBytes(machineKey));
				}
			}
			else
				StartEvaluation(state, type);
			if (reason != null)
			{
				// Following the LicenseProvider convention, allowExceptions selects between
				// throwing a LicenseException with the formatted reason and returning null.
				if (allowExceptions)
					throw new LicenseException(type, instance, FormatLicenseInfo(reason));
				return null;
			}
			// Both the licensed and the evaluation paths return a licence here; ending an
			// evaluation is left to the trial checker started above.
			return new RuntimeLicense(this, productKey);
		}
		//---------------------------------------------------------------------------------------------
		// http: the SOAP web service; net.tcp: the WCF service. Each is started once per process.
		private static void StartServerCheck(LicenseState state, byte[] payload)
		{
			if (state.ServerUrl.StartsWith(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
			{
				if (HeartbeatMonitor.Instance == null)
				{
					HeartbeatMonitor monitor = new HeartbeatMonitor(state.LicenseId, payload, Guid.NewGuid(), state.ServerTimeout, state.ServerUrl, 0, state);
					HeartbeatMonitor.Instance = monitor;
					// Instance is set before the timer exists, and the monitor keeps the timer
					// referenced through that static field, so the timer is not collected while
					// the process runs.
					monitor.HeartbeatTimer = new System.Threading.Timer(tick => monitor.CheckHeartbeat(tick), null, HeartbeatInterval, HeartbeatInterval);
				}
			}
			else if (state.ServerUrl.StartsWith(Uri.UriSchemeNetTcp, StringComparison.OrdinalIgnoreCase))
			{
				// An empty session table is the once-per-process guard here; registering the
				// session below makes the count 1.
				if (RemoteLicenseSession.GetSessionCount() == 0)
				{
					NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
					RemoteLicenseSession session = new RemoteLicenseSession(state.LicenseId, payload, Guid.NewGuid(), state.ServerTimeout, state.ServerUrl, 0, state, null, new ChannelFactory<IPageService>(binding, new EndpointAddress(state.ServerUrl)));
					session.Binding = binding;
					session.EndpointUrl = state.ServerUrl;
					RemoteLicenseSession.AddSession(session.SessionToken, session);
					session.PollTimer = new System.Threading.Timer(tick => session.SendHeartbeat(tick), null, HeartbeatInterval, HeartbeatInterval);
				}
			}
		}
		//---------------------------------------------------------------------------------------------
		// The newest record of uses is read from every store; the checker counts this run once and
		// the job stores the count back.
		private static void StartEvaluation(LicenseState state, Type type)
		{
			// Only the first evaluation in a process starts the checker and the job; later
			// validations reuse them.
			if (TrialExpiryChecker.Instance != null)
				return;
			LicenseRecord record = null;
			ReadRegistryRecord(ref record, null, true);
			ScanForRecord(ref record, type, "");
			LoadFileRecords(ref record, null, true);
			if (record == null)
				record = new LicenseRecord();
			UsageCounters counters = new UsageCounters();
			counters.Threshold = state.UsageLimit;
			// The record's Revision doubles as the stored use count, and the checker and job share
			// this one counters object.
			counters.Uses = record.Revision;
			TrialExpiryChecker checker = new TrialExpiryChecker(state, type.Assembly);
			checker.Counters = counters;
			TrialExpiryChecker.Instance = checker;
			ValidationJob job = new ValidationJob(state, record, type, keyMaterial, licenseKey);
			job.Counters = counters;
			ValidationJob.Instance = job;
			// Timeout.Infinite as period makes the trial check a one-shot 100 ms after start,
			// while the usage job repeats every 500 ms.
			checker.CheckTimer = new System.Threading.Timer(tick => checker.EvaluateLicense(tick), null, 100, Timeout.Infinite);
			job.JobTimer = new System.Threading.Timer(tick => job.SaveUsage(tick), null, 500, 500);
		}
		//---------------------------------------------------------------------------------------------
		private partial class ValidationJob
		{
			internal void SaveUsage(object state)
			{
				// Writing only when the count has moved keeps the stores untouched on most ticks.
				if (Counters.Uses == target.Revision)
					return;
				// Revision is updated before saving so the next tick sees equal values and skips
				// the write.
				target.Revision = Counters.Uses;
				SaveRecord(ref target, targetType, true, "");
			}
		}
		//---------------------------------------------------------------------------------------------
	}
}
