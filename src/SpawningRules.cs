using System;

namespace DalsaNia;

public static class SpawningRules
{
	private const float EliteRampSeconds = 1800f;
	private const float Tier2Chance = .5f;

	/// <summary>A non-finite value gives 1.5, anything else is clamped to 1..10.</summary>
	public static float AmbryFactor(float value) { return HealingEconomyRules.Finite(value) ? Math.Max(1f, Math.Min(10f, value)) : 1.5f; }
	public static bool AmbryScene(string sceneName) { return sceneName != null && sceneName.StartsWith("artifactworld", StringComparison.Ordinal); }
	public static bool OpeningScene(string sceneName) { return GameplayRules.IsOrdinaryScene(sceneName); }
	/// <summary>20% of the native gold, truncated: 14 gives 2 and 4 gives 0.</summary>
	public static uint ChampionGold(uint amount) { return amount / 5; }

	/// <summary>
	/// The champion is elite when eliteRoll is below stopwatch / 1800, capped at 1, so the chance
	/// grows from 0 at run start to certain after 30 minutes. An elite is Tier2 when at least one
	/// loop is cleared and tierRoll is below .5, else Tier1.
	/// </summary>
	public static OpeningElite RollElite(float stopwatch, int loopClearCount, float eliteRoll, float tierRoll)
	{
		if (!(eliteRoll < Math.Min(1f, stopwatch / EliteRampSeconds))) return OpeningElite.None;
		return loopClearCount > 0 && tierRoll < Tier2Chance ? OpeningElite.Tier2 : OpeningElite.Tier1;
	}
}
