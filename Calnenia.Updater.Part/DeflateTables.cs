/// <summary>
/// Tables and tree builders shared by InflateStream: FixedTrees serves fixed blocks, DistanceBase
/// and DistanceExtraBits are indexed by decoded distance code, CodeLengthOrder orders code-length
/// code lengths, and the methods are called for dynamic blocks.
/// </summary>
internal static class DeflateTables {
    internal static readonly TreePair FixedTrees;
    internal static readonly int[] DistanceBase;
    internal static readonly int[] DistanceExtraBits;
    internal static readonly int[] CodeLengthOrder;

    internal static TreePair BuildTreePair(CodeNode[] literalNodes, CodeNode[] distanceNodes) {
        return null;
    }

    internal static void GetLengthExtra(int symbol, out int baseLength, out int extraBits) {
        baseLength = 0;
        extraBits = 0;
    }

    internal static CodeNode[] CreateNodes(int[] lengths) {
        return new CodeNode[0];
    }

    internal static HuffmanNode BuildTree(CodeNode[] nodes) {
        return null;
    }

    internal static void AssignCodes(CodeNode[] nodes) {
    }
}
