// Stand-in for the game's own assemblies: ZRoutedRpc (skeleton).
public class ZRoutedRpc
{
}
