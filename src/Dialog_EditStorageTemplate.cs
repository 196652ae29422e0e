/*
 * Lets the player edit one storage template in a paused modal window. The constructor fills a
 * scratch StorageSettings from the kind's default and the given template. Each frame, the window
 * draws the priority, thing filter and unlisted-rule controls over that scratch copy. Save has the
 * kind capture the scratch settings into a template, stores it in DefaultsLibrary and closes;
 * Cancel or the close box discards the scratch. Forbid kinds get no priority button and are never
 * offered the Game unlisted rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace IxviVel;

public class Dialog_EditStorageTemplate : Window
{
    const float TitleHeight = 36f;
    const float RowHeight = 30f;
    const float Gap = 8f;

    public readonly StorageKind Kind;
    /// <summary>
    /// Used only by BuildTemplate, to carry over what Capture could not resolve; null when the
    /// dialog opens without a template.
    /// </summary>
    public readonly StorageTemplate Original;
    /// <summary>
    /// A field rather than a local because DoWindowContents runs every frame and the filter tree's
    /// view state must survive between frames.
    /// </summary>
    readonly Verse.ThingFilterUI.UIState filterState = new Verse.ThingFilterUI.UIState();

    // Holds what Save() turns into a template.
    public StorageSettings Scratch;
    public UnlistedRule Unlisted;

    public Dialog_EditStorageTemplate(StorageKind kind, StorageTemplate template)
    {
        Kind = kind ?? throw new ArgumentNullException(nameof(kind));
        Original = template?.CloneTemplate();
        Scratch = new StorageSettings();
        // The kind must not be null, but the template may be; LoadDefault receives it either way.
        kind.LoadDefault(Scratch, template);
        // With no template, forbid kinds start at Refuse and others at Game.
        Unlisted = template?.unlisted
            ?? (kind.IsForbid ? UnlistedRule.Refuse : UnlistedRule.Game);
        // A forbid template does not ask about unlisted things.
        if (kind.IsForbid && Unlisted == UnlistedRule.Game) Unlisted = UnlistedRule.Allow;
        doCloseX = true;
        forcePause = true;
        absorbInputAroundWindow = true;
        // Pressing Enter does not close the window, so edits are kept or dropped only through the
        // buttons or the close box.
        closeOnAccept = false;
    }

    public override Vector2 InitialSize => new Vector2(420f, 640f);

    public override void DoWindowContents(Rect inRect)
    {
        Text.Font = GameFont.Medium;
        var title = Kind.IsForbid
            ? "IxviVel_ForbidEditTitle".Translate(Kind.Label)
            : "IxviVel_PageEditTitle".Translate(Kind.LabelPlural);
        // The label width leaves a square of title height free at the right edge.
        Widgets.Label(new Rect(0f, 0f, inRect.width - TitleHeight, TitleHeight), title);
        Text.Font = GameFont.Small;

        float y = TitleHeight + 4f;
        if (!Kind.IsForbid)
        {
            if (Widgets.ButtonText(new Rect(0f, y, Mathf.Min(220f, inRect.width), RowHeight),
                "IxviVel_PagePriority".Translate(Scratch.Priority.Label().CapitalizeFirst())))
                Find.WindowStack.Add(new FloatMenu(PriorityOptions()));
            y += RowHeight + Gap;
        }

        // Gives the filter whatever height remains after the unlisted row, the button row and
        // their gaps; with an inner height of 600 and a priority row, y is 78 and the filter gets
        // 600 - 78 - 8 - 30 - 8 - 30 = 446.
        float filterBottom = inRect.height - y - Gap - RowHeight - Gap - RowHeight;
        var filterRect = new Rect(0f, y, inRect.width, filterBottom);
        // A running game draws the filter directly; from the main menu it waits for
        // MainMenuFilterGuard to report that its calls are redirected.
        if (Current.Game == null && !MainMenuFilterGuard.Ready)
        {
            // Without a game the filter can only be drawn once the guard's patches are in.
            Widgets.DrawMenuSection(filterRect);
            using (new TextBlock(Color.gray))
                Widgets.Label(filterRect.ContractedBy(10f),
                    "IxviVel_PageFilterNeedsGame".Translate());
        }
        else
            Verse.ThingFilterUI.DoThingFilterConfigWindow(
                filterRect, filterState, Scratch.filter, Kind.ParentFilter, 8,
                null, HiddenSpecialFilters(), false, false, false, null, Find.CurrentMap);
        y += filterBottom + Gap;

        var unlistedRect = new Rect(0f, y, inRect.width, RowHeight);
        if (Widgets.ButtonText(unlistedRect,
            "IxviVel_PageUnlisted".Translate(Unlisted.Label())))
            Find.WindowStack.Add(new FloatMenu(UnlistedOptions()));
        TooltipHandler.TipRegion(unlistedRect, Kind.IsForbid
            ? "IxviVel_ForbidUnlistedTip".Translate().Resolve()
            : "IxviVel_PageUnlistedTip".Translate(Kind.LabelPlural).Resolve());
        y += RowHeight + Gap;

        // Two equal buttons split the width around one gap; a width of 400 gives 196 each.
        float buttonWidth = (inRect.width - Gap) / 2f;
        if (Widgets.ButtonText(new Rect(0f, y, buttonWidth, RowHeight), "IxviVel_PageSave".Translate()))
            Save();
        if (Widgets.ButtonText(new Rect(buttonWidth + Gap, y, buttonWidth, RowHeight), "IxviVel_PageCancel".Translate()))
            Close();
    }

    List<FloatMenuOption> PriorityOptions()
    {
        var options = new List<FloatMenuOption>();
        foreach (StoragePriority p in Enum.GetValues(typeof(StoragePriority)))
        {
            // Unstored is left out, so a template always keeps things in storage at some priority.
            if (p == StoragePriority.Unstored) continue;
            var priority = p;
            options.Add(new FloatMenuOption(priority.Label().CapitalizeFirst(),
                () => Scratch.Priority = priority));
        }
        return options;
    }

    List<FloatMenuOption> UnlistedOptions()
    {
        var options = new List<FloatMenuOption>();
        foreach (UnlistedRule u in Enum.GetValues(typeof(UnlistedRule)))
        {
            // Keeps the Game rule out of forbid templates, as the constructor does.
            if (Kind.IsForbid && u == UnlistedRule.Game) continue;
            var rule = u;
            options.Add(new FloatMenuOption(rule.Label().CapitalizeFirst(),
                () => Unlisted = rule));
        }
        return options;
    }

    static IEnumerable<SpecialThingFilterDef> HiddenSpecialFilters()
    {
        // These filters are hidden only while Ideology is active, and each is yielded only when
        // its DefOf field is set.
        if (!ModsConfig.IdeologyActive) yield break;
        if (SpecialThingFilterDefOf.AllowVegetarian != null)
            yield return SpecialThingFilterDefOf.AllowVegetarian;
        if (SpecialThingFilterDefOf.AllowCarnivore != null)
            yield return SpecialThingFilterDefOf.AllowCarnivore;
        if (SpecialThingFilterDefOf.AllowCannibal != null)
            yield return SpecialThingFilterDefOf.AllowCannibal;
        if (SpecialThingFilterDefOf.AllowInsectMeat != null)
            yield return SpecialThingFilterDefOf.AllowInsectMeat;
    }

    public StorageTemplate BuildTemplate()
    {
        var template = Kind.Capture(Scratch);
        // Unlisted is set after Capture, so the dialog's choice is the one the template carries.
        template.unlisted = Unlisted;
        // Whatever could not be resolved here is carried over from the original.
        template.KeepUnresolvedFrom(Original);
        return template;
    }

    public void Save()
    {
        // The result of Set is not checked, so the window closes even when the file write fails
        // and the template then exists only in memory.
        DefaultsLibrary.Set(BuildTemplate());
        Close();
    }
}
