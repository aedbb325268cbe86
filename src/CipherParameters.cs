/*
 * Wraps an RSA key used only to check signatures. It is built with a key size, loaded with
 * FromXmlString, and then VerifyData checks a signature over the data using an SHA-1 hash.
 */
using System;
using System.Security.Cryptography;

namespace Licensing
{
	internal class CipherParameters
	{
		private RSACryptoServiceProvider rsa;

		internal CipherParameters(int size)
		{
			rsa = new RSACryptoServiceProvider(size);
		}
		//---------------------------------------------------------------------------------------------
		internal void FromXmlString(string xml)
		{
			// Call this before VerifyData. Until then, the provider holds a key pair it generated
			// itself.
			rsa.FromXmlString(xml);
		}
		//---------------------------------------------------------------------------------------------
		internal bool VerifyData(byte[] data, byte[] signature)
		{
			return rsa.VerifyData(data, new SHA1CryptoServiceProvider(), signature);
		}
		//---------------------------------------------------------------------------------------------
	}
}
