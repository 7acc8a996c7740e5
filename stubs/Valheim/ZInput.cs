// Stand-in for the game's own assemblies: ZInput, named buttons bound to keys, read from the engine's input.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    // A name with no key bound is never held.
    private static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "Jump", KeyCode.Space },
        { "Crouch", KeyCode.LeftControl },
        { "Run", KeyCode.LeftShift },
        { "Use", KeyCode.E },
        { "Attack", KeyCode.Mouse0 },
        { "Block", KeyCode.Mouse1 }
    };

    private static KeyCode Key(string name)
    {
        KeyCode key;
        return m_buttons.TryGetValue(name, out key) ? key : KeyCode.None;
    }

    public static bool GetButton(string name)
    {
        KeyCode key = Key(name);
        return key != KeyCode.None && Input.GetKey(key);
    }

    public static bool GetButtonDown(string name)
    {
        KeyCode key = Key(name);
        return key != KeyCode.None && Input.GetKeyDown(key);
    }

    public static bool GetButtonUp(string name)
    {
        KeyCode key = Key(name);
        return key != KeyCode.None && Input.GetKeyUp(key);
    }

    public static float GetMouseScrollWheel()
    {
        return Input.mouseScrollDelta.y;
    }
}
