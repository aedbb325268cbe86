/*
 * Small helpers for the licensing code: a string lookup, MD5 hashing, a Rijndael cipher factory
 * and the file location of an assembly.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;

namespace Resources2
{
	internal static class StringTable
	{
		//---------------------------------------------------------------------------------------------
		// The product's strings are kept hidden and are not shipped with this source, so every id
		// answers string.Empty.
		internal static string GetString(int id)
		{
			return string.Empty;
		}
		//---------------------------------------------------------------------------------------------
		internal static byte[] ComputeHash(byte[] data)
		{
			// MD5 always yields a 16-byte hash, and the hasher is disposed after each call.
			using (MD5 md5 = MD5.Create())
				return md5.ComputeHash(data);
		}
		//---------------------------------------------------------------------------------------------
		internal static SymmetricAlgorithm CreateAlgorithm()
		{
			return Rijndael.Create();
		}
		//---------------------------------------------------------------------------------------------
		internal static SymmetricAlgorithm CreateCipher()
		{
			// Forwards to CreateAlgorithm, so both give a new Rijndael instance.
			return CreateAlgorithm();
		}
		//---------------------------------------------------------------------------------------------
		internal static string GetAssemblyLocation(Assembly assembly)
		{
			// Location is an empty string for an assembly loaded from a byte array.
			return assembly.Location;
		}
		//---------------------------------------------------------------------------------------------
	}
}
