using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuestHeim;

/// <summary>
/// Where the world hands out each good, and what a Gather notice for it is worth.
///
/// A source is one prefab that gives the good: a plant picked, a rock mined, a tree chopped (with
/// its log), a thing broken, or a creature killed. Each is how many of the good one of them gives
/// on average. A notice is priced by what one source is worth at its stage, so a good that comes
/// many at a time asks for more of it, at a lower price each.
/// </summary>
internal static class Gathering
{
    public sealed class Source
    {
        public string Prefab;
        public string Way;
        public float Each;
    }

    private static Dictionary<string, List<Source>> _sources;

    public static void Forget()
    {
        _sources = null;
    }

    /// <summary>For each item, the world's sources of it. Built once a world, until Forget.</summary>
    public static Dictionary<string, List<Source>> Sources()
    {
        if (_sources != null) return _sources;
        Dictionary<string, List<Source>> sources = new Dictionary<string, List<Source>>();
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return sources;
        foreach (GameObject prefab in scene.m_prefabs)
        {
            if (prefab == null) continue;
            Pickable pick = prefab.GetComponent<Pickable>();
            if (pick != null)
            {
                if (pick.m_itemPrefab != null) Add(sources, pick.m_itemPrefab.name, prefab.name, "picked", Mathf.Max(1, pick.m_amount));
                AddTable(sources, pick.m_extraDrops, prefab.name, "picked");
            }
            AddTable(sources, prefab.GetComponent<MineRock>()?.m_dropItems, prefab.name, "mined");
            AddTable(sources, prefab.GetComponent<MineRock5>()?.m_dropItems, prefab.name, "mined");
            AddTable(sources, prefab.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed, prefab.name, "broken");
            TreeBase tree = prefab.GetComponent<TreeBase>();
            if (tree != null)
            {
                AddTable(sources, tree.m_dropWhenDestroyed, prefab.name, "chopped");
                AddTable(sources, tree.m_logPrefab != null ? tree.m_logPrefab.GetComponent<TreeLog>()?.m_dropWhenDestroyed : null, prefab.name, "chopped");
            }
            Character character = prefab.GetComponent<Character>();
            if (character == null || character is Player) continue;
            foreach (CharacterDrop.Drop drop in prefab.GetComponent<CharacterDrop>()?.m_drops ?? new List<CharacterDrop.Drop>())
                if (drop?.m_prefab != null && drop.m_chance > 0f)
                    Add(sources, drop.m_prefab.name, prefab.name, "dropped", Mathf.Min(1f, drop.m_chance) * (drop.m_amountMin + drop.m_amountMax) / 2f);
        }
        _sources = sources;
        return sources;
    }

    /// <summary>A table gives its rolls (times its chance), each roll one of its drops by weight.</summary>
    private static void AddTable(Dictionary<string, List<Source>> sources, DropTable table, string from, string way)
    {
        if (table?.m_drops == null || table.m_drops.Count == 0) return;
        float weights = table.m_drops.Sum(d => Mathf.Max(0f, d.m_weight));
        if (weights <= 0f) return;
        float rolls = (table.m_dropMin + table.m_dropMax) / 2f * Mathf.Clamp01(table.m_dropChance);
        foreach (DropTable.DropData drop in table.m_drops)
        {
            if (drop.m_item == null || drop.m_weight <= 0f) continue;
            // One of each drops every item at most once, however many rolls.
            float share = table.m_oneOfEach ? Mathf.Min(1f, rolls / table.m_drops.Count) : rolls * drop.m_weight / weights;
            Add(sources, drop.m_item.name, from, way, share * (drop.m_stackMin + drop.m_stackMax) / 2f);
        }
    }

    // A tree's log adds to what the tree itself gives of the same good.
    private static void Add(Dictionary<string, List<Source>> sources, string item, string from, string way, float each)
    {
        if (each <= 0f) return;
        if (!sources.TryGetValue(item, out List<Source> list)) sources[item] = list = new List<Source>();
        Source had = list.FirstOrDefault(s => s.Prefab == from && s.Way == way);
        if (had != null) had.Each += each;
        else list.Add(new Source { Prefab = from, Way = way, Each = each });
    }

    /// <summary>
    /// The source that gives the most at once: take is how many of it one item takes, cost the
    /// most one notice asks for (the item's stack size). False when nothing gives the item.
    /// </summary>
    public static bool Easiest(Entry e, IEnumerable<Entry> all, out float take, out int cost)
    {
        take = 0f;
        cost = 0;
        if (!Sources().TryGetValue(e.Prefab, out List<Source> list) || list.Count == 0) return false;
        take = 1f / list.Max(s => s.Each);
        ItemDrop item = ZNetScene.instance?.GetPrefab(e.Prefab)?.GetComponent<ItemDrop>();
        cost = Math.Max(1, item != null ? item.m_itemData.m_shared.m_maxStackSize : e.Count);
        return true;
    }

    /// <summary>
    /// A notice's count and the worth of one. One source at the entry's stage is worth the median,
    /// over that stage's built-in Gather entries that have a source, of value times what their best
    /// source gives; the count asks about the entry's own count times value. Without a source the
    /// entry keeps its own.
    /// </summary>
    public static void Price(Entry e, IEnumerable<Entry> all, out int qty, out float each)
    {
        qty = e.Count;
        each = e.Value;
        if (!Easiest(e, all, out float take, out int cost)) return;
        List<float> worths = new List<float>();
        foreach (Entry other in all)
            if (other.Kind == Kind.Gather && other.Tier == e.Tier && ContractData.Entries.Contains(other)
                && Easiest(other, all, out float otherTake, out _))
                worths.Add(other.Value / otherTake);
        float worth = Discovery.Median(worths, e.Value / take);
        each = worth * take;
        qty = Mathf.Clamp(Mathf.RoundToInt(e.Count * e.Value / Mathf.Max(0.01f, each)), 1, cost);
    }
}
