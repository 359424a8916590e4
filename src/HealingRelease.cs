namespace DalsaNia;

/// <summary>
/// None marks a heal the pool did not pay out; a consumed ticket gives 1 (normal) or 2 (critical).
/// </summary>
public static class HealingRelease
{
	public const int None = 0;
}
