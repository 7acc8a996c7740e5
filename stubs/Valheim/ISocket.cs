// Stand-in for the game's own assemblies: ISocket, a connection to a remote machine.
public interface ISocket
{
    string GetHostName();
}
