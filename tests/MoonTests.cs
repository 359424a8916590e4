/*
 * Builds a minimal moon2 escape scene by hand and checks the ship feature. The holdout zone's
 * native charging and indicators give way to a boarding count in the objective panel, and the run
 * ends only after every living player stays in the bay. The frog can spawn a free Deep Void portal
 * whose exit locks the ship out. Moon stores the built objects in static fields that the tests and
 * helpers read, so it must run first in each test. The MoonTransitionGate tests pin the rule that
 * ship and portal exclude each other.
 */
using System.Linq;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace DalsaNia.Tests;

public class MoonFeatureTests
{
	/// <summary>
	/// Each Moon call overwrites these.
	/// </summary>
	static EscapeSequenceController escape; static Transform bay, states; static HoldoutZoneController zone; static PurchaseInteraction frog;
	/// <summary>
	/// Points in the bay's local space, so they follow the root's 50-unit offset and 180° turn; In
	/// lies at local z -3, Out at +3.
	/// </summary>
	static Vector3 In => bay.TransformPoint(new Vector3(0, 5, -3));
	static Vector3 Out => bay.TransformPoint(new Vector3(0, 5, 3));

	static Transform Node(Transform t, string path)
	{
		// Finds or creates each path segment, parenting new ones with local placement; repeat
		// calls return the same objects, which Shown relies on.
		foreach (var part in path.Split('/')) { var next = t.Find(part); if (!next) { next = new GameObject(part).transform; next.SetParent(t, false); } t = next; }
		return t;
	}

	/// <summary>A run on moon2 as the escape scene is inspected, with the frog unless frogCard is null; the escape not begun yet.</summary>
	static Run Moon(string frogCard = "iscDeepVoidPortal", string destination = "voidraid", bool expansion = true, bool eclipse = false)
	{
		Run run = eclipse ? Host.StartRun<EclipseRun>(difficulty: DifficultyIndex.Eclipse1) : Host.StartRun<Run>();
		Host.LoadScene("moon2");
		escape = new GameObject("EscapeSequenceController").AddComponent<EscapeSequenceController>(); NetworkServer.Spawn(escape.gameObject);
		var root = new GameObject("Moon2DropshipZone").transform; root.position = new Vector3(50, 0, 0); root.rotation = Quaternion.Euler(0, 180, 0);
		bay = Node(root, MoonFeature.BayPath);
		foreach (var (path, mesh, at) in new[] { ("Collision, Base", "DropshipCollisionBase", new Vector3(0, 8.62f, -.96f)), ("Tail/Collision, Tail", "DropshipCollisionTail", new Vector3(.09f, 3.11f, -1.17f)) })
		{ var node = Node(bay, path); node.localPosition = at; node.gameObject.AddComponent<MeshCollider>().sharedMesh = new Mesh { name = mesh }; }
		zone = Node(root, MoonFeature.ZonePath).gameObject.AddComponent<HoldoutZoneController>(); zone.baseChargeDuration = 60; zone.baseRadius = 40;
		zone.radiusIndicator = Node(zone.transform, "Ring").gameObject.AddComponent<Renderer>();
		states = Node(root, "States"); Node(states, "Holdout/RescueshipChargingIndicator");
		Node(states, "WaitForPlayers/ServerLogic/AllPlayersTrigger").gameObject.AddComponent<MultiBodyTrigger>();
		if (frogCard != null)
		{
			var portal = new GameObject("DeepVoidPortal"); portal.AddComponent<SceneExitController>().destinationScene = new SceneDef(destination, SceneType.Intermission);
			// The portal's destination joins the pickable stages, and its object is marked as an
			// asset.
			run.pickableStages.Add(portal.GetComponent<SceneExitController>().destinationScene); Object.MarkAsAsset(portal);
			var frogObject = new GameObject("FrogInteractable"); frogObject.AddComponent<FrogController>();
			frog = frogObject.AddComponent<PurchaseInteraction>(); frog.costType = CostTypeIndex.LunarCoin; frog.cost = 1;
			var spawner = frogObject.AddComponent<PortalSpawner>(); spawner.portalSpawnCard = new InteractableSpawnCard { name = frogCard, prefab = portal };
			// The expansion is enabled only when expansion is true, which one native-frog row
			// turns off.
			spawner.requiredExpansion = new ExpansionDef(); if (expansion) run.enabledExpansions.Add(spawner.requiredExpansion);
		}
		NetworkServer.Spawn(new GameObject("Stage").AddComponent<Stage>().gameObject); Host.Step(1);
		return run;
	}

	/// <summary>
	/// Single fails unless the panel shows exactly one objective.
	/// </summary>
	static string Row(CharacterMaster master) => ObjectivePanelController.GetObjectiveStrings(master).Single();
	static string Boarding(string counts) => EclipseDescriptionText.Highlight("Enter the escape ship's hangar: " + counts);
	static GameObject Shown(string path) => Node(states, path).gameObject;

	[Fact]
	public void ShipCompletesOnceEveryLivingPlayerStaysInTheBay()
	{
		var plugin = Host.Start(); var run = Moon(frogCard: null);
		var a = Host.AddPlayer(Out); var b = Host.AddPlayer(Out);
		escape.BeginEscapeSequence(); Host.Seconds(1);
		Assert.Equal(0f, zone.charge);
		Assert.Equal(Boarding("0/2 living players inside"), Row(a.master));
		Assert.False(zone.radiusIndicator.gameObject.activeSelf || Shown("Holdout/RescueshipChargingIndicator").activeSelf || Shown("WaitForPlayers/ServerLogic/AllPlayersTrigger").GetComponent<MultiBodyTrigger>().enabled);
		// Completing the native escape sequence alone does not end the run, as the later check
		// shows.
		escape.CompleteEscapeSequence();
		a.transform.position = In; Host.Step(1); Host.DeliverToClient();
		a.transform.position = Out; Host.Step(1); NetworkServer.active = false;
		// With the server flag off the row is read as the client sees it: still 1/2 from the last
		// delivery, though the server now counts 0.
		try { Assert.Equal(Boarding("1/2 living players inside"), Row(a.master)); } finally { NetworkServer.active = true; }
		// Completion needs between 0.4 and 0.6 s of both players inside.
		a.transform.position = b.transform.position = In; Host.Seconds(.4f);
		Assert.False(run.isGameOverServer);
		Host.Seconds(.2f);
		Assert.True(run.isGameOverServer && escape.completed);
		new GameObject("Exit").AddComponent<SceneExitController>().Begin();
		// Once the ship has won, a new exit's Begin does not start it.
		Assert.False(SceneExitController.isRunning);
		Host.Stop(plugin);
		// After Stop the hidden indicators and the disabled trigger are restored.
		Assert.True(zone.radiusIndicator.gameObject.activeSelf && Shown("Holdout/RescueshipChargingIndicator").activeSelf && Shown("WaitForPlayers/ServerLogic/AllPlayersTrigger").GetComponent<MultiBodyTrigger>().enabled);
	}

	[Theory, InlineData(false), InlineData(true)]
	public void NothingCompletesWhileAPlayerAwaitsRevivalOrAfterTheDeadline(bool expired)
	{
		var plugin = Host.Start(); var run = Moon(frogCard: null);
		escape.countdownDuration = expired ? 0 : 240;
		var a = Host.AddPlayer(In); var c = Host.AddPlayer(In);
		// A player with a pending extra life is killed and counts as reviving, so the one living
		// player already inside does not complete the ship.
		Host.Step(1); if (!expired) { c.master.extraLifePending = true; Host.Kill(c, null); }
		escape.BeginEscapeSequence(); Host.Seconds(2);
		if (!expired) Assert.Equal(Boarding("1/1 living players inside (1 reviving)"), Row(a.master));
		Assert.False(run.isGameOverServer);
		Host.Stop(plugin);
	}

	[Fact]
	public void EscapeSpawnsTheFreeDeepVoidPortalWhoseExitLocksOutTheShip()
	{
		var plugin = Host.Start(); var run = Moon(eclipse: true);
		var a = Host.AddPlayer(Out); var user = NetworkUser.readOnlyInstancesList.Single(); user.lunarCoins = 1;
		escape.BeginEscapeSequence(); Host.Step(1);
		var portal = Object.FindObjectsOfType<SceneExitController>().Single();
		frog.OnInteractionBegin(a.GetComponent<Interactor>());
		// The frog takes no lunar coin and becomes unavailable.
		Assert.Equal((1u, false), (user.lunarCoins, frog.available));
		// Entering the bay after the portal began cannot complete the ship; the run goes to
		// voidraid instead.
		portal.Begin(); a.transform.position = In; Host.Seconds(3.1f);
		Assert.Equal("voidraid", run.nextStageScene.cachedName);
		Assert.False(run.isGameOverServer);
		Host.Stop(plugin);
	}

	[Theory]
	[InlineData("iscOtherPortal", "voidraid", true, false)]
	[InlineData("iscDeepVoidPortal", "arena", true, false)]
	[InlineData("iscDeepVoidPortal", "voidraid", false, false)]
	[InlineData("iscDeepVoidPortal", "voidraid", true, true)]
	public void NativeFrogStaysWithoutItsVerifiedPortal(string card, string destination, bool expansion, bool placementFails)
	{
		int tries = 0;
		// Counts placement attempts and forces them to fail when placementFails is set.
		On.RoR2.PortalSpawner.hook_AttemptSpawnPortalServer count = (orig, self) => { tries++; return !placementFails && orig(self); };
		var plugin = Host.Start(); Moon(card, destination, expansion);
		var a = Host.AddPlayer(Out); NetworkUser.readOnlyInstancesList.Single().lunarCoins = 1;
		On.RoR2.PortalSpawner.AttemptSpawnPortalServer += count;
		try { escape.BeginEscapeSequence(); Host.Seconds(16); } finally { On.RoR2.PortalSpawner.AttemptSpawnPortalServer -= count; }
		Assert.Empty(Object.FindObjectsOfType<SceneExitController>());
		// Failed placement is tried three times; the other rows never attempt it.
		Assert.Equal(placementFails ? 3 : 0, tries);
		frog.OnInteractionBegin(a.GetComponent<Interactor>());
		// The native frog then charges its lunar coin.
		Assert.Equal(0u, NetworkUser.readOnlyInstancesList.Single().lunarCoins);
		Host.Stop(plugin);
	}
}

public class MoonTransitionGateTests
{
	[Fact]
	public void ShipLocksOutEveryExit()
	{
		var gate = new MoonTransitionGate(); var exit = new object();
		Assert.True(gate.TryShip(new object()));
		Assert.False(gate.PermitPortal(exit) || gate.MayBegin(exit) || gate.TryShip(exit));
	}

	[Fact]
	public void PortalAdmitsOnlyItsFirstExit()
	{
		var gate = new MoonTransitionGate(); var exit = new object(); var other = new object();
		// The first portal exit is permitted repeatedly and may begin; any other exit, or the
		// ship, is refused.
		Assert.True(gate.PermitPortal(exit) && gate.PermitPortal(exit) && gate.MayBegin(exit));
		Assert.False(gate.PermitPortal(other) || gate.MayBegin(other) || gate.TryShip(exit));
	}
}
