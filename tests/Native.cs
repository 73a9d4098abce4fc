using System;
using System.Runtime.InteropServices;
using Prognoz.P5.WPF.Utils.Text;
using WpfUtils.Impl;
using Xunit;

// The module's state is global, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Makes the native objects the way a host gets them: memory from AllocateNative, filled by the
/// module's own functions.
/// </summary>
internal static unsafe class Native
{
  public static WpfFormattedTextImpl* Text(IWpfFormattedText text)
  {
    return Module1.ConstructFormattedText((WpfFormattedTextImpl*)Module1.AllocateNative(4u), text);
  }

  public static WpfUtils.WpfFormattedText* Wrap(WpfFormattedTextImpl* impl)
  {
    return Module1.SetFormattedTextImpl((WpfUtils.WpfFormattedText*)Module1.AllocateNative(4u), impl);
  }

  public static WpfTextSelectionImpl* Selection(WpfTextSelection selection)
  {
    return Module1.ConstructTextSelection((WpfTextSelectionImpl*)Module1.AllocateNative(4u), selection);
  }

  /// <summary>
  /// The managed object whose GCHandle is in the first word of t.
  /// </summary>
  public static object Target(void* t)
  {
    return ((GCHandle)new IntPtr(*(int*)t)).Target;
  }

  /// <summary>
  /// A CString buffer's word: its characters, 16 bytes past a header of the given capacity and
  /// reference count.
  /// </summary>
  public static int CString(string text, int capacity, int referenceCount)
  {
    var data = (ATL.CStringData*)Module1.AllocateNative((uint)(16 + (capacity + 1) * 2));
    data->Length = text.Length;
    data->Capacity = capacity;
    data->ReferenceCount = referenceCount;
    char* chars = (char*)(data + 1);
    for (int i = 0; i < text.Length; i++)
    {
      chars[i] = text[i];
    }
    chars[text.Length] = '\0';
    return (int)chars;
  }

  public static ATL.CStringData* Header(int buffer)
  {
    return (ATL.CStringData*)(buffer - 16);
  }
}
