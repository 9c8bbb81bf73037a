// The game stand-in program: one running game session. Start sets up the loader in a game folder, loads the
// console-command mod's stand-in and the plugin, boots the world from its data file and runs a few seconds of frames;
// Do runs one typed command (as a player at the keyboard or in the console would) and gives back what it printed;
// Wait runs frames; Stop takes it all down so another session can start in the same process. Program.cs and the
// tests both drive the game through this class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Capture swaps the console writer for a buffer around Start's boot and each Do, so whatever the
/// game, the plugin and the commands write to the console comes back as text; a nested Capture
/// returns an empty string and leaves the outer one to collect it all. Do trims the line, hands it
/// to Run, turns an exception into an "error:" line and then steps one 0.05 s frame while a world
/// runs. Run matches the first word case-insensitively and accepts quit or exit even with no world;
/// every other command needs a running world and a local player, and a command that lacks its
/// arguments falls past the switch to ClaudeTools.TryRun, then to the help text when no command of
/// that name is registered there. The board, slot and chest commands act on the nearest piece of
/// the board prefab within 20 m, where slot N is the board's child notice_N and must be active.
/// Remove and kill report drops by comparing the ItemDrop objects found before and after, keeping
/// the new ones within 3 m of the spot.
/// </summary>
public sealed class GameSession
{
    public const string PluginGuid = "quaririx.questheim";
    public const string BoardPrefab = "quaririx_questheim_board";
    private const float Reach = 20f;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public string Dir { get; private set; }
    public bool Running { get; private set; }
    public bool Quit { get; private set; }
    public Player Player => Player.m_localPlayer;

    private StringBuilder _out;
    private TextWriter _saved;

    // The game folder dir (BepInEx/ goes under it), the world file (default: world.txt beside the program), the
    // player's name; mod false leaves the plugin out. host/join are the network options.
    // Gives what was printed on the way.
    public string Start(string dir, string world = null, string name = "Player", bool mod = true, int host = 0, int join = 0)
    {
        if (Running) Stop();
        try
        {
            return Capture(() => Boot(dir, world, name, mod, host, join));
        }
        catch
        {
            Stop();
            throw;
        }
    }

    private void Boot(string dir, string world, string name, bool mod, int host, int join)
    {
        Dir = Path.GetFullPath(dir);
        Directory.CreateDirectory(Dir);
        world = world ?? Path.Combine(AppContext.BaseDirectory, "world.txt");
        if (!File.Exists(world)) throw new FileNotFoundException("No world file " + world);
        Chainloader.Initialize(Dir);
        Chainloader.LoadPlugin(typeof(ClaudeTools));
        if (mod)
        {
            string from = Path.Combine(AppContext.BaseDirectory, "QuestHeim.dll");
            string to = Path.Combine(Paths.PluginPath, "QuestHeim");
            Directory.CreateDirectory(to);
            File.Copy(from, Path.Combine(to, "QuestHeim.dll"), true);
            Chainloader.LoadPlugins();
        }
        string player = string.IsNullOrWhiteSpace(name) ? "Player" : name;
        World.Boot(world, player, Dir, join == 0);
        if (host != 0) World.Host(host);
        if (join != 0) World.Join(join, player);
        Running = true;
        Quit = false;
        Frames.Step(0.05f);
        Wait(3f);
        System.Console.WriteLine("World " + ZNet.instance.GetWorldName() + " started: " + Player.GetPlayerName()
            + " at " + Where(Player.transform.position) + ", day " + EnvMan.instance.GetDay() + ", plugins: "
            + string.Join(", ", Chainloader.PluginInfos.Keys));
    }

    // Runs frames of 0.1 s (the last one shorter) until seconds of game time have passed.
    public void Wait(float seconds)
    {
        for (float left = seconds; left > 1e-4f; left -= 0.1f) Frames.Step(Math.Min(0.1f, left));
    }

    // The plugins unloaded, the world taken down, the engine emptied.
    public void Stop()
    {
        foreach (string guid in Chainloader.PluginInfos.Keys.ToList()) Chainloader.Unload(guid);
        World.Teardown();
        Frames.Reset();
        Localization.Reset();
        Running = false;
    }

    // One typed command; what it printed (the game's messages too), after a frame has run.
    public string Do(string line)
    {
        return Capture(() =>
        {
            try
            {
                Run((line ?? "").Trim());
            }
            catch (Exception e)
            {
                System.Console.WriteLine("error: " + e.Message);
            }
            if (Running) Frames.Step(0.05f);
        });
    }

    private string Capture(Action action)
    {
        bool outer = _out == null;
        if (outer)
        {
            _out = new StringBuilder();
            _saved = System.Console.Out;
            System.Console.SetOut(TextWriter.Synchronized(new StringWriter(_out)));
        }
        try
        {
            action();
        }
        finally
        {
            if (outer)
            {
                System.Console.SetOut(_saved);
            }
        }
        string text = outer ? _out.ToString().TrimEnd('\r', '\n') : "";
        if (outer) _out = null;
        return text;
    }

    private const string Help =
        "commands: devcommands | nocost | spawn ITEM [N] | setkey KEY | playerkey KEY | goto X Z | build PIECE [X Z] | remove"
        + " | look SLOT|board | use SLOT | altuse | inv | tooltip I | icon I FILE | open | put I [N] | get I [N] | chest | close"
        + " | kill CREATURE [by tame|minion [PREFAB]] | wait SECONDS | sleep | set SECTION/KEY VALUE | reload"
        + " | players | quit | a console command (questheim ...)";

    private void Run(string line)
    {
        string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        string cmd = w[0].ToLowerInvariant();
        if (cmd == "quit" || cmd == "exit")
        {
            Quit = true;
            Say("Bye.");
            return;
        }
        if (!Running || Player == null)
        {
            Say("No world is running.");
            return;
        }
        switch (cmd)
        {
            case "devcommands":
                Console.instance.SetCheatsEnabled(!Console.instance.IsCheatsEnabled());
                Say("Cheats: " + Console.instance.IsCheatsEnabled());
                return;
            case "nocost":
                Player.m_noPlacementCost = !Player.m_noPlacementCost;
                Say("No placement cost: " + Player.m_noPlacementCost);
                return;
            case "spawn" when w.Length > 1: Spawn(w[1], w.Length > 2 ? Int(w[2]) : 1); return;
            case "setkey" when w.Length > 1:
                ZoneSystem.instance.SetGlobalKey(w[1]);
                Say("World keys: " + string.Join(", ", ZoneSystem.instance.GetGlobalKeys()));
                return;
            case "playerkey" when w.Length > 1:
                Player.AddUniqueKey(w[1]);
                Say(Player.GetPlayerName() + "'s keys: " + string.Join(", ", Player.GetUniqueKeys()));
                return;
            case "goto" when w.Length > 2:
                Player.transform.position = new Vector3(Float(w[1]), Player.transform.position.y, Float(w[2]));
                Say(Player.GetPlayerName() + " is at " + Where(Player.transform.position));
                return;
            case "build" when w.Length > 1: Build(w[1], w.Length > 3 ? new Vector3(Float(w[2]), Player.transform.position.y, Float(w[3])) : FreeSpot()); return;
            case "remove": Remove(); return;
            case "look" when w.Length > 1: Look(w[1]); return;
            case "use" when w.Length > 1: Use(w[1], false); return;
            case "altuse": Use("board", true); return;
            case "inv": List("Bag", Player.GetInventory()); return;
            case "tooltip" when w.Length > 1: Tooltip(Int(w[1])); return;
            case "icon" when w.Length > 2: Icon(Int(w[1]), string.Join(" ", w.Skip(2))); return;
            case "open": Open(); return;
            case "put" when w.Length > 1: Move(true, Int(w[1]), w.Length > 2 ? Int(w[2]) : 0); return;
            case "get" when w.Length > 1: Move(false, Int(w[1]), w.Length > 2 ? Int(w[2]) : 0); return;
            case "chest":
                var box = OpenChest() ?? BoardChest(NearestBoard());
                if (box == null) Say("No chest open and no board near.");
                else List(Localization.instance.Localize(box.m_name), box.GetInventory());
                return;
            case "close": Close(); return;
            case "kill" when w.Length > 1: Kill(w); return;
            case "wait" when w.Length > 1:
                Wait(Float(w[1]));
                Say("Waited " + w[1] + " s: day " + EnvMan.instance.GetDay() + ", " + Clock());
                return;
            case "sleep":
                EnvMan.instance.SkipToMorning();
                Say("Slept until dawn of day " + EnvMan.instance.GetDay() + ".");
                Wait(3f);
                return;
            case "set" when w.Length > 2: Set(line.Substring(3).Trim()); return;
            case "reload": Reload(); return;
            case "players": Players(); return;
        }
        if (ClaudeTools.TryRun(line, out string printed))
        {
            Say(printed);
            return;
        }
        Say(Help);
    }

    private static void Say(string text) => System.Console.WriteLine(text);

    private static int Int(string s) => int.Parse(s, Inv);

    private static float Float(string s) => float.Parse(s, NumberStyles.Float, Inv);

    private static string Where(Vector3 p) => string.Format(Inv, "({0:0.##}, {1:0.##}, {2:0.##})", p.x, p.y, p.z);

    private static string Clock()
    {
        double t = ZNet.instance.GetTimeSeconds();
        return string.Format(Inv, "time {0:0.#} s ({1:0.00} of the day)", t, EnvMan.instance.GetDayFraction());
    }

    private static string Named(ItemDrop.ItemData item)
        => Localization.instance.Localize(item.m_shared.m_name) + (item.m_stack > 1 ? " x" + item.m_stack : "")
            + (item.m_dropPrefab != null ? " (" + item.m_dropPrefab.name + ")" : "");

    private void Spawn(string name, int count)
    {
        var prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null)
        {
            Say("No prefab called " + name + ".");
            return;
        }
        var drop = prefab.GetComponent<ItemDrop>();
        if (drop != null && Player.GetInventory().AddItem(prefab, count))
        {
            Say("Spawned " + count + " " + name + " into the bag.");
            return;
        }
        var at = Player.transform.position + Player.transform.forward * 2f;
        for (int i = 0; i < count; i++) Object.Instantiate(prefab, at + Vector3.right * (i * 0.5f), Quaternion.identity);
        Say("Spawned " + count + " " + name + " at " + Where(at) + (drop != null ? " (no room in the bag)" : "") + ".");
    }

    // Where the player aims: 2 m ahead, or further on while something stands there.
    private Vector3 FreeSpot()
    {
        var t = Player.transform;
        var at = t.position + t.forward * 2f;
        for (int i = 0; i < 10 && Piece.GetAllPieces().Any(p => Vector3.Distance(p.transform.position, at) < 1.5f); i++) at += t.forward * 2f;
        return at;
    }

    private void Build(string piece, Vector3 at)
    {
        var placed = Player.Build(piece, at);
        Say(placed != null ? "Built " + piece + " at " + Where(placed.transform.position) + "." : "Not built: " + piece + ".");
    }

    private void Remove()
    {
        var piece = Piece.GetAllPieces().Where(p => p != null).OrderBy(p => Vector3.Distance(p.transform.position, Player.transform.position)).FirstOrDefault();
        if (piece == null || Vector3.Distance(piece.transform.position, Player.transform.position) > Reach)
        {
            Say("No piece within " + Reach + " m.");
            return;
        }
        string name = Utils.GetPrefabName(piece.gameObject);
        var around = piece.transform.position;
        var before = new HashSet<ItemDrop>(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
        if (!Player.RemovePiece(piece))
        {
            Say("Can't remove " + name + ".");
            return;
        }
        var dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => !before.Contains(d) && Vector3.Distance(d.transform.position, around) < 3f).Select(d => Named(d.m_itemData)).ToList();
        Say("Removed " + name + (dropped.Count > 0 ? ": dropped " + string.Join(", ", dropped) : ": nothing dropped") + ".");
    }

    // --- the board ---

    private GameObject NearestBoard()
    {
        var piece = Piece.GetAllPieces().Where(p => p != null && Utils.GetPrefabName(p.gameObject) == BoardPrefab)
            .OrderBy(p => Vector3.Distance(p.transform.position, Player.transform.position)).FirstOrDefault();
        return piece != null && Vector3.Distance(piece.transform.position, Player.transform.position) <= Reach ? piece.gameObject : null;
    }

    private GameObject Board()
    {
        var board = NearestBoard();
        if (board == null) Say("No QuestHeim board within " + Reach + " m.");
        return board;
    }

    private GameObject Slot(GameObject board, int slot)
    {
        var anchor = board.transform.Find("notice_" + slot);
        if (anchor == null) Say("The board has no slot " + slot + ".");
        else if (!anchor.gameObject.activeInHierarchy) Say("(no notice in slot " + slot + ")");
        else return anchor.gameObject;
        return null;
    }

    // The slot's or the board face's own scripts, as the game's hover and use reach them.
    private static T Own<T>(GameObject go) where T : class => go.GetComponents<MonoBehaviour>().OfType<T>().FirstOrDefault();

    private void Look(string what)
    {
        var board = Board();
        bool face = what.Equals("board", StringComparison.OrdinalIgnoreCase);
        var target = board == null ? null : face ? board : Slot(board, Int(what));
        if (target == null) return;
        var hover = Own<Hoverable>(target);
        string text = hover != null ? Localization.instance.Localize(hover.GetHoverText()) : "";
        Say(text.Length > 0 ? text : "(nothing to read on " + (face ? "the board" : "slot " + what) + ")");
    }

    private void Use(string what, bool alt)
    {
        var board = Board();
        var target = board == null ? null : alt ? board : Slot(board, Int(what));
        if (target == null) return;
        var use = Own<Interactable>(target);
        if (use == null || !use.Interact(Player, false, alt)) Say("(nothing happened)");
    }

    // --- the bag and the chest ---

    private static void List(string title, Inventory inventory)
    {
        var items = inventory.GetAllItems();
        Say(title + ": " + items.Count + " item(s), " + inventory.GetEmptySlots() + " empty slot(s)");
        for (int i = 0; i < items.Count; i++) Say("  " + i + ": " + Named(items[i]));
    }

    private ItemDrop.ItemData Item(Inventory inventory, int index, string where)
    {
        var items = inventory.GetAllItems();
        if (index >= 0 && index < items.Count) return items[index];
        Say("No item " + index + " in the " + where + ".");
        return null;
    }

    private void Tooltip(int index)
    {
        var item = Item(Player.GetInventory(), index, "bag");
        if (item == null) return;
        Say(Localization.instance.Localize(item.m_shared.m_name));
        Say(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, 1f, -1, false));
    }

    private void Icon(int index, string file)
    {
        var item = Item(Player.GetInventory(), index, "bag");
        if (item == null) return;
        var sprite = item.GetIcon();
        if (sprite == null || sprite.texture == null)
        {
            Say("It has no icon.");
            return;
        }
        var tex = sprite.texture;
        if (!tex.isReadable)
        {
            var rt = RenderTexture.GetTemporary(tex.width, tex.height);
            Graphics.Blit(tex, rt);
            var was = RenderTexture.active;
            RenderTexture.active = rt;
            tex = new Texture2D(rt.width, rt.height);
            tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            tex.Apply();
            RenderTexture.active = was;
            RenderTexture.ReleaseTemporary(rt);
        }
        var r = sprite.rect;
        if ((int)r.width != tex.width || (int)r.height != tex.height)
        {
            var part = new Texture2D((int)r.width, (int)r.height);
            part.SetPixels(tex.GetPixels((int)r.x, (int)r.y, (int)r.width, (int)r.height));
            part.Apply();
            tex = part;
        }
        string path = Path.GetFullPath(file);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, tex.EncodeToPNG());
        Say("Icon " + sprite.name + " (" + tex.width + "x" + tex.height + ") written to " + path + ".");
    }

    private static Container BoardChest(GameObject board) => board != null ? board.GetComponentInChildren<Container>(true) : null;

    private static Container OpenChest() => InventoryGui.instance != null ? InventoryGui.instance.GetCurrentContainer() : null;

    private void Open()
    {
        var box = BoardChest(Board());
        if (box == null) return;
        if (!Player.OpenContainer(box)) Say("It won't open.");
        else if (OpenChest() == box) List("Opened " + Localization.instance.Localize(box.m_name), box.GetInventory());
    }

    // put: from the bag into the open chest; get: back. Count 0: the whole stack.
    private void Move(bool put, int index, int count)
    {
        var box = OpenChest();
        if (box == null)
        {
            Say("No chest is open (open first).");
            return;
        }
        var from = put ? Player.GetInventory() : box.GetInventory();
        var to = put ? box.GetInventory() : Player.GetInventory();
        var item = Item(from, index, put ? "bag" : "chest");
        if (item == null) return;
        string name = Named(item);
        int n = count > 0 ? Math.Min(count, item.m_stack) : item.m_stack;
        Say(to.MoveItemToThis(from, item, n) ? (put ? "Put " : "Took ") + n + " of " + name + (put ? " into the chest." : " into the bag.")
            : "No room for " + name + ".");
    }

    private void Close()
    {
        var box = OpenChest();
        if (box == null)
        {
            Say("No chest is open.");
            return;
        }
        Player.CloseContainer();
        Say("Closed " + Localization.instance.Localize(box.m_name) + " (in use: " + box.IsInUse() + ").");
    }

    // --- creatures ---

    // The creature dies beside the player, its last hit by the player, by a tame that follows the player or by a
    // minion the player summoned.
    private void Kill(string[] w)
    {
        string how = w.Length > 3 && w[2] == "by" ? w[3].ToLowerInvariant() : "";
        string helperName = w.Length > 4 ? w[4] : how == "minion" ? "Skeleton" : "Boar";
        if (how != "" && how != "tame" && how != "minion")
        {
            Say("kill CREATURE [by tame|minion [PREFAB]]");
            return;
        }
        var victim = Player.SpawnCreature(w[1], 2f);
        if (victim == null)
        {
            Say("No creature called " + w[1] + ".");
            return;
        }
        Character attacker = Player;
        if (how != "")
        {
            attacker = how == "tame" ? Player.SpawnTame(helperName) : Player.Summon(helperName);
            if (attacker == null)
            {
                Say("No " + how + " " + helperName + " could be made.");
                ZNetScene.instance.Destroy(victim.gameObject);
                return;
            }
            var ai = attacker.GetBaseAI() as MonsterAI;
            Say("A " + (how == "tame" ? "tame " : "minion ") + Utils.GetPrefabName(attacker.gameObject) + " follows "
                + (ai != null && ai.GetFollowTarget() == Player.gameObject ? Player.GetPlayerName() : "nobody") + ".");
        }
        var around = victim.transform.position;
        var before = new HashSet<ItemDrop>(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
        victim.Kill(attacker);
        var dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => !before.Contains(d) && Vector3.Distance(d.transform.position, around) < 3f).Select(d => Named(d.m_itemData)).ToList();
        Say((victim.IsDead() ? "Killed " : "Hit ") + w[1] + " at " + Where(around) + " by " + Utils.GetPrefabName(attacker.gameObject)
            + (dropped.Count > 0 ? ": it dropped " + string.Join(", ", dropped) : "") + ".");
        if (attacker != Player) ZNetScene.instance.Destroy(attacker.gameObject);
    }

    private void Players()
    {
        foreach (var p in Player.GetAllPlayers())
            Say(p.GetPlayerName() + " id " + p.GetPlayerID() + " at " + Where(p.transform.position) + (p == Player.m_localPlayer ? " (this machine)" : ""));
        Say((ZNet.instance.IsServer() ? "server" : "client") + ", " + ZNet.instance.GetPeers().Count + " peer(s)");
    }

    // --- the plugin ---

    private static BaseUnityPlugin Plugin() => Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info) ? info.Instance : null;

    // "SECTION/KEY VALUE": the key is the longest run of words that names a setting of the section.
    private void Set(string text)
    {
        var plugin = Plugin();
        int slash = text.IndexOf('/');
        if (plugin == null || slash < 0)
        {
            Say(plugin == null ? "QuestHeim isn't loaded." : "set SECTION/KEY VALUE");
            return;
        }
        string section = text.Substring(0, slash).Trim();
        string[] rest = text.Substring(slash + 1).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        for (int n = rest.Length - 1; n >= 1; n--)
        {
            var entry = plugin.Config[section, string.Join(" ", rest.Take(n))];
            if (entry == null) continue;
            entry.SetSerializedValue(string.Join(" ", rest.Skip(n)));
            Say(entry.Definition.Section + "/" + entry.Definition.Key + " = " + entry.GetSerializedValue());
            return;
        }
        Say("No setting " + text.Substring(0, slash).Trim() + "/" + string.Join(" ", rest.Take(Math.Max(1, rest.Length - 1))) + ".");
    }

    private void Reload()
    {
        var plugin = Plugin();
        if (plugin == null)
        {
            Say("QuestHeim isn't loaded.");
            return;
        }
        var type = plugin.GetType();
        Chainloader.Unload(PluginGuid);
        Chainloader.LoadPlugin(type);
        Say(Plugin() != null ? "Reloaded " + Plugin().Info + "." : "QuestHeim didn't load again.");
    }
}
