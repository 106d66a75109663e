using System.IO;

internal class EntryDecoder
{
	public static MemoryStream ReadEntryStream(Stream stream)
	{
		var majorReader = new BinaryReader(stream);
		majorReader.ReadBoolean();
		bool isDecompress = majorReader.ReadBoolean();
		int entryDirLen = majorReader.ReadUInt16();
		var buf = new byte[entryDirLen];
		majorReader.Read(buf, 0, entryDirLen);
		var key = new byte[4];
		majorReader.Read(key, 0, 4);
		for (int i = 0; i < entryDirLen; ++i) {
			buf[i] ^= key[i % 4];
		}

		BinaryReader reader = new BinaryReader(new MemoryStream(buf, false));
		string name = reader.ReadString();

		MemoryStream result = new MemoryStream();
		if (isDecompress) {
			DeflateCodec.CopyStream(majorReader.BaseStream, result);
		} 
		else {		
			CopyStream(majorReader.BaseStream, result);
		}
		result.Position = 0;
		return result;
	}

	private static void CopyStream(Stream input, Stream output) {
		byte[] buf = new byte[4096];
		int r;
		while ((r = input.Read(buf, 0, buf.Length)) > 0) {
			output.Write(buf, 0, r);
		}
	}
}
