/*
 * Shows a pausing, modal list of quick-setup candidates as checkboxes and saves the ticked ones.
 * The candidate list is fetched once when the window is built, and each row's checkbox writes
 * straight into that candidate's Ticked flag, so the ticks survive repaints. Confirm passes only
 * the ticked defs to QuickSetup.Apply and posts a message with the saved count. Confirm is public
 * and returns that count, so it can run without the window being drawn.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace IxviVel
{
    public class Dialog_QuickSetup : Window
    {
        /// <summary>
        /// Built once in the constructor and never refreshed while the window is open; DrawRow
        /// flips Ticked on these same objects and Confirm reads them back.
        /// </summary>
        public readonly List<QuickSetup.Candidate> Candidates;

        private const float RowHeight = 28f;
        private const float ButtonHeight = 38f;

        /// <summary>
        /// Kept between frames so the list does not jump back to the top on each repaint.
        /// </summary>
        private Vector2 scroll;

        public Dialog_QuickSetup()
        {
            Candidates = QuickSetup.Candidates();
            doCloseX = true;
            forcePause = true;
            absorbInputAroundWindow = true;
        }

        public override Vector2 InitialSize => new Vector2(480f, 600f);

        /// How many entries were saved.
        public int Confirm()
        {
            int saved = QuickSetup.Apply(Candidates.Where(c => c.Ticked).Select(c => c.Def));
            // Nothing is announced when zero entries were saved, for example when every box is
            // unticked.
            if (saved > 0)
                Messages.Message("IxviVel_QuickSetupSaved".Translate(saved), MessageTypeDefOf.TaskCompletion, false);
            return saved;
        }

        public override void DoWindowContents(Rect inRect)
        {
            float y = inRect.y;

            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(inRect.x, y, inRect.width - 30f, 35f), "IxviVel_QuickSetupTitle".Translate());
            y += 40f;

            Text.Font = GameFont.Small;
            string intro = "IxviVel_QuickSetupIntro".Translate();
            float introHeight = Text.CalcHeight(intro, inRect.width);
            Widgets.Label(new Rect(inRect.x, y, inRect.width, introHeight), intro);
            y += introHeight + 10f;

            // The list takes whatever height is left above the button row and a 10-unit gap; with
            // y at 120 and yMax at 560 it gets 560 - 120 - 38 - 10 = 392.
            Rect listRect = new Rect(inRect.x, y, inRect.width, inRect.yMax - y - ButtonHeight - 10f);

            if (Candidates.Count == 0)
            {
                Widgets.Label(listRect, "IxviVel_QuickSetupNone".Translate());
            }
            else
            {
                // 16 is left for the scrollbar, and the content height is one row per candidate,
                // so 20 candidates give 560.
                Rect view = new Rect(0f, 0f, listRect.width - 16f, Candidates.Count * RowHeight);
                Widgets.BeginScrollView(listRect, ref scroll, view);
                for (int i = 0; i < Candidates.Count; i++)
                    DrawRow(new Rect(0f, i * RowHeight, view.width, RowHeight), Candidates[i], i);
                Widgets.EndScrollView();
            }

            // The two buttons split the width around a 10-unit gap; a 440-wide window gives two
            // 215-wide buttons.
            float halfWidth = (inRect.width - 10f) / 2f;
            Rect acceptRect = new Rect(inRect.x, inRect.yMax - ButtonHeight, halfWidth, ButtonHeight);
            Rect cancelRect = new Rect(acceptRect.xMax + 10f, acceptRect.y, halfWidth, ButtonHeight);

            if (Widgets.ButtonText(acceptRect, "Confirm".Translate()))
            {
                // Saving runs before closing, and the window closes whether or not anything was
                // saved.
                Confirm();
                Close();
            }

            if (Widgets.ButtonText(cancelRect, "CancelButton".Translate()))
                Close();
        }

        private static void DrawRow(Rect rect, QuickSetup.Candidate c, int index)
        {
            // Odd rows get a light highlight so the stripes alternate.
            if (index % 2 == 1)
                Widgets.DrawLightHighlight(rect);

            string label = c.Def.LabelCap;
            // Only content from non-official mods gets its mod name appended in grey.
            if (c.Def.modContentPack != null && !c.Def.modContentPack.IsOfficialMod)
                label += " " + ("(" + c.Def.modContentPack.Name + ")").Colorize(ColoredText.SubtleGrayColor);
            if (c.HasDefault)
                label += " " + ("(" + "IxviVel_QuickSetupHasDefault".Translate() + ")").Colorize(ColoredText.SubtleGrayColor);

            Widgets.CheckboxLabeled(rect.ContractedBy(2f, 0f), label, ref c.Ticked);

            // The tooltip joins the translated untick reason and the has-default note with a blank
            // line; when neither exists, no tooltip is registered.
            string reason = c.UntickedReason == null ? null : (string)c.UntickedReason.Translate();
            if (c.HasDefault)
                reason = (reason == null ? "" : reason + "\n\n") + "IxviVel_QuickSetupReasonHasDefault".Translate();
            if (reason != null)
                TooltipHandler.TipRegion(rect, reason);
        }
    }
}
