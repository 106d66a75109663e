/// <summary>
/// Generic type wrapper whose Text is the inner text followed by an argument list that
/// FormatChildList builds from Arguments.
/// </summary>
internal sealed class GenericArgumentsSignature : WrapperSignature
{
	private string argumentText;

	public TypeSignature[] Arguments;

	public override TypeKind Kind
	{
		get
		{
			return TypeKind.Generic;
		}
	}

	public override bool IsGeneric
	{
		get
		{
			return true;
		}
	}

	public bool HasArgumentList
	{
		get
		{
			return this.Arguments != null && this.Arguments.Length != 0;
		}
	}

	public GenericArgumentsSignature(TypeSignature inner)
		: base(inner)
	{
	}

	public override string Text
	{
		get
		{
			return string.Concat(base.Text, this.GetArgumentText());
		}
	}

	private string GetArgumentText()
	{
		if (this.argumentText == null)
		{
			// This text is cached on first read. Null or empty Arguments give an empty suffix, and
			// assigning Arguments afterwards leaves the cached text unchanged.
			this.argumentText = this.HasArgumentList ? this.FormatChildList(this.Arguments) : "";
		}
		return this.argumentText;
	}
}
