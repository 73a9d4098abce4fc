using Xunit;

public class SmokeTests
{
  [Fact]
  public unsafe void ModuleStarted()
  {
    Assert.True(Module1.PerProcessInitialized);
    Assert.Equal(1, Module1.DomainCount);
    var lib = Module1.GetOrCreateWpfLib();
    Assert.True(Module1.IsLibInitialized(lib));
    Assert.True((long)lib < 0x80000000L);
  }
}
