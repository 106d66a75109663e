/// <summary>
/// A tree node; DecodeSymbol goes Left on bit 0, Right on 1, until IsLeaf.
/// </summary>
internal sealed class HuffmanNode {
    internal bool IsLeaf;
    internal HuffmanNode Left;
    internal HuffmanNode Right;
    internal int Symbol;
}
