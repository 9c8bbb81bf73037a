/*
 * Builds a notice item by copying the leather scraps prefab and registers it whenever the scene or
 * object database starts or copies another database. Give hands it to a player with a serialized
 * contract in the item's custom data, and ContractOf reads that contract back. Harmony patches
 * then put the contract's description and progress at the top of the tooltip and swap the icon by
 * contract kind and done state. Give returns false until Register has built Prefab.
 */
using System;
using System.Linq;
using HarmonyLib;
using QuestHeim.Shared;
using UnityEngine;

namespace QuestHeim
{
    /// <summary>
    /// The notice an examiner hands you, as a real inventory item. Clone of leather
    /// scraps, with the contract riding on the item's own data string.
    /// </summary>
    internal static class NoticeItem
    {
        public const string PrefabName = "quaririx_questheim_notice";
        /// <summary>
        /// The name token that Build writes into the shared data and that Is compares against.
        /// </summary>
        public const string ItemName = "$questheim_notice";

        /// <summary>
        /// Custom data key that holds the serialized contract; a notice without it counts as having
        /// no contract.
        /// </summary>
        private const string KeyContract = "QuestHeim.contract";
        internal static GameObject Prefab;
        private static GameObject _holder;
        /// <summary>
        /// Number of contract kinds. The icon array holds Kinds * 2 sprites: index = kind for an
        /// open notice, kind + Kinds once done, so kind 2 done with Kinds 4 is index 6.
        /// </summary>
        private const int Kinds = 4;

        /// <summary>
        /// Called from three patches with whichever of scene or db is at hand, and falls back to
        /// ZNetScene.instance for the scene. The prefab is built only once and cached in Prefab,
        /// but every call hands it to ItemReload.Replace again. With no scene yet and no cached
        /// prefab it returns without registering.
        /// </summary>
        public static void Register(ZNetScene scene, ObjectDB db)
        {
            if (scene == null && db == null) return;
            scene = scene != null ? scene : ZNetScene.instance;
            if (Prefab == null && scene != null) Prefab = Build(scene);
            if (Prefab == null) return;
            Prefab.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = Prefab;      // dropping it gives a notice, not scraps
            ItemReload.Replace(scene, db, Prefab);
        }

        /// <summary>Drops the prefab handles.</summary>
        public static void Forget() { Prefab = null; _holder = null; }

        /// <summary>
        /// Sets the flag that IsDone reads, which makes the icon patch pick the done variant.
        /// </summary>
        public static void MarkDone(ItemDrop.ItemData item, Contract c) =>
            item.m_customData[KeyDone] = "1";

        private const string KeyDone = "QuestHeim.done";

        /// <summary>
        /// Only the exact string "1" counts as done; a missing key is not done.
        /// </summary>
        private static bool IsDone(ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue(KeyDone, out var v) && v == "1";

        /// <summary>Matched by the item's name token, so it works in any language.</summary>
        public static bool Is(ItemDrop.ItemData item) => item != null && item.m_shared.m_name == ItemName;

        /// <summary>Null when the notice carries no contract.</summary>
        public static Contract ContractOf(ItemDrop.ItemData item) =>
            Is(item) && item.m_customData.TryGetValue(KeyContract, out var s) ? Contract.Read(s) : null;

        /// <summary>Notices do not stack, so every hand-out is a fresh stack and a fresh contract.</summary>
        public static bool Give(Player player, Contract contract, bool dropIfFull)
        {
            // Fails until Register has built Prefab.
            if (Prefab == null || player == null) return false;
            var item = Prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = Prefab;
            item.m_stack = 1;
            // Contract.Write serializes the contract here and ContractOf parses it back with
            // Contract.Read.
            item.m_customData[KeyContract] = contract.Write();
            // AddItem fails on a full inventory; the notice is then dropped only if the caller
            // asked for that.
            if (player.GetInventory().AddItem(item)) return true;
            if (!dropIfFull) return false;
            var t = player.transform;
            // Drops 0.6 in front of and 1 above the player; a null from DropItem counts as failure
            // and shows no message.
            if (ItemDrop.DropItem(item, 1, t.position + t.forward * 0.6f + Vector3.up, t.rotation) == null) return false;
            player.Message(MessageHud.MessageType.Center, Translations.T("questheim_dropped"));
            return true;
        }

        /// <summary>
        /// Copies the leather scraps prefab under an inactive holder and turns the copy
        /// into the notice. Null when the game has no leather scraps.
        /// </summary>
        private static GameObject Build(ZNetScene scene)
        {
            // Runs once per session, because Register caches the result in Prefab.
            var prefab = scene.GetPrefab("LeatherScraps");
            if (prefab == null)
            {
                Plugin.Log.LogWarning("The game has no leather scraps to copy: no notices this session");
                return null;
            }
            _holder = new GameObject("QuestHeim_items");
            _holder.SetActive(false);                                              // or a stray pickup sits in the world
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            var go = UnityEngine.Object.Instantiate(prefab, _holder.transform);   // a copy, never the template
            go.name = PrefabName;
            var drop = go.GetComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = ItemName;
            shared.m_description = "$questheim_notice_desc";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            // One per stack with no auto-stacking, since each notice carries its own contract in
            // its item data.
            shared.m_maxStackSize = 1;
            shared.m_autoStack = false;
            shared.m_value = 0;
            shared.m_weight = 0.1f;
            shared.m_teleportable = true;
            // A failure here is only logged, and the notice is still built with the scraps look.
            try { Dress(go, scene); }
            catch (Exception e) { Plugin.Log.LogWarning("Notice look: " + e.Message); }
            var icons = new Sprite[Kinds * 2];                                     // kinds, then the same kinds done
            // i % Kinds gives the kind and i >= Kinds marks done, so with Kinds 4, i = 5 is kind 1
            // done.
            for (var i = 0; i < icons.Length; i++) icons[i] = Paper.IconFor((Kind)(i % Kinds), scene, i >= Kinds);
            // Replaces the icons only when every sprite was built; otherwise the scraps icons stay
            // and the icon patch falls back to vanilla.
            if (icons.All(i => i != null)) shared.m_icons = icons;
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }

        /// <summary>
        /// Hides every renderer of the copied model and adds a thin sheet of paper
        /// with the notice material.
        /// </summary>
        private static void Dress(GameObject go, ZNetScene scene)
        {
            // Passing true also hides renderers on inactive children.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // The Kill kind's material is used for the world model of every notice, whatever its
            // kind.
            var sheet = Paper.For(Kind.Kill, scene);
            if (sheet == null) return;                                             // invisible scraps, still a prop
            var quad = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The primitive's collider is removed so the sheet adds no collision beyond the copied
            // prefab's.
            UnityEngine.Object.DestroyImmediate(quad.GetComponent<Collider>());
            quad.name = "questheim_sheet";
            quad.transform.SetParent(go.transform, false);
            // A sheet 0.33 wide, 0.42 deep and 0.004 thick.
            quad.transform.localScale = new Vector3(0.33f, 0.004f, 0.42f);
            quad.GetComponent<MeshRenderer>().sharedMaterial = sheet;
        }

        /// <summary>
        /// A Kill contract compares Kills.Progress with Count and turns green once it is reached.
        /// Any other kind counts the target items in the player's inventory if the notice is there,
        /// otherwise in the open chest if the notice is there, otherwise it shows only the needed
        /// count.
        /// </summary>
        private static string Status(ItemDrop.ItemData item, Contract c)
        {
            if (c.Kind == Kind.Kill)
            {
                var k = Kills.Progress(item);
                return k >= c.Count ? "<color=#99e68c>" + Translations.T("questheim_status_done") + "</color>"
                    : Translations.T("questheim_status_kills", k, c.Count);
            }
            var player = Player.m_localPlayer;
            var mine = player != null ? player.GetInventory() : null;
            var box = InventoryGui.instance != null ? OpenChest(InventoryGui.instance)?.GetInventory() : null;
            string where;
            if (mine != null && mine.ContainsItem(item)) where = Translations.T("questheim_status_have", HandIn.CountOf(mine, c.Target), c.Count);
            else if (box != null && box.ContainsItem(item)) where = Translations.T("questheim_status_box", HandIn.CountOf(box, c.Target), c.Count);
            else return Translations.T("questheim_status_needs", c.Count);
            // Counts again in the same inventory chosen above; for example 3 of 5 stays plain text
            // and 5 of 5 turns green.
            var have = HandIn.CountOf(mine != null && mine.ContainsItem(item) ? mine : box, c.Target);
            return have >= c.Count ? "<color=#99e68c>" + where + "</color>" : where;
        }

        /// <summary>
        /// Reflection accessor for InventoryGui's m_currentContainer, the open chest; when no chest
        /// is open, box is null through the ?. chain.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> OpenChest =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        /// <summary>
        /// Targets the static GetTooltip overload that has exactly these six parameters.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static class ItemData_GetTooltip
        {
            /// <summary>
            /// Puts the contract's description and status above the vanilla tooltip. An exception
            /// is logged and leaves the vanilla text in place.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                try
                {
                    var c = ContractOf(item);
                    if (c == null) return;                                         // no contract keeps vanilla's words
                    __result = Contracts.Describe(c) + "\n" + Status(item, c) + "\n\n" + __result;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Notice tooltip: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
        private static class ItemData_GetIcon
        {
            /// <summary>
            /// Acts only on notices that have a contract and the full replaced icon set. With
            /// Illustrated on, a sketched icon is tried first, then the kind icon, then vanilla's
            /// result; for example kind 1 done picks icons[5].
            /// </summary>
            private static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
            {
                if (!Is(__instance)) return;
                var icons = __instance.m_shared.m_icons;
                var c = ContractOf(__instance);
                if (c == null || icons == null || icons.Length < Kinds * 2) return;
                var done = IsDone(__instance);
                var sketch = Plugin.Illustrated.Value
                    ? Sketch.IconFor(c, ZNetScene.instance, Plugin.NoticeHeading.Value, done) : null;
                __result = sketch ?? icons[(int)c.Kind + (done ? Kinds : 0)] ?? __result;
            }
        }

        /// <summary>
        /// This patch and the two below run Register again, each with the instance it has at hand.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake
        {
            private static void Postfix(ZNetScene __instance) => Guarded(() => Register(__instance, ObjectDB.instance));
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake
        {
            private static void Postfix(ObjectDB __instance) => Guarded(() => Register(ZNetScene.instance, __instance));
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static class ObjectDB_CopyOtherDB
        {
            private static void Postfix(ObjectDB __instance) => Guarded(() => Register(ZNetScene.instance, __instance));
        }

        /// <summary>
        /// Logs the full exception so that a failed registration does not escape the patched Awake
        /// or CopyOtherDB.
        /// </summary>
        private static void Guarded(Action register)
        {
            try { register(); }
            catch (Exception e) { Plugin.Log.LogError("Registering the notice failed: " + e); }
        }
    }
}
