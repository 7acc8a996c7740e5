// Stand-in for the game's own assemblies: LiquidType, the liquids a thing can float or swim in.
public enum LiquidType
{
    Water
}
