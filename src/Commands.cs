/*
 * Adds a "questheim" console command to a separately loaded tools plugin, which is found and
 * called only by reflection, with no compile-time reference to it. Update polls the loaded plugins
 * every two seconds and registers once per plugin instance. It builds a handler through Wrap so
 * the command's results leave as JSON, converted by the tools' own Parse method. Run reads the
 * subcommand and either writes one result dictionary or reports one error. Boards and Describe
 * read placed boards and their renderers. Unregister undoes the registration with the same owner
 * name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using UnityEngine;

namespace QuestHeim
{
    /// The console command "questheim", registered with Claude Tools by reflection (no reference)
    /// whenever that mod is loaded.
    internal static class Commands
    {
        /// <summary>
        /// Passed both to RegisterCommand and to UnregisterAll, so the two calls must use the same
        /// value for removal to find the command.
        /// </summary>
        private const string Owner = "QuestHeim";
        private const string Usage =
            "questheim boards [radius]: the QuestHeim boards near the player, which way they face, their notices and materials" +
            " | questheim names: prefab names the contract lists use that this game doesn't have, and the world's stage" +
            " | questheim found: what discovery adds beyond the built-in lists (other mods' creatures, things, food, metals)" +
            " | questheim spawns <creature>: its entries in the world's spawn lists" +
            " | questheim sample [count] [stage]: notices as a board would write them, nothing posted" +
            " | questheim sketch <kind> <prefab> <count> [runes|bounty|none]: a notice's illustrated paper and bag icon as PNGs in claude/shots" +
            " | questheim post [count] [clear] [kill|gather|trophy|provisions ...]: put notices up (clear: take the others down first; kinds in place order) on the nearest board now (single player, host or devcommands)";

        /// <summary>
        /// The plugin instance the command was last registered with; comparing against it keeps
        /// Update from registering twice with the same instance.
        /// </summary>
        private static BepInEx.BaseUnityPlugin _registeredWith;
        /// <summary>
        /// Unscaled time is used, so a paused or slowed game doesn't stop the polling.
        /// </summary>
        private static float _nextLook;

        /// Checks once every two seconds.
        internal static void Update()
        {
            if (Time.unscaledTime < _nextLook)
            {
                return;
            }
            // With this throttle, a tools plugin that loads after this one is picked up within
            // about two seconds.
            _nextLook = Time.unscaledTime + 2f;

            BepInEx.BaseUnityPlugin tools = null;
            // The GUIDs are tried in array order, and the first loaded plugin with a live Instance
            // wins.
            foreach (string guid in ToolGuids)
            {
                PluginInfo info;
                if (Chainloader.PluginInfos.TryGetValue(guid, out info) && info.Instance != null)
                {
                    tools = info.Instance;
                    break;
                }
            }
            // A different instance than before, for example after the tools plugin was reloaded,
            // causes registration again.
            if (tools == null || tools == _registeredWith)
            {
                return;
            }
            // This is recorded before the attempt, so a registration that throws is not tried
            // again with the same instance.
            _registeredWith = tools;

            try
            {
                // Only a public static RegisterCommand is accepted; if it is missing, the command
                // silently stays unregistered.
                MethodInfo register = tools.GetType().GetMethod("RegisterCommand", BindingFlags.Public | BindingFlags.Static);
                if (register == null)
                {
                    return;
                }
                // Digs the output type out of the handler parameter. If the fourth parameter were
                // Func<string[], Action<X>, Action<string>, IEnumerator>, generic argument 1 is
                // Action<X>, and its argument 0 is X. Any other shape throws and lands in the
                // catch below.
                Type entry = register.GetParameters()[3].ParameterType.GetGenericArguments()[1].GetGenericArguments()[0];
                // Parse(string) is expected to turn a JSON string into the tools' result type X.
                MethodInfo parse = entry.GetMethod("Parse", new[] { typeof(string) });
                // Wrap is generic, so it is closed over X by reflection; the handler it returns
                // then has exactly the delegate type that RegisterCommand's fourth parameter
                // expects.
                object handler = typeof(Commands).GetMethod("Wrap", BindingFlags.NonPublic | BindingFlags.Static)
                    .MakeGenericMethod(entry).Invoke(null, new object[] { parse });
                register.Invoke(null, new object[] { Owner, "questheim", Usage, handler });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't add the 'questheim' command to Claude Tools (" + e.Message + ").");
            }
        }

        /// Adapts the command handler to the tools' parse result (JSON only, here).
        private static Func<string[], Action<T>, Action<string>, IEnumerator> Wrap<T>(MethodInfo parse)
        {
            // CreateDelegate with no target only binds a static method, so a Parse that isn't
            // static throws here.
            Func<string, T> toJson = (Func<string, T>)Delegate.CreateDelegate(typeof(Func<string, T>), parse);
            // Each object Run outputs is serialized with Newtonsoft.Json, parsed into T by the
            // tools, and then handed to the tools' output callback.
            return (args, output, error) => Run(args, o => output(toJson(JsonConvert.SerializeObject(o))), error);
        }

        internal static void Unregister()
        {
            try
            {
                // Both null-conditionals make this a no-op when nothing was registered or when the
                // tools have no UnregisterAll.
                _registeredWith?.GetType().GetMethod("UnregisterAll", BindingFlags.Public | BindingFlags.Static)
                    ?.Invoke(null, new object[] { Owner });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't remove the 'questheim' command (" + e.Message + ").");
            }
            // Cleared even when removal failed, so if the tools plugin is still loaded, the next
            // Update registers again.
            _registeredWith = null;
        }

        /// <summary>
        /// An iterator that never yields a value. All of the work runs on the first MoveNext, and
        /// each branch ends with yield break after a single output or error call.
        /// </summary>
        private static IEnumerator Run(string[] args, Action<object> output, Action<string> error)
        {
            try
            {
                // args[0] is not read; the subcommand is args[1], compared in lower case. A
                // missing subcommand becomes "", which matches nothing and falls through to the
                // usage text.
                string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";
                // Without a creature name, "spawns" falls through to the usage text. The name
                // match is exact and case-sensitive.
                if (sub == "spawns" && args.Length > 2)
                {
                    // A creature's rows in the world's spawn lists.
                    List<string> rows = new List<string>();
                    List<SpawnSystemList> lists = new List<SpawnSystemList>();
                    // The zone controller prefab may be absent, in which case the list stays empty
                    // and an empty "spawns" array is returned.
                    SpawnSystem prefabs = ZNetScene.instance.GetPrefab("_ZoneCtrl")?.GetComponent<SpawnSystem>();
                    if (prefabs != null) lists.AddRange(prefabs.m_spawnLists);
                    foreach (SpawnSystemList list in lists)
                    {
                        foreach (SpawnSystem.SpawnData row in list.m_spawners)
                        {
                            if (row.m_prefab != null && row.m_prefab.name == args[2])
                            {
                                rows.Add(string.Format("{0}: biome={1} ({2}) area={3} enabled={4} key='{5}' event='{6}' night={7}/{8}",
                                    list.name, row.m_biome, (int)row.m_biome, row.m_biomeArea, row.m_enabled,
                                    row.m_requiredGlobalKey, row.m_requiredPersistentEvent, row.m_spawnAtNight, row.m_spawnAtDay));
                            }
                        }
                    }
                    output(new Dictionary<string, object> { { "spawns", rows } });
                    yield break;
                }
                if (sub == "post")
                {
                    // Changes the world, so: for the host, or with devcommands switched on (a single-player world
                    // always counts). The nearest board within 20 m gets the notices.
                    if ((ZNet.instance == null || !ZNet.instance.IsServer()) && (Console.instance == null || !Console.instance.IsCheatsEnabled()))
                    {
                        error("questheim post changes the world: single player, the host, or with devcommands.");
                        yield break;
                    }
                    Player me = Player.m_localPlayer;
                    if (me == null) { error("Not in a world."); yield break; }
                    // Null entries are skipped before sorting by distance to the player.
                    NoticeBoard near = NoticeBoard.Loaded.Where(b => b != null).OrderBy(b => Vector3.Distance(b.transform.position, me.transform.position)).FirstOrDefault();
                    if (near == null || Vector3.Distance(near.transform.position, me.transform.position) > 20f)
                    {
                        error("No QuestHeim board within 20 m.");
                        yield break;
                    }
                    // args[2] is always the count slot, defaulting to 1 when it is missing or not
                    // a number, so "clear" and kind names only take effect from the fourth
                    // argument on.
                    int wanted = args.Length > 2 && int.TryParse(args[2], out int n) ? n : 1;
                    // Kinds the player asked for, in the order given; 'clear' first takes the others down.
                    List<Kind> chosen = new List<Kind>();
                    bool clear = false;
                    for (int i = 3; i < args.Length; i++)
                    {
                        // Words that are neither "clear" nor a Kind name are ignored.
                        // Enum.TryParse also accepts numeric strings, so "0" picks the Kind with
                        // that value.
                        if (args[i].Equals("clear", StringComparison.OrdinalIgnoreCase)) clear = true;
                        else if (Enum.TryParse(args[i], true, out Kind k)) chosen.Add(k);
                    }
                    output(new Dictionary<string, object> { { "posted", near.PostNow(wanted, chosen, clear) } });
                    yield break;
                }
                // Needs kind, prefab and count; with fewer arguments it falls through to the usage
                // text.
                if (sub == "sketch" && args.Length > 4)
                {
                    // The notice's illustrated paper and its bag icon as PNGs, one notice.
                    if (!Enum.TryParse(args[2], true, out Kind kind))
                    {
                        error("Kind: Kill, Gather, Trophy or Provisions.");
                        yield break;
                    }
                    // A throwaway contract used only to render images; it is never posted.
                    Contract c = new Contract
                    {
                        Kind = kind,
                        Target = args[3],
                        Count = int.TryParse(args[4], out int n) ? n : 1,
                        Id = "sketch"
                    };
                    // A missing or unparsable heading argument falls back to the configured
                    // NoticeHeading value.
                    Heading heading = args.Length > 5 && Enum.TryParse(args[5], true, out Heading h) ? h : Plugin.NoticeHeading.Value;
                    Material paper = Sketch.For(c, ZNetScene.instance, heading);
                    Sprite icon = Sketch.IconFor(c, ZNetScene.instance, heading, false);
                    // Either image missing means the prefab had nothing to draw, and no file is
                    // written.
                    if (paper == null || icon == null)
                    {
                        error("No picture of " + args[3] + ".");
                        yield break;
                    }
                    // The folder is not created here; if it doesn't exist, WriteAllBytes throws
                    // and the catch reports the message as an error.
                    string dir = Path.Combine(Paths.BepInExRootPath, "claude", "shots");
                    // The paper name includes the count and the icon name doesn't, so sketches
                    // that differ only by count share one icon file.
                    string paperPath = Path.Combine(dir, string.Format("questheim_sketch_{0}_{1}_{2}_{3}.png", kind, args[3], c.Count, heading));
                    string iconPath = Path.Combine(dir, string.Format("questheim_icon_{0}_{1}_{2}.png", kind, args[3], heading));
                    File.WriteAllBytes(paperPath, ((Texture2D)paper.mainTexture).EncodeToPNG());
                    File.WriteAllBytes(iconPath, icon.texture.EncodeToPNG());
                    output(new Dictionary<string, object> { { "paper", paperPath }, { "icon", iconPath }, { "picture", Sketch.PictureInfo(c, ZNetScene.instance) } });
                    yield break;
                }
                // Not listed in Usage; it is reached only by typing it.
                if (sub == "trophies")
                {
                    // Each trophy notice with the creature whose drop prices it: the drop's value over its chance
                    // is what one kill is worth.
                    List<string> rows = new List<string>();
                    List<Entry> all = ContractData.AllEntries().ToList();
                    foreach (Entry e in all.Where(e => e.Kind == Kind.Trophy))
                    {
                        Entry drop = Contracts.TrophySource(e.Prefab, all, out float chance);
                        if (drop == null)
                        {
                            rows.Add(string.Format("t{0} {1}: no creature found, priced @{2} x{3}", e.Tier, e.Prefab, e.Value, e.Count));
                            continue;
                        }
                        // The floor of 0.01 keeps a zero chance from dividing by zero. For
                        // example, a drop worth 10 at chance 0.5 gives each = 20, and chance 0
                        // gives 10 / 0.01 = 1000.
                        float each = drop.Value / Mathf.Max(0.01f, chance);
                        // This is the expected drop count per kill, never below 1. For example,
                        // drop.Count 2 at chance 0.5 rounds to 1, and at chance 0.2 it gives 0.4,
                        // which rounds to 0 and is raised to 1.
                        int usual = Math.Max(1, Mathf.RoundToInt(drop.Count * chance));
                        rows.Add(string.Format("t{0} {1} | {2} @{3} x{4} drops it {5:P0} | ", e.Tier, e.Prefab, drop.Prefab, drop.Value, drop.Count, chance)
                            + string.Format("usual x{0}, each worth {1:0}, notice for x{2} pays {3:0}", usual, each, usual, usual * each * Contracts.Premium(Kind.Trophy)));
                    }
                    output(new Dictionary<string, object> { { "trophies", rows } });
                    yield break;
                }
                // Not listed in Usage either. It compares each Gather entry's listed pay ("was")
                // with Gathering.Price's result ("now").
                if (sub == "gathers")
                {
                    // Each Gather notice's old and new pay, the easiest way to get the stock and its best sources.
                    List<string> rows = new List<string>();
                    List<Entry> entries = ContractData.AllEntries().ToList();
                    Dictionary<string, List<Gathering.Source>> sources = Gathering.Sources();
                    foreach (Entry e in entries.Where(e => e.Kind == Kind.Gather).OrderBy(e => e.Tier))
                    {
                        // Shows at most three sources, those with the highest Each value first.
                        string have = sources.TryGetValue(e.Prefab, out List<Gathering.Source> s)
                            ? string.Join(", ", s.OrderByDescending(x => x.Each).Take(3).Select(x => string.Format("{0}[{1}] {2:0.##}", x.Prefab, x.Way, x.Each)))
                            : "no source found";
                        // An entry missing from the built-in ContractData.Entries is marked
                        // "(found)", meaning it came from AllEntries' extra entries.
                        bool local = ContractData.Entries.Any(x => x.Kind == Kind.Gather && x.Prefab == e.Prefab);
                        Gathering.Price(e, entries, out int qty, out float ea);
                        string way;
                        if (Gathering.Easiest(e, entries, out float take, out int cost))
                            way = string.Format("one takes {0:0.#}, most x{1}", take, cost);
                        else
                            way = "no way found";
                        rows.Add(string.Format("t{0} {1}{2} | was x{3} @{4} = {5:0} | {6} | ", e.Tier, e.Prefab, local ? "" : " (found)",
                            e.Count, e.Value, e.Count * e.Value, way)
                            + string.Format("now x{0} @{1:0.#} = {2:0} | {3}", qty, ea, qty * ea, have));
                    }
                    output(new Dictionary<string, object> { { "gathers", rows } });
                    yield break;
                }
                if (sub == "sample")
                {
                    // Defaults to 10 notices. The tier defaults to -1, which is passed on to
                    // Contracts.Make unchanged.
                    int count = args.Length > 2 && int.TryParse(args[2], out int n) ? n : 10;
                    int tier = args.Length > 3 && int.TryParse(args[3], out int t) ? t : -1;
                    // Unseeded, so each call gives a different sample.
                    System.Random rng = new System.Random();
                    List<string> rows = new List<string>();
                    // A null contract is skipped, so fewer rows than requested can come back. A
                    // zero or negative count yields no rows.
                    for (int i = 0; i < count; i++)
                    {
                        Contract c = Contracts.Make(rng, tier, null);
                        if (c != null)
                        {
                            rows.Add(string.Format("t{0} {1} {2} x{3} -> {4}", c.Tier, c.Kind, c.Target, c.Count, c.Reward));
                        }
                    }
                    output(new Dictionary<string, object> { { "sample", rows } });
                    yield break;
                }
                if (sub == "found")
                {
                    // What discovery adds beyond the built-in lists, ordered by tier and kind.
                    Discovery.Forget();
                    List<Entry> all = ContractData.AllEntries().ToList();
                    output(new Dictionary<string, object>
                    {
                        { "found", Discovery.Found.OrderBy(e => e.Tier).ThenBy(e => e.Kind).Select(e => string.Format("{0} t{1} {2} x{3} @{4} ({5})", e.Kind, e.Tier, e.Prefab, e.Count, e.Value, Contracts.DisplayName(e.Prefab))).ToList() },
                        { "foundRewards", Discovery.FoundPay.Select(p => string.Format("t{0} {1} @{2} ({3})", p.Tier, p.Prefab, p.Value, Contracts.DisplayName(p.Prefab))).ToList() },
                        { "arrows", Discovery.Ammo.OrderBy(a => a.Tier).Select(a => string.Format("t{0} {1} @{2} ({3})", a.Tier, a.Prefab, a.Value, Contracts.DisplayName(a.Prefab))).ToList() },
                        { "valuables", Discovery.Valuables.Select(v => string.Format("{0} @{1} ({2})", v.Prefab, v.Value, Contracts.DisplayName(v.Prefab))).ToList() },
                        { "creaturesSkipped", Discovery.Skipped() },
                        { "builtIn", ContractData.Entries.Count }, { "total", all.Count }
                    });
                    yield break;
                }
                if (sub == "names")
                {
                    // The names a list uses that this game doesn't have, and the world's stage.
                    output(new Dictionary<string, object>
                    {
                        { "unknown", Contracts.Unknown() },
                        { "worldTier", Contracts.WorldTier() }
                    });
                    yield break;
                }
                // Anything unrecognized, including an empty subcommand, returns the usage text
                // rather than an error.
                if (sub != "boards")
                {
                    output(new Dictionary<string, object> { { "usage", Usage } });
                    yield break;
                }
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    error("Not in a world.");
                    yield break;
                }
                // The radius defaults to 30 when it is missing or not a number.
                float radius = args.Length > 2 && float.TryParse(args[2], out float r) ? r : 30f;
                output(new Dictionary<string, object> { { "boards", Boards(player.transform.position, radius) } });
            }
            catch (Exception ex)
            {
                // Any exception in a branch becomes an error message, so the tools' console gets
                // text rather than an exception.
                error(ex.Message);
            }
        }

        /// Every placed board near the spot: where it stands, which way it faces, its plank's and first
        /// notice's materials, and the notices and day stored on it.
        private static List<object> Boards(Vector3 from, float radius)
        {
            // Matches scene objects by their network prefab hash, not by name, so every instance
            // of the board prefab counts however it was renamed.
            List<object> rows = new List<object>();
            int prefab = Board.PrefabName.GetStableHashCode();
            foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                // Views without a ZDO, such as objects not yet attached to the network, are
                // skipped before any prefab comparison.
                if (view == null || view.GetZDO() == null || view.GetZDO().GetPrefab() != prefab)
                {
                    continue;
                }
                Transform t = view.transform;
                if (Vector3.Distance(t.position, from) > radius)
                {
                    continue;
                }
                // Renderers are looked up by their fixed child paths; a board without that
                // hierarchy reports null for plank and paper.
                Transform look = t.Find("questheim_look");
                MeshRenderer plank = look != null ? look.Find("plank")?.GetComponent<MeshRenderer>() : null;
                MeshRenderer paper = look != null ? look.Find("notice_0/paper")?.GetComponent<MeshRenderer>() : null;
                // Stored values come straight from the ZDO, with "" for no notices and -1 when no
                // day has been saved.
                rows.Add(new Dictionary<string, object>
                {
                    { "at", new[] { Round(t.position.x), Round(t.position.y), Round(t.position.z) } },
                    { "yaw", Round(t.eulerAngles.y) },
                    { "chest", t.Find("questheim_chest") != null ? "moved (0.1.3 or later)" : "in the middle (older)" },
                    { "plank", Describe(plank) },
                    { "paper", Describe(paper) },
                    { "notices", view.GetZDO().GetString("QuestHeim.notices", "") },
                    { "day", view.GetZDO().GetInt("QuestHeim.day", -1) }
                });
            }
            return rows;
        }

        /// <summary>
        /// Returns null for a missing renderer, the text "no material" for a renderer with no
        /// shared material, or else a dictionary. In that dictionary -1 means the shader lacks the
        /// property.
        /// </summary>
        private static object Describe(Renderer r)
        {
            if (r == null)
            {
                return null;
            }
            Material m = r.sharedMaterial;
            if (m == null)
            {
                return "no material";
            }
            // The wobble strength is printed along with the keyword: the amplitude itself must be 0.
            return new Dictionary<string, object>
            {
                { "material", m.name },
                { "wobble", m.HasProperty("_ValueNoiseVertex") ? m.GetFloat("_ValueNoiseVertex") : -1f },
                { "wobbleKeyword", m.IsKeywordEnabled("_VALUENOISEVERTEX_ON") },
                { "ripple", m.HasProperty("_RippleDistance") ? m.GetFloat("_RippleDistance") : -1f }
            };
        }

        /// <summary>
        /// Three decimals keep positions and yaw readable in the JSON output.
        /// </summary>
        private static float Round(float v) => (float)Math.Round(v, 3);

        /// <summary>
        /// Tried in this order by Update; listing two lets either build of the tools plugin be
        /// found.
        /// </summary>
        private static readonly string[] ToolGuids = { "com.quad.claudetools", "com.cylevel.claudetools" };
    }
}
