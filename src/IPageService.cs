/*
 * Declares a WCF service contract with one operation that maps a byte array to a byte array.
 */
using System;
using System.ServiceModel;

namespace Licensing
{
	[ServiceContract]
	internal interface IPageService
	{
		[OperationContract]
		byte[] Process(byte[] data);
	}
}
