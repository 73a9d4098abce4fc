using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

namespace WpfUtils.Impl
{
	/// <summary>
	/// The formatted text, selection and renderer keep a GCHandle of their managed object in their
	/// one word.
	/// </summary>
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct WpfFormattedTextImpl
	{
	}

	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct WpfTextSelectionImpl
	{
	}

	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct WpfTextRendererImpl
	{
	}

	/// <summary>
	/// GCHandle of the managed editor at offset 0, its selection wrapper at 4, the host's callback at 8.
	/// </summary>
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 12)]
	internal struct WpfSimpleTextEditorImpl
	{
	}

	/// <summary>
	/// One byte: not 0 once the library is initialised.
	/// </summary>
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	internal struct WpfLibImpl
	{
	}

	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	internal struct WpfRichTextBoxImpl
	{
	}
}
