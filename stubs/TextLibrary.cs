// Stand-in for the managed text library that the module bridges to. The library itself is built on
// WPF and is not to be had here. This one keeps what is set on it, records what an editor is told to
// do, and measures text by the plain rule given on WpfTextRenderer.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using WpfUtils;

namespace Prognoz.P5.WPF.Utils.Text
{
  internal class WpfTextFormat
  {
    public TextHorizontalAlignment HorizontalAlignment { get; set; }
    public TextVerticalAlignment VerticalAlignment { get; set; }
    public TextWrap TextWrap { get; set; }
    public Color Background { get; set; }
    public Color Foreground { get; set; }
    public bool IsBold { get; set; }
    public bool IsUnderline { get; set; }
    public bool IsStrikethrough { get; set; }
    public bool IsItalic { get; set; }
  }

  internal interface IWpfFormattedText
  {
    WpfTextFormat Format { get; }
    double FontSize { get; set; }
    bool IsPlainText { get; }
    void ClearInlinesProperty(WpfFormatProperty property);
  }

  /// <summary>
  /// A text with one format for the whole, and the properties that its inline runs set for
  /// themselves. It is plain when no run sets any.
  /// </summary>
  internal class FormattedText : IWpfFormattedText
  {
    public FormattedText(string text)
    {
      Text = text;
    }

    public string Text { get; }
    public WpfTextFormat Format { get; } = new WpfTextFormat();
    public double FontSize { get; set; } = 12.0;
    public HashSet<WpfFormatProperty> InlineProperties { get; } = new HashSet<WpfFormatProperty>();
    public bool IsPlainText => InlineProperties.Count == 0;

    public void ClearInlinesProperty(WpfFormatProperty property)
    {
      InlineProperties.Remove(property);
    }
  }

  internal interface IWpfTextRenderer
  {
    RenderMode RenderMode { get; set; }
    SizeF MeasureText(IWpfFormattedText text);
  }

  /// <summary>
  /// Measures without drawing: a character is half the font size wide and a line 1.2 times the font
  /// size high, so the size is the longest line's width by the height of all lines.
  /// </summary>
  internal class WpfTextRenderer : IWpfTextRenderer
  {
    public RenderMode RenderMode { get; set; }

    public SizeF MeasureText(IWpfFormattedText text)
    {
      string[] lines = ((FormattedText)text).Text.Split('\n');
      int longest = lines.Max(line => line.Length);
      return new SizeF((float)(longest * text.FontSize / 2), (float)(lines.Length * text.FontSize * 1.2));
    }
  }

  /// <summary>
  /// The format of a selection; a property has no value when the selected runs differ in it.
  /// </summary>
  internal class WpfTextSelection
  {
    public double? FontSize { get; set; }
    public bool? IsBold { get; set; }
    public bool? IsUnderline { get; set; }
    public bool? IsItalic { get; set; }
    public Color? Background { get; set; }
    public Color? Foreground { get; set; }
  }

  internal enum ApplicationCommand
  {
    Undo,
    Redo,
    Cut,
    Copy,
    Paste
  }

  /// <summary>
  /// Keeps what is set on it, and records Activate, DeleteSelection and each command run.
  /// </summary>
  internal class WpfSimpleTextEditor
  {
    public WpfTextSelection Selection { get; } = new WpfTextSelection();
    public WpfSimpleTextEditorCallback Callback { get; set; }
    public IWpfFormattedText Text { get; set; } = new FormattedText("");
    public double BorderThickness { get; set; }
    public bool ResetParagraphMargin { get; set; }
    public TextHorizontalAlignment TextAlignment { get; set; }
    public bool AcceptsKeyboard { get; set; }
    public bool LockMouseWheel { get; set; }
    public bool IsActive { get; private set; }
    public int DeletedSelections { get; private set; }
    public List<ApplicationCommand> ExecutedCommands { get; } = new List<ApplicationCommand>();

    public void Activate()
    {
      IsActive = true;
    }

    public void DeleteSelection()
    {
      DeletedSelections++;
    }

    public void ExecuteCommand(ApplicationCommand command)
    {
      ExecutedCommands.Add(command);
    }
  }

  internal abstract class WpfTextCallback
  {
    public virtual void OnGotFocus(IntPtr Handle)
    {
    }

    public virtual void OnLostFocus(IntPtr Handle)
    {
    }

    public virtual void OnLButtonDown()
    {
    }

    public virtual void OnKeyDown(int Key)
    {
    }
  }

  internal abstract class WpfSimpleTextEditorCallback
  {
  }
}
