// Stand-in for the game's own assemblies: Tameable, a creature that can be tamed.
using UnityEngine;

public class Tameable : MonoBehaviour
{
    private Character m_character;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public void Tame()
    {
        if (m_character != null) m_character.SetTamed(true);
    }
}
