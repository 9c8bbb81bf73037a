/*
 * Keeps notice boards at least the configured BoardSpacing apart. TooClose finds the distance to
 * the nearest loaded board. The placement-ghost postfix turns a valid status into MoreSpace when a
 * board is too close, and the TryPlacePiece prefix refuses the placement with a message. Placing a
 * board is also refused outright when building or removing boards is not allowed.
 */
using System;
using System.Reflection;
using HarmonyLib;
using QuestHeim.Shared;
using UnityEngine;

namespace QuestHeim
{
    /// Keeps notice boards apart. The placement ghost is marked as needing more space within the
    /// spacing, and placing a board there is refused with a message.
    internal static class Spacing
    {
        /// The distance of the nearest board, null when none is in range.
        public static float? TooClose(Vector3 at)
        {
            var band = Plugin.BoardSpacing.Value;
            // A spacing of zero or less turns the check off.
            if (band <= 0) return null;
            var nearest = float.MaxValue;
            // Null entries are skipped. With no boards, nearest stays at float.MaxValue and the
            // method returns null.
            foreach (var board in NoticeBoard.Loaded) if (board != null) nearest = Mathf.Min(nearest, Vector3.Distance(board.transform.position, at));
            // The comparison is strict. With a spacing of 20, a board exactly 20 away is allowed,
            // and one 12.3 away returns 12.3.
            return nearest < band ? nearest : null;
        }

        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly MethodInfo SetGhostValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        private static class Player_UpdatePlacementGhost
        {
            private static void Postfix(Player __instance)
            {
                try
                {
                    var ghost = Ghost(__instance);
                    // Only a status the game already judged Valid is changed, so other refusal
                    // reasons are kept.
                    if (!Board.IsBoard(ghost) || Status(__instance) != Player.PlacementStatus.Valid) return;
                    if (TooClose(ghost.transform.position) == null) return;
                    Status(__instance) = Player.PlacementStatus.MoreSpace;
                    // If the method wasn't found the call is skipped, and only the status changes.
                    SetGhostValid?.Invoke(__instance, new object[] { false });
                }
                catch (Exception err) { Plugin.Log.LogWarning("Board spacing (ghost): " + err.Message); }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static class Player_TryPlacePiece
        {
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                if (piece == null || !Board.IsBoard(piece.gameObject)) return true;
                // This permission check comes before the spacing check and sits outside the try.
                if (!Board.CanBuildOrRemove)
                {
                    __result = false;
                    __instance.Message(MessageHud.MessageType.Center, Translations.T("questheim_admin_build"), 0, null);
                    return false;
                }
                try
                {
                    var ghost = Ghost(__instance);
                    // Without a ghost there is no position to measure, so placement goes ahead.
                    var close = ghost ? TooClose(ghost.transform.position) : null;
                    if (close == null) return true;
                    // The distance is rounded up and the spacing to the nearest whole number. For
                    // example, 12.3 shows as 13 against 20.
                    __instance.Message(MessageHud.MessageType.Center, Translations.T("questheim_too_close", Mathf.CeilToInt(close.Value), Mathf.RoundToInt(Plugin.BoardSpacing.Value)), 0, null);
                    __result = false;
                    // Returning false skips the game's placement, which then reports the false
                    // __result.
                    return false;
                }
                catch (Exception err) { Plugin.Log.LogWarning("Board spacing: " + err.Message); return true; }
            }
        }
    }
}
