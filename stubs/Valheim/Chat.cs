// Stand-in for the game's own assemblies: Chat, the chat window (a Terminal). A sent line is added to the chat buffer (a shout in capitals);
// a line starting with "/" runs as a console command.
using UnityEngine;

public class Chat : Terminal
{
    public static Chat instance;

    public float m_hideDelay = 10f;

    public float m_hideTimer = 10f;

    private bool m_hasFocus;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    private void Update()
    {
        m_hideTimer += Time.deltaTime;
    }

    public bool HasFocus()
    {
        return m_hasFocus;
    }

    public bool IsChatDialogWindowVisible()
    {
        return m_hideTimer < m_hideDelay;
    }

    protected override void InputText()
    {
        string text = m_input != null ? m_input.text : "";
        if (m_input != null)
        {
            m_input.text = "";
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        if (text.StartsWith("/"))
        {
            TryRunCommand(text);
            return;
        }
        SendText(Talker.Type.Normal, text);
    }

    public void SendText(Talker.Type type, string text)
    {
        if (type == Talker.Type.Shout) text = text.ToUpper();
        m_hideTimer = 0f;
        AddString(text);
    }
}
