// Stand-in for the game's own assemblies: PlayerController, which turns the local player's input into controls.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    private Player m_character;

    public virtual void Awake()
    {
        m_character = GetComponent<Player>();
    }

    public virtual void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer || !TakeInput()) return;
        bool block = ZInput.GetButton("Block");
        // Movement is passed as zero and dodge as false, where the game reads both from input.
        m_character.SetControls(Vector3.zero, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), false, false,
            ZInput.GetButtonDown("Block"), block, ZInput.GetButtonDown("Jump"), ZInput.GetButtonDown("Crouch"), ZInput.GetButton("Run"), false, false);
    }

    public bool TakeInput()
    {
        return !Game.IsPaused() && m_character.TakeInput();
    }
}
