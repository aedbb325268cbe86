/*
 * Builds a machine fingerprint for license checks from hardware identifiers read through WMI, the
 * network interface list and a native adapter query, and also holds small file and key helpers.
 * Most readers are guarded by a static flag that is set on the first call, with the result kept in
 * a static field, so later calls return the stored string without querying again. GetMachineKey
 * uses a stored license hash if there is one; otherwise it falls back through three WMI-backed
 * readers, then encrypts and formats the result into a grouped key. GetPrimaryNetworkId and
 * GetBestAdapterKey also fill licenseCache and activationCache with short hash-derived keys, which
 * IsKnownHardwareId and IsKnownAdapterKey only look up.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;

using System.Runtime.InteropServices;
using System.Text;
using StringTable = Resources2.StringTable;


namespace Licensing
{

	internal partial class RuntimeLicenseProvider : LicenseProvider
	{
		

		internal partial class StorePaths
		{
			
			internal static string CachedValue01;

			internal static string CachedValue02;

			internal static string CachedValue03;

			internal static string CachedValue04;

			internal static string CachedValue05;

			internal static string CachedValue06;

			internal static string CachedValue07;

			internal static string CachedValue08;

			internal static string CachedValue09;

			internal static string CachedValue10;

			internal static string CachedValue11;

			internal static string CachedValue12;

			internal static string CachedValue13;

			internal static string CachedValue14;

			internal static string CachedValue15;

			internal static string CachedValue16;

			internal static string CachedValue17;

			internal static string CachedValue18;

			internal static string CachedValue19;

			internal static string CachedValue20;

			internal static string CachedValue21;

			internal static string CachedValue22;

			internal static string CachedValue23;

			internal static string CachedValue24;

			internal static string CachedValue25;

			internal static string CachedValue26;

			internal static string CachedValue27;

			internal static string CachedValue28;

			internal static string CachedValue29;

			internal static string CachedValue30;

			internal static string CachedValue31;

			internal static string CachedValue32;

			internal static string CachedValue33;

			internal static string CachedValue34;

			internal static string CachedValue35;

			internal static string CachedValue36;

			internal static string CachedValue37;

			internal static string CachedValue38;

			internal static string CachedValue39;

			internal static string CachedValue40;
		}

		private uint instanceCounter = 1u;

		public RuntimeLicenseProvider()
		{
		}

		internal static string GetMachineKey()
		{
			LicenseEdition = "";
			// A stored licenseHash of at least 29 characters is used directly, and no hardware is
			// read.
			if (licenseHash != null && licenseHash.Length >= 29)
			{
				LicenseEdition = licenseHash;
			}
			else
			{
				// Each reader below is tried only if the one before it throws; an empty string
				// returned by a reader is kept and does not trigger the next one.
				try
				{
					LicenseEdition = GetProcessorId();
				}
				catch
				{
					try
					{
						LicenseEdition = GetMatchedAdapterSerial();
					}
					catch
					{
						try
						{
							LicenseEdition = GetBiosSerial();
						}
						catch
						{
							LicenseEdition = "";
						}
					}
				}
			}
			// The StringTable suffix is appended and a non-empty licenseFileName is put in front,
			// so the input to EncryptText depends on licenseFileName as well as the hardware.
			LicenseEdition += StringTable.GetString(6824);
			if (licenseFileName.Length > 0)
			{
				LicenseEdition = licenseFileName + LicenseEdition;
			}
			LicenseEdition = EncryptText(LicenseEdition);
			// Only the first 16 bytes of the UTF-16 encoding are used, which is the first 8
			// characters of the encrypted text; shorter output throws IndexOutOfRangeException in
			// the loop.
			byte[] bytes = Encoding.Unicode.GetBytes(LicenseEdition);
			LicenseEdition = "";
			for (int i = 0; i < 16; i++)
			{
				LicenseEdition += bytes[i].ToString(StringTable.GetString(6690));
			}
			// The insert positions count into the string as it grows, so each one already includes
			// the prefix and any separator inserted before it.
			LicenseEdition = StringTable.GetString(6812) + LicenseEdition + StringTable.GetString(6818);
			LicenseEdition = LicenseEdition.Insert(9, StringTable.GetString(5024));
			LicenseEdition = LicenseEdition.Insert(14, StringTable.GetString(5024));
			LicenseEdition = LicenseEdition.Insert(19, StringTable.GetString(5024));
			LicenseEdition = LicenseEdition.Insert(24, StringTable.GetString(5024));
			// LicenseEdition is a shared static field used as the working buffer, so it still
			// holds the finished key after return.
			return LicenseEdition;
		}

		/// <summary>
		/// Returns 0 when EncryptData throws; otherwise it returns whatever EncryptData returns.
		/// </summary>
		internal static uint TryEncryptData(string SPKFilename, string SPKPassword, string strLicenseXml)
		{
			try
			{
				uint num = EncryptData(strLicenseXml, SPKFilename, SPKPassword);
				return num;
			}
			catch
			{
				return 0u;
			}
		}

		/// <summary>
		/// Any exception from ReadSharedSecret becomes an empty string, including the one thrown
		/// when the file cannot be opened.
		/// </summary>
		internal static string TryReadSharedSecret(string strKeypairName, string strCspProviderName)
		{
			try
			{
				return ReadSharedSecret(strKeypairName, strCspProviderName);
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// The key size is passed to the constructor before the key material is loaded from the XML
		/// string.
		/// </summary>
		internal static CipherParameters CreateRsaFromXml(string keypair, int size)
		{
			CipherParameters cipherParameters = new CipherParameters(size);
			cipherParameters.FromXmlString(keypair);
			return cipherParameters;
		}

		internal static bool VerifySignature(CipherParameters rsaKey, byte[] data, byte[] signature)
		{
			return rsaKey.VerifyData(data, signature);
		}

		/// <summary>
		/// These six probes ignore all state and return fixed values.
		/// </summary>
		internal static bool ProbeTrueA()
		{
			return true;
		}

		internal static bool ProbeFalseA()
		{
			return false;
		}

		internal static bool ProbeTrueB()
		{
			return true;
		}

		internal static bool ProbeFalseB()
		{
			return false;
		}

		internal static bool ProbeTrueC()
		{
			return true;
		}

		internal static bool ProbeFalseC()
		{
			return false;
		}

		/// <summary>
		/// The array is sized from the stream length. Read may return fewer bytes than requested,
		/// so the loop advances the offset and shrinks the remaining count until it reaches zero.
		/// </summary>
		internal static byte[] ReadAllBytes(string path)
		{
			byte[] array;
			using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				int num = 0;
				long length = fileStream.Length;
				int num2 = (int)length;
				array = new byte[num2];
				while (num2 > 0)
				{
					int num3 = fileStream.Read(array, num, num2);
					num += num3;
					num2 -= num3;
				}
			}
			return array;
		}

		/// <summary>
		/// FileMode.Create replaces an existing file, so its earlier contents are lost even when
		/// data is shorter.
		/// </summary>
		public static void WriteAllBytes(string path, byte[] data)
		{
			using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
			{
				fileStream.Write(data, 0, data.Length);
			}
		}

		private static string ReadSharedSecret(string strKeypairName, string strCspProviderName)
		{
			// The path is the two arguments joined by StringTable entry 322, opened with share
			// mode 1 and disposition 3; a handle of uint.MaxValue counts as failure and leads to
			// the exception below.
			uint num = CreateFile(strKeypairName + StringTable.GetString(322) + strCspProviderName, flagBit31, 1u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
			if (num != uint.MaxValue)
			{
				uint num2 = GetFileSize(num, IntPtr.Zero);
				// The buffer is sized from GetFileSize and decoded as ASCII in full, whatever
				// count ReadFile reports in num3.
				byte[] array = new byte[num2];
				uint num3 = 0u;
				ReadFile(num, array, num2, ref num3, IntPtr.Zero);
				CloseHandle(num);
				return Encoding.ASCII.GetString(array, 0, array.Length);
			}
			throw new Exception(strKeypairName);
		}

		/// <summary>
		/// TryEncryptData passes SPKFilename as strCspProviderName and SPKPassword as
		/// strKeypairName, so the file path is SPKFilename, the separator, then SPKPassword.
		/// </summary>
		private static uint EncryptData(string strLicenseXml, string strCspProviderName, string strKeypairName)
		{
			uint result = 0u;
			byte[] bytes = Encoding.ASCII.GetBytes(strLicenseXml);
			// The file is opened with access flagBit30, share mode 2 and disposition 2, and the
			// license text is written as ASCII in a single WriteFile call.
			uint num = CreateFile(strCspProviderName + StringTable.GetString(322) + strKeypairName, flagBit30, 2u, IntPtr.Zero, 2u, 0u, IntPtr.Zero);
			bool flag = WriteFile(num, bytes, (uint)bytes.Length, ref result, IntPtr.Zero);
			CloseHandle(num);
			// A failed WriteFile returns 33; on success the result is the byte count WriteFile
			// reported.
			if (!flag)
			{
				return 33u;
			}
			return result;
		}

		/// <summary>
		/// Reads one property from the first instance of a WMI class that has a non-empty value and
		/// stores it in lastErrorText. isTrialMode is set after the attempt, so a failed or empty
		/// read is not retried on later calls.
		/// </summary>
		private static string GetBiosSerial()
		{
			if (!isTrialMode)
			{
				try
				{
					string text = string.Empty;
					ManagementClass managementClass = new ManagementClass(StringTable.GetString(6908));
					ManagementObjectCollection instances = managementClass.GetInstances();
					foreach (ManagementObject item in instances)
					{
						if (!(text == string.Empty))
						{
							continue;
						}
						// If an instance's property value is null, ToString throws; the catch
						// skips that instance and the loop moves to the next one.
						try
						{
							text = item.Properties[StringTable.GetString(6942)].Value.ToString();
							if (text.Length == 0)
							{
								text = string.Empty;
							}
							else
							{
								break;
							}
						}
						catch
						{
						}
					}
					lastErrorText = text;
				}
				catch
				{
				}
				isTrialMode = true;
			}
			if (lastErrorText == string.Empty)
			{
				lastErrorText = "";
			}
			return lastErrorText;
		}

		/// <summary>
		/// isOfflineAllowed is set before the query, so even a query that throws is attempted only
		/// once, and trialMessage is returned from then on.
		/// </summary>
		private static string GetProcessorId()
		{
			if (!isOfflineAllowed)
			{
				isOfflineAllowed = true;
				try
				{
					ManagementObjectCollection managementObjectCollection = GetWmiInstances(StringTable.GetString(6968));
					// Three properties are concatenated, each from the first instance whose value
					// reads without throwing; a missing property adds an empty string instead of
					// failing the whole value.
					trialMessage = GetFirstPropertyValue(managementObjectCollection, StringTable.GetString(7002)) + GetFirstPropertyValue(managementObjectCollection, StringTable.GetString(7020)) + GetFirstPropertyValue(managementObjectCollection, StringTable.GetString(7048));
				}
				catch
				{
				}
				if (trialMessage == string.Empty)
				{
					trialMessage = "";
				}
			}
			return trialMessage;
		}

		/// <summary>
		/// The native adapter query is tried first, and WMI is enumerated only when that query
		/// yields nothing.
		/// </summary>
		private static string GetAdapterMacAddress()
		{
			if (!isHardwareBound)
			{
				try
				{
					string text = GetRawFirmwareSerial();
					if (text.Length == 0)
					{
						text = string.Empty;
						ManagementClass managementClass = new ManagementClass(StringTable.GetString(7076));
						ManagementObjectCollection instances = managementClass.GetInstances();
						foreach (ManagementObject item in instances)
						{
							if (!(text == string.Empty))
							{
								break;
							}
							try
							{
								// Takes the first instance whose boolean property 7146 is true and
								// whose property 7168 is non-empty; the value is upper-cased and
								// every occurrence of StringTable entry 322 is removed.
								if (item[StringTable.GetString(7146)] != null && (bool)item[StringTable.GetString(7146)] && item[StringTable.GetString(7168)] != null && item[StringTable.GetString(7168)].ToString().Length > 0)
								{
									text = item[StringTable.GetString(7168)].ToString().ToUpper();
									text = text.Replace(StringTable.GetString(322), "");
								}
							}
							catch
							{
							}
						}
					}
					hardwareIdentifier = text;
				}
				catch
				{
				}
				// isHardwareBound is set after the attempt whether or not it succeeded, so
				// hardwareIdentifier is cached for later calls.
				isHardwareBound = true;
			}
			if (hardwareIdentifier == string.Empty)
			{
				hardwareIdentifier = "";
			}
			return hardwareIdentifier;
		}

		/// <summary>
		/// Keys reach licenseCache through GetPrimaryNetworkId; this method only looks them up.
		/// </summary>
		internal static bool IsKnownHardwareId(string adapterFacility)
		{
			if (licenseCache.Contains(adapterFacility))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Chooses an address in three stages: it collects WMI-reported addresses that pass a
		/// filter, registers a hash key for each Ethernet-type IPv4 interface, then picks, among
		/// the interfaces that match the WMI list, the one with the lowest IPv4 index.
		/// </summary>
		private static string GetPrimaryNetworkId()
		{
			if (!isNetworkChecked)
			{
				try
				{
					List<string> list = new List<string>();
					ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(StringTable.GetString(7192));
					foreach (ManagementObject item in managementObjectSearcher.Get())
					{
						// Addresses are stored with StringTable entry 322 removed so they can be
						// compared with PhysicalAddress.ToString, which has no separators.
						if (item[StringTable.GetString(7420)].ToString().Contains(StringTable.GetString(7446)))
						{
							string item2 = item[StringTable.GetString(7458)].ToString().Replace(StringTable.GetString(322), "");
							list.Add(item2);
						}
					}
					string text = "";
					int num = int.MaxValue;
					string text2 = "";
					NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
					foreach (NetworkInterface networkInterface in allNetworkInterfaces)
					{
						// Only the three Ethernet interface types are considered; every other
						// interface type is skipped.
						if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Ethernet && networkInterface.NetworkInterfaceType != NetworkInterfaceType.FastEthernetFx && networkInterface.NetworkInterfaceType != NetworkInterfaceType.FastEthernetT)
						{
							continue;
						}
						if (networkInterface.Supports(NetworkInterfaceComponent.IPv4))
						{
							string text3 = networkInterface.GetPhysicalAddress().ToString();
							try
							{
								if (text3 != null && text3.Length > 0)
								{
									text2 = "";
									if (text3.Length > 0)
									{
										// The hex address is split into two-character pairs joined
										// by StringTable entry 5024; a 12-character address gives
										// six pairs and five separators.
										for (int j = 0; j < text3.Length / 2; j++)
										{
											if (j > 0)
											{
												text2 += StringTable.GetString(5024);
											}
											text2 += text3.Substring(j * 2, 2);
										}
										// The key is two bytes of the hash, at indexes 3 and 11,
										// each formatted with StringTable entry 6690. A duplicate
										// key makes Add throw, and the catch absorbs it.
										byte[] array = StringTable.ComputeHash(Encoding.Unicode.GetBytes(text2));
										string text4 = array[3].ToString(StringTable.GetString(6690));
										text4 += array[11].ToString(StringTable.GetString(6690));
										licenseCache.Add(text4, text4);
									}
								}
							}
							catch
							{
							}
							// Every Ethernet IPv4 interface gets a cache key, but only those whose
							// raw address appeared in the WMI list can be chosen.
							if (!list.Contains(text3))
							{
								continue;
							}
							IPInterfaceProperties iPProperties = networkInterface.GetIPProperties();
							IPv4InterfaceProperties iPv4Interfaces = iPProperties.GetIPv4Properties();
							// The lowest index wins: with matching interfaces at indexes 12 and 7,
							// the one at 7 is kept whatever order they are listed in.
							if (iPv4Interfaces != null && iPv4Interfaces.Index < num)
							{
								num = iPv4Interfaces.Index;
								text = text3;
							}
						}
					}
					text2 = "";
					if (text.Length > 0)
					{
						for (int k = 0; k < text.Length / 2; k++)
						{
							if (k > 0)
							{
								text2 += StringTable.GetString(5024);
							}
							text2 += text.Substring(k * 2, 2);
						}
						networkAddress = text2;
					}
					else
					{
						// With no matching interface, or after any exception above, the result
						// comes from GetAdapterMacAddress, which has its own cache.
						networkAddress = GetAdapterMacAddress();
					}
				}
				catch
				{
					networkAddress = GetAdapterMacAddress();
				}
				// The flag is set after either path, so the interface scan and the cache fill run
				// once.
				isNetworkChecked = true;
				if (networkAddress == string.Empty)
				{
					networkAddress = "";
				}
			}
			return networkAddress;
		}

		/// <summary>
		/// Returns the value of the first instance whose property converts without throwing; a null
		/// value throws in ToString and moves the loop to the next instance. A failure to create or
		/// enumerate the class gives an empty string.
		/// </summary>
		internal static string GetFirstWmiValue(string WMIClass, string WMIProp)
		{
			string text = "";
			try
			{
				ManagementClass managementClass = new ManagementClass(WMIClass);
				ManagementObjectCollection instances = managementClass.GetInstances();
				foreach (ManagementObject item in instances)
				{
					if (!(text == ""))
					{
						break;
					}
					try
					{
						text = item[WMIProp].ToString();
						break;
					}
					catch
					{
						text = "";
					}
				}
			}
			catch
			{
				text = "";
			}
			return text;
		}

		/// <summary>
		/// Uses the same selection as GetFirstWmiValue but over an already fetched collection, so
		/// callers can read several properties from one GetInstances call.
		/// </summary>
		internal static string GetFirstPropertyValue(ManagementObjectCollection WMICollection, string WMIProp)
		{
			string text = "";
			try
			{
				foreach (ManagementObject item in WMICollection)
				{
					if (!(text == ""))
					{
						break;
					}
					try
					{
						text = item[WMIProp].ToString();
						break;
					}
					catch
					{
						text = "";
					}
				}
			}
			catch
			{
				text = "";
			}
			return text;
		}

		/// <summary>
		/// This method has no exception handling; callers wrap it in their own try.
		/// </summary>
		internal static ManagementObjectCollection GetWmiInstances(string WMIClass)
		{
			ManagementClass managementClass = new ManagementClass(WMIClass);
			ManagementObjectCollection instances = managementClass.GetInstances();
			return instances;
		}

		/// <summary>
		/// isBaseboardChecked is set inside the try before querying, so a failing query is not
		/// repeated. Four properties are joined in a fixed order into serverEndpoint.
		/// </summary>
		private static string GetBaseboardInfo()
		{
			if (!isBaseboardChecked)
			{
				try
				{
					isBaseboardChecked = true;
					ManagementObjectCollection managementObjectCollection = GetWmiInstances(StringTable.GetString(7482));
					serverEndpoint = GetFirstPropertyValue(managementObjectCollection, StringTable.GetString(7020)) + GetFirstPropertyValue(managementObjectCollection, StringTable.GetString(7506)) + GetFirstPropertyValue(managementObjectCollection, StringTable.GetString(7544)) + GetFirstPropertyValue(managementObjectCollection, StringTable.GetString(7570));
				}
				catch
				{
					serverEndpoint = "";
				}
			}
			return serverEndpoint;
		}

		/// <summary>
		/// GetFirstWmiValue already returns an empty string on failure; the flag caches
		/// serverToken.
		/// </summary>
		private static string GetCachedWmiValue()
		{
			if (!isDeactivated)
			{
				try
				{
					isDeactivated = true;
					serverToken = GetFirstWmiValue(StringTable.GetString(7588), StringTable.GetString(7048));
				}
				catch
				{
					serverToken = "";
				}
			}
			return serverToken;
		}

		/// <summary>
		/// Joins two WMI queries: ids from the first query are looked up in the second query's
		/// objects by property 7838, and the first acceptable 7048 value is returned trimmed.
		/// isActivated is set before querying, so the search runs once and later calls return
		/// activationCode.
		/// </summary>
		private static string GetMatchedAdapterSerial()
		{
			if (isActivated)
			{
				return activationCode;
			}
			isActivated = true;
			activationCode = "";
			try
			{
				ArrayList arrayList = new ArrayList();
				ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(StringTable.GetString(7634));
				foreach (ManagementObject item in managementObjectSearcher.Get())
				{
					// An object is skipped when 7696 or 7716 is null, or when 7716 equals either
					// of two excluded StringTable values.
					if (item[StringTable.GetString(7696)] != null && item[StringTable.GetString(7716)] != null && item[StringTable.GetString(7716)].ToString() != StringTable.GetString(7746) && item[StringTable.GetString(7716)].ToString() != StringTable.GetString(7756))
					{
						arrayList.Add(item[StringTable.GetString(7696)].ToString());
					}
				}
				managementObjectSearcher = new ManagementObjectSearcher(StringTable.GetString(7768));
				ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();
				// Ids are checked in first-query order; for each id, the whole second collection
				// is scanned until an object with the same 7838 value is found.
				foreach (string item2 in arrayList)
				{
					foreach (ManagementObject item3 in managementObjectCollection)
					{
						if (item3[StringTable.GetString(7838)] == null)
						{
							continue;
						}
						string text = item3[StringTable.GetString(7838)].ToString();
						if (!(text == item2) || item3[StringTable.GetString(7048)] == null)
						{
							continue;
						}
						object obj = item3[StringTable.GetString(7048)];
						// A value that is empty or starts with character code 31 is rejected; the
						// break then ends the scan for this id and moves on to the next id.
						if (obj != null && obj.ToString() != string.Empty && obj.ToString()[0] != Convert.ToChar(31))
						{
							activationCode = obj.ToString().Trim();
							return activationCode;
						}
						break;
					}
				}
			}
			catch
			{
				activationCode = "";
			}
			return "";
		}

		internal static bool IsKnownAdapterKey(string adapterFacility)
		{
			if (activationCache.Contains(adapterFacility))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Uses the same two queries and filter as GetMatchedAdapterSerial, but also fills
		/// activationCache and prefers ids not marked by property 7848. isMachineChecked is set
		/// first, so the cache is filled on the first call only and later calls return machineId.
		/// </summary>
		private static string GetBestAdapterKey()
		{
			if (isMachineChecked)
			{
				return machineId;
			}
			isMachineChecked = true;
			machineId = "";
			bool flag = false;
			try
			{
				ArrayList arrayList = new ArrayList();
				Dictionary<string, string> dictionary = new Dictionary<string, string>();
				ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(StringTable.GetString(7634));
				Hashtable hashtable = new Hashtable();
				foreach (ManagementObject item in managementObjectSearcher.Get())
				{
					if (item[StringTable.GetString(7696)] == null || item[StringTable.GetString(7716)] == null || !(item[StringTable.GetString(7716)].ToString() != StringTable.GetString(7746)) || !(item[StringTable.GetString(7716)].ToString() != StringTable.GetString(7756)))
					{
						continue;
					}
					// flag2 starts true. It is cleared when 7848 equals StringTable entry 7870 or,
					// upper-cased, contains entry 7904 or 7928, and such ids are recorded in
					// hashtable as not preferred.
					bool flag2 = true;
					if (item[StringTable.GetString(7848)] != null && item[StringTable.GetString(7848)].ToString() == StringTable.GetString(7870))
					{
						flag2 = false;
					}
					if (flag2 && item[StringTable.GetString(7848)] != null)
					{
						string text = item[StringTable.GetString(7848)].ToString().ToUpper();
						if (text.IndexOf(StringTable.GetString(7904)) >= 0 || text.IndexOf(StringTable.GetString(7928)) >= 0)
						{
							flag2 = false;
						}
					}
					// Every id that passes the filter is listed, but only ids with a non-blank
					// 7048 value get a dictionary entry, and only those can produce a cache key or
					// a result.
					arrayList.Add(item[StringTable.GetString(7696)].ToString());
					if (item[StringTable.GetString(7048)] != null && item[StringTable.GetString(7048)].ToString().Trim().Length > 0)
					{
						dictionary[item[StringTable.GetString(7696)].ToString()] = item[StringTable.GetString(7048)].ToString().Trim();
						if (!flag2)
						{
							hashtable.Add(item[StringTable.GetString(7696)].ToString(), item[StringTable.GetString(7696)].ToString());
						}
					}
				}
				managementObjectSearcher = new ManagementObjectSearcher(StringTable.GetString(7768));
				ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();
				foreach (string item2 in arrayList)
				{
					foreach (ManagementObject item3 in managementObjectCollection)
					{
						if (item3[StringTable.GetString(7838)] == null)
						{
							continue;
						}
						string text2 = item3[StringTable.GetString(7838)].ToString();
						if (!(text2 == item2) || !dictionary.ContainsKey(text2))
						{
							continue;
						}
						// Uses the same two-byte key scheme as GetPrimaryNetworkId, but hashes the
						// 7048 value instead of an address.
						byte[] array = StringTable.ComputeHash(Encoding.Unicode.GetBytes(dictionary[text2]));
						string text3 = array[3].ToString(StringTable.GetString(6690));
						text3 += array[11].ToString(StringTable.GetString(6690));
						activationCache.Add(text3, text3);
						// The first id in first-query order that is not in hashtable sets
						// machineId; later matches still add cache keys but leave the result
						// unchanged. For example, with A (not preferred) then B, both having
						// values, B's value is returned.
						if (!flag && !hashtable.ContainsKey(text2))
						{
							flag = true;
							machineId = dictionary[text2];
						}
					}
				}
			}
			catch
			{
			}
			// Without a preferred match the result is an empty string.
			if (flag)
			{
				return machineId;
			}
			return "";
		}

		/// <summary>
		/// Returns the last backslash-separated segment of property 7984 from the first instance
		/// that has a non-empty value not containing entry 8010 and whose 7716 is not one of the
		/// two excluded values. For a value A\B\C, the result is C.
		/// </summary>
		private static string GetDriveName()
		{
			if (!isDriveChecked)
			{
				isDriveChecked = true;
				try
				{
					string text = string.Empty;
					ManagementClass managementClass = new ManagementClass(StringTable.GetString(7950));
					ManagementObjectCollection instances = managementClass.GetInstances();
					foreach (ManagementObject item in instances)
					{
						try
						{
							if (text == string.Empty && item.Properties[StringTable.GetString(7984)] != null && item.Properties[StringTable.GetString(7984)].Value != null)
							{
								text = item.Properties[StringTable.GetString(7984)].Value.ToString();
								if (text.Length > 0 && text.IndexOf(StringTable.GetString(8010)) >= 0)
								{
									text = "";
								}
								if (item.Properties[StringTable.GetString(7716)] != null && item.Properties[StringTable.GetString(7716)].Value != null)
								{
									if (item.Properties[StringTable.GetString(7716)].Value.ToString() == StringTable.GetString(7746))
									{
										text = "";
									}
									if (item.Properties[StringTable.GetString(7716)].Value.ToString() == StringTable.GetString(7756))
									{
										text = "";
									}
								}
								// A rejected instance resets text to empty so the next instance
								// can be tried, and an accepted one ends the loop.
								if (text.Length == 0)
								{
									text = string.Empty;
									continue;
								}
								break;
							}
						}
						catch
						{
						}
					}
					if (text == string.Empty)
					{
						text = "";
					}
					keyHint = text;
					if (keyHint.Length > 0)
					{
						string[] array = keyHint.Split('\\');
						keyHint = array[array.Length - 1];
					}
				}
				catch
				{
					keyHint = "";
				}
			}
			return keyHint;
		}

		/// <summary>
		/// Allocates unmanaged memory the size of RawFirmwareTable and calls GetAdaptersInfo into
		/// it; nothing is cached, so every call queries again.
		/// </summary>
		internal static string GetRawFirmwareSerial()
		{
			string result = string.Empty;
			try
			{
				long structSize = Marshal.SizeOf(typeof(RawFirmwareTable));
				IntPtr intPtr = Marshal.AllocHGlobal(new IntPtr(structSize));
				int processorSerial = GetAdaptersInfo(intPtr, ref structSize);
				// If the first call returns 111, the buffer is reallocated to the size the call
				// left in structSize, and the call is made once more.
				if (processorSerial == 111)
				{
					intPtr = Marshal.ReAllocHGlobal(intPtr, new IntPtr(structSize));
					processorSerial = GetAdaptersInfo(intPtr, ref structSize);
				}
				if (processorSerial == 0)
				{
					IntPtr ptr = intPtr;
					// Only the first RawFirmwareTable at the start of the buffer is read. Its
					// first AddressLength bytes are each formatted with entry 6690 and
					// concatenated, so six bytes give six formatted pieces.
					RawFirmwareTable table = (RawFirmwareTable)Marshal.PtrToStructure(ptr, typeof(RawFirmwareTable));
					for (int i = 0; i < table.AddressLength; i++)
					{
						result += table.Address[i].ToString(StringTable.GetString(6690));
					}
					Marshal.FreeHGlobal(intPtr);
				}
				else
				{
					Marshal.FreeHGlobal(intPtr);
				}
			}
			catch
			{
			}
			if (result == string.Empty)
			{
				result = "";
			}
			return result;
		}
	}
}
