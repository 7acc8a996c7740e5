/*
 * Tests the mod's settings backup and its camera changes, driving frames with Example.Program.Run
 * and putting settings, camera distance, items and position back in finally blocks. The backup is
 * checked both ways: a change to your own setting rewrites Eternal.yours.cfg, and a separate run
 * of the example program as a dotnet process, in a fresh temp folder holding only that backup,
 * must rebuild Eternal.cfg from it.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Eternal.Tests
{
    // Local settings backup and the cameras (zoom camera, build camera).
    public class WorldTests
    {
        /// <summary>
        /// The key is held for one frame and released for another, so the mod sees a press and a
        /// release in separate frames.
        /// </summary>
        private static void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            Example.Program.Run(1);
            Input.SetKey(key, false);
            Example.Program.Run(1);
        }

        [Fact]
        public void OwnSettingsAreCopiedToTheBackupFileWhenChanged()
        {
            var peek = Game4.Setting<bool>("ChestPeek", "Enabled");
            var rows = Game4.Setting<bool>("Window", "XpBar");
            // Single requires exactly one backup file under Mod.Root, so a stray copy fails the
            // test here.
            string file = Directory.GetFiles(Mod.Root, "Eternal.yours.cfg", SearchOption.AllDirectories).Single();
            try
            {
                // Both settings go false, but only the Window one may appear in the backup.
                rows.Value = false;
                peek.Value = false;
                string[] lines = File.ReadAllLines(file);
                Assert.Contains("Window.XpBar=false", lines);
                // Shared (host-decided) sections are not in the copy of your own settings.
                Assert.DoesNotContain(lines, l => l.StartsWith("ChestPeek."));
            }
            finally { rows.Value = true; peek.Value = true; }
            // After the finally sets them back, the file reads true again, so each change rewrites
            // the copy.
            Assert.Contains("Window.XpBar=true", File.ReadAllLines(file));
        }

        [Fact]
        public void ANewSettingsFileGetsYourOwnSettingsBackFromTheBackup()
        {
            // A start of its own, in another process and folder, where only the backup is left.
            string dir = Path.Combine(Path.GetTempPath(), "eternal-yours-" + System.Guid.NewGuid().ToString("N"));
            string configDir = Path.Combine(dir, "run", "BepInEx", "config", "Eternal");
            Directory.CreateDirectory(configDir);
            // The backup holds one setting, which is why the log must say 1 was put back.
            File.WriteAllText(Path.Combine(configDir, "Eternal.yours.cfg"), "Performance.NearbyScanKey=F10\n");
            // DOTNET_HOST_PATH is used when set, otherwise plain dotnet from the path.
            var start = new System.Diagnostics.ProcessStartInfo(System.Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(typeof(Example.Program).Assembly.Location);
            string log;
            using (var run = System.Diagnostics.Process.Start(start))
            {
                // Input is closed at once so the child process reads end of input instead of
                // waiting on it.
                run.StandardInput.Close();
                // Output is read to the end before WaitForExit, which keeps a full output pipe
                // from stalling the child; the wait is capped at two minutes.
                log = run.StandardOutput.ReadToEnd();
                Assert.True(run.WaitForExit(120000), "the example did not end");
            }
            Assert.Contains("Eternal.cfg was new, so 1 of your own setting(s) were put back", log);
            Assert.Contains("NearbyScanKey = F10", File.ReadAllText(Path.Combine(configDir, "Eternal.cfg")));
            // Cleanup errors are ignored so a locked file cannot fail a test that already passed.
            try { Directory.Delete(dir, true); } catch { }
        }

        [Fact]
        public void ZoomCameraGoesFartherThanTheGameAndSnapsToFirstPerson()
        {
            Mod.Start();
            GameCamera cam = GameCamera.instance;
            Player me = Player.m_localPlayer;
            try
            {
                // 20 is under the 24 maximum, so it holds, and two frames place the camera more
                // than 19 units from the eye.
                cam.m_distance = 20f;
                Example.Program.Run(2);
                Assert.Equal(24f, cam.m_maxDistance);
                Assert.Equal(20f, cam.m_distance, 2);
                Assert.True(Vector3.Distance(cam.transform.position, me.m_eye.position) > 19f);   // the game stops at 6
                // Zooming in under the snap distance goes straight to first person; zooming out from there does not.
                cam.m_distance = 2.5f;
                Example.Program.Run(1);
                Assert.Equal(0f, cam.m_distance);
                cam.m_distance = 2f;
                Example.Program.Run(1);
                Assert.Equal(2f, cam.m_distance);
            }
            finally
            {
                // Distance 4 and two frames put the camera back for later tests.
                cam.m_distance = 4f;
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void BuildCameraFliesAwayWithTheHammerAndStopsWhenToggledOrHit()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            GameCamera cam = GameCamera.instance;
            ItemDrop.ItemData hammer = me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
            me.EquipItem(hammer);
            Vector3 start = me.transform.position;
            try
            {
                // B starts the flight and Space held for 60 frames raises the camera more than 3
                // units above the eye while the player stays where he was.
                Press(KeyCode.B);
                Input.SetKey(KeyCode.Space, true);
                Example.Program.Run(60);
                Input.SetKey(KeyCode.Space, false);
                Assert.True(cam.transform.position.y > me.m_eye.position.y + 3f);
                Assert.Equal(start, me.transform.position);
                Press(KeyCode.B);
                Example.Program.Run(2);
                // After B toggles it off, the camera must be back within its normal distance of
                // the eye, with a unit to spare.
                Assert.True(Vector3.Distance(cam.transform.position, me.m_eye.position) < cam.m_distance + 1f);
                // Flying again, a hit ends it.
                Press(KeyCode.B);
                Input.SetKey(KeyCode.Space, true);
                Example.Program.Run(30);
                Input.SetKey(KeyCode.Space, false);
                // A hit of 1 damage during a second flight must end it just as the toggle did.
                var hit = new HitData();
                hit.m_damage.m_damage = 1f;
                me.Damage(hit);
                Example.Program.Run(3);
                Assert.True(Vector3.Distance(cam.transform.position, me.m_eye.position) < cam.m_distance + 1f);
            }
            finally
            {
                // Space is released here as well, in case an assert failed while it was held.
                Input.SetKey(KeyCode.Space, false);
                me.UnequipItem(hammer);
                me.GetInventory().RemoveItem(hammer);
                me.transform.position = start;
                Example.Program.Run(2);
            }
        }
    }
}
