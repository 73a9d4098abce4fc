/*
 * Connects native code to managed objects in a mixed-mode module. It runs startup and
 * per-appdomain shutdown bookkeeping, and it exposes flat static functions that native callers use
 * to drive WPF text objects. Each native wrapper struct keeps a 32-bit GCHandle value in its first
 * field. Each accessor turns that value back into a GCHandle, casts the Target to the expected
 * managed type, and reads or writes one property, with colors crossing as packed 32-bit ARGB
 * integers. Startup raises DomainCount and stores a stage message in a handle slot so that a
 * failure can report where it stopped; unload lowers the count and tears down every domain when it
 * reaches zero.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Prognoz.P5.WPF.Utils.Text;

internal partial class Module1
{
  /// <summary>
  /// Set to 1 by the first OnAppDomainUnload call that passes its check, through
  /// Interlocked.Exchange, so the exit callback runs at most once until ResetExitGuard clears it.
  /// </summary>
  [FixedAddressValueType]
  internal static int AppExitGuard;

  [FixedAddressValueType]
  internal static Runtime2.Progress.State CriticalSectionState;

  [FixedAddressValueType]
  internal static bool ExitPending;

  [FixedAddressValueType]
  internal static Runtime2.Progress.State ExitState;

  /// <summary>
  /// OnAppDomainUnload does nothing while this is zero, and ResetInitCount sets it back to zero.
  /// </summary>
  [FixedAddressValueType]
  internal static int ExitHookCount;

  [FixedAddressValueType]
  internal static Runtime2.Progress.State AppDomainState;

  [FixedAddressValueType]
  internal static Runtime2.Progress.State ModuleState;

  [FixedAddressValueType]
  internal static uint __exit_list_size_app_domain;

  /// <summary>
  /// The exit list pointers are typed void*: Mono cannot lay out a field or local whose type is a
  /// pointer to a function pointer.
  /// </summary>
  [FixedAddressValueType]
  internal unsafe static void* __onexitbegin_app_domain;

  [FixedAddressValueType]
  internal unsafe static void* __onexitend_app_domain;

  [FixedAddressValueType]
  internal unsafe static void* ManagedHandle;

  /// <summary>
  /// Nesting depth of init scopes: EnterInitScope raises it, LeaveInitScope lowers it, and the lock
  /// object is released when it drops back to zero.
  /// </summary>
  [FixedAddressValueType]
  internal static int InitDepth;

  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* _getFiberPtrId();

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern void _amsg_exit(int p0);

  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern void __security_init_cookie();

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern void Sleep(uint p0);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern void ReportFatalError(string p0);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern void FlushNativeState();

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe void DestroyStdObject(std.StdObject* p0);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe void FreeNativeBuffer(void* p0);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe std.exception* ChainException(std.exception* p0, std.exception* p1);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe void ReleaseException(std.exception* p0);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern void terminate();

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe void DeleteCriticalSection(_RTL_CRITICAL_SECTION* p0);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* LockResource(void* p0);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe uint SizeofResource(HINSTANCE__* p0, HRSRC__* p1);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe int InterlockedDecrement(int* p0);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe int InterlockedIncrement(int* p0);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* LoadResource(HINSTANCE__* p0, HRSRC__* p1);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe HRSRC__* FindResourceW(HINSTANCE__* p0, char* p1, char* p2);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe HRSRC__* FindResourceExW(HINSTANCE__* p0, char* p1, char* p2, ushort p3);

  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe HINSTANCE__* GetResourceModule(ATL.CAtlBaseModule* p0, int p1);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe int memmove_s(void* p0, uint p1, void* p2, uint p3);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe char* SysAllocString(char* p0);

  /// <summary>
  /// Writes all four fields and returns the same pointer, so a caller can fill and pass a rectangle
  /// in one expression, as MeasureRenderedText does.
  /// </summary>
  public static unsafe WpfUtils.CRectF* SetRectF(WpfUtils.CRectF* rect, float x, float y, float width, float height)
  {
    rect->X = x;
    rect->Y = y;
    rect->Width = width;
    rect->Height = height;
    return rect;
  }

  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe float GetRectWidth(WpfUtils.CRectF* p0);

  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe float GetRectHeight(WpfUtils.CRectF* p0);

  /// <summary>
  /// Stores the impl pointer as a 32-bit value in the wrapper's first four bytes;
  /// GetFormattedTextImpl reads that same slot back.
  /// </summary>
  public static unsafe WpfUtils.WpfFormattedText* SetFormattedTextImpl(WpfUtils.WpfFormattedText* text, WpfUtils.Impl.WpfFormattedTextImpl* impl)
  {
    *(int*)text = (int)impl;
    return text;
  }

  public static unsafe WpfUtils.Impl.WpfFormattedTextImpl* GetFormattedTextImpl(WpfUtils.WpfFormattedText* text)
  {
    return (WpfUtils.Impl.WpfFormattedTextImpl*)*(int*)text;
  }

  public static unsafe WpfUtils.WpfTextSelection* SetTextSelectionImpl(WpfUtils.WpfTextSelection* selection, WpfUtils.Impl.WpfTextSelectionImpl* impl)
  {
    *(int*)selection = (int)impl;
    return selection;
  }

  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void ReleaseTextSelection(WpfUtils.WpfTextSelection* p0);

  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* CreateTextCallback(WpfUtils.WpfTextCallback* p0, uint p1);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern void DebugBreak();

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern int __CxxQueryExceptionSize();

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe int __CxxDetectRethrow(void* p0);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern int _purecall();

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* AllocateNativeArray(uint p0);

  [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
  public static extern unsafe Gdiplus.Status GdipClonePath(Gdiplus.GpPath* p0, Gdiplus.GpPath** p1);

  /// <summary>
  /// Checks the two native reason values. The result is true when the dllmain reason is
  /// uint.MaxValue, when the vcclrit reason is anything other than uint.MaxValue, or when the
  /// dllmain reason is neither 0 nor 1. Only dllmain reason 0 or 1 together with vcclrit reason
  /// uint.MaxValue yields false.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool IsNativeUnloading()
  {
    if (__native_dllmain_reason == uint.MaxValue ||
        __native_vcclrit_reason != uint.MaxValue ||
        (__native_dllmain_reason != 1u &&
         __native_dllmain_reason != 0u))
    {
      return true;
    }

    return false;
  }

  /// <summary>
  /// Ignores the cookie argument and always returns 0.
  /// </summary>
  internal unsafe static int ReturnZeroCookie(void* cookie)
  {
    GC.KeepAlive(int.MaxValue);
    return 0;
  }

  /// <summary>
  /// Returns true if per-process init is required but not done yet. It also returns true if native
  /// init is required, not done, and the native startup state is still uninitialized. In every
  /// other case it returns false.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool ShouldFinalizeStartup()
  {
    if (NeedsPerProcessInit() && !PerProcessInitialized) return true;
    if (NeedsNativeInit() && !NativeInitialized && (__native_startup_state == __enative_startup_state.__uninitialized)) return true;
    return false;
  }

  internal static void ResetInitCount() { ExitHookCount = 0; }
  internal static void ResetExitGuard() { AppExitGuard = 0; }
  internal static void ClearExitPending() { ExitPending = false; }
  internal static void ResetAppDomainState() { AppDomainState = Runtime2.Progress.State.Unknown; }
  internal static void ResetExitState() { ExitState = Runtime2.Progress.State.Unknown; }
  internal static void ResetModuleState() { ModuleState = Runtime2.Progress.State.Unknown; }
  internal static void ResetCriticalSectionState() { CriticalSectionState = Runtime2.Progress.State.Unknown; }

  /// <summary>
  /// The message is stored in the slot before the default domain is initialized, so if that call
  /// throws, GetErrorMessage on the same slot names this stage.
  /// </summary>
  internal unsafe static void ReportAppDomainLoadFailure(Runtime2.LanguageSupport* t)
  {
    SetErrorMessage((HandleSlot*)t, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
    InitializeDefaultDomain();
  }

  /// <summary>
  /// Same pattern as ReportAppDomainLoadFailure: record the stage message first, then register
  /// OnAppDomainUnload as the unload handler.
  /// </summary>
  [DebuggerStepThrough]
  internal unsafe static void RegisterUnloadEvents(Runtime2.LanguageSupport* t)
  {
    SetErrorMessage((HandleSlot*)t, "The C++ module failed to load during registration for the unload events.\n");
    RegisterUnloadHandler(OnAppDomainUnload);
  }

  internal static void InvokeAppExitCallback()
  {
    _app_exit_callback();
  }

  /// <summary>
  /// Runs the exit callback and clears the init flags. _cexit runs only when the CRT was
  /// initialized, and after it the native startup state goes back to uninitialized, so
  /// ShouldFinalizeStartup can report pending native init again. Always returns 0.
  /// </summary>
  internal unsafe static int ShutdownNativeModule(void* cookie)
  {
    _exit_callback();
    PerProcessInitialized = false;
    if (CrtInitialized)
    {
      _cexit();
      __native_startup_state = __enative_startup_state.__uninitialized;
      CrtInitialized = false;
    }
    NativeInitialized = false;
    return 0;
  }

  /// <summary>
  /// Runs only when ExitHookCount is nonzero and this call is the first to swap AppExitGuard from 0
  /// to 1, so repeated unload events do no further work. The domain that brings DomainCount to zero
  /// also uninitializes all domains, after its own exit callback.
  /// </summary>
  [PrePrepareMethod, ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
  internal static void OnAppDomainUnload(object source, EventArgs arguments)
  {
    if (ExitHookCount != 0 && Interlocked.Exchange(ref AppExitGuard, 1) == 0)
    {
      // The decrement happens before the callback, so the last-domain decision does not depend on
      // what the callback does.
      bool lastDomain = Interlocked.Decrement(ref DomainCount) == 0;
      _app_exit_callback();
      if (lastDomain)
      {
        UninitializeAllDomains();
      }
    }
  }

  /// <summary>
  /// Cleanup after a failed start: it undoes the DomainCount increment and runs the exit callback.
  /// Any exception from that cleanup is reported together with the original exception rather than
  /// replacing it.
  /// </summary>
  [DebuggerStepThrough, ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
  internal unsafe static void ReleaseAfterFailure(Runtime2.LanguageSupport* t, Exception innerException)
  {
    try
    {
      bool lastDomain = Interlocked.Decrement(ref DomainCount) == 0;
      InvokeAppExitCallback();
      if (lastDomain)
      {
        UninitializeAllDomains();
      }
    }
    catch (Exception ex)
    {
      ReportNestedError(innerException, ex);
    }
    catch
    {
      ReportNestedError(innerException, null);
    }
  }

  /// <summary>
  /// Startup entry for one module instance. The stage message is stored in the handle slot first,
  /// so a failure report carries the text that was current when the failure happened. Any exception
  /// is reported as fatal with that message.
  /// </summary>
  [DebuggerStepThrough, ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
  internal unsafe static void StartNativeModule(Runtime2.LanguageSupport* t)
  {
    bool flag = false;
    RuntimeHelpers.PrepareConstrainedRegions();
    try
    {
      SetErrorMessage((HandleSlot*)t, "The C++ module failed to load.\n");
      // The increment and the flag are set inside a finally block of a constrained region, so the
      // pair cannot be split by an asynchronous abort. The flag therefore shows exactly whether
      // DomainCount needs undoing.
      RuntimeHelpers.PrepareConstrainedRegions();
      try
      {
      }
      finally
      {
        Interlocked.Increment(ref DomainCount);
        flag = true;
      }
      InitializeModule(t);
    }
    catch (Exception ex)
    {
      // Only undo the domain count if it was actually incremented; otherwise a failure before the
      // increment would lower the count for a domain that never registered.
      if (flag)
      {
        ReleaseAfterFailure(t, ex);
      }
      ReportFatalErrorWithException(GetErrorMessage((HandleSlot*)t), ex);
    }
    catch
    {
      if (flag)
      {
        ReleaseAfterFailure(t, null);
      }
      ReportFatalErrorWithException(GetErrorMessage((HandleSlot*)t), null);
    }
  }

  internal unsafe static Runtime2.LanguageSupport* AllocateHandleSlot(Runtime2.LanguageSupport* t)
  {
    AllocGcHandle((HandleSlot*)t);
    return t;
  }

  internal unsafe static void ReleaseHandleSlot(Runtime2.LanguageSupport* t)
  {
    FreeGcHandle((HandleSlot*)t);
  }

  /// <summary>
  /// Allocates a normal GCHandle with no target and writes its value as a 32-bit int into the
  /// slot's first field. SetErrorMessage and GetErrorMessage later read the handle from there.
  /// </summary>
  [DebuggerStepThrough]
  internal unsafe static HandleSlot* AllocGcHandle(HandleSlot* t)
  {
    IntPtr ptr = (IntPtr)GCHandle.Alloc(null);
    *(int*)t = (int)ptr.ToPointer();
    return t;
  }

  [DebuggerStepThrough]
  internal unsafe static void FreeGcHandle(HandleSlot* t)
  {
    IntPtr ptr2 = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr2;
    val.Free();
    *(int*)t = 0;
  }

  /// <summary>
  /// Replaces the handle's target with the message string; the handle itself stays the same, so one
  /// allocation serves every stage message.
  /// </summary>
  [DebuggerStepThrough]
  internal unsafe static HandleSlot* SetErrorMessage(HandleSlot* t, string s)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    val.Target = s;
    return t;
  }

  /// <summary>
  /// Returns the string most recently stored by SetErrorMessage, or null if none was stored since
  /// AllocGcHandle.
  /// </summary>
  internal unsafe static string GetErrorMessage(HandleSlot* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    return (string)val.Target;
  }

  /// <summary>
  /// Returns the GCHandle rebuilt from ManagedHandle, boxed, or null when ManagedHandle is null.
  /// </summary>
  [DebuggerStepThrough]
  internal unsafe static ValueType GetManagedHandleValue()
  {
    if (ManagedHandle != null)
    {
      IntPtr ptr = new IntPtr(ManagedHandle);
      return (ValueType)GCHandle.FromIntPtr(ptr);
    }
    return null;
  }

  [DebuggerStepThrough]
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool HasManagedHandle()
  {
    return GetLockObject() != null;
  }

  /// <summary>
  /// The first entry creates a new lock object, clears ManagedHandle and resets the depth to 0.
  /// Every entry, including the first, then raises InitDepth by one, so each call must be matched
  /// by one LeaveInitScope.
  /// </summary>
  [DebuggerStepThrough]
  internal unsafe static void EnterInitScope()
  {
    if (!HasManagedHandle())
    {
      object value = new object();
      ManagedHandle = null;
      SetLockObject(value);
      InitDepth = 0;
    }
    InitDepth++;
  }

  /// <summary>
  /// Locks on the shared lock object only if one exists. The return value tells the caller whether
  /// a matching TryExitLock is owed.
  /// </summary>
  [DebuggerStepThrough]
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool TryEnterLock()
  {
    bool result = false;
    if (HasManagedHandle())
    {
      Monitor.Enter(GetLockObject());
      result = true;
    }
    return result;
  }

  /// <summary>
  /// Counterpart of TryEnterLock; returns false without touching any monitor when no lock object
  /// exists.
  /// </summary>
  [DebuggerStepThrough]
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool TryExitLock()
  {
    bool result = false;
    if (HasManagedHandle())
    {
      Monitor.Exit(GetLockObject());
      result = true;
    }
    return result;
  }

  [DebuggerStepThrough]
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool EnterAndCheckInit()
  {
    EnterInitScope();
    return HasManagedHandle();
  }

  [DebuggerStepThrough]
  internal static void LeaveInitScope()
  {
    InitDepth--;
    if (InitDepth == 0)
    {
      ReleaseLockObject();
    }
  }

  [DebuggerStepThrough]
  internal unsafe static int _initatexit_m()
  {
    int result = 0;
    if (EnterAndCheckInit())
    {
      // Room for 32 entries of one pointer each, matching ExitListSize. The begin pointer is
      // stored encoded, and begin equal to end marks an empty list.
      IntPtr intPtr = Marshal.AllocHGlobal(32 * sizeof(void*));
      OnExitBegin = _encode_pointer(intPtr.ToPointer());
      OnExitEnd = OnExitBegin;
      ExitListSize = 32u;
      result = 1;
    }
    return result;
  }

  [DebuggerStepThrough]
  internal unsafe static int _initatexit_app_domain()
  {
    if (EnterAndCheckInit())
    {
      IntPtr intPtr = Marshal.AllocHGlobal(32 * sizeof(void*));
      __onexitbegin_app_domain = _encode_pointer(intPtr.ToPointer());
      __onexitend_app_domain = __onexitbegin_app_domain;
      __exit_list_size_app_domain = 32u;
    }
    return 1;
  }

  [DebuggerStepThrough]
  internal static ModuleHandle GetThisModuleHandle()
  {
    return typeof(Runtime2.ThisModule).Module.ModuleHandle;
  }

  /// <summary>
  /// Treats the numeric value of the incoming pointer as a metadata token. It resolves that token
  /// to a method in this module and returns the method's native entry point as a function pointer.
  /// </summary>
  [DebuggerStepThrough]
  internal unsafe static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
  {
    ModuleHandle moduleHandle = GetThisModuleHandle();
    RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
    IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
    return (delegate*<void*>)functionPointer.ToPointer();
  }

  /// <summary>
  /// Copies the source BSTR by byte length into a newly allocated BSTR, and a null source gives a
  /// null destination. The destination is written before the check, so on allocation failure it
  /// holds null when the HRESULT is thrown.
  /// </summary>
  [SpecialName]
  internal unsafe static ATL.CComBSTR* AssignBstr(ATL.CComBSTR* t, ATL.CComBSTR* src)
  {
    uint source = (uint)(*(int*)src);
    char* copy = ((source == 0) ? null : SysAllocStringByteLen((sbyte*)source, SysStringByteLen((char*)source)));
    *(int*)t = (int)copy;
    if (*(int*)src != 0 && copy == null)
    {
      ThrowHResult(-2147024882);
    }
    return t;
  }

  /// <summary>
  /// Frees the BSTR whose pointer is stored in the wrapper's first field; the field itself is left
  /// unchanged.
  /// </summary>
  internal unsafe static void FreeBstr(ATL.CComBSTR* t)
  {
    SysFreeString((char*)*(int*)t);
  }

  internal unsafe static void RegisterAtExitHandler()
  {
    _atexit_m(&OnAtExit);
  }

  /// <summary>
  /// Lengths are in UTF-16 characters, and -1 means measure the source up to its terminator.
  /// Example: for "ab", the scan stops two characters in, so nSrcLength becomes 3, counting the
  /// terminator, and memcpy_s is asked to copy 6 bytes into a buffer of nDestLength * 2 bytes.
  /// </summary>
  internal unsafe static void CopyStringSafe(char* pszDest, int nDestLength, char* pszSrc, int nSrcLength)
  {
    if (nSrcLength == -1)
    {
      char* ptr = pszSrc;
      if (*(short*)pszSrc != 0)
      {
        do
        {
          ptr++;
        }
        while (*(short*)ptr != 0);
      }
      nSrcLength = (int)(ptr - pszSrc) + 1;
    }
    int num = memcpy_s(pszDest, (uint)(nDestLength << 1), pszSrc, (uint)(nSrcLength << 1));
    // memcpy_s results 0 and 80 are accepted. Result 12 throws the same HRESULT that
    // ThrowOutOfMemory uses, 22 and 34 throw a second HRESULT, and any other code throws a third.
    switch (num)
    {
      case 0:
      case 80:
        break;
      case 12:
        ThrowHResult(-2147024882);
        break;
      case 22:
      case 34:
        ThrowHResult(-2147024809);
        break;
      default:
        ThrowHResult(-2147467259);
        break;
    }
  }

  /// <summary>
  /// Reads the character pointer from the struct's first field and copies the zero-terminated text
  /// into a new managed string.
  /// </summary>
  internal unsafe static string ToManagedString(ATL.UnmanagedStringRef* unmanagedString)
  {
    return new string((char*)*(int*)unmanagedString);
  }

  /// <summary>
  /// A null pointer yields null instead of an empty string.
  /// </summary>
  internal unsafe static string ToManagedString(char* unmanagedString)
  {
    if (unmanagedString == null)
    {
      return null;
    }
    return new string(unmanagedString);
  }

  internal static void ThrowOutOfMemory()
  {
    ThrowHResult(-2147024882);
  }

  /// <summary>
  /// The buffer header sits 16 bytes before the character data, with a length at offset 4, a
  /// capacity at offset 8 and a count at offset 12. The requested length is first raised to the
  /// current length, so the string never shrinks here.
  /// </summary>
  internal unsafe static void PrepareStringBuffer(ATL.CStringBuffer* t, int nLength)
  {
    int header = *(int*)t - 16;
    int length = *(int*)(header + 4);
    if (length > nLength)
    {
      nLength = length;
    }
    // When the count at offset 12 is above 1, the buffer is forked at the requested length instead
    // of being grown in place.
    if (*(int*)(header + 12) > 1)
    {
      ForkStringBuffer(t, nLength);
      return;
    }
    int capacity = *(int*)(header + 8);
    if (capacity >= nLength)
    {
      return;
    }
    // Growth rule: capacities up to 1024 double, and larger ones grow by 1024, but never below the
    // request. Capacity 100 with request 150 gives 200; capacity 2000 with request 2100 gives
    // 3024; capacity 10 with request 50 first gives 20, which is then raised to 50.
    int newCapacity = capacity;
    if (newCapacity > 1024)
    {
      newCapacity += 1024;
    }
    else
    {
      newCapacity <<= 1;
    }
    if (newCapacity < nLength)
    {
      newCapacity = nLength;
    }

    GrowStringBuffer(t, newCapacity);
  }

  /// <summary>
  /// Creates the library object on first call and caches it in WpfLibInstance. If the constructor
  /// throws, the raw allocation is deleted and the cache stays null. If the allocation itself
  /// returns null, the cache is also null, and the next call tries again.
  /// </summary>
  internal unsafe static WpfUtils.Impl.WpfLibImpl* GetOrCreateWpfLib()
  {
    if (WpfLibInstance == null)
    {
      WpfUtils.Impl.WpfLibImpl* ptr = (WpfUtils.Impl.WpfLibImpl*)AllocateNative(1u);
      WpfUtils.Impl.WpfLibImpl* ptr2 = null;
      bool flag = false;
      try
      {
        ptr2 = ((ptr == null) ? null : ConstructWpfLib(ptr));
        flag = true;
      }
      finally
      {
        if (!flag)
        {
          delete(ptr);
        }
      }
      WpfLibInstance = ptr2;
    }
    return WpfLibInstance;
  }

  /// <summary>
  /// Reports whether the object's first byte is nonzero.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal unsafe static bool IsLibInitialized(WpfUtils.Impl.WpfLibImpl* t)
  {
    return *(sbyte*)t != 0;
  }

  /// <summary>
  /// Every formatted-text accessor below follows the same path: the impl's first field holds a
  /// GCHandle, whose Target is cast to IWpfFormattedText, and one setting on its Format or on the
  /// text itself is read or written.
  /// </summary>
  internal unsafe static WpfUtils.TextHorizontalAlignment GetFormattedTextHorizontalAlignment(WpfUtils.Impl.WpfFormattedTextImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    var format = ((IWpfFormattedText)val.Target).Format;
    return format.HorizontalAlignment;
  }

  internal unsafe static void SetFormattedTextHorizontalAlignment(WpfUtils.Impl.WpfFormattedTextImpl* t, WpfUtils.TextHorizontalAlignment horizontalAlignment)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    var format = ((IWpfFormattedText)val.Target).Format;
    format.HorizontalAlignment = horizontalAlignment;
  }

  internal unsafe static WpfUtils.TextVerticalAlignment GetFormattedTextVerticalAlignment(WpfUtils.Impl.WpfFormattedTextImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    var format = ((IWpfFormattedText)val.Target).Format;
    return format.VerticalAlignment;
  }

  internal unsafe static void SetFormattedTextVerticalAlignment(WpfUtils.Impl.WpfFormattedTextImpl* t, WpfUtils.TextVerticalAlignment verticalAlignment)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    var format = ((IWpfFormattedText)val.Target).Format;
    format.VerticalAlignment = verticalAlignment;
  }

  internal unsafe static void SetFormattedTextWrap(WpfUtils.Impl.WpfFormattedTextImpl* t, WpfUtils.TextWrap textWrap)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    var format = ((IWpfFormattedText)val.Target).Format;
    format.TextWrap = textWrap;
  }

  /// <summary>
  /// Packs the color as ARGB with alpha in the top byte. Example: A=0x80, R=0x10, G=0x20, B=0x30
  /// gives 0x80102030. The matching setter unpacks that back to the same four bytes.
  /// </summary>
  internal unsafe static Gdiplus.Color* GetFormattedTextBackground(WpfUtils.Impl.WpfFormattedTextImpl* t, Gdiplus.Color* result)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    var format = ((IWpfFormattedText)val.Target).Format;
    System.Drawing.Color background = format.Background;
    byte b = background.B;
    byte b2 = background.G;
    byte b3 = background.R;
    *(int*)result = ((background.A << 8 | b3) << 8 | b2) << 8 | b;
    return result;
  }

  internal unsafe static void SetFormattedTextBackground(WpfUtils.Impl.WpfFormattedTextImpl* t, Gdiplus.Color* color)
  {
    // Unpacks ARGB from the top byte down: bits 24 to 31 are alpha, then red, green and blue.
    // 0x80102030 gives A=0x80, R=0x10, G=0x20, B=0x30.
    uint num = (uint)(*(int*)color);
    System.Drawing.Color background = System.Drawing.Color.FromArgb((byte)(num >> 24), (byte)(num >> 16), (byte)(num >> 8), (byte)num);
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    var format = ((IWpfFormattedText)val.Target).Format;
    format.Background = background;
  }

  internal unsafe static double GetFormattedTextFontSize(WpfUtils.Impl.WpfFormattedTextImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    return ((IWpfFormattedText)val.Target).FontSize;
  }

  internal unsafe static void SetFormattedTextFontSize(WpfUtils.Impl.WpfFormattedTextImpl* t, double fontSize)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    ((IWpfFormattedText)val.Target).FontSize = fontSize;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal unsafe static bool GetFormattedTextIsBold(WpfUtils.Impl.WpfFormattedTextImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    var format = ((IWpfFormattedText)val.Target).Format;
    return format.IsBold;
  }

  internal unsafe static void SetFormattedTextIsBold(WpfUtils.Impl.WpfFormattedTextImpl* t, [MarshalAs(UnmanagedType.U1)] bool bold)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    var format = ((IWpfFormattedText)val.Target).Format;
    format.IsBold = bold;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal unsafe static bool GetFormattedTextIsUnderline(WpfUtils.Impl.WpfFormattedTextImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    var format = ((IWpfFormattedText)val.Target).Format;
    return format.IsUnderline;
  }

  internal unsafe static void SetFormattedTextIsUnderline(WpfUtils.Impl.WpfFormattedTextImpl* t, [MarshalAs(UnmanagedType.U1)] bool underline)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    var format = ((IWpfFormattedText)val.Target).Format;
    format.IsUnderline = underline;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal unsafe static bool GetFormattedTextIsStrikethrough(WpfUtils.Impl.WpfFormattedTextImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    var format = ((IWpfFormattedText)val.Target).Format;
    return format.IsStrikethrough;
  }

  internal unsafe static void SetFormattedTextIsStrikethrough(WpfUtils.Impl.WpfFormattedTextImpl* t, [MarshalAs(UnmanagedType.U1)] bool strikethrough)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    var format = ((IWpfFormattedText)val.Target).Format;
    format.IsStrikethrough = strikethrough;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal unsafe static bool GetFormattedTextIsItalic(WpfUtils.Impl.WpfFormattedTextImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    var format = ((IWpfFormattedText)val.Target).Format;
    return format.IsItalic;
  }

  internal unsafe static void SetFormattedTextIsItalic(WpfUtils.Impl.WpfFormattedTextImpl* t, [MarshalAs(UnmanagedType.U1)] bool italic)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    var format = ((IWpfFormattedText)val.Target).Format;
    format.IsItalic = italic;
  }

  internal unsafe static Gdiplus.Color* GetFormattedTextForeground(WpfUtils.Impl.WpfFormattedTextImpl* t, Gdiplus.Color* result)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    var format = ((IWpfFormattedText)val.Target).Format;
    System.Drawing.Color foreground = format.Foreground;
    byte b = foreground.B;
    byte b2 = foreground.G;
    byte b3 = foreground.R;
    *(int*)result = ((foreground.A << 8 | b3) << 8 | b2) << 8 | b;
    return result;
  }

  internal unsafe static void SetFormattedTextForeground(WpfUtils.Impl.WpfFormattedTextImpl* t, Gdiplus.Color* color)
  {
    uint num = (uint)(*(int*)color);
    System.Drawing.Color foreground = System.Drawing.Color.FromArgb((byte)(num >> 24), (byte)(num >> 16), (byte)(num >> 8), (byte)num);
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    var format = ((IWpfFormattedText)val.Target).Format;
    format.Foreground = foreground;
  }

  /// <summary>
  /// Passes the property through to the managed text, which clears it on its inline runs.
  /// </summary>
  internal unsafe static void ClearFormattedTextInlineProperty(WpfUtils.Impl.WpfFormattedTextImpl* t, WpfUtils.WpfFormatProperty property)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    ((IWpfFormattedText)val.Target).ClearInlinesProperty(property);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal unsafe static bool IsFormattedTextPlain(WpfUtils.Impl.WpfFormattedTextImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    return ((IWpfFormattedText)val.Target).IsPlainText;
  }

  internal unsafe static void SetTextRendererMode(WpfUtils.Impl.WpfTextRendererImpl* t, WpfUtils.RenderMode renderMode)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    ((IWpfTextRenderer)val.Target).RenderMode = renderMode;
  }

  /// <summary>
  /// Two lookups are needed: the formatted-text wrapper leads to its impl, whose handle gives the
  /// managed text, and the renderer impl's handle gives the renderer. The measured size is returned
  /// as a rectangle at origin 0,0.
  /// </summary>
  internal unsafe static WpfUtils.CRectF* MeasureRenderedText(WpfUtils.Impl.WpfTextRendererImpl* t, WpfUtils.CRectF* rect, WpfUtils.WpfFormattedText* text)
  {
    WpfUtils.Impl.WpfFormattedTextImpl* t2 = GetFormattedTextImpl(text);
    IntPtr ptr = new IntPtr(*(int*)t2);
    GCHandle val = (GCHandle)ptr;
    IWpfFormattedText target = (IWpfFormattedText)val.Target;
    IntPtr ptr2 = new IntPtr(*(int*)t);
    GCHandle val2 = (GCHandle)ptr2;
    System.Drawing.SizeF val3 = ((IWpfTextRenderer)val2.Target).MeasureText(target);
    SetRectF(rect, 0f, 0f, val3.Width, val3.Height);
    return rect;
  }

  /// <summary>
  /// Selection properties are nullable on the managed side. When no single value applies, this
  /// getter returns 0.0, and the bool getters below return false, so native callers cannot tell
  /// "none" apart from a real 0 or false.
  /// </summary>
  internal unsafe static double GetSelectionFontSize(WpfUtils.Impl.WpfTextSelectionImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    double? fontSize = ((WpfTextSelection)val.Target).FontSize;
    if (fontSize.HasValue)
    {
      IntPtr ptr2 = new IntPtr(*(int*)t);
      GCHandle val2 = (GCHandle)ptr2;
      return ((WpfTextSelection)val2.Target).FontSize.Value;
    }
    return 0.0;
  }

  /// <summary>
  /// The value is always wrapped as a non-null nullable, so these setters apply a value and never
  /// clear one.
  /// </summary>
  internal unsafe static void SetSelectionFontSize(WpfUtils.Impl.WpfTextSelectionImpl* t, double fontSize)
  {
    double? val = fontSize;
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val2 = (GCHandle)ptr;
    ((WpfTextSelection)val2.Target).FontSize = val;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal unsafe static bool GetSelectionIsBold(WpfUtils.Impl.WpfTextSelectionImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    bool? isBold = ((WpfTextSelection)val.Target).IsBold;
    if (isBold.HasValue)
    {
      IntPtr ptr2 = new IntPtr(*(int*)t);
      GCHandle val2 = (GCHandle)ptr2;
      return ((WpfTextSelection)val2.Target).IsBold.Value;
    }
    return false;
  }

  internal unsafe static void SetSelectionIsBold(WpfUtils.Impl.WpfTextSelectionImpl* t, [MarshalAs(UnmanagedType.U1)] bool bold)
  {
    bool? val = bold;
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val2 = (GCHandle)ptr;
    ((WpfTextSelection)val2.Target).IsBold = val;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal unsafe static bool GetSelectionIsUnderline(WpfUtils.Impl.WpfTextSelectionImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    bool? isUnderline = ((WpfTextSelection)val.Target).IsUnderline;
    if (isUnderline.HasValue)
    {
      IntPtr ptr2 = new IntPtr(*(int*)t);
      GCHandle val2 = (GCHandle)ptr2;
      return ((WpfTextSelection)val2.Target).IsUnderline.Value;
    }
    return false;
  }

  internal unsafe static void SetSelectionIsUnderline(WpfUtils.Impl.WpfTextSelectionImpl* t, [MarshalAs(UnmanagedType.U1)] bool underline)
  {
    bool? val = underline;
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val2 = (GCHandle)ptr;
    ((WpfTextSelection)val2.Target).IsUnderline = val;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal unsafe static bool GetSelectionIsItalic(WpfUtils.Impl.WpfTextSelectionImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    bool? isItalic = ((WpfTextSelection)val.Target).IsItalic;
    if (isItalic.HasValue)
    {
      IntPtr ptr2 = new IntPtr(*(int*)t);
      GCHandle val2 = (GCHandle)ptr2;
      return ((WpfTextSelection)val2.Target).IsItalic.Value;
    }
    return false;
  }

  internal unsafe static void SetSelectionIsItalic(WpfUtils.Impl.WpfTextSelectionImpl* t, [MarshalAs(UnmanagedType.U1)] bool italic)
  {
    bool? val = italic;
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val2 = (GCHandle)ptr;
    ((WpfTextSelection)val2.Target).IsItalic = val;
  }

  /// <summary>
  /// A selection with no single background writes 0 into the result, which is also the packed value
  /// of a color with every channel 0. Otherwise the color is packed as ARGB the same way as the
  /// formatted-text getters.
  /// </summary>
  internal unsafe static Gdiplus.Color* GetSelectionBackground(WpfUtils.Impl.WpfTextSelectionImpl* t, Gdiplus.Color* result)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    if (!((WpfTextSelection)val.Target).Background.HasValue)
    {
      *(int*)result = 0;
      return result;
    }
    IntPtr ptr2 = new IntPtr(*(int*)t);
    GCHandle val2 = (GCHandle)ptr2;
    System.Drawing.Color value = ((WpfTextSelection)val2.Target).Background.Value;
    byte b = value.B;
    byte b2 = value.G;
    byte b3 = value.R;
    *(int*)result = ((value.A << 8 | b3) << 8 | b2) << 8 | b;
    return result;
  }

  /// <summary>
  /// Same ARGB unpacking as SetFormattedTextBackground, then stored as a non-null value on the
  /// selection.
  /// </summary>
  internal unsafe static void SetSelectionBackground(WpfUtils.Impl.WpfTextSelectionImpl* t, Gdiplus.Color* color)
  {
    uint num = (uint)(*(int*)color);
    System.Drawing.Color value = System.Drawing.Color.FromArgb((byte)(num >> 24), (byte)(num >> 16), (byte)(num >> 8), (byte)num);
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    ((WpfTextSelection)val.Target).Background = value;
  }

  /// <summary>
  /// Same rule as GetSelectionBackground: no single foreground gives 0, otherwise the color is
  /// packed as ARGB.
  /// </summary>
  internal unsafe static Gdiplus.Color* GetSelectionForeground(WpfUtils.Impl.WpfTextSelectionImpl* t, Gdiplus.Color* result)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    if (!((WpfTextSelection)val.Target).Foreground.HasValue)
    {
      *(int*)result = 0;
      return result;
    }
    IntPtr ptr2 = new IntPtr(*(int*)t);
    GCHandle val2 = (GCHandle)ptr2;
    System.Drawing.Color value = ((WpfTextSelection)val2.Target).Foreground.Value;
    byte b = value.B;
    byte b2 = value.G;
    byte b3 = value.R;
    *(int*)result = ((value.A << 8 | b3) << 8 | b2) << 8 | b;
    return result;
  }

  internal unsafe static void SetSelectionForeground(WpfUtils.Impl.WpfTextSelectionImpl* t, Gdiplus.Color* color)
  {
    uint num = (uint)(*(int*)color);
    System.Drawing.Color value = System.Drawing.Color.FromArgb((byte)(num >> 24), (byte)(num >> 16), (byte)(num >> 8), (byte)num);
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    ((WpfTextSelection)val.Target).Foreground = value;
  }

  /// <summary>
  /// The editor impl keeps its GCHandle at offset 0, the selection wrapper pointer at offset 4, and
  /// the callback pointer at offset 8; the editor accessors below rely on this layout.
  /// </summary>
  internal unsafe static void ActivateEditor(WpfUtils.Impl.WpfSimpleTextEditorImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    ((WpfSimpleTextEditor)val.Target).Activate();
  }

  /// <summary>
  /// Stores only the raw callback pointer at offset 8; nothing is copied or kept alive on the
  /// managed side.
  /// </summary>
  internal unsafe static void SetEditorCallback(WpfUtils.Impl.WpfSimpleTextEditorImpl* t, WpfUtils.WpfSimpleTextEditorCallback* callback)
  {
    *(int*)((byte*)t + 8) = (int)callback;
  }

  internal unsafe static void SetEditorBorderThickness(WpfUtils.Impl.WpfSimpleTextEditorImpl* t, double Value)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    ((WpfSimpleTextEditor)val.Target).BorderThickness = Value;
  }

  internal unsafe static void SetEditorResetParagraphMargin(WpfUtils.Impl.WpfSimpleTextEditorImpl* t, [MarshalAs(UnmanagedType.U1)] bool Value)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    ((WpfSimpleTextEditor)val.Target).ResetParagraphMargin = Value;
  }

  internal unsafe static WpfUtils.TextHorizontalAlignment GetEditorTextAlignment(WpfUtils.Impl.WpfSimpleTextEditorImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    return ((WpfSimpleTextEditor)val.Target).TextAlignment;
  }

  internal unsafe static void SetEditorTextAlignment(WpfUtils.Impl.WpfSimpleTextEditorImpl* t, WpfUtils.TextHorizontalAlignment textAlignment)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    ((WpfSimpleTextEditor)val.Target).TextAlignment = textAlignment;
  }

  internal unsafe static void SetEditorAcceptsKeyboard(WpfUtils.Impl.WpfSimpleTextEditorImpl* t, [MarshalAs(UnmanagedType.U1)] bool Value)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    ((WpfSimpleTextEditor)val.Target).AcceptsKeyboard = Value;
  }

  /// <summary>
  /// Builds a native formatted-text wrapper holding a new impl constructed from the editor's
  /// current Text. If the impl constructor throws, the inner finally deletes the impl allocation
  /// and the outer finally deletes the wrapper, since neither flag was set. If only the impl
  /// allocation returns null, the wrapper is still returned with a null impl pointer.
  /// </summary>
  internal unsafe static WpfUtils.WpfFormattedText* CreateEditorFormattedText(WpfUtils.Impl.WpfSimpleTextEditorImpl* t)
  {
    WpfUtils.WpfFormattedText* ptr = (WpfUtils.WpfFormattedText*)AllocateNative(4u);
    WpfUtils.WpfFormattedText* result = null;
    bool flag = false;
    try
    {
      if (ptr != null)
      {
        WpfUtils.Impl.WpfFormattedTextImpl* ptr2 = (WpfUtils.Impl.WpfFormattedTextImpl*)AllocateNative(4u);
        bool flag2 = false;
        WpfUtils.Impl.WpfFormattedTextImpl* textImpl;
        try
        {
          if (ptr2 != null)
          {
            IntPtr ptr3 = new IntPtr(*(int*)t);
            GCHandle val = (GCHandle)ptr3;
            WpfSimpleTextEditor val2 = (WpfSimpleTextEditor)val.Target;
            textImpl = ConstructFormattedText(ptr2, val2.Text);
            flag2 = true;
          }
          else
          {
            textImpl = null;
            flag2 = true;
          }
        }
        finally
        {
          if (!flag2)
          {
            delete(ptr2);
          }
        }
        result = SetFormattedTextImpl(ptr, textImpl);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        delete(ptr);
      }
    }
    return result;
  }

  /// <summary>
  /// Resolves the managed text through the wrapper and its impl, then assigns it as the editor's
  /// Text, so the editor holds the same managed object that the wrapper refers to.
  /// </summary>
  internal unsafe static void SetEditorText(WpfUtils.Impl.WpfSimpleTextEditorImpl* t, WpfUtils.WpfFormattedText* text)
  {
    WpfUtils.Impl.WpfFormattedTextImpl* t2 = GetFormattedTextImpl(text);
    IntPtr ptr = new IntPtr(*(int*)t2);
    GCHandle val = (GCHandle)ptr;
    IWpfFormattedText text2 = (IWpfFormattedText)val.Target;
    IntPtr ptr2 = new IntPtr(*(int*)t);
    GCHandle val2 = (GCHandle)ptr2;
    ((WpfSimpleTextEditor)val2.Target).Text = text2;
  }

  /// <summary>
  /// Returns the selection wrapper pointer stored at offset 4, without going through the managed
  /// editor.
  /// </summary>
  internal unsafe static WpfUtils.WpfTextSelection* GetEditorSelection(WpfUtils.Impl.WpfSimpleTextEditorImpl* t)
  {
    return (WpfUtils.WpfTextSelection*)*(int*)((byte*)t + 4);
  }

  internal unsafe static void DeleteEditorSelection(WpfUtils.Impl.WpfSimpleTextEditorImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    ((WpfSimpleTextEditor)val.Target).DeleteSelection();
  }

  internal unsafe static void SetEditorLockMouseWheel(WpfUtils.Impl.WpfSimpleTextEditorImpl* t, [MarshalAs(UnmanagedType.U1)] bool Value)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    ((WpfSimpleTextEditor)val.Target).LockMouseWheel = Value;
  }

  /// <summary>
  /// The undo, redo and clipboard functions below each send one application command to the managed
  /// editor, which carries it out.
  /// </summary>
  internal unsafe static void RunEditorUndo(WpfUtils.Impl.WpfSimpleTextEditorImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    ((WpfSimpleTextEditor)val.Target).ExecuteCommand(ApplicationCommand.Undo);
  }

  internal unsafe static void RunEditorRedo(WpfUtils.Impl.WpfSimpleTextEditorImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    ((WpfSimpleTextEditor)val.Target).ExecuteCommand(ApplicationCommand.Redo);
  }

  internal unsafe static void RunEditorCut(WpfUtils.Impl.WpfSimpleTextEditorImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    ((WpfSimpleTextEditor)val.Target).ExecuteCommand(ApplicationCommand.Cut);
  }

  internal unsafe static void RunEditorCopy(WpfUtils.Impl.WpfSimpleTextEditorImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    ((WpfSimpleTextEditor)val.Target).ExecuteCommand(ApplicationCommand.Copy);
  }

  internal unsafe static void RunEditorPaste(WpfUtils.Impl.WpfSimpleTextEditorImpl* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    ((WpfSimpleTextEditor)val.Target).ExecuteCommand(ApplicationCommand.Paste);
  }

  /// <summary>
  /// FreeHandleA through FreeHandleD share one body: free the GCHandle in the slot's first field,
  /// then zero the field so it no longer holds the freed handle's value.
  /// </summary>
  [DebuggerStepThrough]
  internal unsafe static void FreeHandleA(GcHandleSlotA* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    val.Free();
    *(int*)t = 0;
  }

  [DebuggerStepThrough]
  internal unsafe static void FreeHandleB(GcHandleSlotB* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    val.Free();
    *(int*)t = 0;
  }

  [DebuggerStepThrough]
  internal unsafe static void FreeHandleC(GcHandleSlotC* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    val.Free();
    *(int*)t = 0;
  }

  [DebuggerStepThrough]
  internal unsafe static void FreeHandleD(GcHandleSlotD* t)
  {
    IntPtr ptr = new IntPtr(*(int*)t);
    GCHandle val = (GCHandle)ptr;
    val.Free();
    *(int*)t = 0;
  }

  /// <summary>
  /// Throws the same HRESULT as ThrowOutOfMemory.
  /// </summary>
  internal static void ThrowOutOfMemoryUnchecked()
  {
    ThrowHResult(-2147024882);
  }
}
