/// <summary>
/// Type signature that holds only an integer index. Its Text is empty and its Kind stays Simple.
/// </summary>
internal class ConstantSignature : TypeSignature
{
	public int Index { get; set; }

	public ConstantSignature(int index)
	{
		this.Index = index;
	}

	public override bool IsConstant
	{
		get
		{
			return true;
		}
	}
}
