using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

namespace ATL
{
	[NativeCppClass]
	[MiscellaneousBits(64)]
	[DebugInfoInPDB]
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	unsafe internal struct TextBuffer
	{
		[SpecialName]
		public static unsafe void Assign(TextBuffer* target, TextBuffer* source)
		{
			// The stored int points 16 bytes past the string header, so the header is found by
			// stepping back 16. The target then gets the pointer Module1.AddStringDataReference returns,
			// moved 16 bytes forward again.
			CStringData* data = Module1.AddStringDataReference(*(int*)source - 16);
			*(int*)target = (int)data + 16;
		}
	}
}
