// Does the native host's part: makes the native objects the way a host gets them from the module,
// calls each of its parts once on input of its own, and prints what comes back.
using System;
using Prognoz.P5.WPF.Utils.Text;
using WpfUtils.Impl;

/// <summary>
/// Drives the module from a host's side: each native object is a block from AllocateNative whose
/// first word the module's constructor fills with a GCHandle of a managed object, and later calls
/// reach that object through the block's pointer. The formatted text made first is reused: it is
/// wrapped for the renderer's measurement and then given to the editor. The string part builds
/// CString data by hand and lets the module grow and share it. AtExit joins the per-process exit
/// list at the start and runs from it at shutdown.
/// </summary>
internal static unsafe class Program
{
  private static void Main()
  {
    // StartModule is the module initializer, so its stages have run before this line reads their
    // fields.
    Console.WriteLine($"start: the module started when first used: {Module1.DomainCount} domain counted, per-process init {Module1.PerProcessInitialized}, exit lists of {Module1.ExitListSize} and {Module1.__exit_list_size_app_domain} entries");
    // With an ExitListSize of 0, _atexit_m returns -1 and AtExit is never registered; the result
    // is not checked here.
    Module1._atexit_m(&AtExit);

    var text = new FormattedText("Hello,\nnative host") { FontSize = 16.0 };
    text.InlineProperties.Add(WpfUtils.WpfFormatProperty.IsBold);
    // A 4-byte request is rounded up to 8, so each such object takes 16 bytes of the low region
    // with its header.
    WpfFormattedTextImpl* textImpl = Module1.ConstructFormattedText((WpfFormattedTextImpl*)Module1.AllocateNative(4u), text);
    Module1.SetFormattedTextHorizontalAlignment(textImpl, WpfUtils.TextHorizontalAlignment.Center);
    Module1.SetFormattedTextIsBold(textImpl, true);
    uint color = 0xFF102030;
    Module1.SetFormattedTextForeground(textImpl, (Gdiplus.Color*)&color);
    // The colour is cleared first so that the value printed is only what the getter wrote.
    color = 0;
    Module1.GetFormattedTextForeground(textImpl, (Gdiplus.Color*)&color);
    Console.WriteLine($"formatted text: alignment {Module1.GetFormattedTextHorizontalAlignment(textImpl)}, bold {Module1.GetFormattedTextIsBold(textImpl)}, foreground 0x{color:X8}");
    bool plain = Module1.IsFormattedTextPlain(textImpl);
    Module1.ClearFormattedTextInlineProperty(textImpl, WpfUtils.WpfFormatProperty.IsBold);
    Console.WriteLine($"formatted text: plain {plain} with bold runs, {Module1.IsFormattedTextPlain(textImpl)} once they are cleared");

    WpfTextRendererImpl* renderer = Module1.ConstructTextRenderer((WpfTextRendererImpl*)Module1.AllocateNative(4u), new WpfTextRenderer());
    WpfUtils.WpfFormattedText* wrapper = Module1.SetFormattedTextImpl((WpfUtils.WpfFormattedText*)Module1.AllocateNative(4u), textImpl);
    WpfUtils.CRectF rect;
    Module1.MeasureRenderedText(renderer, &rect, wrapper);
    // MeasureText's rule gives 88 by 38.4 here: the longest line, "native host", is 11 × 16 / 2
    // wide, and the two lines are 2 × 16 × 1.2 high.
    Console.WriteLine($"measured: rect at ({rect.X}, {rect.Y}), size {rect.Width} x {rect.Height}");

    WpfTextSelectionImpl* selection = Module1.ConstructTextSelection((WpfTextSelectionImpl*)Module1.AllocateNative(4u), new WpfTextSelection());
    // A new selection's nullable properties have no value, so both print empty.
    Console.WriteLine($"selection with no value: font size {Module1.GetSelectionFontSize(selection)}, italic {Module1.GetSelectionIsItalic(selection)}");
    Module1.SetSelectionFontSize(selection, 14.0);
    Module1.SetSelectionIsItalic(selection, true);
    Console.WriteLine($"selection: font size {Module1.GetSelectionFontSize(selection)}, italic {Module1.GetSelectionIsItalic(selection)}");

    var editor = new WpfSimpleTextEditor();
    // The 12 bytes hold the handle, the selection wrapper and the callback; AllocateNative rounds
    // them up to 16.
    WpfSimpleTextEditorImpl* editorImpl = Module1.ConstructSimpleTextEditor((WpfSimpleTextEditorImpl*)Module1.AllocateNative(12u), editor);
    Module1.SetEditorText(editorImpl, wrapper);
    Module1.RunEditorPaste(editorImpl);
    WpfUtils.WpfFormattedText* taken = Module1.CreateEditorFormattedText(editorImpl);
    // The wrapper's address fits the int cast because every block lies below 2 GB.
    Console.WriteLine($"editor: ran {string.Join(", ", editor.ExecutedCommands)}; its text taken back as a new formatted text of font size {Module1.GetFormattedTextFontSize(Module1.GetFormattedTextImpl(taken))}; selection wrapper at 0x{(int)Module1.GetEditorSelection(editorImpl):X8}");

    WpfLibImpl* lib = Module1.GetOrCreateWpfLib();
    Console.WriteLine($"library: initialised {Module1.IsLibInitialized(lib)}, the same instance twice {lib == Module1.GetOrCreateWpfLib()}");

    // CString data for "abc": a 16-byte header (string manager, length, capacity, references),
    // then the characters.
    var data = (ATL.CStringData*)Module1.AllocateNative(16u + 8u);
    *data = new ATL.CStringData { Length = 3, Capacity = 3, ReferenceCount = 1 };
    fixed (char* abc = "abc")
    {
      // The 8 bytes are "abc" and its terminator; the pointer `data + 1` is the one just past the
      // 16-byte header.
      Buffer.MemoryCopy(abc, data + 1, 8, 8);
    }
    ATL.CStringBuffer buffer;
    *(int*)&buffer = (int)(data + 1);
    Module1.PrepareStringBuffer(&buffer, 10);
    ATL.TextBuffer assigned;
    ATL.TextBuffer.Assign(&assigned, (ATL.TextBuffer*)&buffer);
    // The header is read back through the assigned buffer, since preparing can move the data to a
    // new block.
    data = (ATL.CStringData*)(*(int*)&assigned - 16);
    Console.WriteLine($"CString: \"{Module1.ToManagedString((ATL.UnmanagedStringRef*)&assigned)}\" grown to capacity {data->Capacity}, shared by {data->ReferenceCount} after an assignment");

    ATL.CComBSTR bstr, bstrCopy;
    fixed (char* hi = "hi")
    {
      *(int*)&bstr = (int)Module1.SysAllocStringByteLen((sbyte*)hi, 4u);
    }
    Module1.AssignBstr(&bstrCopy, &bstr);
    Console.WriteLine($"BSTR: copied \"{Module1.ToManagedString((ATL.UnmanagedStringRef*)&bstrCopy)}\", {Module1.SysStringByteLen((char*)*(int*)&bstrCopy)} bytes");

    char* small = stackalloc char[2];
    try
    {
      fixed (char* abc = "abc")
      {
        // The 2-character destination cannot hold "abc" and its terminator, and the failure comes
        // back as an ArgumentException.
        Module1.CopyStringSafe(small, 2, abc, -1);
      }
    }
    catch (ArgumentException exception)
    {
      Console.WriteLine($"safe copy of \"abc\" into 2 characters: {exception.GetType().Name}: {exception.Message}");
    }
  }

  /// <summary>
  /// RunExitList nulls each entry and frees the list, so a second unload event finds size 0 and
  /// AtExit prints time 1 only.
  /// </summary>
  private static int exitRuns;

  /// <summary>
  /// Runs when the process exits, from the exit list that the module's unload handler runs, newest
  /// entry first: the library's release comes after it.
  /// </summary>
  private static void AtExit()
  {
    Console.WriteLine($"exit: the unload handler runs the exit lists, this entry for time {++exitRuns}, the library still there: {Module1.WpfLibInstance != null}");
  }
}
