/*
 * Loads the QuestHeim BepInEx plugin and holds the built-in tables that quest notices are drawn
 * from. Awake binds the settings, most of them shared through ServerSettings and two kept local,
 * and wires setting-change handlers. It then registers custom quest text for syncing, loads the
 * boards, applies the Harmony patches and registers prefabs. Update drives the per-frame work of
 * the other parts, and OnDestroy takes down what Awake set up. ContractData joins its fixed pools
 * of tasks, pay items and bonus items with whatever Discovery has found, and Entry, PayEntry and
 * BonusEntry are the records in those pools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LandeNo.Shared;

namespace QuestHeim
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is also the Harmony instance id and the key handed to ServerSettings, so changing
        /// it changes all three.
        /// </summary>
        public const string Guid = "quaririx.questheim";
        public const string Name = "QuestHeim";
        public const string Version = "0.0.1";

        /// <summary>
        /// Instance, Synced and the Harmony field are only set once Awake has run, and Instance and
        /// Synced are cleared again in OnDestroy. This is why Update and OnDestroy reach Synced
        /// through "?.".
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static ServerSettings Synced;

        /// <summary>
        /// Every entry here except Illustrated and NoticeHeading is bound through Synced rather
        /// than Config.
        /// </summary>
        internal static ConfigEntry<string> BoardCost;
        internal static ConfigEntry<string> BoardStation;
        internal static ConfigEntry<int> MaxNotices;
        internal static ConfigEntry<int> FirstDawnLeast;
        internal static ConfigEntry<int> FirstDawnMost;
        internal static ConfigEntry<string> MoreChances;
        internal static ConfigEntry<float> BoardSpacing;
        internal static ConfigEntry<int> MaxActiveQuests;
        internal static ConfigEntry<NoticeRemoval> RemoveNotice;
        internal static ConfigEntry<BossProgression> Progression;
        internal static ConfigEntry<float> NewestLandShare;
        internal static ConfigEntry<int> RewardPercent;
        internal static ConfigEntry<float> IdolChance;
        internal static ConfigEntry<float> UsefulChance;
        internal static ConfigEntry<float> ValuableChance;
        internal static ConfigEntry<float> RareChance;
        internal static ConfigEntry<bool> Illustrated;
        internal static ConfigEntry<Heading> NoticeHeading;

        /// <summary>
        /// Stays null if Awake stops before the patching step, and OnDestroy then skips unpatching.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            // Set first, so they are in place for every later step of Awake.
            Instance = this;
            Log = Logger;
            Shared.Translations.Load(this);
            Synced = new ServerSettings(Guid, Config, Logger);

            // With saving off, the binds below and the cost migration don't each rewrite the
            // config file. It is switched back on and the file is written once after the last
            // bind.
            Config.SaveOnConfigSet = false;

            // Each cost entry is three colon-separated parts, and entries are comma-separated. The
            // migration below rewrites only an exact match of the old two-part default, so a value
            // the user edited is left alone.
            BoardCost = Synced.Bind("1 - Building", "Cost",
                "Wood:20:false, Resin:4:false, LeatherScraps:2:false", Costs.Help);

            // move the previous default over to the current one
            if (BoardCost.Value == "Wood:20, Resin:4, LeatherScraps:2")
                BoardCost.Value = "Wood:20:false, Resin:4:false, LeatherScraps:2:false";

            BoardStation = Synced.Bind("1 - Building", "Station", "piece_workbench", Costs.StationHelp);

            // The range keeps the setting between 1 and Board.Slots, so the board can never be
            // asked to show more notices than it has places for.
            MaxNotices = Synced.Bind("2 - Notices", "Most notices on a board", 6,
                "The most notices a board shows at once (it has places for " + Board.Slots + ").",
                new AcceptableValueRange<int>(1, Board.Slots));

            // Both first-dawn bounds are clamped to 1..Board.Slots on their own. The help text
            // says the board's maximum still caps them.
            FirstDawnLeast = Synced.Bind("2 - Notices", "First dawn: fewest notices", 4,
                "A new board starts bare and gets its first notices at the next dawn: at least this many.",
                new AcceptableValueRange<int>(1, Board.Slots));
            FirstDawnMost = Synced.Bind("2 - Notices", "First dawn: most notices", 6,
                "...and at most this many (never more than the board's most).",
                new AcceptableValueRange<int>(1, Board.Slots));
            // Free text, not a ranged value, so it is read as a list of percentages somewhere
            // else. As the help text chains them, a third notice needs both the 75% and the 55%
            // roll, which is 0.75 × 0.55 ≈ 41% of dawns.
            MoreChances = Synced.Bind("2 - Notices", "More notices at dawn", "75, 55, 40, 20",
                "Each later dawn the board refreshes its notices and grows by one if it has room, then each more "
                + "with these chances (percent) in turn: a second, a third if there was a second, and so on. The defaults "
                + "give one 25%, two 35%, three 25%, four 12%, five 3% of dawns.");

            // Measured in metres and clamped to 0..200.
            BoardSpacing = Synced.Bind("1 - Building", "Least distance between boards", 50f,
                "A QuestHeim board can't be built closer than this (metres) to another one.",
                new AcceptableValueRange<float>(0f, 200f));

            // By the rule in the help text, each older land gets the chosen share of what remains.
            // At 50 that is 50%, 25%, 12.5% and so on, while at 100 every notice goes to the
            // newest land.
            NewestLandShare = Synced.Bind("2 - Notices", "Newest land share", 50f,
                "Notices are for any land opened so far (each boss beaten opens the next): this share "
                + "(percent) is for the newest, the same share of the rest for the one before it, and so on (50: "
                + "newest 50%, one before 25%, two before 12.5%...). Higher keeps notices near the frontier; lower "
                + "spreads them over the whole world.",
                new AcceptableValueRange<float>(1f, 100f));
            // Chooses whose boss keys decide which lands are open: the world's or each
            // character's.
            Progression = Synced.Bind("2 - Notices", "Boss Progression", BossProgression.PerPlayer,
                "Global uses the world's boss keys. PerPlayer uses each character's own boss keys.");
            // Chooses whether taking a notice removes it for the whole board or only for the one
            // character.
            RemoveNotice = Synced.Bind("2 - Notices", "Notice Removal", NoticeRemoval.PerPlayer,
                "PerPlayer removes the notice only for the character who takes it. Everyone removes it from the shared board.");
            // The lower bound of 0 is allowed on purpose, because 0 means no limit rather than
            // none allowed.
            MaxActiveQuests = Synced.Bind("2 - Notices", "Max Active Quests", 2,
                "Maximum accepted quests per character. A stored notice still counts. "
                + "0 means unlimited.", new AcceptableValueRange<int>(0, int.MaxValue));

            // Clamped to 10..500. The help text says it applies to new notices only, while posted
            // ones keep the pay they were written with.
            RewardPercent = Synced.Bind("3 - Rewards", "Reward percent", 100,
                "Pay as a percentage of the standard rate (50 = half, 200 = double). "
                + "Notices already posted keep their pay.", new AcceptableValueRange<int>(10, 500));
            // The four chance settings are separate percentages, each clamped to 0..100. A notice
            // can therefore roll more than one bonus.
            IdolChance = Synced.Bind("3 - Rewards", "Idol chance", 3f,
                "The chance (percent) that a notice also pays one of the Forge of Potential's idols, of any "
                + "land opened so far (each as likely).", new AcceptableValueRange<float>(0f, 100f));

            UsefulChance = Synced.Bind("3 - Rewards", "Useful bonus chance", 20f,
                "The chance (percent) that a notice also pays something useful of its stage on top: a mead or an "
                + "oil, arrows or bolts, or a refined good (Eitr, linen thread, nails). Worth about half the reward.",
                new AcceptableValueRange<float>(0f, 100f));
            ValuableChance = Synced.Bind("3 - Rewards", "Valuable bonus chance", 10f,
                "The chance (percent) that a notice also pays a valuable on top (amber, amber pearls, rubies, "
                + "silver necklaces, other mods' too).", new AcceptableValueRange<float>(0f, 100f));
            RareChance = Synced.Bind("3 - Rewards", "Rare find chance", 5f,
                "The chance (percent) that a notice also pays a rare find of its stage on top: a boss's "
                + "summoning item or something hard to come by (Ancient Seeds, Dragon Tears, Thunderstones, Sealbreaker "
                + "fragments, Bell fragments...).", new AcceptableValueRange<float>(0f, 100f));

            // this client's own settings: how notices are drawn
            Illustrated = Config.Bind("5 - Your notices", "Illustrated notices", true,
                "Notices show a sketch of what they want (a creature's trophy, the item), inked in their kind's colour, "
                + "with the count as tally marks. Off: a plain exclamation mark in the kind's colour instead. Only how "
                + "they look to you.");
            // Bound through Config rather than Synced, like Illustrated, and it only matters when
            // illustrated notices are on.
            NoticeHeading = Config.Bind("5 - Your notices", "Heading", Heading.Runes,
                "With illustrated notices, what's written across the top: Runes (each kind its own word in the Elder "
                + "Futhark: BOUNTY, NEEDED, PROOF, SUPPLY), Bounty (\"BOUNTY\" in letters, on bounties only), or None.");

            Config.SaveOnConfigSet = true;
            Config.Save();

            // The handlers are attached only after every bind, migration and save above, so none
            // of those assignments triggers a rebuild or redraw while Awake is still running.
            BoardCost.SettingChanged += (s, e) => Board.ApplyConstructionSettings();
            BoardStation.SettingChanged += (s, e) => Board.ApplyConstructionSettings();
            Illustrated.SettingChanged += (s, e) => NoticeBoard.RedrawAll();
            NoticeHeading.SettingChanged += (s, e) => NoticeBoard.RedrawAll();

            // Started before its text is registered with Synced below.
            CustomQuests.Start();
            // Registers the custom quest text under CustomQuests.SyncKey. CustomQuests.OwnText
            // supplies this side's text and CustomQuests.Use takes the text that is received.
            Synced.AddText(CustomQuests.SyncKey, CustomQuests.OwnText, CustomQuests.Use);

            // Boards load before Harmony patches are applied, and prefabs are registered after
            // patching. Both registrations pass the current ZNetScene and ObjectDB instances,
            // which can still be null at this point, as the check below shows.
            Board.Load();
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Board.Register(ZNetScene.instance);
            NoticeItem.Register(ZNetScene.instance, ObjectDB.instance);
            // Only runs when a scene already exists. The lookup maps the notice item's prefab name
            // to its prefab and returns null for any other name.
            if (ZNetScene.instance != null)
                ItemReload.Repoint(name => name == NoticeItem.PrefabName ? NoticeItem.Prefab : null);
        }

        /// <summary>
        /// Called every frame. Synced is null-guarded because it is null before Awake and after
        /// OnDestroy.
        /// </summary>
        private void Update()
        {
            Synced?.Update();
            CustomQuests.Update();
            Commands.Update();
            Kills.Update();
        }

        /// <summary>
        /// Removes only the patches made under this plugin's id, then stops or unregisters each
        /// part. Instance and Synced are cleared last, while Log keeps its value.
        /// </summary>
        private void OnDestroy()
        {
            _harmony?.UnpatchAll(_harmony.Id);
            CustomQuests.Stop();
            Commands.Unregister();
            Kills.Unregister();
            Board.Unload();
            Paper.Forget();
            NoticeItem.Forget();
            Synced?.Dispose();
            Shared.Translations.Unload();
            Instance = null;
            Synced = null;
        }
    }

    /// <summary>
    /// One possible task. Tier is the stage, Count how many are asked for, and Value the worth of a
    /// single one. For example, Gather(0, "Wood", 40, 0.5f) asks for 40 wood worth 0.5 each, which
    /// is 20 in all.
    /// </summary>
    internal sealed class Entry
    {
        public Kind Kind;
        public int Tier;
        public string Prefab;
        public int Count;
        public float Value;

        public Entry(Kind kind, int tier, string prefab, int count, float value)
        {
            Kind = kind;
            Tier = tier;
            Prefab = prefab;
            Count = count;
            Value = value;
        }
    }

    /// <summary>
    /// A bonus item tagged with a group name. The built-in ones use "Rare" and "Refined".
    /// </summary>
    internal sealed class BonusEntry
    {
        public string Group;
        public int Tier;
        public string Prefab;
        public float Value;
        public BonusEntry(string group, int tier, string prefab, float value)
        {
            Group = group;
            Tier = tier;
            Prefab = prefab;
            Value = value;
        }
    }

    /// <summary>
    /// An item that can be paid as a reward at a tier, with the worth of one unit.
    /// </summary>
    internal sealed class PayEntry
    {
        public int Tier;
        public string Prefab;
        public float Value;
        public PayEntry(int tier, string prefab, float value)
        {
            Tier = tier;
            Prefab = prefab;
            Value = value;
        }
    }

    internal static class ContractData
    {
        /// <summary>
        /// Discovery.Ensure runs before the concatenation. Concat is deferred, so both lists are
        /// read when the result is enumerated, not when this returns.
        /// </summary>
        public static IEnumerable<Entry> AllEntries()
        {
            Discovery.Ensure();
            return Entries.Concat(Discovery.Found);
        }

        /// <summary>
        /// Pay items work the same way: the built-in list comes first, followed by
        /// Discovery.FoundPay, and both are read when the result is enumerated.
        /// </summary>
        public static IEnumerable<PayEntry> AllPay()
        {
            Discovery.Ensure();
            return Pay.Concat(Discovery.FoundPay);
        }

        // The built-in pools: tiers are the stages, values the worth of one of each.
        public static readonly List<Entry> Entries = new List<Entry>(Defaults());

        /// <summary>
        /// Each pool is filled once from its Default method. The field references are readonly, but
        /// the lists themselves can still be added to.
        /// </summary>
        public static readonly List<PayEntry> Pay = new List<PayEntry>(DefaultPay());

        /// <summary>
        /// The pools are separate, so one prefab can sit in several of them. SurtlingCore, for
        /// instance, is both a tier-1 gather task and a tier-1 rare bonus, and BlackMarble and
        /// Carapace are both tier-5 gather tasks and pay.
        /// </summary>
        public static readonly List<BonusEntry> Bonus = new List<BonusEntry>(DefaultBonus());

        /// <summary>
        /// Maps each valuable to a tier. The ancient coin and gemstones are placed at 7, a tier
        /// that no built-in task or pay entry uses, since those run from 0 to 6.
        /// </summary>
        public static readonly Dictionary<string, int> ValuableTiers = new Dictionary<string, int>
        {
            { "Amber", 0 }, { "AmberPearl", 0 },
            { "Ruby", 1 },
            { "SilverNecklace", 2 },
            { "AncientCoin", 7 }, { "AncientGemstoneGreen", 7 }, { "AncientGemstoneOrange", 7 },
            { "AncientGemstonePurple", 7 }, { "AncientGemstoneBlack", 7 }
        };

        /// <summary>
        /// Stages 0 through 6, each with kill, trophy, gather and provisions tasks. The oil entries
        /// at the end add provisions spread over tiers 1 to 6.
        /// </summary>
        private static IEnumerable<Entry> Defaults()
        {
            return new[]
            {
                Kill(0, "Boar", 6, 3f), Kill(0, "Deer", 5, 3f), Kill(0, "Neck", 6, 2f), Kill(0, "Greyling", 8, 2f),
                Trophy(0, "TrophyBoar", 3, 10f), Trophy(0, "TrophyDeer", 3, 8f), Trophy(0, "TrophyNeck", 3, 8f),
                Gather(0, "Wood", 40, 0.5f), Gather(0, "Stone", 30, 0.5f), Gather(0, "Flint", 15, 1f), Gather(0, "Resin", 15, 1f),
                Gather(0, "LeatherScraps", 15, 1f), Gather(0, "DeerHide", 8, 2f), Gather(0, "Raspberry", 20, 0.5f),
                Gather(0, "Mushroom", 15, 1f), Gather(0, "Feathers", 10, 1f), Gather(0, "Honey", 6, 2f),
                Provisions(0, "CookedMeat", 8, 3f), Provisions(0, "CookedDeerMeat", 6, 3f), Provisions(0, "NeckTailGrilled", 8, 2f),

                Kill(1, "Greydwarf", 8, 3f), Kill(1, "Greydwarf_Elite", 3, 10f), Kill(1, "Greydwarf_Shaman", 3, 8f),
                Kill(1, "Skeleton", 6, 4f), Kill(1, "Troll", 1, 40f),
                Trophy(1, "TrophyGreydwarf", 5, 8f), Trophy(1, "TrophyGreydwarfBrute", 2, 25f), Trophy(1, "TrophyGreydwarfShaman", 2, 25f),
                Trophy(1, "TrophySkeleton", 3, 20f), Trophy(1, "TrophyFrostTroll", 1, 60f),
                Gather(1, "CopperOre", 15, 5f), Gather(1, "TinOre", 15, 5f), Gather(1, "GreydwarfEye", 15, 1f),
                Gather(1, "BoneFragments", 15, 1f), Gather(1, "Thistle", 10, 2f), Gather(1, "Blueberries", 20, 1f),
                Gather(1, "SurtlingCore", 4, 8f), Gather(1, "RoundLog", 20, 2f), Gather(1, "TrollHide", 4, 8f),
                Provisions(1, "QueensJam", 6, 6f), Provisions(1, "DeerStew", 5, 8f), Provisions(1, "CarrotSoup", 5, 6f),
                Provisions(1, "MinceMeatSauce", 5, 8f), Provisions(1, "BoarJerky", 6, 6f), Provisions(1, "MeadHealthMinor", 4, 10f),
                Provisions(1, "MeadStaminaMinor", 4, 10f), Provisions(1, "MeadTasty", 4, 8f),

                Kill(2, "Draugr", 6, 8f), Kill(2, "Draugr_Elite", 3, 20f), Kill(2, "Blob", 6, 6f), Kill(2, "Leech", 5, 6f),
                Kill(2, "Surtling", 5, 8f), Kill(2, "Wraith", 2, 25f), Kill(2, "Abomination", 1, 60f),
                Trophy(2, "TrophyDraugr", 3, 30f), Trophy(2, "TrophyDraugrElite", 2, 40f), Trophy(2, "TrophyBlob", 3, 20f),
                Trophy(2, "TrophyLeech", 3, 20f), Trophy(2, "TrophySurtling", 3, 20f), Trophy(2, "TrophyWraith", 1, 60f),
                Trophy(2, "TrophyAbomination", 1, 100f),
                Gather(2, "IronScrap", 20, 14f), Gather(2, "Guck", 10, 3f), Gather(2, "Ooze", 10, 2f), Gather(2, "WitheredBone", 4, 10f),
                Gather(2, "Bloodbag", 10, 3f), Gather(2, "Entrails", 10, 2f), Gather(2, "ElderBark", 20, 2f),
                Gather(2, "FineWood", 20, 1.5f), Gather(2, "Chain", 2, 15f),
                Provisions(2, "Sausages", 6, 8f), Provisions(2, "TurnipStew", 5, 8f), Provisions(2, "BlackSoup", 5, 8f),
                Provisions(2, "ShocklateSmoothie", 4, 10f), Provisions(2, "MeadPoisonResist", 4, 15f),
                Provisions(2, "MeadHealthMedium", 4, 15f), Provisions(2, "MeadStaminaMedium", 4, 15f),

                Kill(3, "Wolf", 5, 12f), Kill(3, "Hatchling", 4, 15f), Kill(3, "Fenring", 2, 30f), Kill(3, "StoneGolem", 1, 80f),
                Kill(3, "Ulv", 3, 20f), Kill(3, "Bat", 6, 5f),
                Trophy(3, "TrophyWolf", 3, 30f), Trophy(3, "TrophyHatchling", 3, 30f), Trophy(3, "TrophyFenring", 2, 60f),
                Trophy(3, "TrophySGolem", 1, 120f), Trophy(3, "TrophyUlv", 2, 50f),
                Gather(3, "SilverOre", 20, 18f), Gather(3, "Obsidian", 20, 3f), Gather(3, "WolfPelt", 8, 5f),
                Gather(3, "FreezeGland", 8, 5f), Gather(3, "Crystal", 8, 6f), Gather(3, "WolfFang", 8, 4f),
                Provisions(3, "OnionSoup", 5, 12f), Provisions(3, "Eyescream", 5, 12f), Provisions(3, "CookedWolfMeat", 8, 6f),
                Provisions(3, "WolfMeatSkewer", 5, 12f), Provisions(3, "WolfJerky", 6, 10f), Provisions(3, "MeadFrostResist", 4, 20f),

                Kill(4, "Goblin", 6, 15f), Kill(4, "GoblinBrute", 2, 50f), Kill(4, "GoblinShaman", 2, 30f),
                Kill(4, "Deathsquito", 4, 15f), Kill(4, "Lox", 2, 40f), Kill(4, "BlobTar", 4, 15f),
                Trophy(4, "TrophyGoblin", 3, 40f), Trophy(4, "TrophyGoblinBrute", 1, 80f), Trophy(4, "TrophyGoblinShaman", 1, 60f),
                Trophy(4, "TrophyDeathsquito", 3, 40f), Trophy(4, "TrophyLox", 2, 60f), Trophy(4, "TrophyGrowth", 2, 40f),
                Gather(4, "BlackMetalScrap", 20, 22f), Gather(4, "Barley", 30, 2f), Gather(4, "Flax", 30, 2f),
                Gather(4, "Needle", 15, 4f), Gather(4, "LoxPelt", 6, 10f), Gather(4, "Tar", 15, 4f), Gather(4, "Cloudberry", 20, 2f),
                Provisions(4, "Bread", 5, 15f), Provisions(4, "LoxPie", 4, 25f), Provisions(4, "BloodPudding", 5, 15f),
                Provisions(4, "FishWraps", 5, 20f), Provisions(4, "CookedLoxMeat", 8, 10f), Provisions(4, "BarleyWine", 4, 25f),

                Kill(5, "Seeker", 6, 25f), Kill(5, "SeekerBrute", 1, 100f), Kill(5, "Tick", 6, 10f), Kill(5, "Gjall", 1, 120f),
                Kill(5, "Hare", 6, 8f),
                Trophy(5, "TrophySeeker", 3, 50f), Trophy(5, "TrophySeekerBrute", 1, 150f), Trophy(5, "TrophyTick", 3, 30f),
                Trophy(5, "TrophyGjall", 1, 200f), Trophy(5, "TrophyHare", 3, 25f),
                Gather(5, "Softtissue", 20, 6f), Gather(5, "Carapace", 20, 8f), Gather(5, "YggdrasilWood", 30, 3f),
                Gather(5, "BlackMarble", 20, 3f), Gather(5, "Sap", 15, 4f), Gather(5, "MushroomMagecap", 10, 4f),
                Gather(5, "MushroomJotunPuffs", 10, 4f), Gather(5, "RoyalJelly", 10, 4f),
                Provisions(5, "MisthareSupreme", 4, 30f), Provisions(5, "Salad", 5, 20f), Provisions(5, "MushroomOmelette", 5, 20f),
                Provisions(5, "MeatPlatter", 4, 30f), Provisions(5, "HoneyGlazedChicken", 4, 30f), Provisions(5, "CookedHareMeat", 8, 10f),
                Provisions(5, "MeadEitrMinor", 4, 30f), Provisions(5, "MeadStaminaLingering", 4, 30f),
                Provisions(5, "MeadHealthLingering", 4, 30f),

                Kill(6, "Charred_Melee", 6, 30f), Kill(6, "Charred_Archer", 4, 30f), Kill(6, "Charred_Mage", 2, 50f),
                Kill(6, "Asksvin", 4, 30f), Kill(6, "Morgen", 1, 150f), Kill(6, "Volture", 4, 25f),
                Kill(6, "FallenValkyrie", 1, 150f), Kill(6, "BlobLava", 4, 20f),
                Trophy(6, "TrophyCharredMelee", 3, 60f), Trophy(6, "TrophyCharredArcher", 2, 60f), Trophy(6, "TrophyCharredMage", 2, 80f),
                Trophy(6, "TrophyAsksvin", 3, 50f), Trophy(6, "TrophyMorgen", 1, 250f), Trophy(6, "TrophyVolture", 3, 50f),
                Trophy(6, "TrophyFallenValkyrie", 1, 250f),
                Gather(6, "FlametalOreNew", 20, 30f), Gather(6, "CharcoalResin", 20, 4f), Gather(6, "Blackwood", 30, 3f),
                Gather(6, "AskHide", 6, 10f), Gather(6, "CelestialFeather", 3, 25f), Gather(6, "Grausten", 30, 1f),
                Provisions(6, "ScorchingMedley", 4, 35f), Provisions(6, "PiquantPie", 4, 35f), Provisions(6, "SizzlingBerryBroth", 4, 35f),
                Provisions(6, "MashedMeat", 4, 35f), Provisions(6, "CookedVoltureMeat", 8, 12f), Provisions(6, "CookedAsksvinMeat", 8, 12f),

                // another mod's weapon oils
                Provisions(1, "nick_oil_ember", 3, 8f), Provisions(1, "nick_oil_keen", 3, 8f),
                Provisions(1, "nick_oil_trollfat", 3, 10f), Provisions(1, "nick_oil_barkhide", 3, 10f),
                Provisions(2, "nick_oil_venom", 3, 14f), Provisions(2, "nick_oil_leech", 3, 14f),
                Provisions(3, "nick_oil_rime", 3, 18f),
                Provisions(4, "nick_oil_storm", 3, 24f), Provisions(4, "nick_oil_loxfat", 3, 24f),
                Provisions(5, "nick_oil_wisp", 3, 32f), Provisions(5, "nick_oil_royal", 3, 32f),
                Provisions(6, "nick_oil_cinder", 3, 40f)
            };
        }

        /// <summary>
        /// Each tier from 0 to 6 has at least one pay item. Higher tiers are mostly worth more per
        /// unit, but tier 5 pays marble at 3 and carapace at 8.
        /// </summary>
        private static IEnumerable<PayEntry> DefaultPay()
        {
            return new[]
            {
                new PayEntry(0, "Resin", 1f), new PayEntry(0, "Flint", 1f), new PayEntry(0, "LeatherScraps", 1f),
                new PayEntry(0, "DeerHide", 2f),
                new PayEntry(1, "Copper", 5f), new PayEntry(1, "Tin", 5f), new PayEntry(1, "Bronze", 12f),
                new PayEntry(2, "Iron", 14f),
                new PayEntry(3, "Silver", 18f),
                new PayEntry(4, "BlackMetal", 22f),
                new PayEntry(5, "BlackMarble", 3f), new PayEntry(5, "Carapace", 8f),
                new PayEntry(6, "FlametalNew", 30f)
            };
        }

        /// <summary>
        /// No bonus entry has tier 0. Rare entries carry the larger values, up to 150 for
        /// BellFragment.
        /// </summary>
        private static IEnumerable<BonusEntry> DefaultBonus()
        {
            return new[]
            {
                Rare(1, "AncientSeed", 40f), Rare(1, "SurtlingCore", 15f),
                Rare(2, "WitheredBone", 40f), Rare(2, "Chain", 25f),
                Rare(3, "DragonTear", 80f),
                Rare(4, "GoblinTotem", 80f), Rare(4, "YmirRemains", 60f), Rare(4, "Thunderstone", 60f),
                Rare(5, "DvergrKeyFragment", 100f), Rare(5, "BlackCore", 80f),
                Rare(6, "BellFragment", 150f), Rare(6, "MoltenCore", 80f),
                Refined(1, "BronzeNails", 1.2f), Refined(2, "IronNails", 1.4f), Refined(4, "LinenThread", 3f),
                Refined(5, "Eitr", 25f)
            };
        }

        /// <summary>
        /// The arguments are, in order, tier, prefab, count and value per unit.
        /// </summary>
        internal static Entry Kill(int t, string p, int n, float v) => new Entry(Kind.Kill, t, p, n, v);
        internal static Entry Trophy(int t, string p, int n, float v) => new Entry(Kind.Trophy, t, p, n, v);
        internal static Entry Gather(int t, string p, int n, float v) => new Entry(Kind.Gather, t, p, n, v);
        internal static Entry Provisions(int t, string p, int n, float v) => new Entry(Kind.Provisions, t, p, n, v);

        /// <summary>
        /// Only the group string differs between these two helpers, and neither takes a count.
        /// </summary>
        internal static BonusEntry Rare(int t, string p, float v) => new BonusEntry("Rare", t, p, v);
        internal static BonusEntry Refined(int t, string p, float v) => new BonusEntry("Refined", t, p, v);
    }
}
