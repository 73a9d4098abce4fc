using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

namespace ATL
{
	/// <summary>
	/// Holds one BSTR: a pointer to its characters, with the byte length in the 4 bytes before them.
	/// </summary>
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct CComBSTR
	{
	}

	/// <summary>
	/// Holds one pointer to a null-terminated UTF-16 string.
	/// </summary>
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct UnmanagedStringRef
	{
	}

	/// <summary>
	/// Holds the character pointer of a string, 16 bytes past its CStringData header.
	/// </summary>
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct CStringBuffer
	{
	}

	/// <summary>
	/// The header in front of a string's characters. Length and capacity count characters, not the
	/// terminator; a reference count above 1 means the data is shared.
	/// </summary>
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct CStringData
	{
		public int StringManager;
		public int Length;
		public int Capacity;
		public int ReferenceCount;
	}

	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	internal struct CAtlBaseModule
	{
	}
}
