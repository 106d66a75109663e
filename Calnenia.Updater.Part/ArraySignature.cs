/// <summary>
/// Single-dimension array wrapper whose Text is the inner signature's text plus one fixed suffix,
/// with Kind reported as Array.
/// </summary>
internal sealed class ArraySignature : WrapperSignature
{
	public ArraySignature(TypeSignature inner)
		: base(inner)
	{
	}

	public override TypeKind Kind
	{
		get
		{
			return TypeKind.Array;
		}
	}

	public override bool IsArray
	{
		get
		{
			return true;
		}
	}

	public override string Text
	{
		get
		{
			return string.Concat(base.Text, StringDecoder.Decode("", 59562));
		}
	}
}
