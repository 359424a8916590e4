/*
 * Binds the mod's BepInEx settings and copies them into a per-run snapshot. Configuration creates
 * one Enabled switch per feature id plus the tuning and Eclipse rule entries. Snapshot builds a
 * RunSettings that reads each entry's current Value once. Later edits therefore do not alter
 * settings already captured.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BepInEx.Configuration;

namespace DalsaNia
{
	public sealed class Configuration
	{
		/// <summary>
		/// Fixed order of feature ids. The constructor pairs each id with the title at the same
		/// index, and RunSettings copies exactly these keys.
		/// </summary>
		public static IReadOnlyList<string> FeatureIds { get; } = new ReadOnlyCollection<string>(new string[] { "F01", "F02", "F03", "F04", "F05", "F06", "F07", "F08", "F09" });
		/// <summary>
		/// Keyed by feature id. Only the ids in FeatureIds are present.
		/// </summary>
		private readonly Dictionary<string, ConfigEntry<bool>> features = new Dictionary<string, ConfigEntry<bool>>();
		public ConfigEntry<IncomeStagePolicy> IncomeStages { get; }
		public ConfigEntry<float> DepartureWindowSeconds { get; }
		public ConfigEntry<float> HeresyProbability { get; }
		public ConfigEntry<float> AmbryCreditMultiplier { get; }
		public ConfigEntry<float> BoardingDebounceSeconds { get; }
		public ConfigEntry<float> FogInitialMultiplier { get; }
		public ConfigEntry<float> FogBlockGrowth { get; }
		public ConfigEntry<float> FogMaximumMultiplier { get; }
		public ConfigEntry<ReplacementRule> Eclipse1 { get; }
		public ConfigEntry<ReplacementRule> Eclipse2 { get; }
		public ConfigEntry<bool> Eclipse2Enabled { get; }
		public ConfigEntry<ReplacementRule> Eclipse5 { get; }
		public ConfigEntry<ReplacementRule> Eclipse6 { get; }
		public ConfigEntry<float> HealingRate { get; }
		public ConfigEntry<float> EnemyGoldExponent { get; }
		public ConfigEntry<AdjustmentRule> Eclipse8 { get; }

		public Configuration(ConfigFile file)
		{
			// Must hold one title per FeatureIds entry, in the same order, or the loop throws
			// IndexOutOfRangeException. Each section name is the id, a space and the title, for
			// example F01 Enemy-free income.
			string[] titles = { "Enemy-free income", "Departure scanner", "Stage-wide teleporter", "Bazaar refresh", "Heresy bud", "Ambry density", "Ship boarding", "Simulacrum fog", "Automatic Deep Void portal" };
			for (int index = 0; index < FeatureIds.Count; index++)
				features.Add(FeatureIds[index], file.Bind<bool>(FeatureIds[index] + " " + titles[index], "Enabled", true, "Enable this feature. Server settings are frozen at run start; edits apply next run."));
			// Uses the same F01 section name the loop built, so the policy sits beside F01's
			// Enabled switch. The F02 and F05 to F08 entries below do the same with their own
			// feature sections.
			IncomeStages = file.Bind<IncomeStagePolicy>("F01 Enemy-free income", "StagePolicy", IncomeStagePolicy.VerifiedOrdinaryStages, "VerifiedOrdinaryStages uses the installed normal-stage allowlist plus Gold Coast. AllAdventureCombatStages opts into all SceneType.Stage/UntimedStage scenes, including Moon/void combat scenes. Both exclude non-adventure runs.");
			DepartureWindowSeconds = Float(file, "F02 Departure scanner", "RevealWindowSeconds", 3f, 0f, 10f, "Minimum scanner window in seconds before this departure controller progresses. Money conversion and gameplay continue. Provisional default 3; zero adds no hold.");
			HeresyProbability = Float(file, "F05 Heresy bud", "HeresyProbability", 0.85f, 0f, 1f, "Overall probability, 0 to 1, for the asset-mapped customer-left lunar bud on initial stock and refresh. Fallback excludes Heresy. Live screenshot confirmation remains pending.");
			AmbryCreditMultiplier = Float(file, "F06 Ambry density", "CreditIncomeMultiplier", 1.5f, 1f, 10f, "Provisional active-trial enemy director income multiplier; not a guarantee of proportional enemy counts.");
			BoardingDebounceSeconds = Float(file, "F07 Ship boarding", "DebounceSeconds", 0.5f, 0f, 5f, "Seconds all eligible living participants must remain simultaneously inside the verified ship bay.");
			FogInitialMultiplier = Float(file, "F08 Simulacrum fog", "InitialMultiplier", 0.67f, 0f, 10f, "Multiplier on the vanilla player-team environmental fog hit at waves 1 through 5.");
			FogBlockGrowth = Float(file, "F08 Simulacrum fog", "FiveWaveGrowthMultiplier", 1.2f, 1f, 5f, "Multiplicative growth starting on waves 6, 11, 16, etc.; global run wave number.");
			FogMaximumMultiplier = Float(file, "F08 Simulacrum fog", "MaximumMultiplier", 0f, 0f, 1000f, "Zero means uncapped. Positive values cap the final multiplier relative to vanilla.");
			// The Eclipse rule entries do not go through Float. They get no value range, and their
			// descriptions carry their own Applies next run note.
			Eclipse1 = file.Bind<ReplacementRule>("Eclipse", "E1", ReplacementRule.Replacement, "Replacement: normal starting health and one ordinary-stage champion, with 20% gold. Vanilla retains half starting health. Applies next run.");
			Eclipse2 = file.Bind<ReplacementRule>("Eclipse", "E2", ReplacementRule.Replacement, "Replacement: normal teleporter radius and 1.20x event credits. Vanilla: original radius penalty. Both suppress F03 at Eclipse 2+. Applies next run.");
			Eclipse2Enabled = file.Bind<bool>("Eclipse", "E2Enabled", true, "False removes only E2's radius/credit rule and permits F03 at Eclipse 2+. Other Eclipse levels and progression are unchanged. Applies next run.");
			Eclipse5 = file.Bind<ReplacementRule>("Eclipse", "E5", ReplacementRule.Replacement, "Replacement admits 75% of eligible healing once and delivers over time. Includes regeneration; owned Rack/Corpsebloom bonuses apply once, with Corpsebloom imposing its slower cap. No overheal banking; resets on death/body/stage changes. Vanilla retains original E5. Applies next run.");
			Eclipse6 = file.Bind<ReplacementRule>("Eclipse", "E6", ReplacementRule.Replacement, "Replacement compresses verified enemy reward growth using GrowthExponent, preserves the player-count baseline and replaces native 20% reduction. F01, item gold and prices stay native. Unknown reward setup falls back to vanilla E6. Applies next run.");
			// The E5 and E6 tuning values bypass Float and set their own ranges. Healing is held
			// within 0.101 to 1 and the exponent within 0.1 to 0.99, so the exponent stays below
			// 1.
			HealingRate = file.Bind<float>("Eclipse E5", "MaximumHealthPerSecond", 0.2f, new ConfigDescription("Selected default: 20% of current maximum health per second. Owned Corpsebloom caps delivery at the smaller of this rate and vanilla 10% divided by stack count: 10%, 5%, 3.33%, 2.5%, etc. Applies next run.", new AcceptableValueRange<float>(0.101f, 1f)));
			EnemyGoldExponent = file.Bind<float>("Eclipse E6", "GrowthExponent", 0.75f, new ConfigDescription("Selected provisional exponent on enemy time/stage reward growth relative to the native player baseline. Default 0.75; gameplay affordability tuning remains pending. Applies next run.", new AcceptableValueRange<float>(0.1f, 0.99f)));
			Eclipse8 = file.Bind<AdjustmentRule>("Eclipse", "E8", AdjustmentRule.Adjusted, "Adjusted exempts verified REX, Void Fiend, Seeker ability costs and Captain Diablo Strike self-hits from E8 curse only. Damage, enemy hits, falls, Blood Shrines and Void Cradles remain native. Vanilla retains all E8 curse. Applies next run.");
		}

		/// <summary>
		/// Throws KeyNotFoundException for any id not in FeatureIds.
		/// </summary>
		public ConfigEntry<bool> Feature(string id) { return features[id]; }

		/// <summary>
		/// Each call reads the current values into a new RunSettings. Nothing is cached here.
		/// </summary>
		public RunSettings Snapshot() { return new RunSettings(this); }

		/// <summary>
		/// Binds a float constrained to minimum..maximum and appends Applies next run to the
		/// description. For example, RevealWindowSeconds is bound to 0..10 with default 3.
		/// </summary>
		private static ConfigEntry<float> Float(ConfigFile file, string section, string key, float value, float minimum, float maximum, string description)
		{
			return file.Bind<float>(section, key, value, new ConfigDescription(description + " Applies next run.", new AcceptableValueRange<float>(minimum, maximum)));
		}
	}

	/// <summary>
	/// Holds plain values taken from one Configuration when Snapshot was called, not ConfigEntry
	/// objects, so it does not follow later edits.
	/// </summary>
	public sealed class RunSettings
	{
		public IReadOnlyDictionary<string, bool> Features { get; }
		public IncomeStagePolicy IncomeStages { get; }
		public float DepartureWindowSeconds { get; }
		public float HeresyProbability { get; }
		public float AmbryCreditMultiplier { get; }
		public float BoardingDebounceSeconds { get; }
		public float FogInitialMultiplier { get; }
		public float FogBlockGrowth { get; }
		public float FogMaximumMultiplier { get; }
		public ReplacementRule Eclipse1 { get; }
		public ReplacementRule Eclipse2 { get; }
		public bool Eclipse2Enabled { get; }
		public ReplacementRule Eclipse5 { get; }
		public ReplacementRule Eclipse6 { get; }
		public float HealingRate { get; }
		public float EnemyGoldExponent { get; }
		public AdjustmentRule Eclipse8 { get; }

		internal RunSettings(Configuration config)
		{
			Dictionary<string, bool> features = new Dictionary<string, bool>();
			// Every feature id gets a key, so lookups by an id from FeatureIds never miss. The
			// copy is wrapped read-only so callers cannot change it.
			foreach (string id in Configuration.FeatureIds) features.Add(id, config.Feature(id).Value);
			Features = new ReadOnlyDictionary<string, bool>(features);
			IncomeStages = config.IncomeStages.Value;
			DepartureWindowSeconds = config.DepartureWindowSeconds.Value;
			HeresyProbability = config.HeresyProbability.Value;
			AmbryCreditMultiplier = config.AmbryCreditMultiplier.Value;
			BoardingDebounceSeconds = config.BoardingDebounceSeconds.Value;
			FogInitialMultiplier = config.FogInitialMultiplier.Value;
			FogBlockGrowth = config.FogBlockGrowth.Value;
			FogMaximumMultiplier = config.FogMaximumMultiplier.Value;
			Eclipse1 = config.Eclipse1.Value;
			Eclipse2 = config.Eclipse2.Value;
			Eclipse2Enabled = config.Eclipse2Enabled.Value;
			Eclipse5 = config.Eclipse5.Value;
			Eclipse6 = config.Eclipse6.Value;
			HealingRate = config.HealingRate.Value;
			EnemyGoldExponent = config.EnemyGoldExponent.Value;
			Eclipse8 = config.Eclipse8.Value;
		}
	}
}
