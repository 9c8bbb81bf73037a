/*
 * Runs multiplayer checks with several game programs in separate processes that connect over a
 * local port. It also checks, in a single process, how synced text sent in parts is put back
 * together. GameProcess starts one instance, writes lines to its input and collects everything it
 * prints, so tests wait on printed text rather than fixed delays. The host reads an admin list:
 * its settings reach players who join, a non-admin's edit is undone, and an admin's edit is taken
 * and passed on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using LandeNo.Shared;
using QuestHeim;
using Xunit;

namespace QuestHeim.Tests
{
    /// <summary>A game stand-in program in its own process, typed at as a player would.</summary>
    internal sealed class GameProcess : IDisposable
    {
        /// <summary>
        /// _out collects stdout and stderr in the order they arrive. The handlers run on other
        /// threads, so every read and write takes the lock.
        /// </summary>
        private readonly Process _process;
        private readonly StringBuilder _out = new StringBuilder();

        public GameProcess(string dir, string name, string network)
        {
            // Game.dll sits beside the test assembly. dir gives each instance its own folder, and
            // network is --host or --join followed by a port.
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Game.dll")}\" --dir \"{dir}\" --name {name} {network}")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            // Reading starts only after both handlers are attached, so no early line is lost.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Printed { get { lock (_out) return _out.ToString(); } }

        /// <summary>
        /// Each line ends with a newline, as when a player presses Enter.
        /// </summary>
        public void Type(string line) => _process.StandardInput.WriteLine(line);

        /// <summary>Waits until the text has been printed count times in all.</summary>
        public void WaitFor(string text, int count = 1, int seconds = 40)
        {
            // Checks every 100 ms. On timeout the failure message includes the whole output.
            var clock = Stopwatch.StartNew();
            while (Occurrences(Printed, text) < count)
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "Never printed \"" + text + "\":\n" + Printed);
                Thread.Sleep(100);
            }
        }

        private static int Occurrences(string all, string text)
        {
            int n = 0;
            // Each search restarts one character after the last hit, so overlapping hits count:
            // "aa" occurs twice in "aaa".
            for (int at = all.IndexOf(text, StringComparison.Ordinal); at >= 0; at = all.IndexOf(text, at + 1, StringComparison.Ordinal)) n++;
            return n;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. InvalidOperationException covers a process
            // that exits between the check and the kill.
            try { if (!_process.HasExited) _process.Kill(true); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }

    public sealed class NetworkTests : InGame
    {
        [Fact]
        public void SyncedSettings_TheHostsApply_OnlyAnAdminsEditIsTaken_AndTheBoardNeedsHostOrAdmin()
        {
            // Picks a port per test process from 27000 to 28999: process id 12345 gives 27345, so
            // parallel runs seldom share a port.
            int port = 27000 + Environment.ProcessId % 2000;
            string root = Path.Combine(Dir, "net");
            Directory.CreateDirectory(Path.Combine(root, "host"));
            // Boss is on the host's admin list and Guest is not.
            File.WriteAllText(Path.Combine(root, "host", "adminlist.txt"), "Boss\n");
            using var host = new GameProcess(Path.Combine(root, "host"), "Hosty", "--host " + port);
            host.WaitFor("World Lanternvale started");
            using var guest = new GameProcess(Path.Combine(root, "guest"), "Guest", "--join " + port);
            guest.WaitFor("Settings from the server apply while you play here");
            using var admin = new GameProcess(Path.Combine(root, "admin"), "Boss", "--join " + port);
            admin.WaitFor("Settings from the server apply while you play here");

            host.Type("set 2 - Notices/Max Active Quests 3");
            guest.WaitFor("Max Active Quests = 3");
            guest.Type("set 2 - Notices/Max Active Quests 7");
            // The guest's edit to 7 is undone and it prints the host's 3 again. The trailing
            // newline makes the match end right after the 3.
            guest.WaitFor("2 - Notices/Max Active Quests = 3\n".Replace("\n", Environment.NewLine));
            admin.Type("set 2 - Notices/Max Active Quests 5");
            // The admin's edit reaches the host, is logged with the admin's name, and spreads to
            // the other guest.
            host.WaitFor("Admin Boss set 2 - Notices/Max Active Quests = 5");
            guest.WaitFor("Max Active Quests = 5");

            // Both joiners get the board's full cost and a workbench, then try to build at the
            // same spot.
            foreach (var game in new[] { guest, admin })
                foreach (var line in new[] { "spawn Wood 40", "spawn Resin 4", "spawn LeatherScraps 2", "build piece_workbench 0 6", "build quaririx_questheim_board 0 2" })
                    game.Type(line);
            guest.WaitFor("Only the server or an admin can build a quest board");
            admin.WaitFor("Built quaririx_questheim_board");

            // A kill by the host's player, beside the admin's, counts on the admin's notice.
            host.Type("set 2 - Notices/Boss Progression Global");
            admin.WaitFor("Boss Progression = Global");
            // The slot of the one posted card is not known, so every slot from 0 to 9 is tried.
            foreach (var line in new[] { "devcommands", "questheim post 1 clear kill", "wait 1", "use 0", "use 1", "use 2", "use 3", "use 4", "use 5", "use 6", "use 7", "use 8", "use 9" })
                admin.Type(line);
            admin.WaitFor("Quest taken: Kill ");
            // The target is read from the reply as the word after the count.
            string target = Regex.Match(admin.Printed, @"Quest taken: Kill \d+ (\S+)").Groups[1].Value;
            host.Type("kill " + target);
            admin.WaitFor(target + ": 1/");
        }

        [Fact]
        public void SyncedText_PartsOutOfOrderOrTooManyAreDropped_AndACompleteTextApplies()
        {
            // This instance acts as a client. A loop socket pair gives it a connected peer with
            // uid 42 that serves as the server.
            ZNet.instance.m_isServer = false;
            ZLoopSocket.Pair("me", "server", out var mine, out _);
            var server = new ZNetPeer(mine, true) { m_uid = 42 };
            ZNet.instance.AddPeer(server);
            // OnText is non-public, so it is reached by reflection and called with the peer's rpc
            // and a package.
            var onText = typeof(ServerSettings).GetMethod("OnText", BindingFlags.NonPublic | BindingFlags.Instance);
            var plain = new ZPackage();
            plain.Write("[boars]\nKill = Boar, 3\nReward = Coins, 5\n");
            // The payload is a bool followed by the nested quest text package, and its bytes are
            // cut into two halves.
            var whole = new ZPackage();
            whole.Write(false);
            whole.Write(plain);
            byte[] data = whole.GetArray();
            int half = data.Length / 2;
            void Send(int part, int parts, byte[] slice)
            {
                var pkg = new ZPackage();
                // Each part carries the text key, its index, the part count and its slice of
                // bytes.
                pkg.Write("custom-quests");
                pkg.Write(part);
                pkg.Write(parts);
                pkg.Write(slice);
                onText.Invoke(Plugin.Synced, new object[] { server.m_rpc, new ZPackage(pkg.GetArray()) });
            }
            byte[] first = data[..half], second = data[half..];
            int was = CustomQuests.Revision;
            // Part 1 arriving before part 0 is dropped, and a part 0 claiming 200 parts is dropped
            // as too many, so Revision does not change.
            Send(1, 2, second);
            Send(0, 200, first);
            Assert.Equal(was, CustomQuests.Revision);
            Assert.Contains("part 1 came out of order", Log());
            Assert.Contains("part 0 of 200", Log());
            // The same halves sent in order complete the text, which then applies and is reported
            // as coming from the server.
            Send(0, 2, first);
            Send(1, 2, second);
            Assert.NotEqual(was, CustomQuests.Revision);
            Assert.True(Plugin.Synced.TextFromServer("custom-quests"));
        }
    }
}
