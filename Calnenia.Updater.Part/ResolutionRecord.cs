/// <summary>
/// Mutable record of public fields with no behavior; unassigned fields stay zero or null.
/// </summary>
internal class ResolutionRecord
{
	public HandlerKind Entry;

	public int Begin;

	public int Finish;

	public int Depth;

	public int Slot;

	public TypeSignature Target;

	public int Count;
}
