/*
 * Keeps one licence status per process in a lazily created singleton. Its constructor may read the
 * status back from a .status file. Settings come from RuntimeLicenseProvider.CurrentState when it
 * exists, and otherwise from a default LicenseState. SetStatus changes only memory, while the
 * WriteStatus methods also write the file. CheckRequested and the StatusChanged event are static
 * and shared by all callers. RaiseStatusChanged passes the singleton as the sender.
 */
using System;
using System.IO;
using System.Threading;
using static Licensing.ConnectionStatus;
using static Licensing.StorageKinds;

namespace Licensing
{
	internal static class LicenseServices
	{
		// The licence status of this process, and where it is stored between starts.
		internal class LicenseService
		{
			private static LicenseService instance;

			/// <summary>
			/// Guards the creation of instance.
			/// </summary>
			private static object instanceLock = new object();

			/// <summary>
			/// CompleteCheck resets this to false.
			/// </summary>
			internal static bool CheckRequested;

			internal static event EventHandler StatusChanged;

			/// <summary>
			/// This stays Evaluation, the enum's zero value, when nothing is read back.
			/// </summary>
			internal LicenseStatus CurrentStatus;

			private LicenseService()
			{
				// A stored status is read back, so a status such as an expired trial outlives the
				// process.
				if (!StoreInMemory)
				{
					// A missing folder, an unreadable file or text that is not a LicenseStatus
					// name is swallowed, and the status stays Evaluation.
					try
					{
						// The location is taken from the settings in effect when the singleton is
						// first created.
						string path = GetStatusPath(GetStorageLocation());
						if (File.Exists(path))
							CurrentStatus = (LicenseStatus)Enum.Parse(typeof(LicenseStatus), File.ReadAllText(path));
					}
					catch { }
				}
			}
			//---------------------------------------------------------------------------------------------
			internal static LicenseService GetInstance()
			{
				bool lockTaken = false;
				try
				{
					// Monitor.Exit runs only if the lock was actually taken.
					Monitor.Enter(instanceLock, ref lockTaken);
					// The first caller constructs the instance, which may read the status file.
					if (instance == null)
						instance = new LicenseService();
					return instance;
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(instanceLock);
					}
				}
			}
			//---------------------------------------------------------------------------------------------
			internal void SetStatus(LicenseStatus status)
			{
				// This does not persist the status. A later start reads only what a WriteStatus
				// method stored.
				CurrentStatus = status;
			}
			//---------------------------------------------------------------------------------------------
			internal LicenseStatus GetStatus()
			{
				return CurrentStatus;
			}
			//---------------------------------------------------------------------------------------------
			internal bool StoreInMemory
			{
				get { return GetSettings().StoreStatusInMemory; }
			}
			//---------------------------------------------------------------------------------------------
			internal StorageLocation GetStorageLocation()
			{
				return GetSettings().StatusLocation;
			}
			//---------------------------------------------------------------------------------------------
			private static LicenseState GetSettings()
			{
				// A default LicenseState means StoreStatusInMemory is false and the location is
				// HDD.
				if (RuntimeLicenseProvider.CurrentState != null)
					return RuntimeLicenseProvider.CurrentState;
				return new LicenseState();
			}
			//---------------------------------------------------------------------------------------------
			// HDD: the common application data folder; ExternalAssembly: beside the assembly that
			// carries the provider. The file is named from the product key.
			private static string GetStatusPath(StorageLocation location)
			{
				string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				if (location == StorageLocation.ExternalAssembly)
					folder = Path.GetDirectoryName(typeof(LicenseService).Assembly.Location);
				return Path.Combine(folder, RuntimeLicenseProvider.ProductName + ".status");
			}
			//---------------------------------------------------------------------------------------------
			internal void WriteStatusToDisk(LicenseStatus status)
			{
				// This always writes to the HDD location, whatever StatusLocation is set to. The
				// constructor reads only from the configured location.
				WriteStatus(StorageLocation.HDD, status);
			}
			//---------------------------------------------------------------------------------------------
			internal void WriteStatusToAssembly(LicenseStatus status)
			{
				WriteStatus(StorageLocation.ExternalAssembly, status);
			}
			//---------------------------------------------------------------------------------------------
			private void WriteStatus(StorageLocation location, LicenseStatus status)
			{
				// Memory is updated first, so a failed write still changes the status for this
				// process.
				CurrentStatus = status;
				try
				{
					File.WriteAllText(GetStatusPath(location), status.ToString());
				}
				catch { }
			}
			//---------------------------------------------------------------------------------------------
			internal static void CompleteCheck()
			{
				CheckRequested = false;
			}
			//---------------------------------------------------------------------------------------------
			internal static void RaiseStatusChanged()
			{
				// The delegate is copied to a local, so an unsubscribe between the null test and
				// the call cannot make it null.
				EventHandler handler = StatusChanged;
				if (handler != null)
					handler(GetInstance(), EventArgs.Empty);
			}
			//---------------------------------------------------------------------------------------------
			internal static void RemoveSession(string token)
			{
				RuntimeLicenseProvider.RemoteLicenseSession.CloseSession(token);
			}
			//---------------------------------------------------------------------------------------------
		}
	}
}
