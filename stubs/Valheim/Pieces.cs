// Stand-in for the game's building pieces: Piece (cost, crafting station, category, creator, giving its cost back on
// removal), PieceTable (a build tool's pieces), CraftingStation (build range), WearNTear (removal), and the fields of
// the smelter, cooking station and fermenter with their conversions.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6,
        Meads = 7, Max = 8, All = 100
    }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0, Crafting = 1, Storage = 2, Cooking = 4, Comfort = 8, Light = 16, Defense = 32, Decoration = 64, Other = 128
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;
    }

    private static List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    // Every piece standing in the world.
    public static List<Piece> GetAllPieces()
    {
        s_allPieces.RemoveAll(p => p == null);
        return s_allPieces;
    }

    // What it was built of, the recoverable parts, drops beside it as item stacks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        var drops = new List<KeyValuePair<GameObject, int>>();
        foreach (var req in m_resources ?? new Requirement[0])
            if (req != null && req.m_resItem != null && req.m_recover && req.m_amount > 0)
                drops.Add(new KeyValuePair<GameObject, int>(req.m_resItem.gameObject, req.m_amount));
        CharacterDrop.DropItems(drops, transform.position + Vector3.up * 0.5f, 0.5f);
    }
}

// A build tool's pieces (the Hammer's m_buildPieces).
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    private static List<CraftingStation> s_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake()
    {
        s_allStations.Add(this);
    }

    private void OnDestroy()
    {
        s_allStations.Remove(this);
    }

    public static List<CraftingStation> GetAllStations()
    {
        s_allStations.RemoveAll(s => s == null);
        return s_allStations;
    }

    // A standing station of that name (its m_name) whose build range reaches point, or null.
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (var station in GetAllStations())
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild) return station;
        return null;
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    // Taken down by a player: the piece gives back its cost and leaves the world.
    public void Remove()
    {
        var piece = GetComponent<Piece>();
        if (piece != null) piece.DropResources();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 2;
    public float m_secPerProduct = 30f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}
