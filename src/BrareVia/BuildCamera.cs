/*
 * Runs a free-flying build camera for the local player. Apply binds the settings, caches reflected
 * game members and installs the Harmony hooks, and Tick does the per-frame work. While Flying is
 * set, Tick updates the shared _pos, _vel, _yaw and _pitch from keys and mouse, and the hooks read
 * that state to pose the game camera, block character input, aim placement from the camera, and
 * move the demister and network reference position there. Leaving flight goes through Stop, which
 * hands the reference position, eye and camera back to the character; a hit recorded by
 * DamagePostfix becomes a stop on the next Tick.
 */
namespace BrareVia
{
    using BepInEx.Configuration;
    using HarmonyLib;
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using UnityEngine;

    /// <summary>
    /// 自由视角建造。拿着搭建工具按下切换键，相机自由飞行：鼠标看向、WASD 平移、升/降键上下。
    /// 玩家原地不动，放置在相机看向处(取自 lookDir)。
    /// 相机可设 StayAboveGround 不入地，但不做碰撞检测。再按一次回到角色身上。
    ///
    /// 与另一个自由视角 Mod (EndosBuildCamera) 的关系：Auto 时装了它就让路。
    /// </summary>
    internal static class BuildCamera
    {
        #region 设置(Auto = 装了另一个 Mod 就让路，On/Off 永远自己算)
        /// <summary>
        /// Plugin GUID looked up in the BepInEx chainloader; in Auto mode its presence switches
        /// this camera off.
        /// </summary>
        internal const string OriginalGuid = "EndosBuildCamera";
        internal static ConfigEntry<AutoMode> Mode;      // Auto | On | Off
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<KeyCode> UpKey;      // 升（默认空格）
        internal static ConfigEntry<KeyCode> DownKey;    // 降
        internal static ConfigEntry<KeyCode> LightKey;   // 开关灯笼（默认 L）
        internal static ConfigEntry<float> MoveSpeed;    // 巡航米/秒
        internal static ConfigEntry<float> FastMultiplier;   // 按 Shift 倍数
        internal static ConfigEntry<float> SlowMultiplier;   // 按 Left Alt 倍数（精细摆放）
        internal static ConfigEntry<float> Smoothing;        // 平滑系数 1/s，越大越跟手；0 = 直接跟手
        internal static ConfigEntry<float> MaxDistance;      // 相机离角色最远米数（0 = 不限）
        internal static ConfigEntry<float> Reach;        // 放置距离(米)
        internal static ConfigEntry<float> PickupRange;  // 相机附近此范围内的搭建材料自动捡
        internal static ConfigEntry<float> LightIntensity; // 灯笼亮度
        internal static ConfigEntry<float> LightRange;   // 灯笼光照范围(米)
        internal static ConfigEntry<float> MouseSensitivity; // 鼠标视角速度
        internal static ConfigEntry<bool> StayAboveGround;
        internal static ConfigEntry<bool> Pickup;        // 自动捡建材
        internal static ConfigEntry<bool> CameraLight;   // 相机附带灯笼
        internal static ConfigEntry<bool> Demister;      // 恋火薄雾随相机同步
        internal static ConfigEntry<bool> InvertMouseY;  // 鼠标上下反转
        internal static ConfigEntry<bool> ShowHints;     // 开启时是否显示按键说明
        #endregion

        // 运行状态
        internal static bool Flying;                 // 正在飞行
        /// <summary>
        /// World position integrated by Move each frame; CameraPrefix, PlacementPrefix,
        /// UpdateLight, Collect, DemisterPostfix and AreaPrefix all read it while flying.
        /// </summary>
        static Vector3 _pos;                 // 当前相机世界坐标
        static Vector3 _vel;                 // 当前平滑速度（世界）
        /// <summary>
        /// Only meaningful while _eyeSaved is true: Start sets both, LateUpdatePostfix reapplies
        /// this value each frame, and Stop restores it once and clears the flag.
        /// </summary>
        static Vector3 _eyeLocal;            // 进入飞行前保存的 m_eye 局部值
        /// <summary>
        /// _pitch is kept in the range -85 to 85 by Move; Rot builds the view rotation from both
        /// with no roll.
        /// </summary>
        static float _yaw, _pitch;          // 角度（度）
        static bool _eyeSaved;
        // 灯笼
        static bool _lightOn;
        static GameObject _light;
        /// <summary>
        /// Time.time before which Tick skips Collect.
        /// </summary>
        static float _nextPickup;
        // 缓存的反射成员(在 Apply 里取一次)
        static FieldInfo _rightItem;
        static FieldInfo _tmpPos;
        static FieldInfo _tmpRot;
        static FieldInfo _dropInstances;
        static MethodInfo _setRef;
        /// <summary>
        /// Null until OriginalThere first runs, then holds the cached lookup result.
        /// </summary>
        static bool? _otherThere;
        static HashSet<string> _buildMats;
        /// <summary>
        /// The ObjectDB instance that _buildMats was built from; a different instance forces a
        /// rebuild.
        /// </summary>
        static ObjectDB _matsFor;

        public static void Apply(Harmony h)
        {
            var z = BrareViaPlugin.Instance.Config;
            // Every setting is bound under the BuildCamera section; the entries are read live
            // through .Value, so edits take effect without re-binding.
            Mode = z.Bind("BuildCamera", "Mode", AutoMode.Auto, EternalLocalization.ConfigText(
                "Free-flying build camera (hold a building tool and press the key). Auto: on, unless another build camera mod is installed."));
            ToggleKey = z.Bind("BuildCamera", "ToggleKey", KeyCode.B, EternalLocalization.ConfigText(
                "Starts / ends the build camera while you hold the hammer, hoe or cultivator (B; while you hold a building tool B is the camera's, otherwise the Valkyrie Stone's soul key)."));
            // A stored N is rewritten to B on every Apply, so the toggle key can never stay on N.
            if (ToggleKey.Value == KeyCode.N)
                ToggleKey.Value = KeyCode.B;
            UpKey = z.Bind("BuildCamera", "UpKey", KeyCode.Space, EternalLocalization.ConfigText("Fly up."));
            DownKey = z.Bind("BuildCamera", "DownKey", KeyCode.C, EternalLocalization.ConfigText("Fly down."));
            MoveSpeed = z.Bind("BuildCamera", "Speed", 8f, EternalLocalization.ConfigText("Flying speed in metres per second."));
            FastMultiplier = z.Bind("BuildCamera", "FastMultiplier", 3f, EternalLocalization.ConfigText("Holding Shift: this many times faster."));
            SlowMultiplier = z.Bind("BuildCamera", "SlowMultiplier", 0.3f, EternalLocalization.ConfigText("Holding Left Alt: this fraction of the speed, for fine placing."));
            Smoothing = z.Bind("BuildCamera", "Smoothing", 8f, EternalLocalization.ConfigText("How quickly the camera speeds up and slows down (higher = snappier; 0 = instant)."));
            StayAboveGround = z.Bind("BuildCamera", "StayAboveGround", true, EternalLocalization.ConfigText("The camera cannot go under the ground."));
            MaxDistance = z.Bind("BuildCamera", "MaxDistance", 60f, EternalLocalization.ConfigText("How far (metres) the camera may fly from your character. 0 = no limit (the world near you may unload)."));
            Reach = z.Bind("BuildCamera", "Reach", 50f, EternalLocalization.ConfigText("How far from the camera you can place pieces (metres)."));
            Pickup = z.Bind("BuildCamera", "Pickup", true, EternalLocalization.ConfigText("Building materials near the camera are picked up for you."));
            PickupRange = z.Bind("BuildCamera", "PickupRange", 6f, EternalLocalization.ConfigText("How near the camera (metres) building materials are picked up."));
            CameraLight = z.Bind("BuildCamera", "Light", true, EternalLocalization.ConfigText("A soft lantern around the camera (LightKey switches it while flying)."));
            LightKey = z.Bind("BuildCamera", "LightKey", KeyCode.L, EternalLocalization.ConfigText("Switches the lantern while flying."));
            LightIntensity = z.Bind("BuildCamera", "LightIntensity", 1.2f, EternalLocalization.ConfigText("Lantern brightness."));
            LightRange = z.Bind("BuildCamera", "LightRange", 30f, EternalLocalization.ConfigText("How far the lantern lights (metres)."));
            Demister = z.Bind("BuildCamera", "Demister", true, EternalLocalization.ConfigText("Your Wisplight's mist clearing follows the camera."));
            InvertMouseY = z.Bind("BuildCamera", "InvertMouseY", false, EternalLocalization.ConfigText("Invert up / down mouse look while flying."));
            MouseSensitivity = z.Bind("BuildCamera", "MouseSensitivity", 1f, EternalLocalization.ConfigText("Mouse look sensitivity while flying."));
            ShowHints = z.Bind("BuildCamera", "ShowHints", true, EternalLocalization.ConfigText("Show the keys when the camera starts."));

            // Reflected once here; each later use checks for null, so a member missing from the
            // game disables only the feature that needs it.
            _rightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
            _tmpPos = AccessTools.Field(typeof(GameCamera), "m_tmpPos");
            _tmpRot = AccessTools.Field(typeof(GameCamera), "m_tmpRot");
            _dropInstances = AccessTools.Field(typeof(ItemDrop), "s_instances");
            _setRef = AccessTools.Method(typeof(ZNet), nameof(ZNet.SetReferencePosition), new[] { typeof(Vector3) });

            // Looks up the target by name and, if it is absent, logs a warning and skips that one
            // hook rather than failing the whole Apply.
            void Patch(Type t, string name, string prefix = null, string postfix = null)
            {
                MethodInfo m = AccessTools.Method(t, name);
                if (m == null)
                {
                    BrareViaPlugin.Log.LogWarning("BuildCamera: " + t.Name + "." + name + " not found.");
                    return;
                }
                HarmonyExtensions.SafePatch(h, m,
                    prefix != null ? new HarmonyMethod(typeof(BuildCamera), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(BuildCamera), postfix) : null,
                    null, null);
            }

            // Each name passed as prefix or postfix must match a private static method of this
            // class.
            Patch(typeof(GameCamera), "UpdateCamera", "CameraPrefix");
            Patch(typeof(PlayerController), "TakeInput", "TakeInputPrefix");
            Patch(typeof(Player), "UpdatePlacement", "PlacementPrefix");
            Patch(typeof(Player), "LateUpdate", null, "LateUpdatePostfix");
            Patch(typeof(SE_Stats), "UpdateStatusEffect", null, "DemisterPostfix");
            Patch(typeof(ZNetScene), "Update", "AreaPrefix");
            Patch(typeof(ZoneSystem), "Update", "AreaPrefix");
            Patch(typeof(Character), "Damage", null, "DamagePostfix");
        }

        /// <summary>
        /// Checked lazily because the chainloader's plugin list is only complete after plugins have
        /// loaded; the result is cached for the session.
        /// </summary>
        internal static bool OriginalThere
        {
            get
            {
                if (!_otherThere.HasValue)
                    _otherThere = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(OriginalGuid);
                return _otherThere.Value;
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is On, or Auto with the other plugin absent;
        /// Off is always false.
        /// </summary>
        internal static bool Active =>
            Mode.Value == AutoMode.On || Mode.Value == AutoMode.Auto && !OriginalThere;

        /// <summary>
        /// Text for showing the mode, e.g. "On", or for Auto either "Auto (on)" or "Auto (other
        /// mod)".
        /// </summary>
        internal static string Shown
        {
            get
            {
                if (Mode.Value != AutoMode.Auto)
                    return Mode.Value.ToString();
                return Active ? "Auto (on)" : "Auto (other mod)";
            }
        }

        /// <summary>
        /// Any right-hand item whose shared data has a build piece table counts as a building tool;
        /// no item, or a missing reflected field, gives false.
        /// </summary>
        internal static bool HoldingBuildTool(Player p)
        {
            if (p == null || _rightItem == null)
                return false;
            return (_rightItem.GetValue(p) as ItemDrop.ItemData)?.m_shared?.m_buildPieces != null;
        }

        /// <summary>
        /// True when the toggle key would be consumed here: camera active, key matches, and the
        /// player is flying or holding a building tool. Any exception, such as settings not yet
        /// bound, yields false.
        /// </summary>
        internal static bool OwnsKey(KeyCode k)
        {
            try
            {
                return Active && k == ToggleKey.Value && (Flying || HoldingBuildTool(Player.m_localPlayer));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Per-frame driver. Order matters: the forced-exit checks run first, then the toggle key,
        /// then light, movement and pickup only while still flying.
        /// </summary>
        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                // With no local player, flight ends without Stop, since there is no character to
                // hand the eye and reference back to; only the lantern is removed.
                if (Flying)
                {
                    Flying = false;
                    UpdateLight();
                }
                return;
            }
            try
            {
                bool holding = HoldingBuildTool(p);
                // Flight ends when the tool is put away, the mode turns off, the player dies, the
                // map opens or a hit was recorded since the last tick.
                if (Flying && (!holding || !Active || p.IsDead() || Minimap.IsOpen() || _hurtAt > 0f))
                {
                    string why = _hurtAt > 0f ? " (you were hit)" : "";
                    _hurtAt = -1f;
                    Stop(p);
                    p.Message(MessageHud.MessageType.TopLeft, "Build camera off" + why);
                    return;
                }
                // Clears any hit time left over so a stale value cannot end a later flight.
                _hurtAt = -1f;
                // The same key starts and stops; it is ignored while a text field has focus.
                if (Active && holding && !Typing() && Input.GetKeyDown(ToggleKey.Value))
                {
                    if (!Flying)
                        Start(p);
                    else
                    {
                        Stop(p);
                        p.Message(MessageHud.MessageType.TopLeft, "Build camera off");
                    }
                }
                // While typing, the camera holds still and the lantern does not follow.
                if (!Flying || Typing())
                    return;
                if (Input.GetKeyDown(LightKey.Value))
                {
                    _lightOn = !_lightOn;
                    UpdateLight();
                }
                Move(p);
                UpdateLight();
                if (Pickup.Value && Time.time >= _nextPickup)
                {
                    // The interval comes from Jit.Of(0.5f), so Collect does not run every frame.
                    _nextPickup = Time.time + Jit.Of(0.5f);
                    Collect(p);
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("BuildCamera: " + e.Message);
            }
        }

        /// <summary>
        /// True when chat, the console, a text input or ModalInput is taking keystrokes, so flight
        /// keys must not act.
        /// </summary>
        private static bool Typing()
        {
            if (Chat.instance != null && Chat.instance.HasFocus())
                return true;
            return global::Console.IsVisible() || TextInput.IsVisible() || ModalInput.Typing;
        }

        /// <summary>
        /// Starts from the game camera's current pose when there is one, otherwise from the eye, so
        /// the view does not jump.
        /// </summary>
        private static void Start(Player p)
        {
            if (p.m_eye == null)
                return;
            _eyeLocal = p.m_eye.localPosition;
            _eyeSaved = true;
            GameCamera cam = GameCamera.instance;
            Transform from = cam != null ? cam.transform : p.m_eye;
            _pos = from.position;
            _vel = Vector3.zero;
            Vector3 euler = from.rotation.eulerAngles;
            _yaw = euler.y;
            // Euler x comes back in 0 to 360; values above 180 are mapped to negative, e.g. 350
            // becomes -10, so the ±85 clamp in Move works.
            _pitch = euler.x > 180f ? euler.x - 360f : euler.x;
            _lightOn = CameraLight.Value;
            Flying = true;
            UpdateLight();
            if (ShowHints.Value)
                p.Message(MessageHud.MessageType.Center, string.Format(
                    "Build camera: W A S D, {0} up, {1} down, Shift fast, Left Alt slow, {2} lantern, {3} back",
                    UpKey.Value, DownKey.Value, LightKey.Value, ToggleKey.Value));
        }

        /// <summary>
        /// Flying is cleared first so the hooks stop overriding the camera, eye and reference
        /// position from this frame on.
        /// </summary>
        private static void Stop(Player p)
        {
            Flying = false;
            _vel = Vector3.zero;
            UpdateLight();
            // 参考位置交还给角色
            try
            {
                if (p != null && ZNet.instance != null)
                    _setRef?.Invoke(ZNet.instance, new object[] { p.transform.position });
            }
            catch
            { }
            // The camera snap below is skipped without an eye, but the reference position has
            // already been returned.
            if (p == null || p.m_eye == null)
                return;
            if (_eyeSaved)
            {
                p.m_eye.localPosition = _eyeLocal;
                _eyeSaved = false;
            }
            GameCamera cam = GameCamera.instance;
            if (cam == null)
                return;
            // The camera and its cached m_tmpPos/m_tmpRot are set to the eye pose so the next
            // normal UpdateCamera starts from the character.
            cam.transform.position = p.m_eye.position;
            cam.transform.rotation = p.m_eye.rotation;
            try
            {
                _tmpPos?.SetValue(cam, p.m_eye.position);
                _tmpRot?.SetValue(cam, p.m_eye.rotation);
            }
            catch
            { }
        }

        private static Quaternion Rot => Quaternion.Euler(_pitch, _yaw, 0f);

        private static void Move(Player p)
        {
            // dt is capped at 0.1 s so a long frame cannot launch the camera far in one step.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            // Mouse look only applies while the cursor is locked and no inventory, menu or piece
            // selection is open; movement below still runs.
            if (!InventoryGui.IsVisible() && !Menu.IsVisible() && !Hud.IsPieceSelectionVisible() && Cursor.lockState == CursorLockMode.Locked)
            {
                float sens = 2.2f * MouseSensitivity.Value;
                _yaw += Input.GetAxisRaw("Mouse X") * sens;
                // Mouse Y is negated by default so moving the mouse up lowers pitch (looks up);
                // InvertMouseY flips this.
                _pitch = Mathf.Clamp(_pitch + Input.GetAxisRaw("Mouse Y") * sens * (InvertMouseY.Value ? 1f : -1f), -85f, 85f);
            }
            // Horizontal movement uses yaw only, so W moves level even when looking down; up and
            // down keys add pure world vertical.
            Quaternion flat = Quaternion.Euler(0f, _yaw, 0f);
            Vector3 dir = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) dir += flat * Vector3.forward;
            if (Input.GetKey(KeyCode.S)) dir -= flat * Vector3.forward;
            if (Input.GetKey(KeyCode.D)) dir += flat * Vector3.right;
            if (Input.GetKey(KeyCode.A)) dir -= flat * Vector3.right;
            if (Input.GetKey(UpKey.Value)) dir += Vector3.up;
            if (Input.GetKey(DownKey.Value)) dir -= Vector3.up;

            float speed = MoveSpeed.Value;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                speed *= Mathf.Max(1f, FastMultiplier.Value);
            if (Input.GetKey(KeyCode.LeftAlt))
                speed *= Mathf.Clamp(SlowMultiplier.Value, 0.05f, 1f);

            // The direction is normalized, so W+D is no faster than W alone; with no keys the
            // target is zero and the camera coasts to a stop.
            Vector3 target = dir.sqrMagnitude > 0f ? dir.normalized * speed : Vector3.zero;
            // Frame-rate independent easing: with Smoothing 8 and dt 0.016, t = 1 − e^(−0.128) ≈
            // 0.12 of the gap closed per frame; Smoothing 0 or less gives t = 1, snapping straight
            // to target.
            float t = Smoothing.Value <= 0f ? 1f : 1f - Mathf.Exp(-Smoothing.Value * dt);
            _vel = Vector3.Lerp(_vel, target, t);
            _pos += _vel * dt;

            float max = MaxDistance.Value;
            if (max > 0f)
            {
                // Example: max 60 and camera 70 m from the character, so _pos is pulled back along
                // the same line to 60 m and velocity is cleared.
                Vector3 off = _pos - p.transform.position;
                if (off.magnitude > max)
                {
                    _pos = p.transform.position + off.normalized * max;
                    _vel = Vector3.zero;
                }
            }

            if (StayAboveGround.Value)
            {
                try
                {
                    // Only terrain height is checked, not objects; without a ZoneSystem the floor
                    // is float.MinValue and nothing is clamped.
                    float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(_pos) : float.MinValue;
                    if (_pos.y < ground + 0.6f)
                    {
                        _pos.y = ground + 0.6f;
                        // Only downward velocity is cleared, so flying up away from the ground
                        // still works.
                        if (_vel.y < 0f)
                            _vel.y = 0f;
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Called every flying tick so the lantern follows the camera and picks up setting changes;
        /// in any other state it destroys the lantern.
        /// </summary>
        private static void UpdateLight()
        {
            if (Flying && _lightOn)
            {
                if (_light == null)
                {
                    _light = new GameObject("EternalBuildLantern");
                    // Kept across scene loads; it is removed only by the Destroy below.
                    UnityEngine.Object.DontDestroyOnLoad(_light);
                    Light created = _light.AddComponent<Light>();
                    created.type = LightType.Point;
                    created.shadows = LightShadows.None;
                    created.color = new Color(1f, 0.93f, 0.8f);
                }
                Light l = _light.GetComponent<Light>();
                l.intensity = LightIntensity.Value;
                l.range = LightRange.Value;
                // Placed 2 m ahead along the view direction.
                _light.transform.position = _pos + Rot * Vector3.forward * 2f;
                return;
            }
            if (_light != null)
            {
                UnityEngine.Object.Destroy(_light);
                _light = null;
            }
        }

        // 所有搭建工具配方里用到的材料预制体名(按 ObjectDB 缓存)
        private static HashSet<string> BuildMaterials()
        {
            // The set is rebuilt whenever ObjectDB.instance differs from the one it was built for,
            // e.g. after a world reload.
            ObjectDB db = ObjectDB.instance;
            if (_buildMats != null && ReferenceEquals(db, _matsFor))
                return _buildMats;
            _matsFor = db;
            // Holds resource prefab names from every piece of every item's build table; with no
            // ObjectDB it stays empty and Collect takes nothing.
            _buildMats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (db == null)
                return _buildMats;
            foreach (GameObject item in db.m_items)
            {
                PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table?.m_pieces == null)
                    continue;
                foreach (GameObject go in table.m_pieces)
                {
                    Piece piece = go != null ? go.GetComponent<Piece>() : null;
                    if (piece?.m_resources == null)
                        continue;
                    foreach (Piece.Requirement req in piece.m_resources)
                    {
                        if (req?.m_resItem != null)
                            _buildMats.Add(req.m_resItem.gameObject.name);
                    }
                }
            }
            return _buildMats;
        }

        private static void Collect(Player p)
        {
            // The static ItemDrop instance list is read by reflection; if the field is missing or
            // of another type, pickup does nothing.
            IEnumerable<ItemDrop> drops = _dropInstances?.GetValue(null) as List<ItemDrop>;
            if (drops == null)
                return;
            HashSet<string> mats = BuildMaterials();
            // Squared range avoids a square root per drop; e.g. PickupRange 6 compares against 36.
            float range2 = PickupRange.Value * PickupRange.Value;
            Inventory inv = p.GetInventory();
            var take = new List<ItemDrop>();
            foreach (ItemDrop drop in drops)
            {
                // Drops with a parent transform are attached to something else and are skipped.
                if (drop == null || drop.m_itemData?.m_shared == null || drop.transform.parent != null)
                    continue;
                // Only drops within range of the camera whose prefab name is a building material
                // qualify.
                if ((drop.transform.position - _pos).sqrMagnitude > range2 || !mats.Contains(Utils.GetPrefabName(drop.gameObject)))
                    continue;
                ZNetView nview = drop.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                    continue;
                ZDO zdo = nview.GetZDO();
                // Drops whose ZDO has a nonzero "crafterID" are skipped.
                if (zdo != null && zdo.GetLong(CrafterId, 0L) != 0L)
                    continue;
                // Candidates are gathered first and picked up in a second loop; only items the
                // inventory has room for are listed.
                if (inv.CanAddItem(drop.m_itemData))
                    take.Add(drop);
            }
            foreach (ItemDrop drop in take)
            {
                // Rechecked because a drop can be destroyed between the two loops.
                if (drop == null)
                    continue;
                ZNetView nview = drop.GetComponent<ZNetView>();
                // Ownership is claimed before the drop is moved so this client's change to it
                // applies.
                if (nview != null && !nview.IsOwner())
                    nview.ClaimOwnership();
                // The drop is moved beside the character before Pickup, since the camera may be
                // far from the player.
                drop.transform.position = p.transform.position + Vector3.up;
                p.Pickup(drop.gameObject, false, false);
            }
        }

        /// <summary>
        /// Harmony prefix on GameCamera.UpdateCamera: returning false skips the game's camera logic
        /// entirely while flying and poses the camera from _pos and Rot.
        /// </summary>
        private static bool CameraPrefix(GameCamera __instance)
        {
            if (!Flying)
                return true;
            Quaternion rot = Rot;
            __instance.transform.position = _pos;
            __instance.transform.rotation = rot;
            try
            {
                // The cached m_tmpPos/m_tmpRot are written as well, keeping them in step with the
                // transform.
                _tmpPos?.SetValue(__instance, _pos);
                _tmpRot?.SetValue(__instance, rot);
            }
            catch
            { }
            return false;
        }

        /// <summary>
        /// Harmony prefix on PlayerController.TakeInput: forcing false and skipping the original
        /// stops the character from moving to WASD while the camera flies.
        /// </summary>
        private static bool TakeInputPrefix(ref bool __result)
        {
            if (!Flying)
                return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Harmony prefix before Player.UpdatePlacement: look direction and eye are set to the
        /// camera so placement aims from where the camera looks. Reach is never below 5 m.
        /// </summary>
        private static void PlacementPrefix(Player __instance, ref Vector3 ___m_lookDir, ref float ___m_maxPlaceDistance)
        {
            if (!Flying || __instance != Player.m_localPlayer || Typing())
                return;
            Quaternion rot = Rot;
            ___m_lookDir = rot * Vector3.forward;
            ___m_maxPlaceDistance = Mathf.Max(5f, Reach.Value);
            if (__instance.m_eye != null)
            {
                __instance.m_eye.position = _pos;
                __instance.m_eye.rotation = rot;
            }
        }

        /// <summary>
        /// Puts the eye's local position back after every Player.LateUpdate, so the camera pose
        /// written in PlacementPrefix does not persist on the character.
        /// </summary>
        private static void LateUpdatePostfix(Player __instance)
        {
            if (Flying && _eyeSaved && __instance == Player.m_localPlayer && __instance.m_eye != null)
                __instance.m_eye.localPosition = _eyeLocal;
        }

        // 飞行时把恋火的清雾效果挪到相机处。
        private static void DemisterPostfix(SE_Stats __instance, Character ___m_character)
        {
            // Runs after every SE_Stats update but acts only for the local player's effect while
            // flying with Demister on.
            if (!Flying || !Demister.Value || __instance == null || ___m_character == null || ___m_character != Player.m_localPlayer)
                return;
            if (__instance.name != nameof(SE_Demister)) // 预制体叫 "SE_Demister";Name 是显示名可能本地化
                return;
            // The demister object is found by its scene name and moved to the camera.
            GameObject s = GameObject.Find("Demister(Clone)");
            if (s != null)
                s.transform.position = _pos;
        }

        // 飞行时参考位置跟着相机，相机附近的区域才会加载。
        private static void AreaPrefix()
        {
            // Prefix on both ZNetScene.Update and ZoneSystem.Update, so the reference position is
            // the camera before either uses it; Stop hands it back to the character.
            if (!Flying || ZNet.instance == null || _setRef == null)
                return;
            try
            {
                _setRef.Invoke(ZNet.instance, new object[] { _pos });
            }
            catch
            { }
        }

        /// <summary>
        /// Only records the hit time; exiting from inside the damage call is left to Tick.
        /// Zero-damage hits are ignored.
        /// </summary>
        private static void DamagePostfix(Character __instance, HitData hit) // 飞行中受击：记下时间，由 Tick 退出飞行
        {
            if (Flying && __instance == Player.m_localPlayer && hit != null && hit.GetTotalDamage() > 0f)
                _hurtAt = Time.time;
        }

        /// <summary>
        /// -1 means no hit pending; Tick tests for a value above 0.
        /// </summary>
        static float _hurtAt = -1f;   // 最近受击时间
        /// <summary>
        /// Hash of the "crafterID" key that Collect reads from each drop's ZDO.
        /// </summary>
        static readonly int CrafterId = "crafterID".GetStableHashCode();
    }
}
