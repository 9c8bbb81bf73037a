/*
 * Turns configuration text into a piece's build cost and crafting station. Apply runs Parse, logs
 * any mistakes through Report, and replaces m_resources only when the whole text parses.
 * ApplyStation looks the station up through FindStation and replaces m_craftingStation only when
 * it is found. Item lookup tries the scene's prefabs first and then ObjectDB.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace QuestHeim
{
    // The item prices and the crafting station, written in configuration as plain text. A setting
    // with a mistake is reported, and the piece keeps its last cost or station.
    internal static class Costs
    {
        public const string Help = "Item prefab names and amounts, separated by commas, like FineWood:12, BronzeNails:30.";
        public const string StationHelp = "The crafting station's prefab name (piece_workbench, forge, piece_stonecutter, piece_artisanstation, blackforge, piece_magetable), or none.";

        // Returns null when any entry is wrong; every mistake is added to problems.
        public static Piece.Requirement[] Parse(string text, List<string> problems)
        {
            // A null list still works, but its problems are then lost to the caller. before marks
            // where this call's problems start, so entries already in the list don't count.
            problems = problems ?? new List<string>();
            var before = problems.Count;
            var requirements = new List<Piece.Requirement>();
            // Entries are split on commas and semicolons, and each is Name:amount or
            // Name:amount:recover. For "FineWood:12, BronzeNails:30" this gives two requirements,
            // both recovered.
            foreach (var entry in (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var value = entry.Trim();
                if (value.Length == 0) continue;
                var parts = value.Split(':').Select(part => part.Trim()).ToArray();
                int amount = 0;
                // Amounts must be whole numbers, read with the invariant culture, and at least 1.
                // So "Wood:0", "Wood:1.5", "Wood" and a four-part entry are each rejected.
                if (parts.Length < 2 || parts.Length > 3 || !Whole(parts[1], out amount) || amount < 1)
                {
                    problems.Add("\"" + value + "\" isn't Name:amount");
                    continue;
                }
                bool recover = true;
                // recover defaults to true; a third part must be true or false in any letter case,
                // as bool.TryParse accepts.
                if (parts.Length == 3 && !bool.TryParse(parts[2], out recover))
                {
                    problems.Add("\"" + value + "\": the last part isn't true or false");
                    continue;
                }
                var item = FindItem(parts[0]);
                if (item == null)
                {
                    problems.Add("no item called \"" + parts[0] + "\"");
                    continue;
                }
                // Duplicates are compared by the item found, not by the text.
                if (requirements.Any(requirement => requirement.m_resItem == item))
                {
                    problems.Add(parts[0] + " is listed twice");
                    continue;
                }
                requirements.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = recover });
            }
            // A text with no entries at all adds its own problem, so a cost is never set to
            // nothing.
            if (requirements.Count == 0 && problems.Count == before) problems.Add("it's empty (nothing would be free: write at least one item)");
            // Any problem from this call discards every entry, valid ones included.
            return problems.Count == before ? requirements.ToArray() : null;
        }

        private static bool Whole(string text, out int value)
            => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        public static ItemDrop FindItem(string name)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        // An empty name or "none" means no station, and counts as found.
        public static CraftingStation FindStation(string name, out bool found)
        {
            name = (name ?? "").Trim();
            found = true;
            if (name.Length == 0 || name.Equals("none", StringComparison.OrdinalIgnoreCase)) return null;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            var station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            found = station != null;
            return station;
        }

        public static bool Apply(Piece piece, string text, ManualLogSource log)
        {
            if (piece == null) return false;
            var problems = new List<string>();
            var requirements = Parse(text, problems);
            Report(log, piece.name, problems);
            if (requirements == null) return false;
            piece.m_resources = requirements;
            return true;
        }

        public static bool ApplyStation(Piece piece, string text, ManualLogSource log)
        {
            if (piece == null) return false;
            // Only the text before the first colon is used, so "forge:2" selects forge; a null or
            // blank setting means no station and succeeds.
            var station = FindStation((text ?? "").Split(':')[0], out var found);
            if (!found)
            {
                log?.LogWarning(piece.name + ": no crafting station called \"" + text + "\", it keeps its station");
                return false;
            }
            piece.m_craftingStation = station;
            return true;
        }

        private static void Report(ManualLogSource log, string what, List<string> problems)
        {
            if (problems.Count > 0)
                log?.LogWarning(what + "'s cost setting has a mistake, so it keeps its last cost: " + string.Join("; ", problems.ToArray()));
        }
    }
}
