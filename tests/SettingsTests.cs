/*
 * Runs the plugin through a test host: the config file is written back with clamped values, reread
 * and frozen at each run start, broadcast by the host and adopted by clients, and the network
 * compatibility key is added and removed. SettingsRuleTests then checks the settings value and the
 * wire message on their own: clamping, which features survive their readiness flags, copying,
 * serialization order and id matching. Tests that inspect sends clear NetworkingAPI's Outbox right
 * before the step they measure, because Sent always decodes the first queued message.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx.Configuration;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static R2API.Networking.NetworkingAPI;
using static RoR2.NetworkModCompatibilityHelper;

namespace DalsaNia.Tests;

public class PluginSettingsTests
{
	const string E2 = "ECLIPSE_2_DESCRIPTION", E2Off = "[Eclipse]\nE2Enabled = false\n", F03 = "[F03 Stage-wide teleporter]\nEnabled = ";
	static PhaseMessage Sent() => SettingsRuleTests.Decode(Outbox[0].Bytes);

	/// <summary>
	/// A null config gives defaults. The second row puts heresy above range and growth exponent
	/// below it, and the file written back holds the clamped 1 and 0.1.
	/// </summary>
	[Theory]
	[InlineData(null, "0.85", "0.75")]
	[InlineData("[F05 Heresy bud]\nHeresyProbability = 5\n[Eclipse E6]\nGrowthExponent = 0\n", "1", "0.1")]
	public void StartWritesEverySettingKeptInRange(string config, string heresy, string exponent)
	{
		var plugin = Host.Start(config);
		// Blank lines and # comment lines are dropped and the rest joined with |, so this one
		// string fixes the section order, the key order and every default.
		Assert.Equal("[Eclipse]|E1 = Replacement|E2 = Replacement|E2Enabled = true|E5 = Replacement|E6 = Replacement|E8 = Adjusted|[Eclipse E5]|MaximumHealthPerSecond = 0.2|[Eclipse E6]|GrowthExponent = " + exponent +
			"|[F01 Enemy-free income]|Enabled = true|StagePolicy = VerifiedOrdinaryStages|[F02 Departure scanner]|Enabled = true|RevealWindowSeconds = 3|[F03 Stage-wide teleporter]|Enabled = true|[F04 Bazaar refresh]|Enabled = true|[F05 Heresy bud]|Enabled = true|HeresyProbability = " + heresy +
			"|[F06 Ambry density]|Enabled = true|CreditIncomeMultiplier = 1.5|[F07 Ship boarding]|Enabled = true|DebounceSeconds = 0.5|[F08 Simulacrum fog]|Enabled = true|InitialMultiplier = 0.67|FiveWaveGrowthMultiplier = 1.2|MaximumMultiplier = 0|[F09 Automatic Deep Void portal]|Enabled = true",
			string.Join("|", File.ReadAllLines(Host.ConfigPath).Where(l => l != "" && l[0] != '#')));
		Host.Stop(plugin);
	}

	[Fact]
	public void RunStartRereadsTheFileAndFreezesItForTheRun()
	{
		var plugin = Host.Start();
		// The file changes after start but before the run, and the frozen log shows F03 off, so
		// StartRun must reread the file.
		File.WriteAllText(Host.ConfigPath, F03 + "false\n[F05 Heresy bud]\nHeresyProbability = 0.5\n");
		Host.StartRun<Run>();
		Assert.Contains("F02=True, F03=False, F04=True", Host.Log("Run settings frozen: ").Single());
		// A mid-run edit plus Reload must not leak into the run: the stage broadcast still carries
		// the frozen false and 0.5.
		File.WriteAllText(Host.ConfigPath, F03 + "true\n"); plugin.Config.Reload();
		ClearOutbox(); Host.NewStage("blackbeach");
		Assert.Equal((false, .5f), (Sent().Settings.StageWide, Sent().Settings.HeresyProbability));
		// With the file deleted, the next run's reload fails. One warning is logged, and the run
		// freezes the in-memory values, where F03 is true from the earlier Reload.
		UnityEngine.Object.DestroyImmediate(Run.instance.gameObject); File.Delete(Host.ConfigPath); Host.StartRun<Run>();
		Assert.Single(Host.Log("[Warning: DalsaNia] Could not reload config"));
		Assert.Contains("F03=True", Host.Log("Run settings frozen: ").Last());
		Host.Stop(plugin);
	}

	[Fact]
	public void HostBroadcastsAtRunStageUserLoadAndEachSecond()
	{
		var plugin = Host.Start(E2Off); var run = Host.StartRun<Run>();
		// Starting the run alone queues three messages.
		Assert.Equal(3, Outbox.Count);
		Assert.Equal((run.netId.Value, 7UL, false), (Sent().RunId, Sent().Seed, Sent().Settings.E2Enabled));
		ClearOutbox(); Host.Seconds(10);
		// Ten seconds of one-per-second sends yield 9 or 10, depending on where the first boundary
		// falls.
		Assert.InRange(Outbox.Count, 9, 10);
		// A user finishing its scene load triggers exactly one extra send.
		ClearOutbox(); new GameObject("NetworkUser").AddComponent<NetworkUser>().LoadedScene();
		Assert.Single(Outbox);
		ClearOutbox(); Host.NewStage("blackbeach");
		Assert.Equal(Stage.instance.netId.Value, Sent().StageId);
		Host.Stop(plugin);
	}

	/// <summary>
	/// Each rejecting row changes one identity field (run id, seed or protocol version) or delivers
	/// through plain Deliver. Only the untouched message delivered as client rewrites the E2 text.
	/// </summary>
	[Theory]
	[InlineData(0u, 0UL, 0, true, true)]
	[InlineData(1u, 0UL, 0, true, false)]
	[InlineData(0u, 1UL, 0, true, false)]
	[InlineData(0u, 0UL, 1, true, false)]
	[InlineData(0u, 0UL, 0, false, false)]
	public void ClientAdoptsHostSettingsOfItsRunOnly(uint otherRun, ulong otherSeed, int otherVersion, bool asClient, bool adopted)
	{
		// The host plugin turns the vanilla description into the "E2 disabled" text, which is the
		// marker the later assertion reads.
		var plugin = Host.Start(E2Off); Language.currentLanguage.strings[E2] = "<mspace=1em>(2)</mspace> Radius -50%";
		Assert.Contains("E2 disabled", Language.GetString(E2));
		Host.StartRun<Run>(); var message = Sent(); ClearOutbox();
		// A fresh plugin replaces the host one, so it can only show E2 disabled by adopting the
		// settings carried in the message.
		UnityEngine.Object.DestroyImmediate(plugin.gameObject);
		plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
		message.RunId += otherRun; message.Seed += otherSeed; message.Version += (byte)otherVersion; message.Send(NetworkDestination.Clients);
		if (asClient) Host.DeliverToClient(); else Deliver(typeof(PhaseMessage), Outbox[0].Bytes);
		Assert.Equal(adopted, Language.GetString(E2).Contains("E2 disabled"));
		Host.Stop(plugin);
	}

	[Fact]
	public void NetworkKeyIsAddedOnceAndRemovedOnlyByItsOwner()
	{
		// old is key with one more character, so removal must match the whole key rather than a
		// prefix.
		const string key = "com.valteto.ror2.belvinextweaks;1.0.3", old = key + "0";
		networkModList = [old];
		var plugin = Host.Start();
		// Start appends its key after the existing entry, and Stop takes back only that entry.
		Assert.Equal(new[] { old, key }, networkModList);
		Host.Stop(plugin);
		Assert.Equal(new[] { old }, networkModList);
		// The key was present before start, so the plugin did not add it and must leave it in
		// place on stop.
		networkModList = [key];
		plugin = Host.Start();
		Host.Stop(plugin);
		Assert.Equal(new[] { key }, networkModList);
		// The list is static, so it is emptied for later tests.
		networkModList = [];
	}
}

public class SettingsRuleTests
{
	/// <summary>
	/// Every field differs from its default, so the JSON comparisons catch any field that is
	/// dropped or swapped.
	/// </summary>
	static PhaseSettings Distinct(bool e2Enabled, bool e2Replacement) => new PhaseSettings(true, false, true, e2Enabled, e2Replacement, IncomeStagePolicy.AllAdventureCombatStages,
		4, false, true, .3f, true, 2, false, true, false, .5f, true, .6f, new RemainingSettings(false, true, false, 1, 2, 3, 7));
	/// <summary>
	/// IncludeFields puts public fields into the JSON as well, making it a whole-value comparison.
	/// </summary>
	static string Json(object value) => JsonSerializer.Serialize(value, new JsonSerializerOptions { IncludeFields = true });
	static byte[] Bytes(PhaseMessage message) { var writer = new NetworkWriter(); message.Serialize(writer); return writer.ToArray(); }
	internal static PhaseMessage Decode(byte[] bytes) { var message = new PhaseMessage(); message.Deserialize(new NetworkReader(bytes)); return message; }

	/// <summary>
	/// Row one clamps high: window 10, heresy 1, ambry 10, healing 1, exponent 0.99, and the
	/// out-of-range policy 99 becomes VerifiedOrdinaryStages. Row two clamps low, and row three
	/// shows the NaN fallbacks.
	/// </summary>
	[Theory]
	[InlineData(12f, 99, 10f, 1f, 10f, 1f, .99f, IncomeStagePolicy.VerifiedOrdinaryStages)]
	[InlineData(-1f, 1, 0f, 0f, 1f, .101f, .1f, IncomeStagePolicy.AllAdventureCombatStages)]
	[InlineData(float.NaN, 0, 3f, .85f, 1.5f, .2f, .75f, IncomeStagePolicy.VerifiedOrdinaryStages)]
	public void NumbersAreClampedOrFallBack(float value, byte stages, float window, float heresy, float ambry, float healing, float exponent, IncomeStagePolicy policy)
	{
		var s = new PhaseSettings(false, false, false, true, false, (IncomeStagePolicy)stages, value, heresyProbability: value, ambryMultiplier: value, healingRate: value, enemyGoldExponent: value);
		Assert.Equal((window, heresy, ambry, healing, exponent, policy), (s.ScanWindow, s.HeresyProbability, s.AmbryMultiplier, s.HealingRate, s.EnemyGoldExponent, s.IncomeStages));
	}

	/// <summary>
	/// Each expected string lists the fifteen flags in the order concatenated below. With every
	/// hook ready, on false leaves only E2Enabled set, and e2Enabled false also clears
	/// E2Replacement. E2Enabled never depends on a hook.
	/// </summary>
	[Theory]
	[InlineData(-1, "000100000000000", false, true)]
	[InlineData(-1, "111001111111111", true, false)]
	[InlineData(11, "000100000000000", true, false)]
	[InlineData(0, "110100000000000")]
	[InlineData(1, "001100000000000")]
	[InlineData(2, "000110000000000")]
	[InlineData(3, "000101100000000")]
	[InlineData(4, "000100010000000")]
	[InlineData(5, "000100001000000")]
	[InlineData(6, "000100000100000")]
	[InlineData(7, "000100000010000")]
	[InlineData(8, "000100000001000")]
	[InlineData(9, "000100000000001")]
	[InlineData(10, "000100000000110")]
	public void FeatureNeedsConfigAndItsHooks(int ready, string expected, bool on = true, bool e2Enabled = true)
	{
		// SaveOnConfigSet is off, so setting values writes nothing to disk.
		var config = new Configuration(new ConfigFile("unsaved.cfg", false) { SaveOnConfigSet = false });
		foreach (var id in Configuration.FeatureIds) config.Feature(id).Value = on;
		config.Eclipse2Enabled.Value = e2Enabled;
		config.Eclipse1.Value = config.Eclipse2.Value = config.Eclipse5.Value = config.Eclipse6.Value = on ? ReplacementRule.Replacement : ReplacementRule.Vanilla;
		config.Eclipse8.Value = on ? AdjustmentRule.Adjusted : AdjustmentRule.Vanilla;
		// A ready of −1 marks every hook ready; 11 matches no index, so no hook is ready. Hook 0
		// gates income and scanner, 3 bazaar and heresy, and 10 ship boarding and moon portal.
		var r = Enumerable.Range(0, 11).Select(i => ready < 0 || i == ready).ToArray();
		var s = PhaseSettings.From(config.Snapshot(), r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7], r[8], r[9], r[10]);
		Assert.Equal(expected, string.Concat(new[] { s.Income, s.Scanner, s.StageWide, s.E2Enabled, s.E2Replacement, s.BazaarRefresh, s.Heresy, s.Ambry,
			s.OpeningChampion, s.AbilityCurseExemption, s.HealingOverTime, s.EnemyGoldGrowth, s.ShipBoarding, s.MoonPortal, s.SimulacrumFog }.Select(b => b ? '1' : '0')));
	}

	[Fact]
	public void WithVanillaE2ChangesOnlyE2()
	{
		// Only E2Enabled becomes true and E2Replacement false; every other field is kept, and
		// Remaining is the same instance.
		var settings = Distinct(false, true); var vanilla = settings.WithVanillaE2();
		Assert.Equal(Json(Distinct(true, false)), Json(vanilla)); Assert.Same(settings.Remaining, vanilla.Remaining);
	}

	[Fact]
	public void ReadFollowsWriteOrderAndCopyKeepsEveryField()
	{
		var message = new PhaseMessage { Version = PhaseMessage.Protocol, RunId = 1, Seed = 2, StageId = 3, TeleporterId = 4, StageWideActive = true, Settings = Distinct(false, true),
			MoonControllerId = 5, MoonBoardingActive = true, MoonAboard = 6, MoonLiving = 7, MoonPending = 8, BazaarRefresherId = 9, BazaarUsedUserIds = [10, 11] };
		// The JSON is taken before the array is changed. Decoded and copied messages must match
		// it, so Copy must clone BazaarUsedUserIds while sharing Settings.
		var json = Json(message); var copy = message.Copy(); var decoded = Decode(Bytes(message)); message.BazaarUsedUserIds[0] = 0;
		Assert.Equal(json, Json(decoded)); Assert.Equal(json, Json(copy)); Assert.Same(message.Settings, copy.Settings);
	}

	[Theory]
	[InlineData(-1, false)]
	[InlineData(256, true)]
	[InlineData(257, false)]
	public void BazaarUserCountMustBeWithin0To256(int count, bool accepted)
	{
		// The bazaar user count is the last four bytes of an empty message. Overwriting them and
		// appending count × 4 zero bytes shows that 256 decodes, while −1 and 257 throw.
		var bytes = Bytes(new PhaseMessage { Version = PhaseMessage.Protocol });
		BitConverter.GetBytes(count).CopyTo(bytes, bytes.Length - 4);
		bytes = bytes.Concat(new byte[Math.Max(0, count) * 4]).ToArray();
		if (accepted) Assert.Equal(count, Decode(bytes).BazaarUsedUserIds.Length);
		else Assert.Throws<InvalidOperationException>(() => Decode(bytes));
	}

	[Fact]
	public void RunAndStageMatchNeedNonzeroEqualIds()
	{
		// Zero run id and seed never match, even against zero arguments.
		Assert.False(new PhaseMessage { Version = PhaseMessage.Protocol }.MatchesRun(0, 0));
		var message = new PhaseMessage { StageId = 3, TeleporterId = 4, StageWideActive = true };
		Assert.True(message.MatchesStage(3, 4)); Assert.False(message.MatchesStage(2, 4)); Assert.False(message.MatchesStage(3, 5));
		// A stage match also requires StageWideActive and nonzero stage and teleporter ids.
		Assert.False(new PhaseMessage { StageId = 3, TeleporterId = 4 }.MatchesStage(3, 4));
		Assert.False(new PhaseMessage { TeleporterId = 4, StageWideActive = true }.MatchesStage(0, 4));
		Assert.False(new PhaseMessage { StageId = 3, StageWideActive = true }.MatchesStage(3, 0));
	}
}
