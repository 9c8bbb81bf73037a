using System.Collections.Generic;
using System.Linq;
using QuestHeim.Shared;

namespace QuestHeim
{
    /// <summary>
    /// The quests a character has accepted, oldest first. They are kept on the character (its
    /// unique key values), so they go with it from world to world; a notice stored in a chest still
    /// counts until it is handed in or given up.
    /// </summary>
    internal static class QuestProgress
    {
        private const string KeyActive = "QuestHeim.active";

        // Each quest is kept as its notice text, so giving it up can still name it when the notice
        // is no longer in the bag. Notice texts never hold ';'.
        private static List<Contract> Active(Player player) =>
            player.TryGetUniqueKeyValue(KeyActive, out string text) && !string.IsNullOrEmpty(text)
                ? text.Split(';').Select(Contract.Read).Where(c => c != null).ToList()
                : new List<Contract>();

        private static void Keep(Player player, List<Contract> active) =>
            player.AddUniqueKeyValue(KeyActive, string.Join(";", active.Select(c => c.Write())));

        /// <summary>0 Max Active Quests means no limit.</summary>
        public static bool CanTake(Player player)
        {
            int most = Plugin.MaxActiveQuests.Value;
            return most <= 0 || Active(player).Count < most;
        }

        /// <summary>
        /// The quest counts only once its notice was given (into the bag, or at the player's feet
        /// when dropIfFull).
        /// </summary>
        public static bool Accept(Player player, Contract contract, bool dropIfFull)
        {
            if (!NoticeItem.Give(player, contract, dropIfFull)) return false;
            var active = Active(player);
            active.Add(contract);
            Keep(player, active);
            return true;
        }

        public static bool CanDeliver(Player player, Contract contract) =>
            Active(player).Any(c => c.Id == contract.Id);

        public static void Complete(Player player, Contract contract) =>
            Keep(player, Active(player).Where(c => c.Id != contract.Id).ToList());

        /// <summary>
        /// Gives up the oldest quest and takes its notice out of the bag when it is there.
        /// </summary>
        public static bool AbandonOldest(Player player)
        {
            var active = Active(player);
            if (active.Count == 0) return false;
            var oldest = active[0];
            active.RemoveAt(0);
            Keep(player, active);
            var inventory = player.GetInventory();
            var notice = inventory.GetAllItems().FirstOrDefault(i => NoticeItem.ContractOf(i)?.Id == oldest.Id);
            if (notice != null) inventory.RemoveItem(notice);
            player.Message(MessageHud.MessageType.Center, Translations.T("questheim_abandoned", oldest.Line()));
            return true;
        }
    }
}
