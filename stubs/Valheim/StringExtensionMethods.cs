// Stand-in for the game's own assemblies: StringExtensionMethods, the string hash the game keys prefabs and networked values by.
public static class StringExtensionMethods
{
    // Same string, same number, on every run and machine (FNV-1a over the UTF-16 code units).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619u;
            }
            return (int)hash;
        }
    }
}
