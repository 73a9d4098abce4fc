// Stand-in: the Windows, GDI+, C runtime and C++ library types that the module's native
// declarations name. None of those declarations is called, so each type is opaque, except
// Gdiplus.Color, whose 4 bytes hold one 0xAARRGGBB value.
using System.Runtime.InteropServices;

namespace Gdiplus
{
  [StructLayout(LayoutKind.Sequential, Size = 4)]
  internal struct Color
  {
  }

  internal enum Status
  {
    Ok,
    GenericError,
    InvalidParameter,
    OutOfMemory
  }

  [StructLayout(LayoutKind.Sequential, Size = 1)]
  internal struct GpPath
  {
  }
}

namespace std
{
  [StructLayout(LayoutKind.Sequential, Size = 1)]
  internal struct StdObject
  {
  }

  [StructLayout(LayoutKind.Sequential, Size = 1)]
  internal struct exception
  {
  }
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct _EXCEPTION_POINTERS
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct _RTL_CRITICAL_SECTION
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct _s__ThrowInfo
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct HINSTANCE__
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct HRSRC__
{
}
