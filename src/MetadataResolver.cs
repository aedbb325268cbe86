using System;

namespace Runtime.Metadata
{
	internal static class MetadataResolver
	{
		//---------------------------------------------------------------------------------------------
		// The token is a TypeDef token of this module; the callers' tokens need at least 28 type rows,
		// which the closure classes of RuntimeLicenseProvider.Validation.cs complete.
		internal static RuntimeTypeHandle GetTypeHandle(int token)
		{
			return typeof(MetadataResolver).Module.ResolveType(token).TypeHandle;
		}
		//---------------------------------------------------------------------------------------------
	}
}
