using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Prognoz.P5.WPF.Utils.Text;

internal partial class Module1
{
  [FixedAddressValueType]
  internal unsafe static WpfUtils.Impl.WpfLibImpl* WpfLibInstance;

  internal unsafe static WpfUtils.Impl.WpfLibImpl* ConstructWpfLib(WpfUtils.Impl.WpfLibImpl* t)
  {
    *(sbyte*)t = 1;
    return t;
  }

  /// <summary>
  /// Registered for exit by RegisterAtExitHandler: releases the library object.
  /// </summary>
  internal unsafe static void OnAtExit()
  {
    delete(WpfLibInstance);
    WpfLibInstance = null;
  }

  /// <summary>
  /// This constructor, like the others below, stores a new GCHandle of the managed object in the
  /// first word of the native object.
  /// </summary>
  internal unsafe static WpfUtils.Impl.WpfFormattedTextImpl* ConstructFormattedText(WpfUtils.Impl.WpfFormattedTextImpl* t, IWpfFormattedText text)
  {
    *(int*)t = (int)((IntPtr)GCHandle.Alloc(text)).ToPointer();
    return t;
  }

  internal unsafe static WpfUtils.Impl.WpfTextRendererImpl* ConstructTextRenderer(WpfUtils.Impl.WpfTextRendererImpl* t, IWpfTextRenderer renderer)
  {
    *(int*)t = (int)((IntPtr)GCHandle.Alloc(renderer)).ToPointer();
    return t;
  }

  internal unsafe static WpfUtils.Impl.WpfTextSelectionImpl* ConstructTextSelection(WpfUtils.Impl.WpfTextSelectionImpl* t, WpfTextSelection selection)
  {
    *(int*)t = (int)((IntPtr)GCHandle.Alloc(selection)).ToPointer();
    return t;
  }

  /// <summary>
  /// Also makes the selection wrapper at offset 4 over the editor's Selection and leaves the
  /// callback at offset 8 null until SetEditorCallback. The managed editor gets a callback that
  /// points back to t.
  /// </summary>
  internal unsafe static WpfUtils.Impl.WpfSimpleTextEditorImpl* ConstructSimpleTextEditor(WpfUtils.Impl.WpfSimpleTextEditorImpl* t, WpfSimpleTextEditor editor)
  {
    *(int*)t = (int)((IntPtr)GCHandle.Alloc(editor)).ToPointer();
    WpfUtils.WpfTextSelection* selection = (WpfUtils.WpfTextSelection*)AllocateNative(4u);
    WpfUtils.Impl.WpfTextSelectionImpl* selectionImpl = (WpfUtils.Impl.WpfTextSelectionImpl*)AllocateNative(4u);
    if (selection == null || selectionImpl == null)
    {
      ThrowOutOfMemory();
    }
    *(int*)((byte*)t + 4) = (int)SetTextSelectionImpl(selection, ConstructTextSelection(selectionImpl, editor.Selection));
    *(int*)((byte*)t + 8) = 0;
    editor.Callback = new WpfUtils.Impl.WpfSimpleTextEditorCallbackImpl(t);
    return t;
  }
}
