/*
 * Builds extra contract entries for the current world (creature kills, trophies, gathered drops
 * and food) and extra reward lists (smelting outputs, ammo and valuables) from the live game data,
 * and prices each one against the curated lists in ContractData. Ensure allows a single Run per
 * ZNetScene instance, and Forget clears that mark so the next call rebuilds. Run works in stages
 * that share one `known` table of tier and value per item. Spawn lists give creature tiers, health
 * times the curated value per health gives kill prices, and drops and vegetation give item tiers.
 * Smelting links and curated gather medians then price those items, and Maker prices recipe,
 * cooking and fermenting outputs recursively from the table. Skipped reads CreatureTiers to
 * explain each creature that no kill entry covers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace QuestHeim;

/// <summary>
/// Finds this world's creatures and items that notices can ask for beyond the curated lists.
///
/// Creatures: everything the world's spawn lists spawn on their own. That means enabled, not behind
/// an event, and in no more than 5 lands. Each gets the lowest tier of its lands and required boss
/// key, and is priced from the curated creatures' value per health. Their trophies come with them.
///
/// Items: drops of those creatures with at least a quarter chance, and drops of the world's
/// vegetation (plant harvests, rock, tree and log loot), when they are plain gatherable materials
/// or food. They are priced from curated entries or across smelting conversions. Food is included
/// when a recipe, cooking station or fermenter makes it from priced things. Rewards are smelting
/// outputs. Ammo and valuables come from the item list.
/// </summary>
internal static class Discovery
{
    /// <summary>
    /// Kill, trophy, gather and provisions entries from the last Run. The list is replaced as a
    /// whole rather than changed in place, so a reader holding the old list keeps seeing the old
    /// contents.
    /// </summary>
    public static List<Entry> Found = new();
    /// <summary>
    /// Smelting outputs offered as rewards, priced through the conversion that makes them.
    /// </summary>
    public static List<PayEntry> FoundPay = new();
    /// <summary>
    /// Stackable ammo items that Maker can price, each worth at least 0.2.
    /// </summary>
    public static List<PayEntry> Ammo = new();
    /// <summary>
    /// Stackable items with a positive game value, other than Coins and trophies.
    /// </summary>
    public static List<PayEntry> Valuables = new();

    /// <summary>The lowest world tier each creature prefab spawns at, from the spawn lists and the
    /// curated creatures.</summary>
    public static Dictionary<string, int> CreatureTiers = new();

    /// <summary>
    /// The scene that Run last ran for. It is compared by reference, so a new ZNetScene after a
    /// world load triggers a new Run.
    /// </summary>
    private static ZNetScene _doneFor;

    // SpawnSystem keeps its live instances private; this is how we see them
    private static readonly FieldInfo LiveSpawners =
        AccessTools.Field(typeof(SpawnSystem), "m_instances");

    /// <summary>"Creature (Name): why not" lines for every creature prefab no kill entry asks for;
    /// the admin prints them with "questheim found".</summary>
    public static List<string> Skipped()
    {
        // Returns an empty list while no scene exists, so callers need no null check.
        List<string> skipped = new List<string>();
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return skipped;
        // Matching is done on display name (m_name), not on prefab name, so any prefab sharing a
        // display name with an asked-for creature counts as covered.
        HashSet<string> asked = new HashSet<string>(ContractData.AllEntries()
            .Where(e => e.Kind == Kind.Kill)
            .Select(e => scene.GetPrefab(e.Prefab)?.GetComponent<Character>()?.m_name)
            .Where(n => n != null));
        foreach (GameObject prefab in scene.m_prefabs)
        {
            // Null prefabs, non-creatures and players are never listed.
            Character character = prefab != null ? prefab.GetComponent<Character>() : null;
            if (character == null || character is Player || asked.Contains(character.m_name)) continue;
            // The checks run in order and the first match gives the reason. "?" covers anything
            // else, for example zero health or an empty name, which Huntable rejects but this
            // chain does not test.
            string why = character.m_boss ? "a boss"
                : character.GetComponent<BaseAI>() == null ? "no AI"
                : character.m_faction == Character.Faction.Players || character.m_faction == Character.Faction.Dverger
                    || character.m_faction == Character.Faction.PlayerSpawned || character.m_faction == Character.Faction.TrainingDummy
                    || character.m_faction == Character.Faction.Boss ? $"faction {character.m_faction}"
                : !CreatureTiers.ContainsKey(prefab.name) ? "not in the world's spawn lists (spawned by a location, an event or its own mod)"
                : "?";
            // Each line pairs the prefab name with its display name, followed by the reason.
            skipped.Add($"{prefab.name} ({Contracts.DisplayName(prefab.name)}): {why}");
        }
        return skipped;
    }

    /// <summary>Run it once the world exists; a no-op afterwards while the world is the same one.</summary>
    public static void Ensure()
    {
        // Run reads scene prefabs, ObjectDB recipes and items, and ZoneSystem vegetation. Until
        // all three exist it returns without marking the scene, so a later call tries again.
        ZNetScene scene = ZNetScene.instance;
        if (scene == null || ObjectDB.instance == null || ZoneSystem.instance == null) return;
        // The scene is marked before Run, so a Run that throws is not retried for the same scene.
        if (ReferenceEquals(scene, _doneFor)) return;
        _doneFor = scene;
        try
        {
            // Run publishes Found, FoundPay, Ammo and Valuables only at its end. A throw leaves
            // the previous lists in place, although CreatureTiers may already hold the new tiers.
            Run(scene, ObjectDB.instance);
        }
        catch (Exception e)
        {
            // The exception is logged with its stack trace and swallowed, so world loading goes
            // on.
            Plugin.Log.LogWarning($"Finding other mods' creatures and items: {e}");
        }
    }

    /// <summary>
    /// Clears the scene mark, empties the result lists and Gathering's state, so the next Ensure
    /// runs again even for the same scene. CreatureTiers keeps its value until that Run replaces
    /// it.
    /// </summary>
    public static void Forget()
    {
        _doneFor = null;
        Found = new List<Entry>();
        FoundPay = new List<PayEntry>();
        Ammo = new List<PayEntry>();
        Valuables = new List<PayEntry>();
        Gathering.Forget();
    }

    /// <summary>The lowest progression tier among the given lands, or -1 for none.</summary>
    private static int TierOf(Heightmap.Biome biomes)
    {
        // Starts at int.MaxValue so the first matching biome always lowers it.
        int best = int.MaxValue;
        // Lowers best when the mask contains that biome. For Meadows together with Plains, Meadows
        // gives 0 and Plains gives 4, so the result is 0.
        void Consider(Heightmap.Biome biome, int tier)
        {
            if ((biomes & biome) != 0) best = Math.Min(best, tier);
        }
        Consider(Heightmap.Biome.Meadows, 0);
        Consider(Heightmap.Biome.BlackForest, 1);
        Consider(Heightmap.Biome.Swamp, 2);
        Consider(Heightmap.Biome.Mountain, 3);
        // Ocean shares tier 3 with Mountain.
        Consider(Heightmap.Biome.Ocean, 3);
        Consider(Heightmap.Biome.Plains, 4);
        Consider(Heightmap.Biome.Mistlands, 5);
        Consider(Heightmap.Biome.AshLands, 6);
        Consider(Heightmap.Biome.DeepNorth, 7);
        // A mask with none of these bits gives -1. Lower ignores -1, and Math.Max with KeyTier in
        // Run can lift it to 0 or more.
        return best == int.MaxValue ? -1 : best;
    }

    /// <summary>How many lands a biome mask spans; an "everywhere" mask counts as all of them.</summary>
    private static int Lands(Heightmap.Biome biomes)
    {
        int count = 0;
        // Each step clears the lowest set bit, so the loop runs once per bit. A mask of 0b1011
        // takes three steps.
        for (int bits = (int)biomes; bits != 0; bits &= bits - 1) count++;
        // A negative mask has its top bit set, as an all-bits "everywhere" mask does. It reports
        // 32 so the "more than 5 lands" filters drop it.
        return (int)biomes < 0 ? 32 : count;
    }

    /// <summary>
    /// Turns a required global key into a minimum tier. Unknown, empty or null keys fall to default
    /// and give 0, so Math.Max in Run keeps the biome tier.
    /// </summary>
    private static int KeyTier(string key)
    {
        switch (key)
        {
            case "defeated_eikthyr": return 1;
            case "defeated_gdking": return 2;
            case "defeated_bonemass": return 3;
            case "defeated_dragon": return 4;
            case "defeated_goblinking": return 5;
            case "defeated_queen": return 6;
            case "defeated_fader": return 7;
            default: return 0;
        }
    }

    /// <summary>
    /// Keeps the lowest tier seen per prefab and ignores empty names and negative tiers. For
    /// example, Lower(t,"X",3), then 1, then 2 leaves X at 1.
    /// </summary>
    private static void Lower(Dictionary<string, int> tiers, string prefab, int tier)
    {
        // Dropping negative tiers keeps TierOf's -1 out of every tier table.
        if (string.IsNullOrEmpty(prefab) || tier < 0) return;
        tiers[prefab] = tiers.TryGetValue(prefab, out int had) ? Math.Min(had, tier) : tier;
    }

    /// <summary>
    /// Sorts a copy and takes index Count/2, which is the upper of the two middle values when the
    /// count is even: {1,2,3,4} gives 3. An empty sequence gives the fallback.
    /// </summary>
    internal static float Median(IEnumerable<float> values, float fallback)
    {
        List<float> sorted = values.OrderBy(x => x).ToList();
        return sorted.Count == 0 ? fallback : sorted[sorted.Count / 2];
    }

    private static void Run(ZNetScene scene, ObjectDB db)
    {
        // Later stages price new things against these curated lists, and the lists themselves are
        // never changed here.
        List<Entry> curated = ContractData.Entries;
        List<PayEntry> pay = ContractData.Pay;
        // already curated, paid or given as a bonus, or only used to upgrade - never found again
        HashSet<string> taken = new HashSet<string>(curated.Select(e => e.Prefab)
            .Concat(pay.Select(p => p.Prefab))
            .Concat(ContractData.Bonus.Select(b => b.Prefab)));
        // Null recipes or null resource arrays are treated as empty.
        foreach (Recipe recipe in db.m_recipes)
            foreach (Piece.Requirement req in recipe?.m_resources ?? new Piece.Requirement[0])
                if (req != null && req.m_upgraderResource && req.m_resItem != null) taken.Add(req.m_resItem.name);

        // Results are built locally and assigned to the public fields together at the end of Run.
        List<Entry> found = new List<Entry>();
        List<PayEntry> foundPay = new List<PayEntry>();

        // tier and value of every item that already has a price
        Dictionary<string, (int tier, float value)> known = new Dictionary<string, (int tier, float value)>();
        // Kill entries are left out because they price creatures, not items. With duplicates, the
        // first curated entry wins, then pay entries add only prefabs still missing.
        foreach (Entry e in curated.Where(e => e.Kind != Kind.Kill))
            if (!known.ContainsKey(e.Prefab)) known[e.Prefab] = (e.Tier, e.Value);
        foreach (PayEntry p in pay)
            if (!known.ContainsKey(p.Prefab)) known[p.Prefab] = (p.Tier, p.Value);

        // every creature the world spawns on its own, at the lowest tier it appears
        Dictionary<string, int> tiers = new Dictionary<string, int>();
        // Spawn lists are taken from the _ZoneCtrl prefab and from every live SpawnSystem, and
        // Distinct drops the same list object seen twice.
        List<SpawnSystemList> lists = new List<SpawnSystemList>();
        GameObject zoneCtrl = scene.GetPrefab("_ZoneCtrl");
        SpawnSystem spawner = zoneCtrl != null ? zoneCtrl.GetComponent<SpawnSystem>() : null;
        if (spawner != null && spawner.m_spawnLists != null) lists.AddRange(spawner.m_spawnLists);
        // If the reflected field is missing, or its value is not a List<SpawnSystem>, this falls
        // back to an empty list.
        foreach (SpawnSystem live in LiveSpawners?.GetValue(null) as List<SpawnSystem> ?? new List<SpawnSystem>())
            if (live != null && live.m_spawnLists != null) lists.AddRange(live.m_spawnLists);
        foreach (SpawnSystemList list in lists.Where(l => l != null).Distinct())
            foreach (SpawnSystem.SpawnData spawn in list.m_spawners ?? new List<SpawnSystem.SpawnData>())
            {
                // Disabled spawns, event-only spawns and spawns across more than 5 lands
                // (including "everywhere" masks) are skipped.
                if (spawn == null || !spawn.m_enabled || spawn.m_prefab == null
                    || !string.IsNullOrEmpty(spawn.m_requiredPersistentEvent) || Lands(spawn.m_biome) > 5) continue;
                // The tier is the higher of the biome tier and the key tier. A Meadows spawn that
                // needs defeated_bonemass gets max(0,3)=3. A second BlackForest spawn of the same
                // prefab with no key lowers it to 1.
                Lower(tiers, spawn.m_prefab.name, Math.Max(TierOf(spawn.m_biome), KeyTier(spawn.m_requiredGlobalKey)));
            }
        // Curated kills are folded in, so curated creatures outside the spawn lists get a tier,
        // and a curated tier can lower a spawn-derived one.
        foreach (Entry e in curated.Where(e => e.Kind == Kind.Kill)) Lower(tiers, e.Prefab, e.Tier);
        // Published here, before pricing, so Skipped sees it even if a later stage throws.
        CreatureTiers = tiers;

        // what the curated creatures of each tier are worth per point of health
        Dictionary<int, float> perHealth = new Dictionary<int, float>();
        // Each tier's rate is the median of value divided by health over its curated kills. A tier
        // with none takes the previous tier's rate, and tier 0 falls back to 0.08. For example,
        // ratios 0.3 and 0.4 give 0.4.
        for (int t = 0; t < Contracts.Tiers; t++)
            perHealth[t] = Median(curated.Where(e => e.Kind == Kind.Kill && e.Tier == t)
                .Select(e => (entry: e, character: scene.GetPrefab(e.Prefab)?.GetComponent<Character>()))
                .Where(x => x.character != null && x.character.m_health > 0f)
                .Select(x => x.entry.Value / x.character.m_health), t > 0 ? perHealth[t - 1] : 0.08f);

        Dictionary<string, int> dropTiers = new Dictionary<string, int>();
        // Seeded with curated kill display names. names.Add fails on a repeat, so only the first
        // prefab reached for each display name becomes an entry.
        HashSet<string> names = new HashSet<string>(curated.Where(e => e.Kind == Kind.Kill)
            .Select(e => scene.GetPrefab(e.Prefab)?.GetComponent<Character>()?.m_name)
            .Where(n => n != null));
        foreach (KeyValuePair<string, int> creature in tiers)
        {
            GameObject prefab = scene.GetPrefab(creature.Key);
            Character character = prefab != null ? prefab.GetComponent<Character>() : null;
            // Bosses, players, creatures without AI, zero-health or unnamed creatures and
            // protected factions give neither entries nor drop tiers.
            if (!Huntable(character)) continue;
            // Tiers above the last curated tier use the last tier's rate, and the value is floored
            // at 1. For example, 200 health at a rate of 0.1 gives 20.
            float value = Mathf.Max(1f, character.m_health * perHealth[Math.Min(creature.Value, Contracts.Tiers - 1)]);
            // A taken or duplicate-name creature still has its drops read below; only its kill
            // entry is skipped.
            if (!taken.Contains(creature.Key) && names.Add(character.m_name))
                found.Add(new Entry(Kind.Kill, creature.Value, creature.Key,
                    CountFor(curated, Kind.Kill, creature.Value, value), Round(value)));
            foreach (CharacterDrop.Drop drop in prefab.GetComponent<CharacterDrop>()?.m_drops ?? new List<CharacterDrop.Drop>())
            {
                ItemDrop item = drop?.m_prefab != null ? drop.m_prefab.GetComponent<ItemDrop>() : null;
                if (item == null) continue;
                if (item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                {
                    // Trophies already taken or found are skipped, so the first creature reached
                    // in dictionary order sets a shared trophy's tier.
                    if (taken.Contains(drop.m_prefab.name) || found.Any(f => f.Prefab == drop.m_prefab.name)) continue;
                    // rarer trophies are worth more
                    float trophyValue = Round(value * Mathf.Clamp(1f / Mathf.Max(0.05f, drop.m_chance), 2f, 6f) * 0.5f);
                    found.Add(new Entry(Kind.Trophy, creature.Value, drop.m_prefab.name,
                        CountFor(curated, Kind.Trophy, creature.Value, trophyValue), trophyValue));
                }
                else if (drop.m_chance >= 0.25f) Lower(dropTiers, drop.m_prefab.name, creature.Value);
            }
        }

        // what the world hands out from plants, rocks and trees
        foreach (ZoneSystem.ZoneVegetation vegetation in ZoneSystem.instance.m_vegetation ?? new List<ZoneSystem.ZoneVegetation>())
        {
            // Vegetation is filtered only by enable flag and spread; no key or event check applies
            // here.
            if (vegetation == null || !vegetation.m_enable || vegetation.m_prefab == null || Lands(vegetation.m_biome) > 5) continue;
            int tier = TierOf(vegetation.m_biome);
            // A vegetation mask with no tiered biome gives -1, which Lower ignores.
            foreach (GameObject item in DropsOf(vegetation.m_prefab)) Lower(dropTiers, item.name, tier);
        }

        // smelting outputs and what they are made from
        Dictionary<string, string> smelted = new Dictionary<string, string>();
        // Only smelters with a fuel item count. The first conversion seen for each output sets its
        // input.
        foreach (GameObject prefab in scene.m_prefabs)
        {
            Smelter smelter = prefab != null ? prefab.GetComponent<Smelter>() : null;
            if (smelter == null || smelter.m_fuelItem == null) continue;
            foreach (Smelter.ItemConversion conversion in smelter.m_conversion ?? new List<Smelter.ItemConversion>())
                if (conversion?.m_from != null && conversion.m_to != null && !smelted.ContainsKey(conversion.m_to.name))
                    smelted[conversion.m_to.name] = conversion.m_from.name;
        }
        // a conversion's two sides share one price
        foreach (KeyValuePair<string, string> conversion in smelted)
        {
            // One pass copies a known price to the unknown side. Because of that, a chain like A
            // to B to C is only priced as far as the dictionary order allows.
            bool outputKnown = known.TryGetValue(conversion.Key, out var outputPrice);
            bool inputKnown = known.TryGetValue(conversion.Value, out var inputPrice);
            if (outputKnown && !inputKnown) known[conversion.Value] = outputPrice;
            else if (inputKnown && !outputKnown) known[conversion.Key] = inputPrice;
            else if (!outputKnown && dropTiers.TryGetValue(conversion.Value, out int tier))
            {
                float value = Median(pay.Where(p => p.Tier == tier).Select(p => p.Value), Median(pay.Select(p => p.Value), 10f));
                known[conversion.Key] = known[conversion.Value] = (tier, value);
            }
        }
        // An unpriced gatherable drop takes the median curated gather value at the nearest gather
        // tier at or below its own, or 2 if there is none.
        foreach (KeyValuePair<string, int> drop in dropTiers)
        {
            GameObject prefab = scene.GetPrefab(drop.Key);
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (!known.ContainsKey(drop.Key) && Gatherable(item))
                known[drop.Key] = (drop.Value, Median(curated
                    .Where(e => e.Kind == Kind.Gather && e.Tier == NearestTier(curated, Kind.Gather, drop.Value))
                    .Select(e => e.Value), 2f));
        }
        // Only drops that are now priced, gatherable and not taken become gather entries,
        // including smelting inputs priced above.
        foreach (KeyValuePair<string, int> drop in dropTiers)
        {
            if (taken.Contains(drop.Key) || !known.TryGetValue(drop.Key, out var priced)) continue;
            if (!Gatherable(scene.GetPrefab(drop.Key)?.GetComponent<ItemDrop>())) continue;
            found.Add(new Entry(Kind.Gather, priced.tier, drop.Key,
                CountFor(curated, Kind.Gather, priced.tier, priced.value), Round(priced.value)));
        }
        // A smelting output becomes a reward only if it has a price, is not taken and is an item.
        foreach (KeyValuePair<string, string> conversion in smelted)
            if (!taken.Contains(conversion.Key) && known.TryGetValue(conversion.Key, out var priced)
                && scene.GetPrefab(conversion.Key)?.GetComponent<ItemDrop>() != null)
                foundPay.Add(new PayEntry(priced.tier, conversion.Key, Round(priced.value)));

        // food made from things with a price
        Maker maker = new Maker(scene, db, known);
        // Food is any edible item that is not taken and that at least one recipe, cooking station
        // or fermenter makes.
        foreach (GameObject prefab in db.m_items)
        {
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null || taken.Contains(prefab.name) || !Edible(item) || !maker.IsMade(prefab.name)) continue;
            (int tier, float value)? made = maker.Of(prefab.name);
            // Null means no way of making it resolves to ingredients that all have a price.
            if (made == null) continue;
            found.Add(new Entry(Kind.Provisions, made.Value.tier, prefab.name,
                CountFor(curated, Kind.Provisions, made.Value.tier, made.Value.value), Round(made.Value.value)));
        }

        // Ammo and valuables share one pass over the item list, and non-stackable items are
        // skipped for both.
        List<PayEntry> ammo = new List<PayEntry>();
        List<PayEntry> valuables = new List<PayEntry>();
        foreach (GameObject prefab in db.m_items)
        {
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null || item.m_itemData.m_shared.m_maxStackSize <= 1) continue;
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
            {
                (int tier, float value)? made = maker.Of(prefab.name);
                // Ammo that Maker cannot price is left out, and a tiny price is raised to 0.2.
                if (made != null) ammo.Add(new PayEntry(made.Value.tier, prefab.name, Mathf.Max(0.2f, made.Value.value)));
            }
            else if (shared.m_value > 0 && prefab.name != "Coins" && shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy)
            {
                // The tier comes from ContractData.ValuableTiers first, then from the drop tier,
                // else -1. The pay is the item's own game value.
                valuables.Add(new PayEntry(ContractData.ValuableTiers.TryGetValue(prefab.name, out int tier) ? tier
                    : dropTiers.TryGetValue(prefab.name, out tier) ? tier : -1, prefab.name, shared.m_value));
            }
        }

        // All four lists switch at once, so readers never see a mix of two runs.
        Found = found;
        FoundPay = foundPay;
        Ammo = ammo;
        Valuables = valuables;
        Plugin.Log.LogInfo($"Found {found.Count} more things notices can ask for ({found.Count(e => e.Kind == Kind.Kill)} creatures), "
            + $"{foundPay.Count} more rewards, {ammo.Count} arrows and bolts and {valuables.Count} valuables (questheim found lists them)");
    }

    /// <summary>
    /// The same exclusions that Skipped reports, plus zero health and an empty display name.
    /// </summary>
    private static bool Huntable(Character c)
    {
        if (c == null || c is Player || c.m_boss || c.m_health <= 0f || c.GetComponent<BaseAI>() == null) return false;
        if (string.IsNullOrEmpty(c.m_name)) return false;
        switch (c.m_faction)
        {
            case Character.Faction.Players:
            case Character.Faction.Boss:
            case Character.Faction.Dverger:
            case Character.Faction.PlayerSpawned:
            case Character.Faction.TrainingDummy:
                return false;
            default:
                return true;
        }
    }

    /// <summary>A worthless stackable material, or a worthless stackable food.</summary>
    private static bool Gatherable(ItemDrop item)
    {
        // The notice item itself is never a gather target.
        if (item == null || item.name == NoticeItem.PrefabName) return false;
        ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
        // Anything with a game value goes to the valuables path instead, and non-stackable items
        // are excluded.
        if (shared.m_value > 0 || shared.m_maxStackSize <= 1) return false;
        // Consumables count only when they restore health (m_food); stamina-only items and
        // effect-only items do not.
        return shared.m_itemType == ItemDrop.ItemData.ItemType.Material
            || shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && shared.m_food > 0f;
    }

    /// <summary>
    /// Callers have already checked that item is not null. Food counts if it restores health or
    /// stamina, or if it applies a status effect.
    /// </summary>
    private static bool Edible(ItemDrop item)
    {
        ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
        if (shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable || shared.m_maxStackSize <= 1) return false;
        return shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_consumeStatusEffect != null;
    }

    /// <summary>
    /// A lazy iterator: a pickable's main item comes first, then every listed drop table.
    /// Components that are missing add null tables, and the m_drops check skips those. Repeated
    /// items are possible; Lower handles them.
    /// </summary>
    private static IEnumerable<GameObject> DropsOf(GameObject prefab)
    {
        List<DropTable> tables = new List<DropTable>();
        Pickable pick = prefab.GetComponent<Pickable>();
        if (pick != null)
        {
            if (pick.m_itemPrefab != null) yield return pick.m_itemPrefab;
            tables.Add(pick.m_extraDrops);
        }
        tables.Add(prefab.GetComponent<MineRock>()?.m_dropItems);
        tables.Add(prefab.GetComponent<MineRock5>()?.m_dropItems);
        tables.Add(prefab.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed);
        TreeBase tree = prefab.GetComponent<TreeBase>();
        if (tree != null)
        {
            tables.Add(tree.m_dropWhenDestroyed);
            // A tree's logs are read as well, so loot from splitting logs counts at the tree's
            // tier.
            tables.Add(tree.m_logPrefab != null ? tree.m_logPrefab.GetComponent<TreeLog>()?.m_dropWhenDestroyed : null);
        }
        foreach (DropTable table in tables)
            if (table?.m_drops != null)
                foreach (DropTable.DropData drop in table.m_drops)
                    if (drop.m_item != null) yield return drop.m_item;
    }

    /// <summary>How many to ask for: about what the curated entries of the nearest tier ask for in
    /// total value, capped per kind.</summary>
    private static int CountFor(List<Entry> curated, Kind kind, int tier, float value)
    {
        // The budget is the median of count times value over curated entries of this kind at the
        // nearest tier, or 30. The count is budget divided by value, rounded and held between 1
        // and the cap. For example, budget 60 and value 7 give 9, which becomes 8 for provisions.
        int near = NearestTier(curated, kind, tier);
        float budget = Median(curated.Where(e => e.Kind == kind && e.Tier == near).Select(e => e.Count * e.Value), 30f);
        // The caps are 40 for gather, 10 for kill, 5 for trophy and 8 for anything else.
        int most = kind == Kind.Gather ? 40 : kind == Kind.Kill ? 10 : kind == Kind.Trophy ? 5 : 8;
        // The 0.1 floor keeps a zero value from dividing by zero.
        return Mathf.Clamp(Mathf.RoundToInt(budget / Mathf.Max(0.1f, value)), 1, most);
    }

    /// <summary>
    /// Walks down to the closest lower tier that has curated entries of this kind. It returns 0
    /// even when tier 0 has none.
    /// </summary>
    private static int NearestTier(List<Entry> curated, Kind kind, int tier)
    {
        while (tier > 0 && !curated.Any(e => e.Kind == kind && e.Tier == tier)) tier--;
        return tier;
    }

    /// <summary>
    /// Values under 10 round to half steps and larger ones round to whole numbers. For example, 3.3
    /// becomes 3.5 and 12.4 becomes 12.
    /// </summary>
    private static float Round(float v) => v < 10f ? Mathf.Round(v * 2f) / 2f : Mathf.Round(v);

    /// <summary>Prices things made by recipes, cooking stations and fermenters from the things
    /// whose price is already known.</summary>
    private sealed class Maker
    {
        /// <summary>
        /// The same dictionary Run filled. Maker only reads it, and gives priority to its prices
        /// over any recipe.
        /// </summary>
        private readonly Dictionary<string, (int tier, float value)> _known;
        /// <summary>
        /// For each output, every way of making it: ingredient name to amount, and how many one
        /// batch makes.
        /// </summary>
        private readonly Dictionary<string, List<(Dictionary<string, float> ingredients, float makes)>> _ways =
            new Dictionary<string, List<(Dictionary<string, float> ingredients, float makes)>>();
        /// <summary>
        /// Memoized results, including null for outputs that cannot be priced, so each output is
        /// resolved once.
        /// </summary>
        private readonly Dictionary<string, (int tier, float value)?> _done = new Dictionary<string, (int tier, float value)?>();
        /// <summary>
        /// Outputs currently being resolved. Reaching one again means a cycle, which Of answers
        /// with null.
        /// </summary>
        private readonly HashSet<string> _working = new HashSet<string>();

        public Maker(ZNetScene scene, ObjectDB db, Dictionary<string, (int tier, float value)> known)
        {
            _known = known;
            foreach (Recipe recipe in db.m_recipes)
            {
                // Recipes that need only one of their ingredients are skipped, because summing
                // every ingredient would overprice them.
                if (recipe == null || !recipe.m_enabled || recipe.m_item == null || recipe.m_resources == null
                    || recipe.m_requireOnlyOneIngredient) continue;
                Dictionary<string, float> ingredients = new Dictionary<string, float>();
                foreach (Piece.Requirement req in recipe.m_resources)
                    if (req?.m_resItem != null && req.m_amount > 0 && !req.m_upgraderResource)
                        ingredients[req.m_resItem.name] = req.m_amount;
                AddWay(recipe.m_item.name, ingredients, recipe.m_amount);
            }
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                foreach (CookingStation.ItemConversion conversion in prefab.GetComponent<CookingStation>()?.m_conversion
                    ?? new List<CookingStation.ItemConversion>())
                    if (conversion?.m_from != null && conversion.m_to != null)
                        AddWay(conversion.m_to.name, new Dictionary<string, float> { { conversion.m_from.name, 1f } }, 1f);
                foreach (Fermenter.ItemConversion conversion in prefab.GetComponent<Fermenter>()?.m_conversion
                    ?? new List<Fermenter.ItemConversion>())
                    if (conversion?.m_from != null && conversion.m_to != null)
                        AddWay(conversion.m_to.name, new Dictionary<string, float> { { conversion.m_from.name, 1f } }, conversion.m_producedItems);
            }
        }

        /// <summary>
        /// True when any way of making it exists, even if none can be priced.
        /// </summary>
        public bool IsMade(string prefab) => _ways.ContainsKey(prefab);

        /// <summary>The known price, or the lowest-tier way of making it (ingredients plus a quarter),
        /// or null when it can't be made from priced things.</summary>
        public (int tier, float value)? Of(string prefab)
        {
            // Known prices end the recursion, so priced ingredients are never broken down further.
            if (_known.TryGetValue(prefab, out var known)) return known;
            if (_done.TryGetValue(prefab, out var done)) return done;
            // No way of making it gives null, and a failed Add means the output is already in
            // progress higher up, which also gives null to break the cycle.
            if (!_ways.TryGetValue(prefab, out var ways) || !_working.Add(prefab)) return null;
            (int tier, float value)? best = null;
            foreach ((Dictionary<string, float> ingredients, float makes) in ways)
            {
                int tier = 0;
                float cost = 0f;
                bool all = true;
                foreach (KeyValuePair<string, float> ingredient in ingredients)
                {
                    (int tier, float value)? part = Of(ingredient.Key);
                    // One ingredient without a price rules out this whole way.
                    if (part == null)
                    {
                        all = false;
                        break;
                    }
                    // The way's tier is its highest ingredient tier, and its cost is the sum of
                    // value times amount.
                    tier = Math.Max(tier, part.Value.tier);
                    cost += part.Value.value * ingredient.Value;
                }
                if (!all) continue;
                // The lowest tier wins, and ties keep the first way. The price is cost per unit
                // plus a quarter: 2×3 + 1×4 = 10 for 5 made gives 2, then 2.5.
                if (best == null || tier < best.Value.tier) best = (tier, cost / makes * 1.25f);
            }
            // Releases the cycle guard and caches the answer, null included.
            _working.Remove(prefab);
            _done[prefab] = best;
            return best;
        }

        private void AddWay(string to, Dictionary<string, float> ingredients, float makes)
        {
            // Ways without ingredients are ignored, and makes is floored at 1 so the division in
            // Of stays finite and never inflates the price.
            if (to == null || ingredients.Count == 0) return;
            if (!_ways.TryGetValue(to, out var ways))
                _ways[to] = ways = new List<(Dictionary<string, float> ingredients, float makes)>();
            ways.Add((ingredients, Mathf.Max(1f, makes)));
        }
    }
}
