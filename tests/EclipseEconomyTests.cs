/*
 * Checks Eclipse changes at three levels. At level 5, player healing is cut by a quarter, pooled
 * and delivered over time. At level 6, gold from director-spawned enemies shrinks with run
 * difficulty. At level 8, self-damage from a survivor's own ability hurts without adding curse.
 * Unit tests cover HealingPool, HealingReleaseTicket, HealingEconomyRules and
 * HealingEconomyPatterns; the last of these locates instruction patterns in the game's own methods
 * and must throw when their surroundings change. Feature tests seed the level's description string
 * first, because the plugin rewrites it and the tests compare the result.
 */
using System;
using System.Linq;
using EntityStates;
using EntityStates.VoidSurvivor.Weapon;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace DalsaNia.Tests;

public class HealingFeatureTests
{
	/// <summary>
	/// Leaves a player at 10 health in an Eclipse run at the given level. The step lets the player
	/// body initialise before its health is set.
	/// </summary>
	static HealthComponent Wounded(out Plugin plugin, DifficultyIndex tier = DifficultyIndex.Eclipse5, string config = null)
	{
		plugin = Host.Start(config); Language.currentLanguage.strings["ECLIPSE_5_DESCRIPTION"] = "<mspace=0.5em>(5)</mspace> old";
		Host.StartRun<EclipseRun>(difficulty: tier); var body = Host.AddPlayer(); Host.Step(1);
		body.healthComponent.health = 10f; return body.healthComponent;
	}

	[Fact]
	public void PlayerHealIsPooledAndDeliveredOverTime()
	{
		var health = Wounded(out var plugin);
		var enemy = Host.AddMonster(); Host.Step(1); enemy.healthComponent.health = 10f;
		// A monster's heal of 40 stays immediate: it returns 20.
		Assert.Equal(20f, enemy.healthComponent.Heal(40f, default), 3);
		// The player's heal returns 0 because it is only pooled. 40 less a quarter is 30,
		// delivered as 20 in the first second and 10 in the second, with maximum health 100.
		Assert.Equal(0f, health.Heal(40f, default));
		Host.Seconds(1); Assert.Equal(30f, health.health, 1);
		Host.Seconds(1); Assert.Equal(40f, health.health, 1);
		Assert.Equal("<mspace=0.5em>(5)</mspace> " + EclipseDescriptionText.Highlight("Healing -25%; all healing delivered over time."), Language.GetString("ECLIPSE_5_DESCRIPTION"));
		Host.Stop(plugin);
	}

	[Theory]
	[InlineData(0, true, 40f)]
	[InlineData(2, false, 15f)]
	public void CritSurvivesReleaseAndCorpsebloomBoostsOnceAtItsSlowerRate(int corpsebloom, bool crit, float expected)
	{
		var health = Wounded(out var plugin);
		health.body.inventory.GiveItemPermanent(RoR2Content.Items.RepeatHeal, corpsebloom);
		if (crit) { health.currentEquipmentIndex = (EquipmentIndex)1; health.critHealChance = 100f; }
		health.Heal(20f, default); Host.Seconds(1);
		// Without Corpsebloom, a heal of 20 is pooled as 15. Reaching 40 in one second fits the
		// crit doubling the 15 as it is delivered. With two Corpsebloom stacks the delivery rate
		// is capped at .05, so 5 arrives: 10 + 5 = 15.
		Assert.Equal(expected, health.health, 1);
		Host.Stop(plugin);
	}

	[Theory, InlineData(0), InlineData(1), InlineData(2), InlineData(3)]
	public void PoolIsDiscardedOnDeathNewBodyHealingDisabledOrNewStage(int cause)
	{
		// DontDestroyOnLoad keeps the body alive through the stage change case.
		var health = Wounded(out var plugin); var body = health.body; UnityEngine.Object.DontDestroyOnLoad(body.gameObject);
		health.Heal(40f, default);
		if (cause == 0) health.Die(false);
		else if (cause == 1) body.master.SpawnBody(default);
		else if (cause == 2) body.AddBuff(RoR2Content.Buffs.HealingDisabled);
		else Host.NewStage("golemplains");
		// The buff is cleared before waiting. Health still at 10 then shows the pool was
		// discarded, not just paused.
		Host.Step(1); body.buffs.Clear(); Host.Seconds(1);
		Assert.Equal(10f, health.health, 3);
		Host.Stop(plugin);
	}

	[Fact]
	public void ReviveHealPassesAtOnce()
	{
		var health = Wounded(out var plugin); health.health = 0f;
		health.ReviveCharacterInvisibly();
		// A revive heal skips the pool and lands at once.
		Assert.Equal(100f, health.health, 3);
		Host.Stop(plugin);
	}

	[Theory]
	[InlineData(DifficultyIndex.Eclipse4, null, 50f)]
	[InlineData(DifficultyIndex.Eclipse5, "[Eclipse]\nE5 = Vanilla\n", 30f)]
	public void OtherTiersAndVanillaStayNative(DifficultyIndex tier, string config, float expected)
	{
		// Eclipse 4 heals natively (10 + 40 = 50). Eclipse 5 set to Vanilla gives 30.
		var health = Wounded(out var plugin, tier, config);
		health.Heal(40f, default);
		Assert.Equal(expected, health.health, 3);
		Host.Stop(plugin);
	}
}

public class EnemyEconomyFeatureTests
{
	static GameObject Asset(string name, params Type[] types) { var obj = new GameObject(name, types); UnityEngine.Object.MarkAsAsset(obj); return obj; }

	[Fact]
	public void DirectorEnemyPaysGrownGoldAndUnknownEnemyNativeWithOneWarning()
	{
		var plugin = Host.Start(); Language.currentLanguage.strings["ECLIPSE_6_DESCRIPTION"] = "<mspace=0.5em>(6)</mspace> old";
		// Ten cleared stages raise the difficulty coefficient that GrowthRatio is computed from.
		var run = Host.StartRun<EclipseRun>(difficulty: DifficultyIndex.Eclipse6); run.stageClearCount = 10;
		var player = Host.AddPlayer(); var body = Asset("Body", typeof(CharacterBody), typeof(DeathRewards)); body.GetComponent<DeathRewards>().goldReward = 100;
		var master = Asset("Master", typeof(CharacterMaster)); master.GetComponent<CharacterMaster>().bodyPrefab = body;
		new GameObject("Core").AddComponent<DirectorCore>();
		// Only enemies spawned by this director count as director enemies. Host.AddMonster enemies
		// do not.
		var director = new GameObject("Director").AddComponent<CombatDirector>(); director.spawnCard = new CharacterSpawnCard { prefab = master, directorCreditCost = 100 };
		Host.Seconds(30); director.enabled = false;
		var spawned = CharacterBody.readOnlyInstancesList.Single(b => b.teamComponent.teamIndex == TeamIndex.Monster);
		var ratio = HealingEconomyRules.GrowthRatio(run.compensatedDifficultyCoefficient, 1, .75);
		Host.Kill(spawned, player); Assert.Equal((uint)(100 * ratio), player.master.money);
		for (int i = 0; i < 2; i++) { var plain = Host.AddMonster(gold: 100); Host.Step(1); Host.Kill(plain, player); }
		// Each plain monster pays 80 from its 100 of gold. Two of them give 160, with one warning
		// in total.
		Assert.Equal((uint)(100 * ratio) + 160, player.master.money);
		Assert.Single(Host.Log("E6: an enemy has no verified native reward-setup snapshot"));
		Assert.Equal("<mspace=0.5em>(6)</mspace> " + EclipseDescriptionText.Highlight("Gold gain scales worse through runs"), Language.GetString("ECLIPSE_6_DESCRIPTION"));
		Host.Stop(plugin);
	}
}

public class AbilityCurseFeatureTests
{
	const string Strike = "CaptainAirstrikeAltProjectile";

	[Theory]
	[InlineData("TreebotBody", 0, 0)]
	[InlineData("VoidSurvivorBody", 1, 0)]
	[InlineData("TreebotBody", 1, 4)]
	[InlineData("SeekerBody", 2, 0)]
	[InlineData("CaptainBody", 3, 0)]
	[InlineData("TreebotBody", 4, 4)]
	public void AbilitySelfDamageHurtsWithoutCurse(string bodyName, int source, int curse)
	{
		var plugin = Host.Start(); Language.currentLanguage.strings["ECLIPSE_8_DESCRIPTION"] = "<mspace=0.5em>(8)</mspace> old</style>";
		Host.StartRun<EclipseRun>(difficulty: DifficultyIndex.Eclipse8);
		var body = Host.AddPlayer(); body.bodyIndex = BodyCatalog.FindBodyIndex(bodyName); Host.Step(1);
		// Sources 0 and 1 are skill states, 2 is a Sojourn vehicle ticking for six steps, and 3
		// and 4 are airstrike damage from the body itself or from a monster. Every row ends at 90
		// health. Curse is expected only when the source does not belong to the body (the Treebot
		// with CrushBase) or the attacker is someone else.
		if (source < 2) body.gameObject.AddComponent<EntityStateMachine>().SetNextState(source == 0 ? new FireFlower2() : new CrushBase());
		else if (source == 2) { var vehicle = new GameObject("Vehicle").AddComponent<SojournVehicle>(); vehicle.characterBody = body; vehicle.damagePerTick = 10f; Host.Step(6); vehicle.enabled = false; }
		else
		{
			// Registers the projectile name only once across tests.
			if (ProjectileCatalog.FindProjectileIndex(Strike) < 0) ProjectileCatalog.projectileNames.Add(Strike);
			var strike = new GameObject(Strike).AddComponent<ProjectileController>(); strike.owner = body.gameObject; strike.catalogIndex = ProjectileCatalog.FindProjectileIndex(Strike);
			body.healthComponent.TakeDamage(new DamageInfo { damage = 10f, attacker = source == 3 ? body.gameObject : Host.AddMonster().gameObject, inflictor = strike.gameObject, damageType = new DamageTypeCombo { damageSource = DamageSource.Utility } });
		}
		Assert.Equal((90f, curse), (body.healthComponent.health, body.GetBuffCount(RoR2Content.Buffs.PermanentCurse)));
		// The seeded trailing </style> must survive the rewrite.
		Assert.Equal("<mspace=0.5em>(8)</mspace> " + EclipseDescriptionText.Format(8, EclipseDescriptionText.Level8) + "</style>", Language.GetString("ECLIPSE_8_DESCRIPTION"));
		Host.Stop(plugin);
	}
}

public class HealingPoolTests
{
	[Fact]
	public void AdmitFillsHeadroomMergesTagsTrimDropsNewestTakeDrawsHead()
	{
		var pool = new HealingPool<int>();
		// Admit returns the amount it accepted. 30 fits in headroom 50. The next 40 gets only the
		// 20 left. NaN gets 0. With headroom 55, tag 1 gets 5 more, merged into its first entry.
		Assert.Equal((30d, 20d, 0d, 5d), (pool.Admit(30, 50, 1), pool.Admit(40, 50, 2), pool.Admit(double.NaN, 50, 3), pool.Admit(5, 55, 1)));
		// Trim(40) removes 15 from the newest entry, tag 2, leaving 35 for tag 1 and 5 for tag 2.
		// Take then draws from the head.
		pool.Trim(40);
		Assert.Equal((35d, 1), (pool.Take(100, out var tag), tag));
		Assert.Equal((5d, 2), (pool.Take(100, out tag), tag));
		// Trim with NaN empties the pool.
		pool.Admit(5, 10, 1); pool.Trim(double.NaN);
		Assert.Equal((0, 0d), (pool.Count, pool.Total));
	}
}

public class HealingReleaseTicketTests
{
	[Fact]
	public void PaysOnceForTheArmedTargetAndRefusesReArming()
	{
		var ticket = new HealingReleaseTicket<object>(); object target = new object();
		// Arming for true pays 2 and arming for false pays 1. Arming again while still armed
		// throws.
		ticket.Arm(target, true);
		Assert.Throws<InvalidOperationException>(() => ticket.Arm(new object(), false));
		// Only the armed target is paid, and only once. After that the ticket can be armed again.
		Assert.Equal((0, 2, 0), (ticket.Consume(new object()), ticket.Consume(target), ticket.Consume(target)));
		ticket.Arm(target, false); Assert.Equal(1, ticket.Consume(target));
	}
}

public class HealingEconomyRulesTests
{
	[Theory]
	[InlineData(.05f, .101f, 0f, .1f)]
	[InlineData(2f, 1f, 1f, .99f)]
	[InlineData(float.NaN, .2f, float.NaN, .75f)]
	public void SettingsClampOrFallBack(float rate, float rateWanted, float exponent, float exponentWanted) =>
		Assert.Equal((rateWanted, exponentWanted), (HealingEconomyRules.HealingRate(rate), HealingEconomyRules.GrowthExponent(exponent)));

	[Theory]
	[InlineData(.2, 0, .2)]
	[InlineData(.2, 2, .05)]
	[InlineData(.04, 1, .04)]
	public void DeliveryRateIsCappedByCorpsebloom(double selected, int stacks, double wanted) => Assert.Equal(wanted, HealingEconomyRules.DeliveryRate(selected, stacks), 9);

	[Theory]
	[InlineData(101u, .5, 50u)]
	[InlineData(3u, .25, 1u)]
	[InlineData(0u, .5, 0u)]
	public void EnemyGoldFloorsButNeverReachesZero(uint normal, double ratio, uint wanted) => Assert.Equal(wanted, HealingEconomyRules.EnemyGold(normal, ratio));

	[Theory, InlineData(0d), InlineData(1.5)]
	public void EnemyGoldRejectsRatiosOutsideZeroToOne(double ratio) => Assert.Throws<ArgumentOutOfRangeException>(() => HealingEconomyRules.EnemyGold(10, ratio));

	[Theory]
	[InlineData(4, 1, .5, .5)]
	[InlineData(.9999999, 1, .5, 1)]
	[InlineData(.9, 1, .5, double.NaN)]
	public void GrowthRatioShrinksWithDifficulty(double coefficient, double baseline, double exponent, double wanted) =>
		Assert.Equal(wanted, HealingEconomyRules.GrowthRatio(coefficient, baseline, exponent), 9);
}

public class HealingEconomyPatternsTests
{
	[Theory]
	[InlineData("HealthComponent", "TakeDamageProcess", "get_fullCombinedHealth")]
	[InlineData("DeathRewards", "OnKilledServer", "conv.u4")]
	[InlineData("HealthComponent", "Heal", "ldc.i4.7")]
	[InlineData("HealthComponent", "Heal", "stloc.0")]
	[InlineData("HealthComponent", "Heal", "HasBuff")]
	[InlineData("HealthComponent", "Heal", "stloc.2")]
	public void ChangedContextAroundTheMatchThrows(string type, string name, string removed)
	{
		// Reads the game's own assembly with Cecil and copies the instructions of the named
		// method.
		var code = ModuleDefinition.ReadModule(typeof(Run).Assembly.Location).GetType("RoR2." + type).Methods.Single(m => m.Name == name).Body.Instructions.ToArray();
		// The first instruction matching by opcode name or by member name is blanked to a nop.
		// Each row names one piece of context that the matcher must require.
		var gone = code.First(i => i.OpCode.Name == removed || (i.Operand as MemberReference)?.Name == removed); gone.OpCode = OpCodes.Nop; gone.Operand = null;
		// Heal goes to HealLayout, OnKilledServer to EconomyFactor, and TakeDamageProcess to
		// CurseCoefficient.
		Assert.Throws<InvalidOperationException>(() => name == "Heal" ? HealingEconomyPatterns.HealLayout(code).Item1 : name == "OnKilledServer" ? HealingEconomyPatterns.EconomyFactor(code) : HealingEconomyPatterns.CurseCoefficient(code));
	}
}
