namespace BrareVia
{
    /// <summary>
    /// Names for the values of TreeNode.Kind that some parts compare against: 0 is a path tier,
    /// the core "0" among them (the archetype's ability node), 1 a lane node (a milestone on
    /// its path). 2 is an upgrade and 3 the Bifrost Gate.
    /// </summary>
    internal static class NodeKind
    {
        internal const int Ability = 0;
        internal const int Milestone = 1;
    }
}
