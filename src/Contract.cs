/*
 * Holds one quest notice and turns it to and from a single line of text separated by '|', which
 * Read parses back into the same fields. The optional title travels as Base64 of its UTF-8 bytes,
 * so it can hold any character, '|' included. The reward is kept as text and parsed on demand by
 * RewardItems, which RewardText formats for display. Line and KindName choose a translation key by
 * kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace QuestHeim
{
    // A quest notice: what it asks for and what it pays.
    internal sealed class Contract
    {
        public Kind Kind;
        public string Target;
        public int Count;
        public int Tier;
        public string Reward;
        public string Id;
        public string Title;

        /// <summary>
        /// MemberwiseClone is a shallow copy, but every field is a value type, an enum or an
        /// immutable string, so the copy shares nothing that can change under the original.
        /// </summary>
        internal Contract WithId(string id)
        {
            Contract copy = (Contract)MemberwiseClone();
            copy.Id = id;
            return copy;
        }

        /// <summary>
        /// Writes seven fields: kind as a number, target, count, tier, reward, id, and a constant
        /// "0". An eighth field with the title is added only when a title is set, so a notice
        /// without one reads back with a null title.
        /// </summary>
        public string Write()
        {
            return string.Join("|", new[]
            {
                ((int) Kind).ToString(CultureInfo.InvariantCulture),
                Target,
                Count.ToString(CultureInfo.InvariantCulture),
                Tier.ToString(CultureInfo.InvariantCulture),
                Reward,
                Id,
                "0"
            }) + (string.IsNullOrEmpty(Title) ? "" : "|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Title)));
        }

        /// <summary>
        /// Returns null on empty text, on fewer than six fields or on a non-numeric kind, count or
        /// tier. The seventh field is never read. A title that is not valid Base64 is dropped
        /// rather than failing the whole notice.
        /// </summary>
        public static Contract Read(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string[] f = text.Split('|');
            if (f.Length < 6) return null;
            if (!int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int kind)
                || !int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)
                || !int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int tier))
                return null;
            string title = null;
            if (f.Length > 7)
            {
                try { title = Encoding.UTF8.GetString(Convert.FromBase64String(f[7])); }
                catch (FormatException) { }
            }
            return new Contract
            {
                Kind = (Kind) kind,
                Target = f[1],
                Count = count,
                Tier = tier,
                Reward = f[4],
                Id = f[5],
                Title = title
            };
        }

        /// <summary>
        /// Reward is comma-separated "prefab:amount" pairs. A part is skipped unless it has exactly
        /// one colon and a positive integer amount: "Iron:3,Bad,Tin:0" yields only (Iron, 3). A
        /// null reward yields nothing.
        /// </summary>
        public IEnumerable<KeyValuePair<string, int>> RewardItems()
        {
            foreach (string part in (Reward ?? "").Split(','))
            {
                string[] pair = part.Split(':');
                if (pair.Length == 2 && int.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount) && amount > 0)
                    yield return new KeyValuePair<string, int>(pair[0], amount);
            }
        }

        public string TargetName()
        {
            return Contracts.DisplayName(Target);
        }

        public string Line()
        {
            // Provisions and any other kind value fall through to the provisions text.
            switch (Kind)
            {
                case Kind.Kill: return Shared.Translations.T("questheim_line_kill", TargetName(), Count);
                case Kind.Gather: return Shared.Translations.T("questheim_line_gather", TargetName(), Count);
                case Kind.Trophy: return Shared.Translations.T("questheim_line_trophy", TargetName(), Count);
                default: return Shared.Translations.T("questheim_line_provisions", TargetName(), Count);
            }
        }

        public string KindName()
        {
            switch (Kind)
            {
                case Kind.Kill: return Shared.Translations.T("questheim_kind_kill");
                case Kind.Gather: return Shared.Translations.T("questheim_kind_gather");
                case Kind.Trophy: return Shared.Translations.T("questheim_kind_trophy");
                default: return Shared.Translations.T("questheim_kind_provisions");
            }
        }
        /// <summary>
        /// Joins the parsed pairs as "amount name", so "Iron:3,Tin:2" becomes "3 X, 2 Y", where X
        /// and Y are whatever DisplayName returns for each prefab.
        /// </summary>
        public string RewardText()
        {
            return string.Join(", ", RewardItems().Select(r => r.Value + " " + Contracts.DisplayName(r.Key)));
        }
    }
}
