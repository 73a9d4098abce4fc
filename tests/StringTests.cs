/*
 * Checks the module's string helpers on raw memory: bounded copying, BSTR copies, and CString
 * buffers built by Native.CString with a chosen capacity and reference count. Each string object
 * is one 32-bit word holding a pointer, which the tests read and write through int casts.
 */
using System;
using Xunit;

public unsafe class StringTests
{
  [Fact]
  public void StringHelpersCopyAssignAndShareStrings()
  {
    char* copied = stackalloc char[8];
    fixed (char* source = "abc")
    {
      Module1.CopyStringSafe(copied, 8, source, -1);
    }
    Assert.Equal("abc", Module1.ToManagedString(copied));

    ATL.CComBSTR bstr, bstrCopy;
    fixed (char* source = "hi")
    {
      *(int*)&bstr = (int)Module1.SysAllocStringByteLen((sbyte*)source, 4u);
    }
    Module1.AssignBstr(&bstrCopy, &bstr);
    // AssignBstr allocates a fresh string rather than sharing the source pointer.
    Assert.NotEqual(*(int*)&bstr, *(int*)&bstrCopy);
    Assert.Equal("hi", Module1.ToManagedString((ATL.UnmanagedStringRef*)&bstrCopy));
    Module1.FreeBstr(&bstrCopy);

    ATL.CStringBuffer buffer;
    *(int*)&buffer = Native.CString("abc", 3, 1);
    // Capacity 3 doubled is 6, below the request of 10, so the request wins and the capacity
    // becomes 10 with the text kept.
    Module1.PrepareStringBuffer(&buffer, 10);
    Assert.Equal(10, Native.Header(*(int*)&buffer)->Capacity);
    Assert.Equal("abc", Module1.ToManagedString((ATL.UnmanagedStringRef*)&buffer));

    ATL.TextBuffer target;
    // Assign shares the buffer: the target gets the same pointer and the reference count goes from
    // 1 to 2.
    ATL.TextBuffer.Assign(&target, (ATL.TextBuffer*)&buffer);
    Assert.Equal(*(int*)&buffer, *(int*)&target);
    Assert.Equal(2, Native.Header(*(int*)&target)->ReferenceCount);
  }

  [Fact]
  public void CopyStringSafeCountsTheTerminatorAndRefusesASmallDestination()
  {
    char* destination = stackalloc char[6];
    for (int i = 0; i < 6; i++)
    {
      destination[i] = 'x';
    }
    fixed (char* source = "abc")
    {
      // A count of -1 copies up to the terminator, so four characters land in the six slots and
      // the fifth 'x' is left untouched.
      Module1.CopyStringSafe(destination, 6, source, -1);
      Assert.Equal(new[] { 'a', 'b', 'c', '\0', 'x' }, new[] { destination[0], destination[1], destination[2], destination[3], destination[4] });

      char* small = destination, abc = source;
      // Three characters plus the terminator need four slots, so a size of 3 throws.
      Assert.Throws<ArgumentException>(() => Module1.CopyStringSafe(small, 3, abc, -1));
    }
  }

  [Fact]
  public void AssignBstrCopiesByByteLengthAndAllowsNull()
  {
    byte* bytes = stackalloc byte[] { 0x41, 0x00, 0x42 };
    ATL.CComBSTR bstr, bstrCopy;
    *(int*)&bstr = (int)Module1.SysAllocStringByteLen((sbyte*)bytes, 3u);

    // The copy keeps the odd byte length of 3, embedded zero byte included.
    Module1.AssignBstr(&bstrCopy, &bstr);
    byte* copied = (byte*)*(int*)&bstrCopy;
    Assert.Equal(3u, Module1.SysStringByteLen((char*)copied));
    Assert.Equal(new byte[] { 0x41, 0x00, 0x42 }, new[] { copied[0], copied[1], copied[2] });

    *(int*)&bstr = 0;
    // A null source gives a null copy instead of an error.
    Module1.AssignBstr(&bstrCopy, &bstr);
    Assert.Equal(0, *(int*)&bstrCopy);
  }

  /// <summary>
  /// The examples in PrepareStringBuffer's comment: doubling up to 1024, adding 1024 above it, and
  /// never below the request.
  /// </summary>
  [Theory]
  [InlineData(100, 150, 200)]
  [InlineData(1024, 1025, 2048)]
  [InlineData(2000, 2100, 3024)]
  [InlineData(2000, 5000, 5000)]
  public void PrepareStringBufferGrowsByTheRule(int capacity, int request, int grown)
  {
    ATL.CStringBuffer buffer;
    *(int*)&buffer = Native.CString("abc", capacity, 1);

    Module1.PrepareStringBuffer(&buffer, request);

    Assert.Equal(grown, Native.Header(*(int*)&buffer)->Capacity);
    Assert.Equal(3, Native.Header(*(int*)&buffer)->Length);
    Assert.Equal("abc", Module1.ToManagedString((ATL.UnmanagedStringRef*)&buffer));
  }

  [Fact]
  public void PrepareStringBufferForksSharedDataWithAtLeastItsLength()
  {
    ATL.CStringBuffer buffer, other;
    *(int*)&buffer = *(int*)&other = Native.CString("abcde", 5, 2);

    // The data is shared by two buffers, so even a request of 1 forks it. The new copy takes a
    // capacity equal to its length of 5, and the old data drops to one reference.
    Module1.PrepareStringBuffer(&buffer, 1);

    Assert.NotEqual(*(int*)&other, *(int*)&buffer);
    Assert.Equal(new[] { 5, 5, 1 }, new[] { Native.Header(*(int*)&buffer)->Capacity, Native.Header(*(int*)&buffer)->Length, Native.Header(*(int*)&buffer)->ReferenceCount });
    Assert.Equal("abcde", Module1.ToManagedString((ATL.UnmanagedStringRef*)&buffer));
    Assert.Equal(1, Native.Header(*(int*)&other)->ReferenceCount);
    Assert.Equal("abcde", Module1.ToManagedString((ATL.UnmanagedStringRef*)&other));
  }
}
