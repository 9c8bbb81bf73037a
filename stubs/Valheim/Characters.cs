// Stand-in for the game's creatures and players: Character (health, damage, death with its last hit and loot),
// Humanoid, Player (the local player, inventory, messages printed to the console, unique keys, building and removing
// pieces, interacting, tames and summons), HitData, BaseAI/MonsterAI (follow targets), SpawnAbility, CharacterDrop,
// MessageHud and the Hoverable/Interactable interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

// The on-screen messages: printed to the console as "[Center] text" or "[TopLeft] text", and kept in Shown.
public static class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static readonly List<string> Shown = new List<string>();

    public static string ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string line = "[" + type + "] " + Localization.instance.Localize(text ?? "") + (amount > 1 ? " x" + amount : "");
        System.Console.WriteLine(line);
        Shown.Add(line);
        if (Shown.Count > 500) Shown.RemoveAt(0);
        return line;
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_frost;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker)
    {
        var view = attacker != null ? attacker.GetComponent<ZNetView>() : null;
        m_attacker = view != null && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None;
    }

    // The attacker while it is still in the world, found by its ZDO.
    public Character GetAttacker()
    {
        var go = m_attacker.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss,
        MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy
    }

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public Action m_onDeath;
    protected ZNetView m_nview;
    private BaseAI m_baseAI;
    private HitData m_lastHit;
    private bool m_dead;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_lastHit = null;
        m_dead = false;
        OnAwake();
    }

    private void OnDestroy()
    {
        OnDestroyed();
    }

    // The owner writes where the character is; on other machines the character goes where its ZDO says.
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            zdo.SetPosition(transform.position);
            if (zdo.GetRotation() != transform.rotation) zdo.SetRotation(transform.rotation);
        }
        else
        {
            transform.position = zdo.GetPosition();
            transform.rotation = zdo.GetRotation();
        }
    }

    protected virtual void OnAwake()
    {
    }

    protected virtual void OnDestroyed()
    {
    }

    public virtual bool IsPlayer() => false;
    public BaseAI GetBaseAI() => m_baseAI;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public bool IsDead() => m_dead;
    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;

    public void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
    }

    // Applied by the owner: the hit is remembered as the last one, and at no health left the character dies.
    public void Damage(HitData hit)
    {
        if (hit == null || m_dead || m_nview == null || !m_nview.IsOwner()) return;
        m_lastHit = hit;
        float health = GetHealth() - hit.GetTotalDamage();
        SetHealth(health);
        if (health > 0f) return;
        m_dead = true;
        OnDeath();
    }

    // One hit worth all its health, from attacker (null: nobody).
    public void Kill(Character attacker)
    {
        var hit = new HitData { m_point = transform.position };
        hit.m_damage.m_damage = GetHealth() + 1f;
        hit.SetAttacker(attacker);
        Damage(hit);
    }

    // A creature drops its loot and leaves the world; a player gets its health back where it stands.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (IsPlayer())
        {
            if (this == Player.m_localPlayer) MessageHud.ShowMessage(MessageHud.MessageType.Center, "$msg_youdied");
            SetHealth(GetMaxHealth());
            m_dead = false;
            return;
        }
        var drop = GetComponent<CharacterDrop>();
        if (drop != null) CharacterDrop.DropItems(drop.GenerateDropList(), transform.position + Vector3.up * 0.5f, 0.5f);
        m_onDeath?.Invoke();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }

    public virtual string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void OnAwake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation,
        WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits
    }

    public static Player m_localPlayer;
    private static List<Player> s_players = new List<Player>();

    // nocost: build and remove without paying or being paid.
    public bool m_noPlacementCost;
    private string m_playerName = "";
    private long m_playerID;
    private HashSet<string> m_uniques = new HashSet<string>();
    private Dictionary<string, string> m_uniqueKeyValues = new Dictionary<string, string>();
    private List<Piece> m_availablePieces = new List<Piece>();
    private GameObject m_ghostHolder;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private bool m_placementGhostValid;
    private Piece m_buildPiece;
    private Vector3 m_placementPoint;
    private Quaternion m_placementRotation = Quaternion.identity;
    private GameObject m_lastPlaced;

    protected override void OnAwake()
    {
        base.OnAwake();
        s_players.Add(this);
        m_uniques = new HashSet<string>();
        m_uniqueKeyValues = new Dictionary<string, string>();
        m_availablePieces = new List<Piece>();
        m_ghostHolder = null;
        m_placementGhost = null;
        m_buildPiece = null;
    }

    protected override void OnDestroyed()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_ghostHolder != null) Object.Destroy(m_ghostHolder);
    }

    public override bool IsPlayer() => true;

    // Makes this the machine's own player, with its name and id (also written on its ZDO for the other machines).
    public void SetLocalPlayer(string playerName, long playerID)
    {
        m_localPlayer = this;
        m_playerName = playerName ?? "";
        m_playerID = playerID;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerName, m_playerName);
        m_nview.GetZDO().Set(ZDOVars.s_playerID, m_playerID);
    }

    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, m_playerName) : m_playerName;
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;
    public override string GetHoverText() => GetPlayerName();

    public static List<Player> GetAllPlayers()
    {
        s_players.RemoveAll(p => p == null);
        return s_players;
    }

    public static Player GetPlayer(long playerID) => GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == playerID);

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (var player in GetAllPlayers())
            if (Vector3.Distance(player.transform.position, point) < range) players.Add(player);
    }

    // Shown only for the machine's own player.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer) MessageHud.ShowMessage(type, msg, amount, icon);
    }

    // Keys this character has (boss keys and such) and keys with a text value, both kept with the character.
    public void AddUniqueKey(string key) => m_uniques.Add(key);
    public bool HaveUniqueKey(string key) => m_uniques.Contains(key) || m_uniqueKeyValues.ContainsKey(key);
    public List<string> GetUniqueKeys() => m_uniques.Concat(m_uniqueKeyValues.Keys).Distinct().ToList();
    public void AddUniqueKeyValue(string key, string value) => m_uniqueKeyValues[key] = value ?? "";
    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniqueKeyValues.TryGetValue(key, out value);

    // --- building ---

    // The pieces of the first build tool in the bag (the Hammer's table when the bag has none).
    private PieceTable BuildTable()
    {
        var tool = m_inventory != null ? m_inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_buildPieces != null) : null;
        if (tool != null) return tool.m_shared.m_buildPieces;
        var hammer = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Hammer") : null;
        var drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
    }

    private void UpdateAvailablePiecesList()
    {
        m_availablePieces = new List<Piece>();
        var table = BuildTable();
        if (table == null) return;
        foreach (var prefab in table.m_pieces)
        {
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && piece.m_enabled) m_availablePieces.Add(piece);
        }
    }

    // Builds the piece (by prefab name) at position, as choosing it in the hammer, aiming there and placing it does.
    // The placed object, or null when the piece isn't in the hammer or the placement is refused (a message says why).
    public GameObject Build(string pieceName, Vector3 position, float yaw = 0f)
    {
        UpdateAvailablePiecesList();
        var piece = m_availablePieces.FirstOrDefault(p => p.name == pieceName);
        if (piece == null)
        {
            Message(MessageHud.MessageType.Center, "$msg_cantbuild " + pieceName);
            return null;
        }
        SetupPlacementGhost(piece);
        m_placementPoint = position;
        m_placementRotation = Quaternion.Euler(0f, yaw, 0f);
        UpdatePlacementGhost(false);
        m_lastPlaced = null;
        return TryPlacePiece(piece) ? m_lastPlaced : null;
    }

    // The ghost is a copy of the piece under an inactive holder, so none of its scripts wake.
    private void SetupPlacementGhost(Piece piece)
    {
        if (m_placementGhost != null) Object.DestroyImmediate(m_placementGhost);
        if (m_ghostHolder == null)
        {
            m_ghostHolder = new GameObject("placement_ghost_holder");
            m_ghostHolder.SetActive(false);
        }
        m_buildPiece = piece;
        m_placementGhost = Object.Instantiate(piece.gameObject, m_ghostHolder.transform);
        m_placementGhost.name = piece.gameObject.name;
    }

    // Moves the ghost to the aimed spot and works out whether it can stand there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null || m_buildPiece == null)
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        m_placementGhost.transform.position = m_placementPoint;
        m_placementGhost.transform.rotation = m_placementRotation;
        m_placementStatus = PlacementStatus.Valid;
        if (!m_buildPiece.m_enabled) m_placementStatus = PlacementStatus.Invalid;
        else if (Piece.GetAllPieces().Any(p => Vector3.Distance(p.transform.position, m_placementPoint) < 0.5f)) m_placementStatus = PlacementStatus.MoreSpace;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    private void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    // Checks the spot (as the last UpdatePlacementGhost found it), the piece's crafting station (within its range of
    // the player) and, unless nocost, the requirements, which it takes; then the piece is placed where the ghost stands.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        if (!HaveRequirements(piece)) return false;
        var go = Object.Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources);
        m_lastPlaced = go;
        return true;
    }

    private bool HaveRequirements(Piece piece)
    {
        if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        if (m_noPlacementCost) return true;
        foreach (var req in piece.m_resources ?? new Piece.Requirement[0])
        {
            if (req?.m_resItem == null || m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= req.m_amount) continue;
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement " + req.m_resItem.m_itemData.m_shared.m_name + " " + req.m_amount);
            return false;
        }
        return true;
    }

    private void ConsumeResources(Piece.Requirement[] requirements)
    {
        foreach (var req in requirements ?? new Piece.Requirement[0])
            if (req?.m_resItem != null && req.m_amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
    }

    // Takes the piece down (it gives back what it was built of) when CheckCanRemovePiece allows.
    public bool RemovePiece(Piece piece)
    {
        if (piece == null || !piece.m_canBeRemoved || !CheckCanRemovePiece(piece)) return false;
        var wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else
        {
            piece.DropResources();
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(piece.gameObject);
        }
        return true;
    }

    // A piece that needs a crafting station can only come down within range of one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckCanRemovePiece(Piece piece)
    {
        if (m_noPlacementCost || piece.m_craftingStation == null) return true;
        if (CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) != null) return true;
        Message(MessageHud.MessageType.Center, "$msg_missingstation");
        return false;
    }

    // --- interacting ---

    private static T FindOn<T>(GameObject go) where T : class
    {
        for (var t = go != null ? go.transform : null; t != null; t = t.parent)
            foreach (var c in t.GetComponents<MonoBehaviour>())
                if (c is T found) return found;
        return null;
    }

    // Uses the object (or the nearest of its parents that can be used), as pressing use (alt: with the alt key) on it.
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        var target = FindOn<Interactable>(go);
        return target != null && target.Interact(this, hold, alt);
    }

    public bool OpenContainer(Container container) => container != null && container.Interact(this, false, false);

    public void CloseContainer()
    {
        if (InventoryGui.instance != null) InventoryGui.instance.Hide();
    }

    // --- creatures ---

    // A creature of the prefab, distance metres in front of the player.
    public Character SpawnCreature(string prefabName, float distance = 2f)
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null || prefab.GetComponent<Character>() == null) return null;
        var go = Object.Instantiate(prefab, transform.position + transform.forward * distance, Quaternion.identity);
        return go.GetComponent<Character>();
    }

    // A tamed creature following this player.
    public Character SpawnTame(string prefabName)
    {
        var tame = SpawnCreature(prefabName, 1.5f);
        if (tame == null) return null;
        if (tame.GetBaseAI() is MonsterAI ai) ai.SetFollowTarget(gameObject);
        return tame;
    }

    // A creature summoned by this player, through a SpawnAbility owned by the player.
    public Character Summon(string prefabName)
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null) return null;
        var caster = new GameObject("summon");
        caster.transform.position = transform.position + transform.forward * 1.5f;
        var ability = caster.AddComponent<SpawnAbility>();
        ability.m_spawnPrefab = new[] { prefab };
        ability.Setup(this);
        var spawned = ability.Spawn();
        Object.Destroy(caster);
        return spawned.FirstOrDefault();
    }
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }
}

public class MonsterAI : BaseAI
{
    private GameObject m_follow;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public GameObject GetFollowTarget() => m_follow;
}

// Spawns creatures for its owner; creatures summoned by a player join the player's side and follow it.
public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public float m_spawnRadius = 1.5f;
    private Character m_owner;

    public void Setup(Character owner)
    {
        m_owner = owner;
    }

    public List<Character> Spawn()
    {
        var spawned = new List<Character>();
        for (int i = 0; i < m_spawnPrefab.Length; i++)
        {
            if (m_spawnPrefab[i] == null) continue;
            float angle = i * 2f * Mathf.PI / m_spawnPrefab.Length;
            var point = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * m_spawnRadius;
            var character = Object.Instantiate(m_spawnPrefab[i], point, Quaternion.identity).GetComponent<Character>();
            if (character == null) continue;
            SetupAoe(character, point);
            spawned.Add(character);
        }
        return spawned;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupAoe(Character spawned, Vector3 spawnPoint)
    {
        if (m_owner == null || spawned == null || !m_owner.IsPlayer()) return;
        spawned.m_faction = Character.Faction.PlayerSpawned;
        if (spawned.GetBaseAI() is MonsterAI ai) ai.SetFollowTarget(m_owner.gameObject);
    }
}

// What a creature leaves when it dies: each drop with its chance and amounts.
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    private static readonly System.Random s_random = new System.Random();
    public List<Drop> m_drops = new List<Drop>();

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var character = GetComponent<Character>();
        int level = character != null ? character.GetLevel() : 1;
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (var drop in m_drops)
        {
            if (drop?.m_prefab == null || s_random.NextDouble() >= drop.m_chance) continue;
            int amount = s_random.Next(drop.m_amountMin, Math.Max(drop.m_amountMin, drop.m_amountMax) + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (drop.m_onePerPlayer) amount = ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 1;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    // Items go into the world as stacks of at most their stack size, scattered within dropArea of centerPos.
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var drop in drops)
        {
            var item = drop.Key.GetComponent<ItemDrop>();
            int max = item != null ? Math.Max(1, item.m_itemData.m_shared.m_maxStackSize) : 1;
            for (int left = drop.Value; left > 0; left -= max)
            {
                var at = centerPos + new Vector3((float)(s_random.NextDouble() * 2 - 1), 0f, (float)(s_random.NextDouble() * 2 - 1)) * dropArea;
                var go = Object.Instantiate(drop.Key, at, Quaternion.identity);
                var placed = go.GetComponent<ItemDrop>();
                if (placed != null) placed.SetStack(Math.Min(left, max));
            }
        }
    }
}
