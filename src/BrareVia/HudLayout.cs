/*
 * Keeps a player-editable layout for HUD elements: each tracked display can get a screen-pixel
 * offset and a size factor, stored in one config string and parsed lazily into _layout. Apply runs
 * periodic discovery (Find), which maps RectTransforms to keyed Part records in _parts, records
 * each part's base transform once, and in customise mode lets EditFrame turn mouse drags, wheel
 * ticks and Delete into _layout edits. It then writes base-plus-offset and base-times-scale onto
 * root parts, and re-places sub-parts from their measured screen centers. Resource bars and their
 * rings are left to LateApply, which works from bases it re-measures itself. Apart from layout,
 * the Guardian Power icon's sprite and visibility are reapplied every 2 seconds.
 */
using System;using System.Collections.Generic;using System.Linq;using BepInEx.Configuration;using UnityEngine;using UnityEngine.UI;using System.Globalization;
namespace BrareVia{
// Player-side HUD layout: a "customise" mode where every stock HUD display can be dragged around and resized (invisible grid snapping).
// Each tracked display is moved directly on its own RectTransform, relative to the base it had before it was first moved.
// Dependents (the number on top of the food icon) are tracked relative to the part they belong to. Resource bars and their rings are moved at a late frame instead.
internal static class HudLayout{
    /// <summary>
    /// Pressing this key toggles customise mode in Apply, except while ModalInput reports typing or
    /// the chat or console has focus.
    /// </summary>
    internal static ConfigEntry<KeyCode>Key;
    /// <summary>
    /// EditFrame rounds this value and uses at least 4 px. Drags snap the part's measured
    /// lower-left corner to multiples of it.
    /// </summary>
    internal static ConfigEntry<float>Grid;
    /// <summary>
    /// Serialized layout written by Store and read by Parse. The third field is always written as 0
    /// and is ignored on reading.
    /// </summary>
    internal static ConfigEntry<string>Saved;
    internal static ConfigEntry<bool>Boxes; // draw a border box and a name around every HUD part while customising
    /// <summary>
    /// Part key to saved Place, the in-memory copy of Saved. A part with no entry here is left in
    /// its stock state unless it was moved during this run, in which case Apply resets it once.
    /// </summary>
    private static readonly Dictionary<string,Place>_layout=new Dictionary<string,Place>();
    /// <summary>
    /// Every tracked display by key, rebuilt by Find. Keys look like "hud/&lt;name&gt;",
    /// "bar/&lt;name&gt;#&lt;n&gt;", "minimap", "own/...", or "&lt;parent key&gt;&gt;&lt;relative
    /// path&gt;" for sub-parts.
    /// </summary>
    private static readonly Dictionary<string,Part>_parts=new Dictionary<string,Part>();
    /// <summary>
    /// The raw string Parse last turned into _layout. Null forces the next Parse to rebuild.
    /// </summary>
    private static string _parsedFrom;
    public static void Init(ConfigFile cfg){
        Key=cfg.Bind("Window","HudLayoutKey",KeyCode.F8,EternalLocalization.ConfigText("Press to move and resize HUD parts with invisible grid snapping (press again to finish). Rotation is disabled."));
        Grid=cfg.Bind("Window","HudGridSize",20f,new ConfigDescription(EternalLocalization.ConfigText("The layout grid's spacing in screen pixels."),new AcceptableValueRange<float>(4f,200f)));
        Saved=cfg.Bind("Window","HudLayout","",EternalLocalization.ConfigText("Where you put the HUD's parts (set in the layout mode): part=x,y,angle,size;..."));
        Boxes=cfg.Bind("Window","HudLayoutBoxes",false,EternalLocalization.ConfigText("Show a muted-gold outline and a name on every HUD part in layout mode. Off: only the name of the part under the pointer."));
        // An outside edit of the config value clears the cache marker, so the next Parse reloads
        // _layout from the new text.
        Saved.SettingChanged+=(s,a)=>_parsedFrom=null;}
    /// <summary>
    /// Rebuilds _layout only when the raw text differs from the last parse. Example:
    /// "hud/Health=12.5,-40,0,1.2" gives key "hud/Health", offset (12.5,-40) and scale 1.2.
    /// </summary>
    private static void Parse(){string raw=Saved.Value??"";if(raw==_parsedFrom)return;_parsedFrom=raw;_layout.Clear();
        // The key ends at the last '=', so the rest splits on commas. Segments with no '=', a
        // leading '=', or fewer than four fields are skipped.
        foreach(string seg in raw.Split(';')){int eq=seg.LastIndexOf('=');if(eq<=0)continue;var f=seg.Substring(eq+1).Split(',');if(f.Length<4)continue;
            float F(string s){return float.TryParse(s,System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out var v)?v:0f;}
            // Unreadable numbers become 0. The scale is clamped to 0.3..4, so a missing or zero
            // scale loads as 0.3. A duplicated key keeps its last segment.
            _layout[seg.Substring(0,eq)]=new Place{Off=new Vector2(F(f[0]),F(f[1])),Rot=0f,Scale=Mathf.Clamp(F(f[3]),0.3f,4f)};}}
    /// <summary>
    /// Writes every entry as key=x,y,0,scale, with numbers formatted by aas (at most two decimals,
    /// invariant culture).
    /// </summary>
    private static void Store(){Saved.Value=string.Join(";",_layout.Select(kv=>kv.Key+"="+aas(kv.Value.Off.x)+","+aas(kv.Value.Off.y)+",0,"+aas(kv.Value.Scale)));
        // The assignment above can fire SettingChanged, which clears _parsedFrom. Setting it again
        // here stops the next Parse from rebuilding _layout from its own output. A failed config
        // save is ignored.
        _parsedFrom=Saved.Value;try{BrareViaPlugin.Instance.Config.Save();}catch{}}
    /// <summary>
    /// Place is a struct, so callers get a copy. Changes must be written back into _layout, as
    /// EditFrame does. An unsaved key yields a zero offset with scale 1.
    /// </summary>
    private static Place Get(string key){Parse();return _layout.TryGetValue(key,out var p)?p:new Place{Scale=1f};}
    // the own parts' offset converted into their parent's own space (the drag math is pixels)
    internal static Vector2 OwnOffset(string key,RectTransform rt){var p=Get(key);if(p.Off==Vector2.zero||rt==null||rt.parent==null)return Vector2.zero;
        // Divides each axis of the pixel offset by the parent's lossy scale. Example: offset
        // (100,0) under a parent with lossy scale 2 gives (50,0). The 0.0001 floor avoids division
        // by zero.
        var sc=rt.parent.lossyScale;return new Vector2(p.Off.x/Mathf.Max(0.0001f,sc.x),p.Off.y/Mathf.Max(0.0001f,sc.y));}
    internal static Vector2 OwnOffsetPx(string key)=>Get(key).Off;
    // the mod's own displays, registered under the keys below; they place themselves from OwnOffset
    internal static readonly Dictionary<string,RectTransform> Own=new Dictionary<string,RectTransform>();
    /// <summary>
    /// Keys of the mod's own displays. Find labels them, and Apply changes only their scale and
    /// rotation, never their position.
    /// </summary>
    internal const string HotbarKey="own/hotbar",CompassKey="own/compass",TargetKey="own/target",SoulsKey="own/souls",NornKey="own/norn";

    /// <summary>
    /// One-line diagnostic giving the sizes of the part table and the PoV-ownership cache.
    /// </summary>
    internal static string Census()=>$"HUD parts {_parts.Count}, PoV-owner cache {_povOwned.Count}";
    /// <summary>
    /// Passed by reference to Fight.Postpone, which decides when discovery outside customise mode
    /// is held back.
    /// </summary>
    private static float _findDefer=-1f;
    /// <summary>
    /// Each source below claims transforms in order: HUD root children, Guardian Power, PoV skill
    /// points, quick-slot bars, minimap, sub-parts, own displays. Because a RectTransform can be
    /// claimed only once, an earlier source keeps it under its own key.
    /// </summary>
    private static void Find(){float findNow=Time.unscaledTime;_nextFind=findNow+Jit.Of(2f);
        var seen=new HashSet<string>();var claimedTransforms=new HashSet<RectTransform>();var hud=Hud.instance;var root=hud!=null?hud.m_rootObject:null;
        // Skips null or already-claimed transforms before marking the key seen. A known key still
        // pointing at the same transform keeps its Part, and so its captured base. Otherwise a
        // fresh Part replaces it, and its base is captured again on the next Apply.
        void Add(string partKey,string label,RectTransform partRt,bool own){if(partRt==null||!claimedTransforms.Add(partRt))return;seen.Add(partKey);if(IsGuardianPowerName(partRt.name))RestoreGuardianPowerIcon(partRt);if(_parts.TryGetValue(partKey,out var known)&&known.Rt==partRt)return;_parts[partKey]=new Part{Key=partKey,Label=label,Rt=partRt,Own=own,ExternalOwned=!own&&(DetachableByAssembly(partRt)||ContainsExternalModComponent(partRt,null)||IsPoVOwnedTransform(partRt)||IsRuntimeOwnedHudGroup(partRt.name)||IsPoVResourceName(partRt.name))};}
        if(root!=null)
        {
        // Screen size in pixels, compared below with each child's screen rectangle.
        Vector2 fs=new Vector2(Screen.width,Screen.height);
        foreach(Transform ch in root.transform){var rt=ch as RectTransform;if(rt==null||(HotbarPlace.Bar!=null&&ch==HotbarPlace.Bar)||Own.ContainsValue(rt))continue;
            // Example at 1920x1080: a child at least 1536x864 is skipped. A child that is wide but
            // short, such as a full-width strip, is kept.
            var b=ScreenRect(rt);if(b.width>=fs.x*0.8f&&b.height>=fs.y*0.8f)continue;// a full-screen overlay (a death or damage-over-time vignette): not a HUD bar
            // Siblings with the same name get "#<sibling index>" so both can be tracked.
            string key="hud/"+ch.name;if(seen.Contains(key))key+="#"+ch.GetSiblingIndex();
            Add(key,Nice(ch.name),rt,false);}
        }
        try{FindGuardianPowerWidget(hud,root,Add);}catch(Exception e){try{BrareViaPlugin.Log.LogWarning("HUD layout: Guardian Power discovery failed: "+e.Message);}catch{}}
        // Skill-point discovery runs only in customise mode, or when a skill-point entry is saved.
        try{if(Editing||_layout.Keys.Any(k=>k.StartsWith("pov/skill-points/",StringComparison.Ordinal))){
                // Outside customise mode it rescans at most every 30 s. In between, the known keys
                // are marked seen so the pruning below does not drop them.
                if(Editing||Time.unscaledTime>=_nextPovPoints){_nextPovPoints=Time.unscaledTime+30f;FindPovSkillPointDisplay(root,Add,seen);}
                else foreach(string key in _parts.Keys)if(key.StartsWith("pov/skill-points/",StringComparison.Ordinal))seen.Add(key);}}catch{}
        try{
        // quick-slot bars, in a stable order so their keys stay the same between sessions
        int barIndex=0;foreach(var bar in SlotLook.Bars().Where(b=>b!=null).OrderBy(b=>Path(b.transform),StringComparer.Ordinal).ToList())
        {if(bar==null||(HotbarPlace.Bar!=null&&bar.transform==HotbarPlace.Bar))continue;// the hotbar mover's bar is placed by that mover
            // Bars directly under the HUD root are skipped, since the root pass already tracks
            // them. The running index keeps two bars with the same name under separate keys.
            if(!(bar.transform is RectTransform rt)||(root!=null&&rt.parent==root.transform))continue;var key="bar/"+bar.name+"#"+(barIndex++);
            Add(key,"Quick slots ("+Nice(bar.name)+")",rt,false);
            if(_parts.TryGetValue(key,out var barPart)&&root!=null&&rt.parent!=root.transform){
                // Among root parts that contain the bar, ordering by depth and taking the last
                // picks the innermost one as its parent.
                Part parent=_parts.Values.Where(x=>x!=barPart&&x.Parent==null&&x.Rt!=null&&rt.transform.IsChildOf(x.Rt)).OrderBy(x=>Depth(x.Rt)).LastOrDefault();
                // Follow is set only for a food bar inside a health group. ApplySub hands such
                // parts to ApplyText, which keeps their screen size when the parent is scaled.
                if(parent!=null){barPart.Parent=parent;barPart.Pinned=false;barPart.Follow=IsFoodGroup(barPart)&&IsHealthGroup(parent);
                    barPart.ExternalOwned=OwnedByOtherMod(rt,parent.Rt)||ContainsExternalModComponent(rt,parent.Rt)||IsRuntimeOwnedHudGroup(rt.name);}}}}
        catch{}
        // The small minimap root is read by field name, and any failure is ignored.
        try{if(Minimap.instance!=null)Add("minimap","Minimap",Fast.Field<GameObject>(Minimap.instance,"m_smallRoot")?.transform as RectTransform,false);}catch{}
        // two-level parts: their children are discovered live on every find
        foreach(var p in _parts.Values.Where(p=>!p.Own&&p.Parent==null&&p.Rt!=null).ToList())
        {p.Pinned=Detachable(p.Rt);// kept in place until the player actually moves it
            // Sub-part keys join the parent key and RelPath with '>'. A new Part is made only when
            // the key is new or its transform changed. Follow is set only when the sub-part is
            // external and is a food group inside a health group.
            foreach(var r in SubParts(p.Rt)){if(r==null)continue;if(!claimedTransforms.Add(r))continue;var sk=p.Key+">"+RelPath(r,p.Rt);seen.Add(sk);if(!_parts.TryGetValue(sk,out var ex)||ex.Rt!=r){bool external=OwnedByOtherMod(r,p.Rt)||ContainsExternalModComponent(r,p.Rt)||IsRuntimeOwnedHudGroup(r.name)||IsPoVResourceName(RelPath(r,p.Rt));var np=new Part{Key=sk,Label=p.Label+" > "+Nice(r.name),Rt=r,Parent=p,Follow=false,ExternalOwned=external,Pinned=false};np.Follow=external&&IsFoodGroup(np)&&IsHealthGroup(p);_parts[sk]=np;}}}
        // Keys not listed here, including TargetKey, get the label "Target health".
        foreach(var o in Own)Add(o.Key,o.Key==HotbarKey?"Hotbar":o.Key==CompassKey?"Compass":o.Key==SoulsKey?"Souls":o.Key==NornKey?"Norn Stone":o.Key=="own/fps"?"Frame rate":o.Key=="own/xp"?"Experience":o.Key=="eternal/faith"?"Faith":o.Key=="own/dungeonmap"?"Dungeon map":"Target health",o.Value,true);
        // Drops parts that were not re-found in this pass or whose transform was destroyed.
        foreach(var key in _parts.Keys.ToList())if(!seen.Contains(key)||_parts[key].Rt==null)_parts.Remove(key);
        // Saved entries for children of Guardian Power parts are removed, and the layout is saved
        // once if any were.
        bool guardianLayoutCleaned=false;foreach(var optional in _parts.Values)if(optional!=null&&optional.Parent!=null&&IsGuardianPowerPart(optional.Parent)&&_layout.Remove(optional.Key))guardianLayoutCleaned=true;
        if(guardianLayoutCleaned)Store();
        RefreshPoVResourceAdornmentLocks();
        EnsureLate();
        // Saved entries are dropped for parts that Apply will not move: resource parts and rings,
        // and external parts the layout key may not move. Movable bars are exempt because
        // LateApply places them.
        bool visiblePoVResourcesCleaned=false;
        foreach(var part in _parts.Values)
            if(part!=null&&!IsMovableBar(part)&&(IsPoVResourcePart(part)||IsPoVResourceAdornment(part)||(part.ExternalOwned&&!IsF8MovableExternalPart(part)))&&_layout.Remove(part.Key))visiblePoVResourcesCleaned=true;
        if(visiblePoVResourcesCleaned)Store();
    }
    // Guardian Power widget: found through the Hud's own power/icon fields and lifted to its smallest sensibly sized ancestor below the HUD root.
    private static void FindGuardianPowerWidget(Hud hud,GameObject hudRoot,Action<string,string,RectTransform,bool> add){if(hud==null||hudRoot==null||add==null)return;
        Transform hudTransform=hudRoot.transform;var discovered=new List<UnityEngine.RectTransform>();
        for(Type type=hud.GetType();type!=null;type=type.BaseType)
        foreach(System.Reflection.FieldInfo field in type.GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.DeclaredOnly)){
            string low=(field.Name??string.Empty).ToLowerInvariant();if(low.Contains("power")&&(low.Contains("icon")||low.Contains("guardian"))){object value=null;try{value=field.GetValue(hud);}catch{}
                Transform found=null;Component component=value as Component;if(component!=null)found=component.transform;else{GameObject go=value as GameObject;if(go!=null)found=go.transform;else{Transform t=value as Transform;if(t!=null)found=t;}}
                if(found==null||(!found.IsChildOf(hudTransform)&&found!=hudTransform))continue;
                // Climbs from the field's parent until a rectangle's drawn bounds are at least
                // 24x20 and at most 45% by 35% of the screen (864x378 at 1920x1080). If no
                // ancestor qualifies, it stops at the child directly under the HUD root.
                Transform owner=found.parent!=null?found.parent:found;while(owner.parent!=null&&owner.parent!=hudTransform){RectTransform candidate=owner as RectTransform;if(candidate!=null){Rect r=Bounds(candidate);if(r.width>=24f&&r.height>=20f&&r.width<=Screen.width*0.45f&&r.height<=Screen.height*0.35f)break;}owner=owner.parent;}
                RectTransform ownerRt=owner as RectTransform;if(ownerRt!=null&&!discovered.Contains(ownerRt))discovered.Add(ownerRt);
            }}
        foreach(RectTransform candidate in discovered)
        {
            Part existing=_parts.Values.FirstOrDefault(p=>p!=null&&p.Rt==candidate);
            // A widget already tracked under another key is re-added under that key so it counts
            // as seen. It is relabelled unless its name already reads as a Guardian Power part,
            // and it is marked external.
            if(existing!=null){add(existing.Key,existing.Label,candidate,false);if(!IsGuardianPowerPart(existing))existing.Label="Guardian Power";existing.ExternalOwned=true;continue;}
            // New widgets are keyed by their transform Path and, like quick-slot bars, get the
            // innermost containing root part as parent.
            string key="hud/guardianpower/"+Path(candidate);add(key,"Guardian Power",candidate,false);
            if(!_parts.TryGetValue(key,out Part tracked))continue;
            tracked.ExternalOwned=true;
            Part guardianParent=_parts.Values.Where(x=>x!=tracked&&x.Parent==null&&x.Rt!=null&&candidate!=x.Rt&&candidate.transform.IsChildOf(x.Rt)).OrderBy(x=>Depth(x.Rt)).LastOrDefault();
            if(guardianParent!=null)tracked.Parent=guardianParent;
        }
    }
    /// <summary>
    /// Scans every Transform, including prefabs and inactive ones, for an active UI text mentioning
    /// skill or available points. At most one display is added per call, because each accepted one
    /// ends the loop through break or return.
    /// </summary>
    private static void FindPovSkillPointDisplay(GameObject hudRoot,Action<string,string,RectTransform,bool> add,HashSet<string> seen){
        if(!PovBridge.Present)return;
        // Resources.FindObjectsOfTypeAll includes prefabs and inactive scene objects: only active texts that read as a skill-point total are accepted,
        // and only when the text or an ancestor below the HUD root carries a Path of Valheim component.
        var povInfo=BepInEx.Bootstrap.Chainloader.PluginInfos["treextr.pathofvalheiman"];System.Reflection.Assembly povAssembly=povInfo!=null&&povInfo.Instance!=null?povInfo.Instance.GetType().Assembly:null;if(povAssembly==null)return;
        foreach(Transform text in Resources.FindObjectsOfTypeAll<Transform>()){
            if(text==null||!text.gameObject.activeInHierarchy||!(text is RectTransform textRect)||!IsText(text))continue;
            string value=ReadUiText(text);if(string.IsNullOrEmpty(value))continue;string low=value.ToLowerInvariant();
            bool bySignature=low.Contains("skill point")||low.Contains("skill points")||low.Contains("available points");
            if(!bySignature)continue;
            Transform owner=null;
            // The owner is the text itself or its nearest ancestor that carries a component from
            // the PoV plugin's assembly. The walk stops before the HUD root.
            for(Transform t=text;t!=null&&(hudRoot==null||t!=hudRoot.transform);t=t.parent)
            {
                if(t.GetComponents<Component>().Any(c=>c!=null&&c.GetType().Assembly==povAssembly)){owner=t;break;}
            }
            if(owner==null)continue;
            // Prefers the text's parent as the movable target. If its drawn bounds fall outside
            // 12x8 to 75% by 50% of the screen, the owner is used when its own bounds fit.
            RectTransform target=text.parent as RectTransform??textRect;
            Rect bounds=Bounds(target);if(bounds.width<12f||bounds.height<8f||bounds.width>Screen.width*.75f||bounds.height>Screen.height*.5f)
            {
                RectTransform pathOwner=owner as RectTransform;
                if(owner!=text&&pathOwner!=null){Rect ownerBounds=Bounds(pathOwner);if(ownerBounds.width>=12f&&ownerBounds.height>=8f&&ownerBounds.width<=Screen.width*.75f&&ownerBounds.height<=Screen.height*.5f)target=pathOwner;}
            }
            if(target==null)continue;
            string key="pov/skill-points/"+Path(target);if(seen.Contains(key))continue;
            add(key,"PoV skill points",target,false);seen.Add(key);
            // Without a tracked entry, a HUD root or a parent transform, the display stays a root
            // part.
            if(!_parts.TryGetValue(key,out Part candidate)||hudRoot==null||target.parent==null)break;
            // grouped under the deepest root part that contains it
            Part skillParent=_parts.Values.Where(x=>x!=candidate&&x.Parent==null&&x.Rt!=null&&target.transform.IsChildOf(x.Rt)).OrderBy(x=>Depth(x.Rt)).LastOrDefault();
            if(skillParent==null)break;
            // Unpinned so it can be moved at once, like other sub-parts.
            candidate.Parent=skillParent;candidate.Pinned=false;return;
        }
    }
    /// <summary>
    /// Reads any public string property named "text" on the components, so both uGUI and
    /// TextMeshPro texts are read without referencing either type. It returns the first non-empty
    /// value, or null.
    /// </summary>
    private static string ReadUiText(Transform t){
        foreach(Component c in t.GetComponents<Component>())
        {
            if(c==null)continue;
            try{var p=c.GetType().GetProperty("text",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public);if(p!=null&&p.PropertyType==typeof(string)&&p.GetValue(c,null) is string s&&!string.IsNullOrEmpty(s))return s;}
            catch{}
        }
        return null;
    }
    // a part another mod owns (or the food group) is kept in place until the player moves it
private static bool Detachable(Transform t){if(t.name.IndexOf("food",StringComparison.OrdinalIgnoreCase)>=0)return true;
        // True for names containing "food" (any case), or for any MonoBehaviour whose assembly
        // name does not start with "assembly_" or "Unity" and is neither Assembly-CSharp nor this
        // mod's assembly.
        foreach(var mb in t.GetComponents<MonoBehaviour>()){if(mb==null)continue;var asm=mb.GetType().Assembly.GetName().Name;
            if(asm.StartsWith("assembly_",StringComparison.OrdinalIgnoreCase)||asm.StartsWith("Unity",StringComparison.OrdinalIgnoreCase)||asm=="Assembly-CSharp"||asm==typeof(HudLayout).Assembly.GetName().Name)continue;return true;}return false;}
    private static bool DetachableByAssembly(Transform t){// true when a component comes from neither the game, Unity nor this mod
        foreach(var mb in t.GetComponents<MonoBehaviour>()){if(mb==null)continue;var asm=mb.GetType().Assembly.GetName().Name;
            if(asm.StartsWith("assembly_",StringComparison.OrdinalIgnoreCase)||asm.StartsWith("Unity",StringComparison.OrdinalIgnoreCase)||asm=="Assembly-CSharp"||asm==typeof(HudLayout).Assembly.GetName().Name)continue;return true;}return false;}
    /// <summary>
    /// Checks t and each ancestor up to, but not including, stop.
    /// </summary>
    private static bool OwnedByOtherMod(Transform t,Transform stop){for(;t!=null&&t!=stop;t=t.parent)if(DetachableByAssembly(t))return true;return false;}
    /// <summary>
    /// Applies the same assembly test as DetachableByAssembly to root and all of its descendants,
    /// inactive ones included.
    /// </summary>
    private static bool ContainsExternalModComponent(Transform root,Transform stop){
        if(root==null)return false;
        foreach(MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(true)){if(mb==null)continue;Transform candidate=mb.transform;if(stop!=null&&candidate!=root&&!candidate.IsChildOf(root))continue;
            string asm=mb.GetType().Assembly.GetName().Name;if(asm.StartsWith("assembly_",StringComparison.OrdinalIgnoreCase)||asm.StartsWith("Unity",StringComparison.OrdinalIgnoreCase)||asm=="Assembly-CSharp"||asm==typeof(HudLayout).Assembly.GetName().Name)continue;return true;}return false;}
    /// <summary>
    /// Lowercased key, label and transform name joined with spaces, e.g. "hud/healthpanel health
    /// healthpanel". It is rebuilt after 5 s or when the part's transform changes, and the
    /// substring classifiers below test it.
    /// </summary>
    private static string LowerName(Part p){if(p.LowerAt<0f||Time.unscaledTime-p.LowerAt>5f||p.LowerFor!=p.Rt){p.Lower=(p.Key+" "+p.Label+" "+(p.Rt!=null?p.Rt.name:"")).ToLowerInvariant();p.LowerAt=Time.unscaledTime;p.LowerFor=p.Rt;}return p.Lower;}
    private static bool IsFoodGroup(Part p){if(p==null)return false;var low=LowerName(p);return low.Contains("food")||low.Contains("clock")||low.Contains("timer");}
    private static bool IsHealthGroup(Part p){if(p==null)return false;var low=LowerName(p);return low.Contains("health");}
    private static bool IsStatusGroup(Part p){if(p==null)return false;var low=LowerName(p);return low.Contains("status")||low.Contains("buff")||low.Contains("effect");}
    private static bool IsQuickslotPart(Part p){if(p==null)return false;var low=LowerName(p);return low.Contains("potion")||low.Contains("arrow")||low.Contains("food")||low.Contains("quickslot")||low.Contains("quick slot")||low.Contains("quick slots");}
    // which externally owned parts the layout mode may still move
    private static bool IsF8MovableExternalPart(Part p){if(p==null)return false;
        // cached for 3 seconds per part
        if(p.F8At>=0f&&Time.unscaledTime-p.F8At<3f)return p.F8Val;
        // The verdict is recomputed at most every 3 s per part, so a renamed transform can take
        // that long to be noticed.
        p.F8Val=IsF8MovableExternalPartRaw(p);p.F8At=Time.unscaledTime;return p.F8Val;}
    /// <summary>
    /// Anything under a transform whose name mentions equipment is never movable. Otherwise only
    /// root health or status parts, Guardian Power parts, and their direct children qualify.
    /// </summary>
    private static bool IsF8MovableExternalPartRaw(Part p){if(p==null)return false;
        for(Transform t=p.Rt;t!=null;t=t.parent){string nm=(t.name??"").ToLowerInvariant();if(nm.Contains("equipment")||nm.Contains("equipwindow")||nm.Contains("equip_window"))return false;}
        // a root health or status display is movable; Guardian Power parts and their children are too
        if(p.Parent==null&&(IsHealthGroup(p)||IsStatusGroup(p)))return true;
        return IsGuardianPowerPart(p)||IsGuardianPowerPart(p.Parent);}
    /// <summary>
    /// A name containing any of these markers makes Find mark the part ExternalOwned, so Apply
    /// leaves it alone unless IsF8MovableExternalPart allows it.
    /// </summary>
    private static bool IsRuntimeOwnedHudGroup(string name){if(string.IsNullOrEmpty(name))return false;var low=name.ToLowerInvariant();return low.Contains("potion")||low.Contains("arrow")||low.Contains("food")||low.Contains("quickslot")||low.Contains("quick slot")||low.Contains("stamina")||low.Contains("eitr")||low.Contains("adrenaline")||low.Contains("powerbar")||low.Contains("guardianpower")||low.Contains("guardian_power");}
    private static bool IsPoVResourceName(string name){if(string.IsNullOrEmpty(name))return false;var low=name.ToLowerInvariant();return low.Contains("adrenaline")||low.Contains("stamina")||low.Contains("eitr");}
    /// <summary>
    /// Finds the selected power's icon in three steps. First it scans Player fields named like
    /// "guardianPower", keeping an int hash, a non-empty string name, or an object that looks like
    /// a status effect. If that gives no object, it calls ObjectDB.GetStatusEffect with the hash,
    /// then with the name. As a last step it calls the player's GetGuardianPower(). Every failure
    /// is logged through the throttled diagnostic, and the method returns null.
    /// </summary>
    private static Sprite GetSelectedGuardianPowerSprite(){
        try{Player player=Player.m_localPlayer;if(player==null){LogGuardianIconDiagnostic("selection: local player is null");return null;}
            object effect=null;string selectedName=null;int? selectedHash=null;var fieldNames=new List<string>();
            for(Type t=player.GetType();t!=null&&t!=typeof(object);t=t.BaseType)foreach(var field in t.GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.DeclaredOnly)){if(field.Name.IndexOf("guardianPower",StringComparison.OrdinalIgnoreCase)<0)continue;object raw=null;try{raw=field.GetValue(player);}catch{}fieldNames.Add(field.Name+"="+(raw==null?"<null>":(raw is string)?(string)raw:raw.GetType().FullName));
                // Only a field whose name contains "guardianPowerHash" and holds an int is taken
                // as the hash.
                if(field.Name.IndexOf("guardianPowerHash",StringComparison.OrdinalIgnoreCase)>=0&&raw is int hashValue)selectedHash=hashValue;
                if(raw is string selectedString&&selectedString.Length>0)selectedName=selectedString;else if(raw!=null&&(raw.GetType().Name.IndexOf("StatusEffect",StringComparison.OrdinalIgnoreCase)>=0||raw.GetType().GetField("m_icon",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!=null))effect=raw;}
            // If Player carries only the selection's hash or name, ObjectDB.GetStatusEffect supplies the object
            if(effect==null&&ObjectDB.instance!=null){
                ObjectDB database=ObjectDB.instance;
                // Finds the one-parameter overload by reflection, from the most derived type
                // upward, and stops at the first non-null result.
                if(selectedHash.HasValue){for(Type t=database.GetType();t!=null&&effect==null;t=t.BaseType)foreach(System.Reflection.MethodInfo method in t.GetMethods(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.DeclaredOnly)){if(method.Name!="GetStatusEffect")continue;var parameters=method.GetParameters();if(parameters.Length!=1||parameters[0].ParameterType!=typeof(int))continue;try{effect=method.Invoke(database,new object[]{selectedHash.Value});}catch{}if(effect!=null)break;}}
                if(effect==null&&!string.IsNullOrEmpty(selectedName)){for(Type t=database.GetType();t!=null&&effect==null;t=t.BaseType)foreach(System.Reflection.MethodInfo method in t.GetMethods(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.DeclaredOnly)){if(method.Name!="GetStatusEffect")continue;var parameters=method.GetParameters();if(parameters.Length!=1||parameters[0].ParameterType!=typeof(string))continue;try{effect=method.Invoke(database,new object[]{selectedName});}catch{}if(effect!=null)break;}}
            }
            // last resort: the player's own GetGuardianPower()
            if(effect==null)for(Type sourceType=player.GetType();sourceType!=null&&effect==null;sourceType=sourceType.BaseType){
                System.Reflection.MethodInfo method=sourceType.GetMethod("GetGuardianPower",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic,null,Type.EmptyTypes,null);
                if(method!=null){try{effect=method.Invoke(player,null);}catch{}}}
            if(effect==null){LogGuardianIconDiagnostic("selection fields=["+string.Join("; ",fieldNames)+"] selected='"+(selectedName??"<none>")+"' hash="+(selectedHash.HasValue?selectedHash.Value.ToString():"<none>")+" ObjectDB="+(ObjectDB.instance!=null?"present":"null")+" effect=<null>");return null;}
            // The icon may be declared as a field or a property named m_icon on any type in the
            // effect's hierarchy. The first non-null Sprite wins.
            for(Type t=effect.GetType();t!=null;t=t.BaseType)
            {
                var iconField=t.GetField("m_icon",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.DeclaredOnly);
                if(iconField!=null&&typeof(Sprite).IsAssignableFrom(iconField.FieldType)&&iconField.GetValue(effect) is Sprite sprite&&sprite!=null){LogGuardianIconDiagnostic("selection fields=["+string.Join("; ",fieldNames)+"] selected='"+(selectedName??"<object>")+"' effect="+effect.GetType().FullName+" iconField="+iconField.DeclaringType.FullName+"."+iconField.Name+" sprite="+sprite.name);return sprite;}
                var iconProperty=t.GetProperty("m_icon",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.DeclaredOnly);
                if(iconProperty!=null&&typeof(Sprite).IsAssignableFrom(iconProperty.PropertyType)&&iconProperty.GetValue(effect,null) is Sprite propertySprite&&propertySprite!=null){LogGuardianIconDiagnostic("selection fields=["+string.Join("; ",fieldNames)+"] selected='"+(selectedName??"<object>")+"' effect="+effect.GetType().FullName+" iconProperty="+iconProperty.DeclaringType.FullName+"."+iconProperty.Name+" sprite="+propertySprite.name);return propertySprite;}
            }
        }catch(Exception e){LogGuardianIconDiagnostic("selection exception: "+e.GetType().Name+": "+e.Message);}
        LogGuardianIconDiagnostic("selection: no m_icon Sprite found");return null;}
    /// <summary>
    /// State for LogGuardianIconDiagnostic: the earliest time the next message may be logged, and
    /// the text of the last one.
    /// </summary>
    private static float _nextGuardianIconDiagnostic=0f;private static string _lastGuardianIconDiagnostic=null;
    // throttled: a repeated message, or any within 10 seconds of the last, is dropped
    private static void LogGuardianIconDiagnostic(string message){if(Time.unscaledTime<_nextGuardianIconDiagnostic||message==_lastGuardianIconDiagnostic)return;_nextGuardianIconDiagnostic=Time.unscaledTime+10f;_lastGuardianIconDiagnostic=message;try{BrareViaPlugin.Log.LogInfo("Guardian icon diagnostic: "+message);}catch{}}
    // puts the selected power's sprite back on the HUD's Guardian Power icon and makes that icon visible
    private static void RestoreGuardianPowerIcon(RectTransform root){try{
            // Runs when Find adds a Guardian-named transform, and from Apply every 2 s. Without a
            // sprite or a HUD root it only logs.
            Sprite selectedSprite=GetSelectedGuardianPowerSprite();Hud hud=Hud.instance;
            if(selectedSprite==null||hud==null||hud.m_rootObject==null){LogGuardianIconDiagnostic("repair blocked: sprite="+(selectedSprite!=null?selectedSprite.name:"<null>")+" hud="+(hud!=null?"present":"null")+" hudRoot="+(hud!=null&&hud.m_rootObject!=null?"present":"null")+" searchRoot="+(root!=null?root.name:"<null>"));return;}
            Image activeIcon=null;
            // The first Image reachable from a power/icon Hud field is preferred. A field may hold
            // the Image itself, or a Component or GameObject that carries one.
            for(Type t=hud.GetType();t!=null&&activeIcon==null;t=t.BaseType){foreach(var field in t.GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.DeclaredOnly)){string low=field.Name.ToLowerInvariant();if(!(low.Contains("power")&&(low.Contains("icon")||low.Contains("guardian"))))continue;try{object raw=field.GetValue(hud);activeIcon=raw as Image;if(activeIcon==null&&raw is Component component)activeIcon=component.GetComponent<Image>();if(activeIcon==null&&raw is GameObject gameObject)activeIcon=gameObject.GetComponent<Image>();}catch{}if(activeIcon!=null)break;}}
            RectTransform searchRoot=root!=null?root:hud.m_rootObject.transform as RectTransform;
            // Fallbacks under the search root, which is the given root or the whole HUD root when
            // null: an Image already showing the selected sprite, then one with a Guardian or
            // power-icon name, then the Image on a container with a Guardian Power name.
            if(activeIcon==null&&searchRoot!=null){Image[] images=searchRoot.GetComponentsInChildren<Image>(true);activeIcon=images.FirstOrDefault(i=>i!=null&&i.sprite==selectedSprite);if(activeIcon==null)activeIcon=images.FirstOrDefault(i=>i!=null&&(i.name.IndexOf("guardian",StringComparison.OrdinalIgnoreCase)>=0||i.name.IndexOf("powericon",StringComparison.OrdinalIgnoreCase)>=0||i.name.IndexOf("power_icon",StringComparison.OrdinalIgnoreCase)>=0));
                if(activeIcon==null){Transform container=searchRoot.GetComponentsInChildren<Transform>(true).FirstOrDefault(x=>x!=null&&(x.name.IndexOf("guardianpower",StringComparison.OrdinalIgnoreCase)>=0||x.name.IndexOf("guardian_power",StringComparison.OrdinalIgnoreCase)>=0));if(container!=null)activeIcon=container.GetComponent<Image>();}}
            if(activeIcon==null){var searchedImages=(searchRoot!=null?searchRoot.GetComponentsInChildren<Image>(true):new Image[0]).Where(i=>i!=null).Select(i=>i.name+"[sprite="+(i.sprite!=null?i.sprite.name:"<null>")+",active="+i.gameObject.activeInHierarchy+",enabled="+i.enabled+"]").Take(20);LogGuardianIconDiagnostic("repair target missing: sprite="+selectedSprite.name+" hudFields="+string.Join(",",hud.GetType().GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic).Where(f=>f.Name.IndexOf("power",StringComparison.OrdinalIgnoreCase)>=0||f.Name.IndexOf("guardian",StringComparison.OrdinalIgnoreCase)>=0).Select(f=>f.Name+":"+f.FieldType.Name))+" imageCandidates=["+string.Join("; ",searchedImages)+"]");return;}
            LogGuardianIconDiagnostic("repair target="+activeIcon.name+" path="+Path(activeIcon.transform)+" sprite="+selectedSprite.name+" previous="+(activeIcon.sprite!=null?activeIcon.sprite.name:"<null>")+" active="+activeIcon.gameObject.activeInHierarchy+" enabled="+activeIcon.enabled);
            // Activates every inactive object from the icon up to and including the HUD root. If
            // the icon is not under the HUD root, the whole ancestor chain is activated.
            for(Transform t=activeIcon.transform;t!=null;t=t.parent){if(!t.gameObject.activeSelf)t.gameObject.SetActive(true);if(t==hud.m_rootObject.transform)break;}
            if(activeIcon.sprite!=selectedSprite)activeIcon.sprite=selectedSprite;
            if(!activeIcon.enabled)activeIcon.enabled=true;
            if(activeIcon.raycastTarget)activeIcon.raycastTarget=false;
            // The icon stops being a raycast target, and any alpha below 0.99 is set to exactly 1.
            var c=activeIcon.color;if(c.a<.99f){c.a=1;activeIcon.color=c;}
            }catch{}
    }
    /// <summary>
    /// Same markers as IsGuardianPowerPart, tested on a single transform name. Any name containing
    /// "powerbar" also counts.
    /// </summary>
    private static bool IsGuardianPowerName(string name){if(string.IsNullOrEmpty(name))return false;var low=name.ToLowerInvariant();return low.Contains("guardianpower")||low.Contains("guardian_power")||low.Contains("guardian power")||low.Contains("guardianpowerhud")||low.Contains("powerbar");}
    private static bool IsGuardianPowerPart(Part p){if(p==null)return false;var low=LowerName(p);return low.Contains("guardianpower")||low.Contains("guardian_power")||low.Contains("guardian power")||low.Contains("guardianpowerhud")||low.Contains("powerbar");}
    // parts that Path of Valheim's own components sit on (the part itself or an ancestor)
    private static Dictionary<RectTransform,KeyValuePair<float,bool>> _povOwned=new Dictionary<RectTransform,KeyValuePair<float,bool>>();private static readonly List<Component> _comps=new List<Component>();private static Dictionary<RectTransform,ResState> _res=new Dictionary<RectTransform,ResState>();private static Dictionary<RectTransform,Part> _adornAnchor=new Dictionary<RectTransform,Part>();
    /// <summary>
    /// Cached verdicts expire after 3 s. The whole cache is cleared once it holds more than 400
    /// transforms, which limits growth as HUD objects are recreated.
    /// </summary>
    private static bool IsPoVOwnedTransform(RectTransform rt){if(rt==null||!PovBridge.Present)return false;
        // Render paths ask this for the same transform many times per second; the PoV-owned verdict is scoped to the transform, cache briefly (Hud rebuilds).
        if(_povOwned.TryGetValue(rt,out var cached)&&Time.unscaledTime-cached.Key<3f)return cached.Value;if(_povOwned.Count>400)_povOwned.Clear();
        bool verdict=IsPoVOwnedTransformRaw(rt);_povOwned[rt]=new KeyValuePair<float,bool>(Time.unscaledTime,verdict);return verdict;}
    private static bool IsPoVOwnedTransformRaw(RectTransform rt){if(rt==null||!PovBridge.Present)return false;
        // Walks the transform and all of its ancestors up to the scene root. The shared _comps
        // list is filled and cleared at each level.
        try{BepInEx.PluginInfo pi=null;if(BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman",out pi)&&pi!=null&&pi.Instance!=null){System.Reflection.Assembly pov=pi.Instance.GetType().Assembly;for(Transform t=rt;t!=null;t=t.parent){t.GetComponents<Component>(_comps);for(int comp=0;comp<_comps.Count;comp++)if(_comps[comp]!=null&&_comps[comp].GetType().Assembly==pov){_comps.Clear();return true;}_comps.Clear();}}}catch{}
        return false;}
    /// <summary>
    /// A part counts as PoV-owned when its own transform or its parent part's transform does.
    /// </summary>
    private static bool IsPoVOwnedPart(Part p)=>p!=null&&(IsPoVOwnedTransform(p.Rt)||(p.Parent!=null&&IsPoVOwnedTransform(p.Parent.Rt)));
    // The translucent 'rings' around resource bars are untagged siblings, discovered by proximity. All locked.
    private static readonly HashSet<Transform> _povResourceAdornmentRoots=new HashSet<Transform>();
    /// <summary>
    /// Rebuilds the ring set and the ring-to-anchor map from scratch on each Find, so rings of
    /// destroyed rows disappear.
    /// </summary>
    private static void RefreshPoVResourceAdornmentLocks(){
        _povResourceAdornmentRoots.Clear();_adornAnchor.Clear();
        // Only parts whose transform names mention adrenaline or stamina can claim a ring. Eitr
        // rows never do.
        try{var pov=_parts.Values.Where(p=>p!=null&&p.Rt!=null&&((p.Rt.name??"").IndexOf("adrenaline",StringComparison.OrdinalIgnoreCase)>=0||(p.Rt.name??"").IndexOf("stamina",StringComparison.OrdinalIgnoreCase)>=0)).ToList();
            // each adrenaline/stamina row claims the nearest small image sibling within 120 px as its ring; a ring is claimed once
            var adornmentRelatedSetting=new HashSet<RectTransform>();
            // Adrenaline rows sort first, so they win a ring that a stamina row would also claim.
            foreach(Part part in pov.OrderBy(p=>(p.Rt.name??"").IndexOf("adrenaline",StringComparison.OrdinalIgnoreCase)<0?1:0)) // adrenaline rows choose first
            {
            Transform parent=part.Rt.parent;if(parent==null)continue;Rect row=Bounds(part.Rt);Vector2 rc=row.center;RectTransform candidate=null;float best=120f;
            foreach(Transform c in parent)
            {
                // A candidate must be an active, unclaimed sibling between 8 and 72 px on each
                // side that carries an Image on itself or below. Example: row center (500,300),
                // sibling centers (560,300) and (640,300): distances 60 and 140, so only the first
                // can be chosen.
                if(c==part.Rt||c==null)continue;RectTransform r=c as RectTransform;if(r==null||adornmentRelatedSetting.Contains(r)||!r.gameObject.activeInHierarchy)continue;Rect b=Bounds(r);if(b.width<8f||b.height<8f||b.width>72f||b.height>72f||(r.GetComponent<Image>()==null&&r.GetComponentInChildren<Image>(true)==null))continue;float d=Vector2.Distance(rc,b.center);if(d<best){best=d;candidate=r;}
            }
            if(candidate!=null)
            {
                adornmentRelatedSetting.Add(candidate);
                  _povResourceAdornmentRoots.Add(candidate);_adornAnchor[candidate]=part;
            }
        }
        // A drag that is on a part now recognised as a ring is cancelled, since rings are locked.
        if(_drag!=null&&IsPoVResourceAdornment(_drag))_drag=null;
        }catch{}
    }
    /// <summary>
    /// A resource-named sub-part that is not a Follow part. These are the only resource parts the
    /// layout may move, and LateApply moves them instead of Apply.
    /// </summary>
    private static bool IsMovableBar(Part p)=>p!=null&&p.Rt!=null&&p.Parent!=null&&!p.Follow&&IsPoVResourceName(p.Rt.name);
    private static GameObject _lateGo;
    /// <summary>
    /// Creates the late-frame object once and keeps it across scene loads. The HudLate component is
    /// added to it.
    /// </summary>
    private static void EnsureLate(){if(_lateGo!=null)return;_lateGo=new GameObject("EternalHudLate");UnityEngine.Object.DontDestroyOnLoad(_lateGo);_lateGo.AddComponent<HudLate>();}
    // resource bars and their rings are moved late in the frame, from their own measured base
    internal static void LateApply(){
        // Bars with a saved entry get its offset and scale. Bars without one are handed back their
        // measured base and then forgotten.
        foreach(Part p in _parts.Values)if(p!=null&&p.Rt!=null&&IsMovableBar(p)){Place place;bool set=_layout.TryGetValue(p.Key,out place);MoveLate(p.Rt,set,set?place.Off:Vector2.zero,set?place.Scale:1f,true);}
        foreach(var aDornment in _adornAnchor)
        {
            Part anchor=aDornment.Value;if(aDornment.Key==null||anchor==null||anchor.Rt==null)continue;
            // A ring takes its anchor row's offset but never its scale, and is reset when the
            // anchor has no saved entry.
            Place place;bool set=_layout.TryGetValue(anchor.Key,out place);MoveLate(aDornment.Key,set,set?place.Off:Vector2.zero,1f,false);
        }
    }
    /// <summary>
    /// Per-transform state lives in _res. A transform with no state and no saved entry is left
    /// alone.
    /// </summary>
    private static void MoveLate(RectTransform rt,bool set,Vector2 off,float scale,bool scaleToo){
        if(!_res.TryGetValue(rt,out var st)){if(!set)return;st=new ResState{Base=rt.anchoredPosition};_res[rt]=st;}
        // If the current position differs from the last one written by more than 0.02 px,
        // something else moved it, so that position becomes the new base. Scale is re-based the
        // same way, so game-driven changes are not overwritten.
        Vector3 cs=((UnityEngine.Transform)rt).localScale;if(!st.Has||(rt.anchoredPosition-st.Last).sqrMagnitude>0.0004f)st.Base=rt.anchoredPosition;if(!st.Has||(cs-st.LastScale).sqrMagnitude>0.0000004f)st.BaseScale=cs;st.Has=true;
        // Restores the base and discards the state, so the next saved entry starts from a fresh
        // measurement.
        if(!set){rt.anchoredPosition=st.Base;if(scaleToo)((UnityEngine.Transform)rt).localScale=st.BaseScale;_res.Remove(rt);return;}
        Vector3 su=rt.parent!=null?rt.parent.lossyScale:Vector3.one;
        // Example: base (10,0), offset (40,0), parent lossy scale 2 gives (30,0).
        rt.anchoredPosition=st.Base+new Vector2(off.x/Mathf.Max(0.0001f,su.x),off.y/Mathf.Max(0.0001f,su.y));
        // The written values are remembered so the next call can tell the code's own changes from
        // outside ones.
        if(scaleToo)((UnityEngine.Transform)rt).localScale=st.BaseScale*(scale>0f?scale:1f);st.Last=rt.anchoredPosition;
        st.LastScale=((UnityEngine.Transform)rt).localScale;
    }
    /// <summary>
    /// Base and BaseScale are the untouched values. Last and LastScale are what MoveLate last
    /// wrote. Has is false until the first measurement.
    /// </summary>
    private sealed class ResState{public Vector2 Base,Last;public Vector3 BaseScale,LastScale;public bool Has;}
    /// <summary>
    /// True when the part's transform or any ancestor is a claimed ring.
    /// </summary>
    private static bool IsPoVResourceAdornment(Part p){
        if(p==null||p.Rt==null||_povResourceAdornmentRoots.Count==0)return false;
        for(Transform t=p.Rt;t!=null;t=t.parent) if(_povResourceAdornmentRoots.Contains(t))return true;
        return false;
    }
private static bool IsPoVResourcePart(Part p)
{
    if(p==null)return false;
    // Cached for 3 s per part, like the layout-key movability verdict.
    if(p.ResAt>=0f&&Time.unscaledTime-p.ResAt<3f)return p.ResVal;
    p.ResVal=IsPoVResourcePartRaw(p);p.ResAt=Time.unscaledTime;return p.ResVal;
}
// a resource part: its own or any ancestor part's name, or any transform above it, names adrenaline, stamina or eitr
private static bool IsPoVResourcePartRaw(Part p)
{
    // Checks the part, then each parent part in turn, against both the cached lowercase names and
    // every transform name up to the scene root.
    for(Part cursor=p;cursor!=null;cursor=cursor.Parent)
    {
        string low=LowerName(cursor);
        if(low.Contains("adrenaline")||low.Contains("stamina")||low.Contains("eitr"))return true;
        for(Transform t=cursor.Rt;t!=null;t=t.parent)
        {
            string nm=(t.name??"").ToLowerInvariant();
            if(nm.Contains("adrenaline")||nm.Contains("stamina")||nm.Contains("eitr"))return true;
        }
    }
    return false;
}
       /// <summary>
       /// Builds "name#index" segments from just below top down to t. Example: t "Fill" at index 2
       /// under "Bar" at index 0 under top gives "Bar#0/Fill#2".
       /// </summary>
       private static string RelPath(Transform t,Transform top){var s=t.name+"#"+t.GetSiblingIndex();for(var p=t.parent;p!=null&&p!=top;p=p.parent)s=p.name+"#"+p.GetSiblingIndex()+"/"+s;return s;}
    /// <summary>
    /// Next times for discovery, for an apply pass outside customise mode, and for the Guardian
    /// icon repair.
    /// </summary>
    private static float _nextFind=0f,_nextApply=0f,_nextPowerIconRepair=0f;
    private static float _nextPovPoints=0f;
    // Texts: any display with readable text inside (including the food time and its level number).
    private static bool IsText(Transform t)
    {
        // Matches a uGUI Text, or any component whose type name contains "TextMeshPro", without a
        // compile-time TextMeshPro reference.
        if(t.GetComponent<Text>()!=null)return true;
        foreach(Component c in t.GetComponents<Component>())
            if(c!=null&&c.GetType().Name.IndexOf("TextMeshPro",StringComparison.Ordinal)>=0)return true;
        return false;
    }
    // Sub-parts of a root part, discovered live: under a part another mod owns, its sizeable direct children; otherwise, searching down,
    // children another mod owns or whose name marks a quick slot or resource bar.
    static List<RectTransform>SubParts(RectTransform root){var found=new List<RectTransform>();void Walk(Transform t,int depth)
    {
        // A child is relevant when its name marks a quick slot or a resource bar. Sizes here come
        // from the plain screen rectangle, unlike the detachable branch below, which uses drawn
        // bounds.
        foreach(Transform ch in t)if(ch is RectTransform r&&ch.gameObject.activeInHierarchy){var b=ScreenRect(r);string ln=ch.name??"";bool relevant=ln.IndexOf("potion",StringComparison.OrdinalIgnoreCase)>=0||ln.IndexOf("arrow",StringComparison.OrdinalIgnoreCase)>=0||ln.IndexOf("food",StringComparison.OrdinalIgnoreCase)>=0||ln.IndexOf("quickslot",StringComparison.OrdinalIgnoreCase)>=0||ln.IndexOf("quick slot",StringComparison.OrdinalIgnoreCase)>=0||ln.IndexOf("stamina",StringComparison.OrdinalIgnoreCase)>=0||ln.IndexOf("eitr",StringComparison.OrdinalIgnoreCase)>=0||ln.IndexOf("adrenaline",StringComparison.OrdinalIgnoreCase)>=0;
            // A qualifying child of at least 10x10 px is collected and its subtree is not
            // searched. Other children are descended into, down to depth 7.
            if((Detachable(ch)||relevant)&&b.width>=10&&b.height>=10)found.Add(r);
            else if(depth<7)Walk(ch,depth+1);
        }
    }
    // Under a part another mod owns, only the direct active children of at least 10x10 drawn
    // pixels count. There is no deeper search.
    if(Detachable(root)){foreach(Transform ch in root)if(ch is RectTransform r&&ch.gameObject.activeInHierarchy){var b=Bounds(r);if(b.width>=10&&b.height>=10)found.Add(r);}return found;}
    Walk(root,1);
    return found;}
    /// <summary>
    /// Collects active texts of at least 6x6 px down to depth 8, without searching inside a text's
    /// own children.
    /// </summary>
    static List<RectTransform>Texts(RectTransform root)
    {
        var found=new List<RectTransform>();
        void Walk(Transform t,int depth)
        {
            foreach(Transform c in t)if(c is RectTransform r&&c.gameObject.activeInHierarchy)
            {if(IsText(c)){var b=ScreenRect(r);if(b.width>=6&&b.height>=6)found.Add(r);}
                else if(depth<8)Walk(c,depth+1);}
        }
        Walk(root,1);return found;
    }
    /// <summary>
    /// Counts the transform itself, so a scene root has depth 1. Used to pick the innermost
    /// containing part.
    /// </summary>
    private static int Depth(Transform t){int d=0;for(;t!=null;t=t.parent)d++;return d;}
    // names for the common bars, removing the stock suffix clutter (e.g. "StaminaBar_healthNumber")
    private static string Nice(string n)
    {
        // Example: "HealthPanel(Clone)" becomes "HealthPanel", then "Health".
        string s=n.Replace("_"," ").Replace("(Clone)","").Trim();
        string low=s.ToLowerInvariant();
        // The first matching word wins, in this order. "StaminaBar_healthNumber" is labelled
        // "Health" because health is tested first.
        if(low.Contains("health"))return "Health";
        if(low.Contains("stamina"))return "Stamina";
        if(low.Contains("eitr"))return "Eitr";
        if(low.Contains("adrenaline"))return "Adrenaline";
        if(low.Contains("food"))return "Food";
        if(low.Contains("status"))return "Status effects";
        // Any name containing "gp" is also labelled as the Guardian power.
        if(low.Contains("gp")||low.Contains("guardian"))return "Guardian power";
        return s;
    }
    private static readonly List<Graphic>_g=new List<Graphic>();
    /// <summary>
    /// The union of the rectangle's own screen box with the boxes of the enabled, visible Graphics
    /// beneath it, covering artwork that spills outside the rectangle. An empty own box is replaced
    /// by the first graphic's box.
    /// </summary>
    private static Rect Bounds(RectTransform rt){
        Rect outer=ScreenRect(rt);bool have=outer.width>=1f&&outer.height>=1f;
        rt.GetComponentsInChildren<Graphic>(false,_g);int sampled=0;
        foreach(var g in _g)
        {
            // Graphics with alpha below 0.02 are ignored, and at most 200 are sampled. The shared
            // list means calls must not overlap.
            if(g==null||!g.enabled||g.color.a<0.02f)continue;if(++sampled>200)break; // reusable scratch list: non-allocating find/apply pass
            var b=ScreenRect(g.rectTransform);if(b.width<1f||b.height<1f)continue;
            outer=have?Rect.MinMaxRect(Mathf.Min(outer.xMin,b.xMin),Mathf.Min(outer.yMin,b.yMin),Mathf.Max(outer.xMax,b.xMax),Mathf.Max(outer.yMax,b.yMax)):b;have=true;}
        return outer;}
    // a part's own rectangle, or its drawn bounds when that rectangle is empty
    private static Rect Anchor(RectTransform rt){Rect r=ScreenRect(rt);return r.width>=1f&&r.height>=1f?r:Bounds(rt);}
    /// <summary>
    /// The axis-aligned box around the four world corners. The code treats it as screen pixels,
    /// comparing it with Input.mousePosition and Screen size.
    /// </summary>
    private static readonly Vector3[] _screenCorners=new Vector3[4];private static Rect ScreenRect(RectTransform rt){if(rt==null)return default;rt.GetWorldCorners(_screenCorners);float minx=_screenCorners[0].x,maxx=minx,miny=_screenCorners[0].y,maxy=miny;for(int i=1;i<_screenCorners.Length;i++){var v=_screenCorners[i];if(v.x<minx)minx=v.x;if(v.x>maxx)maxx=v.x;if(v.y<miny)miny=v.y;if(v.y>maxy)maxy=v.y;}return Rect.MinMaxRect(minx,miny,maxx,maxy);}

    // ---- customise mode ----------------------------------------------------
    private static GameObject _overlay;private static RectTransform _overlayRt;
    /// <summary>
    /// Centred instruction line, and the hover name shown when boxes are off.
    /// </summary>
    private static Text _help,_tip;
    /// <summary>
    /// Set only by SetEditing.
    /// </summary>
    internal static bool Editing{get;private set;}
    /// <summary>
    /// Pool of outline boxes and names. It grows to the largest part count seen and is never
    /// shrunk; spare entries are hidden.
    /// </summary>
    private static readonly List<(Image a,Text label)>_marks=new List<(Image,Text)>();
    // Per-part outline (only with the boxes switch on): a translucent gold fill, a 2px gold border at the part's bounds and its name at the corner.
    // Without it only the name of the part under the pointer is shown.
    private static readonly Color MarkFill=new Color(0.72f,0.54f,0.22f,0.025f),MarkHover=new Color(0.82f,0.66f,0.34f,0.12f);
    /// <summary>
    /// Part being dragged, or null.
    /// </summary>
    private static Part _drag;
    /// <summary>
    /// Mouse position, saved offset and drawn-bounds corner, all recorded when the press began.
    /// </summary>
    private static Vector2 _dragFrom,_dragStartOff,_dragStartMin;
    /// <summary>
    /// Reused list for the Guardian repair walk.
    /// </summary>
    private static readonly List<Part>_repairScratch=new List<Part>();
    /// <summary>
    /// Order each call: icon repair, Parse, key toggle, discovery, a throttle, base capture,
    /// customise input, root parts, then sub-parts. Sub-parts come last because their placement
    /// measures the parent already in place.
    /// </summary>
    public static void Apply()
    {
        // the Guardian Power icon is put back every 2 seconds
        if(Time.unscaledTime>=_nextPowerIconRepair)
        {
            // The repair runs whether or not any layout is saved.
            _nextPowerIconRepair=Time.unscaledTime+2f;
            try
            {
                Hud hud=Hud.instance;
                if(hud!=null&&hud.m_rootObject!=null)
                {
                    // copied first: the repair may change the parts while they are walked
                    _repairScratch.Clear();
                    // Copied first because the repair can run into Unity code that changes the
                    // table during the walk.
                    foreach(var candidate in _parts.Values)_repairScratch.Add(candidate);
                    for(int i=0;i<_repairScratch.Count;i++)
                    {
                        Part candidate=_repairScratch[i];
                        if(candidate==null||candidate.Rt==null||!IsGuardianPowerPart(candidate))continue;
                        RestoreGuardianPowerIcon(candidate.Rt);
                    }
                    _repairScratch.Clear();
                    // A search of the whole HUD root still repairs the icon when no Guardian part
                    // is tracked.
                    RestoreGuardianPowerIcon(null);
                }
            }
            catch{}
        }
        // Cheap when the config text has not changed.
        Parse();
        // F8 while typing in chat/console is plain input, not a command: the mode must not open or close under the player's hands
        if(Key!=null&&Input.GetKeyDown(Key.Value)&&!ModalInput.Typing&&!ChatOpen())SetEditing(!Editing);
        // discovery is postponed during a fight
        if(Time.unscaledTime>=_nextFind&&(Editing||_layout.Count>0)&&(Editing||!Fight.Postpone(ref _findDefer,8f))){Find();
            // Overrides the time Find set for itself: Jit.Of(2f) while customising, Jit.Of(10f)
            // otherwise.
            _nextFind=Time.unscaledTime+Jit.Of(Editing?2f:10f);}
        if(!Editing&&Time.unscaledTime<_nextApply)return;
        // Outside customise mode the work below runs at most every 0.1 s. While customising it
        // runs on every call.
        _nextApply=Time.unscaledTime+(Editing?0f:0.1f);
        // without a layout and without a moved part there is nothing to maintain
        if(!Editing&&_layout.Count==0){bool anyMoved=false;foreach(var p in _parts.Values)if(p!=null&&p.Moved&&p.Rt!=null){anyMoved=true;break;}if(!anyMoved)return;}
        // Each Part object records its base only once. A Part replaced by Find records it again
        // from whatever state the transform then has.
        foreach(Part p in _parts.Values)if(p.Rt!=null&&p.Parent==null&&!p.HaveBase){p.BasePos=p.Rt.anchoredPosition;p.BaseRot=((UnityEngine.Transform)p.Rt).localRotation;p.BaseScale=((UnityEngine.Transform)p.Rt).localScale;p.HaveBase=true;}
        // A sub-part is measured only after its parent has a base, because CaptureSub briefly puts
        // the parent back at that base.
        foreach(Part p in _parts.Values)if(p.Rt!=null&&p.Parent!=null&&!p.HaveBase&&p.Parent.HaveBase&&p.Parent.Rt!=null)CaptureSub(p);
        // drag handling (edit mode): absolute position from the mouse delta since the drag began
        if(Editing)EditFrame();
        foreach(var p in _parts.Values)if(p.Rt!=null&&p.Parent==null&&p.HaveBase)
        {
            // These parts are never moved here, and clearing Moved means they are not reset later
            // either.
            if(IsPoVResourcePart(p)||IsPoVResourceAdornment(p)||(IsPoVOwnedPart(p)&&!IsF8MovableExternalPart(p))){p.Moved=false;continue;}Place place;
            bool set=_layout.TryGetValue(p.Key,out place);
            if(p.ExternalOwned&&!IsF8MovableExternalPart(p)){p.Moved=false;continue;}// unknown/structural external parts are shown but not owned-moved.
            if(!set&&!p.Moved)continue;// Only saved and touched parts are owned; untouched ones keep their state.
            if(!set)place=new Place{Scale=1f};
            // When an entry is deleted, the part gets one more pass with offset zero and scale 1,
            // which puts it back at its base. After that, Moved is false and the part is left
            // alone.
            p.Moved=set;
            // rotation is disabled: any rotation is reset
            if(Quaternion.Angle(p.Rt.localRotation,p.BaseRot)>0.01f)((UnityEngine.Transform)p.Rt).localRotation=p.BaseRot;
            // Written only when the value changes, which avoids needless layout rebuilds.
            var wantedScale=p.BaseScale*place.Scale;
            if((((UnityEngine.Transform)p.Rt).localScale-wantedScale).sqrMagnitude>0.000001f)((UnityEngine.Transform)p.Rt).localScale=wantedScale;
            // the mouse offset is given in screen pixels, but anchoredPosition lives in the parent's own space - converted per axis
            if(!p.Own){var sc=p.Rt.parent!=null?p.Rt.parent.lossyScale:Vector3.one;
                // Example: offset (40,-20) under a parent with lossy scale 0.5 moves the anchored
                // position by (80,-40). Own displays skip this step and place themselves through
                // OwnOffset.
                var p1=p.BasePos+new Vector2(place.Off.x/Mathf.Max(0.0001f,sc.x),place.Off.y/Mathf.Max(0.0001f,sc.y));
                if((p.Rt.anchoredPosition-p1).sqrMagnitude>0.01f)p.Rt.anchoredPosition=p1;}
        }
        // Sub-parts are applied after every root part has been placed.
        foreach(var p in _parts.Values)if(p.Rt!=null&&p.Parent!=null&&p.HaveBase)ApplySub(p);
    }
    // a sub-part's base is measured with its parent put back at the parent's base
    private static void CaptureSub(Part p){
        // The parent's current transform is saved, the parent is reset to its base for the
        // measurement, and it is restored afterwards, so the sub-part's base does not include the
        // parent's offset or scale.
        var a=p.Parent;var pp=a.Rt.anchoredPosition;var pr=((UnityEngine.Transform)a.Rt).localRotation;var ps=((UnityEngine.Transform)a.Rt).localScale;
        a.Rt.anchoredPosition=a.BasePos;((UnityEngine.Transform)a.Rt).localRotation=a.BaseRot;((UnityEngine.Transform)a.Rt).localScale=a.BaseScale;
        p.BaseCenter=Anchor(p.Rt).center;p.BaseRot=((UnityEngine.Transform)p.Rt).localRotation;p.BaseScale=((UnityEngine.Transform)p.Rt).localScale;p.BasePos=p.Rt.anchoredPosition;
        // BaseLossy is the x lossy scale as built, which ApplyText uses to keep a text's on-screen
        // size. The floor avoids division by zero.
        p.BaseWorldRot=((UnityEngine.Transform)p.Rt).eulerAngles.z;p.BaseLossy=Mathf.Max(0.0001f,Mathf.Abs(((UnityEngine.Transform)p.Rt).lossyScale.x));
        a.Rt.anchoredPosition=pp;((UnityEngine.Transform)a.Rt).localRotation=pr;((UnityEngine.Transform)a.Rt).localScale=ps;p.HaveBase=true;
    }
    // a sub-part keeps its measured screen center plus its own offset; its scale is its own relative to its parent's
private static void ApplySub(Part p){
    // Follow parts, such as the food number, are handled by ApplyText.
    if(p.Follow){ApplyText(p);return;}
    bool own,childOwn;Place op,cp=default;
    own=_layout.TryGetValue(p.Parent.Key,out op);
    childOwn=_layout.TryGetValue(p.Key,out cp);
    // A child of a Guardian Power part may not keep its own entry. It is removed and saved at
    // once.
    if(IsGuardianPowerPart(p.Parent)&childOwn){_layout.Remove(p.Key);childOwn=false;Store();}
    if(IsPoVResourcePart(p)||IsPoVResourcePart(p.Parent)||IsPoVResourceAdornment(p)||IsPoVResourceAdornment(p.Parent)||(IsPoVOwnedPart(p)&&!IsF8MovableExternalPart(p))){p.Moved=false;return;}
    if(IsGuardianPowerPart(p.Parent)||IsGuardianPowerPart(p)){p.Moved=false;return;}
    // Nothing to do when neither the part nor its parent has an entry and the part was not moved
    // before.
    if(!own&&!childOwn&&!p.Moved)return;
    if(p.ExternalOwned&&!IsF8MovableExternalPart(p)){p.Moved=false;return;}
    // Missing entries act as offset zero with scale 1. A part whose entries were both removed
    // still gets this one reset pass.
    p.Moved=own|childOwn;if(!own)op=new Place{Scale=1f};if(!childOwn)cp=new Place{Scale=1f};
    float pScale=op.Scale>0?op.Scale:1,cScale=cp.Scale>0?cp.Scale:1;
    // The parent's scale already multiplies the child, so it is divided out. Example: parent 2 and
    // child 1.5 give a local factor of 0.75 and an on-screen size of 1.5. With no child entry the
    // factor is 0.5, so the child keeps its original size.
    var wantedScale=p.BaseScale*(cScale/pScale);
    if((((UnityEngine.Transform)p.Rt).localScale-wantedScale).sqrMagnitude>0.000001f)((UnityEngine.Transform)p.Rt).localScale=wantedScale;
    // measured on screen, so a move of the parent is not added a second time
    var baseScreen=((UnityEngine.Vector2)p.BaseCenter)+cp.Off;var wouldBe=Anchor(p.Rt).center;var d=baseScreen-wouldBe;
    // The target is the captured base center plus the child's own offset. When only the parent
    // moved, the child is pushed back to its captured screen spot. Corrections under 0.5 px are
    // skipped.
    if(d.sqrMagnitude>0.25f)p.Rt.position=p.Rt.position+new Vector3(d.x,d.y,0);
}
    /// <summary>
    /// Places a Follow text relative to its own entry, and only while the text or its parent has a
    /// saved entry.
    /// </summary>
    private static void ApplyText(Part p){
        if(IsPoVResourcePart(p)||IsPoVResourcePart(p.Parent)||IsPoVResourceAdornment(p)||IsPoVResourceAdornment(p.Parent)||(IsPoVOwnedPart(p)&&!IsF8MovableExternalPart(p))){p.Moved=false;return;}
        // An empty layout leaves an untouched text alone.
        if(_layout.Count==0&&!p.Moved)return;// nothing to do without a layout
        bool own=_layout.TryGetValue(p.Key,out var pl);
        Place par=default;
        bool parentOwn=p.Parent!=null&&_layout.TryGetValue(p.Parent.Key,out par);
        // Without either entry the text is left as the game has it, and Moved is cleared.
        if(!own&&!parentOwn){p.Moved=false;return;}// text follows the saved part, not an untouched one
        if(p.ExternalOwned&&!IsF8MovableExternalPart(p)){p.Moved=false;return;}
        p.Moved=true;
        if(!own)pl=new Place{Scale=1};
        float s=pl.Scale>0?pl.Scale:1;
        // keeping the measured screen size under a scaled icon: absolute against the AS-BUILT lossy
        float lossy=Mathf.Max(0.0001f,Mathf.Abs(((UnityEngine.Transform)p.Rt).lossyScale.x));
        // Rescales so the lossy scale becomes BaseLossy times the text's own factor. Example:
        // BaseLossy 1, no own entry, parent icon scaled to 2: lossy is 2, so the local scale is
        // halved and the text keeps its original size.
        var wantedScale=p.BaseLossy*s/lossy;
        if(Mathf.Abs(wantedScale-1f)>0.001f)((UnityEngine.Transform)p.Rt).localScale=((UnityEngine.Transform)p.Rt).localScale*wantedScale;
        // the own offset is in screen pixels, converted into the parent's space
        var t=((UnityEngine.Transform)p.Rt).parent;
        // InverseTransformVector turns the pixel offset into the parent's local axes, accounting
        // for the parent's rotation and scale. Without a parent the offset is used as it is.
        Vector3 local=t!=null?t.InverseTransformVector(new Vector3(pl.Off.x,pl.Off.y,0f)):(Vector3)pl.Off;
        var want=p.BasePos+new Vector2(local.x,local.y);
        if((p.Rt.anchoredPosition-want).sqrMagnitude>0.01f)p.Rt.anchoredPosition=want;
    }
    /// <summary>
    /// The name plus at most six ancestors, separated by "/". It is used in keys, so a renamed
    /// ancestor inside that range produces a new key.
    /// </summary>
    private static string Path(Transform t){string s=t.name;for(int i=0;i<6&&t.parent!=null;i++){t=t.parent;s=t.name+"/"+s;}return s;}
    // a chat is being typed: never start the mode then
    private static bool ChatOpen()
    {
        // Any exception from the chat or console checks counts as not open.
        try{if(Chat.instance!=null&&Chat.instance.HasFocus())return true;}catch{}
        try{if(Console.IsVisible())return true;}catch{}
        return false;
    }
    /// <summary>
    /// Entering runs discovery first and builds the overlay once. Entering and leaving both drop
    /// any drag, and leaving saves the layout.
    /// </summary>
    private static void SetEditing(bool on)
    {if(Editing==on)return;Editing=on;
        if(on){Find();BuildOverlay();}
        if(_overlay!=null)_overlay.SetActive(on);
        _drag=null;
        if(!on)Store();
        // On entry, logs where each Follow number sits and every part found, with " [kept]"
        // marking pinned parts.
        if(on)foreach(var f in _parts.Values.Where(x=>x.Follow))BrareViaPlugin.Log.LogInfo("HUD layout: number '"+Path(f.Rt)+"' in "+f.Parent?.Label+".");
        BrareViaPlugin.Log.LogInfo(on?string.Format("HUD layout: on ({0} part(s): {1}).",_parts.Count,string.Join(", ",_parts.Values.Select(p=>p.Label+(p.Pinned?" [kept]":"")))):"HUD layout: done, saved.");
    }
    /// <summary>
    /// Builds the customise overlay once: a screen-space canvas kept across scene loads and drawn
    /// above ordinary canvases by its high sorting order.
    /// </summary>
    private static void BuildOverlay()
    {
        if(_overlay!=null)return;
        _overlay=new GameObject("EDHudLayout");UnityEngine.Object.DontDestroyOnLoad(_overlay);var canvas=_overlay.AddComponent<Canvas>();
        // The help line is anchored to the top center, 100 px below the screen edge.
        canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=30500;
        _overlayRt=(RectTransform)_overlay.transform;
        _help=NewText(_overlay.transform,18);
        _help.alignment=TextAnchor.UpperCenter;
        var hr=_help.rectTransform;hr.anchorMin=hr.anchorMax=new Vector2(.5f,1);hr.pivot=new Vector2(.5f,1);hr.sizeDelta=new Vector2(1400,30);hr.anchoredPosition=new Vector2(0,-100);
    }
    private static Text NewText(Transform parent,int size)
    {
        // Gold text with a black outline. It overflows instead of wrapping and does not receive
        // raycasts.
        var go=new GameObject("T",typeof(RectTransform),typeof(Text),typeof(Outline));go.transform.SetParent(parent,false);
        var t=go.GetComponent<Text>();t.font=VikingStyle.Font();t.fontSize=size;t.color=new Color(.86f,.72f,.46f);t.raycastTarget=false;t.horizontalOverflow=HorizontalWrapMode.Overflow;t.verticalOverflow=VerticalWrapMode.Overflow;
        var ol=go.GetComponent<Outline>();ol.effectColor=Color.black;ol.effectDistance=new Vector2(1.5f,-1.5f);
        return t;
    }
    /// <summary>
    /// One customise frame: refreshes the help text, lays out the outlines, finds the hovered part,
    /// then handles a running drag, a new press, the wheel or Delete.
    /// </summary>
    private static void EditFrame()
    {
        // Grid size is rounded to whole pixels, with a floor of 4.
        float grid=Mathf.Max(4,Mathf.Round(Grid.Value));
        _help.text=string.Format("HUD layout:  drag = move (invisible {0:0} px snapping)  ·  rotation disabled  ·  wheel = size  ·  Delete = reset  ·  {1} = done",grid,Key.Value);
        // one highlight + name per movable part (current size), refreshed each frame
        var parts=_parts.Values.Where(p=>p.Rt!=null&&p.Rt.gameObject.activeInHierarchy&&(IsMovableBar(p)||(!IsPoVResourcePart(p)&&!IsPoVResourcePart(p.Parent)&&!IsPoVResourceAdornment(p)&&!IsPoVResourceAdornment(p.Parent)&&(!p.ExternalOwned||IsF8MovableExternalPart(p))))).ToList();// resource rings remain visible but locked
        // Boxes off: marks are hidden and only the hovered part's name follows the pointer.
        bool boxes=Boxes!=null&&Boxes.Value;// per-part box/callout switch
        // Creates pooled marks until there is one for each listed part.
        while(boxes&&_marks.Count<parts.Count)
        {
            var go=new GameObject("Mark",typeof(RectTransform),typeof(Image));go.transform.SetParent(_overlay.transform,false);
            var img=go.GetComponent<Image>();img.color=MarkFill;img.raycastTarget=false;
            for(int e=0;e<4;e++)// the part's own border: four 2px gold edge strips, sized each frame to its measured bounds
            {
                var edge=new GameObject("Edge",typeof(RectTransform),typeof(Image));edge.transform.SetParent(go.transform,false);
                var ei=edge.GetComponent<Image>();ei.color=new Color(.82f,.66f,.34f,.92f);ei.raycastTarget=false;
                var er=ei.rectTransform;bool horiz=e<2;
                // Edges 0 and 1 are the top and bottom strips; 2 and 3 are the left and right.
                er.anchorMin=horiz?new Vector2(0f,e==0?1f:0f):new Vector2(e==2?0f:1f,0f);
                er.anchorMax=horiz?new Vector2(1f,e==0?1f:0f):new Vector2(e==2?0f:1f,1f);
                er.pivot=horiz?new Vector2(.5f,e==0?1f:0f):new Vector2(e==2?0f:1f,.5f);er.anchoredPosition=Vector2.zero;
                er.sizeDelta=horiz?new Vector2(0f,2f):new Vector2(2f,0f);
            }
            var nameT=NewText(go.transform,14);nameT.alignment=TextAnchor.LowerLeft;nameT.rectTransform.pivot=new Vector2(0,1);nameT.rectTransform.anchorMin=nameT.rectTransform.anchorMax=new Vector2(0,1);nameT.rectTransform.anchoredPosition=new Vector2(2,2);nameT.rectTransform.sizeDelta=new Vector2(200,18);
            _marks.Add((img,nameT));
        }
        // The hovered part is the one with the smallest drawn area under the pointer. A 60x60 slot
        // inside a 400x80 bar wins (3600 against 32000), so nested sub-parts can be picked.
        var mouse=(Vector2)Input.mousePosition;Part hover=null;float best=float.MaxValue;
        for(int index=0;index<parts.Count;index++)// one pass: every part's bounds positions its border and name, and feeds hover detection
        {
            // Drawn bounds are measured once per part and reused for its outline and for hover.
            var r=Bounds(parts[index].Rt);
            if(boxes&&index<_marks.Count)
            {
                if(!_marks[index].a.gameObject.activeSelf)_marks[index].a.gameObject.SetActive(true);
                var rm=_marks[index].a.rectTransform;
                rm.pivot=rm.anchorMin=rm.anchorMax=Vector2.zero;
                rm.anchoredPosition=r.min;rm.sizeDelta=r.size;
                if(_marks[index].label!=null)_marks[index].label.text=parts[index].Label;
            }
            // Ties in area keep the part listed first.
            if(r.Contains(mouse)&&r.width*r.height<best){hover=parts[index];best=r.width*r.height;}
        }
        // Marks beyond the part count, or all of them when boxes are off, are hidden.
        for(int currentMark=boxes?parts.Count:0;currentMark<_marks.Count;currentMark++)if(_marks[currentMark].a.gameObject.activeSelf)_marks[currentMark].a.gameObject.SetActive(false);
        if(boxes)foreach(var mk in _marks)if(mk.a.gameObject.activeSelf)mk.a.color=MarkFill;
        // Only the hovered part's box uses the brighter fill.
        if(boxes&&hover!=null){int hi=parts.IndexOf(hover);if(hi>=0&&hi<_marks.Count)_marks[hi].a.color=MarkHover;}
        // The hover-name text is created on first use.
        if(_tip==null){_tip=NewText(_overlay.transform,16);_tip.alignment=TextAnchor.LowerLeft;_tip.rectTransform.pivot=new Vector2(0,0);_tip.rectTransform.anchorMin=_tip.rectTransform.anchorMax=new Vector2(0,0);_tip.rectTransform.sizeDelta=new Vector2(300,20);}
        bool showTip=!boxes&&hover!=null;
        if(_tip.gameObject.activeSelf!=showTip)_tip.gameObject.SetActive(showTip);
        if(showTip)
        {
            _tip.text=hover.Label;_tip.rectTransform.anchoredPosition=mouse+new Vector2(16,12);
        }
        if(_drag!=null)
        {
            // Releasing the button ends the drag, and the layout is saved then, not on every
            // frame.
            if(!Input.GetMouseButton(0)){_drag=null;Store();return;}
            var pl=Get(_drag.Key);
            // the part's measured corner snaps to the grid
            Vector2 raw=_dragStartMin+(mouse-_dragFrom);
            // Example with a 20 px grid: corner (103,47) at press and travel (30,5) give raw
            // (133,52), which snaps to (140,60).
            var snapped=new Vector2(Mathf.Round(raw.x/grid)*grid,Mathf.Round(raw.y/grid)*grid);
            // The offset changes by the snapped corner's travel, (37,13) in the example above.
            // This puts the corner on the grid only if the bounds move one-to-one with the offset.
            pl.Off=_dragStartOff+(snapped-_dragStartMin);
            // A new entry for an unsaved part starts at scale 1. The change reaches the part in
            // this same Apply call, because root parts are placed after EditFrame.
            if(pl.Scale<=0)pl.Scale=1;
            _layout[_drag.Key]=pl;
            return;
        }
        if(hover==null)return;
        // A press starts dragging the hovered part and ends the frame, so a wheel tick or Delete
        // in the same frame is not handled.
        if(Input.GetMouseButtonDown(0)){_drag=hover;_dragFrom=mouse;_dragStartOff=Get(hover.Key).Off;_dragStartMin=Bounds(hover.Rt).min;return;}// drag start point = measured bounds
        float scroll=Input.mouseScrollDelta.y;
        // Each wheel event moves the scale by one 0.1 step whatever its size, rounded to tenths
        // and clamped to 0.3..4. Example: 1.0 with an upward tick becomes 1.1.
        if(Mathf.Abs(scroll)>0.01f){var pl=Get(hover.Key);if(pl.Scale<=0)pl.Scale=1;pl.Scale=Mathf.Clamp(Mathf.Round((pl.Scale+Mathf.Sign(scroll)*0.1f)*10f)/10f,0.3f,4f);_layout[hover.Key]=pl;Store();}//stored only on an actual change (scroll per tick)
        // Deleting the entry lets Apply return the part to its base on the next pass.
        if(Input.GetKeyDown(KeyCode.Delete)){_layout.Remove(hover.Key);Store();}
    }
    /// <summary>
    /// BasePos, BaseRot and BaseScale are recorded once per Part object. The Lower, F8 and Res
    /// fields are per-part caches with their timestamps (-1 means never filled). Pinned only feeds
    /// the "[kept]" log tag.
    /// </summary>
    private sealed class Part{public string Key,Label;public RectTransform Rt;public bool Own;public Vector2 BasePos;public Quaternion BaseRot;public Vector3 BaseScale;public bool HaveBase,Moved;public Part Parent;public Vector3 BaseCenter;public bool Follow;public float BaseWorldRot;public bool Pinned,ExternalOwned;public string Lower;public RectTransform LowerFor;public float BaseLossy=1f;public float LowerAt=-1f,F8At=-1f,ResAt=-1f;public bool F8Val,ResVal;}
    /// <summary>
    /// Off is in screen pixels, Scale multiplies the base scale, and Rot is always loaded as 0.
    /// </summary>
    internal struct Place{public Vector2 Off;public float Rot;public float Scale;}
    /// <summary>
    /// At most two decimals, invariant culture. Example: 1.5f gives "1.5" and 2f gives "2".
    /// </summary>
    internal static string aas(float f)=>f.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture);
}
}
