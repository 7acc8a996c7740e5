// Stand-in for the game's own assemblies: Console, the game's command console (a Terminal). Its lines go to standard output.
using UnityEngine;

public class Console : Terminal
{
    public static Console instance;

    private static string m_title = "";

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

    // The console window's title and a plain line written to it (standard output here).
    public static string Title
    {
        get { return m_title; }
        set { m_title = value ?? ""; }
    }

    // Standard output, for code in this assembly that names Console expecting System.Console.
    public static System.IO.TextWriter Out
    {
        get { return System.Console.Out; }
    }

    public static void WriteLine(string text)
    {
        System.Console.WriteLine(text);
    }
}
