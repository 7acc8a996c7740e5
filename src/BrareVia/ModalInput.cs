/*
 * Keeps player input away from the game while mod windows are open or a mod text box has focus,
 * and can draw a pointer of its own. ApplyPatches installs Harmony patches on the camera's mouse
 * capture, the player's input and mouse-look methods, the inventory's Hide and the ZInput key and
 * button queries, and each patch asks IsModal or Typing, which gather the open and typing flags of
 * other UI classes. Hook adds a per-frame canvas handler that frees the cursor, moves the drawn
 * pointer and then runs end-of-frame layout steps for other windows. Init has to run before that
 * handler first fires, since SoftwareCursor is read without a null check.
 */
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // While a mod window is open the pointer stays free and the character ignores input. While a mod text box
    // holds the keyboard, the game's key and button queries report nothing and the inventory is not closed.
    internal static class ModalInput
    {
        internal static ConfigEntry<bool> SoftwareCursor;

        /// <summary>
        /// Guards Hook so the handler is added once; a second subscription would run the whole
        /// end-of-frame pass twice per frame.
        /// </summary>
        private static bool _hooked;

        /// <summary>
        /// Root of the drawn pointer, built on first need by BuildCursor and kept across scene
        /// loads; _cursorRt below is its image, moved every frame.
        /// </summary>
        private static GameObject _cursorGo;

        private static RectTransform _cursorRt;

        /// <summary>
        /// A window that should free the pointer and stop the character has to add its flag here.
        /// </summary>
        public static bool IsModal
        {
            get
            {
                return DungeonMapUI.LargeOpen || DungeonChoiceUI.IsOpen || HudLayout.Editing || PortalMenu.IsOpen || ThorTalk.IsOpen || MultiWorldUI.IsOpen || EternalSkillTree.IsOpen || AngelicForgeUI.IsOpen || AngelicSpawnUI.IsOpen || FactionUI.IsOpen || EnvoyUI.IsOpen || BibleReaderUI.IsOpen || PokerUI.IsOpen;
            }
        }

        /// <summary>
        /// Separate from IsModal: typing blocks key queries and the inventory's Hide, while modal
        /// frees the pointer and stops mouse look; TakeInput is blocked by either.
        /// </summary>
        public static bool Typing
        {
            get
            {
                return VaultUI.Typing || PortalMenu.Typing || ThorStoreTabs.Typing || EternalSkillTree.Typing || BibleReaderUI.Typing;
            }
        }

        public static void Init(ConfigFile cfg)
        {
            SoftwareCursor = cfg.Bind("Window", "SoftwareCursor", true, EternalLocalization.ConfigText("Draw the mod's own mouse pointer on top of everything while the Stone of Sveigoir menu is open. Turn off if you see two pointers."));
        }

        public static void ApplyPatches(Harmony h)
        {
            // GetMethod with only a name finds public methods, so the patch methods below must
            // stay public and keep these names.
            HarmonyMethod tail = new HarmonyMethod(typeof(ModalInput).GetMethod("MouseCapturePostfix"));
            System.Reflection.MethodInfo cap = AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture");
            if (cap != null)
            {
                h.SafePatch(cap, null, tail, null, null);
            }
            else
            {
                BrareViaPlugin.Log.LogWarning("ModalInput: GameCamera.UpdateMouseCapture not found; the cursor is kept free by the end-of-frame check only.");
            }

            HarmonyMethod take = new HarmonyMethod(typeof(ModalInput).GetMethod("TakeInputPostfix"));
            System.Reflection.MethodInfo ti = AccessTools.Method(typeof(Player), "TakeInput");
            if (ti != null)
            {
                h.SafePatch(ti, null, take, null, null);
            }
            // PlayerController is found by name at runtime and patched only when its TakeInput
            // returns bool, because the shared postfix writes a bool __result.
            System.Type pc = AccessTools.TypeByName("PlayerController");
            System.Reflection.MethodInfo pti = pc != null ? AccessTools.Method(pc, "TakeInput") : null;
            if (pti != null && pti.ReturnType == typeof(bool))
            {
                h.SafePatch(pti, null, take, null, null);
            }

            System.Reflection.MethodInfo sml = AccessTools.Method(typeof(Player), "SetMouseLook");
            if (sml != null)
            {
                h.SafePatch(sml, new HarmonyMethod(typeof(ModalInput).GetMethod("MouseLookPrefix")), null, null, null);
            }
            else
            {
                BrareViaPlugin.Log.LogWarning("ModalInput: Player.SetMouseLook not found; character look may still move while a modal window is open.");
            }

            System.Reflection.MethodInfo hide = AccessTools.Method(typeof(InventoryGui), "Hide");
            if (hide != null)
            {
                HarmonyMethod keep = new HarmonyMethod(typeof(ModalInput).GetMethod("HidePrefix"));
                // Runs this prefix ahead of other Hide prefixes.
                keep.priority = Priority.First;
                h.SafePatch(hide, keep, null, null, null);
            }

            HarmonyMethod kd = new HarmonyMethod(typeof(ModalInput).GetMethod("KeyPrefix"));
            // Every static bool overload of the six query names gets the same prefix; each patch
            // has its own try so one failing overload does not stop the rest.
            System.Reflection.MethodInfo[] ms = AccessTools.GetDeclaredMethods(typeof(ZInput)).ToArray();
            foreach (System.Reflection.MethodInfo m in ms)
            {
                if (m.IsStatic && m.ReturnType == typeof(bool) && (m.Name == "GetButtonDown" || m.Name == "GetButton" || m.Name == "GetButtonUp" || m.Name == "GetKeyDown" || m.Name == "GetKey" || m.Name == "GetKeyUp"))
                {
                    try { h.SafePatch(m, kd, null, null, null); } catch { }
                }
            }
        }

        public static void Hook()
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            Canvas.willRenderCanvases += OnWillRenderCanvases;
        }

        /// <summary>
        /// Runs after the camera's own capture update, so a lock it sets that frame is undone at
        /// once while a modal window is open.
        /// </summary>
        public static void MouseCapturePostfix()
        {
            if (IsModal)
            {
                FreeCursor();
            }
        }

        /// <summary>
        /// The original still runs; only its answer is replaced with false afterwards.
        /// </summary>
        public static void TakeInputPostfix(ref bool __result)
        {
            if (IsModal || Typing)
            {
                __result = false;
            }
        }

        /// <summary>
        /// Zeroes the look delta and skips the original while modal; otherwise the original runs
        /// unchanged.
        /// </summary>
        public static bool MouseLookPrefix(ref Vector2 mouseLook)
        {
            if (!IsModal)
            {
                return true;
            }
            mouseLook = Vector2.zero;
            return false;
        }

        /// <summary>
        /// Returning false skips InventoryGui.Hide, so the inventory stays open while the player is
        /// typing.
        /// </summary>
        public static bool HidePrefix()
        {
            return !Typing;
        }

        /// <summary>
        /// While typing, every patched query returns false without running the original; otherwise
        /// the original answers.
        /// </summary>
        public static bool KeyPrefix(ref bool __result)
        {
            if (!Typing)
            {
                return true;
            }
            __result = false;
            return false;
        }

        private static void FreeCursor()
        {
            Cursor.lockState = CursorLockMode.None;
            // The system pointer is hidden only when the drawn one replaces it. The Bible reader
            // and poker windows always get the system pointer, matching the condition in
            // OnWillRenderCanvases: with SoftwareCursor on and poker open, visible is true and the
            // drawn pointer is hidden.
            Cursor.visible = !SoftwareCursor.Value || BibleReaderUI.IsOpen || PokerUI.IsOpen;
        }

        private static void OnWillRenderCanvases()
        {
            // Re-subscribing moves this handler to the end of the list, so it runs after handlers added later.
            Canvas.willRenderCanvases -= OnWillRenderCanvases;
            Canvas.willRenderCanvases += OnWillRenderCanvases;

            bool modal = IsModal;
            if (modal)
            {
                FreeCursor();
            }
            UpdateSoftwareCursor(modal && SoftwareCursor.Value && !BibleReaderUI.IsOpen && !PokerUI.IsOpen);

            // Trader and pouch failures are dropped silently, while the three window-fit steps
            // below report to WindowFit.Fail.
            try { Optimizer.Run("end: TraderWindow", () => TraderWindow.Apply()); } catch { }
            try
            {
                // The instance is read once into a local so the lambda uses the value that was
                // null-checked.
                ThunderPouchUI pu = ThunderPouchUI.Instance;
                if (pu != null)
                {
                    Optimizer.Run("end: ThunderPouch", () => pu.Refresh());
                }
            } catch { }

            // Each step has its own guard, so a failure in one does not skip the ones after it.
            try { Optimizer.Run("end: WindowFit", () => WindowFit.Apply()); } catch (System.Exception ex) { WindowFit.Fail(ex); }
            try { Optimizer.Run("end: ChestWindow", () => ChestWindow.Apply()); } catch (System.Exception ex) { WindowFit.Fail(ex); }
            try { Optimizer.Run("end: ChestGrid", () => WindowFit.ApplyChestGrid()); } catch (System.Exception ex) { WindowFit.Fail(ex); }
            try { Optimizer.Run("end: StoneMapCircles", () => StoneMapCircles.Repaint()); } catch { }
            try { Optimizer.Run("end: InventoryLook", () => InventoryLook.EndOfFrame()); } catch { }
            try { Optimizer.Run("end: HudLayout", () => HudLayout.Apply()); } catch { }
            try { Optimizer.Run("end: HotbarPlace", () => HotbarPlace.Apply()); } catch { }
            try { Optimizer.Run("end: EnemyBar", () => EnemyBar.EndOfFrame()); } catch { }
        }

        private static void UpdateSoftwareCursor(bool show)
        {
            if (!show)
            {
                if (_cursorGo != null && _cursorGo.activeSelf)
                {
                    // Hiding only deactivates the object; it is kept and reused the next time it
                    // is shown.
                    _cursorGo.SetActive(false);
                }
                return;
            }
            if (_cursorGo == null)
            {
                BuildCursor();
            }
            // BuildCursor can fail and leave _cursorGo null, so this second check is needed.
            if (_cursorGo == null)
            {
                return;
            }
            if (!_cursorGo.activeSelf)
            {
                _cursorGo.SetActive(true);
            }
            Vector3 m = Input.mousePosition;
            // The pointer canvas is a screen overlay at scale 1 with anchors at the bottom-left
            // corner, so anchoredPosition equals the mouse position in pixels; the top-left pivot
            // puts the sword tip on the hotspot.
            _cursorRt.anchoredPosition = new Vector2(m.x, m.y);
        }

        private static void BuildCursor()
        {
            try
            {
                GameObject go = new GameObject("EndlessCursor");
                Object.DontDestroyOnLoad(go);
                Canvas c = go.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                // The highest canvas sort order, so the pointer is drawn over other overlay
                // canvases.
                c.sortingOrder = 32767;
                CanvasScaler s = go.AddComponent<CanvasScaler>();
                s.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                s.scaleFactor = 1f;

                GameObject img = new GameObject("Pointer", new System.Type[] { typeof(RectTransform), typeof(RawImage) });
                img.transform.SetParent(go.transform, false);
                RawImage ri = img.GetComponent<RawImage>();
                ri.texture = MakeArrow();
                // Lets clicks pass through the pointer to the windows beneath it.
                ri.raycastTarget = false;
                _cursorRt = ri.rectTransform;
                _cursorRt.anchorMin = _cursorRt.anchorMax = Vector2.zero;
                _cursorRt.pivot = new Vector2(0f, 1f);
                _cursorRt.sizeDelta = new Vector2(32f, 32f);

                _cursorGo = go;
            }
            catch (System.Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Could not build the menu pointer: " + e.Message);
                // Turning the option off means UpdateSoftwareCursor is no longer asked to show, so
                // the build is not retried every frame, and FreeCursor shows the system pointer
                // instead.
                SoftwareCursor.Value = false;
            }
        }

        // A small sword drawn from line segments, tip at the top left: a pale blade, a golden guard, a brown grip
        // and a golden pommel, each with a dark outline.
        private static Texture2D MakeArrow()
        {
            Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[32 * 32];
            Vector2 tipV = new Vector2(1.5f, 1.5f);
            Vector2 notchV = new Vector2(17f, 17f);
            Vector2 tailV = new Vector2(27f, 27f);
            // walk is the unit vector along the diagonal from tip to tail, about (0.707, 0.707);
            // side is perpendicular to it, so the guard runs 6.5 pixels to each side of the notch,
            // 13 in all.
            Vector2 walk = (tailV - tipV).normalized;
            Vector2 side = new Vector2(-walk.y, walk.x);
            (Vector2 A, Vector2 B, float R, Color32 C)[] segs = new[]
            {
                (tipV, notchV - walk * 1f, 2.1f, new Color32(225, 230, 240, 255)),
                (notchV - side * 6.5f, notchV + side * 6.5f, 1.8f, new Color32(235, 190, 80, 255)),
                (notchV + walk * 2f, tailV - walk * 2f, 1.9f, new Color32(120, 78, 40, 255)),
                (tailV - walk * 1.2f, tailV, 2.6f, new Color32(235, 190, 80, 255)),
            };
            // Two passes per pixel: any pixel within radius plus 1.2 of any segment becomes
            // outline, then the fill pass overwrites pixels within the radius itself, with later
            // segments winning where they overlap.
            for (int py = 0; py < 32; py++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Distances are measured from the pixel centre, hence the 0.5 offsets.
                    Vector2 q = new Vector2(x + 0.5f, py + 0.5f);
                    Color32 c = new Color32(0, 0, 0, 0);
                    for (int s = 0; s < segs.Length; s++)
                    {
                        if (SegDist(q, segs[s].A, segs[s].B) <= segs[s].R + 1.2f)
                        {
                            c = new Color32(10, 10, 14, 255);
                            break;
                        }
                    }
                    for (int s = 0; s < segs.Length; s++)
                    {
                        if (SegDist(q, segs[s].A, segs[s].B) <= segs[s].R)
                        {
                            c = segs[s].C;
                        }
                    }
                    // Texture rows start at the bottom, so row py is written to row 31 - py; pixel
                    // (1, 1), centre (1.5, 1.5), lies on the blade start and lands in the top row,
                    // putting the tip at the top left.
                    px[(31 - py) * 32 + x] = c;
                }
            }
            t.SetPixels32(px);
            t.Apply(false);
            return t;
        }

        /// <summary>
        /// Projects p onto the segment and clamps the position to 0..1, so points past an end
        /// measure to that end; the Max guards a zero-length segment. For a=(0,0), b=(10,0),
        /// p=(15,3): f clamps 1.5 to 1, the closest point is (10,0) and the distance is about 5.83.
        /// </summary>
        private static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 d = b - a;
            float f = Mathf.Clamp01(Vector2.Dot(p - a, d) / Mathf.Max(0.0001f, d.sqrMagnitude));
            return (p - (a + d * f)).magnitude;
        }
    }
}
