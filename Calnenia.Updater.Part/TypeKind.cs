/// <summary>
/// Signature kinds; TypeResolver compares Kind only with Type, testing others through flags.
/// </summary>
internal enum TypeKind
{
	Simple,
	Type,
	Named,
	Generic,
	Array,
	RankedArray,
	Pointer
}
