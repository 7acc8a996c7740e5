using UnityEngine;

namespace BrareVia;

// At the very end of every frame, AFTER every other mod's LateUpdate
// (SafeAvatar and Mannequin move and resize HUD elements by hand). DefaultExecutionOrder
// 32000 puts this MonoBehaviour's LateUpdate last among all user scripts.
[DefaultExecutionOrder(32000)]
internal sealed class HudLate : MonoBehaviour
{
    private void LateUpdate()
    {
        // Any exception is dropped, so one failing frame never stops the layout on later frames.
        try { HudLayout.LateApply(); }
        catch { }
    }
}
