/*
 * Keeps a per-character faith meter that grows only from time spent actively reading. Faith is
 * spent automatically on combat blessings and drawn as a small HUD bar, and a second static class
 * picks one of two story texts. Static state is loaded lazily from the local player's custom data
 * by Sync whenever the local player object changes, and written back by Save, which the mutation
 * paths call directly or schedule through _dirty. Each frame, a FaithUI instance's Update times
 * reading while the reader is open, pays for qualifying pages, regains faith outside of fights,
 * runs Blessings, then refreshes the bar. The static accessors (except BarShown) Sync first, so
 * they answer for the current character.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // Faith is what you gain by reading the scriptures. Nothing else fills it.
    // The bar shows once faith has begun, unless it has been hidden.
    internal sealed class FaithUI : MonoBehaviour
    {
        /// <summary>
        /// Key under which the bar's RectTransform is registered in HudLayout.Own and looked up for
        /// its offset; it is separate from the custom-data keys below.
        /// </summary>
        internal const string Key = "eternal/faith";

        /// <summary>
        /// Keys in the player's m_customData; the numbers are stored as invariant-culture strings,
        /// and HideKey as "1" or "0".
        /// </summary>
        const string FaithKey = "eternal_faith";
        const string SecsKey = "eternal_faith_secs";
        const string HideKey = "eternal_faith_hide";
        const string EarnedKey = "eternal_faith_earned";

        /// <summary>
        /// A page pays PerPage once after PageSeconds of active reading: 60 active seconds on one
        /// page give +1 earned and +1 faith, and staying longer on that page gives nothing more
        /// until Flipped or Sync resets the page.
        /// </summary>
        const float PageSeconds = 60f;
        const float PerPage = 1f;
        /// <summary>
        /// At 0.5 per game second, winning back a 12-point heal costs 24 seconds once the delay has
        /// passed.
        /// </summary>
        const float RegainPerSecond = 0.5f;
        /// <summary>
        /// Measured in Time.time since _fightAt, which both enemy proximity and every blessing
        /// refresh.
        /// </summary>
        const float RegainDelay = 5f;

        // Reading counts when your hands are on the scripture, not when the
        // book is left open on your table while you fight.
        const float IdleSeconds = 45f;

        /// <summary>
        /// The Player whose data is loaded into the statics; Sync compares by reference and reloads
        /// only when a different object appears.
        /// </summary>
        static Player _owner;
        /// <summary>
        /// Spendable faith; Sync, page pay and regain all cap it at _earned, and Spend floors it at
        /// 0.
        /// </summary>
        static float _faith;
        static float _earned;     // what you have read for
        static float _pageSecs;   // time on the current page
        /// <summary>
        /// Set once the current page has paid, so a page can pay only once however long it stays
        /// open.
        /// </summary>
        static bool _pagePaid;
        static bool _hidden;
        /// <summary>
        /// Unsaved changes exist; Save writes only when this is set.
        /// </summary>
        static bool _dirty;
        /// <summary>
        /// Unscaled time before which the periodic save in Update waits; it starts at 0, so the
        /// first dirty frame saves at once.
        /// </summary>
        static float _nextSave;
        /// <summary>
        /// Unscaled time of the last input seen while reading, or of a page flip or the reader
        /// opening.
        /// </summary>
        static float _lastActive;
        static float _openedAt;
        /// <summary>
        /// Time.time before which no blessing fires; Spend sets it 6 seconds ahead.
        /// </summary>
        static float _nextBlessing;
        /// <summary>
        /// Unscaled time of the next allowed blessing check, giving the once-a-second rhythm.
        /// </summary>
        static float _nextCheck;
        /// <summary>
        /// Reader state last frame, used to catch the open and close edges.
        /// </summary>
        static bool _wasOpen;
        /// <summary>
        /// Makes the "Faith stirs" message appear only once per character; Sync sets it true when
        /// faith has already begun.
        /// </summary>
        static bool _toldStart;
        static Vector3 _lastMouse;
        /// <summary>
        /// Only the first exception from Update is logged.
        /// </summary>
        static bool _told;
        /// <summary>
        /// Starts far in the past, so regain is not held back right after load.
        /// </summary>
        static float _fightAt = -100f;

        /// <summary>
        /// UI objects are built lazily by Build on the first frame the bar must show.
        /// </summary>
        Canvas _canvas;
        CanvasGroup _group;
        RectTransform _box;
        RectTransform _fill;
        Text _label;
        /// <summary>
        /// Throttles label text rewrites in Hud.
        /// </summary>
        float _nextText;

        /// <summary>
        /// Syncs first, so the value belongs to the current local character.
        /// </summary>
        internal static float Value { get { Sync(); return _faith; } }
        /// <summary>
        /// True once at least one page has paid, since _earned only grows by whole PerPage steps
        /// from reading.
        /// </summary>
        internal static bool Blessed { get { Sync(); return _earned >= 1f; } }
        /// <summary>
        /// Reads _hidden without Sync, so it reflects whatever the last Sync or toggle loaded.
        /// </summary>
        internal static bool BarShown { get { return !_hidden; } }

        /// <summary>
        /// Syncs before flipping so the toggle applies to the current character's flag, then
        /// persists it at once instead of through _dirty and Save.
        /// </summary>
        internal static void ToggleBar()
        {
            Sync();
            _hidden = !_hidden;
            Store(HideKey, _hidden ? "1" : "0");
        }

        // One line for a message, so the toggle tells you what it did.
        internal static string Summary()
        {
            // Values are floored: faith 37.8 with 40 earned gives "Faith 37 / 100 · gained by
            // reading: 40".
            Sync();
            if (_earned < 1f) return "Faith has not begun. Read the scriptures, and it will.";
            return "Faith " + Mathf.FloorToInt(_faith) + " / 100  ·  gained by reading: "
                + Mathf.FloorToInt(_earned);
        }

        // Totals live on the character, so a new game doesn't start with them.
        static void Store(string k, string v)
        {
            // Silently does nothing when there is no local player or no custom data.
            Player p = Player.m_localPlayer;
            if (p != null && p.m_customData != null) p.m_customData[k] = v;
        }

        /// <summary>
        /// Returns at once for the same player object, so in-memory values are kept rather than
        /// re-read. For a new player, earned is clamped to 0..100 and faith to earned: stored faith
        /// 80 with earned 50 loads as 50. Page progress and _dirty are reset, so a half-read page
        /// or unsaved values from the previous character are never paid to or written into the new
        /// one.
        /// </summary>
        static void Sync()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.m_customData == null || p == _owner) return;
            _owner = p;
            _earned = Mathf.Min(100f, Mathf.Max(Read(p, EarnedKey), 0f));
            _faith = Mathf.Min(_earned, Read(p, FaithKey));
            string h;
            _hidden = p.m_customData.TryGetValue(HideKey, out h) && h == "1";
            _toldStart = _earned >= 1f;
            _pageSecs = 0f;
            _pagePaid = false;
            _dirty = false;
        }

        /// <summary>
        /// A missing or unparsable value reads as 0. Others are clamped to 0..1,000,000 before the
        /// callers' tighter clamps.
        /// </summary>
        static float Read(Player p, string k)
        {
            string s;
            float v;
            if (!p.m_customData.TryGetValue(k, out s) || !float.TryParse(s,
                NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return 0f;
            return Mathf.Clamp(v, 0f, 1000000f);
        }

        /// <summary>
        /// Does nothing unless something changed and a character is loaded. It writes two decimals
        /// (37.5 becomes "37.50") and pushes the next periodic save 15 seconds out.
        /// </summary>
        static void Save()
        {
            if (!_dirty || _owner == null) return;
            Store(FaithKey, _faith.ToString("0.00", CultureInfo.InvariantCulture));
            Store(EarnedKey, _earned.ToString("0.00", CultureInfo.InvariantCulture));
            _dirty = false;
            _nextSave = Time.unscaledTime + 15f;
        }

        // A fresh page starts a fresh minute.
        internal static void Flipped()
        {
            try
            {
                Sync();
                _pageSecs = 0f;
                _pagePaid = false;
                _lastActive = Time.unscaledTime;
            }
            catch { }
        }

        void Update()
        {
            try
            {
                // With no local player nothing runs, including the HUD, so the bar keeps whatever
                // alpha it last had.
                Player p = Player.m_localPlayer;
                if (p == null) return;
                // Sync must come before any state is read, so a character switch is picked up in
                // the same frame.
                Sync();

                bool readingNow = BibleReaderUI.IsOpen;
                // On the open edge, the idle clock and mouse baseline are reset so a stale
                // position does not count as movement.
                if (readingNow && !_wasOpen)
                {
                    _openedAt = Time.unscaledTime;
                    _lastActive = Time.unscaledTime;
                    _lastMouse = Input.mousePosition;
                }
                // On the close edge, progress is saved at once.
                if (!readingNow && _wasOpen) Save();
                _wasOpen = readingNow;

                if (readingNow)
                {
                    // Activity is any held key, any scroll, or the mouse moving more than 2 pixels
                    // (squared distance over 4).
                    if (Input.anyKey || Input.mouseScrollDelta.sqrMagnitude > 0f
                        || (Input.mousePosition - _lastMouse).sqrMagnitude > 4f)
                        _lastActive = Time.unscaledTime;
                    _lastMouse = Input.mousePosition;

                    // Page time accrues only while the last activity is under 45 seconds old; an
                    // idle reader pauses the page timer rather than resetting it.
                    if (Time.unscaledTime - _lastActive < IdleSeconds)
                    {
                        // Unscaled time keeps reading progress counting even when the game's time
                        // scale is changed.
                        _pageSecs += Time.unscaledDeltaTime;
                        if (_pageSecs >= PageSeconds && !_pagePaid)
                        {
                            _pagePaid = true;
                            // Earned stops at 100; once there, a page still raises faith, but only
                            // up to earned.
                            _earned = Mathf.Min(100f, _earned + PerPage);
                            _faith = Mathf.Min(_earned, _faith + PerPage);
                            if (!_toldStart && _earned >= 1f)
                            {
                                _toldStart = true;
                                p.Message(MessageHud.MessageType.Center, "Faith stirs in you.");
                            }
                            _dirty = true;
                            // Saved at once so a paid page is not lost to a crash before the
                            // periodic save.
                            Save();
                        }
                    }
                }

                // An enemy near while the book is closed counts as fighting.
                if (!readingNow && _earned >= 1f && NodeEffects.EnemyNear(p))
                    _fightAt = Time.time;

                // Faith comes back once you stop fighting it, up to what you
                // have read for and no further.
                if (_faith < _earned && Time.time - _fightAt > RegainDelay)
                {
                    // Faith 40 with 52 earned refills in 24 seconds of calm.
                    _faith = Mathf.Min(_earned, _faith + RegainPerSecond * Time.deltaTime);
                    _dirty = true;
                }

                // Regain only marks dirty, so it is written at most once every 15 seconds.
                if (_dirty && Time.unscaledTime >= _nextSave) Save();
                // Blessings run before Hud so the bar shows a spent value in the same frame.
                Blessings(p, readingNow);
                Hud(p);
            }
            catch (System.Exception ex)
            {
                if (!_told)
                {
                    _told = true;
                    // The log is optional; if it is null, nothing is written.
                    BrareViaPlugin.Log?.LogWarning("Faith: " + ex.Message);
                }
            }
        }

        // Checked once a second, and only with an enemy near.
        static void Blessings(Player p, bool readingNow)
        {
            // Reading is the night's work, not the hour for a blessing.
            if (readingNow || _earned < 1f || _faith < 5f || p.IsDead()
                || Time.unscaledTime < _nextCheck) return;
            // The throttle is armed only after the cheap gates above pass, so a reader or a
            // low-faith player does not consume checks.
            _nextCheck = Time.unscaledTime + 1f;
            // The cooldown from the last blessing is checked after the one-second throttle, so a
            // blocked check still waits a full second.
            if (Time.time < _nextBlessing) return;
            if (!NodeEffects.EnemyNear(p)) return;

            // Strength runs from 0 to 1 across faith 0..100 and scales both the heal chance and
            // the heal size.
            float strength = _faith / 100f;
            // Heal first: it is the only one that answers being hit.
            float hp = p.GetHealth(), max = p.GetMaxHealth();
            // Healing needs health under 55% and 12 faith, with a chance of 0.45 + 0.35 ×
            // strength: at faith 50, that is 0.625.
            if (max > 0f && hp / max < 0.55f && _faith >= 12f && UnityEngine.Random.value < 0.45f + 0.35f * strength)
            {
                // Heals 12% to 30% of max health: with 200 max at faith 50, 200 × (0.12 + 0.09) =
                // 42.
                float heal = max * (0.12f + 0.18f * strength);
                p.Heal(heal, true);
                Spend(p, 12f, "A blessing heals you");
                // Only one blessing per check; a heal ends this check without a strike.
                return;
            }
            // A strike needs 6 faith, so at faith 5 to 6 only the heal is possible.
            if (_faith < 6f) return;

            // The nearest enemy takes the lightning.
            Character target = null;
            // Squared distance, so only enemies within 30 metres can be chosen.
            float nearest = 900f;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Self, dead characters, other players and tamed creatures are never struck.
                if (c == null || c == p || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                if (!BaseAI.IsEnemy(p, c)) continue;
                float d = (c.transform.position - p.transform.position).sqrMagnitude;
                if (d < nearest) { nearest = d; target = c; }
            }
            if (target == null) return;

            // Damage is three times the target's max health, never under 5000: a 2500-health
            // target takes 7500.
            float dmg = Mathf.Max(target.GetMaxHealth() * 3f, 5000f);
            HitData hit = new HitData();
            hit.m_damage.m_lightning = dmg;
            hit.m_damage.m_damage = dmg;
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = Vector3.down;
            // The hit is credited to the local player.
            hit.m_attacker = p.GetZDOID();
            hit.m_pushForce = 0f;
            target.Damage(hit);
            // The effect is spawned after the damage, so a missing effect never prevents the hit.
            Strike(target.GetCenterPoint());
            Spend(p, 6f, "A blessing strikes your enemy");
        }

        // Only being blessed spends it, so reading never costs faith.
        static void Spend(Player p, float cost, string what)
        {
            // Every blessing also counts as fighting, so regain waits RegainDelay after it, and
            // the next blessing waits 6 seconds. The result is saved and reported at once.
            _faith = Mathf.Max(0f, _faith - cost);
            _dirty = true;
            _fightAt = Time.time;
            _nextBlessing = Time.time + 6f;
            Save();
            p.Message(MessageHud.MessageType.TopLeft, what + " (faith " + Mathf.FloorToInt(_faith) + ")");
        }

        static void Strike(Vector3 at)
        {
            // The first lightning effect the game has handy; the damage is
            // what counts.
            try
            {
                // Without a scene nothing is spawned; any failure is ignored, since the damage is
                // already applied.
                ZNetScene scene = ZNetScene.instance;
                if (scene == null) return;
                string[] names = { "lightningAOE", "fx_lightningstrike", "fx_Lightning", "fx_thunder", "fx_StaffLightning" };
                // The names are tried in order and only the first prefab found is spawned.
                foreach (string n in names)
                {
                    GameObject g = scene.GetPrefab(n);
                    if (g != null) { UnityEngine.Object.Instantiate(g, at, Quaternion.identity); return; }
                }
            }
            catch { }
        }

        /// <summary>
        /// Called lazily from Hud. The root survives scene loads, draws as a screen overlay above
        /// lower sorting orders, and its CanvasGroup neither takes input nor blocks raycasts, so
        /// the bar never catches clicks.
        /// </summary>
        void Build()
        {
            GameObject root = new GameObject("EDFaithBar");
            DontDestroyOnLoad(root);
            _canvas = root.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 5;
            _group = root.AddComponent<CanvasGroup>();
            _group.interactable = false;
            _group.blocksRaycasts = false;

            // A plain dark box with gold inside.
            GameObject boxGo = new GameObject("Box",
                typeof(RectTransform), typeof(Image));
            boxGo.transform.SetParent(root.transform, false);
            _box = (RectTransform)boxGo.transform;
            // Anchored at the top-left corner; Hud places it by anchoredPosition.
            _box.anchorMin = _box.anchorMax = new Vector2(0f, 1f);
            _box.pivot = new Vector2(0f, 1f);
            _box.sizeDelta = new Vector2(220f, 26f);
            Image boxImg = boxGo.GetComponent<Image>();
            boxImg.color = new Color(0.06f, 0.05f, 0.04f, 0.55f);
            boxImg.raycastTarget = false;

            GameObject textGo = new GameObject("Text",
                typeof(RectTransform), typeof(Text), typeof(Outline));
            textGo.transform.SetParent(_box, false);
            _label = textGo.GetComponent<Text>();
            _label.font = VikingStyle.Font();
            _label.fontSize = 13;
            _label.alignment = TextAnchor.MiddleLeft;
            _label.color = new Color(1f, 0.93f, 0.7f);
            _label.raycastTarget = false;
            _label.horizontalOverflow = HorizontalWrapMode.Overflow;
            Outline o = textGo.GetComponent<Outline>();
            o.effectColor = new Color(0f, 0f, 0f, 0.8f);
            o.effectDistance = new Vector2(1f, -1f);
            RectTransform tr = _label.rectTransform;
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            // Text inset 8 pixels from the left and 6 from the bottom, leaving room for the rib
            // underneath.
            tr.offsetMin = new Vector2(8f, 6f);
            tr.offsetMax = Vector2.zero;

            // Gold fill on a dark rib along the foot of the box.
            GameObject backGo = new GameObject("Back",
                typeof(RectTransform), typeof(Image));
            backGo.transform.SetParent(_box, false);
            RectTransform back = (RectTransform)backGo.transform;
            back.anchorMin = new Vector2(0f, 0f);
            back.anchorMax = new Vector2(1f, 0f);
            back.pivot = new Vector2(0.5f, 0f);
            // The rib spans the box width less 8 pixels, is 5 pixels tall and sits 2 pixels above
            // the bottom edge.
            back.sizeDelta = new Vector2(-8f, 5f);
            back.anchoredPosition = new Vector2(0f, 2f);
            Image backImg = backGo.GetComponent<Image>();
            backImg.color = new Color(0f, 0f, 0f, 0.6f);
            backImg.raycastTarget = false;
            GameObject fillGo = new GameObject("Fill",
                typeof(RectTransform), typeof(Image));
            fillGo.transform.SetParent(back, false);
            _fill = (RectTransform)fillGo.transform;
            _fill.anchorMin = Vector2.zero;
            // The fill's width comes from anchorMax.x, starting empty; Hud sets it to faith / 100.
            _fill.anchorMax = new Vector2(0f, 1f);
            _fill.offsetMin = _fill.offsetMax = Vector2.zero;
            Image fillImg = fillGo.GetComponent<Image>();
            fillImg.color = new Color(1f, 0.86f, 0.4f);
            fillImg.raycastTarget = false;
        }

        /// <summary>
        /// The bar is hidden by alpha, not destroyed, when faith has not begun, the bar is toggled
        /// off or the player is dead, and it is then unregistered from the layout.
        /// </summary>
        void Hud(Player p)
        {
            if (!(_earned >= 1f && !_hidden && !p.IsDead()))
            {
                if (_group != null && _group.alpha != 0f) _group.alpha = 0f;
                if (HudLayout.Own.Count > 0) HudLayout.Own.Remove(Key);
                return;
            }
            // Built on the first frame the bar is needed.
            if (_box == null) Build();
            _group.alpha = 1f;
            HudLayout.Own[Key] = _box;
            Vector2 adj = HudLayout.OwnOffsetPx(Key);
            // Base spot is 12 pixels right and 118 down from the top-left, shifted by the layout
            // offset; it is written only when it moves more than half a pixel.
            Vector2 pos = new Vector2(12f + adj.x, -118f + adj.y);
            if ((_box.anchoredPosition - pos).sqrMagnitude > 0.25f) _box.anchoredPosition = pos;

            // Faith 37 fills 37% of the rib, updated every frame even while the text is throttled.
            _fill.anchorMax = new Vector2(Mathf.Clamp01(_faith / 100f), 1f);
            if (Time.unscaledTime >= _nextText)
            {
                // The label is refreshed four times a second and floored, so 37.9 shows as 37.
                _nextText = Time.unscaledTime + 0.25f;
                _label.text = "Faith  " + Mathf.FloorToInt(_faith) + " / 100";
            }
        }
    }

    // Told twice: in Thor's voice, or in the heir's once the succession is
    // active. Same questions either way.
    internal static class VikingStories
    {
        /// <summary>
        /// Contains a {player} placeholder that is not filled in here.
        /// </summary>
        internal const string ByThor = "[Before the world]\nQ: How did everything begin?\nA: My father tells it at every fire. Before there was earth or sky there was Ginnungagap, the great yawning void. Fire lay to the south in Muspelheim, ice to the north in Niflheim. Where they met, the frost melted and a giant named Ymir took shape, and with him the cow Audhumla, whose milk fed him.\nQ: Where did the gods come from?\nA: Audhumla licked the salt ice until a man appeared: Buri. His grandsons were my father Odin and his brothers Vili and Ve. They killed Ymir and made the world from him: earth from his flesh, seas from his blood, mountains from his bones, the sky from his skull.\nQ: What are the nine worlds?\nA: Yggdrasil, the great ash tree, holds them: Asgard of the Aesir, Vanaheim of the Vanir, Alfheim, Midgard where men live, Jotunheim of the giants, Svartalfheim, Niflheim, Muspelheim and Helheim. Some tellers count other names, but the tree holds them all together.\n\n[The gods]\nQ: Who are the Aesir and the Vanir?\nA: Two families of gods. The Aesir are warriors and rulers: my father Odin, myself, Tyr, Baldr. The Vanir keep fertility and the harvest: Njord, Freyr, Freyja. We fought a long war, tired of it, and ended it with a truce and an exchange of hostages. Our peoples have been one house since.\nQ: Why does Odin have only one eye?\nA: My father gave the other to Mimir's well for a drink of its wisdom. He hung nine nights on Yggdrasil, pierced by his own spear, to win the runes. Wisdom is never free, {player}.\nQ: What is Valhalla?\nA: My father's hall in Asgard. The Valkyries carry the bravest of the slain there. They feast and fight each day and heal by evening, and they wait for Ragnarok, when they will stand beside him, and beside me, against the wolf and the giants.\n\n[The Viking Age]\nQ: When did the Viking Age begin?\nA: Men date it to the raid on the monastery of Lindisfarne in the year 793. Long before that, northern farmers had been trading, fishing and fighting along every coast. The longship made the sea a road instead of a wall.\nQ: Why did the Norse leave their homes?\nA: Many reasons. Good land was scarce, kings were growing strong and the proud would not kneel to them, and silver could be won across the water. Some sailed to raid, many to trade, and many to settle in Britain, Ireland, Normandy, and the lands of the Rus.\nQ: How did the Norse govern themselves?\nA: By the Thing, an assembly of free men who judged disputes and made law. The Althing in Iceland, founded about 930, is the most famous. Even a jarl or a king was bound by the Thing's judgment.\nQ: How far did they go?\nA: Constantinople, where Norse warriors guarded the emperor. Down the rivers of the east. West to Iceland and Greenland, and about the year 1000 Leif Erikson reached a shore he called Vinland, across the western sea.\n\n[The end of the old age]\nQ: Why did the Viking Age fade?\nA: Kings grew strong and the Norse lands became Christian kingdoms, with a church, laws and taxes of their own. Many scholars end the age in 1066, when Harald Hardrada fell at Stamford Bridge. The old ways did not vanish in a day, but they passed into story.\nQ: What became of the old gods?\nA: Men stopped making offerings, but they did not stop telling the tales. The poets of Iceland wrote them down, so that even forgotten gods might be remembered. My father says a god lives as long as he is spoken of. I would rather be remembered for what I broke.\n\n[The tenth world]\nQ: What is this place?\nA: A tenth world, set apart from the nine, made for the warriors who fell and for those not yet ready to rest. The Valkyries bring them here. The land is harsh and the beasts are old and angry.\nQ: Why were you sent here?\nA: My father says the Forsaken, ancient powers of this land, grew strong and cruel. Those who are brought here can lift the trophies from their fallen and carry the weight of that old war. If you grow strong enough, the land will be a little safer for the next to arrive.\nQ: What should I do?\nA: Hunt, build, learn, and do not waste your death. Face each Forsaken in its time, with preparation rather than pride. My father likes to say that courage is good, but a well-forged axe is better. I say a hammer is better still.\nQ: Why is it called the Thrúðr Stone?\nA: Thrúðr is my daughter, Odin's granddaughter, and her name means strength. The stone carries her name and the lightning of her father.\n\n[The Angelic relics]\nQ: What are these Angelic weapons and armor?\nA: They are not forged beneath any sun I know, nor shaped by the hands of the dwarves. Their making belongs to a place beyond time, beyond the turning of the seasons and the count of the Nine Worlds. Somehow, pieces of that far place have crossed into our world. I cannot tell whether they were cast out, lost, or sent here.\nQ: Where did the Angelic gear come from?\nA: Beyond the roots of Yggdrasil there are mysteries even my father's ravens cannot bring him. This gear bears the silence of that country. It may have travelled through a wound in the weave of fate, or followed a road that exists only when no time is passing. Do not take my words for certainty, warrior. Not even Odin can name the hand that brought these relics here.\nQ: Why have the Angelic relics appeared in this world?\nA: Perhaps they seek a bearer. Perhaps their arrival is an accident older than the stars. The Norns cannot show my father their beginning, and I will not pretend to know their end. Treat each piece with reverence. Its power was made beyond the reach of ordinary craft, and its presence here may yet change the fate of this land.\nQ: Can the Angelic gear be enchanted or altered?\nA: No. The blessing within an Angelic relic is already bound to it. What came from beyond time must keep the mark of its own making. Their stones wake only when the boss that guards each one has fallen, so do not wonder if a relic is slow to show its power.\n";
        internal const string ByHeir = "[Before the world]\nQ: How did everything begin?\nA: This is the tale Odin told, and the one the Norse told before him. Before there was earth or sky there was Ginnungagap, the great yawning void. Fire lay to the south in Muspelheim, ice to the north in Niflheim. Where they met, the frost melted and a giant named Ymir took shape, and with him the cow Audhumla, whose milk fed him.\nQ: Where did the gods come from?\nA: Audhumla licked the salt ice until a man appeared: Buri. His grandsons were Odin and his brothers Vili and Ve. They killed Ymir and made the world from him: earth from his flesh, seas from his blood, mountains from his bones, the sky from his skull. That is the tale. I do not say that I believe it.\nQ: What are the nine worlds?\nA: Yggdrasil, the great ash tree, holds them: Asgard of the Aesir, Vanaheim of the Vanir, Alfheim, Midgard where men live, Jotunheim of the giants, Svartalfheim, Niflheim, Muspelheim and Helheim. Some tellers count other names, but the tree holds them all together.\n\n[The gods]\nQ: Who are the Aesir and the Vanir?\nA: Two families of gods, as the Norse told it. The Aesir are warriors and rulers: Odin, Thor, Tyr, Baldr. The Vanir keep fertility and the harvest: Njord, Freyr, Freyja. They fought a long war, tired of it, and ended it with a truce and an exchange of hostages. Their peoples were one house after.\nQ: Why does Odin have only one eye?\nA: He gave the other to Mimir's well for a drink of its wisdom, and hung nine nights on Yggdrasil, pierced by his own spear, to win the runes. Wisdom is never free, {player}. Ask who sells it, and what he buys with it.\nQ: What is Valhalla?\nA: Odin's hall in Asgard. The Valkyries carry the bravest of the slain there. They feast and fight each day and heal by evening, and they wait for Ragnarok, when they are to stand beside him against the wolf and the giants. Thor was to stand there too.\n\n[The Viking Age]\nQ: When did the Viking Age begin?\nA: Men date it to the raid on the monastery of Lindisfarne in the year 793. Long before that, northern farmers had been trading, fishing and fighting along every coast. The longship made the sea a road instead of a wall.\nQ: Why did the Norse leave their homes?\nA: Many reasons. Good land was scarce, kings were growing strong and the proud would not kneel to them, and silver could be won across the water. Some sailed to raid, many to trade, and many to settle in Britain, Ireland, Normandy, and the lands of the Rus.\nQ: How did the Norse govern themselves?\nA: By the Thing, an assembly of free men who judged disputes and made law. The Althing in Iceland, founded about 930, is the most famous. Even a jarl or a king was bound by the Thing's judgment.\nQ: How far did they go?\nA: Constantinople, where Norse warriors guarded the emperor. Down the rivers of the east. West to Iceland and Greenland, and about the year 1000 Leif Erikson reached a shore he called Vinland, across the western sea.\n\n[The end of the old age]\nQ: Why did the Viking Age fade?\nA: Kings grew strong and the Norse lands became Christian kingdoms, with a church, laws and taxes of their own. Many scholars end the age in 1066, when Harald Hardrada fell at Stamford Bridge. The old ways did not vanish in a day, but they passed into story.\nQ: What became of the old gods?\nA: Men stopped making offerings, but they did not stop telling the tales. The poets of Iceland wrote them down, so that even forgotten gods might be remembered. Some say a god lives as long as he is spoken of. I say a false god lives as long as he is feared and fed, and that is a different thing.\n\n[The tenth world]\nQ: What is this place?\nA: A tenth world, set apart from the nine, made for the warriors who fell and for those not yet ready to rest. The Valkyries bring them here. The land is harsh and the beasts are old and angry.\nQ: Why were you sent here?\nA: Odin told the newly arrived that the Forsaken, ancient powers of this land, grew strong and cruel, and that you were brought here to put them down. You have beaten the last of them, and it did not end the danger: Odin and Thor have gone into hiding. Ask me about the false gods and judge it yourself.\nQ: What should I do?\nA: Hunt, build, learn, and do not waste your death. Odin is said to have taught that courage is good, but a well-forged axe is better. Whoever said it, it is sound.\nQ: Why is it called the Thrúðr Stone?\nA: Thrúðr is Thor's daughter, Odin's granddaughter, and her name means strength. The stone carries her name and the lightning of her father.\n\n[The Angelic relics]\nQ: What are these Angelic weapons and armor?\nA: They are not forged beneath any sun I know, nor shaped by the hands of the dwarves. Their making belongs to a place beyond time, beyond the turning of the seasons and the count of the Nine Worlds. Odin could not say where they came from, and he was not a man to admit that lightly.\nQ: Where did the Angelic gear come from?\nA: Beyond the roots of Yggdrasil there are mysteries even Odin's ravens could not bring him. This gear bears the silence of that country. It may have travelled through a wound in the weave of fate, or followed a road that exists only when no time is passing. I do not know, and I will not say I do.\nQ: Why have the Angelic relics appeared in this world?\nA: Perhaps they seek a bearer. Perhaps their arrival is an accident older than the stars. Treat each piece with reverence. Its power was made beyond the reach of ordinary craft, and its presence here may yet change the fate of this land.\nQ: Can the Angelic gear be enchanted or altered?\nA: No. The blessing within an Angelic relic is already bound to it. What came from beyond time must keep the mark of its own making. Their stones wake only when the boss that guards each one has fallen.\n";

        /// <summary>
        /// Returns the heir's telling when Succession.Active is true, otherwise Thor's.
        /// </summary>
        internal static string Text()
        {
            return Succession.Active ? ByHeir : ByThor;
        }
    }
}
