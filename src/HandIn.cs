/*
 * When a notice board's box is closed on the machine that owns it, the Harmony prefix on
 * Container.SetInUse calls Process, and Process settles each notice in the box. A notice is
 * settled only if it passes these checks in order: it has not already been paid, it can be
 * delivered, its tier is allowed, its kills or items are complete, and the box has room. A settled
 * notice swaps the notice and the asked-for items for its rewards. Two comma-joined strings on the
 * box's ZDO hold the state between closings: the ids of paid contracts and the prefab names of
 * rewards placed.
 */
using System.Collections.Generic;
using System.Linq;
using QuestHeim.Shared;
using HarmonyLib;
using UnityEngine;

namespace QuestHeim
{
    /// Handing over a notice is putting it in a notice board's box and closing it. Only the machine
    /// that owns the box acts on it, and it checks the box's own inventory.
    internal static class HandIn
    {
        /// <summary>
        /// Reward prefab names written on the box's ZDO after a settlement; each write is the union
        /// of the names already there and the new ones, and this code never trims it.
        /// </summary>
        public const string KeyPouch = "QuestHeim.pouch";
        /// <summary>
        /// Ids of contracts already paid from this box, so the same notice can't be paid twice;
        /// only the newest PaidKept ids are kept.
        /// </summary>
        private const string KeyPaid = "QuestHeim.paid";
        private const int PaidKept = 200;

        /// Checks each notice in a closed box, and for every one that is met takes the items asked for
        /// and puts the reward in their place; every one that is not gets a message saying why.
        private static void Process(Container box)
        {
            var player = Player.m_localPlayer;
            var nview = box.m_rootObjectOverride;
            // Without a local player or a valid networked view there is nowhere to send messages
            // or keep state, so nothing is done.
            if (player == null || nview == null || !nview.IsValid()) return;
            var inventory = box.GetInventory();
            // Copied to a list because the loop removes and adds items in this same inventory.
            var notices = inventory.GetAllItems().Where(NoticeItem.Is).ToList();
            if (notices.Count == 0) return;
            Plugin.Log.LogInfo($"Box closed with {notices.Count} notice(s) in it: checking them");
            // A missing or empty value yields an empty list, because empty entries are dropped.
            var paid = (nview.GetZDO().GetString(KeyPaid) ?? "").Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
            var settled = new List<Contract>();
            var pouched = new HashSet<string>((nview.GetZDO().GetString(KeyPouch) ?? "").Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries));
            void Objection(string line) => player.Message(MessageHud.MessageType.Center, line, 0, null);
            foreach (var notice in notices)
            {
                var contract = NoticeItem.ContractOf(notice);
                if (contract == null) continue;
                // Every failed check shows a centre message and leaves the notice and the items in
                // the box for a later try.
                if (paid.Contains(contract.Id)) { Objection(Translations.T("questheim_already_paid")); continue; }
                if (!QuestProgress.CanDeliver(player, contract))
                {
                    Objection(Translations.T("questheim_not_active"));
                    continue;
                }
                // The tier check applies only under per-player progression.
                if (Plugin.Progression.Value == BossProgression.PerPlayer && contract.Tier > Contracts.PlayerTier(player))
                {
                    Objection(Translations.T("questheim_progression_locked"));
                    continue;
                }
                // Rewards whose prefab is missing or has no ItemDrop are dropped from the list,
                // and nothing reports it.
                var rewards = contract.RewardItems()
                    .Select(r => (prefab: ZNetScene.instance.GetPrefab(r.Key), count: r.Value))
                    .Where(r => r.prefab != null && r.prefab.GetComponent<ItemDrop>() != null).ToList();
                if (contract.Kind == Kind.Kill)
                {
                    // Kills are counted on the notice itself.
                    var progress = Kills.Progress(notice);
                    if (progress < contract.Count)
                    {
                        Objection(Translations.T("questheim_not_done", contract.Line(), progress, contract.Count));
                        continue;
                    }
                }
                else
                {
                    var owned = CountOf(inventory, contract.Target);
                    if (owned < contract.Count)
                    {
                        Objection(Translations.T("questheim_short", contract.Line(), owned, contract.Count));
                        continue;
                    }
                }
                // The notice's own slot is freed before the rewards go in, so it counts as room.
                var needed = rewards.Sum(r => Mathf.CeilToInt((float)r.count / Mathf.Max(1, r.prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize)));
                // Slots freed by taking the asked-for items are not counted, so this estimate can
                // only be too low.
                var freeSlots = inventory.GetEmptySlots() + 1;
                if (freeSlots < needed)
                {
                    Objection(Translations.T("questheim_box_full"));
                    continue;
                }
                // The id is recorded and written to the ZDO before any item changes.
                paid.Add(contract.Id);
                // For example, 201 ids drop the oldest one, which leaves the newest 200.
                if (paid.Count > PaidKept) paid.RemoveRange(0, paid.Count - PaidKept);
                nview.GetZDO().Set(KeyPaid, string.Join(",", paid));
                inventory.RemoveItem(notice);
                // Kill notices take no items, because their progress is kept on the notice.
                if (contract.Kind != Kind.Kill) Take(inventory, contract.Target, contract.Count);
                foreach (var (prefab, count) in rewards)
                {
                    // A failed add is only logged, and the notice stays settled.
                    if (!inventory.AddItem(prefab, count))
                        Plugin.Log.LogWarning($"The box had no room for {count} {prefab.name} after all (notice {contract.Id})");
                    pouched.Add(prefab.name);
                }
                settled.Add(contract);
                QuestProgress.Complete(player, contract);
            }
            // If nothing was settled, the pouch key, the messages and the sound are all skipped.
            if (settled.Count == 0) return;
            nview.GetZDO().Set(KeyPouch, string.Join(",", pouched));
            foreach (var contract in settled)
                player.Message(MessageHud.MessageType.TopLeft, Translations.T("questheim_paid", contract.Line(), contract.RewardText()), 0, null);
            PlaySound(box.transform.position);
        }

        /// How many of an item prefab a container holds, the notices not among them.
        public static int CountOf(Inventory inv, string prefab) =>
            inv.GetAllItems().Where(i => !NoticeItem.Is(i) && PrefabOf(i) == prefab).Sum(i => i.m_stack);

        private static string PrefabOf(ItemDrop.ItemData item) => item.m_dropPrefab != null ? item.m_dropPrefab.name : null;

        private static void Take(Inventory inv, string prefab, int count)
        {
            // The smallest stacks go first. For example, with stacks of 3 and 50 and a count of
            // 10, the whole 3 is taken and then 7 from the 50. The list is a copy because items
            // are removed during the loop.
            foreach (var item in inv.GetAllItems().Where(i => !NoticeItem.Is(i) && PrefabOf(i) == prefab).OrderBy(i => i.m_stack).ToList())
            {
                if (count <= 0) break;
                var take = Mathf.Min(count, item.m_stack);
                inv.RemoveItem(item, take);
                count -= take;
            }
        }

        private static void PlaySound(Vector3 at)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_coins_placed") : null;
            // The coin sound is spawned half a unit above the box, and only if the prefab exists.
            if (prefab != null) Object.Instantiate(prefab, at + Vector3.up * 0.5f, Quaternion.identity);
        }

        /// Closing the box of a notice board hands in what is in it.
        [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
        private static class Container_SetInUse
        {
            private static void Prefix(Container __instance, bool inUse)
            {
                try
                {
                    // Only a real close runs this: the call must be setting inUse to false while
                    // the box is still in use, on a container under a NoticeBoard, on the owning
                    // machine. As a prefix it runs before the in-use flag changes.
                    if (inUse || __instance.GetComponentInParent<NoticeBoard>() == null || !__instance.IsOwner() || !__instance.IsInUse()) return;
                    HandIn.Process(__instance);
                }
                catch (System.Exception err) { Plugin.Log.LogError("Handing in notices: " + err); }
            }
        }
    }
}
