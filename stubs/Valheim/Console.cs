// Stand-in for the game's own assemblies: Console, the game's command console (a Terminal). Its lines go to standard output.
using UnityEngine;

public class Console : Terminal
{
    public static Console instance;

    public bool m_visible;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void Print(string text)
    {
        AddString(text);
    }

    protected override void InputText()
    {
        base.InputText();
    }
}
