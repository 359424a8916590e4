/*
 * Pins down the pure rule helpers with plain inputs: settings clamping and defaults, spawn and
 * elite rolls, the single-attempt gate, the bay box, fog growth and the boarding debounce clock.
 * No game objects are involved, so each test builds a value or a fresh helper and checks its
 * output directly. The gate and clock tests run a short sequence of calls on one instance, so the
 * order of those calls is part of what they check.
 */
using System;
using Xunit;

namespace DalsaNia.Tests;

public class RemainingSettingsTests
{
	[Fact]
	public void OutOfRangeNumbersAreClamped()
	{
		// Every number is past its upper bound: debounce 9 becomes 5, initial fog 11 becomes 10,
		// growth 6 becomes 5 and cap 2000 becomes 1000.
		var high = new RemainingSettings(true, true, true, 9, 11, 6, 2000);
		Assert.Equal((5f, 10f, 5f, 1000f), (high.BoardingDebounce, high.FogInitial, high.FogGrowth, high.FogCap));
		// Below range, debounce and initial fog floor at 0, growth floors at 1 rather than 0, and
		// a negative cap becomes 0.
		var low = new RemainingSettings(false, false, false, -1, -1, 0, -1);
		Assert.Equal((0f, 0f, 1f, 0f), (low.BoardingDebounce, low.FogInitial, low.FogGrowth, low.FogCap));
	}

	[Fact]
	public void NonFiniteNumbersGiveDefaults()
	{
		// NaN and both infinities count as non-finite, so each field takes its own default instead
		// of being clamped toward a bound.
		var value = new RemainingSettings(false, false, false, float.NaN, float.PositiveInfinity, float.NegativeInfinity, float.NaN);
		Assert.Equal((.5f, .67f, 1.2f, 0f), (value.BoardingDebounce, value.FogInitial, value.FogGrowth, value.FogCap));
	}
}

public class SpawningRulesTests
{
	/// <summary>
	/// 20 clamps to the ceiling of 10, 0.5 rises to the floor of 1, and NaN falls back to 1.5.
	/// </summary>
	[Theory]
	[InlineData(20f, 10f)]
	[InlineData(.5f, 1f)]
	[InlineData(float.NaN, 1.5f)]
	public void AmbryFactorClampsOrFallsBack(float value, float expected) { Assert.Equal(expected, SpawningRules.AmbryFactor(value)); }

	[Fact]
	public void ScenesFollowTheirLists()
	{
		Assert.True(SpawningRules.AmbryScene("artifactworld02"));
		Assert.False(SpawningRules.AmbryScene("golemplains"));
		Assert.False(SpawningRules.AmbryScene(null));
		Assert.True(SpawningRules.OpeningScene("golemplains"));
		Assert.False(SpawningRules.OpeningScene("goldshores"));
	}

	[Fact]
	public void ChampionGoldTruncatesToOneFifth()
	{
		// 14 / 5 = 2.8 truncates to 2, and 4 / 5 = 0.8 truncates to 0, so a small amount yields no
		// gold.
		Assert.Equal(2u, SpawningRules.ChampionGold(14));
		Assert.Equal(0u, SpawningRules.ChampionGold(4));
	}

	[Fact]
	public void EliteChanceGrowsWithRunTime()
	{
		// At 900 seconds a roll of 0.6 misses and 0.4 hits, so the chance there lies between them;
		// at 1e6 seconds even 0.999 hits.
		Assert.Equal(OpeningElite.None, SpawningRules.RollElite(900, 0, .6f, 0));
		Assert.Equal(OpeningElite.Tier1, SpawningRules.RollElite(900, 0, .4f, 0));
		Assert.Equal(OpeningElite.Tier1, SpawningRules.RollElite(1e6f, 0, .999f, 0));
	}

	[Fact]
	public void Tier2NeedsALoopAndALowTierRoll()
	{
		// With loop count 1 and a first roll of 0, the second roll picks the tier: 0.4 gives Tier2
		// and 0.6 stays at Tier1.
		Assert.Equal(OpeningElite.Tier2, SpawningRules.RollElite(1800, 1, 0, .4f));
		Assert.Equal(OpeningElite.Tier1, SpawningRules.RollElite(1800, 1, 0, .6f));
	}
}

public class OpeningAttemptGateTests
{
	[Fact]
	public void OnlyOneAttemptAtATime()
	{
		var gate = new OpeningAttemptGate();
		Assert.True(gate.TryBegin());
		Assert.False(gate.TryBegin());
	}

	[Fact]
	public void EmptyAttemptAllowsRetryAndMasterFinishes()
	{
		var gate = new OpeningAttemptGate();
		// End(false) leaves the gate unfinished and open for a retry; End(true) finishes it, and
		// every later TryBegin is refused.
		gate.TryBegin(); gate.End(false);
		Assert.False(gate.Finished);
		Assert.True(gate.TryBegin()); gate.End(true);
		Assert.True(gate.Finished);
		Assert.False(gate.TryBegin());
	}

	[Fact]
	public void StopFinishes()
	{
		var gate = new OpeningAttemptGate();
		gate.Stop();
		Assert.True(gate.Finished);
		Assert.False(gate.TryBegin());
	}

	[Fact]
	public void EndWithoutAttemptThrows() { Assert.Throws<InvalidOperationException>(() => new OpeningAttemptGate().End(false)); }
}

public class RemainingRulesTests
{
	[Fact]
	public void BayBoxHoldsBothColliders()
	{
		// Two points inside the box, one beyond it, and a NaN coordinate that must fail the bounds
		// checks.
		Assert.True(RemainingRules.InsideBay(0, 8.62f, -.96f));
		Assert.True(RemainingRules.InsideBay(.09f, 3.11f, -1.17f));
		Assert.False(RemainingRules.InsideBay(0, 12, -1));
		Assert.False(RemainingRules.InsideBay(float.NaN, 5, -1));
	}

	/// <summary>
	/// The cases fit one growth step per completed five waves after the first: wave 5 keeps 2, wave
	/// 6 gives 2 × 1.5 = 3, wave 11 gives 4.5, and a cap of 4 stops it at 4; a cap of 0 applies no
	/// limit.
	/// </summary>
	[Theory]
	[InlineData(5, 0f, 2f)]
	[InlineData(6, 0f, 3f)]
	[InlineData(11, 0f, 4.5f)]
	[InlineData(11, 4f, 4f)]
	public void FogGrowsPerFiveWavesUpToCap(int wave, float cap, float expected) { Assert.Equal(expected, RemainingRules.FogFactor(wave, 2, 1.5f, cap), 4); }

	/// <summary>
	/// With an initial value of 0, the result stays exactly 0 even at int.MaxValue waves, so no
	/// infinity or NaN comes out.
	/// </summary>
	[Fact]
	public void ZeroInitialStaysZeroAtAnyWave() { Assert.Equal(0f, RemainingRules.FogFactor(int.MaxValue, 0, 5, 0)); }
}

public class BoardingClockTests
{
	[Fact]
	public void FiresAfterDebounceCountedFromFirstFullStep()
	{
		var clock = new BoardingClock();
		// The first full step only starts the count, so its 0.3 is not banked; the second adds 0.3
		// and the third reaches 0.3 + 0.2 = 0.5, which fires.
		Assert.False(clock.Step(2, 2, 0, .3f, .5f));
		Assert.False(clock.Step(2, 2, 0, .3f, .5f));
		Assert.True(clock.Step(2, 2, 0, .2f, .5f));
	}

	[Fact]
	public void ZeroDebounceFiresAtOnce() { Assert.True(new BoardingClock().Step(1, 1, 0, 0, 0)); }

	/// <summary>
	/// Each row breaks the all-aboard condition: fewer aboard than living, a negative count, a
	/// pending arrival, or nobody living.
	/// </summary>
	[Theory]
	[InlineData(1, 2, 0)]
	[InlineData(-1, 2, 0)]
	[InlineData(2, 2, 1)]
	[InlineData(0, 0, 0)]
	public void BreakRestartsCount(int aboard, int living, int pending)
	{
		var clock = new BoardingClock();
		// These steps bank 0.4 of the 0.5 debounce; the break must discard it, because the next
		// full step only restarts the count and a further 0.5 is needed.
		clock.Step(2, 2, 0, 1, .5f); clock.Step(2, 2, 0, .4f, .5f);
		Assert.False(clock.Step(aboard, living, pending, 1, .5f));
		Assert.False(clock.Step(2, 2, 0, 1, .5f));
		Assert.True(clock.Step(2, 2, 0, .5f, .5f));
	}

	[Fact]
	public void ResetRestartsCount()
	{
		var clock = new BoardingClock();
		// After Reset, a full step with a whole second elapsed still only starts the count again.
		clock.Step(1, 1, 0, 0, .5f); clock.Reset();
		Assert.False(clock.Step(1, 1, 0, 1, .5f));
	}
}
