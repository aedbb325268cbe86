/*
 * Lists the two storage locations, HDD and ExternalAssembly, nested in a static holder class.
 */
using System;

namespace Licensing
{
	public static class StorageKinds
	{
		public enum StorageLocation
		{
			HDD,
			ExternalAssembly
		}
	}
}
