internal sealed class AssemblyMarker
{
}
