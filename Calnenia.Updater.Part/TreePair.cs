/// <summary>
/// The literal/length tree and distance tree that one Huffman block decodes with.
/// </summary>
internal sealed class TreePair {
    internal HuffmanNode LiteralTree;
    internal HuffmanNode DistanceTree;
}
