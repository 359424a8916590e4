/*
 * Drives the stage-wide teleporter and Eclipse 2 handling through the test host, then checks the
 * credit lease and lock cleanup helpers directly. Teleporter builds a spawned teleporter with the
 * components these features touch, and Event adds players and a boss and starts charging. Waves
 * reads CombatDirector's private money waves by reflection, so tests can inspect them or null them
 * to force a failure.
 */
using System.Linq;
using System.Reflection;
using R2API.Networking;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace DalsaNia.Tests;

public class TeleporterFeatureTests
{
	internal static readonly FieldInfo Waves = typeof(CombatDirector).GetField("moneyWaves", BindingFlags.NonPublic | BindingFlags.Instance);
	const string Radius = "<mspace=0.5em>(2)</mspace> Teleporter radius cut by 50%";

	/// <summary>A teleporter with zone, ring, boss group and locker; the boss director is also the companion one.</summary>
	internal static TeleporterInteraction Teleporter()
	{
		// The zone's Renderer serves as the radius indicator that the feature hides and shows
		// again.
		var go = new GameObject("Teleporter"); go.AddComponent<HoldoutZoneController>().radiusIndicator = go.AddComponent<Renderer>();
		go.AddComponent<BossGroup>(); go.AddComponent<OutsideInteractableLocker>();
		var tp = go.AddComponent<TeleporterInteraction>(); NetworkServer.Spawn(go);
		// Both directors are disabled so they spend nothing unless a test enables them.
		tp.bossDirector = tp.companionBoss = go.AddComponent<CombatDirector>(); tp.bonusDirector = go.AddComponent<CombatDirector>();
		tp.bossDirector.enabled = tp.bonusDirector.enabled = false;
		return tp;
	}

	/// <summary>Two players, one far outside the zone; the teleporter starts charging with a living boss.</summary>
	static (TeleporterInteraction, CharacterBody far, CharacterBody boss) Event()
	{
		Host.AddPlayer(); var far = Host.AddPlayer(new Vector3(500, 0, 0));
		// 100 credits gives a plain baseline, so a 1.2 multiplier reads as 120.
		var tp = Teleporter(); tp.bossDirector.monsterCredit = 100;
		var boss = Host.AddMonster(); tp.bossGroup.members.Add(boss.master);
		tp.OnInteractionBegin(null); return (tp, far, boss);
	}

	[Fact]
	public void F03BeatenBossChargesFromAnywhereAndLiftsLocks()
	{
		var plugin = Host.Start(); Host.StartRun<Run>();
		// The chest sits 300 units out, beyond the zone, so the outside locker locks it during the
		// event.
		var chest = new GameObject("Chest", typeof(SpecialObjectAttributes)).AddComponent<PurchaseInteraction>(); chest.transform.position = new Vector3(300, 0, 0);
		var (tp, far, boss) = Event(); var zone = tp.holdoutZoneController; Host.Seconds(1);
		var marker = chest.GetComponent<SpecialObjectAttributes>(); var lockObject = chest.lockGameObject;
		Assert.True(lockObject && marker.locked);
		// With the boss alive, one second adds 1/180; after the kill the next second adds 1/90,
		// twice that rate.
		Assert.Equal(1f / 180f, zone.charge, 4);
		Host.Kill(boss, null); Host.Seconds(1);
		Assert.Equal(1f / 180f + 1f / 90f, zone.charge, 3);
		Assert.False(chest.lockGameObject || lockObject || marker.locked || tp.outsideInteractableLocker.enabled || zone.radiusIndicator.enabled);
		Assert.EndsWith("prevents stage-wide teleporter charging.</b></color>", Language.GetString(RoR2Content.Items.FocusConvergence.descriptionToken));
		// Once server activity is off, the range check must rely on the delivered client state,
		// and the far player still counts as in range.
		Host.DeliverToClient(); NetworkServer.active = false;
		try { Assert.True(tp.IsInChargingRange(far)); } finally { NetworkServer.active = true; }
		// Full charge ends the event, which brings the indicator back while the locker stays off.
		zone.charge = 1; Host.Step(2);
		Assert.True(tp.isCharged && zone.radiusIndicator.enabled && !tp.outsideInteractableLocker.enabled);
		Host.Stop(plugin);
	}

	[Theory]
	[InlineData("", false, 60f, 1.2f, "Teleporter credits increased +20%; removes stage-wide charging.", false)]
	[InlineData("E2Enabled = false", false, 60f, 1f, "E2 disabled (DalsaNia)", true)]
	[InlineData("E2Enabled = false", true, 60f, 1f, "E2 disabled (DalsaNia)", false)]
	[InlineData("E2 = Vanilla", false, 30f, 1f, Radius, false)]
	public void E2SetsRadiusCreditsTextAndStageWide(string line, bool convergence, float radius, float credits, string text, bool wide)
	{
		var plugin = Host.Start("[Eclipse]\n" + line + "\n");
		Language.currentLanguage.strings["ECLIPSE_3_DESCRIPTION"] = Radius + "\n<mspace=0.5em>(3)</mspace> Ally healing";
		Host.StartRun<EclipseRun>(difficulty: DifficultyIndex.Eclipse3);
		var (tp, far, boss) = Event();
		if (convergence) far.master.inventory.GiveItemPermanent(RoR2Content.Items.FocusConvergence);
		// With E2 replacement active, credits scale from 100 to 120; the other rows keep 100.
		Assert.Equal(100 * credits, tp.bossDirector.monsterCredit, 3);
		Host.Step(1); Host.Kill(boss, null); Host.Step(2);
		Assert.Equal(radius, tp.holdoutZoneController.currentRadius);
		Assert.Equal(wide, tp.IsInChargingRange(far));
		// Unless E2 is vanilla, the Eclipse 3 text's (2) line is replaced by the highlighted E2
		// text.
		Assert.StartsWith(text == Radius ? Radius : "<mspace=0.5em>(2)</mspace> " + EclipseDescriptionText.Highlight(text), Language.GetString("ECLIPSE_3_DESCRIPTION"));
		tp.holdoutZoneController.charge = 1; Host.Step(1);
		// After charging completes, the boss director's multiplier is back at 1.
		Assert.True(tp.isCharged); Assert.Equal(1f, tp.bossDirector.creditMultiplier, 5);
		Host.Stop(plugin);
	}

	[Fact]
	public void E2LeaseFailureFallsBackToVanillaAndDowngradesTheRun()
	{
		var plugin = Host.Start(); Language.currentLanguage.strings["ECLIPSE_2_DESCRIPTION"] = Radius;
		Host.StartRun<EclipseRun>(difficulty: DifficultyIndex.Eclipse2);
		// With the bonus director's waves nulled, the lease cannot apply, so the plugin logs once
		// and runs the event as vanilla.
		Host.AddPlayer(); var tp = Teleporter(); Waves.SetValue(tp.bonusDirector, null);
		tp.OnInteractionBegin(null); tp.bonusDirector.enabled = false; Host.Step(1);
		Assert.Single(Host.Log("E2 unavailable until plugin reload"));
		Assert.Equal((1f, 30f, Radius), (tp.bossDirector.creditMultiplier, tp.holdoutZoneController.currentRadius, Language.GetString("ECLIPSE_2_DESCRIPTION")));
		// The last broadcast shows E2 replacement is off for the rest of the run.
		var sent = new PhaseMessage(); sent.Deserialize(new NetworkReader(NetworkingAPI.Outbox.Last().Bytes));
		Assert.False(sent.Settings.E2Replacement);
		Host.Stop(plugin);
	}
}

public class TeleporterRuleTests
{
	/// <summary>
	/// Allowed only with the feature on and no convergence item, and not when both eclipse2 and e2
	/// hold.
	/// </summary>
	[Theory]
	[InlineData(true, false, true, false, true)]
	[InlineData(false, false, false, false, false)]
	[InlineData(true, true, true, false, false)]
	[InlineData(true, false, false, true, false)]
	public void StageWideAllowed(bool feature, bool eclipse2, bool e2, bool convergence, bool expected) =>
		Assert.Equal(expected, GameplayRules.StageWideAllowed(feature, eclipse2, e2, convergence));

	[Fact]
	public void CreditLeaseScalesEnabledDirectorsOnceAndRestores()
	{
		// Only the boss director is enabled, so the bonus director must stay untouched.
		EngineLoop.Reset(); var tp = TeleporterFeatureTests.Teleporter(); var boss = tp.bossDirector; boss.enabled = true; boss.monsterCredit = 10;
		var wave = ((DirectorMoneyWave[])TeleporterFeatureTests.Waves.GetValue(boss))[0]; wave.accumulatedAward = .5f;
		var lease = new EventCreditLease(tp);
		// Credit 10 becomes 12, both multipliers become 1.2 and the accumulated 0.5 becomes 0.6,
		// while the disabled bonus director stays at 1.
		Assert.Equal((12f, 1.2f, 1.2f, .6f, 1f), (boss.monsterCredit, boss.creditMultiplier, wave.multiplier, wave.accumulatedAward, tp.bonusDirector.creditMultiplier));
		// The second Dispose must not restore the values again.
		lease.Dispose(); lease.Dispose();
		Assert.Equal((10f, 1f, 1f, .5f), (boss.monsterCredit, boss.creditMultiplier, wave.multiplier, wave.accumulatedAward));
	}

	[Fact]
	public void LockReleaseFreesHeldLocksAndDropsStaleEntries()
	{
		EngineLoop.Reset(); var locker = new GameObject("Locker").AddComponent<OutsideInteractableLocker>();
		T Outside<T>() where T : Component { var c = new GameObject(typeof(T).Name, typeof(SpecialObjectAttributes)).AddComponent<T>(); c.transform.position = new Vector3(100, 0, 0); return c; }
		var chest = Outside<PurchaseInteraction>(); var stale = Outside<PurchaseInteraction>(); var egg = Outside<LemurianEggController>();
		// After one step all three objects are locked; stale's lock is replaced by an unrelated
		// object, so Release must leave stale alone.
		Host.Step(1); var eggLock = egg.lockGameObject; var other = stale.lockGameObject = new GameObject("Other");
		TeleporterLockCleanup.Release(locker);
		Assert.False(chest.lockGameObject || egg.lockGameObject || eggLock || chest.GetComponent<SpecialObjectAttributes>().locked || egg.GetComponent<SpecialObjectAttributes>().locked);
		Assert.True(egg.interactable && stale.lockGameObject == other && stale.GetComponent<SpecialObjectAttributes>().locked);
	}
}
