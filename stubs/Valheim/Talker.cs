// Stand-in for the game's own assemblies: Talker, a character's voice in the chat (said, shouted or whispered).
using UnityEngine;

public class Talker : MonoBehaviour
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout
    }
}
