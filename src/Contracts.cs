/*
 * Builds random contracts with a priced reward and formats them for display. Make takes a land
 * tier from boss progress, either the world's global keys or a player's unique keys. It narrows
 * the ContractData catalogue to the nearest listed tier whose prefabs exist in the scene. It may
 * then hand off to CustomQuests.Pick, or else prices one catalogue entry. Rewards are a
 * comma-separated "Prefab:count" string built from coins, a pay item, an optional bonus and an
 * optional upgrader idol, all scaled by Plugin config values. Most lookups go through
 * ZNetScene.instance and give null, zero or an empty result when no scene is loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace QuestHeim;

internal static class Contracts
{
    public const int Tiers = 8;
    /// <summary>
    /// CoinShare is the part of the scaled worth paid as coins. BonusShare is the budget passed to
    /// Bonus.
    /// </summary>
    public const float CoinShare = .4f, BonusShare = .5f;

    /// <summary>
    /// Tiers are counted as a run from the start of this list, so a later key without the earlier
    /// ones adds nothing. The highest tier is 7.
    /// </summary>
    private static readonly string[] BossKeys =
        { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
          "defeated_goblinking", "defeated_queen", "defeated_fader" };

    /// <summary>
    /// Kill and Trophy contracts pay double their value; every other kind pays 1.5 times.
    /// </summary>
    public static float Premium(Kind kind) => kind == Kind.Kill || kind == Kind.Trophy ? 2f : 1.5f;

    /// <summary>
    /// Returns the first Kill entry whose creature's CharacterDrop lists the trophy with a positive
    /// chance, and caps that chance at 1. With no scene or no match it returns null and chance 0.
    /// </summary>
    public static Entry TrophySource(string trophy, IEnumerable<Entry> all, out float chance)
    {
        chance = 0;
        var zns = ZNetScene.instance;
        if (zns == null) return null;
        foreach (var e in all.Where(e => e.Kind == Kind.Kill))
        {
            var cd = zns.GetPrefab(e.Prefab)?.GetComponent<CharacterDrop>();
            if (cd == null) continue;
            foreach (var d in cd.m_drops)
                if (d?.m_prefab != null && d.m_prefab.name == trophy && d.m_chance > 0)
                {
                    chance = Mathf.Min(1f, d.m_chance);
                    return e;
                }
        }
        return null;
    }

    public static int WorldTier()
    {
        var zs = ZoneSystem.instance;
        if (zs == null) return 0;
        int t = 0;
        while (t < BossKeys.Length && zs.GetGlobalKey(BossKeys[t])) t++;
        return t;
    }

    public static Contract Make(System.Random rnd) => Make(rnd, -1);

    internal static int PlayerTier(Player player)
    {
        int t = 0;
        while (player != null && t < BossKeys.Length && player.HaveUniqueKey(BossKeys[t])) t++;
        return t;
    }

    /// <summary>
    /// A non-negative forTier fixes the land. Otherwise PickLand chooses it from personalTier when
    /// given, or from the world tier.
    /// </summary>
    public static Contract Make(System.Random rnd, int forTier, int? personalTier = null)
    {
        int local = personalTier ?? WorldTier();
        int land = forTier >= 0 ? forTier : PickLand(rnd, local);

        var all = ContractData.AllEntries().ToList();
        int list = ListTier(land, all.Select(e => e.Tier));
        var groups = new List<List<Entry>>();
        // Kill is listed twice, so when all five groups exist a kill group is drawn two times in
        // five.
        foreach (var kind in new[] { Kind.Kill, Kind.Kill, Kind.Gather, Kind.Trophy, Kind.Provisions })
        {
            var g = all.Where(e => e.Kind == kind && e.Tier == list && Known(e.Prefab)).ToList();
            if (g.Count > 0) groups.Add(g);
        }
        // CustomQuests.Pick wins with chance 1/(groups+1). It runs before the empty check, so a
        // custom quest can still appear when no catalogue group fits; its fields are copied into a
        // new Contract with a fresh Id.
        var custom = CustomQuests.Pick(rnd, groups.Count);
        if (custom != null) return new Contract
        {
            Kind = custom.Kind, Target = custom.Target, Count = custom.Count, Tier = land,
            Title = custom.Title, Reward = custom.Reward, Id = NewId(rnd)
        };
        if (groups.Count == 0) return null;
        var grp = groups[rnd.Next(groups.Count)];
        var pick = grp[rnd.Next(grp.Count)];

        int amount = pick.Count;
        float value = pick.Value;
        // A trophy is priced through the creature that drops it. With a source Count of 5 and a
        // chance of .25, the amount is round(1.25)=1 and the value is four times the creature's
        // value.
        if (pick.Kind == Kind.Trophy && TrophySource(pick.Prefab, all, out float chance) is Entry src)
        {
            amount = Math.Max(1, Mathf.RoundToInt(src.Count * chance));
            value = src.Value / Mathf.Max(.01f, chance);
        }
        else if (pick.Kind == Kind.Gather)
            Gathering.Price(pick, all, out amount, out value);

        int n = Amount(rnd, amount);
        return new Contract
        {
            Kind = pick.Kind, Target = pick.Prefab, Count = n, Tier = land,
            Reward = MakeReward(rnd, land, n * value * Premium(pick.Kind), personalTier.HasValue ? land : local), Id = NewId(rnd)
        };
    }

    /// <summary>
    /// Two random ints written as 8 hex digits each give a 16-character id.
    /// </summary>
    private static string NewId(System.Random rnd) =>
        ((uint)rnd.Next()).ToString("x8") + ((uint)rnd.Next()).ToString("x8");

    /// <summary>
    /// Starting at the newest tier, each step down is taken with probability p, which is
    /// NewestLandShare clamped to 1..100 percent. With p=.5 and newest 2, tier 2 is chosen 50% of
    /// the time, tier 1 25% and tier 0 25%.
    /// </summary>
    private static int PickLand(System.Random rnd, int newest)
    {
        double p = Mathf.Clamp(Plugin.NewestLandShare.Value, 1, 100) / 100.0;
        for (int t = newest; t > 0; t--)
            if (rnd.NextDouble() < p) return t;
        return 0;
    }

    /// <summary>
    /// With usual=10, lo=6 and hi=15, so Next(6,16) yields 6..15. hi is always above lo, so at
    /// least two counts are possible.
    /// </summary>
    private static int Amount(System.Random rnd, int usual)
    {
        int lo = Math.Max(1, (int)Math.Floor(usual * .6));
        int hi = Math.Max(lo + 1, (int)Math.Ceiling(usual * 1.5));
        return rnd.Next(lo, hi + 1);
    }

    /// <summary>
    /// Steps down to the nearest tier that exists in the list, or 0.
    /// </summary>
    private static int ListTier(int tier, IEnumerable<int> have)
    {
        var set = new HashSet<int>(have);
        while (tier > 0 && !set.Contains(tier)) tier--;
        return tier;
    }

    /// <summary>
    /// At worth 100 and RewardPercent 100, the coins are 40. A pay item of value 5 gives
    /// round(60/5)=12, and the bonus budget is 50.
    /// </summary>
    private static string MakeReward(System.Random rnd, int tier, float worth, int idolLimit)
    {
        worth *= Plugin.RewardPercent.Value / 100f;
        var parts = new List<string>();
        int coins = Math.Max(1, (int)Math.Round(worth * CoinShare));
        parts.Add("Coins:" + coins.ToString(CultureInfo.InvariantCulture));

        var pays = ContractData.AllPay().ToList();
        int payTier = ListTier(tier, pays.Select(p => p.Tier));
        var pool = pays.Where(p => p.Tier == payTier && Known(p.Prefab)).ToList();
        if (pool.Count > 0)
        {
            var pick = pool[rnd.Next(pool.Count)];
            int n = Math.Max(1, (int)Math.Round(worth * .6f / Math.Max(.1f, pick.Value)));
            parts.Add(pick.Prefab + ":" + n.ToString(CultureInfo.InvariantCulture));
        }

        string bonus = Bonus(rnd, tier, worth * BonusShare);
        if (bonus != null) parts.Add(bonus);

        if (rnd.NextDouble() * 100 < Plugin.IdolChance.Value)
        {
            // The idol tier is random from 0 to the larger of tier and idolLimit, then capped at
            // 7. The idol is added only if that prefab exists.
            int idolTier = rnd.Next(0, Math.Max(tier, idolLimit) + 1);
            string idol = $"Upgrader{Math.Min(idolTier, 7)}{(rnd.Next(2) == 0 ? "Weapon" : "Armor")}";
            if (Known(idol)) parts.Add(idol + ":1");
        }
        return string.Join(",", parts);
    }

    /// <summary>
    /// One roll in 0..100 is checked against the cumulative bands rare, then valuable, then useful.
    /// A roll beyond their sum gives no bonus.
    /// </summary>
    private static string Bonus(System.Random rnd, int tier, float worth)
    {
        double roll = rnd.NextDouble() * 100;
        float rare = Plugin.RareChance.Value;
        float valuable = Plugin.ValuableChance.Value;
        float useful = Plugin.UsefulChance.Value;

        if (roll < rare)
            return Pick(rnd, Nearest(ContractData.Bonus.Where(b => b.Group == "Rare")
                .Select(b => (b.Tier, b.Prefab, b.Value)), tier), worth, 3);
        if (roll < rare + valuable)
        {
            // Valuables with a tier must not exceed the land. Untiered ones must be worth at most
            // 25*(tier+1), for example 75 at tier 2. The ascending sort makes the fallback the
            // cheapest item.
            var valuables = Discovery.Valuables
                .Where(v => Known(v.Prefab) && (v.Tier >= 0 ? v.Tier <= tier : v.Value <= 25f * (tier + 1)))
                .OrderBy(v => v.Value).ToList();
            var fits = valuables.Where(v => v.Value <= worth).ToList();
            var chosen = fits.Count > 0 ? fits[rnd.Next(fits.Count)] : valuables.FirstOrDefault();
            return chosen == null ? null : Amount(chosen.Prefab, chosen.Value, worth, 10);
        }
        if (roll < rare + valuable + useful)
        {
            // A brew is a Provisions entry whose item has no food, stamina or eitr value.
            var brews = ContractData.AllEntries()
                .Where(e => e.Kind == Kind.Provisions && IsBrew(e.Prefab))
                .Select(e => (e.Tier, e.Prefab, e.Value));
            var ammo = Discovery.Ammo.Select(a => (a.Tier, a.Prefab, a.Value));
            var refined = ContractData.Bonus.Where(b => b.Group == "Refined").Select(b => (b.Tier, b.Prefab, b.Value));
            var groups = new[] { Nearest(brews, tier), Nearest(ammo, tier), Nearest(refined, tier) }
                .Where(g => g.Count > 0).ToList();
            if (groups.Count == 0) return null;
            return Pick(rnd, groups[rnd.Next(groups.Count)], worth, 100);
        }
        return null;
    }

    /// <summary>
    /// Keeps only known prefabs at the highest tier that is at or below the requested one. Entries
    /// with a negative tier never match.
    /// </summary>
    private static List<(int, string, float)> Nearest(IEnumerable<(int, string, float)> all, int tier)
    {
        var known = all.Where(a => Known(a.Item2)).ToList();
        for (int t = tier; t >= 0; t--)
        {
            var hits = known.Where(a => a.Item1 == t).ToList();
            if (hits.Count > 0) return hits;
        }
        return new List<(int, string, float)>();
    }

    private static string Pick(System.Random rnd, List<(int tier, string prefab, float value)> from, float worth, int most)
    {
        if (from.Count == 0) return null;
        var p = from[rnd.Next(from.Count)];
        return Amount(p.prefab, p.value, worth, most);
    }

    /// <summary>
    /// The count is round(worth/value), clamped to 1..min(most, max stack). The stack is 1 if the
    /// prefab has no ItemDrop. With worth 50, value 3, a stack of 50 and most 10, the count is 10.
    /// </summary>
    private static string Amount(string prefab, float value, float worth, int most)
    {
        int stack = ZNetScene.instance?.GetPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_maxStackSize ?? 1;
        int n = Mathf.Clamp(Mathf.RoundToInt(worth / Mathf.Max(.1f, value)), 1, Math.Max(1, Math.Min(most, stack)));
        return prefab + ":" + n.ToString(CultureInfo.InvariantCulture);
    }

    private static bool IsBrew(string prefab)
    {
        var s = ZNetScene.instance?.GetPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
        return s != null && s.m_food <= 0 && s.m_foodStamina <= 0 && s.m_foodEitr <= 0;
    }

    public static bool Known(string prefab) => ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefab) != null;

    /// <summary>
    /// Reads the raw Entries, Pay and Bonus lists and returns each distinct prefab name that the
    /// scene lacks.
    /// </summary>
    public static List<string> Unknown() =>
        ContractData.Entries.Select(e => e.Prefab).Concat(ContractData.Pay.Select(p => p.Prefab))
            .Concat(ContractData.Bonus.Select(b => b.Prefab)).Distinct().Where(p => !Known(p)).ToList();

    /// <summary>
    /// Prefers a Character name, then an ItemDrop name, and localizes it when possible. It falls
    /// back to the prefab id.
    /// </summary>
    public static string DisplayName(string prefab)
    {
        var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        string name = null;
        if (go != null)
        {
            var c = go.GetComponent<Character>();
            var d = go.GetComponent<ItemDrop>();
            name = c != null ? c.m_name : d != null ? d.m_itemData.m_shared.m_name : null;
        }
        if (string.IsNullOrEmpty(name)) return prefab;
        return Localization.instance != null ? Localization.instance.Localize(name) : name;
    }

    /// <summary>
    /// Lines are the optional title, then the kind name in the kind's ink colour lightened 35%
    /// toward white, then the objective line, then the translated reward text.
    /// </summary>
    public static string Describe(Contract c)
    {
        var b = new StringBuilder();
        if (!string.IsNullOrEmpty(c.Title)) b.Append(c.Title).Append('\n');
        b.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(
            Color.Lerp(Paper.Ink(c.Kind), Color.white, .35f))).Append(">").Append(c.KindName()).Append("</color>\n");
        b.Append(c.Line()).Append('\n');
        b.Append(Shared.Translations.T("questheim_reward", c.RewardText()));
        return b.ToString();
    }
}
