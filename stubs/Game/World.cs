// Stand-in for the game's world start: reads the world file (world.txt; its format is at its top) into prefabs under an
// inactive holder, makes the game's singletons (ZNet with ZDOMan and ZRoutedRpc, ZoneSystem, EnvMan, InventoryGui,
// Console; Localization gets the file's words), fills ZNetScene and ObjectDB and runs their Awake (after the plugins
// loaded, as the game does) and spawns the local player at the origin. Host and Join start the network (NetTcp.cs).
// Teardown takes it all down again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Builds the world in two passes over the parsed file lines. The first pass makes an empty named
/// child of the holder for every line except world, word, spawn and veg, and rejects a name used
/// twice. The second adds components: item lines go first so costs and conversions find their
/// ItemDrop, and zonectrl lines go last so every spawn list they name exists. Station links wait in
/// s_later until all lines have run. The lookup tables and the root list are static and outlive
/// each call, so Boot starts with Teardown, and Host, Join and SpawnPlayer need a booted world.
/// </summary>
public static class World
{
    private sealed class Line
    {
        public string Kind, Name, Rest;
        public int No;
        public Dictionary<string, string> A = new Dictionary<string, string>();
        public string S(string key, string def = null) => A.TryGetValue(key, out var v) ? v : def;
        public float F(string key, float def) => A.TryGetValue(key, out var v) ? float.Parse(v, CultureInfo.InvariantCulture) : def;
        public int I(string key, int def) => A.TryGetValue(key, out var v) ? int.Parse(v, CultureInfo.InvariantCulture) : def;
        public bool B(string key) => A.TryGetValue(key, out var v) && v != "0" && v != "false";
        public string[] L(string key) => (S(key) ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
    }

    private static readonly List<GameObject> s_roots = new List<GameObject>();
    private static Dictionary<string, GameObject> s_made = new Dictionary<string, GameObject>();
    private static List<Action> s_later = new List<Action>();

    // The inactive holder of every prefab the world file made.
    public static GameObject Prefabs { get; private set; }
    public static string GameDir { get; private set; }

    // Boots the world: prefabs from worldFile, the singletons, ZNetScene's and ObjectDB's Awake, and the local player
    // (playerName, with a Hammer) at the origin. gameDir is the game folder (adminlist.txt), the current one by
    // default; server false makes a joining machine (ZNet.IsServer() false; the network adds the host as a peer).
    public static Player Boot(string worldFile, string playerName, string gameDir = null, bool server = true)
    {
        Teardown();
        GameDir = gameDir ?? Directory.GetCurrentDirectory();
        var lines = Read(worldFile);
        Prefabs = new GameObject("_WorldPrefabs");
        Prefabs.SetActive(false);
        s_made = new Dictionary<string, GameObject>();
        s_later = new List<Action>();
        foreach (var l in lines.Where(l => !new[] { "world", "word", "spawn", "veg" }.Contains(l.Kind)))
        {
            if (s_made.ContainsKey(l.Name)) throw new InvalidDataException(worldFile + " line " + l.No + ": " + l.Name + " twice");
            s_made[l.Name] = Child(l.Name);
        }
        var items = new List<GameObject>();
        var recipes = new List<Recipe>();
        var vegetation = new List<ZoneSystem.ZoneVegetation>();
        var lists = new Dictionary<string, SpawnSystemList>();
        var world = lines.FirstOrDefault(l => l.Kind == "world") ?? new Line { Name = "World" };
        foreach (var l in lines.OrderBy(l => l.Kind == "item" ? 0 : l.Kind == "zonectrl" ? 2 : 1))
        {
            try
            {
                var go = s_made.TryGetValue(l.Name, out var made) ? made : null;
                switch (l.Kind)
                {
                    case "world": break;
                    case "word": Localization.instance.AddWord(l.Name, l.Rest); break;
                    case "item": MakeItem(go, l); items.Add(go); break;
                    case "player": MakeCharacter(Net(go).AddComponent<Player>(), l, "Human", Character.Faction.Players); break;
                    case "creature": MakeCreature(go, l); break;
                    case "pickable":
                        var pick = Net(go).AddComponent<Pickable>();
                        pick.m_itemPrefab = Get(l.S("item"));
                        pick.m_amount = l.I("amount", 1);
                        pick.m_extraDrops = Table(l, "extra");
                        break;
                    case "rock": Net(go).AddComponent<MineRock>().m_dropItems = Table(l, "drops"); break;
                    case "rock5": Net(go).AddComponent<MineRock5>().m_dropItems = Table(l, "drops"); break;
                    case "destructible": Net(go).AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Table(l, "drops"); break;
                    case "tree":
                        var tree = Net(go).AddComponent<TreeBase>();
                        tree.m_dropWhenDestroyed = Table(l, "drops");
                        tree.m_logPrefab = Get(l.S("log"));
                        break;
                    case "log":
                        var log = Net(go).AddComponent<TreeLog>();
                        log.m_dropWhenDestroyed = Table(l, "drops");
                        if (l.S("sublog") != null) log.m_subLogPrefab = Get(l.S("sublog"));
                        break;
                    case "recipe": recipes.Add(MakeRecipe(l)); break;
                    case "spawn":
                        string listName = l.S("list") ?? "Spawnlist_" + l.S("biome", "Meadows").Split('|')[0];
                        if (!lists.TryGetValue(listName, out var list)) lists[listName] = list = Child(listName).AddComponent<SpawnSystemList>();
                        list.m_spawners.Add(new SpawnSystem.SpawnData
                        {
                            m_name = l.Name, m_prefab = Get(l.Name), m_enabled = !l.B("off"), m_biome = Biomes(l),
                            m_requiredGlobalKey = l.S("key", ""), m_requiredPersistentEvent = l.S("event", ""),
                            m_spawnAtNight = l.S("night") != "0", m_spawnAtDay = l.S("day") != "0"
                        });
                        break;
                    case "zonectrl":
                        var names = l.L("lists");
                        Net(go).AddComponent<SpawnSystem>().m_spawnLists = names.Length > 0 ? names.Select(n => lists[n]).ToList() : lists.Values.ToList();
                        break;
                    case "veg":
                        vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = l.Name, m_prefab = Get(l.Name), m_enable = !l.B("off"), m_biome = Biomes(l) });
                        break;
                    case "effect": go.AddComponent<TimedDestruction>().m_timeout = l.F("ttl", 1f); break;
                    case "piece": case "station": case "chest": case "smelter": case "cooking": case "fermenter": MakePiece(go, l); break;
                    default: throw new InvalidDataException("unknown kind " + l.Kind);
                }
            }
            catch (Exception e)
            {
                throw new InvalidDataException(worldFile + " line " + l.No + ": " + e.Message, e);
            }
        }
        // links to crafting stations, once every prefab has its components
        foreach (var link in s_later) link();

        var main = Root("_GameMain");
        var net = main.AddComponent<ZNet>();
        net.m_isServer = server;
        net.m_worldName = world.Name;
        net.m_worldUID = long.Parse(world.S("uid", "1"), CultureInfo.InvariantCulture);
        net.m_gameDir = GameDir;
        main.AddComponent<ZoneSystem>().m_vegetation = vegetation;
        var env = main.AddComponent<EnvMan>();
        env.m_dayLengthSec = world.I("day", 1200);
        main.AddComponent<InventoryGui>();
        main.AddComponent<Console>();
        main.SetActive(true);
        ZNet.instance.SetNetTime(double.Parse(world.S("start", "1.2"), CultureInfo.InvariantCulture) * env.m_dayLengthSec);

        var sceneRoot = Root("_ZNetScene");
        var scene = sceneRoot.AddComponent<ZNetScene>();
        foreach (var go in s_made.Values) (go.GetComponent<ZNetView>() != null ? scene.m_prefabs : scene.m_nonNetViewPrefabs).Add(go);
        sceneRoot.SetActive(true);
        var dbRoot = Root("_ObjectDB");
        var db = dbRoot.AddComponent<ObjectDB>();
        db.m_items.AddRange(items);
        db.m_recipes.AddRange(recipes);
        db.m_StatusEffects.AddRange(items.Select(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect).Where(s => s != null));
        dbRoot.SetActive(true);

        // the zone the player stands in is loaded, with its spawner
        var zone = scene.GetPrefab("_ZoneCtrl");
        if (zone != null) Object.Instantiate(zone, Vector3.zero, Quaternion.identity);
        return SpawnPlayer(playerName, Vector3.zero);
    }

    // Makes the booted world (server true) a host: it listens on 127.0.0.1:port for machines that join, which see
    // its player's name. Throws an IOException when the port is taken.
    public static void Host(int port)
    {
        if (ZNet.instance == null) throw new InvalidOperationException("Boot the world first.");
        ZNet.instance.Host(port, Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "");
    }

    // Joins the host on 127.0.0.1:port from a world booted with server false, as name (the host checks its
    // adminlist.txt against it; the local player's name by default). Tries for up to 10 s, then throws an IOException.
    // The host becomes a peer (m_onNewPeer) in the next frame; frames must keep running for the network to be served.
    public static void Join(int port, string name = null)
    {
        if (ZNet.instance == null) throw new InvalidOperationException("Boot the world first.");
        ZNet.instance.Join(port, name ?? (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : ""));
    }

    // A player of this machine at the spot, with a Hammer in its bag; its id comes from its name.
    public static Player SpawnPlayer(string playerName, Vector3 at)
    {
        var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer(playerName, ((long)playerName.GetStableHashCode() & 0xffffffffL) | 0x100000000L);
        var hammer = ZNetScene.instance.GetPrefab("Hammer");
        if (hammer != null) player.GetInventory().AddItem(hammer, 1);
        return player;
    }

    // Takes the world down: its networked objects, effects, players, the singletons and the prefabs. Localization
    // stays, with the plugins' words, as in the game (Localization.Reset() clears it).
    public static void Teardown()
    {
        if (InventoryGui.instance != null) InventoryGui.instance.Hide();
        var doomed = new List<GameObject>();
        if (ZNetScene.instance != null) doomed.AddRange(ZNetScene.instance.GetAllInstances().Select(v => v.gameObject));
        doomed.AddRange(Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None).Select(t => t.gameObject));
        doomed.AddRange(Object.FindObjectsByType<Player>(FindObjectsSortMode.None).Select(p => p.gameObject));
        doomed.AddRange(s_roots);
        doomed.Add(Prefabs);
        foreach (var go in doomed)
            if (go != null) Object.DestroyImmediate(go);
        s_roots.Clear();
        Prefabs = null;
        Player.m_localPlayer = null;
        ZNetView.m_initZDO = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }

    private static GameObject Root(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        s_roots.Add(go);
        return go;
    }

    private static GameObject Child(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Prefabs.transform, false);
        return go;
    }

    private static List<Line> Read(string path)
    {
        var lines = new List<Line>();
        int no = 0;
        foreach (string raw in File.ReadAllLines(path))
        {
            no++;
            string text = raw.Trim();
            if (text.Length == 0 || text[0] == '#') continue;
            // words split at spaces outside "quotes"
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false;
            foreach (char c in text + " ")
            {
                if (c == '"') quoted = !quoted;
                else if (!char.IsWhiteSpace(c) || quoted) word.Append(c);
                else if (word.Length > 0)
                {
                    words.Add(word.ToString());
                    word.Clear();
                }
            }
            var line = new Line { Kind = words[0], Name = words.Count > 1 ? words[1] : "", No = no };
            if (line.Kind == "word") line.Rest = text.Substring(text.IndexOf(line.Name, line.Kind.Length, StringComparison.Ordinal) + line.Name.Length).Trim();
            else
                foreach (string w in words.Skip(2))
                {
                    int eq = w.IndexOf('=');
                    line.A[eq < 0 ? w : w.Substring(0, eq)] = eq < 0 ? "1" : w.Substring(eq + 1);
                }
            lines.Add(line);
        }
        return lines;
    }

    private static GameObject Get(string name)
        => name != null && s_made.TryGetValue(name, out var go) ? go : throw new InvalidDataException("no prefab called " + name);

    private static ItemDrop Item(string name) => Get(name).GetComponent<ItemDrop>() ?? throw new InvalidDataException(name + " isn't an item");

    private static CraftingStation Station(string name) => Get(name).GetComponent<CraftingStation>() ?? throw new InvalidDataException(name + " isn't a station");

    private static GameObject Net(GameObject go)
    {
        go.AddComponent<ZNetView>();
        return go;
    }

    private static T Parse<T>(string text) => (T)System.Enum.Parse(typeof(T), text);

    private static Heightmap.Biome Biomes(Line l)
        => l.S("biome", "Meadows").Split('|').Aggregate(Heightmap.Biome.None, (all, b) => all | Parse<Heightmap.Biome>(b));

    private static int P(string[] parts, int at, int def) => parts.Length > at ? int.Parse(parts[at], CultureInfo.InvariantCulture) : def;

    // The token prefix + id in lower case, worded by name= or by the id spaced out ("LeatherScraps": "Leather Scraps").
    private static string Named(Line l, string prefix, string id)
    {
        var spaced = new StringBuilder();
        foreach (char c in id.Replace('_', ' '))
        {
            if (char.IsUpper(c) && spaced.Length > 0 && char.IsLower(spaced[spaced.Length - 1])) spaced.Append(' ');
            spaced.Append(spaced.Length == 0 ? char.ToUpperInvariant(c) : c);
        }
        Localization.instance.AddWord(prefix + id.ToLowerInvariant(), l.S("name") ?? spaced.ToString());
        return "$" + prefix + id.ToLowerInvariant();
    }

    private static DropTable Table(Line l, string key)
    {
        var table = new DropTable { m_dropMin = l.I("dmin", 1), m_dropMax = l.I("dmax", 1), m_dropChance = l.F("dchance", 1f), m_oneOfEach = l.B("oneeach") };
        foreach (var p in l.L(key).Select(e => e.Split(':')))
            table.m_drops.Add(new DropTable.DropData
            {
                m_item = Get(p[0]), m_stackMin = P(p, 1, 1), m_stackMax = P(p, 2, P(p, 1, 1)),
                m_weight = p.Length > 3 ? float.Parse(p[3], CultureInfo.InvariantCulture) : 1f
            });
        return table;
    }

    private static Piece.Requirement[] Cost(Line l)
        => l.L("cost").Select(e => e.Split(':')).Select(p => new Piece.Requirement
        {
            m_resItem = Item(p[0]), m_amount = P(p, 1, 1), m_recover = !(p.Length > 2 && p[2] == "false"), m_upgraderResource = p.Length > 2 && p[2] == "up"
        }).ToArray();

    private static void MakeItem(GameObject go, Line l)
    {
        var type = Parse<ItemDrop.ItemData.ItemType>(l.S("t", "Material"));
        int v = int.Parse(l.S("c", "808080"), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var color = new Color(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f, 1f);
        string kind = type.ToString();
        var shared = new ItemDrop.ItemData.SharedData
        {
            m_name = Named(l, "item_", go.name), m_description = l.S("desc", ""), m_itemType = type,
            m_maxStackSize = l.I("stack", kind == "Material" || kind == "Consumable" ? 50 : kind == "Trophy" ? 20 : kind == "Ammo" ? 100 : 1),
            m_weight = l.F("w", 1f), m_value = l.I("v", 0), m_teleportable = !l.B("noteleport"),
            m_food = l.F("food", 0f), m_foodStamina = l.F("stam", 0f), m_foodEitr = l.F("eitr", 0f), m_foodBurnTime = l.F("burn", 0f)
        };
        string shape = l.S("shape") ?? (kind == "Material" ? "square" : kind == "Consumable" ? "circle" : kind == "Trophy" ? "diamond" : kind == "Misc" ? "ring" : "bar");
        shared.m_icons = new[] { Icon(go.name, color, shape) };
        if (l.S("se") != null)
        {
            shared.m_consumeStatusEffect = ScriptableObject.CreateInstance<StatusEffect>();
            shared.m_consumeStatusEffect.name = shared.m_consumeStatusEffect.m_name = l.S("se");
        }
        if (l.S("pieces") != null)
        {
            shared.m_buildPieces = Child("_" + go.name + "PieceTable").AddComponent<PieceTable>();
            shared.m_buildPieces.m_pieces = l.L("pieces").Select(Get).ToList();
        }
        Net(go).AddComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData { m_shared = shared };
        var model = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Object.DestroyImmediate(model.GetComponent<Collider>());
        model.name = "model";
        model.transform.SetParent(go.transform, false);
        model.transform.localScale = Vector3.one * 0.3f;
        model.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = go.name + "_mat", color = color };
    }

    private static void MakeCreature(GameObject go, Line l)
    {
        Net(go);
        if (!l.B("noai")) go.AddComponent<MonsterAI>();
        MakeCharacter(go.AddComponent<Character>(), l, null, Parse<Character.Faction>(l.S("faction", "AnimalsVeg"))).m_boss = l.B("boss");
        if (l.S("drops") != null)
            go.AddComponent<CharacterDrop>().m_drops = l.L("drops").Select(e => e.Split(':')).Select(p => new CharacterDrop.Drop
            {
                m_prefab = Get(p[0]), m_chance = float.Parse(p[1], CultureInfo.InvariantCulture), m_amountMin = P(p, 2, 1), m_amountMax = P(p, 3, P(p, 2, 1))
            }).ToList();
    }

    private static Character MakeCharacter(Character c, Line l, string name, Character.Faction faction)
    {
        c.m_name = name ?? Named(l, "enemy_", c.gameObject.name);
        c.m_health = l.F("health", 10f);
        c.m_faction = faction;
        return c;
    }

    private static void MakePiece(GameObject go, Line l)
    {
        var piece = Net(go).AddComponent<Piece>();
        piece.m_name = Named(l, "piece_", go.name.StartsWith("piece_") ? go.name.Substring(6) : go.name);
        piece.m_resources = Cost(l);
        piece.m_category = Parse<Piece.PieceCategory>(l.S("cat", "Misc"));
        go.AddComponent<WearNTear>();
        if (l.S("station") != null) s_later.Add(() => piece.m_craftingStation = Station(l.S("station")));
        var conversions = l.L("conv").Select(e => e.Split('>', ':')).Select(p => (from: Item(p[0]), to: Item(p[1]), n: P(p, 2, 1))).ToList();
        switch (l.Kind)
        {
            case "station":
                var station = go.AddComponent<CraftingStation>();
                station.m_name = piece.m_name;
                station.m_rangeBuild = l.F("range", 20f);
                break;
            case "chest":
                var chest = go.AddComponent<Container>();
                var size = l.S("size", "4x2").Split('x');
                chest.m_name = piece.m_name;
                chest.m_width = int.Parse(size[0], CultureInfo.InvariantCulture);
                chest.m_height = int.Parse(size[1], CultureInfo.InvariantCulture);
                break;
            case "smelter":
                var smelter = go.AddComponent<Smelter>();
                smelter.m_name = piece.m_name;
                smelter.m_fuelItem = Item(l.S("fuel"));
                smelter.m_conversion = conversions.Select(c => new Smelter.ItemConversion { m_from = c.from, m_to = c.to }).ToList();
                break;
            case "cooking":
                var cooking = go.AddComponent<CookingStation>();
                cooking.m_name = piece.m_name;
                cooking.m_conversion = conversions.Select(c => new CookingStation.ItemConversion { m_from = c.from, m_to = c.to }).ToList();
                break;
            case "fermenter":
                var fermenter = go.AddComponent<Fermenter>();
                fermenter.m_name = piece.m_name;
                fermenter.m_conversion = conversions.Select(c => new Fermenter.ItemConversion { m_from = c.from, m_to = c.to, m_producedItems = c.n }).ToList();
                break;
        }
    }

    private static Recipe MakeRecipe(Line l)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = l.Name;
        recipe.m_item = Item(l.S("item"));
        recipe.m_amount = l.I("amount", 1);
        recipe.m_enabled = !l.B("off");
        recipe.m_requireOnlyOneIngredient = l.B("oneof");
        recipe.m_resources = Cost(l);
        if (l.S("station") != null) s_later.Add(() => recipe.m_craftingStation = Station(l.S("station")));
        return recipe;
    }

    // A 32x32 icon: the shape in the colour with a darker rim, on a clear background.
    private static Sprite Icon(string name, Color color, string shape)
    {
        const int size = 32;
        bool In(int x, int y)
        {
            if (x < 0 || y < 0 || x >= size || y >= size) return false;
            float u = (x + 0.5f) / size * 2f - 1f, v = (y + 0.5f) / size * 2f - 1f, r = Mathf.Sqrt(u * u + v * v);
            switch (shape)
            {
                case "circle": return r < 0.8f;
                case "diamond": return Mathf.Abs(u) + Mathf.Abs(v) < 0.9f;
                case "bar": return Mathf.Abs(u - v) < 0.35f && Mathf.Abs(u + v) < 1.6f;
                case "ring": return r < 0.85f && r > 0.45f;
                default: return Mathf.Abs(u) < 0.75f && Mathf.Abs(v) < 0.75f;
            }
        }
        var pixels = new Color[size * size];
        var rim = new Color(color.r * 0.6f, color.g * 0.6f, color.b * 0.6f, 1f);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                pixels[y * size + x] = !In(x, y) ? Color.clear : In(x - 1, y) && In(x + 1, y) && In(x, y - 1) && In(x, y + 1) ? color : rim;
        var texture = new Texture2D(size, size) { name = "icon_" + name };
        texture.SetPixels(pixels);
        texture.Apply();
        var sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }
}
