/// <summary>
/// Base that holds a signature's text, a child link and a packed integer split into a category and
/// an ordinal.
/// </summary>
internal class SignatureBase
{
	private string text;

	public TypeSignature Child;

	public int Packed { get; set; }

	public int Category
	{
		get
		{
			// Packed 0x03000010 gives Category 3 and Ordinal 16. The shift is signed, so a
			// negative Packed yields a negative Category.
			return this.Packed >> 24;
		}
	}

	public int Ordinal
	{
		get
		{
			return this.Packed & 0xFFFFFF;
		}
	}

	public virtual string Text
	{
		get
		{
			return this.text;
		}
		set
		{
			this.text = value;
		}
	}

	public SignatureBase()
	{
		this.text = "";
	}

	public SignatureBase(string text)
	{
		this.text = text;
	}
}
