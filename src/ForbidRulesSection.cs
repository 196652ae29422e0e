/*
 * Draws the Forbid Rules block of the settings page into a Listing_Standard each time it is
 * called, writing the player's changes straight back into the settings object and the rules. Draw
 * lays out the section toggle, one DrawRule pass per rule in ForbidRules.All, a neutral note, and
 * then the corpse switches. Dialogs and float menus capture the rule and act on it only when the
 * player picks an option. A static cache holds each rule's filter summary and reuses it while the
 * rule still points at the same template instance.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace IxviVel;

/// <summary>
/// The Forbid Rules block of the mod settings page: the section toggle, one entry per rule
/// with its filter, place and strip options, and the corpse switches below them.
/// </summary>
public static class ForbidRulesSection
{
    /// <summary>
    /// ButtonWidth and ButtonHeight size the Edit and Forget buttons in every filter row, and
    /// RowPad is the gap above and below that row's text.
    /// </summary>
    private const float ButtonWidth = 90f;
    private const float ButtonHeight = 28f;
    private const float RowPad = 4f;

    /// <summary>Each rule's last summary, kept while its template instance stays the same.</summary>
    private static readonly Dictionary<ForbidRule, (StorageTemplate template, string summary)> summaries = [];

    public static void Draw(Listing_Standard l)
    {
        IxviVelSettings settings = IxviVelMod.Settings;
        // The checkboxes below write by ref into this object's fields, so without it nothing in
        // the section is drawn.
        if (settings == null)
        {
            return;
        }
        l.CheckboxLabeled("IxviVel_ForbidToggle".Translate(), ref settings.forbidRules, "IxviVel_ForbidToggleTip".Translate());
        foreach (ForbidRule rule in ForbidRules.All)
        {
            DrawRule(l, rule);
        }
        using (new TextBlock(Color.gray))
        {
            l.Label("IxviVel_ForbidNeutral".Translate());
        }
        l.Gap(6f);
        l.Label("IxviVel_ForbidCorpsesHeader".Translate());
        l.CheckboxLabeled("IxviVel_ForbidCorpsesAnimal".Translate(), ref settings.animalCorpsesAllowed, "IxviVel_ForbidCorpsesAnimalTip".Translate());
        l.CheckboxLabeled("IxviVel_ForbidCorpsesEnemy".Translate(), ref settings.enemyCorpsesAllowed, "IxviVel_ForbidCorpsesEnemyTip".Translate());
        l.CheckboxLabeled("IxviVel_ForbidCorpsesOther".Translate(), ref settings.otherCorpsesAllowed, "IxviVel_ForbidCorpsesOtherTip".Translate());
    }

    private static void DrawRule(Listing_Standard l, ForbidRule rule)
    {
        l.Gap(6f);
        // Ticked is a property and the checkbox needs a ref, so it works on a local copy;
        // comparing that copy with wasTicked calls Tick only on the click that changes it, not on
        // every draw.
        bool ticked = rule.Ticked;
        bool wasTicked = ticked;
        l.CheckboxLabeled(rule.Label, ref ticked,
            (rule.Group == ForbidGroup.Colony ? "IxviVel_ForbidColonyRuleTip" : "IxviVel_ForbidEnemyRuleTip").Translate());
        if (ticked != wasTicked)
        {
            Tick(rule, ticked);
        }
        DrawFilterRow(l, rule);

        string where = rule.Anywhere ? "IxviVel_ForbidWhereAnywhere".Translate() : "IxviVel_ForbidWhereHome".Translate();
        if (l.ButtonTextLabeledPct("IxviVel_ForbidWhere".Translate(), where, 0.6f, TextAnchor.UpperLeft, null, "IxviVel_ForbidWhereTip".Translate()))
        {
            // The options close over rule and set Anywhere only when one is chosen; the button
            // label itself shows the current value.
            Find.WindowStack.Add(new FloatMenu(new List<FloatMenuOption>
            {
                new("IxviVel_ForbidWhereAnywhere".Translate(), () => rule.Anywhere = true),
                new("IxviVel_ForbidWhereHome".Translate(), () => rule.Anywhere = false),
            }));
        }

        bool strip = rule.StripTicked;
        Rect stripRect = l.GetRect(Text.LineHeight);
        bool hasFilter = rule.HasFilter;
        // The checkbox is disabled without a filter, and the write-back below is skipped then too,
        // so StripTicked changes only while the rule has a filter.
        Widgets.CheckboxLabeled(stripRect, "IxviVel_ForbidStrip".Translate(), ref strip, !hasFilter);
        TooltipHandler.TipRegion(stripRect, hasFilter ? "IxviVel_ForbidStripTip".Translate() : "IxviVel_ForbidStripNeedsFilter".Translate());
        if (hasFilter)
        {
            rule.StripTicked = strip;
        }

        l.Gap(2f);
        if (l.ButtonText("IxviVel_ForbidUseSuggested".Translate(), null, 0.6f))
        {
            ConfirmSuggested(rule);
        }
    }

    /// <summary>Ticks or unticks a rule, telling the player when that put the suggested filter in place.</summary>
    public static void Tick(ForbidRule rule, bool on)
    {
        if (rule.SetTicked(on))
        {
            // Summary is read straight from ForbidRules here, not from the cache, and a null
            // summary becomes an empty string in the message.
            Messages.Message("IxviVel_ForbidUsedSuggested".Translate(rule.Label, ForbidRules.Summary(rule.Template) ?? ""),
                MessageTypeDefOf.NeutralEvent, false);
        }
    }

    private static void DrawFilterRow(Listing_Standard l, ForbidRule rule)
    {
        StorageTemplate template = rule.Template;
        string text;
        Color color = Color.white;
        // There are three cases: a template shows its summary; a ticked rule with no template,
        // while the feature is on, shows a red missing-filter warning; anything else shows a gray
        // no-filter line.
        if (template != null)
        {
            text = Summary(rule, template);
        }
        else if (rule.Ticked && ForbidRules.On)
        {
            text = "IxviVel_ForbidFilterMissing".Translate();
            color = ColorLibrary.RedReadable;
        }
        else
        {
            text = "IxviVel_ForbidNoFilter".Translate();
            color = Color.gray;
        }

        // The text keeps clear of both buttons and their margins; with a column width of 500 it
        // gets 500 - 180 - 18 = 302.
        float textWidth = l.ColumnWidth - ButtonWidth * 2f - 18f;
        // The row is never shorter than one button plus padding (28 + 8 = 36) and grows when the
        // wrapped text is taller.
        float height = Mathf.Max(ButtonHeight + RowPad * 2f, Text.CalcHeight(text, textWidth) + RowPad * 2f);
        Rect row = l.GetRect(height);
        Widgets.DrawHighlightIfMouseover(row);
        using (new TextBlock(color))
        {
            Widgets.Label(new Rect(row.x + 6f, row.y + RowPad, textWidth, height - RowPad * 2f), text);
        }

        // This centres the buttons vertically; with a 60-high row they start 16 below its top.
        float buttonY = row.y + (height - ButtonHeight) / 2f;
        Rect forgetRect = new(row.xMax - ButtonWidth, buttonY, ButtonWidth, ButtonHeight);
        // Edit always sits left of the Forget slot, so its position stays the same whether or not
        // Forget is drawn.
        if (Widgets.ButtonText(new Rect(forgetRect.x - 6f - ButtonWidth, buttonY, ButtonWidth, ButtonHeight), "IxviVel_PageEdit".Translate()))
        {
            OpenEditor(rule);
        }
        if (template != null && Widgets.ButtonText(forgetRect, "IxviVel_PageForget".Translate()))
        {
            ConfirmForget(rule);
        }
        l.Gap(2f);
    }

    private static string Summary(ForbidRule rule, StorageTemplate template)
    {
        // The cache is keyed on reference identity, so assigning a new template object to the rule
        // forces a fresh summary.
        if (summaries.TryGetValue(rule, out (StorageTemplate template, string summary) cached) && ReferenceEquals(cached.template, template))
        {
            return cached.summary;
        }
        string summary = ForbidRules.Summary(template);
        summaries[rule] = (template, summary);
        return summary;
    }

    /// <summary>An editor on a copy of the rule's filter, or of its suggestion when it has none.</summary>
    public static Dialog_EditStorageTemplate Editor(ForbidRule rule) =>
        new(StorageKinds.ForForbid(rule), (rule.Template ?? rule.Suggested()).CloneTemplate());

    private static void OpenEditor(ForbidRule rule)
    {
        Find.WindowStack.Add(Editor(rule));
    }

    private static void ConfirmForget(ForbidRule rule)
    {
        // The rule's Forget runs only when the player confirms, and true marks this confirmation
        // as destructive.
        Find.WindowStack.Add(Dialog_MessageBox.CreateConfirmation(
            "IxviVel_ForbidForgetConfirm".Translate(rule.Label), rule.Forget, true));
    }

    private static void ConfirmSuggested(ForbidRule rule)
    {
        Find.WindowStack.Add(Dialog_MessageBox.CreateConfirmation(
            "IxviVel_ForbidUseSuggestedConfirm".Translate(rule.Label,
                (rule.Group == ForbidGroup.Colony ? "IxviVel_ForbidSuggestedColony" : "IxviVel_ForbidSuggestedEnemies").Translate()),
            () => rule.UseSuggested(), false));
    }
}
