/// <summary>
/// Pointer type wrapper whose Text is the inner signature's text plus one fixed suffix, with Kind
/// reported as Pointer.
/// </summary>
internal sealed class PointerSignature : WrapperSignature
{
	public override TypeKind Kind
	{
		get
		{
			return TypeKind.Pointer;
		}
	}

	public override bool IsPointer
	{
		get
		{
			return true;
		}
	}

	public PointerSignature(TypeSignature inner)
		: base(inner)
	{
	}

	public override string Text
	{
		get
		{
			return string.Concat(base.Text, StringDecoder.Decode("", 63154));
		}
	}
}
