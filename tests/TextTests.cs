/*
 * Checks that the native formatted-text, selection and renderer objects pass each setting through
 * to their managed targets and read it back. Colours cross the boundary as one 32-bit word per
 * Gdiplus.Color, so the tests pass the address of a uint. Selection values are nullable, and where
 * none is set the getters give zero or false. Measurement returns the managed renderer's size
 * placed at the origin.
 */
using System.Drawing;
using Prognoz.P5.WPF.Utils.Text;
using WpfUtils.Impl;
using Xunit;

public unsafe class TextTests
{
  [Fact]
  public void FormattedTextFormatIsSetAndReadBack()
  {
    var text = new FormattedText("abc");
    WpfFormattedTextImpl* t = Native.Text(text);
    // Alpha sits in the top byte, so these two values differ in every channel, transparency
    // included.
    uint background = 0xFF102030, foreground = 0x80405060, read = 0;
    Module1.SetFormattedTextHorizontalAlignment(t, WpfUtils.TextHorizontalAlignment.Right);
    Module1.SetFormattedTextVerticalAlignment(t, WpfUtils.TextVerticalAlignment.Bottom);
    Module1.SetFormattedTextWrap(t, WpfUtils.TextWrap.Wrap);
    Module1.SetFormattedTextFontSize(t, 20.5);
    Module1.SetFormattedTextIsBold(t, true);
    Module1.SetFormattedTextIsUnderline(t, true);
    Module1.SetFormattedTextIsStrikethrough(t, true);
    Module1.SetFormattedTextIsItalic(t, true);
    // The setter reads the colour word through the pointer, so a uint local serves as the
    // Gdiplus.Color.
    Module1.SetFormattedTextBackground(t, (Gdiplus.Color*)&background);
    Module1.SetFormattedTextForeground(t, (Gdiplus.Color*)&foreground);

    Assert.Equal(WpfUtils.TextHorizontalAlignment.Right, Module1.GetFormattedTextHorizontalAlignment(t));
    Assert.Equal(WpfUtils.TextVerticalAlignment.Bottom, Module1.GetFormattedTextVerticalAlignment(t));
    // The wrap value is checked on the managed Format object itself.
    Assert.Equal(WpfUtils.TextWrap.Wrap, text.Format.TextWrap);
    Assert.Equal(20.5, Module1.GetFormattedTextFontSize(t));
    Assert.True(Module1.GetFormattedTextIsBold(t));
    Assert.True(Module1.GetFormattedTextIsUnderline(t));
    Assert.True(Module1.GetFormattedTextIsStrikethrough(t));
    Assert.True(Module1.GetFormattedTextIsItalic(t));
    Module1.GetFormattedTextBackground(t, (Gdiplus.Color*)&read);
    Assert.Equal(background, read);
    Module1.GetFormattedTextForeground(t, (Gdiplus.Color*)&read);
    Assert.Equal(foreground, read);
  }

  [Fact]
  public void MeasuredSizeIsPlacedAtTheOrigin()
  {
    var renderer = new WpfTextRenderer();
    var text = new FormattedText("ab\nabcd") { FontSize = 10 };
    WpfTextRendererImpl* t = Module1.ConstructTextRenderer((WpfTextRendererImpl*)Module1.AllocateNative(4u), renderer);
    var rect = new WpfUtils.CRectF { X = 5, Y = 7 };

    // The call fills the caller's rectangle and returns the same pointer; the 5 and 7 set above
    // are overwritten with the origin.
    Assert.True(&rect == Module1.MeasureRenderedText(t, &rect, Native.Wrap(Native.Text(text))));
    SizeF size = renderer.MeasureText(text);
    // Width and height come from the managed renderer's own measurement of the two-line text.
    Assert.Equal(new[] { 0f, 0f, size.Width, size.Height }, new[] { rect.X, rect.Y, rect.Width, rect.Height });

    Module1.SetTextRendererMode(t, WpfUtils.RenderMode.ClearType);
    // The render mode set through the native object lands on the managed renderer.
    Assert.Equal(WpfUtils.RenderMode.ClearType, renderer.RenderMode);
  }

  [Fact]
  public void SelectionFormatIsSetAndReadBack()
  {
    // Native.Selection wraps a fresh managed selection.
    WpfTextSelectionImpl* t = Native.Selection(new WpfTextSelection());
    uint background = 0xFF102030, foreground = 0x80405060, read = 0;
    Module1.SetSelectionFontSize(t, 14.0);
    Module1.SetSelectionIsBold(t, true);
    Module1.SetSelectionIsUnderline(t, true);
    Module1.SetSelectionIsItalic(t, true);
    Module1.SetSelectionBackground(t, (Gdiplus.Color*)&background);
    Module1.SetSelectionForeground(t, (Gdiplus.Color*)&foreground);

    Assert.Equal(14.0, Module1.GetSelectionFontSize(t));
    Assert.True(Module1.GetSelectionIsBold(t));
    Assert.True(Module1.GetSelectionIsUnderline(t));
    Assert.True(Module1.GetSelectionIsItalic(t));
    Module1.GetSelectionBackground(t, (Gdiplus.Color*)&read);
    Assert.Equal(background, read);
    Module1.GetSelectionForeground(t, (Gdiplus.Color*)&read);
    Assert.Equal(foreground, read);
  }

  [Fact]
  public void SelectionWithNoValueReadsAsZero()
  {
    WpfTextSelectionImpl* t = Native.Selection(new WpfTextSelection());
    uint background = uint.MaxValue, foreground = uint.MaxValue;

    // Nothing was set, so each getter gives zero or false, and the colour getters overwrite the
    // all-ones words with 0.
    Assert.Equal(0.0, Module1.GetSelectionFontSize(t));
    Assert.False(Module1.GetSelectionIsBold(t));
    Assert.False(Module1.GetSelectionIsUnderline(t));
    Assert.False(Module1.GetSelectionIsItalic(t));
    Module1.GetSelectionBackground(t, (Gdiplus.Color*)&background);
    Module1.GetSelectionForeground(t, (Gdiplus.Color*)&foreground);
    Assert.Equal(new[] { 0u, 0u }, new[] { background, foreground });
  }

  /// <summary>
  /// Alpha, red, green, blue from the top byte down, both ways, for formatted text and selection.
  /// </summary>
  [Fact]
  public void ColoursPackAsAarrggbb()
  {
    var text = new FormattedText("a");
    var selection = new WpfTextSelection();
    WpfFormattedTextImpl* t = Native.Text(text);
    WpfTextSelectionImpl* s = Native.Selection(selection);
    Color color = Color.FromArgb(255, 16, 32, 48);
    text.Format.Background = text.Format.Foreground = color;
    selection.Background = selection.Foreground = color;
    uint a = 0, b = 0, c = 0, d = 0;
    Module1.GetFormattedTextBackground(t, (Gdiplus.Color*)&a);
    Module1.GetFormattedTextForeground(t, (Gdiplus.Color*)&b);
    Module1.GetSelectionBackground(s, (Gdiplus.Color*)&c);
    Module1.GetSelectionForeground(s, (Gdiplus.Color*)&d);
    // The channels 255, 16, 32 and 48 are FF, 10, 20 and 30 in hex, packed from the top byte down
    // into 0xFF102030.
    Assert.Equal(new[] { 0xFF102030u, 0xFF102030u, 0xFF102030u, 0xFF102030u }, new[] { a, b, c, d });

    uint packed = 0x80405060;
    Module1.SetFormattedTextBackground(t, (Gdiplus.Color*)&packed);
    Module1.SetFormattedTextForeground(t, (Gdiplus.Color*)&packed);
    Module1.SetSelectionBackground(s, (Gdiplus.Color*)&packed);
    Module1.SetSelectionForeground(s, (Gdiplus.Color*)&packed);
    // Going the other way, 0x80405060 splits into alpha 0x80, red 0x40, green 0x50 and blue 0x60.
    int expected = Color.FromArgb(0x80, 0x40, 0x50, 0x60).ToArgb();
    Assert.Equal(new[] { expected, expected, expected, expected },
      new[] { text.Format.Background.ToArgb(), text.Format.Foreground.ToArgb(), selection.Background.Value.ToArgb(), selection.Foreground.Value.ToArgb() });
  }

  [Fact]
  public void ClearingTheLastInlinePropertyMakesTheTextPlain()
  {
    var text = new FormattedText("a");
    text.InlineProperties.Add(WpfUtils.WpfFormatProperty.IsBold);
    text.InlineProperties.Add(WpfUtils.WpfFormatProperty.IsItalic);
    WpfFormattedTextImpl* t = Native.Text(text);

    // Clearing bold leaves italic in the inline set, so the text is not yet plain; clearing italic
    // empties the set.
    Module1.ClearFormattedTextInlineProperty(t, WpfUtils.WpfFormatProperty.IsBold);
    Assert.False(Module1.IsFormattedTextPlain(t));
    Module1.ClearFormattedTextInlineProperty(t, WpfUtils.WpfFormatProperty.IsItalic);
    Assert.True(Module1.IsFormattedTextPlain(t));
  }
}
