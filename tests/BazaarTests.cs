/*
 * Checks the bazaar features. A paid refresher restocks all five buds once per player, shows them
 * again in a staggered order, and undoes a payment that went wrong. The left bud draws its item
 * from a seeded heresy stream. Unit tests cover BazaarRandom, HeresyRules, BazaarVisitGate and
 * BazaarLayout. The static Bazaar helper builds the scene these tests share: it registers the
 * terminal prefab and the two effects under the feature's addresses, starts a bazaar run with a
 * lunar pool, and places a LunarShop with five buds at BazaarLayout's poses plus a LunarRecycler.
 * Tests call Build, then Player, then Host.Step so the components' Start runs before anything is
 * checked.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace DalsaNia.Tests;

/// <summary>The Bazaar as the plug-in inspects it: shop, five buds, refresher, assets, lunar pool.</summary>
static class Bazaar
{
	/// <summary>
	/// These fields are reassigned by every Build. Slots keeps the original buds, so a bud
	/// destroyed and recreated by a refresh is found only through Buds.
	/// </summary>
	internal static PurchaseInteraction Refresher; internal static ShopTerminalBehavior[] Slots; internal static Transform Shop;
	/// <summary>
	/// The default pool is these four heresy items followed by the twelve others, 16 entries in
	/// all. Refresh draws index into that order.
	/// </summary>
	internal static readonly PickupIndex[] Heresy = new[] { "Primary", "Secondary", "Utility", "Special" }.Select(part => Item("Lunar" + part + "Replacement")).ToArray();
	internal static readonly PickupIndex[] Others = Enumerable.Range(0, 12).Select(i => Item("Lunar" + i)).ToArray();
	static PickupIndex Item(string name) => PickupCatalog.FindPickupIndex(ItemCatalog.Make(name).itemIndex);

	/// <summary>
	/// Each buyable costs lunar coins and gets an empty child effect root. The tests compare effect
	/// origins against that root's position. The object is spawned on the server.
	/// </summary>
	static GameObject Buyable(string name, Transform parent, Vector3 at, Quaternion turn, string token, int cost, string effectRoot)
	{
		var g = new GameObject(name); if (parent) g.transform.SetParent(parent, false); g.transform.localPosition = at; g.transform.localRotation = turn;
		var buy = g.AddComponent<PurchaseInteraction>(); (buy.displayNameToken, buy.costType, buy.cost) = (token, CostTypeIndex.LunarCoin, cost);
		new GameObject(effectRoot).transform.SetParent(g.transform, false); NetworkServer.Spawn(g); return g;
	}

	/// <summary>
	/// Each bud is placed at its slot's exact local pose with the native cost of 2, so
	/// BazaarLayout.Slot recognises it.
	/// </summary>
	static ShopTerminalBehavior Bud(Transform shop, int slot) =>
		Buyable("LunarShopTerminal", shop, BazaarLayout.Positions[slot], BazaarLayout.Rotations[slot], "LUNAR_TERMINAL_NAME", 2, "RerollEffectRoot").AddComponent<ShopTerminalBehavior>();

	/// <summary>The plug-in, then a run in the bazaar with its shop (Start not run yet).</summary>
	internal static Plugin Build(string config = null, ulong seed = 7, PickupIndex[] pool = null)
	{
		var plugin = Host.Start(config);
		// The prefab bud is built without a parent. By the layout tests, a bud outside a LunarShop
		// maps to slot -1. Clearing EffectCatalog leaves exactly the two effects registered below.
		Addressables.Register(BazaarFeature.LunarTerminalAddress, Bud(null, 0).gameObject); EffectCatalog.effects.Clear();
		foreach (var (address, name, sound) in new[] { (BazaarFeature.SweepEffectAddress, "LunarRecyclerFX", "Play_lunar_reroller_activate"), (BazaarFeature.RerollEffectAddress, "LunarRerollEffect", "Play_lunar_reroller_item_change") })
		{ var fx = new GameObject(name); Addressables.Register(address, fx); EffectCatalog.effects.Add(new EffectDef { prefab = fx, prefabName = name, spawnSoundEventName = sound }); }
		var run = Host.StartRun<Run>("bazaar", seed: seed); run.availableLunarCombinedDropList.AddRange(pool ?? Heresy.Concat(Others));
		Object.DontDestroyOnLoad(new GameObject("App").AddComponent<RoR2Application>().gameObject);
		Shop = new GameObject("LunarShop").transform; Shop.localPosition = new Vector3(11.239998f, -7.76f, -10.86f); Shop.localRotation = new Quaternion(0f, 0.14248678f, 0f, 0.9897967f);
		Slots = Enumerable.Range(0, 5).Select(slot => Bud(Shop, slot)).ToArray();
		// The refresher starts with the native cost of 1 and the native token. The feature is
		// expected to change both.
		Refresher = Buyable("LunarRecycler", Shop, new Vector3(-5.551644f, -7.301207f, -10.852246f), Quaternion.identity, "LUNAR_REROLL_NAME", 1, "UseEffectRoot").GetComponent<PurchaseInteraction>();
		return plugin;
	}

	/// <summary>A player holding the coins, and the interactor that acts for them.</summary>
	internal static (NetworkUser user, Interactor who) Player(uint coins)
	{ var body = Host.AddPlayer(); var user = NetworkUser.readOnlyInstancesList.Last(); user.lunarCoins = coins; return (user, body.GetComponent<Interactor>()); }

	/// <summary>The shop's buds in slot order (a bud made by a refresh included).</summary>
	internal static ShopTerminalBehavior[] Buds => Shop.GetComponentsInChildren<ShopTerminalBehavior>().OrderBy(b => BazaarLayout.Slot(b.transform)).ToArray();
	/// <summary>
	/// Stock and Shown follow Buds, so they are in slot order and include any bud recreated after a
	/// refresh.
	/// </summary>
	internal static PickupIndex[] Stock => Buds.Select(b => b.CurrentPickup().pickupIndex).ToArray();
	internal static bool[] Shown => Buds.Select(b => b.GetComponent<PurchaseInteraction>().available).ToArray();
}

public class BazaarRefreshTests
{
	[Fact]
	public void RefresherRestocksEverySlotOncePerPlayer()
	{
		var plugin = Bazaar.Build(); var (a, who) = Bazaar.Player(5); var (b, other) = Bazaar.Player(5);
		// Slot 2 is destroyed before the first step. The assertions on Buds after the refresh
		// expect a full set of five buds again.
		Object.DestroyImmediate(Bazaar.Slots[2].gameObject); Host.Step(1);
		var refresher = Bazaar.Refresher;
		Assert.Equal((3, "Refresh all lunar stock"), (refresher.cost, refresher.GetDisplayName()));
		// A bought bud with cost 0 must come back unbought at the native cost of 2.
		Bazaar.Slots[1].SetHasBeenPurchased(true); Bazaar.Slots[1].GetComponent<PurchaseInteraction>().cost = 0;
		refresher.OnInteractionBegin(who);
		// The player had 5 coins and the refresh costs 3, leaving 2.
		Assert.Equal(2u, a.lunarCoins);
		Assert.All(Bazaar.Buds, bud => Assert.Equal((false, 2), (bud.hasBeenPurchased, bud.GetComponent<PurchaseInteraction>().cost))); Assert.DoesNotContain(true, Bazaar.Shown);
		Host.Seconds(.55f);
		// After .55 seconds only slot 4 is shown, and after another .5 seconds all slots are. The
		// reveal therefore runs from the last slot towards the first, matching the reversed order
		// of the effects below.
		Assert.Equal(new[] { false, false, false, false, true }, Bazaar.Shown);
		Host.Seconds(.5f);
		Assert.All(Bazaar.Shown, Assert.True);
		// Both streams are seeded from seed 7 and visit 1. The heresy stream's first Choose was
		// spent on the initial stock, so its second Choose gives the refreshed slot 0. Slots 1 to
		// 4 take one Index(16) each from the refresh stream, in slot order.
		var (heresy, refresh) = (BazaarRandom.ForVisit(7, 1, true), BazaarRandom.ForVisit(7, 1, false)); var pool = Bazaar.Heresy.Concat(Bazaar.Others).ToArray();
		HeresyRules.Choose(Bazaar.Heresy, Bazaar.Others, .85f, ref heresy);
		Assert.Equal(new[] { HeresyRules.Choose(Bazaar.Heresy, Bazaar.Others, .85f, ref heresy) }.Concat(Enumerable.Range(0, 4).Select(_ => pool[refresh.Index(pool.Length)])), Bazaar.Stock);
		// The recycler's use effect comes first, then one reroll effect per bud from slot 4 down
		// to slot 0.
		Assert.Equal(new[] { refresher.transform.Find("UseEffectRoot") }.Concat(Bazaar.Buds.Reverse().Select(bud => bud.transform.Find("RerollEffectRoot"))).Select(t => t.position), EffectManager.spawned.Select(e => e.origin));
		Assert.Equal((Interactability.Disabled, Interactability.Available), (refresher.GetInteractability(who), refresher.GetInteractability(other)));
		Assert.Equal("Refresh all lunar stock — your use is exhausted", refresher.GetContextString(who));
		// After delivery, server mode is switched off so interactability is checked as a client
		// would see it. The finally block switches it back on for later tests even if the
		// assertion fails.
		Host.DeliverToClient(); NetworkServer.active = false;
		try { Assert.Equal((Interactability.Disabled, Interactability.Available), (refresher.GetInteractability(who), refresher.GetInteractability(other))); }
		finally { NetworkServer.active = true; }
		// The other player's use is separate, so they can still refresh: 5 − 3 = 2.
		refresher.OnInteractionBegin(other);
		Assert.Equal(2u, b.lunarCoins);
		Host.Stop(plugin);
	}

	[Fact]
	public void TooFewCoinsChangeNothing()
	{
		var plugin = Bazaar.Build(); var (a, who) = Bazaar.Player(2); Host.Step(1); var before = Bazaar.Stock;
		// 2 coins is below the cost of 3, so coins, stock and effects must all stay as they were.
		Bazaar.Refresher.OnInteractionBegin(who); Host.Seconds(1);
		Assert.Equal(2u, a.lunarCoins); Assert.Equal(before, Bazaar.Stock); Assert.Empty(EffectManager.spawned);
		Host.Stop(plugin);
	}

	[Fact]
	public void FailureAfterPaymentRollsBackAndRefunds()
	{
		// This hook takes one coin more than asked. The feature must notice the payment does not
		// match, restore the bud states, and give back everything taken: 9 coins in total.
		On.RoR2.NetworkUser.hook_DeductLunarCoins overcharge = (orig, user, count) => orig(user, count + 1);
		var plugin = Bazaar.Build(); var (a, who) = Bazaar.Player(9);
		Object.DestroyImmediate(Bazaar.Slots[2].gameObject); Host.Step(1); Bazaar.Slots[1].SetHasBeenPurchased(true);
		var before = Bazaar.Stock; On.RoR2.NetworkUser.DeductLunarCoins += overcharge;
		// The hook is removed in finally so it cannot leak into other tests.
		try { Bazaar.Refresher.OnInteractionBegin(who); } finally { On.RoR2.NetworkUser.DeductLunarCoins -= overcharge; }
		Host.Seconds(1);
		Assert.Equal(9u, a.lunarCoins); Assert.Equal(before, Bazaar.Stock);
		Assert.True(Bazaar.Slots[1].hasBeenPurchased);
		// A failed refresh must not use up the player's single refresh.
		Assert.Equal(Interactability.Available, Bazaar.Refresher.GetInteractability(who));
		Host.Stop(plugin);
	}

	[Fact]
	public void MovedLayoutRestoresTheVanillaRefresher()
	{
		var plugin = Bazaar.Build(); var (a, who) = Bazaar.Player(5); Host.Step(1);
		// Moving slot 4 off its pose breaks the layout check. The refresher then falls back to
		// native behaviour: cost 1 (so 5 → 4 coins), the native token, and one log line.
		Bazaar.Slots[4].transform.localPosition = Vector3.zero;
		Bazaar.Refresher.OnInteractionBegin(who);
		Assert.Equal((4u, 1, "LUNAR_REROLL_NAME"), (a.lunarCoins, Bazaar.Refresher.cost, Bazaar.Refresher.GetDisplayName()));
		Assert.Single(Host.Log("F04 layout unavailable"));
		Host.Stop(plugin);
	}
}

public class HeresyBudTests
{
	[Fact]
	public void LeftBudDrawsFromTheVisitStream()
	{
		// The config sets HeresyProbability to 0.5 and the seed is 11.
		var plugin = Bazaar.Build("[F05 Heresy bud]\nHeresyProbability = 0.5\n", seed: 11); Host.Step(1);
		var stream = BazaarRandom.ForVisit(11, 1, true);
		Assert.Equal(HeresyRules.Choose(Bazaar.Heresy, Bazaar.Others, .5f, ref stream), Bazaar.Stock[0]);
		// Rerolling slot 1 must not draw from the heresy stream. Rerolling slot 0 takes the
		// stream's next Choose.
		Bazaar.Slots[1].RerollPickup(); Bazaar.Slots[0].RerollPickup();
		Assert.Equal(HeresyRules.Choose(Bazaar.Heresy, Bazaar.Others, .5f, ref stream), Bazaar.Stock[0]);
		Host.Stop(plugin);
	}

	[Fact]
	public void EmptyHeresyPoolFallsBackWithOneWarning()
	{
		// The pool holds no heresy item, so even at probability 1 the bud must come from Others.
		// Two stockings still produce only one warning.
		var plugin = Bazaar.Build("[F05 Heresy bud]\nHeresyProbability = 1\n", pool: Bazaar.Others); Host.Step(1); Bazaar.Slots[0].RerollPickup();
		Assert.Contains(Bazaar.Stock[0], Bazaar.Others);
		Assert.Single(Host.Log("F05: one lunar branch"));
		Host.Stop(plugin);
	}
}

public class BazaarRandomTests
{
	[Theory, InlineData(0), InlineData(-1)]
	public void IndexNeedsACount(int count) { Assert.Throws<ArgumentOutOfRangeException>(() => new BazaarRandom(1).Index(count)); }

	[Fact]
	public void IndexRejectsTheBiasedZeroDraw()
	{
		var random = new BazaarRandom(7046029254386353131UL); // the next draw is 0, the one after it 1 modulo 3
		// A result of 1 rather than 0 shows the zero draw was thrown away and a second draw used.
		// State is compared after both draws.
		Assert.Equal((1, 11400714819323198485UL), (random.Index(3), random.State));
	}
}

public class HeresyRulesTests
{
	[Theory]
	[InlineData(1f, 2, 3, true)]
	[InlineData(0f, 2, 3, false)]
	[InlineData(1f, 0, 3, false)]
	[InlineData(0f, 2, 0, true)]
	public void ChooseDrawsTheListThenTheItem(float probability, int heresy, int other, bool fromHeresy)
	{
		// Choose is expected to spend one Fraction draw to pick the list, then one Index draw
		// inside it. The test replays both on expected. The rows show an empty list is never
		// chosen, whatever the probability.
		var random = new BazaarRandom(5); var expected = random; expected.Fraction(); int index = expected.Index(fromHeresy ? heresy : other);
		// Heresy items here are their own index and other items are 100 plus their index, so the
		// result tells which list was used.
		Assert.Equal((fromHeresy ? index : 100 + index), HeresyRules.Choose(Enumerable.Range(0, heresy).ToArray(), Enumerable.Range(100, other).ToArray(), probability, ref random));
		Assert.Equal(expected.State, random.State);
	}

	[Fact]
	public void ChooseNeedsStock() { var random = new BazaarRandom(5); Assert.Throws<InvalidOperationException>(() => HeresyRules.Choose(new int[0], new int[0], 1, ref random)); }
}

public class BazaarVisitGateTests
{
	[Fact]
	public void OneRefreshAtATimeAndOnlySuccessSpendsTheUse()
	{
		var gate = new BazaarVisitGate<int>();
		// Only one refresh may be in progress at a time. Finish(false) frees the gate without
		// spending the identity's use.
		Assert.True(gate.TryBegin(1)); Assert.False(gate.TryBegin(2)); gate.Finish(false);
		Assert.True(gate.TryBegin(1)); gate.Finish(true);
		// HasRemainingUse is true while any listed identity has not yet spent its use.
		Assert.False(gate.TryBegin(1)); Assert.True(gate.HasRemainingUse(new[] { 1, 2 })); Assert.False(gate.HasRemainingUse(new[] { 1 }));
		gate.Reset(); Assert.False(gate.HasUsed(1));
		// After Reset, Finish with no begun refresh throws.
		Assert.Throws<InvalidOperationException>(() => gate.Finish(true));
	}
}

public class BazaarLayoutTests
{
	[Theory]
	[InlineData("LunarShop", 0f, 0f, 3)]
	[InlineData("Shop", 0f, 0f, -1)]
	[InlineData(null, 0f, 0f, -1)]
	[InlineData("LunarShop", .11f, 0f, -1)]
	[InlineData("LunarShop", 0f, 3f, -1)]
	public void SlotNeedsTheShopAndThePose(string parent, float shift, float degrees, int expected)
	{
		// A bud maps to a slot only if its parent is named LunarShop and its pose matches. A shift
		// of .11 in x or a turn of 3 degrees already gives -1.
		var bud = new GameObject("Bud").transform; if (parent != null) bud.SetParent(new GameObject(parent).transform, false);
		bud.localPosition = BazaarLayout.Positions[3] + new Vector3(shift, 0, 0); bud.localRotation = BazaarLayout.Rotations[3] * Quaternion.Euler(0, degrees, 0);
		Assert.Equal(expected, BazaarLayout.Slot(bud));
	}
}
