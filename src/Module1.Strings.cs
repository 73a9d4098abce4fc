using System;
using System.Threading;

internal partial class Module1
{
  /// <summary>
  /// Gives the buffer its own copy of the data it shares, with room for nLength characters. The
  /// shared data loses this buffer's reference.
  /// </summary>
  internal unsafe static void ForkStringBuffer(ATL.CStringBuffer* t, int nLength)
  {
    ATL.CStringData* data = (ATL.CStringData*)(*(int*)t - 16);
    ATL.CStringData* copy = CopyStringData(data, nLength);
    Interlocked.Decrement(ref data->ReferenceCount);
    *(int*)t = (int)copy + 16;
  }

  /// <summary>
  /// Moves the buffer's unshared data to a block with room for nLength characters.
  /// </summary>
  internal unsafe static void GrowStringBuffer(ATL.CStringBuffer* t, int nLength)
  {
    ATL.CStringData* data = (ATL.CStringData*)(*(int*)t - 16);
    ATL.CStringData* grown = CopyStringData(data, nLength);
    delete(data);
    *(int*)t = (int)grown + 16;
  }

  /// <summary>
  /// New data with the capacity given, holding one reference and the length and characters of
  /// data, its terminator included.
  /// </summary>
  private unsafe static ATL.CStringData* CopyStringData(ATL.CStringData* data, int capacity)
  {
    ATL.CStringData* copy = (ATL.CStringData*)AllocateNative((uint)(16 + (capacity + 1) * 2));
    if (copy == null)
    {
      ThrowOutOfMemory();
    }
    copy->StringManager = data->StringManager;
    copy->Length = data->Length;
    copy->Capacity = capacity;
    copy->ReferenceCount = 1;
    Buffer.MemoryCopy(data + 1, copy + 1, (capacity + 1) * 2, (data->Length + 1) * 2);
    return copy;
  }

  /// <summary>
  /// The data an assignment shares: the same header, with one more reference.
  /// </summary>
  internal unsafe static ATL.CStringData* AddStringDataReference(int data)
  {
    Interlocked.Increment(ref ((ATL.CStringData*)data)->ReferenceCount);
    return (ATL.CStringData*)data;
  }
}
