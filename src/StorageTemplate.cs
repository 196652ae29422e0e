using System;
using System.Collections.Generic;
using System.Globalization;
using RimWorld;
using Verse;

namespace IxviVel
{
	// How a kind the record never mentions is treated when the template is applied.
	public enum UnlistedRule
	{
		/// <summary>
		/// The rule the game's own settings already have stands for unlisted kinds: the apply step
		/// leaves them untouched.
		/// </summary>
		Game,
		Refuse,
		Allow
	}

	// The settings of a storage building.
	public class StorageTemplate : DefaultsEntry
	{
		/// <summary>
		/// Kept as the enum's name rather than its number; the Priority property reads and writes
		/// it.
		/// </summary>
		public string priority = nameof(StoragePriority.Normal);
		public List<string> allowed = new List<string>();
		public List<string> refused = new List<string>();

		/// <summary>
		/// A capture always sets Game, since it lists every storable kind anyway.
		/// </summary>
		public UnlistedRule unlisted = UnlistedRule.Game;

		// The special filters the record decided.
		public List<string> allowedSpecial = new List<string>();
		public List<string> refusedSpecial = new List<string>();

		// The limits a storage building can carry: hit points, and quality for the
		// kinds that have one. Full on both means no limit.
		public FloatRange hitPoints = FloatRange.ZeroToOne;
		public QualityRange quality = QualityRange.All;

		public StorageTemplate()
		{
		}

		public StorageTemplate(string key)
		{
			this.key = key;
		}

		// Priority is kept as the name so an old record outlives a changed enum;
		// whatever does not name a storing priority is handled as normal.
		public StoragePriority Priority
		{
			get
			{
				// Unstored is turned into Normal too, so a record can never make a building stop
				// storing.
				if (!Enum.TryParse(priority, out StoragePriority set) || set == StoragePriority.Unstored)
				{
					return StoragePriority.Normal;
				}

				return set;
			}

			set => priority = value.ToString();
		}

		public override void ExposeData()
		{
			base.ExposeData();
			Scribe_Values.Look(ref priority, "priority", nameof(StoragePriority.Normal));
			Scribe_Collections.Look(ref allowed, "allowed", LookMode.Value);
			Scribe_Collections.Look(ref refused, "refused", LookMode.Value);

			// Saved as its name: should a mod ever leave a rule out of the enum,
			// the records already keeping its number would become something else.
			var saved = unlisted.ToString();
			Scribe_Values.Look(ref saved, "unlisted", nameof(UnlistedRule.Game));
			Scribe_Collections.Look(ref allowedSpecial, "allowedSpecial", LookMode.Value);
			Scribe_Collections.Look(ref refusedSpecial, "refusedSpecial", LookMode.Value);
			Scribe_Values.Look(ref hitPoints, "hitPoints", FloatRange.ZeroToOne);
			Scribe_Values.Look(ref quality, "quality", QualityRange.All);

			// Only on load is the parsed name turned back into the enum; an unknown or missing
			// name falls back to Game.
			if (Scribe.mode == LoadSaveMode.LoadingVars)
			{
				unlisted = Enum.TryParse(saved, out UnlistedRule rule) ? rule : UnlistedRule.Game;

				// The scribe leaves an absent list or value as null.
				allowed ??= new List<string>();
				refused ??= new List<string>();
				allowedSpecial ??= new List<string>();
				refusedSpecial ??= new List<string>();
				// A null priority would otherwise print as an empty part of the fingerprint and
				// parse as Normal only by accident.
				priority ??= nameof(StoragePriority.Normal);
			}
		}

		public override DefaultsEntry Clone()
		{
			return new StorageTemplate(key)
			{
				priority = priority,
				allowed = CopyList(allowed),
				refused = CopyList(refused),
				unlisted = unlisted,
				allowedSpecial = CopyList(allowedSpecial),
				refusedSpecial = CopyList(refusedSpecial),
				hitPoints = hitPoints,
				quality = quality,
			};
		}

		public StorageTemplate CloneTemplate()
		{
			return (StorageTemplate)Clone();
		}

		public override string Fingerprint()
		{
			// Includes the key, so two entries with equal settings under different keys still
			// differ; SameSettingsAs leaves the key out.
			return key + "|" + ContentFingerprint();
		}

		// Order-insensitive within each list.
		public string ContentFingerprint()
		{
			// "R" with the invariant culture keeps the hit-point floats exact and free of a locale
			// comma, so equal ranges always give equal text.
			return priority +
				"|a:" + SortedJoin(allowed) +
				"|r:" + SortedJoin(refused) +
				"|u:" + unlisted.ToString() +
				"|as:" + SortedJoin(allowedSpecial) +
				"|rs:" + SortedJoin(refusedSpecial) +
				"|hp:" + hitPoints.min.ToString("R", CultureInfo.InvariantCulture) + "~" + hitPoints.max.ToString("R", CultureInfo.InvariantCulture) +
				"|q:" + quality.min.ToString() + "~" + quality.max.ToString();
		}

		// Whether applying either would come to the same.
		public bool SameSettingsAs(StorageTemplate other)
		{
			return other != null && ContentFingerprint() == other.ContentFingerprint();
		}

		public override IEnumerable<string> UnresolvedNames()
		{
			foreach (var name in allowed)
			{
				if (DefDatabase<ThingDef>.GetNamedSilentFail(name) == null)
				{
					yield return name;
				}
			}

			foreach (var name in refused)
			{
				if (DefDatabase<ThingDef>.GetNamedSilentFail(name) == null)
				{
					yield return name;
				}
			}

			foreach (var name in allowedSpecial)
			{
				if (DefDatabase<SpecialThingFilterDef>.GetNamedSilentFail(name) == null)
				{
					yield return name;
				}
			}

			foreach (var name in refusedSpecial)
			{
				if (DefDatabase<SpecialThingFilterDef>.GetNamedSilentFail(name) == null)
				{
					yield return name;
				}
			}
		}

		/// <summary>
		/// Carries over names this game cannot resolve, so saving over a record made with other
		/// mods loaded does not drop them. Empty names and names already present are skipped.
		/// </summary>
		public void KeepUnresolvedFrom(StorageTemplate other)
		{
			if (other == null)
			{
				return;
			}

			KeepUnresolved(other.allowed, allowed, IsThingDef);
			KeepUnresolved(other.refused, refused, IsThingDef);
			KeepUnresolved(other.allowedSpecial, allowedSpecial, IsSpecialFilterDef);
			KeepUnresolved(other.refusedSpecial, refusedSpecial, IsSpecialFilterDef);
		}

		private static bool IsThingDef(string name) =>
			DefDatabase<ThingDef>.GetNamedSilentFail(name) != null;

		private static bool IsSpecialFilterDef(string name) =>
			DefDatabase<SpecialThingFilterDef>.GetNamedSilentFail(name) != null;

		private static void KeepUnresolved(List<string> from, List<string> to, Func<string, bool> resolves)
		{
			if (from == null)
			{
				return;
			}

			foreach (var name in from)
			{
				if (!name.NullOrEmpty() && !resolves(name) && !to.Contains(name))
				{
					to.Add(name);
				}
			}
		}

		// A capture records a decision about every kind the parent filter lets the
		// building hold.
		public static StorageTemplate Capture(string key, StorageSettings settings, ThingFilter parentFilter)
		{
			var capture = new StorageTemplate(key)
			{
				Priority = settings.Priority,
				unlisted = UnlistedRule.Game,
			};

			var filter = settings.filter;

			// Every kind the building will take is a decision, whether or not the filter has
			// said anything about it yet.
			foreach (var def in StorageKinds.StorableDefs(parentFilter))
			{
				// Allows is asked per kind, so a kind the filter never mentioned is still written
				// to one of the two lists.
				var list = filter.Allows(def) ? capture.allowed : capture.refused;
				list.Add(def.defName);
			}

			// The configurable special filters: each is stored as whichever side the filter
			// is on.
			foreach (var def in DefDatabase<SpecialThingFilterDef>.AllDefsListForReading)
			{
				// Non-configurable special filters are left out both here and, by never being
				// listed, on apply.
				if (!def.configurable)
				{
					continue;
				}

				var list = filter.Allows(def) ? capture.allowedSpecial : capture.refusedSpecial;
				list.Add(def.defName);
			}

			// The two readings the filter keeps about what it will hold: hit points and
			// quality.
			capture.hitPoints = filter.AllowedHitPointsPercents;
			capture.quality = filter.AllowedQualityLevels;
			return capture;
		}

		// Overlays the record on the filter. A building whose parent does not allow a
		// listed kind keeps the parent's no. The record is applied to a copy of the
		// building's settings, which is then copied back.
		public void ApplyTo(StorageSettings target, ThingFilter parentFilter)
		{
			// Working on a copy means the target takes the whole result in one CopyFrom rather
			// than through each SetAllow along the way.
			var scratch = new StorageSettings();
			scratch.CopyFrom(target);
			ApplyToScratch(scratch, parentFilter);
			target.CopyFrom(scratch);
		}

		private void ApplyToScratch(StorageSettings s, ThingFilter parentFilter)
		{
			s.Priority = Priority;
			var filter = s.filter;

			// Ordinal, so matching by name is exact and independent of culture.
			var listed = new HashSet<string>(allowed, StringComparer.Ordinal);
			listed.UnionWith(refused);

			foreach (var name in allowed)
			{
				var def = DefDatabase<ThingDef>.GetNamedSilentFail(name);
				// A null parent filter lets every listed kind through.
				if (def != null && (parentFilter == null || parentFilter.Allows(def)))
				{
					filter.SetAllow(def, true);
				}
			}

			// Refusals come after allowances, so a name found in both lists ends up refused.
			foreach (var name in refused)
			{
				var def = DefDatabase<ThingDef>.GetNamedSilentFail(name);
				if (def != null)
				{
					filter.SetAllow(def, false);
				}
			}

			// Only kinds the parent lets the building hold are touched, and listed ones are
			// skipped so the rule never overrides a recorded decision.
			if (unlisted != UnlistedRule.Game)
			{
				foreach (var def in StorageKinds.StorableDefs(parentFilter))
				{
					if (listed.Contains(def.defName))
					{
						continue;
					}

					filter.SetAllow(def, unlisted == UnlistedRule.Allow);
				}
			}

			// Names that resolve to no def are passed over here but stay in the record for a later
			// game that has them.
			foreach (var name in allowedSpecial)
			{
				var filterDef = DefDatabase<SpecialThingFilterDef>.GetNamedSilentFail(name);
				if (filterDef != null)
				{
					filter.SetAllow(filterDef, true);
				}
			}

			foreach (var name in refusedSpecial)
			{
				var filterDef = DefDatabase<SpecialThingFilterDef>.GetNamedSilentFail(name);
				if (filterDef != null)
				{
					filter.SetAllow(filterDef, false);
				}
			}

			filter.AllowedHitPointsPercents = hitPoints;
			filter.AllowedQualityLevels = quality;
		}
	}
}
