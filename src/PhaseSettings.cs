/*
 * Holds the immutable feature switches and tuning values for one run, and clamps every number on
 * construction so values from config or the network stay in range. From turns a feature on only
 * when both its config switch and its hooks are ready. WithVanillaE2 makes a copy with E2 forced
 * back to vanilla. HealingEconomyRules supplies the clamps and the healing and enemy-gold
 * arithmetic, HealingPool queues tagged healing under a capacity, and HealingReleaseTicket pairs a
 * one-shot release with a single recipient.
 */
using System;
using System.Collections.Generic;

namespace DalsaNia;

public sealed class PhaseSettings
{
	public RemainingSettings Remaining { get; }
public bool ShipBoarding => Remaining.ShipBoarding;
public bool MoonPortal => Remaining.MoonPortal;
public bool SimulacrumFog => Remaining.SimulacrumFog;
public float BoardingDebounce => Remaining.BoardingDebounce;
public float FogInitial => Remaining.FogInitial;
public float FogGrowth => Remaining.FogGrowth;
public float FogCap => Remaining.FogCap;
	public bool Income { get; }
	public bool Scanner { get; }
	public bool StageWide { get; }
	public bool E2Enabled { get; }
	public bool E2Replacement { get; }
	public IncomeStagePolicy IncomeStages { get; }
	public float ScanWindow { get; }
public bool Ambry { get; }
public float AmbryMultiplier { get; }
public bool OpeningChampion { get; }
public bool AbilityCurseExemption { get; }
public bool HealingOverTime { get; }
public float HealingRate { get; }
public bool EnemyGoldGrowth { get; }
public float EnemyGoldExponent { get; }
	public bool BazaarRefresh { get; }
	public bool Heresy { get; }
	public float HeresyProbability { get; }

	public PhaseSettings(bool income, bool scanner, bool stageWide, bool e2Enabled, bool e2Replacement,
		IncomeStagePolicy incomeStages, float scanWindow, bool bazaarRefresh = false, bool heresy = false,
	float heresyProbability = .85f, bool ambry = false, float ambryMultiplier = 1.5f,
	bool openingChampion = false, bool abilityCurseExemption = false, bool healingOverTime = false,
	float healingRate = .2f, bool enemyGoldGrowth = false, float enemyGoldExponent = .75f, RemainingSettings remaining = null)
	{
		// When no RemainingSettings is passed, boarding, portal and fog all default to off.
		Remaining = remaining ?? new RemainingSettings(false, false, false, .5f, .67f, 1.2f, 0);
		Income = income;
		Scanner = scanner;
		StageWide = stageWide;
		E2Enabled = e2Enabled;
		E2Replacement = e2Replacement;
		// Any value other than AllAdventureCombatStages becomes VerifiedOrdinaryStages, including
		// an unknown byte from the wire.
		IncomeStages = incomeStages == IncomeStagePolicy.AllAdventureCombatStages ?
			IncomeStagePolicy.AllAdventureCombatStages : IncomeStagePolicy.VerifiedOrdinaryStages;
		// A non-finite window falls back to 3; any other value is clamped to 0..10, so 12 becomes
		// 10 and -1 becomes 0.
		ScanWindow = float.IsNaN(scanWindow) || float.IsInfinity(scanWindow) ?
			3f : Math.Max(0, Math.Min(10, scanWindow));
		AbilityCurseExemption = abilityCurseExemption;
		HealingOverTime = healingOverTime;
		HealingRate = HealingEconomyRules.HealingRate(healingRate);
		EnemyGoldGrowth = enemyGoldGrowth;
		EnemyGoldExponent = HealingEconomyRules.GrowthExponent(enemyGoldExponent);
		Ambry = ambry;
		AmbryMultiplier = SpawningRules.AmbryFactor(ambryMultiplier);
		OpeningChampion = openingChampion;
		BazaarRefresh = bazaarRefresh;
		Heresy = heresy;
		HeresyProbability = float.IsNaN(heresyProbability) || float.IsInfinity(heresyProbability) ?
			.85f : Math.Max(0, Math.Min(1, heresyProbability));
	}

	public PhaseSettings WithVanillaE2()
	{
		// Forces E2 on without replacement and copies every other value, sharing the same
		// Remaining object.
		return new PhaseSettings(Income, Scanner, StageWide, true, false, IncomeStages, ScanWindow,
			BazaarRefresh, Heresy, HeresyProbability, Ambry, AmbryMultiplier, OpeningChampion,
			AbilityCurseExemption, HealingOverTime, HealingRate, EnemyGoldGrowth, EnemyGoldExponent, Remaining);
	}

	public static PhaseSettings From(RunSettings settings, bool scannerReady, bool teleporterReady, bool e2Ready,
		bool bazaarReady = false, bool ambryReady = false, bool openingReady = false,
		bool abilityCurseReady = false, bool healingReady = false, bool economyReady = false,
		bool fogReady = false, bool moonReady = false)
	{
		// Each feature flag is its config switch ANDed with its hooks' readiness, so a hook that
		// fails turns its feature off for the whole run. When the E2 patch is not ready, E2 stays
		// enabled in vanilla form whatever the config says; when it is ready, E2 follows
		// Eclipse2Enabled. Replacement also needs the Replacement rule. For example, ready,
		// enabled and Replacement gives (true, true), while not ready gives (true, false).
		return new PhaseSettings(
			settings.Features["F01"] && scannerReady,
			settings.Features["F02"] && scannerReady,
			settings.Features["F03"] && teleporterReady,
			!e2Ready || settings.Eclipse2Enabled,
			e2Ready && settings.Eclipse2Enabled && settings.Eclipse2 == ReplacementRule.Replacement,
			settings.IncomeStages,
			settings.DepartureWindowSeconds,
			settings.Features["F04"] && bazaarReady,
			settings.Features["F05"] && bazaarReady,
			settings.HeresyProbability,
				settings.Features["F06"] && ambryReady,
				settings.AmbryCreditMultiplier,
			openingReady && settings.Eclipse1 == ReplacementRule.Replacement,
			abilityCurseReady && settings.Eclipse8 == AdjustmentRule.Adjusted,
			healingReady && settings.Eclipse5 == ReplacementRule.Replacement,
			settings.HealingRate,
			economyReady && settings.Eclipse6 == ReplacementRule.Replacement,
			settings.EnemyGoldExponent,
			new RemainingSettings(
				settings.Features["F07"] && moonReady,
				settings.Features["F09"] && moonReady,
				settings.Features["F08"] && fogReady,
				settings.BoardingDebounceSeconds,
				settings.FogInitialMultiplier,
				settings.FogBlockGrowth,
				settings.FogMaximumMultiplier));
	}
}

public static class HealingEconomyRules
{
	public const double AdmissionFactor = .75;
	/// <summary>
	/// Non-finite input gives .2; anything else is clamped to .101..1, so .05 becomes .101.
	/// </summary>
	public static float HealingRate(float value) { return Finite(value) ? Math.Max(.101f, Math.Min(1f, value)) : .2f; }
	/// <summary>
	/// Non-finite input gives .75; anything else is clamped to .1..0.99, which keeps the exponent
	/// strictly between 0 and 1 as GrowthRatio requires.
	/// </summary>
	public static float GrowthExponent(float value) { return Finite(value) ? Math.Max(.1f, Math.Min(.99f, value)) : .75f; }
	public static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
	public static double DeliveryRate(double selected, int corpsebloomCount)
	{
		// Each corpsebloom lowers the cap to .1 divided by the count: a selected rate of .2 with
		// two gives min(.2, .05) = .05. A count of zero or less leaves the rate unchanged.
		return corpsebloomCount <= 0 ? selected : Math.Min(selected, .1 / corpsebloomCount);
	}
	public static uint EnemyGold(uint normal, double ratio)
	{
		if (!Finite(ratio) || ratio <= 0 || ratio > 1) throw new ArgumentOutOfRangeException(nameof(ratio));
		if (normal == 0) return 0U;
		// Floors the scaled gold but never returns less than 1 for nonzero input: 3 × .2 = .6
		// floors to 0 and is raised to 1, while 100 × .75 gives 75.
		return (uint)Math.Min(uint.MaxValue, Math.Max(1, Math.Floor(normal * ratio)));
	}
	public static double GrowthRatio(double nativeCoefficient, double playerBaseline, double exponent)
	{
		// Returns NaN for unusable input. A coefficient below the baseline is rejected only when
		// it is short by more than one millionth of the baseline, so rounding noise still passes.
		if (!Finite(nativeCoefficient) || !Finite(playerBaseline) || !Finite(exponent) || playerBaseline <= 0 ||
			nativeCoefficient + playerBaseline * 1e-6 < playerBaseline || exponent <= 0 || exponent >= 1) return double.NaN;
		// Exponent minus one is negative, so the ratio is at most 1 and shrinks as the coefficient
		// grows: coefficient 4, baseline 1 and exponent .75 give 4^-0.25 ≈ .71.
		return Math.Pow(Math.Max(1, nativeCoefficient / playerBaseline), exponent - 1);
	}
}

/// <summary>
/// Keeps healing charges in the order they were first admitted, one entry per tag, with Total as
/// their running sum.
/// </summary>
public sealed class HealingPool<T>
{
	private readonly List<Entry> entries = new List<Entry>();
	public double Total { get; private set; }
	public int Count => entries.Count;

	/// <summary>Return only the gameplay-admissible share of a pending heal.</summary>

	public double Admit(double amount, double missingCapacity, T tag)
	{
		// Trimming first enforces any capacity that shrank since the last call before new healing
		// is measured against it.
		Trim(missingCapacity);
		if (!HealingEconomyRules.Finite(amount) || amount <= 0) return 0;
		// Admits only the room that is left: capacity 50, Total 30 and amount 40 admit 20, and a
		// full pool admits nothing.
		double admitted = Math.Min(amount, Math.Max(0, Capacity(missingCapacity) - Total));
		if (admitted <= 0) return 0;
		// A repeated tag adds to its existing entry, which keeps its place in the queue.
		var entry = entries.Find(candidate => EqualityComparer<T>.Default.Equals(candidate.Tag, tag));
		if (entry == null) { entry = new Entry { Tag = tag }; entries.Add(entry); }
		entry.Amount += admitted;
		Total += admitted;
		return admitted;
	}

	/// <summary>Re-enforce the state's capacity after other gameplay changes it; trailing charges leave first.</summary>
	public void Trim(double missingCapacity)
	{
		double excess = Math.Max(0, Total - Capacity(missingCapacity));
		// Takes the excess from the newest entries first, emptying and dropping each one before
		// moving to the entry ahead of it.
		while (excess > 0 && entries.Count > 0)
		{
			var tail = entries[entries.Count - 1];
			double removed = Math.Min(tail.Amount, excess);
			tail.Amount -= removed; Total -= removed; excess -= removed;
			if (tail.Amount <= 0) entries.RemoveAt(entries.Count - 1);
		}
		// Setting an empty pool's Total to zero clears any leftover floating-point residue.
		if (entries.Count == 0) Total = 0;
	}

	/// <summary>Consume and tag the oldest charge.</summary>

	public double Take(double budget, out T tag)
	{
		tag = default(T);
		if (entries.Count == 0 || !HealingEconomyRules.Finite(budget) || budget <= 0) return 0;
		var head = entries[0]; tag = head.Tag;
		// Draws only from the head entry, even when the budget is larger; the rest waits for later
		// calls.
		double taken = Math.Min(head.Amount, budget);
		head.Amount -= taken; Total -= taken;
		if (head.Amount <= 0) entries.RemoveAt(0);
		if (entries.Count == 0) Total = 0; return taken;
	}

	public void Clear() { entries.Clear(); Total = 0; }
	private static double Capacity(double value) { return HealingEconomyRules.Finite(value) ? Math.Max(0, value) : 0; }
	private sealed class Entry { internal double Amount; internal T Tag; }
}

/// <summary>
/// Holds at most one armed recipient. Consume pays out once, only for that exact reference, and
/// then disarms.
/// </summary>
public sealed class HealingReleaseTicket<T> where T : class
{
	private T recipient;
	private bool critical;
	public void Arm(T target, bool isCritical)
	{
		// Arming again before a Consume or Clear throws, so a pending release is never
		// overwritten.
		if (recipient != null) throw new InvalidOperationException("Healing release ticket is already armed.");
		recipient = target; critical = isCritical;
	}
	public int Consume(T target)
	{
		if (recipient == null || !ReferenceEquals(target, recipient)) return 0;
		recipient = null;
		// A critical arming yields 2 and a normal one yields 1. A different target or an unarmed
		// ticket yields 0 and leaves the ticket unchanged.
		return critical ? 2 : 1;
	}
	public void Clear() { recipient = null; critical = false; }
}
