/*
 * Declares every setting the mod reads as a static BepInEx ConfigEntry, and in Initialize binds
 * each one to a section and key of the mod's config file with a default and the text shown beside
 * it. Every field stays null until Initialize has run, so code that may read a setting earlier
 * must check for null, as the two expression properties do with opposite fallbacks. The seven
 * keyboard entries and seven gamepad entries for the same actions are all bound first and then
 * handed to JujutsuInput in pairs. The remaining entries cover technique tuning, cursed energy,
 * models, audio, the title screen, the interface and logging.
 */
using BepInEx.Configuration;
using GojoSatoruMod.Components;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    /// <summary>
    /// Keeps no instance state. Initialize writes the fields once, and callers anywhere read them
    /// through .Value. Nothing here caches a value, so a reader sees whatever the entry currently
    /// holds.
    /// </summary>
    internal static class JujutsuConfig
    {
        /// <summary>
        /// Keyboard binding for side skill 1. Its gamepad twin is SideSkill1Pad, and Initialize
        /// passes the two together to JujutsuInput.Pair only after both are bound. The other action
        /// keys and pads declared below are matched one to one in the same way.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> SideSkill1Key;
        internal static ConfigEntry<PadButton> SideSkill1Pad;
        internal static ConfigEntry<PadButton> SideSkill2Pad;
        internal static ConfigEntry<PadButton> DomainPad;
        internal static ConfigEntry<PadButton> StancePad;
        internal static ConfigEntry<PadButton> WheelPad;
        internal static ConfigEntry<PadButton> RctPad;
        internal static ConfigEntry<PadButton> IncarnationPad;
        /// <summary>
        /// Keyboard twins of the pad entries just above. They are declared apart from them but
        /// paired action by action at the end of the input Binds.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> SideSkill2Key;
        internal static ConfigEntry<KeyboardShortcut> DomainKey;
        internal static ConfigEntry<KeyboardShortcut> StanceKey;
        internal static ConfigEntry<KeyboardShortcut> WheelKey;
        internal static ConfigEntry<KeyboardShortcut> RctKey;
        internal static ConfigEntry<KeyboardShortcut> IncarnationKey;
        /// <summary>
        /// Offsets of the stance diamond from the skill bar, in interface units at 1080p. Across is
        /// measured leftwards from the bar's right edge, which is why its default is negative. Up
        /// is measured from the bar's bottom.
        /// </summary>
        internal static ConfigEntry<float> StanceButtonAcross;
        internal static ConfigEntry<float> StanceButtonUp;
        /// <summary>
        /// Bound under the section 01 - Gojo. The Red settings also carry the 01 prefix but live in
        /// their own section, 01 - Red.
        /// </summary>
        internal static ConfigEntry<float> DashCooldown;
        /// <summary>
        /// Clip names kept as plain strings. Nothing in this class checks them against the
        /// animation set; the descriptions say Sukuna's clip falls back to Idle when the set lacks
        /// the name.
        /// </summary>
        internal static ConfigEntry<string> AirborneClip;
        internal static ConfigEntry<string> SukunaLobbyClip;
        /// <summary>
        /// Damage settings here are multipliers of the character's damage stat, not flat damage, so
        /// they scale with level the same way the stat does.
        /// </summary>
        internal static ConfigEntry<float> RedDamage;
        internal static ConfigEntry<float> RedCooldown;
        internal static ConfigEntry<float> RedControlSpeed;
        internal static ConfigEntry<float> BlueDamagePerTick;
        internal static ConfigEntry<float> BlueCooldown;
        internal static ConfigEntry<float> BlueControlSpeed;
        internal static ConfigEntry<float> PurpleDamage;
        /// <summary>
        /// Applied on top of PurpleDamage. At the defaults, a sphere held to the end of its charge
        /// reaches 33.75 × 2 = 67.5 times the damage stat, per the two descriptions.
        /// </summary>
        internal static ConfigEntry<float> PurpleChargedDamageMultiplier;
        internal static ConfigEntry<float> PurpleCooldown;
        /// <summary>
        /// The only int setting. It is a step index into the shrine's six cadence steps, 0 to 5, so
        /// the default 5 allows every step and 0 pins the first.
        /// </summary>
        internal static ConfigEntry<int> ShrineCadenceCeiling;
        internal static ConfigEntry<float> ShrineCutDensity;
        /// <summary>
        /// Both barrier values are fractions of full combined health. At the defaults, barrier
        /// gaining 0.03 a second from empty reaches the 0.25 cap after about 8.3 seconds.
        /// </summary>
        internal static ConfigEntry<float> BarrierPerSecond;
        internal static ConfigEntry<float> BarrierCap;
        /// <summary>
        /// Strain raises flat prices by a factor of one plus the current strain. A technique listed
        /// at 20 costs 40 at strain 1, and at most 45 at the default 1.25 cap, per the
        /// descriptions.
        /// </summary>
        internal static ConfigEntry<float> StrainGain;
        internal static ConfigEntry<float> StrainDecay;
        internal static ConfigEntry<float> StrainCap;
        /// <summary>
        /// The pair acts as a refilling allowance, per the descriptions: up to 30 energy can be
        /// paid at once, then 12 a second comes back. Once the 30 is spent, two seconds of killing
        /// pay 24 however many die.
        /// </summary>
        internal static ConfigEntry<float> KillIncomeBurst;
        internal static ConfigEntry<float> KillIncomePerSecond;
        /// <summary>
        /// Scales are plain multipliers on the imported models. The Heian skin multiplies
        /// SukunaModelScale again, so at the defaults it stands at 1.27 × 1.10, about 1.40.
        /// </summary>
        internal static ConfigEntry<float> GojoOutfitScale;
        internal static ConfigEntry<float> GojoOutfitHandSideways;
        internal static ConfigEntry<float> SukunaModelScale;
        internal static ConfigEntry<float> SukunaHeianScale;
        internal static ConfigEntry<bool> SukunaMirrorData;
        internal static ConfigEntry<float> YujiModelScale;
        internal static ConfigEntry<float> TodoModelScale;
        internal static ConfigEntry<float> GojoModelScale;
        /// <summary>
        /// A fraction of the measured neck excess, where 1 removes all of it and 0 none. Its
        /// description says it is applied on the next skin change rather than at once.
        /// </summary>
        internal static ConfigEntry<float> YujiNeckCorrection;
        internal static ConfigEntry<bool> TodoFightAnimation;
        internal static ConfigEntry<bool> BasicAttackEffects;
        internal static ConfigEntry<bool> EnergyBarEffects;

        // On follows the game's own Master, SFX and Music sliders. It defaults off, so the
        // settings below are the whole story and turning the game down leaves the mod where
        // it is.
        internal static ConfigEntry<bool> FollowGameVolume;

        // On levels sounds as they are decoded rather than playing each file at its own
        // level. Off is how the mod behaved until 4.108. Takes effect on restart.
        internal static ConfigEntry<bool> NormaliseSounds;

        // Multiplies what the mod plays. 1 is the designed level of everything.
        internal static ConfigEntry<float> ModVolume;

        /// <summary>
        /// Separate levels for speech and for domain music. Per its description, ModVolume applies
        /// to everything the mod plays, including these.
        /// </summary>
        internal static ConfigEntry<float> VoiceVolume;
        internal static ConfigEntry<float> ThemeVolume;

        /// <summary>
        /// The three Models switches bound first in Initialize. Item displays and cloth physics are
        /// described as taking effect without a restart.
        /// </summary>
        internal static ConfigEntry<bool> CompressTextures;
        internal static ConfigEntry<bool> ItemDisplays;
        internal static ConfigEntry<bool> ClothPhysics;

        // Put the mod's characters in the title screen. Off leaves the screen alone.
        internal static ConfigEntry<bool> MainMenuCharacters;

        // Depth is metres into the screen rather than a scale factor. Default 36.
        internal static ConfigEntry<float> MainMenuDistance;
        /// <summary>
        /// Title-screen placement values. Spread, height and title clearance are fractions of the
        /// screen, while depth is in metres; see their Binds for the worked figures.
        /// </summary>
        internal static ConfigEntry<float> MainMenuSpacing;
        internal static ConfigEntry<float> MainMenuHeight;
        internal static ConfigEntry<float> MainMenuScale;
        internal static ConfigEntry<float> MainMenuTitleClearance;
        internal static ConfigEntry<bool> MainMenuTableau;

        // Replaces the title screen line-up with a grid of 100 Gojos, each built differently,
        // so which construction is visible can be found. The console command jujutsu_grid
        // does the same without restarting.
        internal static ConfigEntry<bool> MainMenuGrid;

        // Logging. LogShiftCrossing is off by default: it writes every tick of the Shift,
        // which is what diagnosing one needs, not what running a session should print.
        internal static ConfigEntry<bool> LogShiftCrossing;
        /// <summary>
        /// Opens the guide. Like the two page keys below, it has no pad twin and is not passed to
        /// JujutsuInput.Pair.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> HintsKey;

        // The guide's two page keys, besides its mouse wheel.
        internal static ConfigEntry<KeyboardShortcut> GuideNextKey;
        internal static ConfigEntry<KeyboardShortcut> GuideBackKey;
        /// <summary>
        /// GuideAutoOpen and GuideWheel gate the guide's automatic first opening and its
        /// mouse-wheel paging. Both default on.
        /// </summary>
        internal static ConfigEntry<bool> GuideAutoOpen;
        internal static ConfigEntry<bool> GuideWheel;
        /// <summary>
        /// Off by default. Its description says lines are then de-duplicated and rate limited; on
        /// prints every line.
        /// </summary>
        internal static ConfigEntry<bool> DiagnosticLogging;

        // Whether Midnight's Morning Star drags what is in the air down onto the floor.
        internal static ConfigEntry<bool> YukiPinFlyers;
        /// <summary>
        /// False until BasicAttackEffects is bound, which matches that entry's false default.
        /// Effects drawn before Initialize therefore stay off instead of reading a null entry.
        /// </summary>
        internal static bool DrawBasicAttackEffects =>
            BasicAttackEffects != null && BasicAttackEffects.Value;
        // True when Morning Star pins flyers to the ground; also true before the config is bound.
        internal static bool YukiDomainPinsFlyers => YukiPinFlyers == null || YukiPinFlyers.Value;

        /// <summary>
        /// Must run before any field is read and before JujutsuInput uses the paired inputs. Each
        /// Bind either creates its entry with the default or returns the value already saved under
        /// the same section and key. A changed key string, such as one carrying a v2, v3 or v5
        /// suffix, is a different key, so a value saved under any other key is not read and the
        /// default applies.
        /// </summary>
        internal static void Initialize(ConfigFile config)
        {
            // The section string alone decides where an entry appears in the file. Entries of one
            // section are bound in several places through this method without splitting it.
            CompressTextures = config.Bind(
                "08 - Models",
                "Compress textures",
                true,
                "Block compress each model and skin texture as it loads. Off starts the " +
                "game about a second sooner and costs roughly a gigabyte more video memory. " +
                "The log says what each texture cost and saved either way.");

            ItemDisplays = config.Bind(
                "08 - Models",
                "Item displays",
                true,
                "Draw the items and the equipment you carry on the survivor, and the items " +
                "Mahoraga inherits from you on Mahoraga, placed on this mod's own models. " +
                "Off hides them all; the inventory and the equipment keep working either way. " +
                "Takes effect without a restart.");

            ClothPhysics = config.Bind(
                "08 - Models",
                "Cloth physics",
                true,
                "Lets hanging cloth that has bones of its own swing, trail and settle under " +
                "gravity instead of riding the limb it is sewn to. Today that is the sleeves " +
                "of Naoya's kimono. Off makes them rigid again. Takes effect without a " +
                "restart. The haori of Gojo's Shinjuku Showdown skin and of Sukuna's Sendai " +
                "Colony skin hangs either way: it has no rigid look to go back to.");

            // Off by default, so the mod's levels ignore the game's sliders until a player opts
            // in. Only a value saved under this exact key, suffix included, is read.
            FollowGameVolume = config.Bind(
                "10 - Audio",
                "Follow game volume sliders v2",
                false,
                "Multiplies the mod's own sounds by the game's Master, SFX and Music sliders " +
                "as well as by the settings below. Off (the default) means the settings " +
                "below are the whole story and turning the game down leaves the mod where it " +
                "is.");

            // Described as applied while sounds are decoded, which is why a change waits for a
            // restart.
            NormaliseSounds = config.Bind(
                "10 - Audio",
                "Normalise sound files",
                true,
                "Brings every sound up to a common level as it is decoded, so the levels " +
                "above apply equally to all of them. Off plays each file at whatever it was " +
                "mastered at, which is how the mod behaved before 4.108: quiet techniques " +
                "and loud voices. Takes effect on restart.");

            // No acceptable-value range is passed to any Bind in this method. A hand-edited file
            // can therefore hold any float here, including values above 1 that the description
            // warns will clip.
            ModVolume = config.Bind(
                "10 - Audio",
                "Mod volume",
                1.0f,
                "Applies to everything the mod plays. 1 leaves each sound at the level it " +
                "was designed at. Above 1 is louder than shipped and eventually clips, which " +
                "is audible as harshness rather than as more volume; if it clips before it is " +
                "loud enough, the recording is the limit and the log says so.");

            VoiceVolume = config.Bind(
                "10 - Audio",
                "Voice line volume",
                1.0f,
                "Level of everything the characters say (chatter, callouts, incantations and " +
                "greetings) across every package and every character. 0 silences all of " +
                "them. This is the only setting for it; there is none on the other " +
                "characters' pages.");

            // Defaults to a quarter of the designed level, lower than ModVolume and VoiceVolume.
            ThemeVolume = config.Bind(
                "10 - Audio",
                "Domain themes v2",
                0.25f,
                "Level of the music a Domain Expansion opens with; the game's own music is " +
                "paused while it plays. Kept below the effects on purpose, though not as " +
                "low as the 0.05 the source held.");

            GojoOutfitScale = config.Bind(
                "08 - Models",
                "Gojo outfit scale",
                1.00f,
                "Multiplies the size Gojo's extra outfits are matched to. 1 is the measured " +
                "match against his rig; below 1 is shorter.");

            GojoOutfitHandSideways = config.Bind(
                "08 - Models",
                "Gojo outfit hand sideways",
                0.04f,
                "Moves Gojo's hand out from his face in the flight pose on the extra " +
                "outfits, in metres, along his own shoulder line. 0 is the rig's placement " +
                "exactly; positive is to his right. No other pose and no other skin is " +
                "affected.");

            // Sukuna's scale is also the base that SukunaHeianScale multiplies.
            SukunaModelScale = config.Bind(
                "08 - Models",
                "Sukuna model scale",
                1.27f,
                "Size of Sukuna's imported model. 1.27 is what he shipped with; below that " +
                "is shorter.");

            SukunaHeianScale = config.Bind(
                "08 - Models",
                "Sukuna Heian skin scale",
                1.10f,
                "How much taller the four-armed Heian skin stands than Sukuna's other four, " +
                "as a multiplier on the size above. 1 makes him the same height as the rest.");

            // On by default. Its description says the reflection is applied as the model and clips
            // are cached at content load, so a change needs a restart.
            SukunaMirrorData = config.Bind(
                "08 - Models",
                "Sukuna handedness fix",
                true,
                "Reflects Sukuna's imported data (skeleton, meshes, clips and the Heian " +
                "pose tables) so his left and right are drawn the way vanilla RoR2's own " +
                "rigs are. His files are authored to the opposite anatomy rule from Unity, " +
                "and only character select corrected it, which is why the four-armed skin's " +
                "face plate sat on the wrong cheek in a run and the right one in the lobby. " +
                "This is a pure mirror: it was checked against the shipped files before it " +
                "shipped, and every skinned vertex of every clip lands exactly where " +
                "reflecting the old pose would put it, so no joint angle changes and no " +
                "animation can break. Needs a restart: the model and the clips are cached " +
                "at content load.");

            // Heights are not comparable across characters at equal settings, because each mesh
            // has its own size before scaling. Yuji at 1.2 stands level with Sukuna at 1.27
            // because Sukuna's mesh is shorter.
            YujiModelScale = config.Bind(
                "08 - Models",
                "Yuji model scale",
                1.20f,
                "Size of Yuji's imported model. 1.2 stands him level with Sukuna, who is " +
                "1.27 over a shorter mesh; at the 1.1 he shipped with he was a head short " +
                "of a character he is drawn the same height as.");

            TodoFightAnimation = config.Bind(
                "08 - Models",
                "Todo fight animation",
                true,
                "Plays Todo's own imported combo and the leap out of it. Off borrows " +
                "Sukuna's fight take instead, which lands on Todo's rig cleanly but is not " +
                "what his strike timings were measured against.");

            YujiNeckCorrection = config.Bind(
                "08 - Models",
                "Yuji neck correction",
                1.0f,
                "How much of the measured excess to take out of the neck on the outfits " +
                "that stand taller than the rest. 1 is the measurement itself and leaves " +
                "every outfit the same height, so nothing changes size as skins are " +
                "switched. 0 turns the correction off and gives those outfits the neck the " +
                "files give them. Applied on the next skin change.");

            TodoModelScale = config.Bind(
                "08 - Models",
                "Todo model scale",
                1.10f,
                "Size of Todo's imported model. His mesh is taller than Sukuna's and " +
                "Yuji's before scaling, and stays so at an equal setting.");

            // Gojo's model scale is separate from GojoOutfitScale, which only adjusts the size his
            // extra outfits are matched to.
            GojoModelScale = config.Bind(
                "08 - Models",
                "Gojo model scale",
                1.15f,
                "Size of Gojo's imported model. He renders on a model file like the others " +
                "now rather than on a borrowed rig, so his height is set here instead of by " +
                "whatever that rig was.");

            // The title-screen entries use the compact four-argument form of Bind on fewer lines,
            // and bind the same way as the longer calls.
            MainMenuCharacters = config.Bind("09 - Main menu", "Show both survivors", true,
                "Stands the mod's survivors in the title screen.");
            // Depth and size are decoupled, per the descriptions: raising the depth is compensated
            // in size, so on-screen size follows MainMenuScale alone.
            MainMenuDistance = config.Bind("09 - Main menu", "Depth v5", 36f,
                "Metres into the screen. The title screen focuses on its middle distance and " +
                "blurs everything nearer, so this is what to raise if they look soft. They do " +
                "not shrink when it is raised: the size is compensated to keep them where they " +
                "sit on screen.");
            // A fraction of screen width measured from the centre. The default 0.21 puts the
            // outermost two at about 29% and 71% across.
            MainMenuSpacing = config.Bind("09 - Main menu", "Spread v5", 0.21f,
                "How far the outermost two stand from the middle of the screen, as a fraction " +
                "of its width. In the even line-up the rest are spaced evenly between them; in " +
                "the staged tableau it is the width the composed positions are measured in, so " +
                "this still opens and closes the whole group.");
            // Falls back to the even line-up when the full roster is missing, whatever this is set
            // to.
            MainMenuTableau = config.Bind("09 - Main menu", "Staged tableau", true,
                "Stands them in a scene rather than a row: turned towards each other, at " +
                "different depths, each holding a pose of his own and looking at whoever he " +
                "has reason to. Off puts the even line-up back. Needs the full roster " +
                "installed; short of that the line is used either way.");
            // Same 0-at-bottom, 1-at-top measure that MainMenuTitleClearance uses.
            MainMenuHeight = config.Bind("09 - Main menu", "Screen height v4", 0.45f,
                "Height up the screen, 0 at the bottom edge and 1 at the top. Around the " +
                "horizon, so the hill in front cannot swallow them.");
            MainMenuScale = config.Bind("09 - Main menu", "Scale v3", 1.6f,
                "Size on the title screen only. Independent of depth: moving them deeper does " +
                "not shrink them.");
            // Off by default. The console command jujutsu_grid gives the same view without
            // touching this entry.
            MainMenuGrid = config.Bind("09 - Main menu", "Diagnostic grid v2", false,
                "Replaces the title screen line-up with a grid of 100 Gojos, each built " +
                "differently, to find which construction is visible. The console command " +
                "jujutsu_grid does the same without a restart.");

            // A single key with no modifiers. KeyboardShortcut also allows modifier keys if a
            // player writes them into the file.
            HintsKey = config.Bind(
                "00 - Controls",
                "Hints v3",
                new KeyboardShortcut(KeyCode.F1),
                "Opens and closes the guide of the character you are playing: pages of cards " +
                "over the interface, most with an arrow to the thing it explains.");
            // Page Down and Page Up work whatever these two are set to, per the descriptions, so
            // rebinding the arrows cannot leave the guide without page keys.
            GuideNextKey = config.Bind(
                "00 - Controls",
                "Guide next page",
                new KeyboardShortcut(KeyCode.RightArrow),
                "Turns the guide to its next page while it is open. Page Down always does " +
                "the same.");
            GuideBackKey = config.Bind(
                "00 - Controls",
                "Guide previous page",
                new KeyboardShortcut(KeyCode.LeftArrow),
                "Turns the guide back a page while it is open. Page Up always does the " +
                "same.");
            // Per the description, the wheel is ignored for paging while a technique holds it or
            // when it is bound to a game action, even with this on.
            GuideWheel = config.Bind(
                "00 - Controls",
                "Guide mouse wheel",
                true,
                "Whether the mouse wheel turns the guide's pages while it is open: down for " +
                "the next page, up for the one before. It never does while a technique is " +
                "using the wheel (a held orb, a throw's range), nor if you have bound the " +
                "wheel to a game action.");

            // Stored under 00 - Controls, so that is the section where it appears in the file.
            // YukiDomainPinsFlyers reads it.
            YukiPinFlyers = config.Bind(
                "00 - Controls",
                "Yuki domain pins flyers",
                true,
                "Whether Midnight's Morning Star drags what is in the air down to the floor. " +
                "Everything else is correct with this off (the slow, the crush, the climax), " +
                "and a flyer simply keeps its height.");

            // Stored under 09 - Main menu although it concerns the Shift, so that is where it
            // appears in the file.
            LogShiftCrossing = config.Bind(
                "09 - Main menu",
                "Log the Shift crossing",
                false,
                "Writes every tick of Gojo's and Sukuna's Shift to the log. For diagnosing " +
                "a step that misbehaves; leave off otherwise.");
            // On the same 0-to-1 measure as MainMenuHeight. At 0.66 the tallest head may reach two
            // thirds of the way up. The value 1 turns the fitting check off entirely.
            MainMenuTitleClearance = config.Bind("09 - Main menu", "Title clearance v2", 0.66f,
                "Highest point up the screen the tallest head may reach, 0 at the bottom edge " +
                "and 1 at the top. The group is shrunk on its feet until it fits under the " +
                "game's logo. Set to 1 to switch the check off and keep whatever Scale gives.");

            // Mouse buttons written into the file by hand use Unity's zero-based KeyCode names.
            // That is why the fourth mouse button is written Mouse3.
            SideSkill1Key = config.Bind(
                "00 - Controls",
                "Side skill 1 v3",
                new KeyboardShortcut(KeyCode.Z),
                "Gojo: Reversal Red. Sukuna: Dismantle. Yuji: Piercing Blood. Todo: Mark. " +
                "Yuki: Garuda Bind. Yuta: Outburst. Toji: the held blade's skill. Nothing " +
                "on Naoya or Dagon. Z sits under the movement keys; F is the game's key item " +
                "since 1.5.0. A mouse thumb button written here by hand counts from zero " +
                "(Mouse 4 is Mouse3).");
            SideSkill2Key = config.Bind(
                "00 - Controls",
                "Side skill 2 v3",
                new KeyboardShortcut(KeyCode.X),
                "Gojo: Lapse Blue. Todo: Boogie Woogie. Naoya: Bleedout. Dagon: Disaster " +
                "Tides. Yuki: Garuda Spike. Yuta: Energy Ripple. Nothing on Toji, Sukuna or " +
                "Yuji. X sits under the movement keys, beside side skill 1. A mouse thumb " +
                "button written here by hand counts from zero (Mouse 5 is Mouse4).");
            // Per its description, this one key carries three behaviours while the player's own
            // domain stands: a tap extends it, a half-second hold closes it with a partial refund,
            // and a tap closes it once it is on rent. On Toji it draws the next blade instead.
            DomainKey = config.Bind(
                "00 - Controls",
                "Domain Expansion",
                new KeyboardShortcut(KeyCode.T),
                "Domain Expansion, on every character that has one. While your own domain " +
                "stands: a tap asks it to stay past its paid length for as long as the bar " +
                "pays, holding the key half a second closes it early and hands back a share " +
                "of the unused entry price, and once it is on rent a tap closes it. Toji has " +
                "no domain: this key draws his next blade.");
            // On a character without a second mode the description lists nothing. Toji's blades
            // are on DomainKey, not here.
            StanceKey = config.Bind(
                "00 - Controls",
                "Stance v2",
                new KeyboardShortcut(KeyCode.B),
                "Switches the character you are playing between two ways of using the kit " +
                "they already have. Sukuna: blade skating on and off. Gojo: Red becomes six " +
                "seeking spheres and Blue circles him, instead of both being placed out in " +
                "front. Todo: a clap also carries the enemies around each end to the other, " +
                "bosses excepted, though the crowd travels only about once a second. Toji " +
                "draws his blades on the Domain Expansion key.");
            WheelKey = config.Bind(
                "00 - Controls",
                "Wheel of Adaptation v2",
                new KeyboardShortcut(KeyCode.N),
                "While carrying the Ring of the Divine General: sends Mahoraga away and " +
                "takes his Wheel of Adaptation for yourself, or gives it back and calls him. " +
                "The wheel is far weaker than his, but it adapts to what hits you and works " +
                "anywhere on the stage instead of within twenty metres of him.");
            // Held rather than tapped. Per the description, it heals only while the key is down,
            // the damage-filled reserve lasts and the bar can pay.
            RctKey = config.Bind(
                "00 - Controls",
                "Reverse Cursed Technique",
                new KeyboardShortcut(KeyCode.C),
                "Held, not pressed: it heals out of a reserve that only damage you take " +
                "fills, for as long as the key is down, the reserve lasts and the bar can " +
                "pay for it. Gojo, Sukuna, Yuji, Yuki and Yuta have it; nobody else does. " +
                "V is the usual alternative if C is already spoken for.");
            // Defaults to H. WheelKey defaults to N, so on the keyboard the wheel and the
            // incarnation do not share a key the way their pad buttons do.
            IncarnationKey = config.Bind(
                "00 - Controls",
                "Sukuna incarnation",
                new KeyboardShortcut(KeyCode.H),
                "Held for a moment from the third stage (wave 11 in the Simulacrum), it " +
                "turns a Sukuna who started the run in the borrowed body into his Heian " +
                "form for the rest of the run. Only with the \"Sukuna: the Incarnation\" " +
                "lobby row on.");
            // The first four actions default to the four D-pad directions: left, right, up and
            // down. Per the descriptions, right, up and down also fire the game's key item, and
            // None leaves an action unbound.
            SideSkill1Pad = config.Bind(
                "00 - Controls",
                "Side skill 1 pad",
                PadButton.DPadLeft,
                "Gamepad button for side skill 1. Read beside the key above; shown on the " +
                "skill strips while you play on a pad. A button the game already uses on " +
                "your pad does nothing here and shows as --, except the key item's " +
                "D-Pad Right, Up and Down, which fire both; None is unbound.");
            SideSkill2Pad = config.Bind(
                "00 - Controls",
                "Side skill 2 pad",
                PadButton.DPadRight,
                "Gamepad button for side skill 2. D-Pad Right is also the game's key item " +
                "since 1.5.0; move one of them if you carry a key item. Read beside the key " +
                "above; shown on the skill strips while you play on a pad. A button the " +
                "game already uses on your pad does nothing here and shows as --, except the " +
                "key item's D-Pad Right, Up and Down, which fire both; None is unbound.");
            DomainPad = config.Bind(
                "00 - Controls",
                "Domain Expansion pad",
                PadButton.DPadUp,
                "Gamepad button for Domain Expansion, and for Toji's blade switch. D-Pad Up " +
                "is also the game's key item element change since 1.5.0. Read beside the key " +
                "above; shown on the skill strips while you play on a pad. A button the " +
                "game already uses on your pad does nothing here and shows as --, except the " +
                "key item's D-Pad Right, Up and Down, which fire both; None is unbound.");
            RctPad = config.Bind(
                "00 - Controls",
                "Reverse Cursed Technique pad",
                PadButton.DPadDown,
                "Gamepad button for Reverse Cursed Technique, held. D-Pad Down is also the " +
                "game's key item element change since 1.5.0. Read beside the key above; " +
                "shown on the skill strips while you play on a pad. A button the game already " +
                "uses on your pad does nothing here and shows as --, except the key item's " +
                "D-Pad Right, Up and Down, which fire both; None is unbound.");
            // Defaults to the pad's B face button, away from the left stick press that the
            // description says is the game's sprint.
            StancePad = config.Bind(
                "00 - Controls",
                "Stance pad v2",
                PadButton.B,
                "Gamepad button for the stance switch: B on an Xbox pad, Circle on a " +
                "PlayStation one. v2 moved it off the left stick press, which is the game's " +
                "sprint. Read beside the key above; shown on the skill strips while you play " +
                "on a pad. A button the game already uses on your pad does nothing here and " +
                "shows as --, except the key item's D-Pad Right, Up and Down, which fire " +
                "both; None is unbound.");
            // WheelPad and IncarnationPad both default to Back. Per their descriptions, a tap on
            // that button means the wheel and a hold means the incarnation, so the two entries
            // share one button by design.
            WheelPad = config.Bind(
                "00 - Controls",
                "Wheel of Adaptation pad v2",
                PadButton.Back,
                "Gamepad button for the Wheel of Adaptation, a tap: Share on a DualShock 4, " +
                "Create on a DualSense. On an Xbox pad this is View, the game's info screen, " +
                "and shows as --: no free button is left there, so pick one you can spare. " +
                "Held, the same button is Sukuna's incarnation: starting that hold swaps the " +
                "wheel, and a tap swaps it back. Read beside the key above; shown on the " +
                "skill strips while you play on a pad. A button the game already uses on your " +
                "pad does nothing here and shows as --, except the key item's D-Pad Right, Up " +
                "and Down, which fire both; None is unbound.");
            IncarnationPad = config.Bind(
                "00 - Controls",
                "Sukuna incarnation pad",
                PadButton.Back,
                "Gamepad button for Sukuna's incarnation, held: Share on a DualShock 4, " +
                "Create on a DualSense. On an Xbox pad this is View, the game's info " +
                "screen, and shows as --: no free button is left there, so pick one you can " +
                "spare. A tap of the same button is the Wheel of Adaptation's. Read beside " +
                "the key above; shown on the skill strips while you play on a pad. A button " +
                "the game already uses on your pad does nothing here and shows as --, " +
                "except the key item's D-Pad Right, Up and Down, which fire both; None is " +
                "unbound.");

            // Runs only after every key and pad entry above is bound. Moving a Pair call before
            // its pad's Bind would hand JujutsuInput a null entry.
            JujutsuInput.Pair(SideSkill1Key, SideSkill1Pad);
            JujutsuInput.Pair(SideSkill2Key, SideSkill2Pad);
            JujutsuInput.Pair(DomainKey, DomainPad);
            JujutsuInput.Pair(StanceKey, StancePad);
            JujutsuInput.Pair(WheelKey, WheelPad);
            JujutsuInput.Pair(RctKey, RctPad);
            JujutsuInput.Pair(IncarnationKey, IncarnationPad);

            // Seconds before Instant Transmission can be used again, as a plain float with no
            // lower bound set here.
            DashCooldown = config.Bind("01 - Gojo", "Dash cooldown v2", 7f,
                "Seconds before Instant Transmission can be used again.");
            // Kept under 00 - Controls although it names a character-select clip. The default Idle
            // is also the clip the description says missing names fall back to.
            SukunaLobbyClip = config.Bind(
                "00 - Controls",
                "Sukuna character select stance v2",
                "Idle",
                "Clip Sukuna holds in character select, named as it is in his animation " +
                "set. 'Idle' is the stance he uses in a run and is what anything the set " +
                "does not hold falls back to. The separately downloaded Warrior Idle this " +
                "used to offer is no longer in the set.");
            // The default is one of the rig's own clips. The description lists others in the same
            // "model|" form as alternatives.
            AirborneClip = config.Bind(
                "00 - Controls",
                "Gojo airborne animation",
                "model|Spell4_Dash_model",
                "Clip played while Gojo is jumping or flying. The bundle's two Mixamo " +
                "imports, 'Falling Idle' and 'Jumping UP', are the only clips in it that " +
                "are not authored for this rig, and their baked root orientation turns the " +
                "model to face backwards. Alternatives worth trying: " +
                "model|Spell4_Base_model, model|Spell4_CC_Immune_model, model|Spell1_B_model, " +
                "model|Spell2_Strong_model, model|IdleReady_model.");

            // Off by default, the same value DrawBasicAttackEffects reports before this entry
            // exists.
            BasicAttackEffects = config.Bind(
                "08 - Models",
                "Gojo and Yuji basic attack effects",
                false,
                "Draws the impact effects on Gojo's and Yuji's primary and secondary " +
                "attacks. Off (the default) leaves those attacks with their sound, camera " +
                "knock and hit stop but nothing drawn, so the character stays visible while " +
                "attacking. Black Flash is unaffected and always draws in full. Sukuna and " +
                "Mahoraga are not covered by this setting.");

            // The odd default is kept as written. Per the description, lowering it moves the
            // diamond further left towards the health bar.
            StanceButtonAcross = config.Bind(
                "11 - Interface",
                "Stance button across v3",
                -317.8402f,
                "How far left of the skill bar's right-hand edge the stance diamond sits, in " +
                "interface units at 1080p. The default puts it just off the left end of the " +
                "cursed energy bar, clear of the bar's caption. More negative moves it " +
                "further left, towards the health bar.");
            // Per the description, values below roughly 50 push the key and mode name hanging
            // beneath the diamond off the bottom of the screen.
            StanceButtonUp = config.Bind(
                "11 - Interface",
                "Stance button up v2",
                179f,
                "How far above the bottom of the skill bar the stance diamond sits, in " +
                "interface units at 1080p. The default is level with the middle of this " +
                "mod's own skill icons. The key and the mode name hang below it and need " +
                "roughly fifty of these to stay on screen, so lower than that trims them off " +
                "the bottom.");
            GuideAutoOpen = config.Bind(
                "11 - Interface",
                "Guide opens by itself",
                true,
                "Whether the guide opens on its own the first time you play a character, " +
                "and walks through what their keys do. Off leaves it to the guide key. What " +
                "has been read is kept either way.");
            // Described as read live, so the bar's moving parts stop or start without a restart.
            EnergyBarEffects = config.Bind(
                "11 - Interface",
                "Energy bar effects v1",
                true,
                "Whether the cursed energy bar draws its moving parts: the amber trail a " +
                "spend leaves behind, the pale flash when a hit or a kill pays, and the marks " +
                "that flare when a technique comes into reach or a press is refused. Off " +
                "leaves the bar, the marks and the numbers where they are and simply stops " +
                "them moving; the running spend total beside the bar still counts. Read " +
                "live, so it takes effect without a restart.");


            // Red and Blue share a 5-second default cooldown, set separately so they can be tuned
            // apart.
            RedDamage = config.Bind("01 - Red", "Damage coefficient v4", 9f,
                "Damage as a multiplier of Gojo's damage stat.");
            RedCooldown = config.Bind("01 - Red", "Cooldown v5", 5f,
                "Cooldown in seconds.");
            // Red's and Blue's control speeds only scale the distance each mouse-wheel step moves
            // the sphere.
            RedControlSpeed = config.Bind("01 - Red", "Controlled sphere speed", 42f,
                "Legacy control value used to scale Red's distance per mouse-wheel step.");

            // A per-tick multiplier with a 0.3-second tick. At the default 0.38 that is about 1.27
            // times the damage stat each second.
            BlueDamagePerTick = config.Bind("02 - Blue", "Damage per tick v2", 0.38f,
                "Damage per 0.3 second tick as a multiplier of Gojo's damage stat.");
            BlueCooldown = config.Bind("02 - Blue", "Cooldown v5", 5f,
                "Cooldown in seconds.");
            BlueControlSpeed = config.Bind("02 - Blue", "Controlled sphere speed", 32f,
                "Legacy control value used to scale Blue's distance per mouse-wheel step.");

            // The minimum-charge damage. PurpleChargedDamageMultiplier scales it up as the charge
            // fills.
            PurpleDamage = config.Bind("04 - Hollow Purple", "Damage coefficient v8", 33.75f,
                "Minimum-charge sphere damage as a multiplier of Gojo's damage stat.");
            PurpleChargedDamageMultiplier = config.Bind(
                "04 - Hollow Purple", "Fully charged damage multiplier", 2f,
                "Additional multiplier reached when Hollow Purple is held to the end of its "
                + "charge.");
            PurpleCooldown = config.Bind("04 - Hollow Purple", "Cooldown v3", 30f,
                "Cooldown in seconds.");

            // Damage per second is the same at every step while cleaves go from five to fifteen a
            // second, per the description. A cleave at the top step therefore carries a third of a
            // first-step cleave's damage.
            ShrineCadenceCeiling = config.Bind(
                "05 - Domain Expansion",
                "Shrine cadence ceiling v1",
                5,
                "Highest of Malevolent Shrine's six cadence steps, which it climbs as its " +
                "shrine darkens. The domain deals the same damage a second at every step " +
                "(five cleaves a second at the first, fifteen at the last), so this changes " +
                "only how finely the domain is taken apart and what it costs to draw. Set " +
                "to 0 to pin every domain at five a second, which is the cheapest. It " +
                "governs the inherited room Yuji opens as well, which is the same shrine in " +
                "a lesser house.");
            // The 0.25 to 1 span exists only in the description; Bind is given no range. Whatever
            // reads this entry must keep the value inside that span itself.
            ShrineCutDensity = config.Bind(
                "05 - Domain Expansion",
                "Shrine cut density v1",
                1.0f,
                "How much of Malevolent Shrine's drawing allowance to spend, as a " +
                "multiplier between 0.25 and 1. Lower it if the frame rate dips in a crowd: " +
                "it thins both the cuts drawn on what the domain catches and the rain of " +
                "cuts in the air, and it changes nothing about the damage or how often the " +
                "domain cleaves. It governs the inherited room Yuji opens as well, which is " +
                "the same shrine in a lesser house.");

            // Barrier per second and barrier cap are both shares of full combined health, so
            // barrier scales with the survivor's health.
            BarrierPerSecond = config.Bind("06 - Six Eyes", "Barrier per second", 0.03f,
                "Fraction of full combined health restored as barrier each second.");
            BarrierCap = config.Bind("06 - Six Eyes", "Barrier cap", 0.25f,
                "Maximum barrier as a fraction of full combined health.");

            // At 0, spending adds no strain, and only the cursed energy pool limits spending.
            StrainGain = config.Bind(
                "12 - Cursed energy", "Strain per bar spent", 1f,
                "How much strain spending a full bar's worth of cursed energy adds. Strain " +
                "multiplies every flat price by one plus itself (a price that is a share " +
                "of the bar is never raised), so at 1 a burst that empties the bar leaves " +
                "the next flat-priced technique costing roughly double. 0 turns strain off " +
                "and leaves only the pool as a limit.");
            // Under the descriptions' model with StrainGain at 1, spending 0.55 of a bar a second
            // leaves strain flat. Spending 0.8 a second raises it by about 0.25 a second, reaching
            // the 1.25 cap from zero in roughly five seconds.
            StrainDecay = config.Bind(
                "12 - Cursed energy", "Strain decay per second", 0.55f,
                "How fast strain falls, in bars a second; it falls all the time, spending " +
                "or not. This is what decides the sustainable tempo: strain climbs only " +
                "while more than 0.55 of a bar a second is being spent, which at the cap " +
                "below is about a quarter of a bar a second at listed prices. Higher " +
                "forgives faster.");
            // Described as read live, so setting it to 0 clears strain already carried in a run in
            // progress.
            StrainCap = config.Bind(
                "12 - Cursed energy", "Strain cap", 1.25f,
                "The most strain can add, so 1.25 means nothing ever costs more than " +
                "2.25 times its listed price however hard the technique is leaned on. Set " +
                "to 0 to switch strain off entirely; the setting is read live, so a run " +
                "already in progress drops whatever strain it was carrying.");

            // At 0, kills pay no cursed energy at all, whatever the refill is set to.
            KillIncomeBurst = config.Bind(
                "12 - Cursed energy", "Kill energy ceiling", 30f,
                "The most cursed energy that killing can pay out at once, before it has to " +
                "wait for the refill below. A single fight never reaches it; wiping a room " +
                "in one technique does, on about the third body. 0 stops kills paying " +
                "energy at all, and raising both this and the refill loosens the limit " +
                "towards the uncapped payout this replaced.");
            // Both kill-income values are amounts of energy, not shares of the bar, so they keep
            // their proportion to payouts at every character level.
            KillIncomePerSecond = config.Bind(
                "12 - Cursed energy", "Kill energy refill per second", 12f,
                "How fast the ceiling above comes back, in energy a second. This is what a " +
                "sustained massacre is really worth: once the ceiling is spent, killing " +
                "pays this and no more however many die. Both figures are amounts rather " +
                "than shares of the bar, so they keep their proportion to the payouts at " +
                "every character level.");

            // Off by default. The console command jujutsu_log shows what the rate limiting folded
            // away, without turning this on.
            DiagnosticLogging = config.Bind(
                "13 - Diagnostics",
                "Diagnostic logging",
                false,
                "Prints every line the mod produces, including the repeats and the " +
                "per-frame traces. Off (the default) says each distinct line once and rate " +
                "limits the rest, which took an ordinary session from 4050 lines to a few " +
                "hundred. Turn it on before reproducing a bug, and use the console command " +
                "jujutsu_log to see what was being folded away.");
        }
    }
}
