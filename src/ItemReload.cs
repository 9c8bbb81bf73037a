using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace QuestHeim
{
    /// <summary>
    /// Puts an item prefab made by the plugin into the game's registries, and points items already
    /// carried at it, so that a reload of the plugin leaves no item on a prefab that is gone.
    /// </summary>
    internal static class ItemReload
    {
        // The indexes the game looks prefabs up in, by the hash of their names.
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs
            = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");
        private static readonly AccessTools.FieldRef<ObjectDB, Dictionary<int, GameObject>> ItemsByHash
            = AccessTools.FieldRefAccess<ObjectDB, Dictionary<int, GameObject>>("m_itemByHash");

        public static void Replace(ZNetScene scene, ObjectDB db, GameObject prefab)
        {
            if (prefab == null) return;
            int hash = prefab.name.GetStableHashCode();
            if (scene != null)
            {
                Swap(scene.m_prefabs, prefab);
                NamedPrefabs(scene)[hash] = prefab;
            }
            if (db != null)
            {
                Swap(db.m_items, prefab);
                ItemsByHash(db)[hash] = prefab;
            }
        }

        // An older prefab of the same name gives its place to the new one.
        private static void Swap(List<GameObject> list, GameObject prefab)
        {
            list.RemoveAll(existing => existing != null && existing != prefab && existing.name == prefab.name);
            if (!list.Contains(prefab)) list.Add(prefab);
        }

        /// <summary>
        /// Every item in a loaded inventory whose drop prefab's name maps to a prefab takes that
        /// prefab and its shared data.
        /// </summary>
        public static void Repoint(Func<string, GameObject> prefabFor)
        {
            var inventories = new List<Inventory>();
            foreach (var player in Player.GetAllPlayers()) if (player != null) inventories.Add(player.GetInventory());
            foreach (var container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                if (container != null) inventories.Add(container.GetInventory());
            foreach (var inventory in inventories)
            {
                if (inventory == null) continue;
                foreach (var item in inventory.GetAllItems())
                {
                    var prefab = item.m_dropPrefab != null ? prefabFor(Utils.GetPrefabName(item.m_dropPrefab)) : null;
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null) continue;
                    item.m_dropPrefab = prefab;
                    item.m_shared = drop.m_itemData.m_shared;
                }
            }
        }
    }
}
