/*
 * Drives the plugin end to end inside a running world, one job per test: settings and quest files
 * at start, building and removing the board, dawn posting, reading, taking, kill counting, handing
 * in, abandoning, live quest edits, the console command, discovery and reload. Each test inherits
 * InGame, sets up its world with InGame's helpers, and then checks the replies, the bag, the
 * board's synced notice slots and the log. Under the default removal setting a taken card stays on
 * the board for other players. Setting removal to Everyone takes the card off the board for all.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using QuestHeim;
using UnityEngine;
using Xunit;

namespace QuestHeim.Tests
{
    /// <summary>One test a job of the plugin, through the typed commands a player gives.</summary>
    public sealed class JobTests : InGame
    {
        [Fact]
        public void Start_WritesSettingsAndQuestFile_AndPutsTheBoardInTheHammer()
        {
            // Start must have written both files before any test runs. The sections are found by
            // their header text, so renaming one breaks this check.
            var config = File.ReadAllText(Path.Combine(Dir, "BepInEx", "config", "quaririx.questheim.cfg"));
            foreach (var section in new[] { "[1 - Building]", "[2 - Notices]", "[3 - Rewards]", "[5 - Your notices]" })
                Assert.Contains(section, config);
            Assert.Contains("[hunt_boars]", File.ReadAllText(Path.Combine(Dir, "BepInEx", "plugins", "QuestHeim", "quests.cfg")));
            // The board is found among the Hammer's build pieces by its prefab name. Single fails
            // when there is no such entry and when there are two, so it also catches a double
            // registration.
            var table = ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            var piece = table.m_pieces.Single(p => p.name == "quaririx_questheim_board").GetComponent<Piece>();
            // The expected text follows the order of m_resources, so reordering the default cost
            // fails this check even if the items are the same.
            Assert.Equal("Wood:20, Resin:4, LeatherScraps:2",
                string.Join(", ", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
            Assert.Equal("piece_workbench", piece.m_craftingStation.name);
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("quaririx_questheim_notice"));
        }

        [Fact]
        public void Build_TakesTheCost_RefusesTooClose_AndRemovalGivesNothingBack()
        {
            Do("spawn Wood 40");
            // With no station nearby, building at 0 2 is refused with a crafting station message,
            // and none of the cost is taken.
            Assert.Contains("crafting station", Do("build quaririx_questheim_board 0 2"));
            BuildBoard();
            // The 20 here is the board's Wood:20 default cost, so 80 - 10 - 20 leaves 50.
            Assert.Equal(80 - 10 - 20, Bag().Where(i => i.m_dropPrefab.name == "Wood").Sum(i => i.m_stack));
            Assert.DoesNotContain(Bag(), i => i.m_dropPrefab.name == "Resin");
            // This cost names an unknown item, so the whole list is rejected and logged. The board
            // keeps its Wood:20 cost, which the Wood count after the second build confirms.
            Do("set 1 - Building/Cost Wood:1, NoSuchThing:2");
            Assert.Contains("no item called \"NoSuchThing\"", Log());
            Do("spawn Wood 40");
            // The 13 m fits a board at 0 2 measured from 10 10: √(10² + 8²) ≈ 12.8, shown rounded.
            // The reply also names the 50 m least spacing.
            Assert.Contains("Too close to another quest board (13 m, at least 50 m)", Do("build quaririx_questheim_board 10 10"));
            foreach (var goods in new[] { "Resin 4", "LeatherScraps 2" }) Do("spawn " + goods);
            // At 200 200 the spot is far from the first board, and a workbench goes up beside it
            // because the board needs one.
            Do("goto 200 200");
            Do("build piece_workbench 200 206");
            Assert.Contains("Built", Do("build quaririx_questheim_board 200 202"));
            // The 50 left from before plus 40 spawned makes 90. The second build takes 10 and 20
            // again, leaving 60, so the rejected cost never applied.
            Assert.Equal(90 - 10 - 20, Bag().Where(i => i.m_dropPrefab.name == "Wood").Sum(i => i.m_stack));
            Do("goto 0 3");
            Do("remove");
            // Removal is checked only after the wait. Exactly one of the two boards must remain,
            // and no Resin may come back.
            Game.Wait(1);
            Assert.Single(UnityEngine.Object.FindObjectsByType<NoticeBoard>(FindObjectsSortMode.None));
            Assert.DoesNotContain(Bag(), i => i.m_dropPrefab.name == "Resin");
        }

        [Fact]
        public void Build_ByNeitherHostNorAdmin_IsRefused_AndTheBoardCantBeRemoved()
        {
            BuildBoard();
            // Clearing m_isServer makes this instance act as a client, and the build is refused.
            ZNet.instance.m_isServer = false;
            Do("spawn Wood 40");
            Assert.Contains("Only the server or an admin", Do("build quaririx_questheim_board 80 80"));
            Do("goto 0 3");
            // A remove from the same client is refused as well, so the board count stays at one.
            Do("remove");
            Assert.Single(UnityEngine.Object.FindObjectsByType<NoticeBoard>(FindObjectsSortMode.None));
        }

        [Fact]
        public void Dawn_PostsBetweenTheFewestAndTheCap_ThenRefreshes()
        {
            // Lowering the cap to 5 lets the test tell a full board from a partly filled one.
            Do("set 2 - Notices/Most notices on a board 5");
            BuildBoard();
            // A freshly built board holds only empty slots, because posting waits for dawn.
            Assert.All(Notices(), n => Assert.Equal("", n));
            Do("sleep");
            Game.Wait(3);
            var first = Notices().Where(n => n != "").ToList();
            // The first dawn posts at least four cards and at most the cap of five.
            Assert.InRange(first.Count, 4, 5);
            Do("sleep");
            Game.Wait(3);
            var later = Notices().Where(n => n != "").ToList();
            Assert.Equal(5, later.Count);
            // The next dawn fills all five slots and replaces every card, so no card text from the
            // first set appears again.
            Assert.Empty(later.Intersect(first));
            // A card whose target the world no longer has comes down.
            var slots = Notices();
            // Contract.Write produces the text stored in a slot, so a hand-made card with an
            // unknown target can be placed into the first filled slot.
            slots[Array.FindIndex(slots, n => n != "")] = new Contract { Kind = Kind.Kill, Target = "Gone", Count = 1, Reward = "Coins:1", Id = "x" }.Write();
            // The slots are kept in the board's ZDO under QuestHeim.notices as one ';'-joined
            // string. Writing that string is how the board learns of the change.
            Board.GetComponent<ZNetView>().GetZDO().Set("QuestHeim.notices", string.Join(";", slots));
            Game.Wait(3);
            // The count drops from five to four: the bad card is taken down and its slot stays
            // empty through the wait.
            Assert.Equal(4, Notices().Count(n => n != ""));
        }

        [Fact]
        public void Read_ShowsKindLineAndReward_AndTheSketchUnderGlobalProgression()
        {
            BuildBoard();
            Do("questheim post 1 clear kill");
            Game.Wait(1);
            // Under PerPlayer progression the card is this character's own draw, on the Gather paper.
            var paper = Board.transform.Find("notice_" + Slot() + "/paper").GetComponent<MeshRenderer>();
            Assert.Equal("questheim_paper_Gather", paper.sharedMaterial.name);
            Post(1, "gather");
            // The text for that slot must carry the kind word, a Bring line and the reward.
            var text = Do("look " + Slot());
            Assert.Contains("Gathering", text);
            Assert.Contains("Bring ", text);
            Assert.Contains("Reward: ", text);
            paper = Board.transform.Find("notice_" + Slot() + "/paper").GetComponent<MeshRenderer>();
            // The sketch material is kept by reference so the next check can tell it was replaced,
            // not just edited.
            var sketch = paper.sharedMaterial;
            Assert.StartsWith("questheim_sketch_", sketch.name);
            Do("set 5 - Your notices/Heading None");
            // Changing the heading setting redraws the card at once, and the paper gets a new
            // material object.
            Assert.NotSame(sketch, paper.sharedMaterial);
        }

        [Fact]
        public void Take_PutsTheNoticeInTheBag_GoneForThisCharacter_UpToMaxActiveQuests()
        {
            BuildBoard();
            Post(3, "gather");
            int slot = Slot();
            Assert.Contains("Quest taken", Do("use " + slot));
            Assert.Single(Carried());
            // For this character the slot now reads as empty, yet all three cards remain on the
            // board under the default removal setting.
            Assert.Contains("no notice", Do("look " + slot));
            Assert.Equal(3, Notices().Count(n => n != ""));
            Do("use " + Slot());
            // The cap on active quests is two here: the second take succeeds, the third is
            // refused, and the bag still holds two notices.
            Assert.Contains("You already have 2 active quests", Do("use " + Slot()));
            Assert.Equal(2, Carried().Length);
        }

        [Fact]
        public void Take_WithEveryoneRemoval_ClaimsTheCardFromTheBoard()
        {
            // With removal set to Everyone, taking a card clears it from the board itself.
            Do("set 2 - Notices/Notice Removal Everyone");
            BuildBoard();
            Post(2, "gather");
            Do("use " + Slot());
            Game.Wait(1);
            Assert.Single(Carried());
            // Two cards posted and one taken leaves one card on the board after the wait.
            Assert.Equal(1, Notices().Count(n => n != ""));
        }

        [Fact]
        public void Kills_ByThePlayerAndItsTame_CountOnTheNotice()
        {
            BuildBoard();
            Post(1, "kill");
            Do("use " + Slot());
            var quest = Carried().Single();
            // The tame's kill comes first: a kill notice here asks for at least two, so it counts as 1/N.
            string last = Do("kill " + quest.Target + " by tame");
            Assert.Contains(": 1/" + quest.Count, last);
            // The loop starts at 1 because the tame's kill has already counted, so Count - 1 more
            // kills by the player finish the quest.
            for (int i = 1; i < quest.Count; i++) last = Do("kill " + quest.Target);
            Assert.Contains("Quest done", last);
        }

        [Fact]
        public void NoticeItem_TooltipShowsTheQuest_AndTheIconChangesWhenDone()
        {
            BuildBoard();
            Post(1, "kill");
            Do("use " + Slot());
            var quest = Carried().Single();
            // The notice's bag index is used by both the tooltip command and the icon command.
            int index = BagIndex(i => NoticeItem.Is(i));
            var tip = Do("tooltip " + index);
            Assert.Contains(quest.Line(), tip);
            Assert.Contains("Killed 0/" + quest.Count, tip);
            string before = Path.Combine(Dir, "before.png"), after = Path.Combine(Dir, "after.png");
            // The icon is saved to a file before and after the quest is done. Different bytes show
            // the icon was redrawn.
            Do("icon " + index + " " + before);
            for (int i = 0; i < quest.Count; i++) Do("kill " + quest.Target);
            Assert.Contains("Done", Do("tooltip " + index));
            Do("icon " + index + " " + after);
            Assert.NotEqual(File.ReadAllBytes(before), File.ReadAllBytes(after));
        }

        [Fact]
        public void HandIn_TooFewIsRefused_ThenTheGoodsArePaid()
        {
            BuildBoard();
            Post(1, "gather");
            Do("use " + Slot());
            var quest = Carried().Single();
            // Putting only the notice into the board's chest and closing it asks for payment,
            // which is refused while the goods are missing.
            Do("open");
            Do("put " + BagIndex(i => NoticeItem.Is(i)));
            Assert.Contains("Not enough yet", Do("close"));
            Do("spawn " + quest.Target + " " + quest.Count);
            Do("open");
            // Exactly the count asked for, from as many stacks as it takes: the bag may hold more of it.
            for (int left = quest.Count, at, n; left > 0; left -= n)
            {
                at = BagIndex(i => i.m_dropPrefab.name == quest.Target);
                // Example: 30 asked with stacks of 20 and 50 in the bag. The loop puts 20, then 10
                // from the next stack, and left reaches 0.
                n = Math.Min(left, Bag()[at].m_stack);
                Do("put " + at + " " + n);
            }
            var paid = Do("close");
            Assert.Contains("Quest done: " + quest.Line(), paid);
            var chest = Board.GetComponentInChildren<Container>(true).GetInventory();
            // On payment the notice itself is taken out of the chest.
            Assert.DoesNotContain(chest.GetAllItems(), NoticeItem.Is);
            // What is left of the goods is what the reward itself gives of them.
            Assert.Equal(quest.RewardItems().Where(r => r.Key == quest.Target).Sum(r => r.Value),
                chest.GetAllItems().Where(i => i.m_dropPrefab.name == quest.Target).Sum(i => i.m_stack));
            Assert.Contains(chest.GetAllItems(), i => i.m_dropPrefab.name == "Coins");
            // The same notice again: the board remembers what it paid.
            NoticeItem.Give(Player.m_localPlayer, quest, false);
            Do("open");
            Do("put " + BagIndex(i => NoticeItem.Is(i)));
            Assert.Contains("already been paid", Do("close"));
        }

        [Fact]
        public void Abandon_GivesUpTheOldestQuest_AndTakesItsNoticeFromTheBag()
        {
            BuildBoard();
            Post(2, "gather");
            Do("use " + Slot());
            var oldest = Carried().Single();
            Do("use " + Slot());
            // altuse gives up the oldest quest, not the newest: the reply names the first card,
            // and only the second card stays carried.
            Assert.Contains("You gave up: " + oldest.Line(), Do("altuse"));
            Assert.DoesNotContain(Carried(), c => c.Id == oldest.Id);
            Assert.Single(Carried());
        }

        [Fact]
        public void CustomQuests_AnEditApplies_AndOneWithAnErrorKeepsThePrevious()
        {
            BuildBoard();
            Do("sleep");
            Game.Wait(3);
            var posted = Notices();
            string file = Path.Combine(Dir, "BepInEx", "plugins", "QuestHeim", "quests.cfg");
            // Revision changes only when a quest file is accepted, so comparing it tells applied
            // edits from rejected ones.
            int was = CustomQuests.Revision;
            File.WriteAllText(file, "[wood]\nTitle = Wood|for the hall\nDeliver = Wood, 30\nReward = Coins, 50\n");
            RealWait(2);
            int edited = CustomQuests.Revision;
            Assert.NotEqual(was, edited);
            Game.Wait(3);
            // The next dawn posts from the new quests, so the board's slots differ from before.
            Assert.NotEqual(posted, Notices());
            // This edit has no Reward line, so parsing fails. Revision stays the same and the log
            // says the previous quests are kept.
            File.WriteAllText(file, "[wood]\nDeliver = Wood, 30\n");
            RealWait(2);
            Assert.Equal(edited, CustomQuests.Revision);
            Assert.Contains("Keeping the previous quests", Log());
        }

        [Fact]
        public void ConsoleCommand_EachSubCommandAnswers()
        {
            BuildBoard();
            Assert.Contains("\"usage\"", Do("questheim"));
            // While this instance is the server, no sub-command's answer may contain the word
            // error.
            foreach (var sub in new[] { "boards", "names", "found", "spawns Boar", "sample 5", "gathers", "trophies", "post 2" })
                Assert.DoesNotContain("error", Do("questheim " + sub));
            Assert.Contains("\"notices\"", Do("questheim boards"));
            var sketch = Do("questheim sketch Kill Boar 7 runes");
            foreach (var png in new[] { "questheim_sketch_Kill_Boar_7_Runes.png", "questheim_icon_Kill_Boar_Runes.png" })
                Assert.Equal(0x89, File.ReadAllBytes(Path.Combine(Dir, "BepInEx", "claude", "shots", png))[0]);
            Assert.Contains("rect", sketch);
            ZNet.instance.m_isServer = false;
            // As a client, the post sub-command is refused with an error.
            Assert.Contains("error", Do("questheim post 1"));
        }

        [Fact]
        public void Discovery_OffersACreatureAndAGoodNoBuiltInListNames()
        {
            var found = Do("questheim found");
            // Hedgehog is on no built-in list, yet discovery offers it as a kill and offers its
            // quill as a good.
            Assert.Contains("Kill t0 Hedgehog", found);
            Assert.Contains("HedgehogQuill", found);
            // AllEntries includes what discovery found, not only the built-in lists.
            Assert.Contains(ContractData.AllEntries(), e => e.Prefab == "Hedgehog");
        }

        [Fact]
        public void Reload_TakesThePatchesOff_AndNoticesPointAtTheNewItem()
        {
            BuildBoard();
            Post(1, "gather");
            Do("use " + Slot());
            var old = NoticeItem.Prefab;
            Assert.Contains("Reloaded", Do("reload"));
            Assert.NotSame(old, NoticeItem.Prefab);
            var notice = Bag().Single(NoticeItem.Is);
            // The notice already in the bag is repointed to the new prefab, and its tooltip still
            // reads correctly.
            Assert.Same(NoticeItem.Prefab, notice.m_dropPrefab);
            Assert.Contains("Gathering", Do("tooltip " + BagIndex(NoticeItem.Is)));
            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), nameof(Container.SetInUse)));
            // A single prefix on Container.SetInUse after reload shows the old patches came off
            // before the new ones went on.
            Assert.Single(patches.Prefixes);
        }
    }
}
