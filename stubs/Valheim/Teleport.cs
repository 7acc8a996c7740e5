// Stand-in for the game's own assemblies: Teleport, a dungeon door that leads to its other side.
using UnityEngine;

public class Teleport : MonoBehaviour, Interactable
{
    public Teleport m_targetPoint;

    public string m_hoverText = "Enter";

    public string GetHoverText()
    {
        return m_hoverText;
    }

    // The player is moved to the other side's point.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null || character == null)
        {
            return false;
        }
        character.transform.position = m_targetPoint.transform.position;
        character.transform.rotation = m_targetPoint.transform.rotation;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    private void OnTriggerEnter(Collider collider)
    {
        Player player = collider != null ? collider.GetComponentInParent<Player>() : null;
        if (player != null && player == Player.m_localPlayer)
        {
            Interact(player, false, false);
        }
    }
}
