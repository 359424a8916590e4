/*
 * Tests the Eclipse 1 opening champion. In an Eclipse run each stage places one elite
 * Champions-tier monster at a director node and keeps the player's full starting health. The
 * champion pays a fifth of its gold reward. Card and Director build the prefabs and director
 * objects the feature reads, and LateBodyCard lets a spawn lose its body. The theories show which
 * configs, cards, stages and stop conditions yield no champion, each with its logged reason.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace DalsaNia.Tests;

public class OpeningChampionTests
{
	/// <summary>A spawn card whose first spawns lose the body before setup, as a body that is not up yet.</summary>
	class LateBodyCard : CharacterSpawnCard
	{
		/// <summary>
		/// How many upcoming spawns still lose their body; the post-decrement means late = 1
		/// affects only the first spawn.
		/// </summary>
		public int late;
		public override SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest request)
		{ var result = base.DoSpawn(position, rotation, request); if (late-- > 0) Object.DestroyImmediate(result.spawnedInstance.GetComponent<CharacterMaster>().GetBodyObject()); return result; }
	}

	/// <summary>A Champions card: a master prefab whose body prefab has death rewards when told.</summary>
	static DirectorCard Card(bool rewards = true, SpawnCard.EliteRules rules = 0, bool available = true, int late = 0)
	{
		var body = new GameObject("GolemBody", typeof(CharacterBody)); if (rewards) body.AddComponent<DeathRewards>(); Object.MarkAsAsset(body);
		var master = new GameObject("GolemMaster", typeof(CharacterMaster)); master.GetComponent<CharacterMaster>().bodyPrefab = body; Object.MarkAsAsset(master);
		// Death rewards, elite rules and availability are the eligibility inputs the theory
		// varies.
		return new DirectorCard { available = available, spawnCard = new LateBodyCard { name = "Golem", prefab = master, directorCreditCost = 600, eliteRules = rules, late = late } };
	}

	/// <summary>The stage's director objects: a ground graph, the Champions category, a node 50 units out and a monster director.</summary>
	static DirectorCore Director(DirectorCard card)
	{
		var scene = new GameObject("Director", typeof(SceneInfo), typeof(ClassicStageInfo), typeof(DirectorCore), typeof(CombatDirector));
		scene.GetComponent<SceneInfo>().graphs[GraphType.Ground] = new NodeGraph();
		scene.GetComponent<ClassicStageInfo>().monsterCategories = new DirectorCardCategorySelection { categories = new[] {
			new DirectorCardCategorySelection.Category { name = "Champions", selectionWeight = 1, cards = new[] { card } } } };
		scene.GetComponent<CombatDirector>().goldRewardCoefficient = 2;
		// This only node, 50 units out on x, is where the champion must appear.
		var core = scene.GetComponent<DirectorCore>(); core.nodes.Add(new Vector3(50, 0, 0)); return core;
	}

	/// <summary>
	/// Living non-player bodies; the champion is the only monster these tests create.
	/// </summary>
	static CharacterBody[] Champions() => CharacterBody.readOnlyInstancesList.Where(body => !body.isPlayerControlled && body.healthComponent.alive).ToArray();

	[Fact]
	public void EliteChampionOpensEachStageAndPaysOneFifth()
	{
		var plugin = Host.Start();
		Language.currentLanguage.strings["ECLIPSE_1_DESCRIPTION"] = "<mspace=0.5em>(1)</mspace> Starting health -50%";
		var run = Host.StartRun<EclipseRun>(difficulty: DifficultyIndex.Eclipse1); run.runStopwatch = 1800;
		var player = Host.AddPlayer(); Director(Card()); Host.Seconds(2);
		var champion = Assert.Single(Champions());
		Assert.Equal(new Vector3(50, 0, 0), champion.corePosition);
		// The player keeps 100 instead of the native halved start; the champion has 400.
		Assert.Equal((100f, 400f), (player.healthComponent.health, champion.healthComponent.health));
		Assert.Equal(RoR2Content.Elites.Fire.eliteEquipmentDef.equipmentIndex, champion.inventory.currentEquipmentIndex);
		Assert.Equal(10, champion.inventory.GetItemCountEffective(RoR2Content.Items.BoostDamage));
		Assert.Equal(7253u, champion.GetComponent<DeathRewards>().goldReward);
		Host.Kill(champion, player); Host.Seconds(5);
		// The killer gets one fifth by integer division: 7253 / 5 = 1450.
		Assert.Equal(7253u / 5, player.master.money);
		Assert.Empty(Champions());
		Assert.Contains("(1)</mspace> <color=#C586FF><b>Stages start with a boss enemy costing no credits that yields little gold.", Language.GetString("ECLIPSE_1_DESCRIPTION"));
		Host.NewStage("blackbeach"); Host.AddPlayer(); Director(Card()); Host.Seconds(2);
		Assert.Single(Champions());
		Host.Stop(plugin);
	}

	[Theory]
	[InlineData("[Eclipse]\nE1 = Vanilla", true)]
	[InlineData(null, false)]
	public void VanillaOrOutsideEclipseKeepsHalfHealthAndNoChampion(string config, bool eclipse)
	{
		var plugin = Host.Start(config);
		// Eclipse1 difficulty on a plain Run is not an Eclipse run; both rows keep half health and
		// spawn nothing.
		if (eclipse) Host.StartRun<EclipseRun>(difficulty: DifficultyIndex.Eclipse1); else Host.StartRun<Run>(difficulty: DifficultyIndex.Eclipse1);
		var player = Host.AddPlayer(); Director(Card()); Host.Seconds(2);
		Assert.Equal(50f, player.healthComponent.health);
		Assert.Empty(Champions());
		Host.Stop(plugin);
	}

	[Theory]
	[InlineData("golemplains", false, SpawnCard.EliteRules.Default, true)]
	[InlineData("golemplains", true, SpawnCard.EliteRules.ArtifactOnly, true)]
	[InlineData("golemplains", true, SpawnCard.EliteRules.Default, false)]
	[InlineData("goldshores", true, SpawnCard.EliteRules.Default, true)]
	public void IneligibleCardOrStageSpawnsNothing(string scene, bool rewards, SpawnCard.EliteRules rules, bool available)
	{
		var plugin = Host.Start();
		Host.StartRun<EclipseRun>(scene, DifficultyIndex.Eclipse1);
		Host.AddPlayer(); Director(Card(rewards, rules, available)); Host.Seconds(2);
		Assert.Empty(Champions());
		// Only golemplains logs the missing card; goldshores is skipped without that message.
		Assert.Equal(scene == "golemplains", Host.Log("no eligible Champions-tier card").Length == 1);
		Host.Stop(plugin);
	}

	[Fact]
	public void PlacementKeepsAwayFromPlayersAndCountsFromTheEntry()
	{
		var plugin = Host.Start();
		Host.StartRun<EclipseRun>(difficulty: DifficultyIndex.Eclipse1);
		// The second player stands 20 units from the node, which blocks placement.
		var first = Host.AddPlayer(); var second = Host.AddPlayer(new Vector3(70, 0, 0)); Director(Card()); Host.Seconds(1);
		Assert.Empty(Champions());
		// Moving both players far away lets the champion appear at the node within the next
		// second.
		first.transform.position = second.transform.position = new Vector3(-100, 0, 0); Host.Seconds(1);
		Assert.Equal(new Vector3(50, 0, 0), Assert.Single(Champions()).corePosition);
		Host.Stop(plugin);
	}

	[Theory]
	[InlineData("timeout", "stage departure/game over or 30-second")]
	[InlineData("game over", "stage departure/game over or 30-second")]
	[InlineData("setup", "spawn unavailable")]
	public void AStoppedAttemptSpawnsNoLateChampion(string stop, string reason)
	{
		var plugin = Host.Start();
		// Game over flagged before the stage starts stops the attempt.
		var run = Host.StartRun<EclipseRun>(difficulty: DifficultyIndex.Eclipse1); run.isGameOverServer = stop == "game over";
		// late = 1 makes the first spawn lose its body, reported as spawn unavailable; no champion
		// follows.
		Host.AddPlayer(); var core = Director(Card(late: stop == "setup" ? 1 : 0));
		// With no nodes for 31 s the 30-second attempt lapses; restoring the node afterwards must
		// not bring a late spawn.
		if (stop == "timeout") { core.nodes.Clear(); Host.Seconds(31); core.nodes.Add(new Vector3(50, 0, 0)); }
		Host.Seconds(2);
		// No monster master may remain, not even one left without a body.
		Assert.DoesNotContain(Object.FindObjectsOfType<CharacterMaster>(), master => master.teamIndex == TeamIndex.Monster);
		Assert.Single(Host.Log("E1 opening champion skipped: " + reason));
		Host.Stop(plugin);
	}
}

public class RollEliteTests
{
	[Fact]
	public void ZeroRollAtRunStartIsNoElite() { Assert.Equal(OpeningElite.None, SpawningRules.RollElite(0, 1, 0, 0)); }
}
