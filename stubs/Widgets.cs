// Stand-in for the game: the immediate-mode widgets. Each drawing call records what it shows on the
// StandInScreen, and each clickable thing asks the screen whether it was clicked by its caption.
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Verse
{
    public enum GameFont
    {
        Tiny,
        Small,
        Medium,
    }

    public static class Text
    {
        public static GameFont Font { get; set; } = GameFont.Small;
        public static TextAnchor Anchor { get; set; } = TextAnchor.UpperLeft;

        public static float LineHeight => Font switch { GameFont.Tiny => 18f, GameFont.Medium => 32f, _ => 22f };

        static float CharWidth => Font switch { GameFont.Tiny => 6f, GameFont.Medium => 9f, _ => 7f };

        // Wraps by a fixed width per character, rich text tags not counted.
        public static float CalcHeight(string text, float width)
        {
            int perLine = Math.Max(1, (int)(width / CharWidth));
            int lines = 0;
            foreach (string line in Regex.Replace(text ?? "", "<[^>]*>", "").Split('\n'))
                lines += Math.Max(1, (line.Length + perLine - 1) / perLine);
            return lines * LineHeight;
        }
    }

    public static partial class Widgets
    {
        public static void Label(Rect rect, string label) => StandInScreen.Record(label ?? "");

        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true)
        {
            StandInScreen.Record((active ? "[button] " : "[button, disabled] ") + label);
            return StandInScreen.Clicked(label) && active;
        }

        public static bool ButtonImage(Rect butRect, Texture2D tex, bool doMouseoverSound = true)
        {
            string name = tex?.name ?? "";
            StandInScreen.Record("[image] " + name);
            return StandInScreen.Clicked(name);
        }

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn, bool disabled = false)
        {
            if (StandInScreen.Clicked(label) && !disabled)
                checkOn = !checkOn;
            StandInScreen.Record((checkOn ? "[x] " : "[ ] ") + label + (disabled ? " (disabled)" : ""));
        }

        /// <summary>
        /// These three draw nothing, unlike the game, which draws the highlight, the section
        /// background or the light highlight.
        /// </summary>
        public static void DrawHighlightIfMouseover(Rect rect) { }

        public static void DrawMenuSection(Rect rect) { }

        public static void DrawLightHighlight(Rect rect) { }

        /// <summary>
        /// No scroll view is begun or ended here, so nothing is clipped or scrolled, unlike the
        /// game.
        /// </summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true) { }

        public static void EndScrollView() { }
    }

    public abstract class Listing
    {
        public bool maxOneColumn;
        public float verticalSpacing = 2f;
        protected Rect listingRect;
        protected float curY;

        public float CurHeight => curY;
        public float ColumnWidth => listingRect.width;

        public virtual void Begin(Rect rect)
        {
            listingRect = rect;
            curY = 0f;
        }

        public virtual void End() { }

        /// <summary>
        /// Rows here always stack in one column. The game's Listing starts a new column when a row
        /// would pass the bottom, unless maxOneColumn is set.
        /// </summary>
        public Rect GetRect(float height)
        {
            Rect rect = new Rect(listingRect.x, listingRect.y + curY, ColumnWidth, height);
            curY += height;
            return rect;
        }

        public void Gap(float gapHeight = 12f) => curY += gapHeight;

        /// <summary>
        /// Only the gap is added; the game also draws a line across it.
        /// </summary>
        public void GapLine(float gapHeight = 12f) => curY += gapHeight;
    }

    public partial class Listing_Standard : Listing
    {
        public Rect Label(string label, float maxHeight = -1f, string tooltip = null)
        {
            float height = Text.CalcHeight(label, ColumnWidth);
            Rect rect = GetRect(maxHeight >= 0f ? Mathf.Min(height, maxHeight) : height);
            Widgets.Label(rect, label);
            Tip(rect, tooltip);
            Gap(verticalSpacing);
            return rect;
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            Rect rect = GetRect(Mathf.Max(Text.LineHeight, Text.CalcHeight(label, ColumnWidth - 24f)));
            Widgets.CheckboxLabeled(rect, label, ref checkOn);
            Tip(rect, tooltip);
            Gap(verticalSpacing);
        }

        public bool ButtonText(string label, string highlightTag = null, float widthPct = 1f)
        {
            Rect rect = GetRect(30f);
            rect.width *= widthPct;
            bool clicked = Widgets.ButtonText(rect, label);
            Gap(verticalSpacing);
            return clicked;
        }

        public bool ButtonTextLabeledPct(string label, string buttonLabel, float labelPct, TextAnchor anchor = TextAnchor.UpperLeft, string highlightTag = null, string tooltip = null)
        {
            float labelWidth = ColumnWidth * labelPct;
            Rect rect = GetRect(Mathf.Max(30f, Text.CalcHeight(label, labelWidth)));
            TextAnchor old = Text.Anchor;
            Text.Anchor = anchor;
            Widgets.Label(new Rect(rect.x, rect.y, labelWidth, rect.height), label);
            Text.Anchor = old;
            bool clicked = Widgets.ButtonText(new Rect(rect.x + labelWidth, rect.y, rect.width - labelWidth, rect.height), buttonLabel);
            Tip(rect, tooltip);
            Gap(verticalSpacing);
            return clicked;
        }

        static void Tip(Rect rect, string tooltip)
        {
            if (!string.IsNullOrEmpty(tooltip))
                TooltipHandler.TipRegion(rect, tooltip);
        }
    }

    public struct TipSignal
    {
        public string text;

        public TipSignal(string text) => this.text = text;

        public static implicit operator TipSignal(string text) => new TipSignal(text);
        public static implicit operator TipSignal(TaggedString text) => new TipSignal(text.ToString());
    }

    public static class TooltipHandler
    {
        public static void TipRegion(Rect rect, TipSignal tip)
        {
            if (!string.IsNullOrEmpty(tip.text))
                StandInScreen.Record("[tip] " + tip.text);
        }

        public static void TipRegion(Rect rect, Func<string> textGetter, int uniqueId) => TipRegion(rect, new TipSignal(textGetter()));
    }

    public struct TextBlock : IDisposable
    {
        readonly Color? oldColor;
        readonly GameFont? oldFont;

        public TextBlock(Color color)
        {
            oldColor = GUI.color;
            oldFont = null;
            GUI.color = color;
        }

        public TextBlock(GameFont font)
        {
            oldColor = null;
            oldFont = Text.Font;
            Text.Font = font;
        }

        public void Dispose()
        {
            if (oldColor.HasValue) GUI.color = oldColor.Value;
            if (oldFont.HasValue) Text.Font = oldFont.Value;
        }
    }

    public static class ColorLibrary
    {
        public static readonly Color RedReadable = new Color(1f, 0.4f, 0.4f);
        public static readonly Color Gold = new Color(1f, 0.84f, 0f);
    }

    public static class ColoredText
    {
        public static readonly Color SubtleGrayColor = new Color(0.6f, 0.6f, 0.6f);
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin) => rect.ContractedBy(margin, margin);

        public static Rect ContractedBy(this Rect rect, float marginX, float marginY) =>
            new Rect(rect.x + marginX, rect.y + marginY, rect.width - marginX * 2f, rect.height - marginY * 2f);
    }
}
