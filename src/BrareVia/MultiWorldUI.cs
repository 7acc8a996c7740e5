/*
 * Runs an in-game overlay for listing saved server worlds, adding, favouriting, forgetting and
 * joining them, and then declares plain data holders for cave dungeon rooms, cave piece settings
 * and a dungeon component. Toggle creates one persistent component on first use, and its Build
 * makes a canvas with a scrolling content column. Each page (WorldsPage, ConfirmWorld) empties
 * that column with Begin, appends rows through AddText, AddInput and AddButton, and then calls End
 * to lay them out and scroll to the top. Update closes the panel when there is no local player,
 * the player is dead or Escape is pressed, redraws the worlds page when ServerInfo reports new
 * data, and keeps the canvas scale in step with the screen height. Text typed into the fields is
 * held in instance strings, so it survives each redraw.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
  // The worlds you can choose, from the menu. A world is a server address, with an optional
  // name shown in the list. Picking one saves your character, leaves this world and then
  // joins that server.
  internal sealed class MultiWorldUI : MonoBehaviour
  {
    /// <summary>
    /// Single instance shared by the static IsOpen, Toggle and Hide; it is null until the first
    /// Toggle and is then reused.
    /// </summary>
    static MultiWorldUI _inst;
    /// <summary>
    /// _open mirrors whether the panel is shown; _onWorlds is true only while the worlds page is
    /// the one drawn, so Update's automatic refresh never replaces the confirm page.
    /// </summary>
    bool _open, _onWorlds;
    GameObject _root;
    Text _title;
    RectTransform _content;
    ScrollRect _scroll;

    /// <summary>
    /// False before the first Toggle, because _inst is still null.
    /// </summary>
    internal static bool IsOpen { get { return _inst != null && _inst._open; } }

    /// <summary>
    /// A second call hides the panel. The first call creates a GameObject that survives scene
    /// loads, adds this component and builds the UI once; later calls only reactivate it and redraw
    /// the worlds page.
    /// </summary>
    internal static void Toggle()
    {
      if (IsOpen) { Hide(); return; }
      if (_inst == null)
      {
        var go = new GameObject("EternalMultiWorld");
        UnityEngine.Object.DontDestroyOnLoad(go);
        _inst = go.AddComponent<MultiWorldUI>();
        _inst.Build();
      }
      _inst._open = true;
      _inst._root.SetActive(true);
      _inst.WorldsPage();
      // Buttons and input fields get clicks and keys only through an EventSystem, so one is
      // created and kept across scenes only when none exists.
      if (UnityEngine.EventSystems.EventSystem.current == null)
      {
        var e = new GameObject("EternalMultiWorldEventSystem");
        e.AddComponent<UnityEngine.EventSystems.EventSystem>();
        e.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
        UnityEngine.Object.DontDestroyOnLoad(e);
      }
    }
    /// <summary>
    /// Does nothing before the panel is created; the built UI is kept, so the next Toggle only
    /// reactivates it.
    /// </summary>
    internal static void Hide() { if (_inst == null) return; _inst._open = false; if (_inst._root != null) _inst._root.SetActive(false); }

    void Update()
    {
      if (!_open) return;
      Player p = Player.m_localPlayer;
      // The panel closes itself when there is no local player or that player is dead, so it is not
      // left open over those states.
      if (p == null || p.IsDead()) { Hide(); return; }
      if (Input.GetKeyDown(KeyCode.Escape)) { Hide(); return; }
      // server information has changed: show it
      if (_onWorlds && ServerInfo.Dirty)
      {
        // Looks up which UI object has focus, to tell whether the player is typing.
        var sel = UnityEngine.EventSystems.EventSystem.current != null ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
        // The redraw is skipped while an InputField has focus, because WorldsPage destroys and
        // recreates every field and would drop the caret mid-typing; Dirty stays set, so the
        // redraw runs once focus leaves. The scroll position is saved and put back because End
        // resets it to the top.
        if (sel == null || sel.GetComponent<InputField>() == null) { ServerInfo.ClearDirty(); float keep=_scroll!=null?_scroll.verticalNormalizedPosition:1f; WorldsPage(); if(_scroll!=null)_scroll.verticalNormalizedPosition=keep; }
      }
      float w = Input.mouseScrollDelta.y;
      // Each unit of wheel delta moves 0.36 of the scroll range, clamped to 0..1; for example one
      // notch up from 0.5 gives 0.86, and a second notch stops at 1.
      if (Mathf.Abs(w) > 0.01f && _scroll != null) _scroll.verticalNormalizedPosition = Mathf.Clamp01(_scroll.verticalNormalizedPosition + w * 0.36f);
      // keep the panel proportionate (refreshed as the window is moved or resized)
      var cs=_root.GetComponent<CanvasScaler>(); float k=Mathf.Max(0.60f,Screen.height/1080f);
      // The scale is screen height over 1080 with a floor of 0.60: 720 gives 0.667, 540 gives 0.60
      // and 1440 gives 1.333. It is written only when it differs by more than 0.001, so an
      // unchanged window costs nothing.
      if(cs!=null && Mathf.Abs(cs.scaleFactor-k)>0.001f)cs.scaleFactor=k;
    }

    // ---- the worlds ----
    string _newName = "", _newAddr = "", _newPass = "", _worldNote = "", _search = "";
    /// <summary>
    /// force is passed on to ServerInfo.CheckAll; only the re-check button passes true. Every
    /// button on this page ends by calling WorldsPage again, which rebuilds the whole column from
    /// the saved list and the stored field strings.
    /// </summary>
    void WorldsPage(bool force = false)
    {
      _title.text = "Multiworld";
      // Begin clears _onWorlds, so it is set true only after the old rows are gone.
      Begin(); _onWorlds = true;
      AddText("Name a world and choose it to go there. Your character is saved first, then you leave this world and join the other. A password you give is kept on this computer only, scrambled so that no other computer can read the file.");
      AddText("Star up to " + 10 + " favourites; they stay on top. A green check means you have every mod that world runs (it has to run Eternal and have its query port open); if not, the mods you lack are listed.");
      if (_worldNote.Length > 0) AddText("<color=#ffc66b>"+_worldNote+"</color>");
      ServerInfo.CheckAll(MultiWorld.List, force);
      // The search field appears only with more than five saved worlds; with five or fewer, Find
      // is given an empty string, so a leftover search term is ignored.
      if (MultiWorld.List.Count > 5)
      {
        AddInput("Search your worlds (name or address)", _search, false, (v) => _search = v);
        // The button only redraws the page; _search has already been updated by the field's
        // listener.
        AddButton("Search", () => WorldsPage(), 30);
      }
      var shown = MultiWorld.Find(MultiWorld.List.Count > 5 ? _search : "");
      foreach (var w in shown) AddWorldRow(w);
      // An empty list and an empty search result get different messages.
      if (MultiWorld.List.Count == 0) AddText("No world is saved yet.");
      else if (shown.Count == 0) AddText("No saved world matches that.");
      AddText("Add a world:");
      AddInput("Name", _newName, false, (v) => _newName = v);
      AddInput("Address, like 192.168.1.20:2456", _newAddr, false, (v) => _newAddr = v);
      AddInput("Password (leave empty if it has none)", _newPass, true, (v) => _newPass = v);
      // A null result from MultiWorld.Add becomes "Saved."; any other result is shown as the note.
      // The three fields are cleared only on "Saved.", so a rejected entry stays in place to be
      // corrected.
      AddButton("Save this world", () => { _worldNote = MultiWorld.Add(_newName, _newAddr, _newPass) ?? "Saved."; if (_worldNote == "Saved.") { _newName = _newAddr = _newPass = ""; } WorldsPage(); }, 36);
      AddButton("Check the worlds' mods again", () => WorldsPage(true), 30);
      AddButton("Close", Hide, 36);
      End();
    }
    // A coloured note under a world in the list: checking, green match, or what it lacks.
    static string ModStatus(MultiWorld.Server w)
    {
      ServerInfo.Status st = ServerInfo.Get(w);
      if (st == null || st.State == ServerInfo.State.Checking) return "  <size=12><color=#9aa3b5>checking...</color></size>";
      if (st.State == ServerInfo.State.Match) return "  <size=13><color=#5fd07a>\u2713 mods match</color></size>";
      if (st.State == ServerInfo.State.Missing) return "  <size=12><color=#ff7b6b>needs " + st.Missing.Count + " mod" + (st.Missing.Count == 1 ? "" : "s") + "</color></size>";
      return "  <size=12><color=#8a8a8a>? mods unknown</color></size>";
    }

    /// <summary>
    /// Builds one horizontal row: the main button has flexible width 1 and takes the space left
    /// after Favourite (118) and Forget (74), which have flexible width 0 and fixed preferred
    /// widths.
    /// </summary>
    void AddWorldRow(MultiWorld.Server world)
    {
      var row = new GameObject("WorldRow", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
      row.transform.SetParent(_content, false);
      row.GetComponent<LayoutElement>().preferredHeight = 44f;
      var h = row.GetComponent<HorizontalLayoutGroup>();
      h.spacing = 6f; h.childForceExpandWidth = false; h.childForceExpandHeight = true; h.childControlWidth = true; h.childControlHeight = true;
      string star = world.Fav ? "<color=#ffd24a>Fav</color>  " : "";
      AddButton(star + "<color=#b07fff>" + world.Name + "</color>  <size=12>" + world.Address + (world.HasPassword ? " - password saved" : "") + "</size>" + ModStatus(world),
                () => ConfirmWorld(world), 44f, row.transform, 1f);
      AddButton(world.Fav ? "<size=13>Unfavourite</size>" : "<size=13>Favourite</size>",
                () => { _worldNote = MultiWorld.ToggleFav(world) ?? ""; WorldsPage(); }, 44f, row.transform, 0f, 118f);
      AddButton("<size=13>Forget</size>", () => { MultiWorld.Remove(world); _worldNote = ""; WorldsPage(); }, 44f, row.transform, 0f, 74f);
    }
    /// <summary>
    /// Shows the confirm page. It leaves _onWorlds false, so Update's refresh does not replace it;
    /// the mod status is read once, when the page is drawn. A Missing status only relabels the
    /// button as "Go anyway", and joining stays possible. Hide runs before Join.
    /// </summary>
    void ConfirmWorld(MultiWorld.Server w)
    {
      _title.text = "Multiworld - " + w.Name;
      Begin();
      AddText("Leave this world for " + w.Name + " (" + w.Address + ")? Your character is saved first." + (w.HasPassword ? " Your saved password is entered for you." : " This world has no saved password; if it asks for one, you give it."));
      ServerInfo.Status st = ServerInfo.Get(w);
      bool bad = st != null && st.State == ServerInfo.State.Missing;
      if (st != null && st.State == ServerInfo.State.Match) AddText("<color=#5fd07a>\u2713 You have every mod this world runs.</color>");
      else if (bad) AddText("<color=#ff7b6b>Mods this world runs that you lack:</color>\n  " + string.Join("\n  ", st.Missing.ToArray()));
      else AddText("<color=#8a8a8a>This world's mods are unknown (it does not answer).</color>");
      AddButton(bad ? "<color=#ffc66b>Go anyway</color>" : "<color=#b07fff>Go</color>", () => { Hide(); MultiWorld.Join(w); }, 36);
      AddButton("Back", () => WorldsPage(), 36);
      End();
    }

    /// <summary>
    /// Rich text is off in both child texts, so typed angle brackets show as typed. The field's
    /// text is set before the listener is added, so filling in the stored value does not call
    /// changed; after that, every keystroke writes back through changed, so the value survives the
    /// next redraw.
    /// </summary>
    void AddInput(string placeholder, string value, bool password, Action<string> changed)
    {
      GameObject go = new GameObject("Input", typeof(RectTransform), typeof(Image), typeof(InputField), typeof(LayoutElement));
      go.transform.SetParent(_content, false);
      go.GetComponent<LayoutElement>().preferredHeight = 34f;
      go.GetComponent<Image>().color = new Color(0.02f, 0.03f, 0.07f, 0.98f);
      InputField f = go.GetComponent<InputField>();
      // Local helper that builds the shared look of the typed text and the placeholder, both
      // stretched to fill the field with 10 px side insets.
      Text MakeText(string n, Color c)
      {
        GameObject t = new GameObject(n, typeof(RectTransform), typeof(Text));
        t.transform.SetParent(go.transform, false);
        Text x = t.GetComponent<Text>();
        x.font = VikingStyle.Font();
        x.fontSize = 16; x.color = c;
        x.alignment = TextAnchor.MiddleLeft; x.supportRichText = false;
        x.horizontalOverflow = HorizontalWrapMode.Overflow; x.verticalOverflow = VerticalWrapMode.Truncate;
        RectTransform rr = x.rectTransform;
        rr.anchorMin = Vector2.zero; rr.anchorMax = Vector2.one;
        rr.offsetMin = new Vector2(10f, 2f); rr.offsetMax = new Vector2(-10f, -2f);
        return x;
      }
      Text txt = MakeText("Text", VikingStyle.TextCol);
      Text ph = MakeText("Placeholder", new Color(0.55f, 0.60f, 0.70f));
      ph.text = placeholder; ph.fontStyle = FontStyle.Italic; ph.raycastTarget = false;
      f.textComponent = txt; f.placeholder = ph;
      f.contentType = password ? InputField.ContentType.Password : InputField.ContentType.Standard;
      f.text = value ?? "";
      f.onValueChanged.AddListener((v) => changed(v));
    }

    // A piece of wrapped text.
    void AddText(string s)
    {
      // Text wraps horizontally and overflows vertically, so the vertical layout group gives the
      // row the full height of the wrapped text.
      GameObject t = new GameObject("Say", typeof(RectTransform), typeof(Text));
      t.transform.SetParent(_content, false);
      Text tx = t.GetComponent<Text>();
      tx.font = VikingStyle.Font();
      tx.fontSize = 17; tx.color = VikingStyle.TextCol;
      tx.alignment = TextAnchor.UpperLeft; tx.supportRichText = true; tx.raycastTarget = false;
      tx.horizontalOverflow = HorizontalWrapMode.Wrap;
      tx.verticalOverflow = VerticalWrapMode.Overflow;
      tx.text = s;
    }
    /// <summary>
    /// Clears _onWorlds and destroys every row, walking from the last child to the first.
    /// </summary>
    void Begin() { _onWorlds = false; for (int i = _content.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_content.GetChild(i).gameObject); }
    /// <summary>
    /// Forces the layout now, so the content height is correct before the scroll position is set to
    /// 1, the top.
    /// </summary>
    void End() { LayoutRebuilder.ForceRebuildLayoutImmediate(_content); if (_scroll != null) _scroll.verticalNormalizedPosition = 1f; }
    /// <summary>
    /// A null parent places the button in the content column. A negative flexW or a prefW that is
    /// zero or less leaves that LayoutElement value untouched, which is how full-width buttons
    /// differ from row buttons.
    /// </summary>
    void AddButton(string label, Action click, float height = 36f, Transform parent = null, float flexW = -1f, float prefW = -1f)
    {
      GameObject go = new GameObject("Btn", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
      go.transform.SetParent(parent != null ? parent : _content, false);
      LayoutElement le = go.GetComponent<LayoutElement>();
      le.preferredHeight = height;
      if (flexW >= 0f) le.flexibleWidth = flexW;
      if (prefW > 0f) le.preferredWidth = prefW;
      Image img = go.GetComponent<Image>();
      Button b = go.GetComponent<Button>();
      b.targetGraphic = img;
      GameObject t = new GameObject("Text", typeof(RectTransform), typeof(Text));
      t.transform.SetParent(go.transform, false);
      Text lbl = t.GetComponent<Text>();
      lbl.font = VikingStyle.Font();
      lbl.fontSize = 16; lbl.color = VikingStyle.TextCol;
      lbl.alignment = TextAnchor.MiddleLeft; lbl.supportRichText = true; lbl.raycastTarget = false;
      lbl.horizontalOverflow = HorizontalWrapMode.Wrap; lbl.verticalOverflow = VerticalWrapMode.Truncate;
      lbl.text = label;
      RectTransform r = lbl.rectTransform;
      r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
      r.offsetMin = new Vector2(14f, 0f); r.offsetMax = new Vector2(-8f, 0f);
      VikingStyle.StyleButton(b, lbl, VikingStyle.ButtonBg, VikingStyle.TextCol, 0, 500 + label.Length, true);
      b.onClick.AddListener(() => click());
    }

    /// <summary>
    /// Builds the UI once and leaves the root inactive until Toggle shows it. It makes a
    /// screen-space overlay canvas with a high sorting order, a scaler using the same factor
    /// formula as Update, a centred 560 by 560 window, a title band, and a scroll view inset by pad
    /// with 40 extra at the top for the title.
    /// </summary>
    void Build()
    {
      _root = new GameObject("EternalMultiWorldCanvas");
      _root.transform.SetParent(transform, false);
      var cv = _root.AddComponent<Canvas>();
      cv.renderMode = RenderMode.ScreenSpaceOverlay; cv.sortingOrder = 32070;
      var scaler = _root.AddComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize; scaler.scaleFactor = Mathf.Max(0.6f, Screen.height / 1080f);
      _root.AddComponent<GraphicRaycaster>();

      var winGo = new GameObject("Window", typeof(RectTransform), typeof(Image));
      winGo.transform.SetParent(_root.transform, false);
      var win = (RectTransform)winGo.transform;
      win.anchorMin = win.anchorMax = win.pivot = new Vector2(0.5f, 0.5f);
      win.sizeDelta = new Vector2(560f, 560f);
      // With the CloseX offset, the title inset and the view inset, pad keeps all content inside
      // the window border.
      float pad = VikingStyle.Clearance(12f, 5f) - 6f;   // border, used to clear corner decorations
      InventoryLook.MatchInventory(winGo.GetComponent<Image>(), win, 19, 12f, 5f);
      VikingStyle.CloseX(win, Hide, pad - 6f);

      var titleGo = new GameObject("Title", typeof(RectTransform), typeof(Text));
      titleGo.transform.SetParent(win, false);
      _title = titleGo.GetComponent<Text>();
      _title.font = VikingStyle.Font();
      _title.fontSize = 22; _title.color = VikingStyle.Title; _title.alignment = TextAnchor.MiddleCenter; _title.raycastTarget = false;
      _title.text = "Multiworld";
      RectTransform tr = _title.rectTransform;
      tr.anchorMin = new Vector2(0f, 1f); tr.anchorMax = new Vector2(1f, 1f); tr.pivot = new Vector2(0.5f, 1f);
      // The title spans the width less both pads and 40 more, and sits pad below the window's top
      // edge.
      tr.anchoredPosition = new Vector2(0f, -pad); tr.sizeDelta = new Vector2(-(pad * 2f + 40f), 34f);

      var viewGo = new GameObject("View", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
      viewGo.transform.SetParent(win, false);
      RectTransform view = (RectTransform)viewGo.transform;
      view.anchorMin = Vector2.zero; view.anchorMax = Vector2.one;
      view.offsetMin = new Vector2(pad, pad); view.offsetMax = new Vector2(-pad, -pad - 40f);
      // An almost invisible Image still counts as a raycast target, so drags over empty parts of
      // the view reach the ScrollRect.
      viewGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);

      var contentGo = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
      contentGo.transform.SetParent(view, false);
      _content = (RectTransform)contentGo.transform;
      _content.anchorMin = new Vector2(0f, 1f); _content.anchorMax = new Vector2(1f, 1f); _content.pivot = new Vector2(0.5f, 1f);
      // The content is pinned to the top of the view; its height comes from the ContentSizeFitter
      // set below, so the 10 here is only a starting value.
      _content.anchoredPosition = Vector2.zero; _content.sizeDelta = new Vector2(0f, 10f);
      var vlg = contentGo.GetComponent<VerticalLayoutGroup>();
      vlg.spacing = 8f; vlg.padding = new RectOffset(4, 10, 4, 4);
      vlg.childControlWidth = true; vlg.childControlHeight = true; vlg.childForceExpandWidth = true; vlg.childForceExpandHeight = false;
      contentGo.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

      _scroll = viewGo.GetComponent<ScrollRect>();
      _scroll.content = _content; _scroll.viewport = view;
      _scroll.horizontal = false; _scroll.vertical = true;
      _scroll.movementType = ScrollRect.MovementType.Clamped;
      // With inertia off and movement clamped, the list stops where the wheel or drag leaves it
      // and never scrolls past either end.
      _scroll.inertia = false; _scroll.scrollSensitivity = 90f;
      _root.SetActive(false);
    }
  }

/// <summary>
/// Plain data for one cave room. Its lists are readonly and created with the node, so they are
/// never null; BranchLeft starts at -1 and the other counters at 0.
/// </summary>
internal sealed class CaveRoomNode{public int Index,Id;public CaveRoomType Type;public int Depth;public int TunnelChainRemaining;public Vector3 Center,Size;public Bounds WorldBounds;public readonly List<CaveDoorSpec> Doors=new List<CaveDoorSpec>();public readonly List<Vector2> DoorPointsXZ=new List<Vector2>();public readonly List<Vector3> OpenDoors=new List<Vector3>();public readonly List<float> OpenYaws=new List<float>();public bool HasBiome;public Heightmap.Biome Biome;public int Blocked;public bool SpineUsed,Turned,IsExitHall;public float InYaw=0f;public int TunnelRun=0;public bool HasChild=false;public int BranchLeft=-1;public bool IsRest=false;}
/// <summary>
/// Cave piece settings where every field starts with a value: prefab names, wall and doorway
/// heights, mist colour and density, and the two creature name lists.
/// </summary>
internal sealed class ScaryCavePieceSet{public string FloorPrefab="Cave_floor_1";public string CeilingPrefab="Cave_ceiling_1";public string WallPrefab="Cave_wall_1";public float WallSegmentHeight=2f;public float DoorwayClearHeight=3.5f;public string PillarPrefab="Cave_pillar_1";public string DimLightPrefab="piece_brazierfloor01";public string ChestPrefab="piece_chest_wood";public string SpookyPropPrefab="skeleton_pile";public string ForceEnvironment="Crypt";public Color MistColor=new Color(0.10f,0.12f,0.15f,1f);public float MistDensity=0.17f;public string[] CreaturePrefabs={"Skeleton_Poison","Draugr_Elite","Fenring_Cultist","Bat"};public string[] ElitePrefabs={"Draugr_Elite","Fenring_Cultist","SeekerBrute"};}
/// <summary>
/// Component for one generated dungeon. It holds the seed, theme key, origin, bounds and rooms, and
/// it keeps the spawned objects and run-time meshes in its own lists.
/// </summary>
internal sealed class ScaryCaveDungeonInstance:MonoBehaviour{public int Seed{get;set;}public string ThemeKey{get;set;}public Vector3 SiteOrigin{get;set;}public Bounds TotalBounds{get;set;}public readonly List<CaveRoomNode> Rooms=new List<CaveRoomNode>();public readonly List<GameObject> Spawned=new List<GameObject>();public readonly List<Mesh> Meshes=new List<Mesh>();public readonly List<Vector3> FloorV=new List<Vector3>();public Transform RockRoot;public Vector3 ReturnPos{get;set;}
  /// <summary>
  /// The Unity null check also skips entries whose meshes were already destroyed elsewhere.
  /// </summary>
  void OnDestroy()
  {
    // Free the meshes made at run time when the dungeon is removed.
    for (int i = 0; i < Meshes.Count; i++)
      if (Meshes[i] != null) UnityEngine.Object.Destroy(Meshes[i]);
  }

public bool HasReturn{get;set;}}
}
