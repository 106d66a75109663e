/*
 * Reads one entry: a skipped byte, a compressed flag, a 16-bit header length, the header, then a
 * 4-byte key that the header is XORed with, byte i against key[i % 4]. The name is read from the
 * decoded header, and all the rest of the stream is inflated or copied into a MemoryStream rewound
 * to 0.
 */
using System.IO;

internal class EntryDecoder
{
	public static MemoryStream ReadEntryStream(Stream stream)
	{
		var streamReader = new BinaryReader(stream);
		streamReader.ReadBoolean();
		bool isCompressed = streamReader.ReadBoolean();
		int headerLength = streamReader.ReadUInt16();
		var header = new byte[headerLength];
		streamReader.Read(header, 0, headerLength);
		var key = new byte[4];
		streamReader.Read(key, 0, 4);
		for (int i = 0; i < headerLength; ++i) {
			header[i] ^= key[i % 4];
		}

		BinaryReader headerReader = new BinaryReader(new MemoryStream(header, false));
		string name = headerReader.ReadString();

		MemoryStream result = new MemoryStream();
		if (isCompressed) {
			DeflateCodec.CopyStream(streamReader.BaseStream, result);
		} 
		else {		
			CopyStream(streamReader.BaseStream, result);
		}
		result.Position = 0;
		return result;
	}

	private static void CopyStream(Stream input, Stream output) {
		byte[] buffer = new byte[4096];
		int read;
		while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
			output.Write(buffer, 0, read);
		}
	}
}
