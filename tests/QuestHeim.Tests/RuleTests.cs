/*
 * Checks, one at a time inside a loaded world, the rules the plugin's jobs rest on. These cover
 * parsing of contracts, costs and custom quest files, the dawn counts, making contracts by tier
 * and reward, discovery values, gathering prices, texts and the sketch drawing. Private static
 * methods are reached through Call by reflection, so their names and parameter lists are tied to
 * these tests. Each test sets the settings on Plugin's entries directly before it exercises a
 * rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QuestHeim;
using QuestHeim.Shared;
using Xunit;

namespace QuestHeim.Tests
{
    /// <summary>The rules the jobs rest on, in the world the plugin runs in.</summary>
    public sealed class RuleTests : InGame
    {
        /// <summary>
        /// Finds a non-public static method by name and invokes it. A wrong name gives a null
        /// method and a NullReferenceException, and out values can be read back from args
        /// afterwards.
        /// </summary>
        private static T Call<T>(Type type, string method, params object[] args) =>
            (T)type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        [Fact]
        public void Contract_RoundTripsATitleWithABar_AndRejectsShortOrNonNumericText()
        {
            // The title contains '|', the separator in Write's text, so it has to survive the
            // encoding.
            var quest = new Contract { Kind = Kind.Trophy, Target = "TrophyBoar", Count = 3, Tier = 2, Reward = "Coins:5,Flint:2", Id = "ab12", Title = "Boar|hunt" };
            var back = Contract.Read(quest.Write());
            Assert.Equal((quest.Kind, quest.Target, quest.Count, quest.Tier, quest.Reward, quest.Id, quest.Title),
                (back.Kind, back.Target, back.Count, back.Tier, back.Reward, back.Id, back.Title));
            // Too few fields, a non-numeric kind or a non-numeric count each make Read return
            // null.
            Assert.Null(Contract.Read("0|Boar|3|0|Coins:1"));
            Assert.Null(Contract.Read("x|Boar|3|0|Coins:1|id|0"));
            Assert.Null(Contract.Read("0|Boar|three|0|Coins:1|id|0"));
            // A title field that is not base64 still leaves a readable contract, but its Title is
            // null.
            Assert.Null(Contract.Read("0|Boar|3|0|Coins:1|id|0|not base64!").Title);
            // RewardItems keeps only Name:amount pairs with a positive number, so Flint:0, Bad and
            // x:y are dropped.
            Assert.Equal(new[] { "Coins:5" }, new Contract { Reward = "Coins:5,Flint:0,Bad,x:y" }.RewardItems().Select(r => r.Key + ":" + r.Value));
        }

        [Fact]
        public void Costs_ReportEachMistake_AndOneBadEntryRejectsTheList()
        {
            var problems = new List<string>();
            // Entries are split on ';' or ','. A third part sets recover, and when it is absent
            // recover is true.
            var fine = Costs.Parse("Wood:2:false; Stone:1", problems);
            Assert.Empty(problems);
            Assert.Equal(new[] { (false, 2), (true, 1) }, fine.Select(r => (r.m_recover, r.m_amount)));
            // Every mistake is reported, in order. Stone appears twice, but Stone:0 had already
            // failed, so only Resin counts as listed twice.
            Assert.Null(Costs.Parse("Wood, Stone:0, Flint:1:maybe, Nothing:1, Resin:1, Resin:2, Stone:1", problems));
            Assert.Equal(new[] { "\"Wood\" isn't Name:amount", "\"Stone:0\" isn't Name:amount",
                "\"Flint:1:maybe\": the last part isn't true or false", "no item called \"Nothing\"", "Resin is listed twice" }, problems);
            problems.Clear();
            // A list of nothing but separators gives a single problem that mentions empty.
            Assert.Null(Costs.Parse(" , ", problems));
            Assert.Contains("empty", Assert.Single(problems));
        }

        [Fact]
        public void CustomQuests_NeedOneObjectiveAndAReward_UniqueIds_AndPlainAmounts()
        {
            bool Parse(string text, out List<Contract> quests)
            {
                var args = new object[] { text, null };
                bool ok = Call<bool>(typeof(CustomQuests), "TryParse", args);
                quests = (List<Contract>)args[1];
                return ok;
            }
            Assert.True(Parse("[a]\nTitle = Wood\nDeliver = Wood, 30\nReward = Coins, 5\nReward = Flint, 2\n", out var good));
            var wood = Assert.Single(good);
            // Repeated Reward lines are joined into one comma-separated reward.
            Assert.Equal((Kind.Gather, "Wood", 30, "Coins:5,Flint:2"), (wood.Kind, wood.Target, wood.Count, wood.Reward));
            foreach (var bad in new[]
            {
                "[a]\nKill = Boar, 3\n",                                   // no reward
                "[a]\nReward = Coins, 5\n",                                // no objective
                "[a]\nKill = Boar, 3\nTrophy = TrophyBoar, 1\nReward = Coins, 5\n", // two objectives
                "[a]\nKill = Boar, 3\nReward = Coins, 5\n[A]\nKill = Deer, 3\nReward = Coins, 5\n", // the same id
                "[a]\nKill = Boar, -3\nReward = Coins, 5\n",
                "[a]\nKill = Boar, three\nReward = Coins, 5\n",
                "[a]\nKill = Boar:1, 3\nReward = Coins, 5\n",
                "Kill = Boar, 3\n",                                        // before any header
            })
                Assert.False(Parse(bad, out _), bad);
        }

        [Fact]
        public void Dawn_EachMoreNoticeNeedsTheOneBefore_AndTheCapCountsCardsAlreadyUp()
        {
            // Each chance is a percentage rolled in turn, and the first miss ends the chain. 100,
            // 100, 0, 100 gives 3, because the 0 stops the chain before the last 100.
            Plugin.MoreChances.Value = "100, 100, 0, 100";
            Assert.Equal(3, Call<int>(typeof(NoticeBoard), "DawnCount", new Random(1)));
            // A non-number ends the chain just as a miss does, so 100, x, 100 gives 2.
            Plugin.MoreChances.Value = "100, x, 100";
            Assert.Equal(2, Call<int>(typeof(NoticeBoard), "DawnCount", new Random(1)));
            Plugin.MaxNotices.Value = 3;
            var slots = new[] { "up", "", "up", "", "", "", "", "", "", "" };
            // Two cards are already up and the cap is 3, so of the 5 asked for only 1 is added.
            Assert.Equal(1, Call<int>(typeof(NoticeBoard), "Fill", slots, 5, new Random(1)));
            Assert.Equal(3, slots.Count(s => s != ""));
        }

        [Fact]
        public void Contracts_TakeTheNewestLandByItsShare_PayByRewardPercent_AndAmountsNearTheUsual()
        {
            Do("setkey defeated_eikthyr");
            Do("setkey defeated_gdking");
            // The two boss keys raise the world tier to 2.
            Assert.Equal(2, Contracts.WorldTier());
            Plugin.NewestLandShare.Value = 100f;
            var rnd = new Random(7);
            var made = Enumerable.Range(0, 40).Select(_ => Contracts.Make(rnd)).ToList();
            // With the whole share on the newest land, all 40 contracts come at tier 2.
            Assert.All(made, c => Assert.Equal(2, c.Tier));
            Plugin.RewardPercent.Value = 100;
            // The same seed gives the same draw, so only RewardPercent differs between the two.
            // 300 percent must pay three times the 100 percent amount, within 1 for rounding.
            var paid = Contracts.Make(new Random(3), 0).RewardItems().First();
            Plugin.RewardPercent.Value = 300;
            var tripled = Contracts.Make(new Random(3), 0).RewardItems().First();
            Assert.Equal("Coins", paid.Key);
            Assert.InRange(tripled.Value, paid.Value * 3 - 1, paid.Value * 3 + 1);
            foreach (var c in Enumerable.Range(0, 40).Select(_ => Contracts.Make(rnd, 0)).Where(c => c.Kind == Kind.Kill))
            {
                var usual = ContractData.AllEntries().First(e => e.Kind == Kind.Kill && e.Prefab == c.Target).Count;
                // Counts stay between 60 and 150 percent of the usual count, with floors of 1 and
                // 2: a usual count of 5 allows 3 to 8.
                Assert.InRange(c.Count, Math.Max(1, (int)Math.Floor(usual * .6)), Math.Max(2, (int)Math.Ceiling(usual * 1.5)));
            }
        }

        [Fact]
        public void Discovery_TiersFromSpawnLandsNotEvents_AndPricesByHealthAndDropChance()
        {
            // Forget clears what was found, so Ensure runs discovery again from scratch.
            Discovery.Forget();
            Discovery.Ensure();
            Assert.Equal(1, Discovery.CreatureTiers["Greydwarf"]);
            var hedgehog = Discovery.Found.Single(e => e.Prefab == "Hedgehog");
            Assert.Equal((Kind.Kill, 0, 3.5f), (hedgehog.Kind, hedgehog.Tier, hedgehog.Value));
            var trophy = Discovery.Found.Single(e => e.Prefab == "TrophyHedgehog");
            Assert.Equal((Kind.Trophy, 0, 9f), (trophy.Kind, trophy.Tier, trophy.Value));
        }

        [Fact]
        public void Gathering_AGoodThatComesManyAtATimeAsksForMoreAtALowerPriceEach()
        {
            var all = ContractData.AllEntries().ToList();
            Gathering.Price(new Entry(Kind.Gather, 0, "Raspberry", 10, 2f), all, out int berries, out float berryEach);
            Gathering.Price(new Entry(Kind.Gather, 0, "Wood", 10, 2f), all, out int wood, out float woodEach);
            // Wood comes many at a time, so with the same inputs its ask is higher and its price
            // each lower than for berries.
            Assert.True(wood > berries && woodEach < berryEach, $"wood x{wood} @{woodEach}, berries x{berries} @{berryEach}");
            Gathering.Price(new Entry(Kind.Gather, 0, "SwordCheat", 4, 7f), all, out int none, out float noneEach);
            // An item with nothing to go on keeps the count and price it was given.
            Assert.Equal((4, 7f), (none, noneEach));
        }

        [Fact]
        public void Translations_FillInArguments_AndFallBackToTheKey()
        {
            Assert.Equal("You already have 3 active quests.", Translations.T("questheim_too_many", 3));
            Assert.Equal("questheim_no_such_text", Translations.T("questheim_no_such_text", 1));
            // The $ key resolves through the game's localization, so the plugin's texts must be
            // registered there.
            Assert.Equal("Quest board", Localization.instance.Localize("$questheim_board"));
        }

        [Fact]
        public void Sketch_TheHeadingsInkLiesInTheTopRows_AndThePictureStandsAsItsIcon()
        {
            UnityEngine.Texture2D Sketched(Kind kind, string target, Heading heading) =>
                (UnityEngine.Texture2D)Sketch.For(new Contract { Kind = kind, Target = target, Count = 3 }, ZNetScene.instance, heading).mainTexture;
            // The inked pixels from a row up, each as its sign on the diagonals through (cx, cy): "/" sums above 0, "\" below.
            int[] Ink(UnityEngine.Texture2D t, int fromRow, float cx, float cy, Func<UnityEngine.Color, bool> inked) =>
                t.GetPixels().Select((c, i) => (c, x: i % t.width + 0.5f - cx, y: i / t.width + 0.5f - cy))
                    .Where(p => p.y + cy >= fromRow && inked(p.c)).Select(p => Math.Sign(p.x * p.y)).ToArray();
            var runes = Sketched(Kind.Kill, "Boar", Heading.Runes);
            // This is the top fifth of the texture, where the heading is drawn.
            int top = runes.height * 4 / 5;
            // A runes heading inks more than 300 extra pixels in the top fifth compared with no
            // heading.
            Assert.True(Ink(runes, top, 0, 0, c => c.g < 0.5f).Length > Ink(Sketched(Kind.Kill, "Boar", Heading.None), top, 0, 0, c => c.g < 0.5f).Length + 300);
            // BOUNTY's B is the only letter left of x = 66, in runes and in plain letters alike; Ink about (66, 0) signs those pixels below 0.
            int FirstLetter(Heading heading) => Ink(Sketched(Kind.Kill, "Boar", heading), top, 66, 0, c => c.g < 0.5f).Count(sign => sign < 0);
            // Both runes and Bounty put at least 40 more inked pixels left of x = 66 than no
            // heading does.
            Assert.True(FirstLetter(Heading.Runes) > FirstLetter(Heading.None) + 40);
            Assert.True(FirstLetter(Heading.Bounty) > FirstLetter(Heading.None) + 40);
            var icon = (UnityEngine.Texture2D)ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].texture;
            var hammer = Sketched(Kind.Gather, "Hammer", Heading.None);
            // The sum of signs shows which diagonal dominates, so the hammer drawn in the sketch
            // must lean the same way as the Hammer's item icon.
            Assert.Equal(Math.Sign(Ink(icon, 0, 16, 16, c => c.a > 0.5f).Sum()), Math.Sign(Ink(hammer, hammer.height / 4, 120, 170, c => c.g < 0.5f).Sum()));
        }
    }
}
