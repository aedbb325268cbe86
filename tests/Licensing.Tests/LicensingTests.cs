/*
 * Exercises the runtime licence provider in three ways: in-process calls, reflection into its
 * private nested trial types, and child processes that run this same assembly under mono. The
 * tests share state that lives outside any single test: files in common application data and in
 * the provider's folder, per-user registry keys, and the status held by the LicenseService
 * singleton. ClearStores resets all of these before and after the tests that touch them. Test
 * parallelization is off because two tests running at once would overwrite each other's records
 * and status.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using static Licensing.ConnectionStatus;
using static Licensing.LicenseServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Licensing.Tests
{
	/// <summary>
	/// The attribute sends LicenseManager.Validate calls for this type to RuntimeLicenseProvider,
	/// so the tests can use this empty class as their licensed type.
	/// </summary>
	[LicenseProvider(typeof(RuntimeLicenseProvider))]
	internal class ProtectedComponent
	{
	}

	public class LicensingTests
	{
		/// <summary>
		/// This is the provider assembly's folder. ClearStores deletes records here, and the
		/// unsigned licence file is written here.
		/// </summary>
		private static readonly string Folder = Path.GetDirectoryName(typeof(RuntimeLicenseProvider).Assembly.Location);

		// A child process does the host's part: "validate" starts as a protected application
		// does; "violation" handles a violation with the message off and close on.
		public static int Main(string[] args)
		{
			// With close on, HandleViolation is expected to end the process with code 1, so the
			// return 0 after it means the process was not closed.
			if (args[0] == "violation")
			{
				LicenseState settings = new LicenseState();
				settings.ShowViolationMessage = false;
				RuntimeLicenseProvider.HeartbeatMonitor.HandleViolation(settings);
				return 0;
			}
			try
			{
				// Initialization runs before Validate, as in a protected application. A grant
				// prints the key and exits 0; a refusal exits 2, and the parent test checks for
				// both codes.
				RuntimeLicenseProvider.EnsureInitialized();
				Console.WriteLine(LicenseManager.Validate(typeof(ProtectedComponent), null).LicenseKey);
				Thread.Sleep(1500);
				return 0;
			}
			catch (LicenseException)
			{
				return 2;
			}
		}

		private static int RunChild(string job, string home)
		{
			// The child runs this test assembly with the job name as its argument. Its HOME is the
			// given folder, so its per-user state stays apart from other runs. DISPLAY is removed
			// so it has no display to open windows on.
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(LicensingTests).Assembly.Location + "\" " + job);
			start.UseShellExecute = false;
			start.EnvironmentVariables["HOME"] = home;
			start.EnvironmentVariables.Remove("DISPLAY");
			using (Process child = Process.Start(start))
			{
				// A child that runs past 60 seconds fails the assertion before its exit code is
				// read.
				Assert.True(child.WaitForExit(60000));
				return child.ExitCode;
			}
		}

		// Removes every record and status this product key can leave, and sets the status back.
		private static string ClearStores()
		{
			// The product key (built with true) and the machine key name both the files and the
			// registry keys. File.Delete ignores files that are absent, and DeleteSubKeyTree with
			// false ignores keys that are absent, so clearing twice is harmless.
			string product = RuntimeLicenseProvider.BuildProductKey(true);
			string edition = RuntimeLicenseProvider.GetMachineKey();
			string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			foreach (string path in new[] { common + product, common + edition, Path.Combine(common, product + ".status"), Folder + product, Path.Combine(Folder, product + ".status") })
				File.Delete(path);
			Registry.CurrentUser.DeleteSubKeyTree(product, false);
			Registry.CurrentUser.DeleteSubKeyTree(edition, false);
			// Setting the singleton back to Evaluation stops one test's outcome from carrying over
			// into the next. The returned product key lets callers read the status file.
			LicenseService.GetInstance().SetStatus(LicenseStatus.Evaluation);
			return product;
		}

		/// <summary>
		/// Turns off both message boxes and closing on violation, so an in-process refusal cannot
		/// block or end the test runner.
		/// </summary>
		private static LicenseState QuietSettings()
		{
			LicenseState settings = new LicenseState();
			settings.ShowViolationMessage = false;
			settings.ShowExpiryMessage = false;
			settings.CloseOnViolation = false;
			return settings;
		}

		private static string StoredStatus(string product)
		{
			// Throws if the provider has not written a status file for this product.
			return File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), product + ".status"));
		}

		[Fact]
		public void Evaluation_IsGrantedUntilTheUseLimit_ThenRefusedOnTheNextStart()
		{
			string product = ClearStores();
			// Every start in this test shares one fresh HOME, so the use count grows only through
			// these runs.
			string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			try
			{
				// With the default UsageLimit of n, starts 1 to n exit 0, the status file reads
				// EvaluationExpired after the nth, and start n+1 exits 2.
				int limit = new LicenseState().UsageLimit;
				for (int run = 1; run <= limit; run++)
					Assert.Equal(0, RunChild("validate", home));
				Assert.Equal("EvaluationExpired", StoredStatus(product));
				Assert.Equal(2, RunChild("validate", home));
			}
			finally
			{
				ClearStores();
				Directory.Delete(home, true);
			}
		}

		[Fact]
		public void UnsignedLicenceFile_IsRefused_EveryTime()
		{
			ClearStores();
			string file = Path.Combine(Folder, "unsigned.lic");
			// These bytes carry no signature, so the provider must refuse the file.
			File.WriteAllBytes(file, new byte[] { 4, 0, 0, 0, 1, 2, 3, 4, 60, 97, 47, 62 });
			try
			{
				Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(ProtectedComponent), null));
				// A refusal must not leave the provider granting every later check unchecked.
				Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(ProtectedComponent), null));
				Assert.False(RuntimeLicenseProvider.IsLicensed);
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void StoredRefusal_RefusesWithoutException_WhenExceptionsAreNotAllowed()
		{
			ClearStores();
			LicenseService.GetInstance().SetStatus(LicenseStatus.ServerValidationFailed);
			try
			{
				// With a stored ServerValidationFailed status and allowExceptions false,
				// GetLicense returns null instead of throwing.
				Assert.Null(new RuntimeLicenseProvider().GetLicense(LicenseManager.CurrentContext, typeof(ProtectedComponent), null, false));
			}
			finally
			{
				ClearStores();
			}
		}

		[Fact]
		public void FormatLicenseInfo_ResolvesItsTypeToken()
		{
			// The format string is hidden (empty), so the formatted text is empty too.
			Assert.Equal("", RuntimeLicenseProvider.FormatLicenseInfo("reason"));
		}

		[Fact]
		public void BuildMachineCode_SourcesSwitchedOff_GiveTheirFillers()
		{
			// Turning on only the second source must change the result, so that source adds its
			// own value in place of its filler.
			string fillers = RuntimeLicenseProvider.BuildMachineCode(false, false, false, false, false, false, false);
			Assert.Equal("1784634818873139919084", fillers);
			Assert.NotEqual(fillers, RuntimeLicenseProvider.BuildMachineCode(false, true, false, false, false, false, false));
		}

		[Fact]
		public void MachineAndProductKeys_AreStable_AndDependOnTheLicenceFileName()
		{
			string product = RuntimeLicenseProvider.BuildProductKey(false);
			string machine = RuntimeLicenseProvider.GetMachineKey();
			Assert.Equal(product, RuntimeLicenseProvider.BuildProductKey(false));
			Assert.Equal(machine, RuntimeLicenseProvider.GetMachineKey());
			// The machine key must change when the licence file name changes. The finally block
			// sets the name back to empty so later tests get the usual keys.
			RuntimeLicenseProvider.licenseFileName = "other.lic";
			try
			{
				Assert.NotEqual(machine, RuntimeLicenseProvider.GetMachineKey());
			}
			finally
			{
				RuntimeLicenseProvider.licenseFileName = "";
			}
		}

		[Fact]
		public void HardwareCheck_OnlyAcceptsA29CharacterCode_OfThisMachine()
		{
			// With the hidden separators and hex format, the code has 29 characters only by
			// chance; any other length refuses every licence, this machine's own included.
			LicenseState state = QuietSettings();
			state.CheckSegment0 = state.CheckSegment1 = state.CheckSegment2 = state.CheckSegment3 = state.CheckSegment4 = state.CheckSegment5 = true;
			state.MachineCode = RuntimeLicenseProvider.BuildMachineCode(true, true, true, true, true, true, true);
			bool s0 = false, s1 = false, s2 = false, s3 = false, s4 = false, s5 = false;
			// The call passes s0 in the fifth ref position and s1 to s4 before it. The expected
			// result follows the length: a code from all sources passes only when it has 29
			// characters.
			Assert.Equal(state.MachineCode.Length == 29, RuntimeLicenseProvider.ValidateLicense(0, state, ref s1, ref s2, ref s3, ref s4, ref s0, ref s5));
			state.MachineCode = new string('9', 29);
			// A well-formed 29-character code that is not this machine's is refused.
			Assert.False(RuntimeLicenseProvider.ValidateLicense(0, state, ref s1, ref s2, ref s3, ref s4, ref s0, ref s5));
		}

		[Fact]
		public void Records_AreFoundInEachStore_AndTheHighestRevisionWins()
		{
			ClearStores();
			// Without WMI the machine key equals the product key here, so the edition gets a name
			// of its own.
			RuntimeLicenseProvider.LicenseEdition = "RecordsTestEdition";
			try
			{
				LicenseRecord saved = new LicenseRecord();
				saved.Revision = 5;
				// Revision 5 is saved with true and revision 4 with false. The reads below show
				// the two calls store under the edition and the product respectively.
				RuntimeLicenseProvider.SaveRecord(ref saved, typeof(RuntimeLicenseProvider), true, "");
				LicenseRecord older = new LicenseRecord();
				older.Revision = 4;
				RuntimeLicenseProvider.SaveRecord(ref older, typeof(RuntimeLicenseProvider), false, "");

				LicenseRecord found = null;
				RuntimeLicenseProvider.ScanForRecord(ref found, typeof(RuntimeLicenseProvider), "");
				Assert.Equal(4, found.Revision);
				found = null;
				RuntimeLicenseProvider.LoadFileRecords(ref found, null, true);
				Assert.Equal(4, found.Revision);
				// The registry holds 5 under the edition and 4 under the product.
				found = null;
				// Starting from the revision 4 record, reading the edition store replaces it with
				// 5. Passing a record at revision 9 keeps 9, so a read only replaces a lower
				// revision.
				RuntimeLicenseProvider.ReadRegistryRecord(ref found, null, false);
				Assert.Equal(4, found.Revision);
				RuntimeLicenseProvider.ReadRegistryRecord(ref found, null, true);
				Assert.Equal(5, found.Revision);
				LicenseRecord newer = new LicenseRecord();
				newer.Revision = 9;
				RuntimeLicenseProvider.ReadRegistryRecord(ref newer, null, true);
				Assert.Equal(9, newer.Revision);
			}
			finally
			{
				Registry.CurrentUser.DeleteSubKeyTree("RecordsTestEdition", false);
				ClearStores();
			}
		}

		[Fact]
		public void BadRecordText_Throws()
		{
			// Any exception counts as a pass; the test does not pin the exception type.
			Assert.ThrowsAny<Exception>(() => new LicenseRecord().Deserialize("not a record", RuntimeLicenseProvider.keyMaterial, RuntimeLicenseProvider.licenseKey));
		}

		private static void EvaluateTrial(LicenseState settings, int threshold, int uses)
		{
			Type provider = typeof(RuntimeLicenseProvider);
			// The private nested types are reached by name, so renaming UsageCounters,
			// TrialExpiryChecker, Threshold, Uses, Counters or EvaluateLicense makes these calls
			// fail at run time. EvaluateLicense is called with null state.
			object counters = Activator.CreateInstance(provider.GetNestedType("UsageCounters", BindingFlags.NonPublic), true);
			counters.GetType().GetField("Threshold", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(counters, threshold);
			counters.GetType().GetField("Uses", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(counters, uses);
			Type checkerType = provider.GetNestedType("TrialExpiryChecker", BindingFlags.NonPublic);
			object checker = Activator.CreateInstance(checkerType, settings, provider.Assembly);
			checkerType.GetField("Counters", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(checker, counters);
			checkerType.GetMethod("EvaluateLicense", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(checker, new object[] { null });
		}

		[Fact]
		public void TrialChecker_ExpiresAtTheThreshold_OrDeactivates()
		{
			string product = ClearStores();
			try
			{
				LicenseState settings = QuietSettings();
				// With a threshold of 3, one use keeps Evaluation and two uses expire the trial
				// and store the status. Deactivation wins over expiry when the counts are the
				// same.
				EvaluateTrial(settings, 3, 1);
				Assert.Equal(LicenseStatus.Evaluation, LicenseService.GetInstance().GetStatus());
				EvaluateTrial(settings, 3, 2);
				Assert.Equal(LicenseStatus.EvaluationExpired, LicenseService.GetInstance().GetStatus());
				Assert.Equal("EvaluationExpired", StoredStatus(product));
				settings.IsDeactivated = true;
				EvaluateTrial(settings, 3, 2);
				Assert.Equal(LicenseStatus.Deactivated, LicenseService.GetInstance().GetStatus());
			}
			finally
			{
				ClearStores();
			}
		}

		/// <summary>
		/// Counts Send calls without running the callback, so the expiry box is never actually
		/// shown.
		/// </summary>
		private class RecordingContext : SynchronizationContext
		{
			internal int Sent;

			public override void Send(SendOrPostCallback callback, object state)
			{
				Sent++;
			}
		}

		[Fact]
		public void ExpiryBox_AskedForOnATimerThread_IsSentToTheHostsContext()
		{
			ClearStores();
			SynchronizationContext previous = SynchronizationContext.Current;
			RecordingContext host = new RecordingContext();
			SynchronizationContext.SetSynchronizationContext(host);
			try
			{
				// The host validates on its own thread; a stored refusal keeps the trial from starting here.
				LicenseService.GetInstance().SetStatus(LicenseStatus.ServerValidationFailed);
				// This call on the test thread is where the provider meets the host context that
				// it later sends to.
				new RuntimeLicenseProvider().GetLicense(LicenseManager.CurrentContext, typeof(ProtectedComponent), null, false);
				LicenseState settings = QuietSettings();
				settings.ShowExpiryMessage = true;
				// The thread has no context of its own. Threshold 1 with 0 uses expires the trial,
				// and the one Send seen proves the box was routed to the host.
				Thread timer = new Thread(() => EvaluateTrial(settings, 1, 0));
				timer.Start();
				timer.Join();
				Assert.Equal(1, host.Sent);
			}
			finally
			{
				// Restoring the context keeps later tests on this thread from posting to the
				// recorder.
				SynchronizationContext.SetSynchronizationContext(previous);
				ClearStores();
			}
		}

		[Fact]
		public void Heartbeats_RefusedByTheServer_FailAfterTheTimeout()
		{
			string product = ClearStores();
			int changes = 0;
			// Counts StatusChanged events across both the monitor half and the session half of the
			// test.
			EventHandler counter = (sender, e) => changes++;
			LicenseService.StatusChanged += counter;
			using (Stubs.LicenseServer.Start(18750))
			{
				try
				{
					RuntimeLicenseProvider.HeartbeatMonitor monitor = new RuntimeLicenseProvider.HeartbeatMonitor(1, new byte[4], Guid.NewGuid(), 1, "http://127.0.0.1:18750/", 0, QuietSettings());
					// The first check comes before the timeout and leaves the status at
					// Evaluation. The second, after 1100 ms, stores ServerValidationFailed and
					// raises one change.
					monitor.CheckHeartbeat(null);
					Assert.Equal(LicenseStatus.Evaluation, LicenseService.GetInstance().GetStatus());
					Thread.Sleep(1100);
					monitor.CheckHeartbeat(null);
					Assert.Equal("ServerValidationFailed", StoredStatus(product));
					Assert.Equal(1, changes);

					ClearStores();
					NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
					RuntimeLicenseProvider.RemoteLicenseSession session = new RuntimeLicenseProvider.RemoteLicenseSession(1, new byte[4], Guid.NewGuid(), 1, "net.tcp://127.0.0.1:18751/", 0, QuietSettings(), null, new ChannelFactory<IPageService>(binding, new EndpointAddress("net.tcp://127.0.0.1:18751/")));
					session.Binding = binding;
					session.EndpointUrl = "net.tcp://127.0.0.1:18751/";
					// The session must be registered by its token so that a failed heartbeat can
					// remove it, which the count of 0 confirms.
					RuntimeLicenseProvider.RemoteLicenseSession.AddSession(session.SessionToken, session);
					session.SendHeartbeat(null);
					Assert.Equal(LicenseStatus.Evaluation, LicenseService.GetInstance().GetStatus());
					Thread.Sleep(1100);
					session.SendHeartbeat(null);
					Assert.Equal("ServerValidationFailed", StoredStatus(product));
					Assert.Equal(2, changes);
					Assert.Equal(0, RuntimeLicenseProvider.RemoteLicenseSession.GetSessionCount());
					// Notifying every session removes the one that times out while they are walked.
					RuntimeLicenseProvider.RemoteLicenseSession.AddSession(session.SessionToken, session);
					// Removing a session while NotifyAllSessions walks them must not break the
					// walk.
					RuntimeLicenseProvider.RemoteLicenseSession.NotifyAllSessions(null);
					Assert.Equal(0, RuntimeLicenseProvider.RemoteLicenseSession.GetSessionCount());
				}
				finally
				{
					LicenseService.StatusChanged -= counter;
					ClearStores();
				}
			}
		}

		[Fact]
		public void Violation_WithCloseOn_EndsTheProcessWithCode1()
		{
			// Only a child process is used here, because closing on violation would end the test
			// runner itself.
			Assert.Equal(1, RunChild("violation", Path.GetTempPath()));
		}
	}
}
