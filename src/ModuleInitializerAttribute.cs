namespace System.Runtime.CompilerServices
{
  /// <summary>
  /// The compiler's mark for a method that runs when the module is first used. .NET Framework 4.8
  /// does not declare it, so the module does.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, Inherited = false)]
  internal sealed class ModuleInitializerAttribute : Attribute
  {
  }
}
