namespace Dordetor.LegendarySkills;

/// <summary>
/// Order of the Skills window: the game's own, by display name, or grouped by category.
/// </summary>
internal enum SkillSortMode { Default, Name, Type }

/// <summary>
/// Difficulty of a band's death loss, from the mildest to the harshest.
/// </summary>
internal enum SkillLossCurve { VeryForgiving, Forgiving, Normal, Harsh, VeryHarsh }
