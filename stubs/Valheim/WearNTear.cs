// Stand-in for the game's own assemblies: WearNTear, the health and support of a built piece. Wear, weather and
// support are not rebuilt; its health is kept in its networked state.
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    public bool m_autoCreateFragments = true;

    public GameObject[] m_fragmentRoots = new GameObject[0];

    public EffectList m_destroyedEffect = new EffectList();

    public EffectList m_hitEffect = new EffectList();

    private ZNetView m_nview;

    private bool m_haveRoof;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        UpdateWear(Time.deltaTime);
    }

    private void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        UpdateCover(time);
    }

    // A roof is not looked for: every piece counts as covered.
    private void UpdateCover(float dt)
    {
        m_haveRoof = true;
    }
}
