using System;

namespace DalsaNia;

/// <summary>
/// Immutable F07/F08/F09 switches. The constructor clamps every number to its config range, and a
/// non-finite value gives the default: debounce 0..5 (.5), fog initial 0..10 (.67), growth 1..5
/// (1.2), cap 0..1000 (0, uncapped).
/// </summary>
public sealed class RemainingSettings
{
	public bool ShipBoarding { get; }
	public bool MoonPortal { get; }
	public bool SimulacrumFog { get; }
	public float BoardingDebounce { get; }
	public float FogInitial { get; }
	public float FogGrowth { get; }
	public float FogCap { get; }

	public RemainingSettings(bool shipBoarding, bool moonPortal, bool simulacrumFog, float boardingDebounce,
		float fogInitial, float fogGrowth, float fogCap)
	{
		ShipBoarding = shipBoarding;
		MoonPortal = moonPortal;
		SimulacrumFog = simulacrumFog;
		BoardingDebounce = Clamp(boardingDebounce, 0, 5, .5f);
		FogInitial = Clamp(fogInitial, 0, 10, .67f);
		FogGrowth = Clamp(fogGrowth, 1, 5, 1.2f);
		FogCap = Clamp(fogCap, 0, 1000, 0);
	}

	private static float Clamp(float value, float minimum, float maximum, float fallback)
	{
		return HealingEconomyRules.Finite(value) ? Math.Max(minimum, Math.Min(maximum, value)) : fallback;
	}
}
