/*
 * Builds two identifiers from this machine and this program. BuildMachineCode hashes up to six
 * hardware or caller-supplied identifiers, keeps two bytes of each hash, and joins the six groups
 * with a separator. BuildProductKey optionally loads the license file, puts its name before a
 * fixed string, and encrypts the result with EncryptText. It then formats the first 16 bytes of
 * the Base64 text and splits it into groups. Every format string, separator and fixed part comes
 * from StringTable.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Data;
using Resources2;

namespace Licensing {
	internal partial class RuntimeLicenseProvider : LicenseProvider {
		/// <summary>
		/// Runs entirely under cacheLock. A license signature of at least 29 characters is applied
		/// first when checkSignature is set. There are always six groups in the same order, and a
		/// separator follows every group except the last.
		/// </summary>
		private static String BuildMachineCode(Boolean useId1, Boolean useId2, Boolean useId3, Boolean useId4, Boolean useBaseId, Boolean useId5, Boolean checkSignature, Func<String> identifier2, Func<String> identifier4) {
			String code;
			Byte[] baseHash, hash1, filler1, hash2, filler2, hash3, filler3, hash4, filler4, hash5, filler5;
			Boolean lockTaken = false;
			String result;
			Object lockObject = cacheLock;
			try {
				Monitor.Enter(lockObject, ref lockTaken);
				// A null or shorter signature skips this step without an error.
				if (checkSignature && licenseSignature != null && licenseSignature.Length >= 29) {
					ApplyLicenseSignature(licenseSignature, useId1, useId2, useId3, useId4, useBaseId, useId5);
				}
				code = "";
				// When disabled, the code starts with a fixed table string instead of processor
				// bytes. The later filler groups hash this start.
				if (useBaseId) {
					baseHash = StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetProcessorId()));
					code = baseHash[3].ToString(StringTable.GetString(6690));
					code += baseHash[11].ToString(StringTable.GetString(6690)) + StringTable.GetString(5024);
				} else {
					code = StringTable.GetString(6698);
				}
				// An enabled identifier always contributes bytes 3 and 11 of its hash.
				if (useId1) {
					hash1 = StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetBaseboardInfo()));
					code += hash1[3].ToString(StringTable.GetString(6690));
					code += hash1[11].ToString(StringTable.GetString(6690)) + StringTable.GetString(5024);
				} else {
					// A disabled slot hashes the code built so far. Each filler therefore depends
					// on every earlier group, and each slot uses its own byte pair: (6,7), (15,7),
					// (2,14), (1,9) and (6,8).
					filler1 = StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(code));
					code += filler1[6].ToString(StringTable.GetString(6690));
					code += filler1[7].ToString(StringTable.GetString(6690)) + StringTable.GetString(5024);
				}
				if (useId2) {
					// identifier2 and identifier4 are called only when their flags are set, so
					// they may be null otherwise.
					hash2 = StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(identifier2()));
					code += hash2[3].ToString(StringTable.GetString(6690));
					code += hash2[11].ToString(StringTable.GetString(6690)) + StringTable.GetString(5024);
				} else {
					filler2 = StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(code));
					code += filler2[15].ToString(StringTable.GetString(6690));
					code += filler2[7].ToString(StringTable.GetString(6690)) + StringTable.GetString(5024);
				}
				if (useId3) {
					hash3 = StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetBiosSerial()));
					code += hash3[3].ToString(StringTable.GetString(6690));
					code += hash3[11].ToString(StringTable.GetString(6690)) + StringTable.GetString(5024);
				} else {
					filler3 = StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(code));
					code += filler3[2].ToString(StringTable.GetString(6690));
					code += filler3[14].ToString(StringTable.GetString(6690)) + StringTable.GetString(5024);
				}
				if (useId4) {
					hash4 = StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(identifier4()));
					code += hash4[3].ToString(StringTable.GetString(6690));
					code += hash4[11].ToString(StringTable.GetString(6690)) + StringTable.GetString(5024);
				} else {
					filler4 = StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(code));
					code += filler4[1].ToString(StringTable.GetString(6690));
					code += filler4[9].ToString(StringTable.GetString(6690)) + StringTable.GetString(5024);
				}
				// This is the last group, so no separator is appended after it.
				if (useId5) {
					hash5 = StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetCachedWmiValue()));
					code += hash5[3].ToString(StringTable.GetString(6690));
					code += hash5[11].ToString(StringTable.GetString(6690));
				} else {
					filler5 = StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(code));
					code += filler5[6].ToString(StringTable.GetString(6690));
					code += filler5[8].ToString(StringTable.GetString(6690));
				}
				result = code;
			} finally {
				// lockTaken makes sure Exit runs only if Enter actually took the monitor.
				if (lockTaken) {
					Monitor.Exit(lockObject);
				}
			}
			return result;
		}
		/// <summary>
		/// Encodes text as UTF-16, encrypts it in CBC mode with the cipher from
		/// StringTable.CreateCipher, and returns Base64.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static String EncryptText(String text) {
			Byte[] key = new Byte[32];
			Byte[] iv = new Byte[16];
			SymmetricAlgorithm cipher = StringTable.CreateCipher();
			cipher.Mode = CipherMode.CBC;
			ICryptoTransform encryptor = cipher.CreateEncryptor(key, iv);
			MemoryStream buffer = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(buffer, encryptor, CryptoStreamMode.Write);
			Byte[] plain = System.Text.Encoding.Unicode.GetBytes(text);
			cryptoStream.Write(plain, 0, plain.Length);
			// FlushFinalBlock writes the padded final block. Without it, ToArray would miss the
			// last block.
			cryptoStream.FlushFinalBlock();
			Byte[] encrypted = buffer.ToArray();
			buffer.Close();
			cryptoStream.Close();
			return Convert.ToBase64String(encrypted);
		}
		internal static String BuildProductKey(Boolean useLicense) {
			if (useLicense) {
				LoadLicenseFile();
			}
			String key = StringTable.GetString(6728);
			if (useLicense && licenseFileName.Length > 0) {
				key = licenseFileName + key;
			}
			key = EncryptText(key);
			// Base64 characters are ASCII, so in UTF-16 every second byte is zero. The 16 bytes
			// taken here therefore cover the first 8 characters.
			Byte[] bytes = System.Text.Encoding.Unicode.GetBytes(key);
			key = "";
			for (Int32 i = 0; i < 16; i++) {
				key += bytes[i].ToString(StringTable.GetString(6690));
			}
			key = StringTable.GetString(6812) + key + StringTable.GetString(6818);
			// Each index counts the separators already inserted, because every Insert works on the
			// string grown by the previous one.
			key = key.Insert(9, StringTable.GetString(5024));
			key = key.Insert(14, StringTable.GetString(5024));
			key = key.Insert(19, StringTable.GetString(5024));
			key = key.Insert(24, StringTable.GetString(5024));
			// ProductName is set only when the license file was used.
			if (useLicense) {
				ProductName = key;
			}
			return key;
		}
	}
}
