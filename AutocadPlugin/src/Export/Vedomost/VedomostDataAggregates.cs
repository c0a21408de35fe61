/*
 * Defines two immutable value-type keys for grouping rows: PicketKey pairs two strings, and RowKey
 * pairs two strings with a count. Each constructor turns null strings into empty ones. Equality
 * compares ordinally, so case and culture both matter. Hashes mix fields by multiplying by 397 and
 * XOR-ing, which makes the keys fit for dictionary grouping.
 */
using System;

namespace AutocadPlugin.Export.Vedomost
{
    /// <summary>
    /// Ключ пикета для группировки Приложения 1: Пикетаж + ПРИМ.
    /// </summary>
    public struct PicketKey : IEquatable<PicketKey>
    {
        public readonly string PicketText;   // ProductCurrentPlacement
        public readonly string PicketNote;   // ProductPlacementNote

        public PicketKey(string picketText, string picketNote)
        {
            // A null and an empty argument produce equal keys, so both land in one group.
            PicketText = picketText ?? "";
            PicketNote = picketNote ?? "";
        }

        public bool Equals(PicketKey other) =>
            string.Equals(PicketText, other.PicketText, StringComparison.Ordinal) &&
            string.Equals(PicketNote, other.PicketNote, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is PicketKey k && Equals(k);

        /// <summary>
        /// Multiplying the first hash before the XOR makes swapped text and note usually hash
        /// differently.
        /// </summary>
        public override int GetHashCode() => ((PicketText.GetHashCode() * 397) ^ PicketNote.GetHashCode());

        public override string ToString()
        {
            var t = PicketText;
            // The note is appended only when present, e.g. "ПК10" with note "слева" gives "ПК10 |
            // слева".
            if (!string.IsNullOrEmpty(PicketNote))
                t += " | " + PicketNote;
            return t;
        }
    }

    /// <summary>
    /// Ключ для Приложения 2 (и для дальнейшего переиспользования). Без пикета.
    /// </summary>
    public struct RowKey : IEquatable<RowKey>
    {
        public readonly string PostType;         // ARTICLE
        public readonly string FoundationType;   // без префикса "фнд."
        public readonly int PostCount;           // ProductSetNum

        public RowKey(string postType, string foundationType, int postCount)
        {
            PostType = postType ?? "";
            FoundationType = foundationType ?? "";
            PostCount = postCount;
        }

        public bool Equals(RowKey other) =>
            string.Equals(PostType, other.PostType, StringComparison.Ordinal) &&
            string.Equals(FoundationType, other.FoundationType, StringComparison.Ordinal) &&
            PostCount == other.PostCount;

        public override bool Equals(object obj) => obj is RowKey k && Equals(k);

        /// <summary>
        /// PostCount is XOR-ed into the scaled string hash, so two keys that differ only in count
        /// get different hashes.
        /// </summary>
        public override int GetHashCode() =>
            ((PostType.GetHashCode() * 397) ^ FoundationType.GetHashCode()) * 397 ^ PostCount;

        public override string ToString() =>
            $"{PostType} / {FoundationType} / {PostCount}";
    }
}
