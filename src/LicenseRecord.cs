/*
 * Holds one integer, Revision, and converts it to and from Base64 text encrypted in CBC mode with
 * the algorithm that the string table creates. Callers supply the key and IV, and Deserialize only
 * recovers the value when it gets the same key and IV that Serialize used.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Licensing
{
	internal class LicenseRecord
	{
		// The count of recorded uses; of several records found, the highest wins.
		internal int Revision;

		//---------------------------------------------------------------------------------------------
		internal string Serialize(byte[] key, byte[] iv)
		{
			using (SymmetricAlgorithm cipher = Resources2.StringTable.CreateAlgorithm())
			{
				cipher.Mode = CipherMode.CBC;
				// Four bytes in the machine's byte order.
				byte[] plain = BitConverter.GetBytes(Revision);
				return Convert.ToBase64String(cipher.CreateEncryptor(key, iv).TransformFinalBlock(plain, 0, plain.Length));
			}
		}
		//---------------------------------------------------------------------------------------------
		// Bad text throws; the callers catch it.
		internal void Deserialize(string text, byte[] key, byte[] iv)
		{
			using (SymmetricAlgorithm cipher = Resources2.StringTable.CreateAlgorithm())
			{
				cipher.Mode = CipherMode.CBC;
				byte[] encrypted = Convert.FromBase64String(text);
				// Only the first 4 decrypted bytes are read. A result shorter than 4 bytes throws.
				Revision = BitConverter.ToInt32(cipher.CreateDecryptor(key, iv).TransformFinalBlock(encrypted, 0, encrypted.Length), 0);
			}
		}
		//---------------------------------------------------------------------------------------------
	}
}
