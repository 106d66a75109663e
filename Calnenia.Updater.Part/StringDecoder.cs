internal sealed class StringDecoder
{
  internal static string Decode(string l, int s)
  {
    return XorDecoder.Instance.XorDecode(l, s);
  }
  private sealed class XorDecoder
  {
    public static readonly XorDecoder Instance;
    private XorDecoder()
    {
    }
    public string XorDecode(string l, int s)
    {
      int num = l.Length;
      char[] array = l.ToCharArray();
      while (--num >= 0)
      {
        array[num] = (char)(array[num] ^ s);
      }
      return new string(array);
    }
    static XorDecoder()
    {
      Instance = new XorDecoder();
    }
  }
}
