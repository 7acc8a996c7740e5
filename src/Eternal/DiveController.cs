using Eternal.Logic;
using UnityEngine;

namespace Eternal
{
    /// <summary>
    /// Vertical steering while swimming: dive deeper or rise with the configured buttons,
    /// fast swimming underwater, and the camera below the surface.
    /// </summary>
    internal static class DiveController
    {
        /// <summary>
        /// Proportional gain for the vertical steering: 1 m off target asks for 4 m/s, capped at
        /// VerticalMaxSpeed.
        /// </summary>
        private const float VerticalGain = 4f;
        private const float VerticalMaxSpeed = 6f;
        /// <summary>
        /// The dive stays this many meters above the water volume's bottom, so the player never
        /// leaves the trigger and stops swimming.
        /// </summary>
        private const float TriggerMargin = 1f;
        private const float TriggerRefreshSeconds = 0.5f;
        /// <summary>
        /// A very large negative minimum water distance lets the camera go below the surface with
        /// no practical limit.
        /// </summary>
        private const float UnderwaterCameraDistance = -10000f;

        /// <summary>
        /// NaN means no swim speed is waiting to be restored. It is set only when BeforeSwimming
        /// actually changed the speed.
        /// </summary>
        private static float s_restoreSwimSpeed = float.NaN;

        private static WaterVolume s_volume;
        /// <summary>
        /// Negative infinity stands for no known volume bottom, so only MaxDiveDepth limits the
        /// dive.
        /// </summary>
        private static float s_triggerBottom = float.NegativeInfinity;
        private static float s_triggerRefresh;

        private static GameCamera s_camera;
        private static float s_cameraDefault;

        private static string s_descendSource;
        private static string s_descendJoy;
        private static string s_ascendSource;
        private static string s_ascendJoy;

        /// <summary>How far below the floating line the player has dived, in meters.</summary>
        internal static float DiveDepth { get; private set; }

        /// <summary>True while the descend or ascend button is held.</summary>
        internal static bool VerticalInput { get; private set; }

        /// <summary>Updates the dive depth from the held buttons while swimming.</summary>
        internal static void Tick(Player player, float dt)
        {
            if (!player.IsSwimming())
            {
                Release();
                return;
            }

            // Without input focus, both buttons count as released, so typing in chat or menus
            // cannot steer the dive.
            bool controlled = player.TakeInput();
            bool descend = controlled && Held(ConfigManager.DescendButton.Value,
                ref s_descendSource, ref s_descendJoy);
            bool ascend = controlled && Held(ConfigManager.AscendButton.Value,
                ref s_ascendSource, ref s_ascendJoy);
            VerticalInput = descend || ascend;

            RefreshTrigger(player, dt);
            float waterLevel = BreathSystem.WaterLevel;

            // Positive surfaceDepth means the body sits below its floating position. It is used to
            // stop descending once the player is on the seabed.
            float surfaceDepth = waterLevel - player.transform.position.y - player.m_swimDepth;
            float maxDepth = DiveMath.MaxDepth(ConfigManager.MaxDiveDepth.Value, waterLevel,
                s_triggerBottom, player.m_swimDepth, TriggerMargin);
            float wasDepth = DiveDepth;
            DiveSettings dive = ConfigManager.Dive;
            float nextDepth = DiveMath.NextDiveDepth(wasDepth, descend, ascend, BreathSystem.OutOfAir,
                BreathSystem.Exhausted, dt, dive, maxDepth);

            // Only descending is clamped to the floor, so rising from the seabed is never blocked.
            if (descend)
            {
                nextDepth = DiveMath.ClampToFloor(nextDepth, surfaceDepth, player.IsOnGround());
            }
            else if (!BreathSystem.Submerged)
            {
                // Head out of the water: ease back to the floating line.
                nextDepth = Mathf.MoveTowards(nextDepth, 0f, ConfigManager.AscendSpeed.Value * dt);
            }

            if (wasDepth <= 0f && nextDepth > 0f)
            {
                Log.Debug("Dive", "diving");
            }

            DiveDepth = nextDepth;
            ApplyCamera(BreathSystem.Submerged && ConfigManager.UnderwaterCamera.Value);
        }

        /// <summary>
        /// Runs before <see cref="Character.UpdateSwimming"/>. Fast swimming is Run held underwater,
        /// and the forward speed is multiplied only for the duration of the base method.
        /// </summary>
        internal static void BeforeSwimming(Player player)
        {
            // Cleared first so a frame that does not sprint never restores a value left over from
            // an earlier frame.
            s_restoreSwimSpeed = float.NaN;
            if (!BreathSystem.Submerged || !BreathSystem.Sprinting)
            {
                return;
            }

            // The base speed is saved before multiplying and put back after the base method, so
            // the multiplier never builds up from frame to frame.
            s_restoreSwimSpeed = player.m_swimSpeed;
            player.m_swimSpeed = s_restoreSwimSpeed * ConfigManager.FastSwimSpeedMultiplier.Value;
        }

        /// <summary>Runs after <see cref="Character.UpdateSwimming"/>, restoring the swim speed.</summary>
        internal static void RestoreSwimSpeed(Player player)
        {
            if (float.IsNaN(s_restoreSwimSpeed))
            {
                return;
            }

            player.m_swimSpeed = s_restoreSwimSpeed;
            s_restoreSwimSpeed = float.NaN;
        }

        /// <summary>
        /// Runs after <see cref="Character.UpdateSwimming"/>. While diving, steers the vertical
        /// velocity toward the dive depth below the floating line and disables gravity.
        /// </summary>
        internal static void AfterSwimming(Player player)
        {
            // At the floating line, the game's own buoyancy and gravity are left untouched.
            if (DiveDepth <= 0f)
            {
                return;
            }

            // Target Y for the player position: the water level minus the normal swim depth plus
            // the extra dive depth.
            float targetNodeY = BreathSystem.WaterLevel - (player.m_swimDepth + DiveDepth);
            Rigidbody body = player.m_body;
            Vector3 velocity = body.linearVelocity;
            velocity.y = DiveMath.VerticalVelocity(
                player.transform.position.y, targetNodeY, VerticalGain, VerticalMaxSpeed);
            body.linearVelocity = velocity;
            // Gravity is switched off so only the steered velocity moves the player vertically.
            // This is done every frame while diving.
            body.useGravity = false;
        }

        internal static void Release()
        {
            DiveDepth = 0f;
            VerticalInput = false;
            ApplyCamera(false);
        }

        /// <summary>
        /// Release plus forgetting the cached water volume, so the bottom is looked up again after
        /// Reset.
        /// </summary>
        internal static void Reset()
        {
            Release();
            s_volume = null;
            s_triggerBottom = float.NegativeInfinity;
            s_triggerRefresh = 0f;
        }

        // Returns the button held on the keyboard or, as Joy<name>, on the gamepad.
        private static bool Held(string button, ref string cachedSource, ref string cachedJoy)
        {
            // The Joy name is rebuilt only when the configured button changes, so no string is
            // allocated every frame.
            if (button != cachedSource)
            {
                cachedSource = button;
                cachedJoy = "Joy" + button;
            }

            return ZInput.GetButton(button) || ZInput.GetButton(cachedJoy);
        }

        // Tracks the bottom of the water volume around the player, 2 times per second.
        private static void RefreshTrigger(Player player, float dt)
        {
            s_triggerRefresh -= dt;
            if (s_triggerRefresh > 0f)
            {
                return;
            }

            s_triggerRefresh = TriggerRefreshSeconds;
            WaterVolume before = s_volume;
            Floating.GetWaterLevel(player.transform.position, ref s_volume);
            // The bottom is recomputed only when the volume object changes. A null volume gives
            // negative infinity.
            if (ReferenceEquals(before, s_volume))
            {
                return;
            }

            Collider collider = s_volume != null ? s_volume.m_collider : null;
            s_triggerBottom = collider != null ? collider.bounds.min.y : float.NegativeInfinity;
            if (s_volume != null)
            {
                Log.Debug("Dive", $"water volume bottom at y={s_triggerBottom:0.0}");
            }
        }

        // Lets the camera go below the water surface, or restores its default minimum water distance.
        private static void ApplyCamera(bool underwater)
        {
            GameCamera camera = GameCamera.instance;
            if (camera == null)
            {
                return;
            }

            // The camera's own minimum is recorded the first time each camera instance is seen.
            // This way the restored value is the default, not the underwater override.
            if (camera != s_camera)
            {
                s_camera = camera;
                s_cameraDefault = camera.m_minWaterDistance;
            }

            float wanted = underwater ? UnderwaterCameraDistance : s_cameraDefault;
            // The value is written only when it differs, to avoid touching the camera every frame.
            if (camera.m_minWaterDistance != wanted)
            {
                camera.m_minWaterDistance = wanted;
            }
        }
    }
}
