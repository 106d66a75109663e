/// <summary>
/// Base for signatures that decorate an inner one. Text, Assembly and DisplayName all come from
/// Inner, and subclasses append their own suffix to Text.
/// </summary>
internal abstract class WrapperSignature : TypeSignature
{
	public TypeSignature Inner { get; set; }

	public override string Text
	{
		get
		{
			return this.Inner?.Text;
		}
	}

	public override bool IsWrapper
	{
		get
		{
			return true;
		}
	}

	public override string DisplayName
	{
		get
		{
			if (this.Assembly == null)
			{
				return this.Text;
			}
			return this.Text + StringDecoder.Decode("", 62565) + this.Assembly.Name;
		}
	}

	public override AssemblyRef Assembly
	{
		get
		{
			return this.Inner?.Assembly;
		}
		set
		{
			// Setting needs a non-null Inner, because the value is stored on Inner.
			this.Inner.Assembly = value;
		}
	}

	internal WrapperSignature(TypeSignature inner)
	{
		this.Inner = inner;
	}
}
