/*
 * Both tests start the mod, act as the local player through the game's own entry points, and check
 * the minimap's private pin list read by Pins. Portals are made from the portal_wood prefab by
 * Portal and named with SetText. The name then appears on each portal's pin and menu entry. Map
 * clicks go through Minimap's private OnMapRightClick, reached by reflection, with keys and the
 * mouse set through Input.SetKey and Input.SetMousePosition. Pins, portals, map mode and held keys
 * are put back in finally, so the shared scene is as before.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Eternal.Tests
{
    // The map features: portal pins and the portal menu, Shift + right-click pin removal with Ctrl + Z.
    public class MapTests
    {
        private static List<Minimap.PinData> Pins() => Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>();

        private static TeleportWorld Portal(string tag, Vector3 pos)
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), pos, Quaternion.identity);
            var tw = go.GetComponent<TeleportWorld>();
            // The tag is the name the portal's pin and menu entry show.
            tw.SetText(tag);
            return tw;
        }

        [Fact]
        public void UsingAPortalListsEveryPortalPinsThemAndTravels()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            Vector3 start = me.transform.position;
            TeleportWorld home = Portal("HomeT4", new Vector3(100f, 30f, 100f));
            TeleportWorld away = Portal("AwayT4", new Vector3(300f, 30f, 300f));
            try
            {
                Assert.Contains("Travel", home.GetHoverText());
                // Interact returns true when the portal is used; it pins every portal and opens
                // the menu, whose title reads "Portal: HomeT4".
                Assert.True(home.Interact(me, false, false));
                Example.Program.Run(2);
                Assert.Contains(Pins(), p => p.m_name == "AwayT4" && p.m_pos == away.transform.position);
                Assert.Contains(Pins(), p => p.m_name == "HomeT4");
                GameObject menu = GameObject.Find("EternalPortalMenu");
                Assert.NotNull(menu);
                var texts = menu.GetComponentsInChildren<Text>(true).Select(t => t.text).ToList();
                Assert.Contains("Portal: HomeT4", texts);
                // The travel button is found by a label containing AwayT4; clicking it must put
                // the player within 3 m of that portal.
                Button go = menu.GetComponentsInChildren<Button>(true)
                    .First(b => b.GetComponentsInChildren<Text>(true).Any(t => t.text.Contains("AwayT4")));
                go.onClick.Invoke();
                Example.Program.Run(2);
                Assert.True((me.transform.position - away.transform.position).magnitude < 3f);
            }
            finally
            {
                me.transform.position = start;
                Object.Destroy(home.gameObject);
                Object.Destroy(away.gameObject);
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void ShiftRightClickTwiceRemovesLikeIconsAndCtrlZPutsThemBack()
        {
            Mod.Start();
            Minimap mm = Minimap.instance;
            mm.SetMapMode(Minimap.MapMode.Large);
            var toWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
            // a pin where the large map shows that point of the screen
            Minimap.PinData Pin(string name, Vector2 at) => mm.AddPin((Vector3)toWorld.Invoke(mm, new object[] { (Vector3)at }), Minimap.PinType.Icon0, name, true, false);
            var click = AccessTools.Method(typeof(Minimap), "OnMapRightClick");
            try
            {
                Pin("Copper", new Vector2(200f, 200f));
                // The second Copper pin differs only in case and lies 400 px away.
                Pin("copper", new Vector2(600f, 600f));
                Minimap.PinData[] tin = { Pin("Tin", new Vector2(900f, 900f)), Pin("Tin", new Vector2(900f, 900f)) };
                Example.Program.Run(1);
                // two icons on one spot are drawn apart, round it
                Vector2 a = tin[0].m_uiElement.anchoredPosition, b = tin[1].m_uiElement.anchoredPosition;
                // Two pins on one spot are drawn more than 30 px apart, yet their midpoint stays
                // within 1 px of 900, 900, so they are spread evenly around it.
                Assert.True((a - b).magnitude > 30f);
                Assert.True(((a + b) * 0.5f - new Vector2(900f, 900f)).magnitude < 1f);
                // The mouse is about 2 px from the first Copper pin, so that pin is the one under
                // it.
                Input.SetMousePosition(new Vector3(202f, 199f, 0f));
                Input.SetKey(KeyCode.LeftShift, true);
                click.Invoke(mm, null);
                Assert.Equal(2, Pins().Count(p => p.m_name.ToLower() == "copper"));   // first click only asks
                click.Invoke(mm, null);
                // The second click removes both copper pins, though one is 400 px away: removal
                // matches names ignoring case, and Tin is untouched.
                Assert.Equal(0, Pins().Count(p => p.m_name.ToLower() == "copper"));
                Assert.Equal(2, Pins().Count(p => p.m_name == "Tin"));
                // Nothing under the mouse: nothing removed.
                Input.SetMousePosition(new Vector3(10f, 10f, 0f));
                click.Invoke(mm, null);
                click.Invoke(mm, null);
                Assert.Equal(2, Pins().Count(p => p.m_name == "Tin"));
                Input.SetKey(KeyCode.LeftShift, false);

                Input.SetKey(KeyCode.LeftControl, true);
                Input.SetKey(KeyCode.Z, true);
                // Holding Ctrl+Z restores both copper pins; releasing Z and pressing it again
                // restores nothing more, so the count stays 2.
                Example.Program.Run(1);
                Assert.Equal(2, Pins().Count(p => p.m_name.ToLower() == "copper"));
                Input.SetKey(KeyCode.Z, false);
                Example.Program.Run(1);
                Input.SetKey(KeyCode.Z, true);
                Example.Program.Run(1);
                Assert.Equal(2, Pins().Count(p => p.m_name.ToLower() == "copper"));   // the undo is used once
            }
            finally
            {
                Input.SetKey(KeyCode.LeftShift, false);
                Input.SetKey(KeyCode.LeftControl, false);
                Input.SetKey(KeyCode.Z, false);
                mm.SetMapMode(Minimap.MapMode.Small);
                foreach (var p in Pins().Where(p => p.m_name.ToLower() == "copper" || p.m_name == "Tin").ToList()) mm.RemovePin(p);
                Example.Program.Run(1);
            }
        }
    }
}
