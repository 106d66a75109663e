/// <summary>
/// Type signature built from a text that reports Kind Named and carries a Payload object and an
/// integer Tag.
/// </summary>
internal class NamedSignature : TypeSignature
{
	public object Payload { get; set; }

	public int Tag { get; set; }

	public override TypeKind Kind
	{
		get
		{
			return TypeKind.Named;
		}
	}

	public override bool IsNamed
	{
		get
		{
			return true;
		}
	}

	public NamedSignature(string text)
		: base(text)
	{
	}
}
