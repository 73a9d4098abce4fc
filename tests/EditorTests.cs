/*
 * Drives a WpfSimpleTextEditor through the module's native entry points and checks that each call
 * reaches the managed editor. Commands must arrive in call order, and text and selection must be
 * shared through GCHandles. The callback pointer must be kept in the native object, and the
 * library must be a single initialised instance.
 */
using Prognoz.P5.WPF.Utils.Text;
using WpfUtils.Impl;
using Xunit;

public unsafe class EditorTests
{
  [Fact]
  public void EditorRunsCommandsAndSharesItsTextAndSelection()
  {
    var editor = new WpfSimpleTextEditor();
    // The native editor object is 12 bytes, and the callback pointer set below is read back from
    // offset 8 of them.
    WpfSimpleTextEditorImpl* t = Module1.ConstructSimpleTextEditor((WpfSimpleTextEditorImpl*)Module1.AllocateNative(12u), editor);

    Module1.RunEditorUndo(t);
    Module1.RunEditorRedo(t);
    Module1.RunEditorCut(t);
    Module1.RunEditorCopy(t);
    Module1.RunEditorPaste(t);
    Assert.Equal(new[] { ApplicationCommand.Undo, ApplicationCommand.Redo, ApplicationCommand.Cut, ApplicationCommand.Copy, ApplicationCommand.Paste }, editor.ExecutedCommands.ToArray());

    var text = new FormattedText("hello");
    WpfUtils.WpfFormattedText* given = Native.Wrap(Native.Text(text));
    Module1.SetEditorText(t, given);
    Assert.Same(text, editor.Text);
    WpfUtils.WpfFormattedText* created = Module1.CreateEditorFormattedText(t);
    // Reading the text back makes a new native wrapper, yet both wrappers lead to the same managed
    // FormattedText.
    Assert.True(created != given);
    Assert.Same(text, Native.Target(Module1.GetFormattedTextImpl(created)));

    Assert.Same(editor.Selection, Native.Target((void*)*(int*)Module1.GetEditorSelection(t)));

    Module1.SetEditorCallback(t, (WpfUtils.WpfSimpleTextEditorCallback*)0x1234);
    Assert.Equal(0x1234, *(int*)((byte*)t + 8));
    Assert.IsType<WpfSimpleTextEditorCallbackImpl>(editor.Callback);
  }

  [Fact]
  public void LibraryIsOneInitialisedInstance()
  {
    WpfLibImpl* lib = Module1.GetOrCreateWpfLib();

    Assert.True(Module1.IsLibInitialized(lib));
    Assert.True(lib == Module1.GetOrCreateWpfLib());
  }
}
