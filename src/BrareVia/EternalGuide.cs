/*
 * Builds and runs the in-game guide window that opens from a round "i" button in a corner of
 * another window and shows a fixed set of help topics. MakeInfo adds that button to a given
 * window, and its click calls Toggle. On first use, or when the button belongs to a different
 * window, Toggle builds the panel through Build and then shows or hides it. Select turns one
 * Topics entry into a gold heading and a rich-text body, marking lines that start with '#' as
 * headings and every other line as a bullet. All state is held in static fields shared by these
 * methods. Tick reads the mouse wheel only when it is called, so scrolling needs a caller that
 * invokes it every frame while the guide is open.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // The information window: a button in the corner of the skill tree
    // window opens it, with an X in its own corner too.
    // Long texts scroll with the mousewheel.
    internal static class EternalGuide
    {
        /// <summary>
        /// One page of the guide. Build uses Name as the label of its button in the left list, and
        /// Select uses it as the heading of the reading pane. Lines holds the page body in the
        /// order it is shown.
        /// </summary>
        private struct Topic
        {
            /// <summary>
            /// Shown twice: as the text of the topic's list button (shrunk to fit between 9 and 13
            /// points) and as the heading above the body in the reading pane.
            /// </summary>
            internal string Name;
            /// <summary>
            /// Select checks each entry for a leading '#': with one, the rest of the entry is
            /// trimmed and shown as a gold bold heading; without one, the entry is shown unchanged
            /// after a bullet. Entries are not trimmed or merged in any other way.
            /// </summary>
            internal string[] Lines;
            /// <summary>
            /// Because the second parameter is params, each Topics entry can list its lines inline.
            /// A topic given no lines gets an empty array, and Select then shows only the heading
            /// and an empty body.
            /// </summary>
            internal Topic(string n, params string[] l) { Name = n; Lines = l; }
        }

        /// <summary>
        /// The guide's whole content. Array order is the order of the buttons in the list and the
        /// index Select works with, and Select(0) shows the first entry when the guide opens with
        /// nothing chosen. The text is fixed in code: the numbers and key names in it are not read
        /// from the settings, so they do not change when a setting does.
        /// </summary>
        private static readonly Topic[] Topics = new Topic[]
        {
            new Topic("Welcome",
                "Eternal adds a skill tree, brarevia, Nemesis enemies, Angelic gear, Thor, portals and many quality-of-life changes.",
                "This window explains each part. Pick a topic on the left; scroll with the mouse wheel.",
                "The gear beside this button opens the settings. Most features can be switched on or off or tuned there.",
                "Numbers in this guide are the defaults. Your settings (or your server's) may differ.",
                "Settings are saved in BepInEx/config/Eternal/Eternal.cfg."),

            new Topic("Skill tree",
                "# Opening it",
                "Press K (the OpenKey setting) to open or close the tree. The X in the corner closes it too, and so does Esc (it closes the tree only; the game menu stays shut on that key press).",
                "# Levels and points",
                "You gain Eternal levels from experience, up to level 100 by default. Every level gives 1 tree point, so 100 points at level 100.",
                "With Path of Valheiman installed, Eternal experience starts counting once your PoV level reaches 100 (setting StartAtPovLevel). Until then you keep the levels you have but gain no more.",
                "Spend points on nodes. Unlocking a node costs points, and nodes link outward from the start of your path.",
                "Each archetype has one free starting node, the core, and you never buy it: opening the archetype takes it for you. Your first archetype is free; each one you open after the first goes through its own Bifrost Gate for 3 points. The gate stands next to the starting node. After that you pick the first node of any of the nine paths, and every path grows from the starting node. You can open all three.",
                "An experience bar on the HUD (under the frame rate) shows your Eternal level and experience, and Path of Valheiman's level and experience too when it is installed. Press F8 to move it like the other HUD parts. When your Eternal level rises a message shows how many points you gained. Settings in the Menu group: XpBar, XpBarShowPov and EternalLevelUpMessage.",
                "# Three paths",
                "The tree has three archetypes: Mage, Ranger and Warrior. You can open all three if you want: the first is free (its starting node is taken for you) and each later one is opened through its own Bifrost Gate for 3 skill points. The crossings between the paths of one archetype, and the shared nodes between two archetypes (Warrior's Warpath to Ranger's Scout, Ranger's Sharpshot to Mage's Rootbark, Mage's Rootfire to Warrior's Stalwart), can be used however you like; a shared node can be taken from either archetype you have opened.",
                "Resetting a path refunds its points. It costs 1 coin per unlocked node.",
                "# Active abilities",
                "Warrior, Ranger and Mage abilities are passive: there is no key. While you are fighting (you swung, shot or cast, or landed a weapon hit in the last 5 seconds) and an enemy is in range, one of the abilities you have unlocked may trigger by itself (6% every half second by default), and then waits 12 seconds before it can trigger again (settings PassiveProcChance, PassiveProcCooldownSeconds and PassiveAttackWindowSeconds). An enemy just standing nearby does not set them off. Warrior and Ranger abilities cost nothing, except Savage Strikes and Battle Cry, which each cost 1% of your maximum stamina each time they trigger (settings SavageStrikesStaminaPercent and BattleCryStaminaPercent; the Swift upgrade makes it 20% less, and it does not trigger without that much stamina). Mage spells cost Eitr and cannot trigger without it. Examples for the Warrior: Savage Strikes, Iron Skin and Battle Cry (+25% damage to you for 12 seconds); Piercing Arrow, the traps and Deadeye Mark for the Ranger. Last Stand only triggers below 40% health.",
                "The Warrior's nine paths each give one ability on their first node, and every later node of that path makes it stronger (about +4% each, up to +75%): Berserker (Savage Strikes), Warlord (Crushing Blow), Guardian (Iron Skin), Vanguard (Cleaving Strikes, always on), Reaver (Blood Rage), Warchief (Battle Cry), Ironwall (Improved Parry), Warpath (Unstoppable) and Stalwart (Last Stand). Unbreakable, Vengeance and the shield bash (Shielded Advance) stay where they were. The later nodes keep their own bonuses too. In every path of every archetype, a later node that gives a damage type an earlier node of the path already gave (for example Pierce in Marksman, or Fire again in Archmage) raises the ability one tier: it counts as two nodes instead of one. The archetype's own tier (its core node) comes from finished paths: the core node is tier 1, finishing 2 paths makes it tier 2, 3 paths tier 3 and 4 paths tier 4. For the Ranger, tier 1 shoots 4 arrows per shot, tier 2 shoots 8, tier 3 shoots 16 and tier 4 shoots 20 (all of them fly at what you aim at), with 3x, 4x and 5x draw speed from tier 2 (only when Path of Valheiman is not installed, which has its own extra arrows).",
                "The Ranger's nine paths work the same way: Marksman (Piercing Shot), Ranger (Frost Trap), Trapper (Bear Trap), Skirmisher (Explosive Trap), Survivalist (Poison Trap), Deadeye (Deadeye's Mark), Pathmaster (Steady Stride, which gives back some stamina when you run low), Sharpshot (Explosive Shot) and Scout (Ranger's Instinct). All nine paths start straight from the root, and the later nodes of a path make its ability stronger and keep their own bonuses.",
                "The nodes before an ability make it stronger: every unlocked node before it in its lane adds 4% to its damage, healing and buff time, and every stat-lane node of the same archetype adds 1.5% to all its abilities (up to +75%; settings ChainPerEarlierNode, ChainPerStatNode, ChainMax).",
                "When an ability fires, a status effect with that node's picture appears among your status effects, with its name and what it did as the tooltip (it stays for the ability's own time, or 4 seconds). Nothing is printed in the middle of the screen, and warnings (not enough stamina, ability not unlocked and so on) go to the log only.",
                "Mage: the damage spells (Wildfire, Storm Call, Earth Shatter) cast by themselves alongside your attacks (25% of the time by default, when an enemy is in range) and cost no Eitr, as they are bonus damage. Regrowth and Nature's Blessing only trigger when you are hurt, and Barkskin and Rooted Defense when an enemy is near, and they only ever help you; each of these costs Eitr, so maximum Eitr and Eitr regeneration are the Mage's power. The summons call a stone guardian or spirits that fight for about a minute and then fade (no Bone Fragments, at most two at a time).",
                "Mage skeletons: hold any staff and press the summon key (V by default; setting [EternalSkillTree] MageSummonKey) with a Bone Fragment in your inventory. One press raises 5 skeletons at once (setting [EternalSkillTree] MageSummonCount), each using one bone (fewer if you carry fewer than 5), at most one press every 1.5 seconds, and the most skeletons you can have follows the Mage tier: 5 at tier 1, 10 at tier 2, 15 at tier 3 and 20 at tier 4. From tier 3 they are Ashlands skeleton fighters, sword fighters and archers (Charred Warrior and Charred Archer), instead of the normal skeletons (they count together with your Spirit Walker companions; Spirit Bond only makes spirit allies last 25% longer and raises their rank). If you carry fewer bones than the room you have, you summon as many as the bones allow. They follow you and fight. When you fly they turn back to bone and you get the bones back. Attacking with a staff only casts it and never summons.",
                "# Viking Poker with a friend",
                "Open the poker case as usual. If another player is in your world, the lobby shows an Opponent button: click it to switch from the computer to that player (click again for the next one), then pick the stakes. They get an invitation on screen and press Y to accept or N to decline (it runs out after 30 seconds). Both of you pay the same buy-in, or play free with 500 chips each. It is heads-up Texas Hold'em: you each see only your own two cards, and the other player's cards show only at a showdown. The player who sent the invitation deals; the next hand is dealt 5 seconds after each one. The blinds double every 6 hands, so a match ends. When it ends, each player's chips are paid back in coins when they close the table. If a player leaves in the middle of a hand, what they had bet goes to the other player, the match ends, and their own remaining chips go with them. Winning a match against a friend does not win a card (only matches against the computer do). While you sit at the table nothing can hurt you.",
                "# Bows",
                "Zoom: hold the right mouse button while drawing a bow and the camera zooms in (2.5 times), then eases back out. Flatter arrows: your own bow arrows drop 40% slower and fly 15% faster, so shots land closer to where you aim; the Ranger's extra arrows copy this. Settings in [Archery]: Zoom, ZoomKey, ZoomFactor, FlatterArrows, ArrowGravity, ArrowSpeed. Arrows stack to 500 and weigh 0.02 each ([Window] ArrowStack, ArrowWeight).",
                "# Early staffs (Skull Summoner and Staff of Fire)",
                "Two staffs for a young mage, copies of vanilla staffs so they work the same way: the Skull Summoner is the Dead Raiser (its attack raises skeletons) and the Staff of Fire is the Staff of Embers (its attack shoots a fireball). Both have dark, nearly black wood so they are easy to tell apart. While you hold either one you have 40 more maximum Eitr (setting [EarlyStaffs] EitrBonus; 0 turns it off), so a mage can cast long before the Mistlands food that gives Eitr. It adds to the Eitr from the Mage tree. With a Skull Summoner in either hand, a quick tap of Block (right mouse button) plays the summon animation and raises skeletons, and holding Block blocks as usual ([EarlyStaffs] TapToSummon, TapSeconds: how short a tap is, 0.2 s by default). Block starts a moment later while you hold a Skull Summoner. Both staffs are held in one hand ([EarlyStaffs] OneHanded): hold the Staff of Fire in one hand and the Skull Summoner in the other (equip one, then equip the other and it goes to the free hand), cast fireballs by attacking, and raise skeletons with the summon key (V by default, [SkillTree] MageSummonKey), which works with a staff in either hand. A one-handed staff can also be used with a shield. The Skull Summoner also goes with a melee weapon: a sword (or any one-handed weapon) in the right hand and the Skull Summoner in the left, in whichever order you equip them (the melee weapon always ends up in the right hand, because attacking uses it). This is for everyone, whatever archetype you chose. One cast of the Skull Summoner costs 20 Eitr at most ([EarlyStaffs] SkullSummonerEitr). The V-key summon spends Bone Fragments, not Eitr. The Staff of Fire also casts twice as fast and its fireball flies twice as fast as the Staff of Embers' ([EarlyStaffs] FireCastSpeed and FireProjectileSpeed, 1 = vanilla speed).",
                "The Staff of Fire does fire damage at about the level of a Meadows weapon (18 by default; setting [EarlyStaffs] StaffOfFireDamage). It can be upgraded 3 times, to quality 4, and each upgrade adds about 32 fire damage (18, 50, 81 and 113; setting StaffOfFireDamagePerUpgrade). The top level matches a maxed Blackmetal Sword from the Plains, so by quality 4 the staff keeps up with Plains weapons. Upgrades need extra materials and a higher workbench level. The Skull Summoner cannot be upgraded. The vanilla Staff of Embers is not changed.",
                "Crafting: at a workbench, level 2. Skull Summoner: 8 wood, 10 bone fragments, 4 resin and 2 ancient seeds. Staff of Fire: 8 wood, 6 resin, 4 Greydwarf eyes and 3 amber (each upgrade adds 4 wood, 2 resin, 2 eyes and 1 amber). Both recipes are settings ([EarlyStaffs] SkullSummonerRecipe and StaffOfFireRecipe, as Item:Amount lists), and [EarlyStaffs] Enabled turns both staffs off.",
                "Both staffs also drop as Angelic items (with an Angelic stone's power and buffs) in every biome, from kills and chests, together with the other gear of the biome. The Staff of Fire comes at the quality of the biome: 1 in the Meadows, 2 Black Forest, 3 Swamp, 4 Mountain, 5 Plains, 6 Mistlands, 7 Ashlands and 8 Deep North, with its fire damage rising about 32 per quality (so quality 5 is about 145). Crafting and upgrading at the workbench stops at quality 4; the higher qualities only come from drops. The Skull Summoner has a single quality: its drops get stronger from the buffs and the stone.",
                "Staffs spend Eitr like their vanilla versions. The Mage's core node gives maximum Eitr and faster Eitr regeneration, so a Mage can use them early. The summon key (V by default) also works with the Skull Summoner, since it works with any staff.",
                "Mage damage nodes work with every weapon, not only staffs (setting [NodeEffects] MageNodesAnyWeapon, on by default): the damage spells cast alongside any attack (free of Eitr when the weapon costs none), the hit effects of Stone Root, Cold Wind, Tempest, Ghost Roots and Rootstorm trigger on any weapon hit, and the Mage elemental damage bonus also adds to the blunt, slash and pierce of other weapons.",
                "Damage bonuses follow the damage type and need that type on the weapon first. The rules are in the topic Damage types.",
                "The Mage's nine paths work the same way as the Warrior's and the Ranger's: Nature's Wrath (Earth Shatter), Spirit Walker (Ancient Guardian), Nature's Embrace (Regrowth), Earthbound (Rooted Defense), Windcaller (Storm Call), Archmage (Spirit Swarm), Wildheart (Nature's Blessing), Rootfire (Wildfire) and Rootbark (Barkskin). Every path starts straight from the root, the ability sits on its first node, and the later nodes make it stronger and keep their own bonuses. Thorn Burst, Frost Nova, Healing Circle, Raven Scout and Spirit Wolf were removed. The Mage, Ranger and Warrior trees are joined by shared nodes: Warrior's Warpath to Ranger's Scout, Ranger's Sharpshot to Mage's Rootbark and Mage's Rootfire to Warrior's Stalwart.",
                "# What the nodes do",
                "Every node does something. Stat nodes give the bonus in their tip (health, stamina, armor, speed and so on). Many also have a small extra effect that fits their name, such as critical hits, focus fire, lifesteal, a dodge window, stagger resistance, out-of-combat speed or healing, a push or a chill. Hold Ctrl over a node to read exactly what it does (settings group NodeEffects; Enabled switches the extra effects off).",
                "Slash, blunt and pierce nodes raise that kind of weapon damage (swords and axes slash, clubs and hammers blunt, spears and bows pierce). Melee nodes raise every melee weapon. The three archetypes are balanced so that the end of each tree gives about the same damage with its own weapon or element.",
                "Mage Eitr: with Mage nodes your Eitr fills back about as fast as other archetypes refill stamina (setting MageEitrRefillSpeed). It does not refill while you are using it: after you spend Eitr it pauses for 3 seconds (setting EitrPauseSeconds).",
                "# Using the window",
                "Drag with the mouse to pan and use the wheel to zoom.",
                "Type in the search box to light up nodes by name or bonus (for example fire, melee, stamina regen). Other nodes go dark.",
                "Hold Ctrl and put the mouse over a node to read its tip.",
                "Hold Shift over a node to see Path of Valheiman's information for it (only when Path of Valheiman is installed).",
                "The key above the search box explains the node colours.",
                "The sheet beside the tree lists your current bonuses.",
                "# While it is open",
                "Playing alone, the game pauses while the tree is open (the PauseWhileOpen setting).",
                "With other players or on a server the game cannot pause, so creatures within 40 m stop moving and attacking and you cannot be hurt while the tree is open (the FreezeRadius setting).",
                "Timers such as Corrupted Stone waves keep running."),

            new Topic("Damage types",
                "# The rule",
                "A damage bonus from the skill tree multiplies a damage type the weapon already has. It never creates damage. If a weapon has no fire, a +30% fire bonus does nothing for it, and the weapon's tooltip does not list it. Once fire is on the weapon, in any way below, the bonus applies at once and appears in the tooltip.",
                "# Where a type can come from",
                "The weapon itself: its own blunt, slash, pierce, fire, frost, lightning, poison and spirit damage.",
                "Path of Valheiman: its nodes and enchants that add a damage type to a weapon.",
                "Eternal sources: the Thrúðr Stone (lightning, or the weapon's strongest type if so set) and the elemental or physical infusion on an Angelic weapon.",
                "All of these are counted first and the skill tree's percentages are applied last, so they multiply every source together.",
                "# Which bonus goes on which type",
                "Warrior: its melee bonus raises blunt, slash and pierce on every weapon that has them, bows included. Blunt-only and slash-only nodes raise just that type. Weapon Mastery raises the physical damage of the weapon family it names.",
                "Ranger: its bonus raises pierce on every weapon that has pierce. While sneaking, its sneak bonus raises every type the weapon has.",
                "Mage: its bonus raises fire, frost, lightning, poison and spirit, each only where the weapon has that element. With MageNodesAnyWeapon on (the default) it also raises blunt, slash and pierce on weapons that are not staffs. The fire, frost, lightning, poison and spirit nodes raise only their own element.",
                "Splash hits (Tempest, Rootstorm) copy only the elements the first hit really carried.",
                "# Mage spells",
                "Storm Call (lightning) and Wildfire (fire) are the Mage's spells that add elemental damage. They need the element on the weapon you hold, or on its ammunition: Storm Call needs lightning and Wildfire needs fire. Without it they are not cast and use no cooldown. Earth Shatter is blunt damage and needs no element. Setting: [NodeEffects] ElementNeedsWeaponElement (on by default; off lets the spells work with any weapon).",
                "The Ranger's Explosive Shot and the placed traps (fire, frost, poison) deal their own damage and have no prerequisite.",
                "# Reading the tooltip",
                "The \"Eternal skill tree\" lines under a weapon list only the damage types that weapon has right now, with the bonus each gets. If a line you expect is missing, the weapon does not have that type yet.",
                "Hold Ctrl over a damage node to see the Path of Valheiman nodes that match it. The ones that give you the damage type (their text adds, gains, converts or infuses it) are listed first and marked prerequisite; the ones that only raise it come after. The match is made from each node's text, so a node worded unusually can be listed in the wrong group.",
                "When you click a node to buy it, the box shows the same lists before you accept, in two parts: Eternal (blue) with Eternal's own sources of the damage type, and Path of Valheiman (green) with the matching PoV nodes, prerequisite nodes first. The lists have their own scroll bar and mouse wheel; the wheel does not move the tree while the box is open.",
                "If Path of Valheiman is installed, a POV SKILL TREE button sits at the left of the window just above the key. It looks like PoV's own Skill tree button and opens PoV's tree. It appears once PoV has built its button (open PoV's own window once if it is missing)."),

            new Topic("Eternal + Path of Valheiman",
                "Eternal works with or without Path of Valheiman (PoV). With PoV installed the two systems fit together.",
                "# What changes with PoV",
                "Your power score uses PoV in two places. The rarity and item level of everything you wear pull your offense and defense scores 40% of the way toward your gear's quality. Your PoV character level fills the level slot of the progression score, together with the bosses you have beaten. Your Eternal level is then added on top (0.10 of it by default). See Power and difficulty for the whole picture.",
                "Without PoV, power uses your Eternal level instead (from Eternal experience), but only while Eternal's skill tree is switched on. With the tree off, power is gear and weapon skill only.",
                "Hold Shift over a tree node to see PoV's information for that bonus.",
                "Eternal's tree stays fully on with PoV installed. Only when you take a PoV node that gives the same thing does the matching Eternal feature step aside: a PoV dual-wield node (Free Pair) for Eternal's dual wielding, a PoV extra-arrows node for the Ranger's arrow spray, and a PoV skeleton or taming node for the Mage's skeleton summons and instant taming. In that case that archetype's core node gives stats instead and its text changes to say so. The nodes are found by their names and text, and checked every 5 seconds.",
                "Angelic gear drops are set up to stand alongside PoV's rare gear. See the Angelic topic.",
                "Corrupted Stone elites can drop gear with PoV's rolls on it.",
                "PoV's azurite dusts get pockets in your Thunder Pouch (shared by all your characters).",
                "If PoV's addon difficulty is on, its preset is included in the world difficulty factor (see Power and difficulty).",
                "The Raven Stone's flight switches off PoV's Levitation skill while you fly (a setting).",
                "# Without PoV",
                "Everything still works: Angelic drops, Nemesis rewards, dungeons and the tree do not need PoV."),

            new Topic("BrareVia",
                "# How you get in",
                "The Stone of Sveigðir is the way in. It opens the regular BrareVia and the cave dungeons (the Cave Dungeon and the Timed Cave).",
                "To use the Stone, look at its doorway and press E. The runes flare and you are taken in.",
                "# Never the same twice",
                "Both kinds are procedural: the regular BrareVia (the game's own dungeons, opened by the Stone) and the cave dungeons (also opened by the Stone) are generated as you go in, so the layout, the rooms and what lives in them change from one run to the next.",
                "# Where they are",
                "A dungeon is built in the sky above the portal, in the zone you stand in. You are sent in with the game's own door code.",
                "# Which dungeon",
                "The Stone picks at random from the dungeons you have unlocked: half the time a regular Endless Dungeon, half the time a cave (when you have both). Unlocks follow the bosses you have defeated in your world: Forest Crypt and Troll Cave from the start; Sunken Crypt (swamp) after the Elder; Frost Cave (mountain) after Bonemass; Infested Mines (Mistlands) after Yagluth; Putrid Hole and Tomb of Lord Reto (Ashlands) after the Queen; Winding Tunnels and Mörkhalla (Deep North) after Fader.",
                "Look at the Stone and press E. Until you defeat Kall Fimbulbringer (the last boss) the Stone picks for you, as above. After Kall, a menu pops up at the Stone and you pick the dungeon yourself, including the Timed Cave (a setting).",
                "# Cave Dungeon and Timed Cave",
                "The Cave Dungeon unlocks after Bonemass. A Cave Dungeon chosen from the menu never has a time limit.",
                "The Timed Cave is the same cave with a limit. It is only offered in the Stone's menu after Kall, never in the random pick.",
                "# Inside a cave",
                "You come in through the entrance hall. From it one straight main hall runs on, tall (10 m) and with a plain cave floor. It turns left or right when it nears the edge of the cave and then carries on the same way.",
                "Along the main hall, hubs lead off to both sides: a short side hall to a room on the left and one to the right. Rooms are never on the main hall itself, and a room always opens onto a hall, never straight onto another room. Big rooms are for the big fights (a cave has up to 20 large rooms; the cave is about 300 m across, so fewer may fit).",
                "Some side halls are long dead ends with a chest at the far end. Every cave chest is an Ashlands fortress chest (a black metal chest if the game has none) holding lots of loot from the two highest biomes your world has opened (the biome of the last boss you defeated and the one after it; Meadows loot only until your first boss falls): their materials, a weapon or piece of gear or two, coins and Path of Valheiman ores. Every cave has at least one Angelic item, a piece of that gear carrying Angelic buffs of its tier.",
                "The one way out is an arch in the last hall of the main hall (the far end of the cave). Stone arches stand round some hall openings, and iron torches with eternal flames light the way.",
                "Each room has a big stone door with a glowing symbol of its biome (leaf = Meadows, tree = Black Forest, drops = Swamp, peak = Mountain, sun = Plains, diamond = Mistlands, flame = Ashlands, snowflake = Deep North); looking at it names the biome. It opens by itself when you walk up to it (press E to shut it again), so it can never trap you. Nothing that grows is left standing in a doorway.",
                "A room looks like its biome (rock colour, fires, plants, crystals, lava) and holds at least two creatures. Only a boss stands alone: a huge creature, or a Nemesis boss, which gets its big room to itself. Flying creatures stay low (about 5 m above the floor).",
                "A cave dungeon's rooms and the creatures in them can come from any biome whose boss you have beaten (the newer ones are likelier); the boss rooms use the newest. To limit rooms to your newest two biomes, turn on [Cave] NewestKeyOnly.",
                "In cave dungeons and brarevia, a creature's name above its head also shows its level and its elite modifiers, like \"Draugr Lv 3 [Juggernaut, Swift]\". Turn it off with [Dungeon] ShowLevelInName, or just the modifiers with ShowModifiersInName.",
                "The regular brarevia never have more rooms or a bigger box than 125% of the game's own dungeon of that kind (the Dungeon MostPercentOfVanilla setting), so they stay close to vanilla size. A cave has at most 150 rooms and halls (the Cave MaxRooms setting). The layout can be switched back to the older branching one with the Cave LinearPath setting.",
                "# Dungeon map",
                "Press N to open the dungeon map. Hold Left Ctrl to drag it (both are settings). While the map is large, hold Ctrl and scroll to zoom it; the plain mouse wheel stays the game's."),

            new Topic("Timed Cave",
                "A cave that always has a time limit. It is offered in the Stone of Sveigðir's menu after Kall Fimbulbringer is defeated.",
                "It is a ladder of levels 1 to 100.",
                "To clear a level, walk out alive before the time runs out, with a few kills.",
                "Clearing a level moves you up to the next.",
                "Every ten levels is a band. A higher band makes the cave's creatures stronger.",
                "The time limit follows your earlier timed runs (kills per minute) and your power."),

            new Topic("Boss echoes",
                "# What it is",
                "Until you have beaten every boss, a boss you have beaten reforms as an echo: one echo per boss, one boss at a time. A boss begins to reform 100 in-game days after it falls (the DelayDays setting). After you beat its echo, the next beaten boss waits the same number of days before it starts reforming.",
                "When you first load into the mod with a character, every boss that character has already beaten is skipped: none of them gets an echo. Echoes begin with the next boss you beat, 100 days after it falls. Skipped bosses stay skipped for that character.",
                "Your progress is saved on your character and follows your own boss keys. Once you have beaten every boss, no new echoes begin.",
                "# While it reforms",
                "When a boss starts reforming, a message names which boss it is.",
                "If you carry that boss's trophy, it whispers to you from time to time. The whispers grow more frequent and urgent the longer the echo is left unfinished.",
                "While you stand in that boss's biome, nearby ordinary creatures are used only as a template (same kind and level). A new pale blue creature named \"Echo of ...\" is created 18 to 30 metres away from you. It is marked as an echo, made into a Nemesis, and sent to hunt you. The longer the reforming echo is left unfinished, the more of these appear and the more often they rise. These echo creatures belong to no faction (see Factions), so they do not affect standing.",
                "None of these echo creatures rise in caves. Away from that boss's biome nothing changes. Nothing rises while you are Trusted with a side of that biome.",
                "# Raising the echo",
                "Return to the boss's altar and put its offering on it as you normally would. The moment you do, before anything happens, a question appears: press Y to raise its echo (\"Echo of ...\") or U for the normal boss. The offering is held back until you answer; if you do not answer within 25 seconds it is not made and nothing is used up. Both count the same toward the echo's defeats (the five), but an echo drops no world keys (see below). With Path of Valheiman installed, the echo waits until Path of Valheiman has given the boss its stars, then its boost is added on top and the stars are named in the message. If the boss is raised some other way (another player's summons, a rune), the question comes after it appears instead, and no answer within 30 seconds means the normal boss. The keys can be changed in the Echoes settings.",
                "Any boss you have beaten before, and every echo, comes back with 20% more health than its base (RepeatHealthBonus). A grown echo adds its growth on top of that.",
                "An echo is faster and fiercer than the normal boss: it moves and attacks 3 times faster (EchoSpeed), takes double damage from anything it is weak to (WeaknessMultiplier), and what it throws flies twice as fast (ProjectileSpeed) and is aimed at you, leading your movement (AccurateAim).",
                "# What it drops",
                "An echo drops everything the normal boss drops except the world keys that open the next biome (the NoKeyDrops setting lists them). Everything else it dropped before still drops.",
                "# Ending it",
                "Defeat the echo. Its biome grows still, and the next beaten boss starts to reform after a rest.",
                "# After the echo",
                "Each boss reforms as an echo once (the ReformsBeforeFree setting, 1 by default). Facing the echo (Y) or choosing the normal boss (U) at the altar both count as that one time. After that the boss stops reforming on its own, and you raise it at its altar whenever you like.",
                "Every time it falls after that it returns stronger: 25% more health and damage per fall (the GrowthPerDefeat setting), with no upper limit.",
                "A boss that is reborn as an Arch Nemesis is a different thing (see Arch Nemesis). An echo only gives its loot: it does not start a rebirth or count toward ending one.",
                "Turn it off with the Boss echoes setting (Difficulty section of the gear panel). The echoes it raises are separate from the faction system (see Factions)."),

            new Topic("Corrupted Stones",
                "# What they are",
                "Corrupted Stones of Sveigðir are large, jagged black monoliths spread over the world, evenly across the biomes (100 per world by default). They are not ward stones: they protect nothing, cannot be built on or broken, and only wake when you come near.",
                "# The fight",
                "Walk up to one and it awakens by itself. For 5 minutes it sends waves of that biome's creatures at whoever is near.",
                "Everything it sends is corrupted: a violet film and a faint glow over its colours, and the name \"Corrupted ...\" (a Corrupted Wolf, for example). These are not the creatures they were, and they belong to no biome side (see Factions).",
                "Five very strong elites appear at random moments during the fight.",
                "Thor appears above an awakened stone, silent, and returns to the spawn when it is over. This is off by default ([Thor] AtCorruptedStones); turned off, he never appears there, and if you turn it off while he hovers he flies off.",
                "# Winning",
                "The stone is beaten when the time runs out and every creature it sent is dead.",
                "It then explodes like a dying boss, drops gear, vanishes, and a new stone rises elsewhere in the same biome.",
                "The reward is its gear pieces, one certain Angelic item of the two highest biomes your world has opened, and in the Ashlands and the Deep North also upgrade materials (Bloodgold Blessings). It no longer adds extra Path of Valheiman loot rolls (a setting turns them back on).",
                "Normal stone creatures drop a few of that biome's materials (fewer than before, they drop their own too). Elites drop a weapon or armour piece chosen for a nearby player, based on the skill and gear they use.",
                "# Losing",
                "If everyone near it dies, or walks too far away, the stone's creatures vanish and it can be tried again.",
                "# Nemesis chance",
                "No stone creature starts as a Nemesis. When you kill one there is a chance that a Nemesis rises beside the corpse (5% for an ordinary creature, 25% for an elite): a corrupted creature of the same kind and level that hunts you. It is not part of the stone fight, the stone does not wait for it, and it outlives the stone and roams on. The stone's loot is unchanged.",
                "Thor also has quests about the Corrupted Stones."),

            new Topic("Nemesis",
                "# What it is",
                "Any non-animal creature can become a Nemesis: a named enemy that remembers you and returns. Animals and wildlife (boars, deer, wolves, lox, hares, birds, bats, blobs, leeches and the like) never do. Its name ends with \" Nemesis\".",
                "A message tells you when a new Nemesis has come (if it appears within 300 m by default; the range is a setting).",
                "# How they appear",
                "Loaded creatures are checked every 20 seconds and have a small chance to be promoted. Up to 24 Nemeses can be active in a world.",
                "Bosses can become Nemeses (a setting).",
                "A Corrupted Stone creature you kill can raise a Nemesis (see Corrupted Stones), and echoes rise as Nemeses too (see Boss echoes). Neither belongs to a faction, and none are made in caves.",
                "# What they are like",
                "A new Nemesis starts at level 3. Each level adds health.",
                "They have signature attacks against nearby players.",
                "Nearby creatures of the same faction can be rallied into a warband (up to 3 by default).",
                "# Escapes and revenge",
                "A Nemesis can survive a lethal blow and retreat (35% chance, up to 3 times). It heals some health and gains levels each time.",
                "After escaping it can gain a permanent mutation, up to 4.",
                "An escaped Nemesis remembers the player who wounded it and hunts that player when it finds them again (within 80 m by default).",
                "# When you defeat one",
                "Every defeated Nemesis drops top-grade Angelic equipment suited to the biome where it fell. This is guaranteed.",
                "A defeated Nemesis returns after about 10 minutes as a new roaming Nemesis in a different place.",
                "# Tuning",
                "The Nemesis settings can turn escapes, mutations, revenge, warbands, rewards and the whole system on or off."),

            new Topic("Arch Nemesis",
                "# What it is",
                "A boss you kill is not gone. After a while it is reborn as an Arch Nemesis: it appears 45 metres from you, wherever you are, and hunts you. Each rebirth has 25% more health than the last (GrowthPerRebirth). A boss only ever becomes a Nemesis this way: by being killed, at its altar or when it comes for you.",
                "It hunts you only in the wilderness. It is never reborn while you are at your base or within 200 m of its edge (the BaseSafeDistance setting), and one already hunting you stops until you leave.",
                "# When one comes",
                "Rebirths take turns, 90 in-game days apart (DelayDays). A boss you kill goes to the back of the line, so two never arrive together, and after the last boss has had its turn the first comes again.",
                "The first time a character loads into a world whose bosses are already down, the line is made once: the first world boss is reborn first, as of that day, then the next, in boss order, 90 days apart. Until that has happened for the character, nothing is due. If nothing seems to come, type eternal_arch.",
                "# Its trophy",
                "A reborn boss warns you when it comes. Kill it within 10 in-game days (TrophyDays) or it takes its trophy off its stone in the Start Temple, and you are told when it does. The trophy is not in your inventory and is not taken from you; hang a new one after you kill it. 0 turns this off.",
                "# Ending it",
                "It never stops, even after you are king and the world is at peace, until you have killed that boss 5 times (KillsToEnd). After the fifth it does not come back on its own; you can still raise it at its altar.",
                "# Echoes and Nemeses",
                "Killing a boss's echo is a separate fight. It gives its loot and nothing else: it does not count toward the five and does not start a rebirth. An ordinary Nemesis (see Nemesis) is a different system.",
                "# Checking on it",
                "The eternal_arch console command (F5) names the next boss due and when, the queue, which trophies are to be taken, and your kills toward ending each. It also says if this character has not been lined up yet."),

            new Topic("Angelic items",
                "# What they are",
                "Angelic items are special gear with their own quality grades and modifiers. They glow.",
                "Quality past the vanilla top: every weapon, armor piece, shield and cape that can be upgraded can go past its vanilla top quality, up to quality 10 (settings [EquipmentQuality] Enabled and MaxQuality), so a favourite item keeps its use. Each extra quality gives the same step as the item's own upgrades (the damage, armor, block and durability each upgrade adds) and costs the same materials as its last vanilla upgrade, at the same station level as that last upgrade, so the workbench, forge and black forge still allow it. Only items that the game lets you upgrade are affected.",
                "# Where they come from",
                "Chests (2% by default) and creatures (1% by default) can drop them, matched to the biome. Animals do not.",
                "In the regular brarevia the chests hold gear of the two highest biomes your world has opened (the biome of your last boss and the one after it: defeat the Elder and it is Black Forest and Swamp, defeat Yagluth and it is Plains and Mistlands). Their Angelic items are of those same two biomes, and every dungeon has at least one.",
                "Defeated Nemeses always drop top-grade ones.",
                "The Angelic drops setting in the tree's gear panel (Difficulty section) sets the rate: Normal, More (10% chest, 5% creature), Lots (25% / 15%) and PowerCreep (50% / 50%).",
                "# Upgrading",
                "Quality is upgraded at the normal Forge and the Black Forge. These upgrades unlock after you defeat the Queen.",
                "Modifiers are handled at the Mountain Forge, the Forge of Potential. It uses Bloodgold Blessings.",
                "The Forge of Potential panel shows the Blessing needed, how many you hold and the chance of failure. Buttons you cannot afford are greyed out.",
                "By default a modifier change fails 25% of the time and a reroll 20%. A failure costs only materials.",
                "Angelic items are never destroyed by a failed upgrade.",
                "# Salvaging",
                "Salvaging an Angelic item returns only normal materials."),

            new Topic("Thor",
                "# Thor",
                "Thor waits near the world's spawn. Press E to talk to him.",
                "He trades with you (the market uses Thunderstone and other currencies you can switch between).",
                "He sells the food, meads and potions you could make or find in the biomes your world has opened. A food or mead whose recipe has an ingredient with no known source is still sold, from the biome of its other ingredients.",
                "Difficulty is worked out in this order: the game's own Combat setting (the world), then Path of Valheiman's preset (Easy to Merciless; it sets all its enemy knobs) or the highest knob if you changed one, then its addon difficulty adds a small step ([Difficulty] PovAddonStep). It is re-read when you change a setting. The log line \"Difficulty: world ...\" shows each part.",
                "Creatures in cave and brarevia get one more level for every 40 levels of your character (the higher of your Path of Valheiman and Eternal levels), so level 250 meets level 7 (the MaxLevel cap). Change it in [Dungeon] LevelPerPlayerLevels; 0 turns it off.",
                "Teleports (portals, Thor's travel, the dungeon doors) start checking that the destination is loaded about 1.6 seconds sooner; turn it off or change it in [Teleport] Faster and SkipSeconds.",
                "Double-click a row in the trade window (Buy, Sell or Players) to buy or sell it, the same as pressing the button; the amount button still sets how many (Shift: one). Turn it off with [ThorMarket] DoubleClick.",
                "Public is off by default: set [ThorMarket] PlayersTab to true to turn it on, and until then the Public choice does not appear in his window at all. The Source button beside his search box then has a fourth choice, Public. With Public picked, the Sell tab lists the items that the stock can take (everything except coins and quest items) from your bag and from your chests (the Vault) together, so one list sells from everywhere. An item from a chest is taken out first and sold from your bag; what comes out of the chest is sold before a similar piece already in your bag. He buys them at his usual price but keeps them in a separate stock of what players sold, whole: a piece of gear keeps its durability, its maker and its modifiers, and the buyer gets exactly that piece. The Buy tab then lists that stock instead of his own wares, and he sells each piece for what he paid times 1.5 (the PlayersTabMarkup setting), in coins only. What he pays is his usual price for that item, the same one he gives anywhere else (rarity and enchantment bonuses of Path of Valheiman included). By default the stock is kept on your own PC in a sealed file, so it is yours alone. To share it between players (any server, any world), make a Discord webhook in a channel, paste its address in [ThorMarket] SharedWebhook, set SharedStock to true, and give your players the same webhook; the first sale creates the market's index message and writes its id to SharedIndex, which the others copy too. Each lot is then a signed message in that channel, a buy claims the lot first so two players can never get the same one, the list refreshes about every 30 seconds while the Players tab is open, and anything that cannot be posted is kept in your own stock instead. Bag, Vault and Both work as before.",
                "The Show: button beside his search box filters his list by kind (All, Weapons, Armor, Tools, Food, Meads, Materials and so on). Left-click goes to the next kind, right-click goes back one.",
                "He gives quests about the Corrupted Stones and trophy hunts. A trophy quest is a targeted hunt: it marks a hunting ground on your map, in the biome of its creature. When you come within 90 m the quarry appears there: single creatures that carry Thor's bounty (named \"Bounty: ...\", pinned on the map while they live), each dropping its trophy for certain. They stand outside the factions: no standing is lost or gained for them. The boss hunt's quarry has a map pin too.",
                "\"Mend my gear\" repairs every damaged item you carry, for free.",
                "He gives advice about the dungeons, the stones and the maps.",
                "# The old stories",
                "Odin is no longer in the game. His stories (the beginning of the world, the gods, the Viking Age, the end of the old age, the tenth world, the Angelic relics) are Thor's now, in topics in his window, and he tells them in his own voice, with Odin as his father.",
                "After you beat Kall Fimbulbringer, Thor goes into hiding and a Viking of the hood takes his post. He tells the same stories about Thor and Odin in the third person, and says what he thinks of them. Thor waits as a boss at the end of cave dungeons, stronger than Kall."),

            new Topic("Divine Stones",
                "Divine Stones are the powers of the stones carried by Angelic gear. Each kind of Angelic item has its own, chosen by its slot. Odin no longer enchants anything: the stones live only on Angelic items.",
                "# The stones",
                "Thrúðr Stone (weapon): adds lightning damage and the weapon crackles with lightning.",
                "Bifröst Stone (greaves): lets you travel using the map. It works from inside the BrareVia, caves and underground too (a click on the world map takes you out; setting BifrostStoneInDungeons).",
                "Valkyrie Stone (breastplate): you gain souls from kills (bosses give more). Press B to spend 25 souls: heal 30% health and refill 50% stamina. Wearing it lowers your maximum stamina by 20%.",
                "Norn Stone (belt): when a hit would kill you, time loops. You return to where you stood 10 seconds ago with the health and stamina you had then (at least 50% of your health), nearby creatures are thrown back, and nothing can hurt you for 4 seconds. It then rests for 10 minutes (TimeLoopCooldown). In the BrareVia and in caves it saves you once per visit (TimeLoopOncePerDungeon); leaving resets that. If it is spent or resting, you die as normal.",
                "Loki Stone (shield): blows bend to the kind of damage a creature is weakest to.",
                "Raven Stone (cape): lets you fly. Flying costs no stamina by default (the FlightStamina setting) and has a maximum height (50 m by default). Hold Run to fly faster. It works in the BrareVia, caves and underground too (setting RavenStoneInDungeons); only awake Corrupted Stones stop it.",
                "While you fly, enemies that cannot reach you answer from the ground: trolls throw rocks, armed creatures shoot arrows, and casters throw fire or spirit bolts (the AirAttackers settings).",
                "# Rules of the enchantments",
                "A stone's power does not appear on dropped Angelic gear until its boss has fallen: Raven after Moder, Thrúðr after Yagluth, Bifröst and Valkyrie after the Queen, Norn and Loki after Fader (the [Thor] gate settings can change these). Before that, that kind of Angelic item does not drop.",
                "Angelic gear has its stone built in, chosen by its slot, and it needs no binding. Angelic helmets sense Stones, capes fly, greaves travel, and so on.",
                "Stone Sense (helmet): senses the nearest Corrupted Stone and marks it on the compass and map.",
                "# Power score",
                "A stone's power counts in your power score, so gear carrying stones makes dungeons and enemies harder.",
                "Your enchanted items keep their marks across versions."),

            new Topic("Power and difficulty",
                "Power is one number: about 0 for a fresh character and about 1 for well-geared endgame (it can go to 1.5). It is a weighted mix of four scores, then multiplied by the world's difficulty and your Scale.",
                "# The four scores (Difficulty settings, weight in brackets)",
                "Offense (0.30): your equipped weapon's damage, with the skill tree's damage perks in it, and your skill with that weapon.",
                "Defense (0.25): your worn armour.",
                "Vitality (0.20): your maximum health, stamina and eitr (food counts), smoothed over about a minute.",
                "Progression (0.25): your level and the bosses you have beaten (of 7). With a level it is 65% level and 35% bosses; without one it is the bosses alone.",
                "# With Path of Valheiman",
                "The rarity and item level of everything you wear (half rarity, half item level) is worked out as a gear quality, and your offense and defense each move 40% of the way toward it.",
                "Your PoV level (out of PovMaxLevel, 100 by default) is the level in the progression score.",
                "Your Eternal level is added on top as one more part (EternalLevelWeight, 0.10 by default), never in the divisor, so at Eternal level 1 nothing changes and your power rises as you level Eternal.",
                "# Without it",
                "Your Eternal level (from Eternal experience) is the level in the progression score, but only while the skill tree is on. With the tree off, progression is the bosses alone.",
                "# Stone powers",
                "Always counted: a stone's power, such as the Thrúðr Stone's extra weapon damage, is part of your weapon's damage in the score, so gear with stones makes dungeons and enemies harder.",
                "# What it does",
                "Dungeon and Corrupted Stone creatures scale from the power of the players near them. Each player works out their own power and shares it so other players' spawns can use it.",
                "Power is multiplied by the world difficulty factor and by Scale (which AutoScale adjusts after deaths and easy wins, plus a bonus from your highest cleared Rift level).",
                "The automatic scaling is held to a small budget (settings CapScaling and ScalingBudget in the Difficulty group, 12% by default). On top of the world's own difficulty it makes a creature about 12% harder in total, shared between its health and its damage, and it gives no extra stars. Which creatures appear, and the bosses, still follow your power.",
                "A new creature's health also follows the damage you really deal in recent fights (MeasuredHealth, FightSeconds), and its hits are judged against your armour and health (MeasuredDamage, HitsToKill).",
                "# World difficulty",
                "The world's own difficulty is included (a setting): the vanilla combat modifiers (enemy damage, player damage, enemy level-up), plus Path of Valheiman's addon difficulty preset if PoV is installed and its addon difficulty is on, plus the difficulty setting of Creature Level and Loot Control or Star Level System if they are installed. A harder world makes tougher dungeons, an easier one gentler ones. WorldDifficultyWeight sets how much of it counts.",
                "The Loot scaling and Angelic drops settings are in the Difficulty section of the gear panel."),

            new Topic("Factions",
                "# What it is",
                "Every biome except the Meadows has one faction of creatures: its monsters, not its animals or blobs. You start unknown to them: they attack you on sight, as in the base game. Press J to open the Factions window and see your standing with each faction.",
                "The factions: Black Forest (the Greydwarf Clan: greydwarfs, trolls, skeletons), Swamp (the Draugr: draugr, wraiths, surtlings), Mountain (Stone and Ice: ulv, fenring, stone golems, hatchlings), Plains (the Fuling Tribes), Mistlands (the Hive: seekers, gjall, ticks, Dvergr), Ashlands (the Charred: Charred, fallen valkyries, morgen, bonemaw) and Deep North (the Jotun Host). Animals and blobs (boar, deer, wolves, lox, blobs, leeches...) belong to no faction: killing them never costs standing, and they are never at peace with you.",
                "# Peace",
                "Each biome's boss altar (the stone where you summon the boss) takes an offering for its faction (shown in the J window). Walk up with the item in hand and use it on the altar, as you would a boss item. The first offering brings peace: that faction's creatures stop attacking you, until you hit or kill them. The altar still summons the boss with the usual boss item.",
                "Each further item, up to twelve a day, raises the standing a little, up to Trusted.",
                "The Deep North faction does not exist until Fader has fallen. Its offering is made at the altar of the Deep North, where the last boss is called (the Offering_deepnorth_a setting; the Bloodgold Protection Blessing by default). Until then its row in the J window reads Locked.",
                "# Breaking it",
                "Hitting a creature of a faction that is at peace with you makes that faction hostile for a while, and the creature you struck stays hostile. Killing one lowers your standing (more for a named Nemesis).",
                "When your standing falls below zero they attack you again. A faction that is hostile to you sends its Nemesis out in its own biome, more the worse it gets.",
                "A faction you are pledged to is different: standing does not change until you kill 10 of them within a 5-minute window. Once you do, standing falls and they turn against you. They become a nemesis group and hunt you in any biome until 5 of their group fall.",
                "# Outside the sides",
                "Some creatures belong to no side at all: bosses, Corrupted Stone creatures, echoes, the creatures of caves and the quarry Thor has put a bounty on. Killing them costs or gains no standing, they are never at peace with you, and no side promotes them. There are no sides in caves: no envoy visits and no hostility Nemesis while you stand in one, but your aid does come in caves and brarevia (from the side you stand best with, since there is no biome there).",
                "# Ranks and pledges",
                "Hostile, Wary, At peace, Trusted (30), Allied (70). Offerings alone get you to Trusted, never Allied.",
                "To go further, pledge to a faction once you are Trusted with it. You can be pledged to only one faction at once (setting MaxPledges = 1). That single pledge is also your only court when you become king. A pledge opens the faction's top ranks; it sets nobody against you.",
                "You can switch to another faction after a few days (the PledgeCooldownDays setting) for triple the offering. You lose standing with the faction you leave.",
                "# Envoys and quests",
                "A faction that is at peace with you sends an envoy into its biome now and then (once a day per faction by default). Walk up and press E. Each envoy offers three quests: drive back the wilds of the biome (kill a number of its animals or blobs), bring what the faction needs (the offering, several times over), or kill a named champion of the wilds (two rise near you when you accept). You carry one quest per faction. A finished quest gives standing and coins.",
                "# Aid",
                "A side that trusts you (Trusted or Allied) comes to your aid where you stand when you are outnumbered, badly hurt among enemies, or facing a boss. Trusted brings two creatures for a minute; Allied brings four, stronger, for two minutes. The aid then needs a few minutes to come again. In a biome that trusts you, no Nemesis is sent against you during a boss echo.",
                "Send aid away: the button at the top of the Factions window (J) sends the aid that is out away and keeps it away, so no aid comes when things get hard, until you press \"Call aid back\". It is kept with the character.",
                "# Revoking a pledge",
                "In the Factions window (J), the faction you are pledged to shows \"Revoke pledge\". Revoking is free and immediate: you have no pledge afterwards, the faction keeps your standing up to 49, and any aid that is out leaves.",
                "A later pledge to that side needs only its trust (standing 30) again.",
                "# The king",
                "Until Kall Fimbulbringer falls, the factions are a way to get allies one biome at a time. When he dies, peace settles over the world and you are king. Your single pledge is your court: that faction counts as Allied for good, and its aid comes in strength. A biome you have not pledged in is unchanged, so choose your one pledge carefully before you finish the game. If you turn against your pledged faction (10 kills in 5 minutes), they become a nemesis group that hunts you in any biome until 5 of the group fall.",
                "Turn it off with the Faction standing setting (Combat and time)."),

            new Topic("Portals",
                "Walk into a portal, or walk up to it and press E. In the Sheet style the portal shudders with fast waves and then a window lists every portal in the world, nearest first (or by name, MenuSortByName). In the Swirl and Red Swirl styles it does not shudder: the list opens at once.",
                "Walking in only opens the list when WalkInOpensMenu is on (the default). Off, walking in travels to the portal's pair as the game does.",
                "Click one, or press 1 to 9, to travel there.",
                "The Map button opens the big map, where clicking a portal icon takes you there too.",
                "Each portal has a Rename button. Shift + E opens the game's own name box.",
                "With XPortal installed, Eternal steps aside and XPortal's window is used (a setting can change this).",
                "# Portal look",
                "The portal settings are in the Portals category of the settings panel (the gear, and the inventory's Skin-Map window). The look is the Style setting (Portal look in the panel). Sheet (the default) is a flat rippling sheet you walk into; SheetColour (#RRGGBB, blue by default; ten presets in the panel) sets its colour. Swirl is the game's own portal in ice blue (IceBlueEffects and EffectColour); SwirlStrength (1 to 3, 2 by default) sets how strong that colour is, SwirlGlow (0.2 to 2) how bright the flames and ring are, and SwirlCentre (0 to 2) how big the dark cloud in the middle is. EffectsColour sets the colour of the sparks and particles in front of the portal (Same = the portal's own colour; Sheet and Swirl looks). All three apply at once and only to the Swirl look. Red Swirl is the game's own red swirl, with the wooden frame hidden (HideFrame). Vanilla is the game's own portal as it comes, wooden frame and all, solid like any building piece.",
                "The travel screen: BlueTravelScreen shows a blue portal screen instead of the game's loading screen when you travel through a portal. It is a separate setting from Style and can be switched off. The endless dungeon entry screen stays black either way.",
                "SheetScale sets the Sheet's size (0.3 to 1.5; 0.88 by default; 1 = about a Stone Portal's opening, 0.4 = about a door) and changes it at once, also on portals already standing. HideFrame and WalkThrough (you and creatures walk through where the frame was) are settings too. Every portal is always lit, whatever the look, so you can pick any destination from any portal. IceBlueEffects and EffectColour tint the portal's effects. Style, colours and size apply at once; walk-through applies to portals loaded after a restart."),

            new Topic("Vault",
                "# What it is",
                "The Vault shows what is in your chests as one list under your inventory, so you can store and take items without walking to each chest. Which chests count is a setting (Chests), and how far from your bed they count is VaultBedRadius.",
                "# Taking",
                "Identical items are stacked into one row, as in Thor's Sell list. Left-click a stacked row and a \"Take how many?\" box opens (Take, All, Cancel, or Enter). Right-click takes half of one stack.",
                "Use the search box to find an item by name. The Show: button filters the list by kind (All, Weapons, Armor, Tools, Food, Meads, Materials and so on): left-click goes to the next kind, right-click goes back one. Meads are drinks that give an effect, such as the healing and stamina meads; Food is the rest.",
                "# Storing",
                "Ctrl + click an item in your inventory, or pick it up and click the Vault, to store it. Store all leaves your tools, prepared food, coins and hotbar alone by default (the VaultStoreAllSkip settings).",
                "# Sorting",
                "With auto sort on (the VaultAutoSort setting), the chests tidy themselves a moment after you store or take something, so the list stays in order.",
                "Ctrl + drag moves the Vault window."),

            new Topic("Bible",
                "# The book",
                "The Eternal Bible is a physical book holding the complete King James Bible (66 books, 1,189 chapters, 31,102 verses), stored inside Eternal and read offline.",
                "About 5% of generated treasure and dungeon chests hold one (each chest rolls once). Use the book in your inventory to open the reader.",
                "# Reading",
                "The book list is on the left; the chapter is on the right.",
                "Previous and Next move a chapter. The box beside them takes a reference to go to.",
                "Click a verse number to select it; the selected verse number turns gold. Save Bookmark stores your place (book, chapter and the selected verse) and Open Bookmark returns to it.",
                "The Settings button at the top of the window holds the Bible's own settings: the text size (also A- and A+, or Ctrl and the mouse wheel) and your saved place (save this place, go to it, forget it). They are kept on your character. The Bible has no key and no entries in the config file. Settings also has a window zoom (60% to 220%) that makes the whole window bigger or smaller. While the Bible is open alone in the game the game is paused, as with the skill tree; with other players in the game it cannot be paused, so you cannot be hurt while reading and the book will not open with an enemy within 40 m.",
                "# Faith",
                "Reading the scriptures builds faith, and it is kept for good. A page counts when you truly read it, so turning pages quickly gains nothing. A small Faith bar appears with your first faith and can be moved in the HUD layout mode (F8); the Bible's Settings can hide or show it.",
                "In a fight a blessing may come: healing when you are hurt, or lightning that strikes the nearest enemy. Each one spends some faith, and it fills back by itself when you are out of a fight, up to what you have gained by reading.",
                "# Searching, and Strong's Hebrew and Greek",
                "The search box searches every verse. Search Scripture & Strong's (or Enter) also looks the same text up in Strong's Hebrew and Greek dictionaries, and a window opens right above the Bible with the matches. If there is no room above the Bible, it is moved down while the window is open.",
                "Type a Strong's number (H430, G26), an English word (love, beginning) or a transliteration (agape, elohiym). Entries where the word is one of the KJV words come first, then the most common ones. Up to 100 matches are listed.",
                "Pick a match on the left to read its entry on the right: the Greek form (Greek numbers), transliteration, pronunciation, how many times the number is tagged in the KJV, the KJV renderings with counts, and Strong's own definition. See also buttons follow the numbers a definition refers to.",
                "All, Hebrew and Greek narrow the list. X closes the window; Clear in the Bible closes it too.",
                "Verse Words lists the Strong's numbers tagged in the verse you selected, in the order they appear.",
                "The definitions come from Strong's Exhaustive Concordance (1890, public domain) as in the SWORD StrongsHebrew and StrongsGreek modules; the tagging and counts come from the KJVA module. The Hebrew module has no Hebrew script, so Hebrew entries show a transliteration."),

            new Topic("Worldwalker Cape",
                "The Eternal Worldwalker Cape is a cape for the shoulder slot: a hooded mantle with layered wolf-fur shoulders and blue hem runes.",
                "Armour 6, plus 2 for each upgrade level, up to quality 4. It weighs 4.",
                "Crafted at a workbench (station level 2) from Linen Thread, Wolf Pelt and Silver: 10, 4 and 4, plus 5, 2 and 2 for each upgrade level.",
                "It is also in the Mistlands Angelic pool: an Angelic drop in the Mistlands (chests, creatures, Corrupted Stones, Nemeses) can be a Worldwalker Cape, normal or Holy, with the Raven Stone built in. Test it with eternal_angelic spawn Eternal_WorldwalkerCape.",
                "It is added when the world loads, so every player on a server needs the same Eternal version."),

            new Topic("Language",
                "Eternal's own windows, messages and tooltips are translated into German, French, Spanish, Portuguese (Brazil), Russian, Polish and Simplified Chinese. English is the fallback.",
                "The Language setting (section Localization) is Auto by default: it follows the game's language when Eternal has a translation, otherwise English is used. Pick a language there to force it.",
                "Translated: the skill tree (node names, tips and tier descriptions), the settings and their descriptions, and the windows and messages of the Vault, Factions, the Angelic Forge and item spawner, dungeon choice and Nemesis alerts.",
                "Setting descriptions are written when the game starts, so a changed language shows in them after a restart.",
                "Not translated: this guide, third-party mods such as Path of Valheiman, item names the game itself generates, and the BepInEx log.",
                "For Russian and Chinese, Eternal draws its HUD text with the font the game uses for that language, so the letters should show correctly."),

            new Topic("Console commands",
                "Open the console with F5. Commands marked (test) are for trying things and can change your character.",
                "# Everyday",
                "eternal_arch: the next Arch Nemesis due, the queue and trophy deadlines.",
                "eternal_pouch (also eternal_purse): whether the coin pouch holds coins for this character, and where it is kept.",
                "eternal_perks: what the skill tree adds now.",
                "eternal_stones: list every Corrupted Stone in the world; eternal_stones dedupe keeps the one nearest the spawn.",
                "eternal_clearstrays: remove creatures within 250 m standing in a biome that is not theirs.",
                "eternal_perf and eternal_stutters: frame rate, Adaptive level and the cost of each Eternal system; where the stutter log is.",
                "eternal_capture <name> [radius] [use]: save the building pieces around you to a file.",
                "# Items",
                "eternal_bible (bag): drops an Eternal Bible in front of you, or puts it in your inventory.",
                "eternal_angelic help: test Angelic items: list [search], spawn <prefab>, drop <prefab>, mark/clear/upgrade <item>, audit, status, forge, biomes.",
                "# Testing",
                "eternal_runes [amount] and eternal_points [amount]: grant rune points or skill-tree points (test).",
                "eternal_testtotems assault | protection | breaker | break | spawn | off: the totem nodes (test).",
                "cavespawn [seed] [theme], cavehere [seed] [theme], caveclear, caveinfo: build, remove and inspect test cave dungeons (test)."),

            new Topic("Spawnable items",
                "These can be created with the game's own spawn command (F5, devcommands on). The names are exact.",
                "Eternal_Bible: the Eternal Bible. eternal_bible does the same and checks it is registered.",
                "Eternal_WorldwalkerCape: the Worldwalker Cape. Eternal_WorldwalkerCape_Holy: its white Holy style.",
                "# Angelic gear",
                "eternal_angelic spawn <prefab> puts an Angelic copy of any supported equipment in your inventory, with its stone built in. eternal_angelic list [search] prints the exact names, for example SwordIron or Eternal_WorldwalkerCape.",
                "Coins and Thunderstone use their usual game names (Coins, Thunderstone). Everything else Eternal adds, such as Divine Stones and souls, is a power or a currency rather than an item you can spawn."),

            new Topic("Settings and keys",
                "Click the gear beside this button to open the settings. Pick a category on the left; the search box finds a setting by name.",
                "The same settings are in BepInEx/config/Eternal/Eternal.cfg.",
                "# Default keys",
                "K: skill tree.  N: dungeon map.  Y / U: choose the echo or the normal boss when a boss with a due echo stirs.  E: talk, enter a portal or the Stone of Sveigðir.  B: spend Valkyrie souls.  J: factions.",
                "Left Ctrl: drag windows.  F8: move HUD parts (including the adrenaline, stamina and eitr bars).  Tab: cycle chat tabs while typing.",
                "The dig key and other keys are set in the settings, since they can be changed. Skill tree abilities have no key: they trigger by themselves.",
                "# Servers",
                "On a server, some settings may be set by the host."),
        };

        /// <summary>
        /// Created by Build as a child of the window passed to Toggle and compared with that
        /// window's transform on each click to decide whether to rebuild. It stays null when Build
        /// returns early because the window skin is not ready.
        /// </summary>
        private static RectTransform _panel;    // the whole window: backdrop and both boxes
        /// <summary>
        /// Carries a RectMask2D, so the heading and body inside are clipped to this box. Tick tests
        /// the mouse against it, and Select takes the body width from it.
        /// </summary>
        private static RectTransform _pane;     // the reading area on the right
        /// <summary>
        /// Also carries a RectMask2D, so the topic buttons outside the visible height are clipped.
        /// Tick tests it first when deciding which of the two boxes the wheel scrolls.
        /// </summary>
        private static RectTransform _list;     // the topics list on the left
        /// <summary>
        /// The unmasked child that holds every topic button. Build sets its height to cover all of
        /// them, and Tick scrolls it by moving its anchored position.
        /// </summary>
        private static RectTransform _listContent;
        /// <summary>
        /// Holder of the heading and the body inside the pane. Select resets its height and scroll
        /// position for each topic, and Tick moves it to scroll long texts.
        /// </summary>
        private static RectTransform _text;
        /// <summary>
        /// Rich-text label that Select fills. Its preferredHeight, measured after the width is set,
        /// gives the height that both the body and the scrolling range depend on.
        /// </summary>
        private static Text _body;
        /// <summary>
        /// Shows the selected topic's name at the top of the scrolling text, so it scrolls away
        /// together with the body.
        /// </summary>
        private static Text _heading;
        /// <summary>
        /// One entry per Topics index, filled in Build. An entry is null when the skinned button
        /// has no Text child; Select skips such entries when it recolours the list.
        /// </summary>
        private static Text[] _btnTexts;
        /// <summary>
        /// Used for the title, the two divider bars (at lower alpha) and the selected topic's
        /// button text. The headings inside the body use the same colour, written as #FFD973 in the
        /// rich-text tag.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.85f, 0.45f, 1f);
        /// <summary>
        /// Index of the topic on show; -1 means none. Build resets it, so a rebuilt panel opens on
        /// the first topic again instead of on whatever was shown before.
        /// </summary>
        private static int _cur = -1;

        /// <summary>
        /// True only while the panel exists and is active in the hierarchy, so it also reads false
        /// when the window holding the guide is hidden, even if the panel's own active flag is
        /// still set.
        /// </summary>
        internal static bool IsOpen
        {
            // Unity overloads == for destroyed objects, so a panel destroyed together with its
            // window compares equal to null here and the property returns false instead of
            // throwing.
            get { return _panel != null && _panel.gameObject.activeInHierarchy; }
        }

        /// <summary>
        /// Tells a caller whether the mouse is inside the guide's rectangle. It returns false
        /// whenever the guide is closed, so it can be called at any time.
        /// </summary>
        internal static bool PointerOver()
        {
            // Bailing out here also keeps _panel from being used while it is null.
            if (!IsOpen) return false;
            // With a Screen Space Overlay canvas the hit test needs no camera and null is passed;
            // any other render mode needs the canvas's camera for the point to be mapped
            // correctly.
            Camera ec = null;
            // Searched from the panel upward, so the canvas found is whichever one holds the host
            // window.
            Canvas canvas = _panel.GetComponentInParent<Canvas>();
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                ec = canvas.worldCamera;
            // Tests the whole panel rectangle, title and list included, not only the reading pane.
            return RectTransformUtility.RectangleContainsScreenPoint(
                _panel, Input.mousePosition, ec);
        }

        /// <summary>
        /// Only deactivates the panel; nothing is destroyed and _cur is kept, so the next Toggle on
        /// the same window reopens the guide on the topic last shown.
        /// </summary>
        internal static void Hide()
        {
            // Safe to call before the guide was ever built, because a null panel is skipped.
            if (_panel != null) _panel.gameObject.SetActive(false);
        }

        // the round button in the corner of the skill tree; i opens the guide
        internal static RectTransform MakeInfo(RectTransform window, float inset)
        {
            // Built with Image and Button at once, so the Image becomes the button's graphic and
            // the clickable surface.
            GameObject bg = new GameObject("EternalGuideInfo",
                typeof(RectTransform), typeof(Image), typeof(Button));
            // SetParent with false keeps the local layout values, so the anchors and offsets set
            // below are read relative to the window.
            bg.transform.SetParent(window, false);
            // A GameObject built with a RectTransform component has it as its transform, so this
            // cast holds.
            RectTransform rt = (RectTransform)bg.transform;
            // Anchor and pivot both sit at the window's top-right corner, so the offset below is
            // measured inward from that corner and the button stays there when the window is
            // resized.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 1f);
            // The offset is negative on both axes, which moves the button left and down into the
            // window. With an inset of 10, for example, the button's corner sits 42 px left of and
            // 42 px below the window's corner.
            rt.anchoredPosition = new Vector2(-inset - 32f, -inset - 32f);
            // A 26 by 26 square; its Image has no sprite set here, so it draws as a plain filled
            // square.
            rt.sizeDelta = new Vector2(26f, 26f);
            Image img = bg.GetComponent<Image>();
            // Dark blue base colour. The Button's tint colours below multiply with it, so white
            // for the normal state leaves this colour unchanged.
            img.color = new Color(0.035f, 0.12f, 0.24f, 0.96f);
            // Outline draws the graphic again, shifted by effectDistance in the effect colour,
            // which gives the blue edge around the square.
            Outline ring = bg.AddComponent<Outline>();
            ring.effectColor = new Color(0.18f, 0.62f, 1f, 0.98f);
            ring.effectDistance = new Vector2(1.8f, -1.8f);
            // The letter is a separate child so it can fill the button and be centred
            // independently of the Image.
            GameObject glyph = new GameObject("Glyph", typeof(RectTransform), typeof(Text));
            glyph.transform.SetParent(bg.transform, false);
            Text t = glyph.GetComponent<Text>();
            // Uses the same font as every other label in this window, through VikingStyle.Font.
            t.font = VikingStyle.Font();
            t.text = "i"; t.fontSize = 19; t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = new Color(0.68f, 0.90f, 1f, 1f);
            // With raycasting off, clicks go through the letter to the Image underneath, which is
            // the button's target.
            t.raycastTarget = false;
            RectTransform gr = t.rectTransform;
            // Anchors stretched from zero to one with zero offsets, so the letter's box matches
            // the button exactly and MiddleCenter puts it in the middle.
            gr.anchorMin = Vector2.zero; gr.anchorMax = Vector2.one;
            gr.offsetMin = gr.offsetMax = Vector2.zero;
            Button b = bg.GetComponent<Button>();
            // Naming the Image as the target graphic makes the hover and press tints below colour
            // the square.
            b.targetGraphic = img;
            // ColorBlock is a struct, so it is copied, changed and written back; changing b.colors
            // in place would not compile.
            ColorBlock colors = b.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(0.45f, 0.82f, 1f, 1f);
            colors.pressedColor = new Color(0.20f, 0.58f, 1f, 1f);
            // The multiplier scales every tint, so the highlighted and pressed colours come out
            // brighter than their values here.
            colors.colorMultiplier = 1.35f;
            colors.fadeDuration = 0.12f;
            b.colors = colors;
            // The lambda captures the window, so each button opens the guide inside its own window
            // and Toggle can notice when the guide belongs to another one.
            b.onClick.AddListener(() => Toggle(window));
            // The button's RectTransform is returned so the caller can keep a reference to it or
            // adjust it further.
            return rt;
        }

        /// <summary>
        /// Opens the guide when it is hidden and closes it when it is shown, building it first
        /// whenever needed.
        /// </summary>
        private static void Toggle(RectTransform window)
        {
            // Any exception from building or showing is caught, so a failure only logs a warning
            // and does not break the caller's click handling.
            try
            {
                // Rebuilds when nothing has been built yet, when the old panel was destroyed with
                // its window (Unity null), or when this button sits on a different window from the
                // one the panel belongs to.
                if (_panel == null || _panel.parent != window)
                {
                    // The old panel is destroyed before the new one is made, so a window that is
                    // still alive does not keep a stale copy of the guide.
                    if (_panel != null) UnityEngine.Object.Destroy(_panel.gameObject);
                    _panel = null;
                    Build(window);
                }
                // Build leaves _panel null when the window skin is not ready, so the click does
                // nothing; the next click runs Build again.
                if (_panel == null)
                    return;
                // Toggling uses the panel's own active flag, not IsOpen, so the panel's state
                // alone decides the flip.
                bool open = !_panel.gameObject.activeSelf;
                // Before the guide is shown, TreeSettingsPanel is told to hide, so the two panels
                // are not shown at the same time.
                if (open) TreeSettingsPanel.Hide();
                _panel.gameObject.SetActive(open);
                if (open)
                {
                    // Moved to the end of its siblings so it draws above the window's other
                    // children, including any added after the guide was built.
                    _panel.SetAsLastSibling();
                    // Only the first opening after a build picks a topic; later openings keep the
                    // current one.
                    if (_cur < 0) Select(0);
                }
            }
            catch (Exception e)
            {
                // The message is prefixed so these warnings can be told apart from other messages
                // in the plugin log.
                BrareViaPlugin.Log.LogWarning("Guide: " + e.Message);
            }
        }

        /// <summary>
        /// Creates the whole panel hidden under the given window: backdrop, title, divider bars,
        /// the topic list and the scrolling reading pane. It does not pick a topic; Toggle does
        /// that when the panel opens.
        /// </summary>
        private static void Build(RectTransform window)
        {
            // Set first, so _cur is -1 even when the method returns early, and the next successful
            // opening selects the first topic.
            _cur = -1;
            // The window skin comes from the shared MapSettingsUI instance; without it no panel is
            // made and _panel stays null.
            MapSettingsUI ui = MapSettingsUI.Inst;
            if (ui == null)
            {
                BrareViaPlugin.Log.LogWarning("Guide: the window skin is not ready yet.");
                return;
            }
            // Runs before any label is made, so the font the skin relies on is ready when the
            // labels and buttons below are created.
            ui.EnsureFont();
            // The window's edge clearance from MapSettingsUI, used as the padding on every side of
            // the content.
            float pad = MapSettingsUI.PanelClear;
            const float listW = 176f;
            const float gap = 10f;
            const float paneW = 400f;
            // Total width is the two paddings, the list, the gap and the pane. With a padding of
            // 20, for example, it is 40 + 176 + 10 + 400 = 626 px.
            float W = pad * 2f + listW + gap + paneW;
            // The height is fixed; any content taller than the two boxes is scrolled by Tick.
            const float H = 600f;
            // The boxes start 34 px below the top padding, which leaves room for the 28 px title
            // and the 2 px bar placed 30 px down.
            float top = pad + 34f;
            // Both boxes run to the bottom padding. With a padding of 20, listH is 600 - 54 - 20 =
            // 526 px.
            float listH = H - top - pad;
            // The pane shares the list's height, so both boxes end at the same line.
            float paneH = listH;

            GameObject go = new GameObject("EternalGuidePanel",
                typeof(RectTransform), typeof(Image));
            // Built hidden, so the click that builds the guide is the one that opens it.
            go.SetActive(false);
            // Parented after it is deactivated, so the panel never renders for a frame before
            // Toggle shows it.
            go.transform.SetParent(window, false);
            _panel = (RectTransform)go.transform;
            // Anchor and pivot at the centre with a zero offset put the panel in the middle of the
            // window, whatever the window's size.
            _panel.anchorMin = _panel.anchorMax = _panel.pivot = new Vector2(0.5f, 0.5f);
            _panel.anchoredPosition = Vector2.zero;
            _panel.sizeDelta = new Vector2(W, H);
            Image frame = go.GetComponent<Image>();
            // The backdrop takes raycasts, so clicks on empty parts of the guide stop at it
            // instead of reaching the window underneath.
            frame.raycastTarget = true;
            // The frame and look come from the shared skin, so the guide matches the other windows
            // that use it.
            ui.SkinWindow(frame, _panel);

            // Label returns a Text; only its RectTransform is needed afterwards for placing it.
            RectTransform title = Label(_panel, "Guide", 20, TextAnchor.MiddleLeft, Gold, true).rectTransform;
            // Place measures y downward from the panel's top-left corner, so -pad puts the title
            // one padding below the top edge.
            Place(title, pad + 4f, -pad, 300f, 28f);
            // A thin gold rule under the title, spanning the inner width between the two paddings,
            // at 55% opacity.
            Bar(_panel, pad, -(pad + 30f), W - pad * 2f, 2f,
                new Color(Gold.r, Gold.g, Gold.b, 0.55f));

            // RectMask2D clips the buttons to the list box, so those scrolled out of view are
            // hidden.
            GameObject listGo = new GameObject("List", typeof(RectTransform), typeof(RectMask2D));
            listGo.transform.SetParent(_panel, false);
            _list = (RectTransform)listGo.transform;
            // The list box takes the left column from the top offset down to the bottom padding.
            Place(_list, pad, -top, listW, listH);
            // The content object has no mask of its own; Tick scrolls it inside the masked list
            // box.
            GameObject contentGo = new GameObject("ListContent", typeof(RectTransform));
            contentGo.transform.SetParent(_list, false);
            _listContent = (RectTransform)contentGo.transform;

            // A 2 px offset before the first button keeps it clear of the box's top edge.
            float y = -2f;
            _btnTexts = new Text[Topics.Length];
            for (int i = 0; i < Topics.Length; i++)
            {
                // A for loop in C# reuses one variable for all iterations, so without this copy
                // every lambda would see the final value, Topics.Length, and Select would reject
                // it.
                int idx = i;
                // The skin builds the button and wires the click to Select for this topic; the
                // last argument is passed as 90 + i.
                RectTransform b = ui.SkinButton(_listContent, Topics[i].Name,
                    new Vector2(listW - 10f, 26f), () => Select(idx), 90 + i);
                // The button is placed again here so its top-left layout matches the rest of the
                // list, whatever layout the skin gave it.
                Place(b, 2f, y, listW - 10f, 26f);
                // GetComponentInChildren can return null when the skinned button has no Text; the
                // array keeps the null and the block below is skipped.
                _btnTexts[i] = b.GetComponentInChildren<Text>();
                if (_btnTexts[i] != null)
                {
                    // Best fit is turned on with the range held at 9 to 13 points, so a long topic
                    // name shrinks to fit the button instead of overflowing it.
                    _btnTexts[i].fontSize = Mathf.Min(_btnTexts[i].fontSize, 13);
                    _btnTexts[i].resizeTextForBestFit = true;
                    _btnTexts[i].resizeTextMinSize = 9;
                    _btnTexts[i].resizeTextMaxSize = 13;
                }
                // Each row takes 29 px: the 26 px button plus a 3 px gap.
                y -= 29f;
            }
            // The content is sized from where the loop ended. With the 23 topics here, y ends at
            // -2 - 23 × 29 = -669, so the content is 677 px tall, taller than the list box, and
            // Tick can scroll it.
            Place(_listContent, 0f, 0f, listW, -y + 8f);

            // A vertical gold line centred in the gap between the list and the pane: half the gap
            // in, minus half of its own 1.5 px width.
            Bar(_panel, pad + listW + gap / 2f - 0.75f, -top, 1.5f, listH,
                new Color(Gold.r, Gold.g, Gold.b, 0.35f));

            // The reading pane gets its own RectMask2D, so text scrolled past its top or bottom is
            // clipped.
            GameObject paneGo = new GameObject("Pane", typeof(RectTransform), typeof(RectMask2D));
            paneGo.transform.SetParent(_panel, false);
            _pane = (RectTransform)paneGo.transform;
            // Starts after the list and the gap and shares the list's top and height.
            Place(_pane, pad + listW + gap, -top, paneW, paneH);

            GameObject textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(_pane, false);
            _text = (RectTransform)textGo.transform;
            // The text holder starts 4 px in, 12 px narrower than the pane and only 10 px tall;
            // Select sets its real height for each topic.
            Place(_text, 4f, 0f, paneW - 12f, 10f);
            // The heading is a child of the scrolling holder, not of the pane, so it scrolls
            // together with the body.
            _heading = Label(_text, "", 17, TextAnchor.UpperLeft, Gold, true);
            // Label sets overflow by default; wrapping is turned back on here so a long topic name
            // breaks within the pane width.
            _heading.horizontalOverflow = HorizontalWrapMode.Wrap;
            // 24 px leaves space for one line of the 17 point heading; Select puts the body 28 px
            // down, just below it.
            Place(_heading.rectTransform, 0f, 0f, paneW - 12f, 24f);
            _body = Label(_text, "", 14, TextAnchor.UpperLeft,
                new Color(0.88f, 0.94f, 1f, 1f), false);
            // Rich text is needed for the <b> and <color> tags Select puts around headings;
            // without it the tags would show as plain text.
            _body.supportRichText = true;
            // Wrapping has to be on for preferredHeight in Select to measure the wrapped height at
            // the pane's width.
            _body.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Slightly more than single spacing between lines of the body.
            _body.lineSpacing = 1.1f;

            // The close button only deactivates the panel, so the chosen topic and scroll state
            // are there when it opens again.
            RectTransform x = VikingStyle.CloseX(_panel, () => _panel.gameObject.SetActive(false), pad - 6f);
            // Moved to the end of the panel's children so it draws above the list and the pane and
            // stays clickable.
            if (x != null) x.SetAsLastSibling();
        }

        /// <summary>
        /// Shows one topic: fills the heading and body, sizes the body to its text, returns the
        /// scroll to the top and highlights the topic's button.
        /// </summary>
        private static void Select(int i)
        {
            // Ignores calls before Build has made a panel and any index outside Topics, so a bad
            // index leaves the current topic on show.
            if (_panel == null || i < 0 || i >= Topics.Length)
                return;
            _cur = i;
            // The body is as wide as the pane less 12 px; with the 400 px pane that is 388 px. The
            // pane's anchors meet at one point, so its rect width equals the sizeDelta set in
            // Build.
            float w = _pane.rect.width - 12f;
            _heading.text = Topics[i].Name;
            StringBuilder sb = new StringBuilder();
            foreach (string line in Topics[i].Lines)
            {
                // A heading gets a line break before it for spacing and its own line after it.
                // When a topic's first entry is a heading, the body therefore starts with an empty
                // line.
                if (line.StartsWith("#"))
                    sb.Append("\n<b><color=#FFD973>").Append(line.Substring(1).Trim())
                      .Append("</color></b>\n");
                else
                {
                    // Every other entry becomes one bullet; the text itself wraps inside the
                    // label.
                    sb.Append("•  ").Append(line).Append('\n');
                }
            }
            // The whole topic is set at once, so the height measured next covers all of it.
            _body.text = sb.ToString();
            // The width is applied first with a throwaway height, because preferredHeight wraps
            // the text at the rectangle's current width; measuring at some other width would give
            // the wrong height.
            Place(_body.rectTransform, 0f, -28f, w, 10f);
            float hh = _body.preferredHeight;
            // Placed a second time with the measured height, so the body's rectangle covers
            // exactly its text.
            Place(_body.rectTransform, 0f, -28f, w, hh);
            // The holder's height is the body height plus 40 px: 28 for the heading above and some
            // spare below. Tick uses this height to work out how far the pane can scroll.
            _text.sizeDelta = new Vector2(_text.sizeDelta.x, hh + 40f);
            // Putting the holder back at y = 0 scrolls the pane to the top whenever a topic is
            // picked, including the one already shown.
            _text.anchoredPosition = new Vector2(4f, 0f);
            // Only the selected topic's text is gold; all others go back to a pale cream, so
            // exactly one button is highlighted.
            for (int k = 0; k < _btnTexts.Length; k++)
                if (_btnTexts[k] != null)
                    _btnTexts[k].color = k == i ? Gold
                        : new Color(0.97f, 0.93f, 0.82f, 1f);
        }

        // mouse wheel scrolling while the guide is open, over the list or the text
        internal static void Tick()
        {
            // Does nothing while the guide is closed or before its boxes exist.
            if (!IsOpen || _pane == null || _list == null) return;
            // Only the vertical wheel axis is used; a value under 0.01 in size is treated as no
            // scroll.
            float scroll = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scroll) < 0.01f) return;
            // Same camera choice as in PointerOver: none for an overlay canvas, the canvas camera
            // otherwise.
            Camera ec = null;
            Canvas canvas = _panel.GetComponentInParent<Canvas>();
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                ec = canvas.worldCamera;
            RectTransform content = null;
            RectTransform box = null;
            // The list is tested first; the two boxes sit side by side with a gap, so at most one
            // of them can contain the mouse.
            if (RectTransformUtility.RectangleContainsScreenPoint(_list, Input.mousePosition, ec))
            { content = _listContent; box = _list; }
            else if (RectTransformUtility.RectangleContainsScreenPoint(_pane, Input.mousePosition, ec))
            { content = _text; box = _pane; }
            // With the mouse over the title, the border or the gap, the wheel is ignored.
            if (content == null) return;
            // The most the content can move up: the part of it taller than its box. When
            // everything fits this is 0, and the clamp below keeps it still.
            float over = Mathf.Max(0f, content.sizeDelta.y - box.rect.height);
            // Vector2 is a struct, so it is read out, changed and written back.
            Vector2 p = content.anchoredPosition;
            // One wheel notch moves 24 × 6 = 144 px. Wheel down gives a negative value, which
            // raises y and shows text further down; the clamp keeps y between 0 (top) and the
            // overflow. Example: y at 100, one notch down gives 244, then cut to the overflow if
            // that is smaller.
            p.y = Mathf.Clamp(p.y - scroll * 24f * 6f, 0f, over);
            content.anchoredPosition = p;
        }

        /// <summary>
        /// Every layout call in this file goes through here: anchors and pivot at the parent's
        /// top-left corner, so x grows to the right, a negative y goes down, and w and h are the
        /// final size.
        /// </summary>
        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// Draws a flat coloured rectangle used as a divider; its raycasting is off, so it never
        /// takes a click meant for what lies under it.
        /// </summary>
        private static void Bar(Transform parent, float x, float y, float w, float h, Color c)
        {
            GameObject b = new GameObject("Bar", typeof(RectTransform), typeof(Image));
            b.transform.SetParent(parent, false);
            Image im = b.GetComponent<Image>();
            im.color = c;
            im.raycastTarget = false;
            // Placed with the same top-left rule as the other parts, so the callers pass a
            // negative y for positions below the top.
            Place(im.rectTransform, x, y, w, h);
        }

        /// <summary>
        /// Makes a non-clickable text in the shared font. It is created with no wrapping in either
        /// direction, so callers that need wrapped text turn horizontal wrapping back on
        /// themselves, as Build does for the heading and the body.
        /// </summary>
        private static Text Label(Transform parent, string s, int size, TextAnchor a, Color c, bool bold)
        {
            GameObject go = new GameObject("Label", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            Text t = go.GetComponent<Text>();
            t.font = VikingStyle.Font();
            t.fontSize = size;
            t.alignment = a;
            t.color = c;
            t.text = s;
            t.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            // Raycasting off keeps labels from blocking clicks to the buttons or backdrop behind
            // them.
            t.raycastTarget = false;
            // With overflow on both axes the text is drawn in full even when it goes past its
            // rectangle; this is why the title's 300 by 28 box does not cut it off.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }
    }
}
