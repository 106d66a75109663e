/// <summary>
/// Record of a labeled byte payload with a locale, a dirty flag and a mark byte.
/// </summary>
internal class SerializedRecord
{
	public string Label { get; set; }

	public byte[] Data { get; set; }

	public bool IsDirty { get; set; }

	public bool IsTagged
	{
		get
		{
			// Any nonzero Mark counts as tagged.
			return this.Mark != 0;
		}
	}

	public string Locale { get; set; }

	public byte Mark { get; set; }
}
