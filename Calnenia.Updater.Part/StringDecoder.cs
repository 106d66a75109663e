/// <summary>
/// XORs every character of text with the low 16 bits of key through the single XorDecoder instance,
/// so decoding twice with the same key returns the original text.
/// </summary>
internal sealed class StringDecoder
{
  internal static string Decode(string text, int key)
  {
    return XorDecoder.Instance.XorDecode(text, key);
  }
  private sealed class XorDecoder
  {
    public static readonly XorDecoder Instance;
    private XorDecoder()
    {
    }
    public string XorDecode(string text, int key)
    {
      int index = text.Length;
      char[] chars = text.ToCharArray();
      while (--index >= 0)
      {
        chars[index] = (char)(chars[index] ^ key);
      }
      return new string(chars);
    }
    static XorDecoder()
    {
      Instance = new XorDecoder();
    }
  }
}
