/*
 * Represents a multi-dimensional array type. It wraps an inner signature and appends a rank suffix
 * to the inner text. The suffix is built on the first read of Text and reused after that.
 */
using System.Text;

internal sealed class ArrayRankSuffix : WrapperSignature
{
	private int rank;

	private string suffix;

	public int Rank
	{
		get
		{
			return this.rank;
		}
	}

	public override TypeKind Kind
	{
		get
		{
			return TypeKind.RankedArray;
		}
	}

	public override bool IsRanked
	{
		get
		{
			return true;
		}
	}

	public ArrayRankSuffix(TypeSignature inner, int rank)
		: base(inner)
	{
		this.rank = rank;
	}

	public override string Text
	{
		get
		{
			return string.Concat(base.Text, this.GetSuffix());
		}
	}

	private string GetSuffix()
	{
		if (this.suffix == null)
		{
			StringBuilder builder = new StringBuilder();
			// The suffix is a leading piece, then rank - 1 separator pieces, then a trailing
			// piece. Rank 3 appends two separators, and rank 0 or 1 appends none.
			builder.Append(StringDecoder.Decode("", 59083));
			for (int i = 0; i < this.rank; i++)
			{
				if (i < this.rank - 1)
				{
					builder.Append(StringDecoder.Decode("", 61321));
				}
			}
			builder.Append(StringDecoder.Decode("", 61276));
			this.suffix = builder.ToString();
		}
		return this.suffix;
	}
}
