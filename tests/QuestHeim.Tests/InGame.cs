using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using QuestHeim;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuestHeim.Tests
{
    // The plugin, Harmony and the stand-in engine are process-wide, so every test runs alone.
    [CollectionDefinition("game", DisableParallelization = true)]
    public sealed class GameCollection { }

    /// <summary>
    /// Each test boots the stand-in world with the plugin in a fresh game folder, as the game
    /// stand-in program does, and acts through the same typed commands.
    /// </summary>
    [Collection("game")]
    public abstract class InGame : IDisposable
    {
        // One folder for the whole run: the plugin keeps its quest file's path for the process.
        protected static readonly string Dir = Path.Combine(Path.GetTempPath(), "questheim-tests-" + Environment.ProcessId);
        protected readonly GameSession Game = new GameSession();

        protected InGame()
        {
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            Game.Start(Dir);
        }

        public void Dispose() => Game.Stop();

        protected string Do(string line) => Game.Do(line);

        /// <summary>A board with its workbench beside the player, paid for from the bag.</summary>
        protected void BuildBoard()
        {
            foreach (var goods in new[] { "Wood 40", "Resin 4", "LeatherScraps 2" }) Do("spawn " + goods);
            Assert.Contains("Built", Do("build piece_workbench 0 6"));
            Assert.Contains("Built", Do("build quaririx_questheim_board 0 2"));
            Game.Wait(3);
        }

        /// <summary>
        /// Notices of the given kind put up on a clean board, under Global progression so that this
        /// character is offered the board's own cards.
        /// </summary>
        protected void Post(int count, string kind)
        {
            Do("set 2 - Notices/Boss Progression Global");
            Assert.Contains("\"posted\": " + count, Do("questheim post " + count + " clear " + kind));
            Game.Wait(1);
        }

        private protected NoticeBoard Board => UnityEngine.Object.FindObjectsByType<NoticeBoard>(FindObjectsSortMode.None).Single();

        protected string[] Notices() => Board.GetComponent<ZNetView>().GetZDO().GetString("QuestHeim.notices", "").Split(';');

        /// <summary>The first slot this character sees a notice in.</summary>
        protected int Slot() => Enumerable.Range(0, 10).First(i => !Do("look " + i).Contains("no notice"));

        protected static ItemDrop.ItemData[] Bag() => Player.m_localPlayer.GetInventory().GetAllItems().ToArray();

        private protected static Contract[] Carried() => Bag().Select(NoticeItem.ContractOf).Where(c => c != null).ToArray();

        protected int BagIndex(Func<ItemDrop.ItemData, bool> which) => Array.FindIndex(Bag(), i => which(i));

        /// <summary>Frames for a while of real time too, for the file watchers.</summary>
        protected void RealWait(double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Game.Wait(0.1f);
                Thread.Sleep(20);
            }
        }

        protected string Log() => File.ReadAllText(Path.Combine(Dir, "BepInEx", "LogOutput.log"));
    }
}
