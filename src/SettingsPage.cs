/*
 * Draws the mod's settings tab inside one scroll view: a master toggle, a status line with the
 * entry count and inactive names, any load problems, then sections for stockpiles, storage
 * buildings, bills, forbid rules and overlap warnings. The display data for each defaults entry is
 * worked out once and kept in rowCache. Each Draw first drops cached rows whose entry is no longer
 * in DefaultsLibrary.All. The scroll view is sized from the height the previous frame measured.
 * Sections drawn by other types go through Guarded, so one that throws is reported and skipped,
 * and the font and colour are reset for the next section. The public helpers build the same
 * summaries, labels and status text for callers outside the page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace IxviVel
{
    public static class SettingsPage
    {
        private const float ButtonWidth = 90f;
        private const float ButtonHeight = 28f;
        private const float RowPad = 4f;

        private static Vector2 scrollPosition;
        /// <summary>
        /// Starts at 900 until the first Draw measures the real content height.
        /// </summary>
        private static float viewHeight = 900f;

        /// A row is only re-described when its entry changes instance, not on every
        /// repaint.
        private static readonly Dictionary<DefaultsEntry, RowInfo> rowCache = new Dictionary<DefaultsEntry, RowInfo>();

        /// <summary>
        /// Summary is the main row text. Disabled is a DLC reason or null. Inactive counts
        /// unresolved names. Editable gates the Edit button. Tip is the hover text, or null.
        /// </summary>
        private sealed class RowInfo
        {
            public string Summary;
            public string Disabled;
            public int Inactive;
            public bool Editable;
            public string Tip;
        }

        public static void Draw(Rect inRect)
        {
            IxviVelSettings settings = IxviVelMod.Settings;
            if (settings == null)
                return;

            // Runs before any row is described, so entries removed since the last frame, for
            // example by Forget, stop holding cache slots.
            PruneCache();

            // The content is never shorter than the visible area, and 16 is left for the
            // scrollbar.
            Rect view = new Rect(0f, 0f, inRect.width - 16f, Mathf.Max(viewHeight, inRect.height));
            Widgets.BeginScrollView(inRect, ref scrollPosition, view);

            Listing_Standard l = new Listing_Standard { maxOneColumn = true };
            l.Begin(view);
            try
            {
                DrawContents(l, settings);
            }
            finally
            {
                // Measured in finally so that the next frame still gets a height even if
                // DrawContents threw. Ending the listing and the scroll view here also keeps every
                // Begin matched by its End.
                viewHeight = l.CurHeight + 12f;
                l.End();
                Widgets.EndScrollView();
                Text.Font = GameFont.Small;
                GUI.color = Color.white;
            }
        }

        private static void DrawContents(Listing_Standard l, IxviVelSettings s)
        {
            l.CheckboxLabeled("IxviVel_PageEnabled".Translate(), ref s.enabled, "IxviVel_PageEnabledTip".Translate());

            List<DefaultsEntry> all = DefaultsLibrary.All;
            // Goes through Info, so the first frame fills the cache for every entry, not just the
            // ones whose rows are drawn.
            int inactive = all.Sum(e => Info(e).Inactive);
            l.Label(StatusLine(all.Count, inactive),
                tooltip: "IxviVel_PageStatusTip".Translate(DefaultsFile.FilePath).Resolve());

            // Null when the last load reported nothing, and then no red line is drawn.
            string broken = BrokenFilesLine();
            if (broken != null)
            {
                using (new TextBlock(ColorLibrary.RedReadable))
                    l.Label(broken);
            }

            SectionHeader(l, "IxviVel_PageSectionStockpiles".Translate());
            l.CheckboxLabeled("IxviVel_PageStockpilesToggle".Translate(), ref s.stockpileDefaults, "IxviVel_PageStockpilesToggleTip".Translate());
            DrawRows(l, StockpileEntries(), "IxviVel_PageStockpilesNone");

            SectionHeader(l, "IxviVel_PageSectionStorage".Translate());
            l.CheckboxLabeled("IxviVel_PageStorageToggle".Translate(), ref s.storageDefaults, "IxviVel_PageStorageToggleTip".Translate());
            DrawRows(l, StorageBuildingEntries(), "IxviVel_PageStorageNone");
            Guarded("QuickSetup.DrawButton", () => QuickSetup.DrawButton(l));

            SectionHeader(l, "IxviVel_PageSectionBills".Translate());
            l.CheckboxLabeled("IxviVel_PageBillsToggle".Translate(), ref s.billDefaults, "IxviVel_PageBillsToggleTip".Translate());
            Guarded("BillValuesSection.Draw", () => BillValuesSection.Draw(l));

            SectionHeader(l, "IxviVel_ForbidSection".Translate());
            Guarded("ForbidRulesSection.Draw", () => ForbidRulesSection.Draw(l));

            l.GapLine();
            Guarded("OverlapWarnings.DrawSettings", () => OverlapWarnings.DrawSettings(l));
        }

        /// A failure in one section shouldn't empty the tab. `finally` (not just the
        /// catch) because a draw can throw after it set a font or the GUI colour.
        private static void Guarded(string what, Action draw)
        {
            try
            {
                draw();
            }
            catch (Exception ex)
            {
                HookGuard.Report("SettingsPage " + what, ex);
            }
            finally
            {
                Text.Font = GameFont.Small;
                Text.Anchor = TextAnchor.UpperLeft;
                GUI.color = Color.white;
            }
        }

        private static void SectionHeader(Listing_Standard l, string title)
        {
            l.GapLine();
            Text.Font = GameFont.Medium;
            l.Label(title);
            Text.Font = GameFont.Small;
        }

        private static void DrawRows(Listing_Standard l, List<DefaultsEntry> entries, string noneKey)
        {
            if (entries.Count == 0)
            {
                using (new TextBlock(Color.gray))
                    l.Label(noneKey.Translate());
                return;
            }

            foreach (DefaultsEntry entry in entries)
                DrawRow(l, entry, Info(entry));
        }

        private static void DrawRow(Listing_Standard l, DefaultsEntry entry, RowInfo info)
        {
            // Leaves room for two 90-wide buttons plus 18 units of insets and gaps; a 600-wide
            // column leaves 600 - 180 - 18 = 402 for text.
            float textWidth = l.ColumnWidth - ButtonWidth * 2f - 18f;
            // A DLC reason replaces the inactive-name count, so a row shows at most one of the
            // two.
            string inactiveLine = info.Disabled != null ? info.Disabled
                : (info.Inactive > 0 ? InactiveText(info.Inactive) : null);
            float natural = Text.CalcHeight(info.Summary, textWidth)
                + (inactiveLine != null ? Text.CalcHeight(inactiveLine, textWidth) : 0f);
            // A row is at least button height plus padding (28 + 8 = 36); text 50 tall makes it
            // 58.
            float rowHeight = Mathf.Max(ButtonHeight + RowPad * 2f, natural + RowPad * 2f);

            Rect rect = l.GetRect(rowHeight);
            Widgets.DrawHighlightIfMouseover(rect);

            Rect textRect = new Rect(rect.x + 6f, rect.y + RowPad, textWidth, rowHeight - RowPad * 2f);

            using (new TextBlock(info.Disabled != null ? Color.gray : Color.white))
            {
                // The summary height is measured again so the second line starts right under it.
                float boldHeight = Text.CalcHeight(info.Summary, textWidth);
                Widgets.Label(new Rect(textRect.x, textRect.y, textWidth, boldHeight), info.Summary);

                if (inactiveLine != null)
                {
                    // Red marks a missing DLC, and gold marks names that did not resolve.
                    using (new TextBlock(info.Disabled != null ? ColorLibrary.RedReadable : ColorLibrary.Gold))
                        Widgets.Label(new Rect(textRect.x, textRect.y + boldHeight, textWidth, textRect.height - boldHeight), inactiveLine);
                }
            }

            if (!info.Tip.NullOrEmpty())
                TooltipHandler.TipRegion(textRect, info.Tip);

            // Centres the buttons vertically; a 58-high row puts them 15 below its top.
            float buttonY = rect.y + (rowHeight - ButtonHeight) / 2f;
            Rect forgetRect = new Rect(rect.xMax - ButtonWidth, buttonY, ButtonWidth, ButtonHeight);
            Rect editRect = new Rect(forgetRect.x - 6f - ButtonWidth, buttonY, ButtonWidth, ButtonHeight);

            // The button is drawn inactive when not editable, and the extra check means a click on
            // it never opens the editor.
            if (Widgets.ButtonText(editRect, "IxviVel_PageEdit".Translate(), true, true, info.Editable) && info.Editable)
                OpenEditor(entry);
            if (!info.Editable)
            {
                // Without a DLC reason, the tooltip falls back to the kind-missing text.
                string why = info.Disabled != null
                    ? "IxviVel_PageEditNeedsDlc".Translate(info.Disabled).Resolve()
                    : "IxviVel_PageEditKindMissing".Translate().Resolve();
                TooltipHandler.TipRegion(editRect, why);
            }
            if (Widgets.ButtonText(forgetRect, "IxviVel_PageForget".Translate()))
                ConfirmForget(entry);

            l.Gap(2f);
        }

        private static void OpenEditor(DefaultsEntry entry)
        {
            // Returns without opening anything when the key has no registered kind or the entry is
            // not a storage template.
            StorageKind kind = StorageKinds.ForKey(entry?.key);
            if (kind == null || !(entry is StorageTemplate))
                return;
            Find.WindowStack.Add(new Dialog_EditStorageTemplate(kind, ((StorageTemplate)entry).CloneTemplate()));
        }

        private static RowInfo Info(DefaultsEntry entry)
        {
            // The cache is keyed by the entry object, so a replaced entry gets a fresh row, while
            // changes made inside an existing entry stay unseen until it is pruned.
            if (rowCache.TryGetValue(entry, out RowInfo info))
                return info;

            info = new RowInfo
            {
                Summary = RowSummary(entry),
                Disabled = DisabledReason(entry),
                Inactive = InactiveNameCount(entry),
                Editable = entry is StorageTemplate && StorageKinds.ForKey(entry.key) != null,
                Tip = RowTip(entry),
            };
            rowCache[entry] = info;
            return info;
        }

        private static void PruneCache()
        {
            if (rowCache.Count == 0)
                return;

            // The stale keys are copied to a list first, because a dictionary cannot be changed
            // while its keys are being enumerated.
            HashSet<DefaultsEntry> live = new HashSet<DefaultsEntry>(DefaultsLibrary.All);
            foreach (DefaultsEntry entry in rowCache.Keys.Where(e => !live.Contains(e)).ToList())
                rowCache.Remove(entry);
        }

        private static string RowTip(DefaultsEntry entry)
        {
            List<string> lines = new List<string>();

            // Every storage template gets a line stating its unlisted rule.
            if (entry is StorageTemplate t)
                lines.Add("IxviVel_PageRowUnlistedTip".Translate(t.unlisted.Label()).Resolve());

            // Unresolved names are skipped for DLC-disabled entries, matching InactiveNameCount,
            // which reports zero for them.
            if (DisabledReason(entry) == null)
            {
                List<string> names = entry.UnresolvedNames().ToList();
                // A kind whose def is gone is listed by its own name too.
                if (KindMissing(entry))
                    names.Insert(0, DefaultsKeys.NameOf(entry.key));
                if (names.Count > 0)
                {
                    // At most 12 names are shown; with 15, the first 12 appear followed by ",
                    // ...".
                    string shown = string.Join(", ", names.Take(12)) + (names.Count > 12 ? ", ..." : "");
                    lines.Add("IxviVel_PageInactiveNamesTip".Translate(shown).Resolve());
                }
            }

            // Separate lines are split by a blank line, and null tells DrawRow to skip the
            // tooltip.
            return lines.Count == 0 ? null : string.Join("\n\n", lines);
        }

        /// One readable line per entry, built from what the entry holds.
        public static string RowSummary(DefaultsEntry entry)
        {
            if (entry == null)
                return null;

            // Entries that are not storage templates show only their kind label.
            if (entry is not StorageTemplate t)
                return KindLabel(entry);

            // Only names that resolve in this install are counted.
            int on = t.allowed.Count(n => DefDatabase<ThingDef>.GetNamedSilentFail(n) != null);
            int blocked = t.refused.Count(n => DefDatabase<ThingDef>.GetNamedSilentFail(n) != null);
            string body = "IxviVel_PageRowSummary".Translate(KindLabel(entry), t.Priority.Label().CapitalizeFirst(), FormatCount(on), FormatCount(blocked)).Resolve();

            // The Refuse and Allow rules wrap the body in their own sentence, and any other value
            // returns the body unchanged.
            switch (t.unlisted)
            {
                case UnlistedRule.Refuse: return "IxviVel_PageRowRefusesUnlisted".Translate(body).Resolve();
                case UnlistedRule.Allow: return "IxviVel_PageRowAllowsUnlisted".Translate(body).Resolve();
                default: return body;
            }
        }

        /// The Kind column: a registered kind's own label, otherwise whatever the key
        /// was named after. Keys belong to the player and can still name a kind that
        /// was renamed or removed.
        public static string KindLabel(DefaultsEntry entry)
        {
            if (entry == null || entry.key == null)
                return null;

            // The catch-all bill entry reads as the bills section.
            if (entry.key == DefaultsKeys.EveryBill)
                return "IxviVel_PageSectionBills".Translate();

            // Lookup order is the catch-all bill key, then forbid rules, then storage kinds, then
            // the bare name taken from the key.
            ForbidRule forbidRule = ForbidRules.ForKey(entry.key);
            if (forbidRule != null)
                return forbidRule.Label;

            string label = StorageKinds.ForKey(entry.key)?.Label;
            return label.NullOrEmpty() ? DefaultsKeys.NameOf(entry.key) : label.CapitalizeFirst();
        }

        /// Why a storage entry is unavailable right now because of a missing DLC.
        /// Null means nothing is wrong on that front (a name that simply is not in
        /// this save is fine, though). A non-storage entry is never disabled.
        public static string DisabledReason(DefaultsEntry entry)
        {
            if (entry == null || !DefaultsKeys.IsStorage(entry.key))
                return null;

            string defName = DefaultsKeys.NameOf(entry.key);

            // A def that resolves means no DLC problem, whatever else is wrong with the entry.
            if (DefDatabase<ThingDef>.GetNamedSilentFail(defName) != null)
                return null;

            string missingDlc = DlcSupport.MissingDlcOfThing(defName);
            // Null when no DLC can be blamed, so a def missing for another reason leaves the entry
            // enabled and shows up through the inactive-name counting instead.
            return missingDlc != null ? DlcSupport.NeedsLabel(missingDlc) : null;
        }

        /// One line per problem found when the defaults were last loaded, or null
        /// when there is nothing to say.
        public static string BrokenFilesLine()
        {
            return BrokenFilesLine(DefaultsLibrary.LastLoad);
        }

        public static string BrokenFilesLine(LoadResult load)
        {
            if (load == null)
                return null;

            List<string> lines = new List<string>();
            if (load.FromNewerVersion)
                lines.Add("IxviVel_PageNewerFile".Translate());
            // Null lists and empty paths are dropped before counting, and only the first path's
            // folder is named.
            List<string> unread = load.Unread?.Where(p => !p.NullOrEmpty()).ToList() ?? new List<string>();
            if (unread.Count > 0)
                lines.Add("IxviVel_PageUnread".Translate(Path.GetDirectoryName(unread[0])));

            List<string> unreadCopies = load.UnreadCopies?.Where(p => !p.NullOrEmpty()).ToList() ?? new List<string>();
            if (unreadCopies.Count > 0)
                lines.Add("IxviVel_PageUnreadKept".Translate(
                    Path.GetDirectoryName(unreadCopies[0]),
                    string.Join(", ", unreadCopies.Select(Path.GetFileName))));

            List<string> broken = load.BrokenCopies?.Where(p => !p.NullOrEmpty()).ToList() ?? new List<string>();
            if (broken.Count > 0)
            {
                string folder = Path.GetDirectoryName(broken[0]);
                string names = string.Join(", ", broken.Select(Path.GetFileName));
                // Both copies failed and at least two broken files are listed: one message.
                // Otherwise the recovered message names the file that did load, and with none
                // loaded the empty-start message is used.
                if (load.BothFailed && broken.Count >= 2)
                    lines.Add("IxviVel_PageBrokenBoth".Translate(folder, names));
                else if (!load.LoadedFrom.NullOrEmpty())
                    lines.Add("IxviVel_PageBrokenRecovered".Translate(folder, names, Path.GetFileName(load.LoadedFrom)));
                else
                    lines.Add("IxviVel_PageBrokenEmpty".Translate(folder, names));
            }
            // Up to four problem lines are joined by newlines, or null when there are none.
            return lines.Count > 0 ? string.Join("\n", lines) : null;
        }

        /// Names recorded but not found in this run. Zero while the entry is
        /// disabled, because then that is the whole story.
        public static int InactiveNameCount(DefaultsEntry entry)
        {
            // A missing DLC already explains why the entry is unavailable;
            // the per-name resolve check would only restate it.
            if (entry == null || DisabledReason(entry) != null)
                return 0;

            // A kind whose def is gone counts as one more inactive name.
            return entry.UnresolvedNames().Count() + (KindMissing(entry) ? 1 : 0);
        }

        /// A storage or stockpile key whose kind is no longer registered.
        private static bool KindMissing(DefaultsEntry entry)
        {
            // Only storage and stockpile keys can lack a kind; bill and forbid keys are never
            // counted here.
            return (DefaultsKeys.IsStorage(entry.key) || DefaultsKeys.IsStockpile(entry.key)) && StorageKinds.ForKey(entry.key) == null;
        }

        public static string StatusLine()
        {
            List<DefaultsEntry> all = DefaultsLibrary.All;
            // Computes every count fresh instead of using rowCache, for callers outside Draw.
            return StatusLine(all.Count, all.Sum(InactiveNameCount));
        }

        private static string StatusLine(int count, int inactive)
        {
            string status;
            if (count == 0)
                status = "IxviVel_PageStatusNone".Translate();
            else if (count == 1)
                status = "IxviVel_PageStatusOne".Translate();
            else
                status = "IxviVel_PageStatusMany".Translate(FormatCount(count));

            // The inactive count is appended only when it is positive.
            return inactive > 0 ? status + " " + InactiveText(inactive) : status;
        }

        private static string InactiveText(int inactive)
        {
            return inactive == 1
                ? "IxviVel_PageInactiveOne".Translate().Resolve()
                : "IxviVel_PageInactiveMany".Translate(FormatCount(inactive)).Resolve();
        }

        public static void ConfirmForget(DefaultsEntry entry)
        {
            if (entry == null || entry.key == null)
                return;

            string key = entry.key;
            StorageKind kind = StorageKinds.ForKey(key);
            // A registered kind is named by its plural label; otherwise the row's kind label is
            // used.
            string what = kind != null ? kind.LabelPlural : KindLabel(entry);

            // Nothing is forgotten until the player confirms, and then the captured key string is
            // removed.
            Find.WindowStack.Add(Dialog_MessageBox.CreateConfirmation(
                "IxviVel_PageForgetConfirm".Translate(what),
                () => DefaultsLibrary.Forget(key),
                true));
        }

        // Invariant thousands separators.
        private static string FormatCount(int n) => n.ToString("N0", CultureInfo.InvariantCulture);

        /// Stockpile entries first, then storage building entries.
        public static List<DefaultsEntry> StorageEntries()
        {
            // StockpileEntries returns a new list from ToList, so appending to it leaves the
            // library untouched.
            List<DefaultsEntry> entries = StockpileEntries();
            entries.AddRange(StorageBuildingEntries());
            return entries;
        }

        /// The page's stockpile group: the two built-in stockpile types leading, then
        /// the rest in ordinal key order, so the keys sort identically everywhere.
        public static List<DefaultsEntry> StockpileEntries()
        {
            // The plain stockpile key sorts first (0), dumping second (1), and every other key
            // shares 2 and is then ordered by ordinal key.
            return DefaultsLibrary.WithPrefix(DefaultsKeys.StockpilePrefix)
                .OrderBy(e => e.key == DefaultsKeys.Stockpile ? 0 : e.key == DefaultsKeys.Dumping ? 1 : 2)
                .ThenBy(e => e.key, StringComparer.Ordinal)
                .ToList();
        }

        public static List<DefaultsEntry> StorageBuildingEntries()
        {
            // Sorted by the shown label ignoring case, with the ordinal key breaking ties so that
            // rows with equal labels keep a fixed order.
            return DefaultsLibrary.WithPrefix(DefaultsKeys.StoragePrefix)
                .OrderBy(e => KindLabel(e), StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.key, StringComparer.Ordinal)
                .ToList();
        }

    }
}
