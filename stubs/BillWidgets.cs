// Stand-in for the game: number fields and range widgets. Each records "[field] caption: value" and
// takes text typed for its caption; ranges take "min~max". The quality range's caption is "quality".
using System;
using System.Globalization;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public partial class Listing_Standard
    {
        public void TextFieldNumericLabeled<T>(string label, ref T val, ref string buffer, float min = 0f, float max = 1E+09f) where T : struct
        {
            GetRect(Text.LineHeight);
            if (StandInScreen.TakeInput(label, out string text)
                && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double typed))
            {
                val = (T)Convert.ChangeType(Math.Clamp(typed, min, max), typeof(T), CultureInfo.InvariantCulture);
                buffer = null;
            }
            buffer ??= Convert.ToString(val, CultureInfo.InvariantCulture);
            StandInScreen.Record("[field] " + label + ": " + buffer);
            Gap(verticalSpacing);
        }
    }

    public static partial class Widgets
    {
        /// <summary>
        /// rect, id and minWidth are ignored here and no slider is drawn; in the game they place
        /// and size the slider and identify it while it is dragged.
        /// </summary>
        public static void IntRange(Rect rect, int id, ref IntRange range, int min = 0, int max = 100, string labelKey = null, int minWidth = 0)
        {
            string caption = labelKey?.Translate().Resolve();
            if (StandInScreen.TakeInput(caption, out string text))
            {
                IntRange typed = Verse.IntRange.FromString(text);
                range = new IntRange(Math.Clamp(typed.min, min, max), Math.Clamp(typed.max, min, max));
            }
            StandInScreen.Record("[field] " + caption + ": " + range);
        }

        public static void FloatRange(Rect rect, int id, ref FloatRange range, float min = 0f, float max = 1f, string labelKey = null)
        {
            string caption = labelKey?.Translate().Resolve();
            if (StandInScreen.TakeInput(caption, out string text))
            {
                FloatRange typed = Verse.FloatRange.FromString(text);
                range = new FloatRange(Math.Clamp(typed.min, min, max), Math.Clamp(typed.max, min, max));
            }
            StandInScreen.Record("[field] " + caption + ": " + range);
        }

        public static void QualityRange(Rect rect, int id, ref QualityRange range)
        {
            if (StandInScreen.TakeInput("quality", out string text))
                range = RimWorld.QualityRange.FromString(text);
            StandInScreen.Record("[field] quality: " + range);
        }
    }
}
