/*
 * Loads hand-written quests from quests.cfg, watches the file, and supplies the quests to contract
 * generation. Watcher events only push a reload deadline half a second ahead, and Update performs
 * the reload once that deadline has passed, so a burst of events becomes a single read. Reload
 * only validates the file, stores its raw text and signals the sync layer under SyncKey. Parsed
 * quests take effect when Use is given text: it replaces _quests, updates Revision and tells
 * NoticeBoard. Pick then offers one stored quest whose target and rewards exist in the scene.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;

namespace QuestHeim;

internal static class CustomQuests
{
  internal const string SyncKey = "custom-quests";
  private static readonly string FilePath = Path.Combine(Paths.PluginPath, "QuestHeim", "quests.cfg");
  private static FileSystemWatcher _watcher;
  private static List<Contract> _quests = new List<Contract>();
  /// <summary>
  /// Holds the last text that parsed without errors; OwnText returns it.
  /// </summary>
  private static string _localText = "";
  /// <summary>
  /// Stopwatch timestamp at which a reload is due, with 0 meaning none is pending. It is read and
  /// written with Interlocked because watcher events arrive on other threads.
  /// </summary>
  private static long _reloadAt;

  internal static int Revision { get; private set; }
  internal static string OwnText() => _localText;

  /// <summary>
  /// Creates the file if it is missing, starts watching, and loads without notifying. If the
  /// watcher cannot be set up, the file is still loaded once.
  /// </summary>
  internal static void Start()
  {
    try
    {
      EnsureFile();
      var directory = Path.GetDirectoryName(FilePath);
      _watcher = new FileSystemWatcher(directory, Path.GetFileName(FilePath))
      {
        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
      };
      _watcher.Changed += QueueReload;
      _watcher.Created += QueueReload;
      _watcher.Renamed += (_, _) => ScheduleReload();
      _watcher.Error += (_, _) => ScheduleReload();
      _watcher.EnableRaisingEvents = true;
      Reload(notify: false);
    }
    catch (Exception ex)
    {
      Plugin.Log.LogWarning("Could not watch quests.cfg: " + ex.Message);
      Reload(notify: false);
    }
  }
  private static void QueueReload(object sender, FileSystemEventArgs args) => ScheduleReload();
  /// <summary>
  /// Each event resets the deadline to now plus half a second, so a run of events keeps delaying
  /// the reload.
  /// </summary>
  private static void ScheduleReload() =>
    Interlocked.Exchange(ref _reloadAt, Stopwatch.GetTimestamp() + Stopwatch.Frequency / 2);
  internal static void Update()
  {
    long due = Interlocked.Read(ref _reloadAt);
    // The deadline is cleared only if it is still the one read. If an event moved it in between,
    // this tick skips and the newer deadline applies.
    if (due == 0 || Stopwatch.GetTimestamp() < due || Interlocked.CompareExchange(ref _reloadAt, 0, due) != due) return;
    Reload(notify: true);
  }
  internal static void Stop()
  {
    _watcher?.Dispose();
    _watcher = null;
    Interlocked.Exchange(ref _reloadAt, 0);
  }

  /// <summary>
  /// Identical text is ignored. Text with any parse error keeps the previous version. Only IO and
  /// access errors are caught.
  /// </summary>
  private static void Reload(bool notify)
  {
    try
    {
      string text = File.ReadAllText(FilePath);
      if (text == _localText) return;
      if (!TryParse(text, out _))
      {
        Plugin.Log.LogWarning("Keeping the previous quests because quests.cfg contains errors.");
        return;
      }
      _localText = text;
      if (notify) Plugin.Synced?.TextChanged(SyncKey);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      Plugin.Log.LogWarning("Could not reload quests.cfg. Keeping the previous quests. " + ex.Message);
    }
  }

  private static void EnsureFile()
  {
    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
    // Every example in the template is commented out, so a new file defines no quests.
    if (!File.Exists(FilePath)) File.WriteAllText(FilePath,
      "# Remove the leading # from an example block to enable it.\n" +
      "# Use the internal name of each creature or item. Reward may be repeated.\n\n" +
      "# Supported quest types (choose one objective per quest):\n" +
      "# Kill = Boar, 5                 Defeat 5 boars.\n" +
      "# Deliver = Wood, 30             Put 30 wood in the reward chest.\n" +
      "# Gather = Wood, 30              Same as Deliver. Items are handed in at the chest.\n" +
      "# Trophy = TrophyBoar, 3         Put 3 boar trophies in the reward chest.\n" +
      "# Provisions = CookedMeat, 4      Put 4 cooked meats in the reward chest.\n" +
      "# Reward = Coins, 50             Pay 50 coins. Add one Reward line per item.\n\n" +
      "# [hunt_boars]\n# Title = Boar hunt\n# Kill = Boar, 5\n# Reward = FineWood, 10\n# Reward = Coins, 50\n\n" +
      "# [collect_wood]\n# Title = Wood for the village\n# Deliver = Wood, 30\n# Reward = Resin, 8\n\n" +
      "# [boar_trophies]\n# Title = Boar trophies\n# Trophy = TrophyBoar, 3\n# Reward = Coins, 40\n\n" +
      "# [cooked_meat]\n# Title = Food for the village\n# Provisions = CookedMeat, 4\n# Reward = Honey, 6\n");
  }

  /// <summary>
  /// Text that fails to parse is ignored entirely. Otherwise the quests are replaced, and
  /// NoticeBoard is told only when the hash of their written form changes.
  /// </summary>
  internal static void Use(string text)
  {
    if (!TryParse(text, out var parsed)) return;
    _quests = parsed;
    int revision = string.Join(";", parsed.Select(q => q.Write())).GetStableHashCode();
    if (Revision == revision) return;
    Revision = revision;
    NoticeBoard.CustomQuestsChanged();
  }

  /// <summary>
  /// Headers in brackets start quests, and ids must be unique regardless of case. Inside a quest,
  /// Title sets the title, Reward lines collect distinct prefabs, and the first objective line sets
  /// kind, target and count. Any other line marks the quest invalid, including lines before any
  /// header, a second objective or a repeated reward. The result keeps the valid quests, but the
  /// method returns false if any error was seen.
  /// </summary>
  private static bool TryParse(string text, out List<Contract> result)
  {
    var quests = new List<Contract>();
    var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var rewards = new Dictionary<string, int>(StringComparer.Ordinal);
    Contract quest = null;
    string id = null;
    bool invalid = false, anyError = false;
    int line = 0;
    void Finish()
    {
      if (quest == null || invalid) return;
      if (quest.Target == null || rewards.Count == 0)
      {
        anyError = true;
        Plugin.Log.LogWarning("quests.cfg [" + id + "] needs one objective and at least one reward.");
        return;
      }
      // Produces the same "Prefab:n" comma-separated form as generated rewards.
      quest.Reward = string.Join(",", rewards.Select(r => r.Key + ":" +
        r.Value.ToString(CultureInfo.InvariantCulture)));
      quests.Add(quest);
    }
    using var reader = new StringReader(text ?? "");
    string l;
    while ((l = reader.ReadLine()) != null)
    {
      line++;
      string t = l.Trim();
      if (t.Length == 0 || t.StartsWith("#") || t.StartsWith(";")) continue;
      if (t.StartsWith("[") && t.EndsWith("]"))
      {
        Finish();
        id = t.Substring(1, t.Length - 2).Trim();
        quest = new Contract();
        rewards.Clear();
        // The invalid flag is recomputed for every header, so one bad quest does not affect the
        // next.
        invalid = id.Length == 0 || !used.Add(id);
        if (invalid)
        {
          anyError = true;
          Plugin.Log.LogWarning($"quests.cfg line {line}: empty or duplicate quest ID.");
        }
        continue;
      }
      int equals = t.IndexOf('=');
      // equals > 0 requires a non-empty key before the '='.
      if (quest != null && equals > 0)
      {
        string key = t.Substring(0, equals).Trim();
        string value = t.Substring(equals + 1).Trim();
        if (key.Equals("Title", StringComparison.OrdinalIgnoreCase))
        {
          quest.Title = value;
          continue;
        }
        if (TryReadAmount(value, out string prefab, out int amount))
        {
          if (key.Equals("Reward", StringComparison.OrdinalIgnoreCase) && !rewards.ContainsKey(prefab))
          {
            rewards.Add(prefab, amount);
            continue;
          }
          if (quest.Target == null && TryReadKind(key, out var kind))
          {
            quest.Kind = kind;
            quest.Target = prefab;
            quest.Count = amount;
            continue;
          }
        }
      }
      invalid = true;
      anyError = true;
      Plugin.Log.LogWarning($"quests.cfg line {line}: invalid entry in [{id}].");
    }
    Finish();
    result = quests;
    return !anyError;
  }

  /// <summary>
  /// Accepts exactly "name, count", as in "Wood, 30". The name may not contain '|', ';' or ':'.
  /// NumberStyles.None rejects signs, so "Wood, -3" fails, and zero is rejected too.
  /// </summary>
  private static bool TryReadAmount(string value, out string prefab, out int amount)
  {
    var parts = value.Split(',');
    prefab = parts[0].Trim();
    amount = 0;
    return parts.Length == 2 && prefab.Length > 0 &&
      prefab.IndexOfAny(new[] { '|', ';', ':' }) < 0 &&
      int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out amount) && amount > 0;
  }

  private static bool TryReadKind(string key, out Kind kind)
  {
    switch (key.ToUpperInvariant())
    {
      case "KILL": kind = Kind.Kill; return true;
      case "GATHER":
      // Gather and Deliver are both read as Kind.Gather.
      case "DELIVER": kind = Kind.Gather; return true;
      case "TROPHY": kind = Kind.Trophy; return true;
      case "PROVISIONS": kind = Kind.Provisions; return true;
    }
    kind = Kind.Kill;
    return false;
  }

  internal static Contract Pick(System.Random random, int otherChoices)
  {
    // With otherChoices n, a custom quest is offered with chance 1/(n+1). The stored object is
    // returned, not a copy.
    if (_quests.Count == 0 || random.Next(otherChoices + 1) != 0) return null;
    var scene = ZNetScene.instance;
    if (scene == null) return null;
    // A Kill target must be a Character and every other target an ItemDrop. Each reward prefab
    // must have an ItemDrop.
    var ready = _quests.Where(q =>
    {
      var target = scene.GetPrefab(q.Target);
      return target != null &&
        ((q.Kind == Kind.Kill ? target.GetComponent<Character>() != null
          : target.GetComponent<ItemDrop>() != null) &&
        q.RewardItems().All(r => scene.GetPrefab(r.Key)?.GetComponent<ItemDrop>() != null));
    }).ToList();
    return ready.Count == 0 ? null : ready[random.Next(ready.Count)];
  }
}
