/*
 * Base type signature holding text, an optional assembly and child signatures. Subclasses override
 * Kind and one Is flag to mark their shape. DisplayName appends the assembly name to the text.
 * FormatChildList joins child display names into one delimited string.
 */
using System.Text;

internal class TypeSignature : SignatureBase
{
	private AssemblyRef assembly;

	private string displayName;

	public TypeSignature[] Children;

	public virtual TypeKind Kind
	{
		get
		{
			return TypeKind.Simple;
		}
	}

	public bool HasChildren
	{
		get
		{
			return this.Children != null && this.Children.Length != 0;
		}
	}

	public virtual bool IsWrapper
	{
		get
		{
			return false;
		}
	}

	public virtual bool IsRanked
	{
		get
		{
			return false;
		}
	}

	public virtual bool IsGeneric
	{
		get
		{
			return false;
		}
	}

	public virtual bool IsPointer
	{
		get
		{
			return false;
		}
	}

	public virtual bool IsNamed
	{
		get
		{
			return false;
		}
	}

	public virtual bool IsArray
	{
		get
		{
			return false;
		}
	}

	public virtual bool IsConstant
	{
		get
		{
			return false;
		}
	}

	public virtual AssemblyRef Assembly
	{
		get
		{
			return this.assembly;
		}
		set
		{
			this.assembly = value;
		}
	}

	public override string Text
	{
		get
		{
			return base.Text;
		}
	}

	public virtual string DisplayName
	{
		get
		{
			// Computed once on first read, so later changes to Text or Assembly leave the cached
			// value as it was.
			if (this.displayName == null)
			{
				if (this.Assembly == null)
				{
					this.displayName = base.Text;
				}
				else
				{
					this.displayName = base.Text + StringDecoder.Decode("", 61270) + this.Assembly.Name;
				}
			}
			return this.displayName;
		}
	}

	public TypeSignature()
	{
	}

	public TypeSignature(string text)
		: base(text)
	{
	}

	protected string FormatChildList(TypeSignature[] children)
	{
		StringBuilder builder = new StringBuilder();
		builder.Append(StringDecoder.Decode("", 59749));
		for (int i = 0; i < children.Length; i++)
		{
			TypeSignature child = children[i];
			// The separator goes only between children, so n children get n - 1 separators.
			if (i > 0)
			{
				builder.Append(StringDecoder.Decode("", 63086));
			}
			// Each child's display name sits between the same two pieces that open and close the
			// whole list. A null child leaves just that empty pair.
			builder.Append(StringDecoder.Decode("", 59749));
			if (child != null)
			{
				builder.Append(child.DisplayName);
			}
			builder.Append(StringDecoder.Decode("", 60051));
		}
		builder.Append(StringDecoder.Decode("", 60051));
		return builder.ToString();
	}
}
