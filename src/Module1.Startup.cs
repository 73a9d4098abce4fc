using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal partial class Module1
{
  /// <summary>
  /// No DllMain runs here, so both reasons keep the value that says none has.
  /// </summary>
  [FixedAddressValueType]
  internal static uint __native_dllmain_reason = uint.MaxValue;

  [FixedAddressValueType]
  internal static uint __native_vcclrit_reason = uint.MaxValue;

  [FixedAddressValueType]
  internal static __enative_startup_state __native_startup_state;

  [FixedAddressValueType]
  internal static bool NativeInitialized;

  [FixedAddressValueType]
  internal static bool CrtInitialized;

  [FixedAddressValueType]
  internal static bool PerProcessInitialized;

  [FixedAddressValueType]
  internal static int DomainCount;

  /// <summary>
  /// The per-process exit list: begin and end are stored encoded, and ExitListSize counts the
  /// entries it has room for. A size of 0 means there is no list.
  /// </summary>
  [FixedAddressValueType]
  internal unsafe static void* OnExitBegin;

  [FixedAddressValueType]
  internal unsafe static void* OnExitEnd;

  [FixedAddressValueType]
  internal static uint ExitListSize;

  /// <summary>
  /// The module's start, as a mixed module's constructor does it: the failure text of each stage is
  /// kept in a handle slot on the stack while the start runs.
  /// </summary>
  [ModuleInitializer]
  internal unsafe static void StartModule()
  {
    Runtime2.LanguageSupport languageSupport;
    AllocateHandleSlot(&languageSupport);
    try
    {
      StartNativeModule(&languageSupport);
    }
    finally
    {
      ReleaseHandleSlot(&languageSupport);
    }
  }

  /// <summary>
  /// The stages StartNativeModule runs once this domain is counted: the default domain, native
  /// start-up, per process and per domain, then the unload events. Each stage stores its failure
  /// text first, and its state field reads Started while it runs and Completed after.
  /// </summary>
  internal unsafe static void InitializeModule(Runtime2.LanguageSupport* t)
  {
    if (ShouldFinalizeStartup())
    {
      ReportAppDomainLoadFailure(t);
    }

    CriticalSectionState = Runtime2.Progress.State.Started;
    SetErrorMessage((HandleSlot*)t, "The C++ module failed to load during native initialization.\n");
    if (NeedsNativeInit() && !NativeInitialized && __native_startup_state == __enative_startup_state.__uninitialized)
    {
      __native_startup_state = __enative_startup_state.__initializing;
      CrtInitialized = true;
      __native_startup_state = __enative_startup_state.__initialized;
      NativeInitialized = true;
    }
    CriticalSectionState = Runtime2.Progress.State.Completed;

    ModuleState = Runtime2.Progress.State.Started;
    SetErrorMessage((HandleSlot*)t, "The C++ module failed to load during process initialization.\n");
    if (NeedsPerProcessInit() && !PerProcessInitialized)
    {
      PerProcessInitialized = _initatexit_m() != 0;
    }
    ModuleState = Runtime2.Progress.State.Completed;

    AppDomainState = Runtime2.Progress.State.Started;
    SetErrorMessage((HandleSlot*)t, "The C++ module failed to load during appdomain initialization.\n");
    _initatexit_app_domain();
    RegisterAtExitHandler();
    AppDomainState = Runtime2.Progress.State.Completed;

    ExitState = Runtime2.Progress.State.Started;
    ExitHookCount = 1;
    RegisterUnloadEvents(t);
    ExitState = Runtime2.Progress.State.Completed;
  }

  /// <summary>
  /// With no DllMain, the managed start does the per-process and native work itself.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool NeedsPerProcessInit()
  {
    return __native_dllmain_reason == uint.MaxValue;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool NeedsNativeInit()
  {
    return __native_dllmain_reason == uint.MaxValue;
  }

  /// <summary>
  /// Runs ReturnZeroCookie in the default domain. Mono keeps one default domain and no call into it
  /// from another, so the call is made here.
  /// </summary>
  internal unsafe static void InitializeDefaultDomain()
  {
    ReturnZeroCookie(null);
  }

  internal unsafe static void UninitializeAllDomains()
  {
    if (PerProcessInitialized || NativeInitialized)
    {
      ShutdownNativeModule(null);
    }
  }

  internal unsafe static void _app_exit_callback()
  {
    RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
  }

  internal unsafe static void _exit_callback()
  {
    RunExitList(ref OnExitBegin, ref OnExitEnd, ref ExitListSize);
  }

  /// <summary>
  /// Runs an exit list's entries newest first. Each entry is overwritten with the encoded null
  /// before it runs, so none runs twice. The list is then freed, and the init scope that
  /// _initatexit_m or _initatexit_app_domain entered for it is left.
  /// </summary>
  private unsafe static void RunExitList(ref void* begin, ref void* end, ref uint size)
  {
    if (size == 0)
    {
      return;
    }
    void* encodedNull = _encoded_null();
    void** first = (void**)_decode_pointer(begin);
    for (void** entry = (void**)_decode_pointer(end) - 1; entry >= first; entry--)
    {
      void* encoded = *entry;
      if (encoded != encodedNull)
      {
        *entry = encodedNull;
        ((delegate*<void>)_decode_pointer(encoded))();
      }
    }
    Marshal.FreeHGlobal((IntPtr)first);
    begin = null;
    end = null;
    size = 0;
    LeaveInitScope();
  }

  /// <summary>
  /// Adds an encoded entry to the per-process exit list under the init lock, doubling a full list.
  /// Returns 0, or -1 when there is no list.
  /// </summary>
  internal unsafe static int _atexit_m(delegate*<void> func)
  {
    bool locked = TryEnterLock();
    try
    {
      if (ExitListSize == 0)
      {
        return -1;
      }
      void** begin = (void**)_decode_pointer(OnExitBegin);
      void** end = (void**)_decode_pointer(OnExitEnd);
      uint count = (uint)(end - begin);
      if (count == ExitListSize)
      {
        begin = (void**)Marshal.ReAllocHGlobal((IntPtr)begin, (IntPtr)(2 * count * sizeof(void*))).ToPointer();
        end = begin + count;
        ExitListSize = 2 * count;
        OnExitBegin = _encode_pointer(begin);
      }
      *end = _encode_pointer((void*)func);
      OnExitEnd = _encode_pointer(end + 1);
      return 0;
    }
    finally
    {
      if (locked)
      {
        TryExitLock();
      }
    }
  }

  internal static object GetLockObject()
  {
    ValueType handle = GetManagedHandleValue();
    return (handle == null) ? null : ((GCHandle)handle).Target;
  }

  internal unsafe static void SetLockObject(object value)
  {
    ManagedHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
  }

  internal unsafe static void ReleaseLockObject()
  {
    ValueType handle = GetManagedHandleValue();
    if (handle != null)
    {
      ((GCHandle)handle).Free();
      ManagedHandle = null;
    }
  }

  internal static void ThrowHResult(int hr)
  {
    throw Marshal.GetExceptionForHR(hr);
  }
}
