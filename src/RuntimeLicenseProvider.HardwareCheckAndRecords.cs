/*
 * Validates a stored machine code against codes computed from this machine's hardware, and reads
 * and writes serialized license records across several stores. ValidateLicense compares six
 * 4-character segments of a 29-character code. It counts mismatches only for segments the state
 * asks to check, then tries two more signature builders and a whole-key comparison before applying
 * the caller's tolerance. The reader methods each deserialize a candidate from one store and keep,
 * in the shared ref parameter, whichever record has the higher Revision. SaveRecord writes the
 * record back to the same kinds of store, and each store access swallows its own exceptions.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Management;
using Microsoft.Win32;
using System.ComponentModel;

namespace Licensing
{
	internal partial class RuntimeLicenseProvider : LicenseProvider
	{

		#region BusinessLogic

		//---------------------------------------------------------------------------------------------
		internal static bool ValidateLicense(int tolerance, LicenseState state, ref bool segment1Match, ref bool segment2Match, ref bool segment3Match, ref bool segment4Match, ref bool segment0Match, ref bool segment5Match)
		{
			// All six flags are reset first, so a length failure returns false with every flag
			// false.
			segment1Match = false;
			segment2Match = false;
			segment3Match = false;
			segment4Match = false;
			segment0Match = false;
			segment5Match = false;
			string expected = BuildMachineCode(state.CheckSegment1, state.CheckSegment2, state.CheckSegment3, state.CheckSegment4, state.CheckSegment0, state.CheckSegment5, true);
			// 29 characters is six 4-character segments at offsets 0, 5, 10, 15, 20 and 25, with
			// one character between them; any other length fails validation.
			if (expected.Length == 29)
			{
				// error counts only mismatches in segments whose Check flag is set, while each
				// matchN flag records equality regardless of the flags.
				int error = 0;
				if (state.CheckSegment0 && state.MachineCode.Substring(0, 4) != expected.Substring(0, 4))
					error++;
				if (state.MachineCode.Substring(0, 4) == expected.Substring(0, 4))
					segment0Match = true;
				if (state.CheckSegment1 && state.MachineCode.Substring(5, 4) != expected.Substring(5, 4))
					error++;
				if (state.MachineCode.Substring(5, 4) == expected.Substring(5, 4))
					segment1Match = true;
				// A segment 2 mismatch is forgiven when IsKnownHardwareId recognizes the stored
				// value, and such a value also sets segment2Match.
				if ((state.CheckSegment2 && state.MachineCode.Substring(10, 4) != expected.Substring(10, 4)) && !IsKnownHardwareId(state.MachineCode.Substring(10, 4)))
					error++;
				if (state.MachineCode.Substring(10, 4) == expected.Substring(10, 4))
					segment2Match = true;
				else if (IsKnownHardwareId(state.MachineCode.Substring(10, 4)))
					segment2Match = true;
				if (state.CheckSegment3 && state.MachineCode.Substring(15, 4) != expected.Substring(15, 4))
					error++;
				if (state.MachineCode.Substring(15, 4) == expected.Substring(15, 4))
					segment3Match = true;
				// Segment 4 follows the same rule using IsKnownAdapterKey.
				if ((state.CheckSegment4 && state.MachineCode.Substring(20, 4) != expected.Substring(20, 4)) && !IsKnownAdapterKey(state.MachineCode.Substring(20, 4)))
					error++;
				if (state.MachineCode.Substring(20, 4) == expected.Substring(20, 4))
					segment4Match = true;
				else if (IsKnownAdapterKey(state.MachineCode.Substring(20, 4)))
					segment4Match = true;
				if (state.CheckSegment5 && state.MachineCode.Substring(25, 4) != expected.Substring(25, 4))
					error++;
				if (state.MachineCode.Substring(25, 4) == expected.Substring(25, 4))
					segment5Match = true;
				// Fallback runs when error exceeds AllowedMismatches, e.g. 1 allowed with 2
				// failing checked segments gives -1. Later passes reset error but never touch the
				// match flags, which keep the first comparison's results.
				if (state.AllowedMismatches - error < 0)
				{
					// The legacy pass compares the checked segments strictly, with no known-ID
					// exceptions for segments 2 and 4.
					expected = BuildLegacyHardwareSignature(state.CheckSegment1, state.CheckSegment2, state.CheckSegment3, state.CheckSegment4, state.CheckSegment0, state.CheckSegment5, true);
					// If the legacy signature is not 29 characters, error keeps the first pass's
					// count and the fallback signature is tried next.
					if (expected.Length == 29)
					{
						error = 0;
						if (state.CheckSegment0 && state.MachineCode.Substring(0, 4) != expected.Substring(0, 4))
							error++;
						if (state.CheckSegment1 && state.MachineCode.Substring(5, 4) != expected.Substring(5, 4))
							error++;
						if (state.CheckSegment2 && state.MachineCode.Substring(10, 4) != expected.Substring(10, 4))
							error++;
						if (state.CheckSegment3 && state.MachineCode.Substring(15, 4) != expected.Substring(15, 4))
							error++;
						if (state.CheckSegment4 && state.MachineCode.Substring(20, 4) != expected.Substring(20, 4))
							error++;
						if (state.CheckSegment5 && state.MachineCode.Substring(25, 4) != expected.Substring(25, 4))
							error++;
					}
					if (state.AllowedMismatches - error < 0)
					{
						// Third attempt, compared the same strict way against the fallback
						// signature.
						expected = BuildFallbackHardwareSignature(state.CheckSegment1, state.CheckSegment2, state.CheckSegment3, state.CheckSegment4, state.CheckSegment0, state.CheckSegment5, true);
						if (expected.Length == 29)
						{
							error = 0;
							if (state.CheckSegment0 && state.MachineCode.Substring(0, 4) != expected.Substring(0, 4))
								error++;
							if (state.CheckSegment1 && state.MachineCode.Substring(5, 4) != expected.Substring(5, 4))
								error++;
							if (state.CheckSegment2 && state.MachineCode.Substring(10, 4) != expected.Substring(10, 4))
								error++;
							if (state.CheckSegment3 && state.MachineCode.Substring(15, 4) != expected.Substring(15, 4))
								error++;
							if (state.CheckSegment4 && state.MachineCode.Substring(20, 4) != expected.Substring(20, 4))
								error++;
							if (state.CheckSegment5 && state.MachineCode.Substring(25, 4) != expected.Substring(25, 4))
								error++;
						}
						if (state.AllowedMismatches - error < 0)
						{
							// Last resort: the whole stored code must equal GetMachineKey exactly
							// and differ from string 5194 to clear every mismatch; otherwise error
							// keeps the last pass's count.
							expected = GetMachineKey();
							if (state.MachineCode == expected && expected != Resources2.StringTable.GetString(5194))
								error = 0;
						}
					}
				}
				// The final decision uses the caller's tolerance rather than AllowedMismatches:
				// tolerance 0 with error 1 fails, tolerance 2 with error 1 passes.
				if (tolerance - error < 0)
					return (false);
			}
			else
				return (false);
			return (true);
		}
		//---------------------------------------------------------------------------------------------
		internal static void ReadRegistryRecord(ref LicenseRecord record, string keyPath, bool includeEdition)
		{
			// The edition value is read before the product value; since only a strictly higher
			// Revision replaces a record, the earlier read wins a tie.
			if (includeEdition)
				ReadRegistryValue(ref record, keyPath, LicenseEdition);
			ReadRegistryValue(ref record, keyPath, ProductName);
		}
		//---------------------------------------------------------------------------------------------
		internal static void ReadRegistryValue(ref LicenseRecord record, string keyPath, string name)
		{
			try
			{
				// The key path is the base path followed by name and the suffix from string 5248,
				// all joined by plain concatenation.
				string primaryPath = StorePaths.CachedValue01, secondaryPath = StorePaths.CachedValue03, subKey = name + Resources2.StringTable.GetString(5248);
				RegistryKey root = null;
				root = Microsoft.Win32.Registry.CurrentUser;
				RegistryKey key = null;
				// With no explicit keyPath, the secondary path is tried only when the primary key
				// is missing.
				if (keyPath == null)
				{
					key = root.OpenSubKey(primaryPath + subKey, false);
					if (key == null)
						key = root.OpenSubKey(secondaryPath + subKey, false);
				}
				else
					key = root.OpenSubKey(keyPath + subKey, false);
				if (key != null)
				{
					LicenseRecord candidate = new LicenseRecord();
					// Deserialize uses the class-level keyMaterial and licenseKey; an exception
					// here or from a missing value leaves record unchanged.
					candidate.Deserialize((string)key.GetValue(Resources2.StringTable.GetString(5254)), keyMaterial, licenseKey);
					// The first candidate is adopted when record is null; later candidates replace
					// it only with a strictly higher Revision.
					if (record == null)
						record = candidate;
					if (candidate.Revision > record.Revision)
						record = candidate;
				}
			}
			catch { }
		}
		//---------------------------------------------------------------------------------------------
		internal static void ScanForRecord(ref LicenseRecord record, Type ownerType, string name)
		{
			// A non-empty name overrides ProductName as the file name searched for.
			string fileName = ProductName;
			if (name != null && name.Length > 0)
				fileName = name;
			try
			{
				// The assembly location must be non-empty and an existing file; the record is then
				// read from that file's directory.
				if (Resources2.StringTable.GetAssemblyLocation(ownerType.Assembly).ToString().Length > 0 && File.Exists(Resources2.StringTable.GetAssemblyLocation(ownerType.Assembly).ToString()))
				{
					LicenseRecord candidate = new LicenseRecord();
					string content = TryReadSharedSecret(Path.GetDirectoryName(Resources2.StringTable.GetAssemblyLocation(ownerType.Assembly).ToString()), fileName);
					if (content != null && content.Length > 0)
					{
						candidate.Deserialize(content, keyMaterial, licenseKey);
						if (record == null)
							record = candidate;
						if (candidate.Revision > record.Revision)
							record = candidate;
					}
				}
			}
			catch { }
			try
			{
				// Derives the folder letter from the first UTF-8 byte of the name. Example: 'P' is
				// 80, which is over 26, so 80 & 15 = 0, plus 64 gives 64. An empty name makes the
				// index throw, and the catch skips all scanning.
				int startLetter = Encoding.UTF8.GetBytes(fileName)[0];
				startLetter &= 255;
				if (startLetter > 26)
					startLetter &= 15;
				startLetter += 64;
				// The Documents folder is scanned first, then each ready drive whose format and
				// type strings match strings 5260 and 5272.
				ScanDirectoryForRecord(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fileName, startLetter, ref record);
				DriveInfo[] drives = DriveInfo.GetDrives();
				foreach (DriveInfo drive in drives)
				{
					try
					{
						// Each drive has its own try, so one unreadable drive does not stop the
						// rest.
						if (drive.IsReady && drive.DriveFormat == Resources2.StringTable.GetString(5260) && ((object)drive.DriveType).ToString().ToUpper() == Resources2.StringTable.GetString(5272))
							ScanDirectoryForRecord(drive.Name, fileName, startLetter, ref record);
					}
					catch { }
				}
			}
			catch { }
		}
		//---------------------------------------------------------------------------------------------
		private static void ScanDirectoryForRecord(string basePath, string fileName, int startLetter, ref LicenseRecord record)
		{
			try
			{
				// letter is incremented before use and wraps from 90 to 65, so the 26 passes cover
				// every uppercase letter once; startLetter 64 tries A through Z in order.
				byte letter = (byte)startLetter;
				for (int i = 0; i < 26; i++)
				{
					letter++;
					if (letter > 90)
						letter = 65;
					// Only the first directory matching the letter plus the suffix from string
					// 5286 is read.
					string[] folders = Directory.GetDirectories(basePath, Encoding.ASCII.GetString(new byte[] { letter }) + Resources2.StringTable.GetString(5286));
					if (folders != null && folders.Length > 0)
					{
						try
						{
							LicenseRecord candidate = new LicenseRecord();
							string content = TryReadSharedSecret(folders[0], fileName);
							if (content != null && content.Length > 0)
							{
								candidate.Deserialize(content, keyMaterial, licenseKey);
								if (record == null)
									record = candidate;
								if (candidate.Revision > record.Revision)
									record = candidate;
							}
							// The loop stops at the first letter that has a matching folder,
							// whether or not a usable record was found there.
							break;
						}
						catch { break; }
					}
				}
			}
			catch { }
		}
		//---------------------------------------------------------------------------------------------
		internal static void LoadFileRecords(ref LicenseRecord record, string folder, bool includeEdition)
		{
			// The product file is read before the edition file, so on equal Revision the product
			// record is kept.
			ReadCommonDataRecord(ref record, folder, ProductName);
			if (includeEdition)
				ReadCommonDataRecord(ref record, folder, LicenseEdition);
		}
		//---------------------------------------------------------------------------------------------
		internal static void ReadCommonDataRecord(ref LicenseRecord record, string folder, string fileName)
		{
			try
            {
				// The path is built by concatenation, so a supplied folder must carry its own
				// separators.
				string subFolder = StorePaths.CachedValue04;
				if (folder != null)
					subFolder = folder;
				if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + subFolder + fileName))
				{
					LicenseRecord candidate = new LicenseRecord();
					// Contents are decoded as UTF-16, matching the Encoding.Unicode bytes that
					// SaveRecord writes.
					candidate.Deserialize(Encoding.Unicode.GetString(ReadAllBytes(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + subFolder + fileName)), keyMaterial, licenseKey);
					if (record == null)
						record = candidate;
					if (candidate.Revision > record.Revision)
						record = candidate;
				}
			}
			catch { }
		}
		//---------------------------------------------------------------------------------------------
		internal static void SaveRecord(ref LicenseRecord record, Type ownerType, bool includeEdition, string name)
		{
			// Uses the same name rule as ScanForRecord, so saved file names match what the scan
			// looks for.
			string fileName = ProductName;
			if (name != null && name.Length > 0)
                fileName = name;
            if (includeEdition)
			{
				try
				{
					// The edition record is written only under the primary path, never the
					// secondary one.
					string editionPath = StorePaths.CachedValue01, editionSubKey = LicenseEdition + Resources2.StringTable.GetString(5248);
					RegistryKey editionRoot = Microsoft.Win32.Registry.CurrentUser;
					// The key is opened read-only to test whether it exists, created if missing,
					// then reopened writable for SetValue.
					RegistryKey editionKey = editionRoot.OpenSubKey(editionPath + editionSubKey, false);
					if (editionKey == null)
					{
						editionRoot = Microsoft.Win32.Registry.CurrentUser;
						editionKey = editionRoot.CreateSubKey(editionPath + editionSubKey);
					}
					editionRoot = Microsoft.Win32.Registry.CurrentUser;
					editionKey = editionRoot.OpenSubKey(editionPath + editionSubKey, true);
					if (editionKey != null)
					{
						string editionData = record.Serialize(keyMaterial, licenseKey);
						editionKey.SetValue(Resources2.StringTable.GetString(5254), editionData);
						editionKey.Close();
					}
				}
				catch{ }
			}
			try
			{
				// The product key uses fileName, so a caller-supplied name changes which key is
				// written.
				string productPath = StorePaths.CachedValue01, productSubKey = fileName + Resources2.StringTable.GetString(5248);
				RegistryKey productRoot = Microsoft.Win32.Registry.CurrentUser;
				RegistryKey productKey = productRoot.OpenSubKey(productPath + productSubKey, false);
				if (productKey == null)
				{
					productRoot = Microsoft.Win32.Registry.CurrentUser;
					productKey = productRoot.CreateSubKey(productPath + productSubKey);
				}
				productRoot = Microsoft.Win32.Registry.CurrentUser;
				productKey = productRoot.OpenSubKey(productPath + productSubKey, true);
				if (productKey != null)
				{
					string productData = record.Serialize(keyMaterial, licenseKey);
					productKey.SetValue(Resources2.StringTable.GetString(5254), productData);
					productKey.Close();
				}
			}
			catch { }
			try
			{
				// Writes the serialized record beside the owner assembly through TryEncryptData,
				// under the same existence check as ScanForRecord.
				if (Resources2.StringTable.GetAssemblyLocation(ownerType.Assembly).ToString().Length > 0 && File.Exists(Resources2.StringTable.GetAssemblyLocation(ownerType.Assembly).ToString()))
					TryEncryptData(Path.GetDirectoryName(Resources2.StringTable.GetAssemblyLocation(ownerType.Assembly).ToString()), fileName, record.Serialize(keyMaterial, licenseKey));
			}
			catch{ }
			try
			{
				// Uses the same start-letter derivation as ScanForRecord, so writes land in the
				// lettered folder the scan finds.
				int startLetter = Encoding.UTF8.GetBytes(fileName)[0];
				startLetter &= 255;
				if (startLetter > 26)
					startLetter &= 15;
				startLetter += 64;
				// The record is serialized once and reused for Documents and every qualifying
				// drive.
				string data = record.Serialize(keyMaterial, licenseKey);
				WriteToDriveSubfolder(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fileName, data, startLetter);
				DriveInfo[] drives = DriveInfo.GetDrives();
				foreach (DriveInfo drive in drives)
				{
					try
					{
						if (drive.IsReady && drive.DriveFormat == Resources2.StringTable.GetString(5260) && ((object)drive.DriveType).ToString().ToUpper() == Resources2.StringTable.GetString(5272))
							WriteToDriveSubfolder(drive.Name, fileName, data, startLetter);
					}
					catch { }
				}
			}
			catch { }
			try
			{
				// FileMode.Create overwrites any existing file. The path always uses the default
				// subfolder, and if that directory is missing the constructor throws and the write
				// is skipped.
				FileStream stream = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + StorePaths.CachedValue04 + fileName, FileMode.Create, FileAccess.ReadWrite);
				byte[] bytes = Encoding.Unicode.GetBytes(record.Serialize(keyMaterial, licenseKey));
				stream.Write(bytes, 0, bytes.Length);
				stream.Close();
			}
			catch { }
		}
		//---------------------------------------------------------------------------------------------
		private static void WriteToDriveSubfolder(string basePath, string fileName, string data, int startLetter)
		{
			try
			{
				// Walks the letters the same way as ScanDirectoryForRecord; no folder is created,
				// so nothing is written when no letter matches.
				byte letter = (byte)startLetter;
				for (int i = 0; i < 26; i++)
				{
					letter++;
					if (letter > 90)
						letter = 65;
					string[] folders = Directory.GetDirectories(basePath, Encoding.ASCII.GetString(new byte[] { letter }) + Resources2.StringTable.GetString(5286));
					if (folders != null && folders.Length > 0)
					{
						try
						{
							// Unlike the scan, a failed write is caught and the loop moves on to
							// the next letter; it stops only after a successful write.
							TryEncryptData(folders[0], fileName, data);
							break;
						}
						catch { }
					}
				}
			}
			catch { }
		}
        //---------------------------------------------------------------------------------------------
        #endregion
    }
}
