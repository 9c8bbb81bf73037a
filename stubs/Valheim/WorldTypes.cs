// Stand-in for the game's world-wide types: Heightmap's biomes, ZoneSystem (global keys, vegetation), SpawnSystem
// and its spawn lists, EnvMan (days of fixed length starting at dawn, skipping to the next dawn), Localization ($word
// replacement), drop tables and the gatherable things that use them (Pickable, MineRock, trees...), ZInput, the
// devcommands Console and TimedDestruction for one-shot effects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512, All = 895
    }

    [Flags]
    public enum BiomeArea
    {
        Edge = 1, Median = 2, Everything = 3
    }
}

public class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public float m_min;
        public float m_max = 10f;
    }

    public static ZoneSystem instance;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    private HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake()
    {
        instance = this;
        m_globalKeys = new HashSet<string>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // World keys (boss kills and such), kept lower case.
    public bool GetGlobalKey(string name) => m_globalKeys.Contains((name ?? "").ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add((name ?? "").ToLowerInvariant());
    public List<string> GetGlobalKeys() => m_globalKeys.ToList();
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public string m_requiredGlobalKey = "";
        public string m_requiredPersistentEvent = "";
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }

    // The spawners of the zones loaded now.
    private static List<SpawnSystem> m_instances = new List<SpawnSystem>();
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    private void Awake()
    {
        m_instances.Add(this);
    }

    private void OnDestroy()
    {
        m_instances.Remove(this);
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

// Days of m_dayLengthSec seconds of ZNet time; day n starts at its midnight and its dawn comes m_dawnFraction later.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public double m_dawnFraction = 0.15;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

    public int GetDay(double time) => (int)Math.Floor(time / m_dayLengthSec);
    public int GetDay() => GetDay(Now());
    public double GetMorningStartSec(int day) => day * (double)m_dayLengthSec + m_dawnFraction * m_dayLengthSec;
    public float GetDayFraction() => (float)(Now() / m_dayLengthSec - GetDay(Now()));

    // Sleeping: the clock jumps to the next dawn (today's, when it hasn't come yet). Gives the new time.
    public double SkipToMorning()
    {
        double now = Now();
        int day = GetDay(now);
        double dawn = GetMorningStartSec(day);
        if (now >= dawn) dawn = GetMorningStartSec(day + 1);
        if (ZNet.instance != null) ZNet.instance.SetNetTime(dawn);
        return dawn;
    }
}

// Words by key (without the $); Localize replaces each $key with its word and leaves unknown ones as they are.
public class Localization
{
    private static Localization s_instance;
    private static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");
    private Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    // A fresh instance on next use (the world's teardown).
    public static void Reset() => s_instance = null;

    public void AddWord(string key, string value) => m_translations[(key ?? "").TrimStart('$')] = value ?? "";
    public string SelectedLanguage() => m_language;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out var t) ? t : m.Value);
    }
}

// A weighted table: between m_dropMin and m_dropMax picks (m_dropChance of anything at all), each a stack of its item.
[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    private static readonly System.Random s_random = new System.Random();
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public bool IsEmpty() => m_drops.Count == 0;

    // One entry per item unit.
    public List<GameObject> GetDropList()
    {
        var result = new List<GameObject>();
        if (m_drops.Count == 0 || s_random.NextDouble() >= m_dropChance) return result;
        var left = new List<DropData>(m_drops);
        int picks = s_random.Next(m_dropMin, Math.Max(m_dropMin, m_dropMax) + 1);
        for (int i = 0; i < picks && left.Count > 0; i++)
        {
            float roll = (float)s_random.NextDouble() * left.Sum(d => Math.Max(0f, d.m_weight));
            int at = 0;
            while (at < left.Count - 1 && (roll -= Math.Max(0f, left[at].m_weight)) > 0f) at++;
            var drop = left[at];
            int stack = s_random.Next(Math.Max(1, drop.m_stackMin), Math.Max(1, Math.Max(drop.m_stackMin, drop.m_stackMax)) + 1);
            if (drop.m_item != null) for (int n = 0; n < stack; n++) result.Add(drop.m_item);
            if (m_oneOfEach) left.RemoveAt(at);
        }
        return result;
    }
}

// A bush or plant: using it gives its item (and extra drops) to the user, then it grows back after a while.
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes = 60f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsPicked()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return false;
        long picked = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, -1L);
        return picked >= 0 && ZNet.instance.GetTimeSeconds() < picked + m_respawnTimeMinutes * 60f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || m_nview == null || !m_nview.IsOwner() || IsPicked()) return false;
        Give(user, m_itemPrefab, m_amount);
        foreach (var extra in m_extraDrops.GetDropList()) Give(user, extra, 1);
        m_nview.GetZDO().Set(ZDOVars.s_pickedTime, (long)ZNet.instance.GetTimeSeconds());
        return true;
    }

    private void Give(Humanoid user, GameObject prefab, int amount)
    {
        if (prefab == null || amount <= 0) return;
        if (user.GetInventory() != null && user.GetInventory().AddItem(prefab, amount)) return;
        CharacterDrop.DropItems(new List<KeyValuePair<GameObject, int>> { new KeyValuePair<GameObject, int>(prefab, amount) }, transform.position + Vector3.up, 0.5f);
    }

    private string DisplayName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        var item = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return item != null ? item.m_itemData.m_shared.m_name : name;
    }

    public string GetHoverText()
        => Localization.instance.Localize(DisplayName() + (IsPicked() ? "" : "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup"));

    public string GetHoverName() => Localization.instance.Localize(DisplayName());
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class MineRock : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 2f;
    public DropTable m_dropItems = new DropTable();
}

public class MineRock5 : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 2f;
    public DropTable m_dropItems = new DropTable();
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 1f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class ZInput
{
    public static bool IsNonClassicFunctionality() => false;
    public static bool IsGamepadActive() => false;
}

// The in-game console; devcommands switches its cheats on.
public class Console : MonoBehaviour
{
    public static Console instance;
    private bool m_cheat;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsCheatsEnabled() => m_cheat;
    public void SetCheatsEnabled(bool enabled) => m_cheat = enabled;
}

// Removes a one-shot object (a sound, an effect) m_timeout seconds after it appears.
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private float m_at;

    private void Awake()
    {
        m_at = Time.time + m_timeout;
    }

    private void Update()
    {
        if (Time.time >= m_at) Object.Destroy(gameObject);
    }
}
