namespace IxviVel
{
	// The settings of a bill that a template can hold.
	public enum BillField
	{
		/// <summary>
		/// Names are kept so stored records keep their meaning; members are not removed or
		/// reordered.
		/// </summary>
		RepeatMode,
		RepeatCount,
		TargetCount,
		PauseWhenSatisfied,
		UnpauseWhenYouHave,
		IngredientSearchRadius,
		AllowedSkillRange,
		StoreMode,
		IncludeEquipped,
		IncludeTainted,
		HpRange,
		QualityRange
	}

	public enum CorpseKind
	{
		Animal,
		Enemy,
		Other
	}

	public enum ForbidGroup
	{
		None,
		Colony,
		Enemies
	}

	// The entries of a storage building's defaults menu.
	public enum StorageMenuEntry
	{
		/// <summary>
		/// The order here may be the order the menu shows.
		/// </summary>
		MakeDefault,
		LoadDefault,
		LoadGameDefault,
		Forget
	}
}
