/// <summary>
/// An empty class; TypeResolver uses typeof(AssemblyMarker).Assembly to find its assembly.
/// </summary>
internal sealed class AssemblyMarker
{
}
