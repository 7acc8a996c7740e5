// Stand-in for the game's own assemblies: MessageHud, the on-screen messages. The last message shown is kept and
// written to standard output.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    public string m_lastMessage = "";

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showAgain = false, bool flash = false)
    {
        m_lastMessage = text ?? "";
        System.Console.WriteLine("[" + type + "] " + m_lastMessage);
    }
}
