// Stand-in for the game's own assemblies: ZDOVars, the hashed names of values kept on networked objects.
public static class ZDOVars
{
    public static int s_fuel = "fuel".GetStableHashCode();
    public static int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static int s_debugFly = "DebugFly".GetStableHashCode();
    public static int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
}
