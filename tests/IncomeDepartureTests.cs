/*
 * Tests the enemy-free income and departure scanner features end to end through Host, then their
 * pure helpers in isolation. Income tests build a run with players and a chest, advance simulated
 * seconds and read each master's money. They vary stage, config, items, teleporter and exit state
 * to show which gates block payment. Departure tests register a scanner prefab, begin exits and
 * watch when the run's next scene is set. The remaining classes pin down IncomeClock timing, the
 * IncomeStageGate and DepartureGate state, and the GameplayRules cap and scene lists.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace DalsaNia.Tests;

public class IncomeFeatureTests
{
	/// <summary>
	/// Config fragments passed to Host.Start; NoScanner is also used by the departure tests.
	/// </summary>
	internal const string AllStages = "[F01 Enemy-free income]\nStagePolicy = AllAdventureCombatStages\n", NoScanner = "[F02 Departure scanner]\nEnabled = false\n";

	static PurchaseInteraction Loot(int cost = 25) { var chest = new GameObject("Chest").AddComponent<PurchaseInteraction>(); chest.cost = cost; return chest; }
	/// <summary>
	/// Adding ChestBehavior makes the purchasable a chest; the "free" row shows a zero-cost chest
	/// does not enable income.
	/// </summary>
	static void Chest(int cost = 25) => Loot(cost).gameObject.AddComponent<ChestBehavior>();

	[Fact]
	public void PlayerEarnsPerEnemyFreeSecondUpToCap()
	{
		var plugin = Host.Start(); var run = Host.StartRun<Run>(); Chest();
		var poor = Host.AddPlayer().master; var rich = Host.AddPlayer().master;
		// Five cleared stages make one second pay 3; the disabled run holds difficulty still.
		run.stageClearCount = 5; run.RecalculateDifficultyCoefficent(); run.enabled = false;
		// pay is one second's scaled payout and cap the scaled 400; rich starts one short of cap,
		// so after three seconds it holds exactly cap rather than cap - 1 + 3 * pay.
		uint pay = (uint)run.GetDifficultyScaledCost(1), cap = (uint)run.GetDifficultyScaledCost(400); rich.money = cap - 1;
		Host.Seconds(3.5f);
		Assert.Equal((3 * pay, cap), (poor.money, rich.money));
		// A monster makes the stage no longer enemy-free, so the next 3.5 seconds add nothing.
		Host.AddMonster(); Host.Seconds(3.5f);
		Assert.Equal(3 * pay, poor.money);
		Host.Stop(plugin);
	}

	[Theory]
	[InlineData("golemplains", null, "free", 0u)]
	[InlineData("golemplains", null, "tower", 0u)]
	[InlineData("golemplains", null, "item", 0u)]
	[InlineData("golemplains", null, "teleporter", 0u)]
	[InlineData("golemplains", NoScanner, "exit", 0u)]
	[InlineData("moon2", null, "", 0u)]
	[InlineData("moon2", AllStages, "", 3u)]
	[InlineData("goldshores", null, "beacon", 3u)]
	public void IncomeFollowsItsGates(string scene, string config, string setup, uint expected)
	{
		var plugin = Host.Start(config);
		if (setup == "tower") Host.StartRun<InfiniteTowerRun>(scene); else Host.StartRun<Run>(scene);
		var player = Host.AddPlayer();
		// On goldshores a purchasable listed as a mission beacon counts in place of a chest.
		if (setup == "beacon") new GameObject("Mission").AddComponent<GoldshoresMissionController>().beaconInstanceList.Add(Loot().gameObject);
		else Chest(setup == "free" ? 0 : 25);
		if (setup == "item") player.master.inventory.GiveItemPermanent(DLC2Content.Items.OnLevelUpFreeUnlock);
		if (setup == "teleporter")
		{
			// Starting the teleporter and then returning it to idle shows the stage stays closed
			// to income once the teleporter has started.
			var teleporter = new GameObject("Teleporter").AddComponent<TeleporterInteraction>(); teleporter.OnInteractionBegin(null);
			Host.Step(1); teleporter.mainStateMachine.SetNextState(new TeleporterInteraction.IdleState());
		}
		// The portal exit leaves SceneExitController.isRunning false, so only the committed departure stops income.
		if (setup == "exit") new GameObject("Portal").AddComponent<SceneExitControllerColossusPortal>().Begin();
		// An expected 3 means three whole seconds paid at 1 each at starting difficulty; 0 means a
		// gate held.
		Host.Seconds(3.5f);
		Assert.Equal(expected, player.master.money);
		Host.Stop(plugin);
	}

	[Fact]
	public void NewBodyOrRejoiningRestartsOnlyThatClock()
	{
		var plugin = Host.Start(); Host.StartRun<Run>(); Chest();
		var stays = Host.AddPlayer(); var respawns = Host.AddPlayer(); var leaves = Host.AddPlayer();
		Host.Seconds(.5f);
		// A new body for this master restarts only its clock, so its first half second is lost.
		var old = respawns.gameObject; respawns.master.SpawnBody(default).isPlayerControlled = true; Object.Destroy(old);
		// Disabling the last NetworkUser for one step and re-enabling it restarts that player's
		// clock the same way.
		var user = NetworkUser.readOnlyInstancesList.Last(); user.enabled = false; Host.Step(1); user.enabled = true;
		Host.Seconds(.7f);
		// Only the untouched player reaches a full second (0.5 + 0.7 s); the other two have 0.7 s
		// since their restart.
		Assert.Equal((1u, 0u, 0u), (stays.master.money, respawns.master.money, leaves.master.money));
		Host.Stop(plugin);
	}
}

public class DepartureFeatureTests
{
	/// <summary>
	/// SingleOrDefault returns null when no scanner spawned and throws if two did.
	/// </summary>
	static GameObject Scanner() => Object.FindObjectsOfType<GameObject>().SingleOrDefault(o => o.name == "ChestScanner(Clone)");
	static void Prefab() => LegacyResourcesAPI.Register("Prefabs/NetworkedObjects/ChestScanner", new GameObject("ChestScanner"));
	static T Exit<T>(string next) where T : MonoBehaviour
	{
		var exit = new GameObject("Exit").AddComponent<T>(); exit.transform.position = new Vector3(1, 2, 3);
		// Both exit types keep destinationScene as a field, so reflection sets it for any T.
		typeof(T).GetField("destinationScene").SetValue(exit, new SceneDef(next, SceneType.Stage)); return exit;
	}

	[Fact]
	public void ExitSpawnsScannerAndWaitsForRevealWindow()
	{
		var plugin = Host.Start(); var run = Host.StartRun<Run>();
		Prefab();
		// The 3 s reveal window, then the exit's own 3 s.
		Exit<SceneExitController>("next").Begin(); Host.Seconds(5.9f);
		// At 5.9 s the scanner sits at the exit's position but the departure is still held.
		Assert.Equal(new Vector3(1, 2, 3), Scanner().transform.position);
		Assert.Null(run.nextStageScene);
		Host.Seconds(.2f);
		Assert.Equal("next", run.nextStageScene.name);
		Host.Stop(plugin);
	}

	[Fact]
	public void OnlyTheCommittedExitIsHeldAndLaterBeginsAreSwallowed()
	{
		var plugin = Host.Start(); var run = Host.StartRun<Run>();
		Prefab();
		// The portal commits first; the later Begin on an ordinary exit is swallowed and never
		// sets a scene.
		Exit<SceneExitControllerColossusPortal>("portal").Begin(); Exit<SceneExitController>("swallowed").Begin();
		// Setting ExtractExp directly skips Begin, so this exit runs natively and sets its scene
		// after its own 3 s.
		Exit<SceneExitController>("running").SetState(SceneExitController.ExitState.ExtractExp);
		Host.Seconds(3.1f);
		Assert.Equal("running", run.nextStageScene.name);
		Host.Seconds(3);
		Assert.Equal("portal", run.nextStageScene.name);
		Host.Stop(plugin);
	}

	[Theory]
	[InlineData(null, "golemplains", false, false)]
	[InlineData(null, "bazaar", false, true)]
	[InlineData(null, "golemplains", true, true)]
	[InlineData(IncomeFeatureTests.NoScanner, "golemplains", false, true)]
	public void ExitsWithoutAScannerProceedAtOnce(string config, string scene, bool tower, bool prefab)
	{
		var plugin = Host.Start(config); var run = tower ? Host.StartRun<InfiniteTowerRun>() : Host.StartRun<Run>();
		if (prefab) Prefab();
		// Two stages in a row check that per-stage state resets and each exit proceeds after only
		// its own 3 s.
		for (int stage = 0; stage < 2; stage++)
		{
			Host.NewStage(scene); run.nextStageScene = null;
			Exit<SceneExitController>("next").Begin(); Host.Seconds(3.1f);
			Assert.Equal("next", run.nextStageScene.name);
		}
		Assert.Null(Scanner());
		// A missing prefab is logged once across both stages, not once per exit.
		Assert.Equal(prefab ? 0 : 1, Host.Log("F02 scanner unavailable").Length);
		Host.Stop(plugin);
	}
}

public class IncomeClockTests
{
	[Fact]
	public void FiresOncePerContinuousSecondAndDropsExcess()
	{
		var clock = new IncomeClock();
		Assert.False(clock.Step(true, .5));
		// 0.5 + 0.4999995 is just under 1 yet fires, so the comparison allows a tiny shortfall.
		Assert.True(clock.Step(true, .4999995));
		Assert.False(clock.Step(true, .7));
		Assert.True(clock.Step(true, .7));
		// After firing at 1.4 the 0.4 excess is dropped; carried over, this 0.7 would reach 1.1
		// and fire.
		Assert.False(clock.Step(true, .7));
	}

	[Theory]
	[InlineData(false, .6, false)]
	[InlineData(true, double.NaN, true)]
	[InlineData(true, -1, true)]
	public void IneligibleResetsAndBadDeltaIsIgnored(bool eligible, double delta, bool firesAfter)
	{
		// An ineligible step drops the 0.6 already counted, so 0.4 more cannot fire; a NaN or
		// negative delta leaves it, so 0.6 + 0.4 fires.
		var clock = new IncomeClock(); clock.Step(true, .6); clock.Step(eligible, delta);
		Assert.Equal(firesAfter, clock.Step(true, .4));
	}
}

public class IncomeStageGateTests
{
	[Fact]
	public void StartedTeleporterBlocksUntilReset()
	{
		var gate = new IncomeStageGate();
		// Income is allowed only when the first argument is true and the second false.
		Assert.True(gate.AllowsIncome(true, false));
		Assert.False(gate.AllowsIncome(false, false));
		Assert.False(gate.AllowsIncome(true, true));
		// A later false report does not reopen the gate after a start was seen; only Reset does.
		gate.ObserveTeleporter(true); gate.ObserveTeleporter(false);
		Assert.False(gate.AllowsIncome(true, false));
		gate.Reset();
		Assert.True(gate.AllowsIncome(true, false));
	}
}

public class GameplayRulesTests
{
	[Theory]
	[InlineData(90u, 25u, 10u)]
	[InlineData(0u, 25u, 25u)]
	[InlineData(100u, 25u, 0u)]
	[InlineData(150u, 25u, 0u)]
	public void IncomeStopsAtCap(uint money, uint payout, uint expected) { Assert.Equal(expected, GameplayRules.CappedIncome(money, 100, payout)); }

	[Theory]
	[InlineData("golemplains", true, true)]
	[InlineData("goldshores", true, true)]
	[InlineData("artifactworld02", false, true)]
	[InlineData("arena", false, true)]
	[InlineData("voidstage", false, true)]
	[InlineData("moon2", false, false)]
	[InlineData("bazaar", false, false)]
	public void ScenesForIncomeAndScanning(string scene, bool income, bool scan)
	{
		Assert.Equal(income, GameplayRules.IsIncomeScene(scene));
		Assert.Equal(scan, GameplayRules.CanScanDeparture(scene));
	}
}

public class DepartureGateTests
{
	[Fact]
	public void CommitsOnceAndCountsDown()
	{
		var gate = new DepartureGate();
		Assert.True(gate.TryCommit(3));
		Assert.False(gate.TryCommit(9));
		// The negative tick is ignored, so 3 - 1 leaves 2; ticking past zero clamps to 0.
		gate.Tick(1); gate.Tick(-5);
		Assert.Equal(2, gate.Remaining, 6);
		gate.Tick(5);
		Assert.Equal(0, gate.Remaining);
		gate.Reset();
		// After Reset a commit succeeds again, and a negative duration is clamped to 0.
		Assert.True(gate.TryCommit(-1));
		Assert.Equal(0, gate.Remaining);
	}
}
