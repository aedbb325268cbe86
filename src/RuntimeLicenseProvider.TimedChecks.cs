/*
 * Runs timed license checks and acts on their failures. HeartbeatMonitor and RemoteLicenseSession
 * each send a packet made of the license id, 8 fresh random bytes, the session GUID and a payload.
 * A beat counts only when the reply gives those random bytes back. Once no beat has counted for
 * more than timeoutSeconds, the failed status is stored, status-change listeners are raised and
 * the violation handler may show a message and end the process. Remote sessions live in a static
 * dictionary whose static methods lock it, while TrialExpiryChecker, DelayedExitHandler and
 * ValidationJob carry the one-shot usage check, the delayed exit and a stoppable job timer.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.Reflection;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security;

namespace Licensing
{
	internal partial class RuntimeLicenseProvider : LicenseProvider
	{
		internal class HeartbeatMonitor
		{
			/// <summary>
			/// Single shared slot for the monitor; StopTimer resets it to null.
			/// </summary>
			internal static HeartbeatMonitor Instance = null;
			internal Timer HeartbeatTimer;
			private ulong licenseId;
			private byte[] payload;
			private int timeoutSeconds;
			private string cipherKey;
			/// <summary>
			/// Time of the last accepted reply, starting at construction; compared with
			/// timeoutSeconds on every tick.
			/// </summary>
			private DateTime lastBeat;
			private Guid sessionId;
			private int maxRetries;
			private LicenseState settings;

			/// <summary>
			/// The steps run in a fixed order when the message is shown and CloseOnViolation is
			/// set. First a delayed exit timer is armed (only if IsLicensed) and the main window is
			/// disabled, then the message is shown, then the process is terminated. Without a
			/// message, only the termination step runs.
			/// </summary>
			internal static void HandleViolation(LicenseState e)
			{
				if (e.ShowViolationMessage)
				{
					string message = e.ViolationMessage;
					if (e.CloseOnViolation)
					{
						if (RuntimeLicenseProvider.IsLicensed)
						{
							// Due time comes from RuntimeLicenseProvider.LicenseStatus and the
							// period is 30000 ms; DelayedExitHandler disposes this timer on its
							// first tick.
							DelayedExitHandler.ExitTimer = new System.Threading.Timer(new TimerCallback(new RuntimeLicenseProvider.DelayedExitHandler().ExitAfterDelay), null, RuntimeLicenseProvider.LicenseStatus, 30000);
						}
						try
						{
							// Any failure to disable the window is swallowed so the message is
							// still shown.
							EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
						}
						catch
						{
						}
					}
					ShowMessage(message);
				}
				// Termination uses exit code 1 and does not depend on whether a message was shown.
				if (e.CloseOnViolation)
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

			/// <summary>
			/// lastBeat starts at now, so the first timeout window is measured from construction,
			/// not from the first tick.
			/// </summary>
			public HeartbeatMonitor(ulong licenseId, byte[] payload, Guid sessionId, int timeoutSeconds, string cipherKey, int maxRetries, LicenseState settings)
			{
				this.licenseId = licenseId;
				this.payload = payload;
				this.sessionId = sessionId;
				this.timeoutSeconds = timeoutSeconds;
				this.cipherKey = cipherKey;
				this.maxRetries = maxRetries;
				this.settings = settings;
				lastBeat = DateTime.Now;
			}

			/// <summary>
			/// Change to Infinite before Dispose stops further ticks from being scheduled. Instance
			/// is cleared even when no timer was set.
			/// </summary>
			public void StopTimer()
			{
				if (HeartbeatTimer != null)
				{
					try
					{
						HeartbeatTimer.Change(Timeout.Infinite, Timeout.Infinite);
						HeartbeatTimer.Dispose();
						HeartbeatTimer = null;
					}
					catch
					{
					}
				}
				Instance = null;
			}

			/// <summary>
			/// The timeout is tested before any new exchange, against the previous accepted beat.
			/// Example: with timeoutSeconds 60 and the last beat 61 s ago, the status fails without
			/// sending anything.
			/// </summary>
			internal void CheckHeartbeat(object state)
			{
				if ((DateTime.Now - lastBeat).TotalSeconds > timeoutSeconds)
				{
					// With StoreInMemory only the in-memory status changes; otherwise the HDD and
					// ExternalAssembly checks are separate ifs that decide where the failed status
					// is written.
					if (LicenseServices.LicenseService.GetInstance().StoreInMemory)
					{
						LicenseServices.LicenseService.GetInstance().CurrentStatus = ConnectionStatus.LicenseStatus.ServerValidationFailed;
					}
					else
					{
						if (LicenseServices.LicenseService.GetInstance().GetStorageLocation() == StorageKinds.StorageLocation.HDD)
						{
							LicenseServices.LicenseService.GetInstance().WriteStatusToDisk(ConnectionStatus.LicenseStatus.ServerValidationFailed);
						}
						if (LicenseServices.LicenseService.GetInstance().GetStorageLocation() == StorageKinds.StorageLocation.ExternalAssembly)
						{
							LicenseServices.LicenseService.GetInstance().WriteStatusToAssembly(ConnectionStatus.LicenseStatus.ServerValidationFailed);
						}
					}
					// The timer is stopped before listeners and the violation handler run, so no
					// further ticks are scheduled once the failure is recorded.
					StopTimer();
					LicenseServices.LicenseService.RaiseStatusChanged();
					HandleViolation(settings);
					return;
				}
				// Any exception while building, exchanging or decrypting is swallowed and lastBeat
				// stays as is, so repeated failures reach the timeout branch on a later tick.
				try
				{
					// Packet layout: byte 0 is type 1, bytes 1–8 the license id in machine byte
					// order, 9–16 the random nonce, 17–32 the session GUID, then the payload.
					// Example: a 10-byte payload gives a 43-byte packet.
					byte[] bytes = BitConverter.GetBytes(licenseId);
					RandomNumberGenerator random = RandomNumberGenerator.Create();
					byte[] rndBytes = new byte[8];
					random.GetBytes(rndBytes);
					byte[] rawData = new byte[33 + payload.Length];
					rawData[0] = 1;
					Array.Copy(bytes, 0, rawData, 1, 8);
					Array.Copy(rndBytes, 0, rawData, 9, 8);
					Array.Copy(sessionId.ToByteArray(), 0, rawData, 17, 16);
					Array.Copy(payload, 0, rawData, 33, payload.Length);
					PayloadEncryptor encryptor = new PayloadEncryptor(cipherKey);
					byte[] encryptedData = encryptor.Exchange(rawData);
					// Replies that are null or shorter than 8 bytes are ignored and do not count
					// as a beat.
					if (encryptedData != null && encryptedData.Length >= 8)
					{
						byte[] decryptedData = new byte[0];

						// The reply is decrypted in CBC mode with keyMaterial as key and
						// licenseKey as IV. FlushFinalBlock throws on bad padding, which the outer
						// catch swallows.
						SymmetricAlgorithm algorithm = Resources2.StringTable.CreateAlgorithm();
						algorithm.Mode = CipherMode.CBC;
						ICryptoTransform transform = algorithm.CreateDecryptor(RuntimeLicenseProvider.keyMaterial, RuntimeLicenseProvider.licenseKey);
						MemoryStream memoryStream = new MemoryStream();
						CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
						cryptoStream.Write(encryptedData, 0, encryptedData.Length);
						cryptoStream.FlushFinalBlock();
						decryptedData = memoryStream.ToArray();
						memoryStream.Close();
						cryptoStream.Close();

						// Only a plaintext of exactly the 8 nonce bytes shows that the reply
						// answers this request, so only then is the beat counted.
						if (decryptedData != null && decryptedData.Length == 8 && CompareBytes(decryptedData, rndBytes, 0, 0, 8))
						{
							lastBeat = DateTime.Now;
						}
					}
				}
				catch
				{
				}
			}

		}

		internal class RemoteLicenseSession
		{
			/// <summary>
			/// Registry of live sessions, also used as the lock object by the static methods; the
			/// static constructor creates it.
			/// </summary>
			private static Dictionary<string, RemoteLicenseSession> Sessions;
			internal Timer PollTimer;
			private ulong licenseId;
			private byte[] payload;
			private int timeoutSeconds;
			private string cipherKey;
			private DateTime lastBeat;
			private Guid sessionId;
			private int maxRetries;
			private IPageService channel;
			private LicenseState settings;
			private ChannelFactory<IPageService> channelFactory;
			internal NetTcpBinding Binding;
			internal NetworkCredential Credential;
			internal string EndpointUrl;
			/// <summary>
			/// A new GUID string per instance, passed to RemoveSession when this session times out.
			/// </summary>
			internal string SessionToken = Guid.NewGuid().ToString();
			/// <summary>
			/// True while OpenChannel runs; SendHeartbeat returns at once while it is set.
			/// </summary>
			private bool isConnecting = false;

			private static void ForwardViolation(LicenseState state)
			{
				HeartbeatMonitor.HandleViolation(state);
			}

			/// <summary>
			/// Stops every poll timer but leaves sessions and channels in the registry.
			/// </summary>
			internal static void DisposeAllSessions()
			{
				bool lockTaken = false;
				Dictionary<string, RemoteLicenseSession> sessionsLock = null;
				try
				{
					// Passing lockTaken means the finally block calls Exit only when Enter
					// actually took the lock.
					Monitor.Enter(sessionsLock = Sessions, ref lockTaken);
					foreach (KeyValuePair<string, RemoteLicenseSession> entry in Sessions)
					{
						entry.Value.StopPollTimer();
					}
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(sessionsLock);
					}
				}
			}

			internal static void DisposeSession(string key)
			{
				bool lockTaken = false;
				Dictionary<string, RemoteLicenseSession> sessionsLock = null;
				try
				{
					Monitor.Enter(sessionsLock = Sessions, ref lockTaken);
					if (Sessions.ContainsKey(key))
					{
						Sessions[key].StopPollTimer();
					}
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(sessionsLock);
					}
				}
			}

			internal static int GetSessionCount()
			{
				return Sessions.Count;
			}

			/// <summary>
			/// Closes every channel and then empties the registry; poll timers are not stopped
			/// here.
			/// </summary>
			internal static void CloseAllSessions()
			{
				bool lockTaken = false;
				Dictionary<string, RemoteLicenseSession> sessionsLock = null;
				try
				{
					Monitor.Enter(sessionsLock = Sessions, ref lockTaken);
					foreach (KeyValuePair<string, RemoteLicenseSession> entry in Sessions)
					{
						entry.Value.CloseChannel();
					}
					Sessions.Clear();
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(sessionsLock);
					}
				}
			}

			/// <summary>
			/// Closes and removes one session; an unknown key does nothing.
			/// </summary>
			internal static void CloseSession(string key)
			{
				bool lockTaken = false;
				Dictionary<string, RemoteLicenseSession> sessionsLock = null;
				try
				{
					Monitor.Enter(sessionsLock = Sessions, ref lockTaken);
					if (Sessions.ContainsKey(key))
					{
						Sessions[key].CloseChannel();
						Sessions.Remove(key);
					}
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(sessionsLock);
					}
				}
			}

			/// <summary>
			/// Drops every entry without closing channels or stopping timers.
			/// </summary>
			internal static void ClearSessions()
			{
				bool lockTaken = false;
				Dictionary<string, RemoteLicenseSession> sessionsLock = null;
				try
				{
					Monitor.Enter(sessionsLock = Sessions, ref lockTaken);
					Sessions.Clear();
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(sessionsLock);
					}
				}
			}

			/// <summary>
			/// Dictionary.Add throws on a duplicate key.
			/// </summary>
			internal static void AddSession(string key, RemoteLicenseSession session)
			{
				Sessions.Add(key, session);
			}

			static RemoteLicenseSession()
			{
				Sessions = new Dictionary<string, RemoteLicenseSession>();
			}

			/// <summary>
			/// Binding, Credential and EndpointUrl are not set here and must be assigned before
			/// OpenChannel falls back to building a new factory.
			/// </summary>
			public RemoteLicenseSession(ulong licenseId, byte[] payload, Guid sessionId, int timeoutSeconds, string cipherKey, int maxRetries, LicenseState settings, IPageService channel, ChannelFactory<IPageService> channelFactory)
			{
				this.licenseId = licenseId;
				this.payload = payload;
				this.sessionId = sessionId;
				this.timeoutSeconds = timeoutSeconds;
				this.cipherKey = cipherKey;
				this.maxRetries = maxRetries;
				this.settings = settings;
				this.channel = channel;
				lastBeat = DateTime.Now;
				this.channelFactory = channelFactory;
			}

			public void StopPollTimer()
			{
				if (PollTimer != null)
				{
					try
					{
						PollTimer.Change(Timeout.Infinite, Timeout.Infinite);
						PollTimer.Dispose();
						PollTimer = null;
					}
					catch
					{
					}
				}
			}

			/// <summary>
			/// A faulted channel is aborted because Close on a faulted WCF channel throws. If Close
			/// throws, the channel is aborted instead. Either way the field ends null, so the next
			/// SendHeartbeat reopens it.
			/// </summary>
			internal void CloseChannel()
			{
				IChannel channelObject = null;
				try
				{
					try
					{
						if (channel != null)
						{
							channelObject = (IChannel)channel;
							if (channelObject.State != CommunicationState.Faulted)
							{
								channelObject.Close();
							}
							else
							{
								channelObject.Abort();
							}
						}
					}
					catch
					{
						if (channelObject != null)
						{
							channelObject.Abort();
						}
					}
					finally
					{
						channel = null;
					}
				}
				catch
				{
				}
				finally
				{
					channel = null;
				}
			}

			/// <summary>
			/// Tries the current factory first. If that throws, a new factory is built from Binding
			/// and EndpointUrl, with the optional Windows credential, and replaces it. If both
			/// fail, channel is left unchanged, and all exceptions are caught so isConnecting is
			/// always reset.
			/// </summary>
			internal void OpenChannel()
			{
				isConnecting = true;

				try
				{
					channel = channelFactory.CreateChannel();
				}
				catch
				{
					try
					{
						ChannelFactory<IPageService> factory = new ChannelFactory<IPageService>(Binding, new EndpointAddress(new Uri(EndpointUrl)));
						if (Credential != null)
						{
							factory.Credentials.Windows.ClientCredential = Credential;
						}
						channelFactory = factory;
						channel = channelFactory.CreateChannel();
					}
					catch
					{
					}
				}

				isConnecting = false;
			}

			/// <summary>
			/// Timer callback; state is passed unchanged to every session.
			/// </summary>
			internal static void NotifyAllSessions(object state)
			{
				bool lockTaken = false;
				Dictionary<string, RemoteLicenseSession> sessionsLock = null;
				try
				{
					Monitor.Enter(sessionsLock = Sessions, ref lockTaken);
					// SendHeartbeat, including its network call, runs while the lock is held. It may
					// remove its own session, so a copy is walked.
					foreach (KeyValuePair<string, RemoteLicenseSession> entry in new List<KeyValuePair<string, RemoteLicenseSession>>(Sessions))
					{
						entry.Value.SendHeartbeat(state);
					}
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(sessionsLock);
					}
				}
			}

			/// <summary>
			/// Heartbeat for one session; an unknown key does nothing.
			/// </summary>
			internal static void NotifySession(object state, string key)
			{
				bool lockTaken = false;
				Dictionary<string, RemoteLicenseSession> sessionsLock = null;
				try
				{
					Monitor.Enter(sessionsLock = Sessions, ref lockTaken);
					if (Sessions.ContainsKey(key))
					{
						Sessions[key].SendHeartbeat(state);
					}
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(sessionsLock);
					}
				}
			}

			/// <summary>
			/// Unlike HeartbeatMonitor, the exchange runs first and the timeout test afterwards, so
			/// a reply received on this tick can still prevent a failure.
			/// </summary>
			internal void SendHeartbeat(object state)
			{
				if (isConnecting)
				{
					return;
				}
				if (channel == null)
				{
					OpenChannel();
				}
				if (channel != null)
				{
					try
					{
						byte[] bytes = BitConverter.GetBytes(licenseId);
						RandomNumberGenerator random = RandomNumberGenerator.Create();
						byte[] rndBytes = new byte[8];
						random.GetBytes(rndBytes);
						byte[] rawData = new byte[33 + payload.Length];
						// Only a boxed true makes type byte 2; null or any other value gives type
						// 1.
						if (state is bool && (bool)state)
						{
							rawData[0] = 2;
						}
						else
						{
							rawData[0] = 1;
						}
						Array.Copy(bytes, 0, rawData, 1, 8);
						Array.Copy(rndBytes, 0, rawData, 9, 8);
						Array.Copy(sessionId.ToByteArray(), 0, rawData, 17, 16);
						Array.Copy(payload, 0, rawData, 33, payload.Length);
						// The reply is not decrypted; it is used as received and must pass
						// VerifySignature.
						byte[] encryptedData = channel.Process(rawData);
						if (encryptedData != null && encryptedData.Length >= 8)
						{
							byte[] decryptedData = encryptedData;
							if (LicenseState.VerifySignature(decryptedData))
							{
								MemoryStream memoryStream = new MemoryStream(decryptedData);
								BinaryReader binaryReader = new BinaryReader(memoryStream);
								memoryStream.Position = 0;
								// Reply layout: a 4-byte little-endian length N, then N bytes,
								// then the rest. Example: a total length of 200 with N 128 leaves
								// 200 − 4 − 128 = 68 remaining bytes for the nonce and GUID
								// checks.
								byte[] valueBytes = binaryReader.ReadBytes(binaryReader.ReadInt32());
								byte[] rawDecryptedData = binaryReader.ReadBytes((int)(memoryStream.Length - 4 - valueBytes.Length));
								binaryReader.Close();
								// The nonce and the session GUID are both checked, with offsets 0
								// and 8, before the beat counts.
								if (CompareBytes(rndBytes, rawDecryptedData, 0, 0, 8) && CompareBytes(sessionId.ToByteArray(), rawDecryptedData, 0, 8, 16))
								{
									lastBeat = DateTime.Now;
								}
							}
						}
					}
					catch
					{
						// After any failure the channel is closed and reopened so the next tick
						// starts on a fresh channel; lastBeat is not updated.
						try
						{
							CloseChannel();
						}
						catch
						{
						}
						try
						{
							OpenChannel();
						}
						catch
						{
						}
					}
				}
				// Runs on every call, even when no channel could be opened. Example: with
				// timeoutSeconds 30 and failures for 31 s, the session fails.
				if ((DateTime.Now - lastBeat).TotalSeconds > timeoutSeconds)
				{
					if (LicenseServices.LicenseService.GetInstance().StoreInMemory)
					{
						LicenseServices.LicenseService.GetInstance().CurrentStatus = ConnectionStatus.LicenseStatus.ServerValidationFailed;
					}
					else
					{
						if (LicenseServices.LicenseService.GetInstance().GetStorageLocation() == StorageKinds.StorageLocation.HDD)
						{
							LicenseServices.LicenseService.GetInstance().WriteStatusToDisk(ConnectionStatus.LicenseStatus.ServerValidationFailed);
						}
						if (LicenseServices.LicenseService.GetInstance().GetStorageLocation() == StorageKinds.StorageLocation.ExternalAssembly)
						{
							LicenseServices.LicenseService.GetInstance().WriteStatusToAssembly(ConnectionStatus.LicenseStatus.ServerValidationFailed);
						}
					}
					// Stops this session's timer and removes it by SessionToken before listeners
					// run and the violation is handled.
					StopPollTimer();
					LicenseServices.LicenseService.RemoveSession(SessionToken);
					LicenseServices.LicenseService.RaiseStatusChanged();
					ForwardViolation(settings);
				}
			}

		}

		/// <summary>
		/// Usage limit and count read by TrialExpiryChecker.
		/// </summary>
		private class UsageCounters
		{
			internal int Threshold;
			internal int Uses;
		}

		private class TrialExpiryChecker
		{
			internal static TrialExpiryChecker Instance = null;
			internal Timer CheckTimer;
			internal UsageCounters Counters;
			/// <summary>
			/// Ensures Uses is increased at most once per checker instance.
			/// </summary>
			private bool counted = false;
			private LicenseState settings;
			private Assembly assembly;
			public TrialExpiryChecker(LicenseState settings, Assembly assembly)
			{
				this.assembly = assembly;
				this.settings = settings;
			}

			public void ReleaseInstance()
			{
				if (CheckTimer != null)
				{
					CheckTimer.Dispose();
				}

				Instance = null;
			}

			/// <summary>
			/// The timer is disposed on entry, so this acts as a one-shot check. With a usage limit
			/// it expires once Threshold &lt;= Uses, for example Threshold 5 and Uses going from 4
			/// to 5. Without a limit, any positive count expires it.
			/// </summary>
			internal void EvaluateLicense(object state)
			{
				try
				{
					CheckTimer.Dispose();
				}
				catch
				{
				}
				if (!counted)
				{
					Counters.Uses++;
					counted = true;
				}
				// Every exception from the status and exit steps is swallowed.
				try
				{
					if (settings.HasUsageLimit && Counters.Threshold <= Counters.Uses || !settings.HasUsageLimit && Counters.Uses > 0)
					{
						if (settings != null && settings.IsDeactivated)
						{
							LicenseServices.LicenseService.GetInstance().SetStatus(ConnectionStatus.LicenseStatus.Deactivated);
						}
						else
						{
							LicenseServices.LicenseService.GetInstance().SetStatus(ConnectionStatus.LicenseStatus.EvaluationExpired);
						}
						// The status just set is read back from GetStatus and written to the
						// configured storage; unlike the heartbeat path, StoreInMemory is not
						// checked here.
						if (LicenseServices.LicenseService.GetInstance().GetStorageLocation() == StorageKinds.StorageLocation.HDD)
						{
							LicenseServices.LicenseService.GetInstance().WriteStatusToDisk(LicenseServices.LicenseService.GetInstance().GetStatus());
						}
						if (LicenseServices.LicenseService.GetInstance().GetStorageLocation() == StorageKinds.StorageLocation.ExternalAssembly)
						{
							LicenseServices.LicenseService.GetInstance().WriteStatusToAssembly(LicenseServices.LicenseService.GetInstance().GetStatus());
						}
						// Same order as HandleViolation: arm the delayed exit, disable the window,
						// show ExpiryMessage, then terminate.
						if (settings.ShowExpiryMessage)
						{
							if (settings.CloseOnViolation)
							{
								if (RuntimeLicenseProvider.IsLicensed)
								{
									DelayedExitHandler.ExitTimer = new System.Threading.Timer(new TimerCallback(new RuntimeLicenseProvider.DelayedExitHandler().ExitAfterDelay), null, RuntimeLicenseProvider.LicenseStatus, 30000);
								}
								try
								{
									EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
								}
								catch
								{
								}
							}
							string message = settings.ExpiryMessage;
							ShowMessage(message);
						}
						if (settings.CloseOnViolation)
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
				}
				catch
				{
				}
			}

		}

		/// <summary>
		/// The first tick disposes the shared timer and ends the process with exit code 1, so later
		/// periods never fire.
		/// </summary>
		private class DelayedExitHandler
		{
			internal static Timer ExitTimer;
			internal void ExitAfterDelay(object state)
			{
				ExitTimer.Dispose();
				try
				{
					TerminateProcess(GetCurrentProcess(), 1);
				}
				catch
				{
				}
			}
		}

		private partial class ValidationJob
		{
			/// <summary>
			/// Stop disposes the job timer and clears this slot.
			/// </summary>
			internal static ValidationJob Instance = null;
			internal Timer JobTimer;
			internal UsageCounters Counters;
			private bool stopped = false;
			private LicenseState settings;
			private LicenseRecord target;
			private Type targetType;
			/// <summary>
			/// Empty defaults that the constructor replaces with the given keys.
			/// </summary>
			private byte[] primaryKey = new byte[0];
			private byte[] secondaryKey = new byte[0];

			public ValidationJob(LicenseState settings, LicenseRecord target, Type targetType, byte[] primaryKey, byte[] secondaryKey)
			{
				this.settings = settings;
				this.target = target;
				this.targetType = targetType;
				this.primaryKey = primaryKey;
				this.secondaryKey = secondaryKey;
			}

			public void Stop()
			{
				if (JobTimer != null)
				{
					JobTimer.Dispose();
				}
				Instance = null;
			}

		}
	}

}
