/// <summary>
/// One symbol's code length; ReadDynamicTrees fills Length by symbol index.
/// </summary>
internal struct CodeNode {
    internal int Length;
}
