/*
 * Exercises the module's per-domain lifecycle: start-up on first use, exit lists drained by
 * unload, nested init scopes with their lock and handle, method-token resolution and the GCHandle
 * slot freers. Tests that touch global module state run in a fresh AppDomain, so each sees the
 * module start from nothing. Ran is static and therefore separate in each domain; the Recorder is
 * reached by proxy from the test's own domain.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using WpfUtils.Impl;
using Xunit;

public unsafe class ModuleTests
{
  /// <summary>
  /// Lives in the test's domain and is called through a proxy from the domain it made.
  /// </summary>
  public class Recorder : MarshalByRefObject
  {
    public List<string> Names = new List<string>();

    public void Add(string name)
    {
      Names.Add(name);
    }
  }

  private static readonly List<string> Ran = new List<string>();

  /// <summary>
  /// Runs callback in a domain of its own, where the module starts anew, then unloads it.
  /// </summary>
  private static void InOwnDomain(CrossAppDomainDelegate callback, Recorder recorder = null)
  {
    AppDomain domain = AppDomain.CreateDomain("ModuleTests", null, AppDomain.CurrentDomain.SetupInformation);
    domain.SetData("recorder", recorder);
    try
    {
      domain.DoCallBack(callback);
    }
    finally
    {
      AppDomain.Unload(domain);
    }
  }

  private static void First()
  {
    Ran.Add("First" + (Module1.WpfLibInstance != null ? " with library" : ""));
  }

  private static void Second()
  {
    Ran.Add("Second" + (Module1.WpfLibInstance != null ? " with library" : ""));
  }

  private static void Record()
  {
    ((Recorder)AppDomain.CurrentDomain.GetData("recorder")).Add("Record");
  }

  [Fact]
  public void ModuleStartsWhenFirstUsedAndItsUnloadRunsTheExitListsOnce()
  {
    InOwnDomain(() =>
    {
      Assert.Equal(1, Module1.DomainCount);
      Assert.True(Module1.NativeInitialized && Module1.CrtInitialized && Module1.PerProcessInitialized);
      Assert.Equal(__enative_startup_state.__initialized, Module1.__native_startup_state);
      // Both exit lists start with room for 32 entries, and exactly one exit hook is registered at
      // start-up.
      Assert.Equal(new[] { 32u, 32u }, new[] { Module1.ExitListSize, Module1.__exit_list_size_app_domain });
      Assert.Equal(1, Module1.ExitHookCount);
      Module1.GetOrCreateWpfLib();
      Module1._atexit_m(&First);
      Module1._atexit_m(&Second);

      // Calling the unload handler directly drains the exit lists, last registered first. Both
      // functions still see the library, which is cleared only afterwards.
      Module1.OnAppDomainUnload(null, EventArgs.Empty);
      Assert.Equal(new[] { "Second with library", "First with library" }, Ran.ToArray());
      Assert.True(Module1.WpfLibInstance == null);
      Assert.Equal(0, Module1.DomainCount);
      Assert.False(Module1.NativeInitialized || Module1.CrtInitialized || Module1.PerProcessInitialized);
      Assert.Equal(new[] { 0u, 0u }, new[] { Module1.ExitListSize, Module1.__exit_list_size_app_domain });
      Assert.False(Module1.HasManagedHandle());

      // A second unload finds nothing left to run, so Ran keeps its two entries and the count
      // stays at zero.
      Module1.OnAppDomainUnload(null, EventArgs.Empty);
      Assert.Equal(2, Ran.Count);
      Assert.Equal(0, Module1.DomainCount);
    });
  }

  [Fact]
  public void UnloadingTheDomainRunsTheUnloadHandler()
  {
    var recorder = new Recorder();

    // Record is only registered here. It runs when AppDomain.Unload fires the domain's unload
    // handler, and its Add call crosses back to the recorder in this domain.
    InOwnDomain(() => Module1._atexit_m(&Record), recorder);

    Assert.Equal(new[] { "Record" }, recorder.Names.ToArray());
  }

  [Fact]
  public void InitScopesNestAndTheLockNeedsALockObject()
  {
    InOwnDomain(() =>
    {
      // Leaves any scopes still open from start-up so the depth is zero; with no scope there is no
      // lock object, so both lock attempts fail.
      while (Module1.InitDepth > 0)
      {
        Module1.LeaveInitScope();
      }
      Assert.False(Module1.TryEnterLock());
      Assert.False(Module1.TryExitLock());

      Module1.EnterInitScope();
      Module1.EnterInitScope();
      Assert.True(Module1.TryEnterLock());
      Assert.True(Module1.TryExitLock());
      Module1.LeaveInitScope();
      // The handle outlives the inner scope and goes only when the outer one is left.
      Assert.True(Module1.HasManagedHandle());
      Module1.LeaveInitScope();
      Assert.False(Module1.HasManagedHandle());
    });
  }

  [Fact]
  public void AMethodTokenResolvesToAPointerThatCallsTheMethod()
  {
    int token = typeof(Module1).GetMethod("IsLibInitialized", BindingFlags.NonPublic | BindingFlags.Static).MetadataToken;
    // The metadata token is passed in the pointer's place, and the result is a callable function
    // pointer to IsLibInitialized.
    var isLibInitialized = (delegate*<WpfLibImpl*, bool>)Module1.ResolveMethodPointer((delegate*<void*>)token);
    byte on = 1, off = 0;

    // IsLibInitialized reads the first byte of the library object, so a byte of 1 reads as
    // initialised and 0 as not.
    Assert.True(isLibInitialized((WpfLibImpl*)&on));
    Assert.False(isLibInitialized((WpfLibImpl*)&off));
  }

  /// <summary>
  /// NoInlining keeps target in this method's own frame, so once it returns only the GCHandle and
  /// the weak reference point at the object.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private static WeakReference FillSlot(int* slot)
  {
    var target = new object();
    *slot = (int)GCHandle.ToIntPtr(GCHandle.Alloc(target));
    return new WeakReference(target);
  }

  [Fact]
  public void FreeingAHandleSlotFreesTheHandleAndZeroesTheSlot()
  {
    var frees = new Action<IntPtr>[]
    {
      slot => Module1.FreeHandleA((GcHandleSlotA*)slot),
      slot => Module1.FreeHandleB((GcHandleSlotB*)slot),
      slot => Module1.FreeHandleC((GcHandleSlotC*)slot),
      slot => Module1.FreeHandleD((GcHandleSlotD*)slot),
      slot => Module1.FreeGcHandle((HandleSlot*)slot),
    };
    foreach (Action<IntPtr> free in frees)
    {
      // Filled and freed on a thread that then ends, so no stack of a live thread can keep the
      // target alive.
      int slotAfterFree = -1;
      WeakReference target = null;
      var thread = new Thread(() =>
      {
        int slot;
        target = FillSlot(&slot);
        free((IntPtr)(&slot));
        slotAfterFree = slot;
      });
      thread.Start();
      thread.Join();
      // Collecting, waiting for finalizers and collecting again lets the object go once its handle
      // is freed; a handle left allocated would keep IsAlive true.
      GC.Collect();
      GC.WaitForPendingFinalizers();
      GC.Collect();

      Assert.Equal(0, slotAfterFree);
      Assert.False(target.IsAlive);
    }
  }
}
