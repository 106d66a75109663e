using System.Reflection;

/// <summary>
/// Carries the method whose generic arguments TypeResolver reads for named signatures; a null
/// Method makes that throw.
/// </summary>
internal sealed class GenericContext
{
  public MethodBase Method { get; set; }
}
