/*
 * A SOAP client that sends a byte array to the Exchange operation of the service at the given URL
 * and returns the byte array from the reply.
 */
using System;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace Licensing
{
	// The SOAP client of the licence web service.
	[WebServiceBinding(Name = "LicenseServiceSoap", Namespace = "http://tempuri.org/")]
	internal class PayloadEncryptor : SoapHttpClientProtocol
	{
		internal PayloadEncryptor(string url)
		{
			Url = url;
		}
		//---------------------------------------------------------------------------------------------
		[SoapDocumentMethod("http://tempuri.org/Exchange")]
		public byte[] Exchange(byte[] data)
		{
			// Invoke returns the response parts as an object array, and element 0 is the return
			// value.
			return (byte[])Invoke("Exchange", new object[] { data })[0];
		}
		//---------------------------------------------------------------------------------------------
	}
}
