/*
 * Holds the shared state of a per-player skill-tree window that runs as a late-ordered Unity
 * component. That state covers the key names for progress stored on the player, the BepInEx config
 * entries, cached UI references and reflection handles, and a few static entry points. The static
 * members reach the single live component through _inst, so each returns false, 0 or null, or does
 * nothing, while no instance is set. GiveTestTreePoints updates progress before adding points,
 * then saves and redraws the open window. PauseTick pauses the game only while the window is shown
 * on a server with no peer connections, and undoes only a pause it started itself.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace BrareVia
{
    [DefaultExecutionOrder(32000)]
    internal sealed partial class EternalSkillTree : MonoBehaviour
    {
        // ---- Persistent state (Player) ----
        private const string HighestLevelKey = "eternal_skilltree_highest_level";
        /// <summary>
        /// These strings are lookup keys, so renaming one means values saved under the old string
        /// are no longer found through the new one.
        /// </summary>
        private const string PointsKey = "eternal_skilltree_points";
        private const string NodesKey = "eternal_skilltree_nodes";
        private const string WarriorAbilKey = "eternal_skilltree_warrior_abilities";
        private const string RangerAbilKey = "eternal_skilltree_ranger_abilities";
        private const string MageAbilKey = "eternal_skilltree_mage_abilities";
        private const string InitializedKey = "eternal_skilltree_initialized";
        private const string LayoutKey = "eternal_skilltree_layout";
        private const string StartFixKey = "eternal_skilltree_startfix";

        // ---- Configuration ----
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Like Enabled, these entries are static and stay null until bound. In the code here, only
        /// Enabled (through Active) and PauseGame (in PauseTick) are null-checked before use.
        /// </summary>
        internal static ConfigEntry<KeyCode> OpenKey;
        internal static ConfigEntry<KeyCode> SummonKey;
        internal static ConfigEntry<int> SummonCount;
        internal static ConfigEntry<int> MaxEternalLevel;
        internal static ConfigEntry<int> PointsPerEternalLevel;
        internal static ConfigEntry<float> FirstLevelExp;
        internal static ConfigEntry<float> LevelExpGrowth;
        internal static ConfigEntry<float> KillExpPerHealth;
        internal static ConfigEntry<bool> WaitForPovMaxLevel;
        internal static ConfigEntry<int> StartAtPovLevel;
        internal static ConfigEntry<bool> ScaleExpWithWorld;
        internal static ConfigEntry<float> WorldExpPerKey;
        internal static ConfigEntry<int> StartingPoints;

        internal static ConfigEntry<bool> DebugAnimations;

        /// <summary>
        /// The one component the static members act through. While it is null, IsOpen is false,
        /// WindowRect is null, OpenWindow does nothing and GiveTestTreePoints returns 0.
        /// </summary>
        private static EternalSkillTree _inst;
        private static Func<int> _povCharLevel;

        internal static ConfigEntry<int> DifficultyMaxLevel;
        internal static ConfigEntry<bool> PauseGame;

        // Whether this window paused the game.
        private bool _paused;

        private int _selectedArchetype;

        // UI
        private GameObject _root;
        private CanvasScaler _scaler;
        private RectTransform _window;
        private RectTransform _content;
        private Text _titleText;
        private Text _statusText;
        private Text _pointsText;

        // Window size (design pixels).
        private const float WindowWidth = 960f;
        private const float WindowHeight = 1040f;
        /// <summary>
        /// FrameBand and FrameInset are only passed here to VikingStyle.Clearance by FrameClear,
        /// which subtracts a further 6 from that result.
        /// </summary>
        private const float FrameBand = 12f;
        private const float FrameInset = 5f;

        /// <summary>
        /// Spendable points. GiveTestTreePoints caps this at 1,000,000 whenever it adds to it.
        /// </summary>
        private int _availablePoints;
        private int _highestLevel;
        private int _currentLevel;
        private bool _show;
        private Player _nodesFor;
        private string _nodesRaw;
        private string _freeRaw;
        private string _startsRaw;
        private string _grandRaw;

        private float _progressAt;

        private const string ExpKey = "eternal_exp";
        private const string ExpVersionKey = "eternal_exp_version";
        private static int _keys;
        private static bool _povLooked;
        private static Func<bool> _povSkillFrozen;
        private static ConfigEntryBase _povDisableVanilla;
        private static float _nextPovConfigSearch;

        /// <summary>
        /// MageArchetypeId is 0, so a field such as _selectedArchetype that keeps its default value
        /// equals the Mage id.
        /// </summary>
        private const int MageArchetypeId = 0;
        private const int RangerArchetypeId = 1;
        private const int WarriorArchetypeId = 2;

        private const float TwoHandSwingSpeed = 1.25f;

        private bool _swingBoosted;

        /// <summary>Off-hand damage fraction (50% per weapon).</summary>
        private const float OffhandDamageShare = 0.5f;

        private float _dualCheckTimer;

        private Player _animOwner;

        private Animator _animCached;

        private static bool _animatorParamsDumped;

        private static float _mageSummonCd;

        private static MethodInfo _tame;

        /// <summary>True once <see cref="_tame"/> has been resolved (it may be null).</summary>
        private static bool _tameLooked;

        private static float _mageMinionTick;

        private const string BoneItem = "BoneFragments";

        private static MethodInfo _setFollowTarget;

        private static MethodInfo _setTarget;

        private static MethodInfo _alertAi;

        private static MethodInfo _povIsSummoned;

        private static MethodInfo _povOwnerOf;

        private static bool _povMinionApiLooked;

        private static float _recallAt;

        private static bool _tapSuppressing;

        private static bool _tapSummonNow;

        private static FieldInfo _projVelField;

        private static FieldInfo _projOwnerField;

        private static int _rangerSprayDepth;

        private static string _archRaw;

        private const string FreeKey = "eternal_skilltree_free";
        private const string StartsKey = "eternal_skilltree_starts";
        private const string GrandKey = "eternal_skilltree_grand";

        // ---- Background ----
        internal static ConfigEntry<string> Background;

        private int _grand;
        private static Texture2D _sheetTex;
        private static Texture2D _bgTex;
        private static Texture2D _artTex;
        private static Texture2D _backTex;
        private static Texture2D _linesTex;
        private static Texture2D _headTex;
        private static Texture2D _compactBannerTex;
        private static Sprite _bgSprite;
        private static Sprite _compactBannerSprite;
        private static bool _artTried;
        private static IEnumerator<bool> _artSteps;

        // ---- Stat-sheet geometry ----
        private const int GoldStripIndex = 24;
        private const int SheetCols = 8;
        private const int SheetCell = 256;
        private const float InfoPanelW = 470f;
        private const float InfoPanelH = 150f;
        private const float ViewH = 684f;
        private const float InfoH = 92f;
        private const float ClassH = 0f;

        // Search box.
        private InputField _searchBox;
        private Text _searchCount;
        private string _sheetSig;
        private int _matches;
        private RectTransform _searchPanel;
        private Text _searchLevelText;
        private Text _searchPointsText;
        private Text _searchPathsText;
        private Text _povNodeLegend;
        private GameObject _povTreeBtn;
        private float _povBtnTry;
        private float _povBtnX;
        private float _povBtnY;
        private static Sprite _magSprite;
        private RectTransform _sheetView;
        private RectTransform _sheetRt;
        private RectTransform _sheetBody;
        private RectTransform _sheetRule;
        private Text _sheetHead;
        private float _sheetAt;
        private Image _sheetPic;
        private Text _sheetCaption;
        private Text _shTitle;
        private Text _shCounts;
        private Text _shAttr;
        private Text _shMeta;
        private const int MaxSecs = 24;
        private const int MaxBands = 140;
        private Text _sheetLegend;
        private const float HeadSize = 68f;
        private const float GlowStrength = 0.28f;
        private static Sprite _headSprite;
        private RectTransform _backRt;
        private RectTransform _bannerRt;
        private RectTransform _bgImgRt;
        private Image _bgImgRef;
        private Image _bannerImg;
        private int _lastW;
        private int _lastH;
        private float _layoutAt;

        // Information panel.
        private GameObject _infoGo;
        private RectTransform _infoViewport;
        private RectTransform _infoBody;
        private RectTransform _infoHandle;
        private float _infoViewH;
        private float _infoBodyH;
        private float _infoPos;
        private int _tipMode;

        private RectTransform _linesRt;
        private RectTransform _nodesRt;
        private string _frameSig;
        private GameObject _confirmGo;

        // ---- Tree panning ----
        private Vector2 _pan;
        private RectTransform _viewRt;
        private RectTransform _holder;
        // Zoom range.
        private const float MinZoom = 0.45f;
        private const float MaxZoom = 6f;
        private bool _panDragging;
        private bool _panMoved;
        private Vector2 _lastPanPointer;
        private Vector2 _panDownPointer;
        private static object _cmInstance;
        private static PropertyInfo _cmDisplaying;
        private static Font _treeFont;
        private const float NodeScale = 1f;
        private const float TreeDrop = 0f;
        private const float TreeSquash = 1f;

        /// <summary>
        /// Forwards TreeDef.TotalPoints on every read rather than storing a copy.
        /// </summary>
        internal static int MaxTreePoints
        {
            get { return TreeDef.TotalPoints; }
        }

        /// <summary>
        /// False both before Enabled has been bound (still null) and when the setting is off.
        /// </summary>
        internal static bool Active
        {
            get { return Enabled != null && Enabled.Value; }
        }

        /// <summary>
        /// A null player gives 0 without calling ReadPlayerLevel. The source string that
        /// ReadPlayerLevel reports through its out parameter is discarded.
        /// </summary>
        internal static int EternalLevel(Player player)
        {
            if (player == null) return 0;
            string source;
            return ReadPlayerLevel(player, out source);
        }

        /// <summary>
        /// False when no instance exists, so callers can ask before the component has started.
        /// </summary>
        internal static bool IsOpen
        {
            get { return _inst != null && _inst._show; }
        }

        /// <summary>
        /// Returns the new point total. It returns 0 when refused (null player, amount of zero or
        /// less, or no instance), and -1 after logging a warning if any step throws.
        /// </summary>
        internal static int GiveTestTreePoints(Player player, int amount)
        {
            if (player == null || amount <= 0 || _inst == null) return 0;
            try
            {
                // UpdateProgress runs before the addition and SaveNodes after it, so the grant is
                // added to the count UpdateProgress leaves and the result is then saved.
                _inst.UpdateProgress(player);
                // The sum is taken in long so a large amount cannot wrap past int.MaxValue before
                // the cap. For example, 999,990 available plus 50 gives 1,000,040, which is stored
                // as 1,000,000.
                long total = (long)_inst._availablePoints + amount;
                _inst._availablePoints = (int)Math.Min(1000000L, total);
                _inst.SaveNodes(player);
                // Content is rebuilt only while the window is showing. A hidden window keeps its
                // old content until it is drawn again.
                if (_inst._show) _inst.RebuildContent();
                return _inst._availablePoints;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("EternalSkillTree test point grant failed: " + e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Calls SetVisible(true) only when the window is hidden. It never hides an open window and
        /// does nothing without an instance.
        /// </summary>
        internal static void OpenWindow()
        {
            if (_inst != null && !_inst._show) _inst.SetVisible(true);
        }

        /// <summary>
        /// Null unless the window is currently showing, so callers never get the rect of a hidden
        /// window.
        /// </summary>
        internal static RectTransform WindowRect
        {
            get
            {
                if (_inst == null || !_inst._show) return null;
                return _inst._window;
            }
        }

        /// <summary>
        /// Runs the pause state off the window's visibility; the caller decides how often it runs.
        /// </summary>
        private void PauseTick()
        {
            try
            {
                // Every condition must hold: the window is shown, PauseGame is bound and on, this
                // process is the server with zero peer connections, and a local player exists.
                bool want = _show
                    && PauseGame != null && PauseGame.Value
                    && ZNet.instance != null && ZNet.instance.IsServer()
                    && ZNet.instance.GetPeerConnections() == 0
                    && Player.m_localPlayer != null;
                // _paused records whether Pause actually took effect. If the game was already
                // paused by something else, this branch is skipped and _paused stays false, so the
                // else branch never unpauses a pause made elsewhere.
                if (want && !Game.IsPaused())
                {
                    Game.Pause();
                    _paused = Game.IsPaused();
                }
                else if (!want && _paused)
                {
                    // Reached once the conditions lapse, for example when the window closes or a
                    // peer connects, but only when this code made the pause.
                    Game.Unpause();
                    _paused = false;
                }
            }
            catch
            {
                // Any exception clears the flag, so later ticks no longer treat the current pause
                // as their own.
                _paused = false;
            }
        }

        /// <summary>
        /// True when chat has focus, the console is visible, a text-input dialog is visible, or
        /// ModalInput.Typing is set. Each probe has its own try block, so one that throws does not
        /// stop the later checks.
        /// </summary>
        private static bool TypingElsewhere()
        {
            try
            {
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            }
            catch { }
            try
            {
                if (global::Console.IsVisible()) return true;
            }
            catch { }
            try
            {
                if (TextInput.IsVisible()) return true;
            }
            catch { }
            // Reached only when none of the three probes returned true. A probe that threw counts
            // as not typing, which leaves ModalInput.Typing to decide.
            return ModalInput.Typing;
        }

        /// <summary>
        /// Recomputed on every read from the frame constants, with 6 taken off the value
        /// VikingStyle.Clearance returns.
        /// </summary>
        private static float FrameClear
        {
            get { return VikingStyle.Clearance(FrameBand, FrameInset) - 6f; }
        }
    }
}
