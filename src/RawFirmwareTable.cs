/*
 * Mirrors the leading fields of the native adapter structure, so that marshalling can read the
 * first adapter's name, description and hardware address.
 */
using System;
using System.Runtime.InteropServices;

namespace Licensing
{
	// The leading part of IP_ADAPTER_INFO, as far as Address.
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	internal struct RawFirmwareTable
	{
		internal IntPtr Next;
		internal int ComboIndex;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		internal string AdapterName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)]
		internal string Description;
		internal uint AddressLength;
		/// <summary>
		/// AddressLength tells how many of these 8 bytes are in use.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
		internal byte[] Address;
	}
}
