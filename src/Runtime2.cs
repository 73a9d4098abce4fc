using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

namespace Runtime2
{
  /// <summary>
  /// The module's start-up object. Its first word is the handle slot that holds the failure text of
  /// the stage being run.
  /// </summary>
  [NativeCppClass]
  [StructLayout(LayoutKind.Sequential, Size = 4)]
  internal struct LanguageSupport
  {
  }

  internal static class Progress
  {
    internal enum State
    {
      Unknown,
      Started,
      Completed
    }
  }

  /// <summary>
  /// Names this module, so that typeof(ThisModule).Module finds it.
  /// </summary>
  internal class ThisModule
  {
  }
}

/// <summary>
/// A 32-bit word holding a GCHandle. The slots A to D are the same word under the names their own
/// free functions take.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HandleSlot
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct GcHandleSlotA
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct GcHandleSlotB
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct GcHandleSlotC
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct GcHandleSlotD
{
}

internal enum __enative_startup_state
{
  __uninitialized,
  __initializing,
  __initialized
}
