using System;

namespace DalsaNia;

public static class RemainingRules
{
	/// <summary>
	/// Hangar box in the bay's local space, bounds inclusive. It contains both inspected collider
	/// positions, base (0, 8.62, -0.96) and tail (.09, 3.11, -1.17).
	/// </summary>
	private const float MinX = -4f, MaxX = 4f, MinY = 1f, MaxY = 11f, MinZ = -4f, MaxZ = 2f;

	public static bool InsideBay(float x, float y, float z)
	{
		return x >= MinX && x <= MaxX && y >= MinY && y <= MaxY && z >= MinZ && z <= MaxZ;
	}

	/// <summary>
	/// initial for waves 1 to 5 (and below), times growth once more on waves 6, 11, 16 and so on. A
	/// positive cap caps the result; 0 is uncapped. An initial of 0 or less gives 0.
	/// </summary>
	public static float FogFactor(int wave, float initial, float growth, float cap)
	{
		if (!(initial > 0)) return 0;
		double factor = initial * Math.Pow(growth, Math.Max(0, (wave - 1) / 5));
		if (cap > 0) factor = Math.Min(factor, cap);
		return (float)Math.Min(factor, float.MaxValue);
	}

	public static float FogHit(float damage, float factor) { return damage * factor; }
}
