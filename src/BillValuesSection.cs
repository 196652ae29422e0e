/*
 * Draws the editor for the catch-all bill default on the settings page. Each frame, Draw reads the
 * stored template, clones it and lets DrawField show one checkbox per field and, for each held
 * field, its value widget; the copy is saved once if its fingerprint changed. Def choices go
 * through a float menu whose options save on their own, because they run later. Typed number text
 * lives in a static dictionary keyed by field, so it survives between frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace IxviVel;

/// <summary>
/// The values of the catch-all bill default, under the Bills switch of the settings page: per
/// BillField whether the default sets it and, when it does, the value.
/// </summary>
public static class BillValuesSection
{
    private const float RangeHeight = 32f;

    /// <summary>The number fields' typed text, kept between frames as the game's fields keep it.</summary>
    private static readonly Dictionary<BillField, string> buffers = [];

    public static void Draw(Listing_Standard l)
    {
        BillTemplate stored = DefaultsLibrary.Get<BillTemplate>(DefaultsKeys.EveryBill);
        if (stored == null)
        {
            // Without a stored template, text typed against an earlier one no longer matches
            // anything, so every number field starts over from the fresh template's values.
            buffers.Clear();
        }
        // The frame edits a copy; when anything changed, the copy is saved once.
        BillTemplate edit = (BillTemplate)(stored ?? new BillTemplate(DefaultsKeys.EveryBill)).Clone();
        // Comparing fingerprints before and after drawing means the library is written only on a
        // frame that actually changed something, not on every frame.
        string before = edit.Fingerprint();
        foreach (BillField field in BillTemplate.AllFields)
        {
            DrawField(l, edit, field);
        }
        if (edit.Fingerprint() != before)
        {
            DefaultsLibrary.Set(edit);
        }
        // The forget button appears only when a template is stored; the settings page handles the
        // confirmation.
        if (stored != null && l.ButtonText("IxviVel_BillForget".Translate(), null, 0.6f))
        {
            SettingsPage.ConfirmForget(stored);
        }
    }

    public static string Label(BillField field) => ("IxviVel_BillField_" + field).Translate();

    private static void DrawField(Listing_Standard l, BillTemplate t, BillField field)
    {
        bool held = t.Holds(field);
        bool wasHeld = held;
        l.CheckboxLabeled(Label(field), ref held, "IxviVel_BillFieldTip".Translate());
        // Toggling drops this field's typed text, so its number box is rebuilt from the value it
        // now holds.
        if (held != wasHeld)
        {
            // A field newly set starts from what the game gives a new bill.
            t.SetHeld(field, held);
            if (held)
            {
                // The value is copied from a freshly made game bill, so a newly held field shows
                // the game's own default.
                t.TakeFrom(new Bill_Production(), field);
            }
            buffers.Remove(field);
        }
        if (!held)
        {
            return;
        }

        switch (field)
        {
            case BillField.RepeatMode:
                // A setter is passed instead of a ref, because the menu option runs after this
                // frame's copy is gone.
                Menu(l, field, t.repeatMode, DefDatabase<BillRepeatModeDef>.AllDefsListForReading, (b, name) => b.repeatMode = name);
                break;
            case BillField.StoreMode:
                Menu(l, field, t.storeMode, DefDatabase<BillStoreModeDef>.AllDefsListForReading, (b, name) => b.storeMode = name);
                break;
            case BillField.RepeatCount: Number(l, field, ref t.repeatCount, 0f); break;
            // The minimums differ by field: the target count can't go below 1, and the ingredient
            // search radius is kept between 3 and 999.
            case BillField.TargetCount: Number(l, field, ref t.targetCount, 1f); break;
            case BillField.UnpauseWhenYouHave: Number(l, field, ref t.unpauseWhenYouHave, 0f); break;
            case BillField.IngredientSearchRadius: Number(l, field, ref t.ingredientSearchRadius, 3f, 999f); break;
            case BillField.PauseWhenSatisfied: Tick(l, field, ref t.pauseWhenSatisfied); break;
            case BillField.IncludeEquipped: Tick(l, field, ref t.includeEquipped); break;
            case BillField.IncludeTainted: Tick(l, field, ref t.includeTainted); break;
            case BillField.AllowedSkillRange:
                Widgets.IntRange(l.GetRect(RangeHeight), RangeId(field), ref t.allowedSkillRange, 0, 20, "IxviVel_BillField_" + field);
                break;
            case BillField.HpRange:
                Widgets.FloatRange(l.GetRect(RangeHeight), RangeId(field), ref t.hpRange, 0f, 1f, "IxviVel_BillField_" + field);
                break;
            case BillField.QualityRange:
                Widgets.QualityRange(l.GetRect(RangeHeight), RangeId(field), ref t.qualityRange);
                break;
        }
    }

    /// <summary>
    /// Each range widget needs its own id, so the field's enum value is added to a fixed base; a
    /// field whose value is 2 gets 740302.
    /// </summary>
    private static int RangeId(BillField field) => 740300 + (int)field;

    /// <summary>
    /// A button showing the chosen def; its menu saves the choice itself, since the option runs
    /// after this frame's copy is gone.
    /// </summary>
    private static void Menu<T>(Listing_Standard l, BillField field, string current, List<T> defs, Action<BillTemplate, string> set) where T : Def
    {
        T shown = defs.FirstOrDefault(d => d.defName == current);
        if (!l.ButtonText(shown != null ? (string)shown.LabelCap : current ?? "", null, 0.6f))
        {
            return;
        }
        Find.WindowStack.Add(new FloatMenu(defs.Select(d => new FloatMenuOption(d.LabelCap, () =>
        {
            // The library is read again when the option is clicked, so anything saved since the
            // menu opened is kept. The field is then marked held before it is set.
            BillTemplate copy = (BillTemplate)(DefaultsLibrary.Get<BillTemplate>(DefaultsKeys.EveryBill) ?? new BillTemplate(DefaultsKeys.EveryBill)).Clone();
            copy.SetHeld(field, true);
            set(copy, d.defName);
            DefaultsLibrary.Set(copy);
        })).ToList()));
    }

    private static void Number<T>(Listing_Standard l, BillField field, ref T value, float min, float max = 1E+09f) where T : struct
    {
        buffers.TryGetValue(field, out string buffer);
        l.TextFieldNumericLabeled(Label(field), ref value, ref buffer, min, max);
        // Writing the buffer back keeps half-typed text from one frame to the next.
        buffers[field] = buffer;
    }

    private static void Tick(Listing_Standard l, BillField field, ref bool value)
    {
        l.CheckboxLabeled("IxviVel_BillValueTicked".Translate(Label(field)), ref value, "IxviVel_BillValueTickedTip".Translate());
    }
}
