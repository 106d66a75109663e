internal enum HandlerKind
{
}
