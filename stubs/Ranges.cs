// Stand-in for the game: ranges and quality levels, as the game's value types.
using System;
using System.Globalization;
using Verse;

namespace Verse
{
    public struct FloatRange : IEquatable<FloatRange>
    {
        public float min;
        public float max;

        public FloatRange(float min, float max) { this.min = min; this.max = max; }

        public static FloatRange ZeroToOne => new FloatRange(0f, 1f);

        public bool Includes(float f) => f >= min && f <= max;

        public static bool operator ==(FloatRange a, FloatRange b) => a.min == b.min && a.max == b.max;
        public static bool operator !=(FloatRange a, FloatRange b) => !(a == b);
        public bool Equals(FloatRange other) => this == other;
        public override bool Equals(object obj) => obj is FloatRange r && this == r;
        public override int GetHashCode() => HashCode.Combine(min, max);

        public override string ToString()
            => min.ToString("R", CultureInfo.InvariantCulture) + "~" + max.ToString("R", CultureInfo.InvariantCulture);

        public static FloatRange FromString(string s)
        {
            var parts = s.Split('~');
            float a = float.Parse(parts[0], CultureInfo.InvariantCulture);
            return new FloatRange(a, parts.Length > 1 ? float.Parse(parts[1], CultureInfo.InvariantCulture) : a);
        }
    }

    public struct IntRange : IEquatable<IntRange>
    {
        public int min;
        public int max;

        public IntRange(int min, int max) { this.min = min; this.max = max; }

        public static bool operator ==(IntRange a, IntRange b) => a.min == b.min && a.max == b.max;
        public static bool operator !=(IntRange a, IntRange b) => !(a == b);
        public bool Equals(IntRange other) => this == other;
        public override bool Equals(object obj) => obj is IntRange r && this == r;
        public override int GetHashCode() => HashCode.Combine(min, max);

        public override string ToString() => min.ToString(CultureInfo.InvariantCulture) + "~" + max.ToString(CultureInfo.InvariantCulture);

        public static IntRange FromString(string s)
        {
            var parts = s.Split('~');
            int a = int.Parse(parts[0], CultureInfo.InvariantCulture);
            return new IntRange(a, parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : a);
        }
    }
}

namespace RimWorld
{
    public enum QualityCategory : byte
    {
        Awful,
        Poor,
        Normal,
        Good,
        Excellent,
        Masterwork,
        Legendary
    }

    public static partial class QualityUtility
    {
        /// <summary>
        /// Gives the enum name in lower case and untranslated, such as "masterwork". The game's
        /// GetLabel returns the translated label of each quality instead.
        /// </summary>
        public static string GetLabel(this QualityCategory cat) => cat.ToString().ToLowerInvariant();
    }

    public struct QualityRange : IEquatable<QualityRange>
    {
        public QualityCategory min;
        public QualityCategory max;

        public QualityRange(QualityCategory min, QualityCategory max) { this.min = min; this.max = max; }

        public static QualityRange All => new QualityRange(QualityCategory.Awful, QualityCategory.Legendary);

        public bool Includes(QualityCategory q) => q >= min && q <= max;

        public static bool operator ==(QualityRange a, QualityRange b) => a.min == b.min && a.max == b.max;
        public static bool operator !=(QualityRange a, QualityRange b) => !(a == b);
        public bool Equals(QualityRange other) => this == other;
        public override bool Equals(object obj) => obj is QualityRange r && this == r;
        public override int GetHashCode() => HashCode.Combine(min, max);

        public override string ToString() => min + "~" + max;

        public static QualityRange FromString(string s)
        {
            var parts = s.Split('~');
            var a = (QualityCategory)Enum.Parse(typeof(QualityCategory), parts[0]);
            return new QualityRange(a, parts.Length > 1 ? (QualityCategory)Enum.Parse(typeof(QualityCategory), parts[1]) : a);
        }
    }

    public enum StoragePriority : byte
    {
        Unstored,
        Low,
        Normal,
        Preferred,
        Important,
        Critical
    }

    public static class StoragePriorityUtility
    {
        public static string Label(this StoragePriority p) => ("StoragePriority" + p).Translate();
    }
}
