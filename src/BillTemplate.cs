/*
 * Holds one catch-all default for new production bills as a set of held field names plus one value
 * slot per BillField. TakeFrom copies one value out of a bill and SetHeld marks that field as
 * held. ApplyTo later writes every held value onto a new Bill_Production, resolving the repeat and
 * store modes from their def names. ExposeData saves the held names before the held values, and
 * Fingerprint renders the same saved content as text, so it changes whenever anything that is
 * saved changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RimWorld;
using Verse;

namespace IxviVel;

// The catch-all bill default: every new production bill gets the values it holds; a field it does
// not hold keeps the game's value.
public class BillTemplate : DefaultsEntry
{
    /// <summary>
    /// Enum.GetValues gives the members in value order, so Held, and everything that walks it
    /// (saving, the fingerprint, applying), visits fields in that order, not in the order they were
    /// held.
    /// </summary>
    public static readonly BillField[] AllFields = (BillField[])Enum.GetValues(typeof(BillField));

    // The BillField names this default sets.
    public List<string> fields = new List<string>();

    // The modes are kept as def names, so a record outlives a def that is gone.
    public string repeatMode;
    /// <summary>
    /// Each value below means something only while its field is held. Values of fields that are not
    /// held are not saved, so after loading they read as the type's default.
    /// </summary>
    public int repeatCount;
    public int targetCount;
    public bool pauseWhenSatisfied;
    public int unpauseWhenYouHave;
    public float ingredientSearchRadius;
    public IntRange allowedSkillRange;
    public string storeMode;
    public bool includeEquipped;
    public bool includeTainted;
    public FloatRange hpRange;
    public QualityRange qualityRange;

    public BillTemplate()
    {
    }

    public BillTemplate(string key)
    {
        this.key = key;
    }

    public bool Holds(BillField field) => fields.Contains(field.ToString());

    /// <summary>
    /// Removing first keeps this call from adding a duplicate: SetHeld(HpRange, true) twice leaves
    /// one "HpRange". Remove drops only the first match, so duplicates already loaded from a save
    /// survive a call with held false.
    /// </summary>
    public void SetHeld(BillField field, bool held)
    {
        fields.Remove(field.ToString());
        if (held)
            fields.Add(field.ToString());
    }

    public IEnumerable<BillField> Held => AllFields.Where(Holds);

    public override void ExposeData()
    {
        base.ExposeData();
        // The names are read before the values on load because the loop below looks up only the
        // held fields; on save, the same order writes the names first.
        Scribe_Collections.Look(ref fields, "fields", LookMode.Value);
        // A record without a fields node would leave the list null; an empty list makes nothing
        // held instead.
        if (Scribe.mode == LoadSaveMode.LoadingVars)
            fields ??= new List<string>();
        // Only held values are recorded, each under its BillField name.
        foreach (BillField field in Held.ToList())
            Look(field);
    }

    /// <summary>
    /// forceSave true writes a value even when it equals the given default, so a held repeat count
    /// of 0 or a held false is still recorded. On load, a missing node yields that default.
    /// </summary>
    private void Look(BillField field)
    {
        string n = field.ToString();
        switch (field)
        {
            case BillField.RepeatMode: Scribe_Values.Look(ref repeatMode, n, null, true); break;
            case BillField.RepeatCount: Scribe_Values.Look(ref repeatCount, n, 0, true); break;
            case BillField.TargetCount: Scribe_Values.Look(ref targetCount, n, 0, true); break;
            case BillField.PauseWhenSatisfied: Scribe_Values.Look(ref pauseWhenSatisfied, n, false, true); break;
            case BillField.UnpauseWhenYouHave: Scribe_Values.Look(ref unpauseWhenYouHave, n, 0, true); break;
            case BillField.IngredientSearchRadius: Scribe_Values.Look(ref ingredientSearchRadius, n, 0f, true); break;
            case BillField.AllowedSkillRange: Scribe_Values.Look(ref allowedSkillRange, n, default, true); break;
            case BillField.StoreMode: Scribe_Values.Look(ref storeMode, n, null, true); break;
            case BillField.IncludeEquipped: Scribe_Values.Look(ref includeEquipped, n, false, true); break;
            case BillField.IncludeTainted: Scribe_Values.Look(ref includeTainted, n, false, true); break;
            case BillField.HpRange: Scribe_Values.Look(ref hpRange, n, default, true); break;
            case BillField.QualityRange: Scribe_Values.Look(ref qualityRange, n, default, true); break;
        }
    }

    public override DefaultsEntry Clone()
    {
        // MemberwiseClone copies the values and ranges but would share the names list, and SetHeld
        // on the copy would then change the original, so the copy gets its own list.
        BillTemplate copy = (BillTemplate)MemberwiseClone();
        copy.fields = CopyList(fields);
        return copy;
    }

    public override string Fingerprint()
    {
        // Names the fields set (unknown names included, since they read back too) and then each
        // held value; values not held are not saved, so they stay out.
        return key + "|" + SortedJoin(fields) + string.Concat(Held.Select(f => "|" + f + ":" + ValueText(f)));
    }

    /// <summary>
    /// Uses the invariant culture and round-trip floats, so the text is the same under every locale
    /// and two floats that differ slightly give different text. For example, a held repeat count of
    /// 3 adds "|RepeatCount:3". A null mode name adds nothing after the colon.
    /// </summary>
    private string ValueText(BillField field)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        switch (field)
        {
            case BillField.RepeatMode: return repeatMode;
            case BillField.RepeatCount: return repeatCount.ToString(inv);
            case BillField.TargetCount: return targetCount.ToString(inv);
            case BillField.PauseWhenSatisfied: return pauseWhenSatisfied.ToString();
            case BillField.UnpauseWhenYouHave: return unpauseWhenYouHave.ToString(inv);
            case BillField.IngredientSearchRadius: return ingredientSearchRadius.ToString("R", inv);
            case BillField.AllowedSkillRange: return allowedSkillRange.min.ToString(inv) + "~" + allowedSkillRange.max.ToString(inv);
            case BillField.StoreMode: return storeMode;
            case BillField.IncludeEquipped: return includeEquipped.ToString();
            case BillField.IncludeTainted: return includeTainted.ToString();
            case BillField.HpRange: return hpRange.min.ToString("R", inv) + "~" + hpRange.max.ToString("R", inv);
            case BillField.QualityRange: return qualityRange.min + "~" + qualityRange.max;
            default: return "";
        }
    }

    // Takes one field's value from a bill, e.g. a fresh one for the value the game starts with.
    public void TakeFrom(Bill_Production bill, BillField field)
    {
        // Only the value is set here; callers mark the field as held with SetHeld. Modes are
        // stored by def name, or null when the bill has none.
        switch (field)
        {
            case BillField.RepeatMode: repeatMode = bill.repeatMode?.defName; break;
            case BillField.RepeatCount: repeatCount = bill.repeatCount; break;
            case BillField.TargetCount: targetCount = bill.targetCount; break;
            case BillField.PauseWhenSatisfied: pauseWhenSatisfied = bill.pauseWhenSatisfied; break;
            case BillField.UnpauseWhenYouHave: unpauseWhenYouHave = bill.unpauseWhenYouHave; break;
            case BillField.IngredientSearchRadius: ingredientSearchRadius = bill.ingredientSearchRadius; break;
            case BillField.AllowedSkillRange: allowedSkillRange = bill.allowedSkillRange; break;
            case BillField.StoreMode: storeMode = bill.GetStoreMode()?.defName; break;
            case BillField.IncludeEquipped: includeEquipped = bill.includeEquipped; break;
            case BillField.IncludeTainted: includeTainted = bill.includeTainted; break;
            case BillField.HpRange: hpRange = bill.hpRange; break;
            case BillField.QualityRange: qualityRange = bill.qualityRange; break;
        }
    }

    // Sets every held field on the bill. A value the bill can't take is left as the game made it: a
    // def name that no longer resolves, or counting to a target on a recipe whose products can't be
    // counted.
    public void ApplyTo(Bill_Production bill)
    {
        // Each field is applied on its own: a repeat mode refused below does not stop the repeat
        // or target counts from being written.
        foreach (BillField field in Held)
        {
            switch (field)
            {
                case BillField.RepeatMode:
                    BillRepeatModeDef mode = Named<BillRepeatModeDef>(repeatMode);
                    // When recipe is null, the ?. chain yields null and == true makes it false, so
                    // TargetCount is refused. Any other mode that resolves is always taken.
                    if (mode != null && (mode != BillRepeatModeDefOf.TargetCount || bill.recipe?.WorkerCounter.CanCountProducts(bill) == true))
                        bill.repeatMode = mode;
                    break;
                case BillField.RepeatCount: bill.repeatCount = repeatCount; break;
                case BillField.TargetCount: bill.targetCount = targetCount; break;
                case BillField.PauseWhenSatisfied: bill.pauseWhenSatisfied = pauseWhenSatisfied; break;
                case BillField.UnpauseWhenYouHave: bill.unpauseWhenYouHave = unpauseWhenYouHave; break;
                case BillField.IngredientSearchRadius: bill.ingredientSearchRadius = ingredientSearchRadius; break;
                case BillField.AllowedSkillRange: bill.allowedSkillRange = allowedSkillRange; break;
                case BillField.StoreMode:
                    BillStoreModeDef store = Named<BillStoreModeDef>(storeMode);
                    // An empty or unknown store mode name resolves to null, which leaves the
                    // bill's store mode as the game set it.
                    if (store != null)
                        bill.SetStoreMode(store);
                    break;
                case BillField.IncludeEquipped: bill.includeEquipped = includeEquipped; break;
                case BillField.IncludeTainted: bill.includeTainted = includeTainted; break;
                case BillField.HpRange: bill.hpRange = hpRange; break;
                case BillField.QualityRange: bill.qualityRange = qualityRange; break;
            }
        }
    }

    private static T Named<T>(string defName) where T : Def
    {
        // A null or empty name skips the lookup; GetNamedSilentFail returns null for a name that
        // is not in the database instead of logging an error.
        return defName.NullOrEmpty() ? null : DefDatabase<T>.GetNamedSilentFail(defName);
    }
}
