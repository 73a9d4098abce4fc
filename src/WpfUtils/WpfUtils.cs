using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

namespace WpfUtils
{
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct CRectF
	{
		public float X;
		public float Y;
		public float Width;
		public float Height;
	}

	/// <summary>
	/// The native formatted text: its one word points to its WpfFormattedTextImpl.
	/// </summary>
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct WpfFormattedText
	{
	}

	/// <summary>
	/// The native selection: its one word points to its WpfTextSelectionImpl.
	/// </summary>
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct WpfTextSelection
	{
	}

	/// <summary>
	/// The native callback interfaces that a host implements; the module only passes them on.
	/// </summary>
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct WpfTextCallback
	{
	}

	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct WpfSimpleTextEditorCallback
	{
	}

	internal enum TextHorizontalAlignment
	{
		Left,
		Center,
		Right,
		Justify
	}

	internal enum TextVerticalAlignment
	{
		Top,
		Center,
		Bottom
	}

	internal enum TextWrap
	{
		NoWrap,
		Wrap,
		WrapWithOverflow
	}

	internal enum WpfFormatProperty
	{
		FontSize,
		IsBold,
		IsUnderline,
		IsStrikethrough,
		IsItalic,
		Background,
		Foreground
	}

	internal enum RenderMode
	{
		Default,
		Aliased,
		Grayscale,
		ClearType
	}
}
