/*
 * Checks two features through the Host harness. First, while an artifact trial is in its combat
 * state, the first money wave of each enabled combat director has its multiplier raised to 1.5,
 * and leaving that state or changing stage puts it back to 1. Second, in a Simulacrum run, fog
 * damage on players from the run's own fog controller is scaled, while monsters, other fog
 * controllers and other run types keep the native loss of 5 health per second. Each test runs
 * between Host.Start and Host.Stop, so patches from one test do not carry into the next.
 */
using System;
using System.Reflection;
using EntityStates;
using RoR2;
using UnityEngine;
using Xunit;

namespace DalsaNia.Tests;

public class AmbryFeatureTests
{
	static float Multiplier(CombatDirector director)
	{
		// moneyWaves is private, so it is read by reflection. Only element 0 is checked, which
		// means the director must already have built its waves.
		var wave = ((Array)typeof(CombatDirector).GetField("moneyWaves", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(director)).GetValue(0);
		return ((DirectorMoneyWave)wave).multiplier;
	}

	/// <summary>
	/// CombatState is a non-public nested type, so it can only be created this way; passing true
	/// allows its non-public constructor.
	/// </summary>
	static EntityState Combat() => (EntityState)Activator.CreateInstance(typeof(ArtifactTrialMissionController).GetNestedType("CombatState", BindingFlags.NonPublic), true);

	static (ArtifactTrialMissionController trial, CombatDirector monsters, CombatDirector off) Trial()
	{
		var trial = new GameObject("Trial").AddComponent<ArtifactTrialMissionController>();
		var monsters = new GameObject("Director").AddComponent<CombatDirector>();
		monsters.spawnCard = new CharacterSpawnCard { prefab = new GameObject("LemurianMaster", typeof(CharacterMaster)), directorCreditCost = 1 };
		UnityEngine.Object.MarkAsAsset(monsters.spawnCard.prefab);
		var off = new GameObject("Idle").AddComponent<CombatDirector>(); off.enabled = false;
		// The same director appears twice and a disabled one is added. The first assertion expects
		// exactly 1.5 on the enabled director and 1 on the disabled one, so a duplicate entry must
		// not raise the multiplier twice.
		trial.combatDirectors = new[] { monsters, monsters, off };
		return (trial, monsters, off);
	}

	[Fact]
	public void TrialCombatRaisesDirectorIncomeOnceAndRestoresIt()
	{
		var plugin = Host.Start();
		Host.StartRun<Run>("artifactworld01");
		new GameObject("DirectorCore").AddComponent<DirectorCore>();
		var (trial, monsters, off) = Trial();
		var combat = Combat();
		trial.missionStateMachine.SetNextState(combat);
		combat.OnEnter();
		Assert.Equal((1.5f, 1f), (Multiplier(monsters), Multiplier(off)));
		Host.Seconds(1.5f);
		// Leaving the combat state is what has to restore the multiplier.
		trial.missionStateMachine.SetNextState(null);
		Assert.Equal(1f, Multiplier(monsters), 5);
		// After 1.5 seconds of combat, the single spawn costing 1 credit must be logged exactly
		// once.
		Assert.Single(Host.Log("F06 trial measurement: 1 spawned masters"));
		// A stage change must not apply the raise again.
		Host.NewStage("golemplains");
		Assert.Equal(1f, Multiplier(monsters), 5);
		Host.Stop(plugin);
	}

	[Fact]
	public void OutsideTrialsOrWithoutDirectorsNothingChanges()
	{
		var plugin = Host.Start();
		Host.StartRun<Run>("golemplains");
		var (trial, monsters, _) = Trial();
		// golemplains is not a trial stage, so entering combat here leaves the multiplier at 1.
		trial.missionStateMachine.SetNextState(Combat());
		Assert.Equal(1f, Multiplier(monsters));
		Host.NewStage("artifactworld02");
		// This controller has no directors, so entering combat can only log that the adjustment is
		// unavailable. The test requires that line exactly once.
		var empty = new GameObject("Trial").AddComponent<ArtifactTrialMissionController>();
		empty.missionStateMachine.SetNextState(Combat());
		Assert.Single(Host.Log("F06 trial adjustment unavailable; income restored"));
		Host.Stop(plugin);
	}
}

public class FogFeatureTests
{
	static (CharacterBody player, CharacterBody monster) Fog(FogDamageController fog)
	{
		var player = Host.AddPlayer(); var monster = Host.AddMonster(); fog.bodiesInFog.Add(player); fog.bodiesInFog.Add(monster);
		return (player, monster);
	}

	[Fact]
	public void SimulacrumFogOnPlayersScalesWithWaveBlocks()
	{
		var plugin = Host.Start();
		var run = Host.StartRun<InfiniteTowerRun>("itgolemplains");
		run.fogDamageController = new GameObject("Fog").AddComponent<FogDamageController>();
		var (player, monster) = Fog(run.fogDamageController);
		var (stray, _) = Fog(new GameObject("OtherFog").AddComponent<FogDamageController>());
		Host.Seconds(1);
		// In one second the player loses 5 × .67 while the monster and the stray controller's
		// player lose the native 5. At wave index 6 the player's factor in the next assertion is
		// .804.
		Assert.Equal(100f - 5f * .67f, player.healthComponent.health, 2);
		Assert.Equal(95f, monster.healthComponent.health, 2);
		Assert.Equal(95f, stray.healthComponent.health, 2);
		run.waveIndex = 6;
		float before = player.healthComponent.health;
		Host.Seconds(1);
		Assert.Equal(before - 5f * .804f, player.healthComponent.health, 2);
		Host.Stop(plugin);
	}

	[Fact]
	public void OtherRunsKeepNativeFog()
	{
		var plugin = Host.Start();
		// A plain Run, which is not Simulacrum, so fog stays native.
		Host.StartRun<Run>();
		var fog = new GameObject("Fog").AddComponent<FogDamageController>();
		var (player, _) = Fog(fog);
		Host.Seconds(1);
		Assert.Equal(95f, player.healthComponent.health, 2);
		Host.Stop(plugin);
	}
}
