namespace Eternal.Logic
{
    /// <summary>Swimming effort level used to scale the oxygen drain.</summary>
    public enum SwimEffort
    {
        /// <summary>
        /// Order matters only for readability; the drain uses each value by name, and anything else
        /// counts as Normal.
        /// </summary>
        Idle,
        Normal,
        Sprint
    }
}
