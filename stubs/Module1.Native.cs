// Stand-in for the native code that the Windows image linked into the module: the C runtime's heap,
// memcpy_s, exit and pointer-encoding helpers, OLE's BSTR functions, and the reports that end a
// failed start. No native C runtime runs here; these do the same work in managed code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

internal partial class Module1
{
  /// <summary>
  /// The module keeps pointers in 32-bit words, so native memory must lie below 2 GB. One region is
  /// mapped there on first use and handed out in blocks of a multiple of 8 bytes, each after an
  /// 8-byte header that holds its size. Freed blocks are kept for reuse by blocks of the same size.
  /// </summary>
  private const int HeapSize = 64 << 20;

  private static readonly object HeapLock = new object();

  private static readonly Dictionary<uint, Stack<IntPtr>> FreeBlocks = new Dictionary<uint, Stack<IntPtr>>();

  private unsafe static byte* HeapNext;

  private unsafe static byte* HeapEnd;

  /// <summary>
  /// Pointers are encoded by XOR with this value, the same for every domain of the process.
  /// </summary>
  private static readonly ulong PointerCookie = (ulong)Process.GetCurrentProcess().StartTime.Ticks;

  [DllImport("libc", EntryPoint = "mmap", SetLastError = true)]
  private static extern IntPtr mmap(IntPtr address, UIntPtr length, int protection, int flags, int fd, IntPtr offset);

  [DllImport("libc", EntryPoint = "munmap", SetLastError = true)]
  private static extern int munmap(IntPtr address, UIntPtr length);

  /// <summary>
  /// Asks for the region at each 256 MB step below 2 GB in turn. The address is only a hint, so the
  /// region the kernel gives is checked, and given back when it lies too high.
  /// </summary>
  private unsafe static byte* MapLowRegion()
  {
    for (long hint = 0x10000000; hint + HeapSize <= 0x80000000L; hint += 0x10000000)
    {
      // PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS
      IntPtr region = mmap(new IntPtr(hint), new UIntPtr(HeapSize), 3, 0x22, -1, IntPtr.Zero);
      if (region == new IntPtr(-1))
      {
        continue;
      }
      if (region.ToInt64() + HeapSize <= 0x80000000L)
      {
        return (byte*)region;
      }
      munmap(region, new UIntPtr(HeapSize));
    }
    throw new OutOfMemoryException("No native memory could be mapped below 2 GB.");
  }

  /// <summary>
  /// Returns null when the region is used up, as the callers expect of a failed allocation.
  /// </summary>
  public unsafe static void* AllocateNative(uint requested)
  {
    uint size = (Math.Max(requested, 1u) + 7u) & ~7u;
    lock (HeapLock)
    {
      if (FreeBlocks.TryGetValue(size, out Stack<IntPtr> blocks) && blocks.Count != 0)
      {
        return blocks.Pop().ToPointer();
      }
      if (HeapNext == null)
      {
        HeapNext = MapLowRegion();
        HeapEnd = HeapNext + HeapSize;
      }
      if (HeapEnd - HeapNext < 8 + size)
      {
        return null;
      }
      *(uint*)HeapNext = size;
      byte* block = HeapNext + 8;
      HeapNext = block + size;
      return block;
    }
  }

  public unsafe static void delete(void* block)
  {
    if (block == null)
    {
      return;
    }
    lock (HeapLock)
    {
      uint size = *(uint*)((byte*)block - 8);
      if (!FreeBlocks.TryGetValue(size, out Stack<IntPtr> blocks))
      {
        blocks = new Stack<IntPtr>();
        FreeBlocks.Add(size, blocks);
      }
      blocks.Push(new IntPtr(block));
    }
  }

  /// <summary>
  /// A BSTR is its byte length in 4 bytes, then the bytes, then two zero bytes; the pointer given
  /// out is to the bytes.
  /// </summary>
  public unsafe static char* SysAllocStringByteLen(sbyte* source, uint byteLength)
  {
    byte* block = (byte*)AllocateNative(byteLength + 6u);
    if (block == null)
    {
      return null;
    }
    *(uint*)block = byteLength;
    if (source != null)
    {
      Buffer.MemoryCopy(source, block + 4, byteLength, byteLength);
    }
    block[4 + byteLength] = 0;
    block[5 + byteLength] = 0;
    return (char*)(block + 4);
  }

  public unsafe static uint SysStringByteLen(char* bstr)
  {
    return (bstr == null) ? 0u : *(uint*)((byte*)bstr - 4);
  }

  public unsafe static void SysFreeString(char* bstr)
  {
    if (bstr != null)
    {
      delete((byte*)bstr - 4);
    }
  }

  /// <summary>
  /// Returns 0 when copied, 22 (EINVAL) for a null destination or a null source with a count, and
  /// 34 (ERANGE) when the destination is too small. On an error the destination is cleared.
  /// </summary>
  public unsafe static int memcpy_s(void* destination, uint destinationSize, void* source, uint count)
  {
    if (count == 0)
    {
      return 0;
    }
    if (destination == null)
    {
      return 22;
    }
    if (source == null || destinationSize < count)
    {
      for (uint i = 0; i < destinationSize; i++)
      {
        ((byte*)destination)[i] = 0;
      }
      return (source == null) ? 22 : 34;
    }
    Buffer.MemoryCopy(source, destination, destinationSize, count);
    return 0;
  }

  public unsafe static void* _encode_pointer(void* pointer)
  {
    return (void*)((ulong)pointer ^ PointerCookie);
  }

  public unsafe static void* _decode_pointer(void* pointer)
  {
    return (void*)((ulong)pointer ^ PointerCookie);
  }

  public unsafe static void* _encoded_null()
  {
    return _encode_pointer(null);
  }

  /// <summary>
  /// No native C runtime runs here, so there is nothing for it to flush or close.
  /// </summary>
  public static void _cexit()
  {
  }

  public static void ReportFatalErrorWithException(string message, Exception innerException)
  {
    throw new InvalidOperationException(message, innerException);
  }

  /// <summary>
  /// failure is the one being reported and cleanupFailure the one that cleaning up after it raised;
  /// either may be null.
  /// </summary>
  public static void ReportNestedError(Exception failure, Exception cleanupFailure)
  {
    throw new AggregateException("Cleaning up after a failed start failed as well.", new[] { failure, cleanupFailure }.Where(e => e != null));
  }

  public static void RegisterUnloadHandler(EventHandler handler)
  {
    AppDomain.CurrentDomain.DomainUnload += handler;
    AppDomain.CurrentDomain.ProcessExit += handler;
  }
}
