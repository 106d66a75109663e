/// <summary>
/// Signature that carries MethodFlags bits alongside parameter, modifier and element signatures.
/// IsOptional and IsPinned each read or toggle one flag.
/// </summary>
internal class FlaggedSignature : SignatureBase
{
	public MethodFlags Flags;

	public TypeSignature[] Parameters;

	public TypeSignature[] Modifiers;

	public TypeSignature Element;

	public bool IsOptional
	{
		get
		{
			return (this.Flags & MethodFlags.Optional) == MethodFlags.Optional;
		}
		set
		{
			// Setting uses bitwise or and clearing uses and-not, so the other bits in Flags are
			// left unchanged.
			if (value)
			{
				this.Flags |= MethodFlags.Optional;
			}
			else
			{
				this.Flags &= ~MethodFlags.Optional;
			}
		}
	}

	public bool IsPinned
	{
		get
		{
			return (this.Flags & MethodFlags.Pinned) == MethodFlags.Pinned;
		}
		set
		{
			if (value)
			{
				this.Flags |= MethodFlags.Pinned;
			}
			else
			{
				this.Flags &= ~MethodFlags.Pinned;
			}
		}
	}

	public FlaggedSignature(string text)
		: base(text)
	{
	}
}
