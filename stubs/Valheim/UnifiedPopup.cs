// Stand-in for the game's own assemblies: UnifiedPopup, the game's one pop-up window (the mod finds it by name and
// dresses it while it shows).
using UnityEngine;

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.gameObject.activeInHierarchy;
    }
}
