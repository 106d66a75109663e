/// <summary>
/// Declares no members, so every value of it is an unnamed integer.
/// </summary>
internal enum HandlerKind
{
}
