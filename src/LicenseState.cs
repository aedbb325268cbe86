using System;
using static Licensing.StorageKinds;

namespace Licensing
{
	// The licence and its protection settings, as a licence file carries them (XmlSerializer). The
	// initial values are the evaluation settings used when no licence verifies.
	public class LicenseState
	{
		// Placeholder public key; supply the product's own values.
		internal static string PublicKey = "";

		public string MachineCode = "";
		public bool CheckSegment0;
		public bool CheckSegment1;
		public bool CheckSegment2;
		public bool CheckSegment3;
		public bool CheckSegment4;
		public bool CheckSegment5;
		public int AllowedMismatches;
		public int Tolerance;

		public bool HasUsageLimit = true;
		public int UsageLimit = 5;
		public bool IsDeactivated;
		public bool ShowExpiryMessage = true;
		public string ExpiryMessage = "The evaluation period of this application has ended.";
		public bool ShowViolationMessage = true;
		public string ViolationMessage = "The licence of this application could not be confirmed.";
		public bool CloseOnViolation = true;

		public string ServerUrl = "";
		public ulong LicenseId;
		public int ServerTimeout = 60;
		public bool StoreStatusInMemory;
		public StorageLocation StatusLocation = StorageLocation.HDD;

		//---------------------------------------------------------------------------------------------
		// Int32 N, N signature bytes, then the signed content.
		internal static bool VerifySignature(byte[] data)
		{
			try
			{
				int length = BitConverter.ToInt32(data, 0);
				byte[] signature = new byte[length];
				byte[] content = new byte[data.Length - 4 - length];
				Array.Copy(data, 4, signature, 0, length);
				Array.Copy(data, 4 + length, content, 0, content.Length);
				return RuntimeLicenseProvider.VerifySignature(RuntimeLicenseProvider.CreateRsaFromXml(PublicKey, 2048), content, signature);
			}
			catch
			{
				return false;
			}
		}
		//---------------------------------------------------------------------------------------------
	}
}
