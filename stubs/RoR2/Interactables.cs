// Stand-in for the game's RoR2 assembly (interactables, shops, pickups, effects), used only to build and run this repo here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
	public enum CostTypeIndex { None, Money, PercentHealth, LunarCoin, WhiteItem }
	public enum Interactability { Disabled, ConditionsNotMet, Available }

	public struct PickupIndex : IEquatable<PickupIndex>
	{
		public static readonly PickupIndex none = new PickupIndex(-1);
		public readonly int value;
		public PickupIndex(int value) { this.value = value; }
		public bool Equals(PickupIndex other) => value == other.value;
		public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
		public override int GetHashCode() => value;
		public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
		public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
		public override string ToString() => "Pickup" + value;
	}
	public struct UniquePickup { public PickupIndex pickupIndex; public UniquePickup(PickupIndex index) { pickupIndex = index; } }
	/// <summary>An item's pickup index is its item index.</summary>
	public static class PickupCatalog { public static PickupIndex FindPickupIndex(ItemIndex item) => item == ItemIndex.None ? PickupIndex.none : new PickupIndex((int)item); }

	public class Interactor : MonoBehaviour { }
	public class PurchaseEvent : UnityEvent<Interactor> { }

	/// <summary>A buyable: checks the interactor can afford the cost, takes it and raises onPurchase.</summary>
	public class PurchaseInteraction : NetworkBehaviour
	{
		public string displayNameToken, contextToken;
		public CostTypeIndex costType = CostTypeIndex.Money;
		public int cost;
		public bool available = true;
		public GameObject lockGameObject;
		public PurchaseEvent onPurchase = new PurchaseEvent();
		public int Networkcost { get => cost; set => cost = value; }
		public GameObject NetworklockGameObject { get => lockGameObject; set => lockGameObject = value; }
		protected void OnEnable() => InstanceTracker.Add(this);
		protected void OnDisable() => InstanceTracker.Remove(this);
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Start() { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetAvailable(bool newAvailable) { available = newAvailable; }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public string GetDisplayName() => Language.GetString(displayNameToken);
		[MethodImpl(MethodImplOptions.NoInlining)]
		public string GetContextString(Interactor activator) => Language.GetString(contextToken ?? displayNameToken) + " (" + cost + ")";
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Interactability GetInteractability(Interactor activator)
		{
			if (lockGameObject || !available) return Interactability.Disabled;
			return CanBeAffordedByInteractor(activator) ? Interactability.Available : Interactability.ConditionsNotMet;
		}
		static NetworkUser UserOf(Interactor activator)
		{
			var body = activator ? activator.GetComponent<CharacterBody>() : null;
			if (!body || !body.master) return null;
			foreach (var user in NetworkUser.readOnlyInstancesList) if (user && user.master == body.master) return user;
			return null;
		}
		public bool CanBeAffordedByInteractor(Interactor activator)
		{
			var body = activator ? activator.GetComponent<CharacterBody>() : null;
			switch (costType)
			{
				case CostTypeIndex.None: return true;
				case CostTypeIndex.Money: return body && body.master && body.master.money >= cost;
				case CostTypeIndex.LunarCoin: var user = UserOf(activator); return user && user.lunarCoins >= cost;
				// PercentHealth, WhiteItem and any other cost type can never be afforded here. The
				// game does support paying with health and with items.
				default: return false;
			}
		}
		/// <summary>The interactor has asked GetInteractability before it calls this; the purchase checks only the price.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OnInteractionBegin(Interactor activator)
		{
			if (!CanBeAffordedByInteractor(activator)) return;
			var body = activator.GetComponent<CharacterBody>();
			if (costType == CostTypeIndex.Money) body.master.money -= (uint)cost;
			else if (costType == CostTypeIndex.LunarCoin) UserOf(activator).DeductLunarCoins((uint)cost);
			onPurchase.Invoke(activator);
		}
	}

	public class ChestBehavior : MonoBehaviour { }
	public class OptionChestBehavior : MonoBehaviour { }
	public class RouletteChestController : MonoBehaviour { }
	public class ShrineChanceBehavior : MonoBehaviour { }
	public class SpecialObjectAttributes : MonoBehaviour { public bool locked; public bool Networklocked { get => locked; set => locked = value; } }

	/// <summary>A shop slot: rolls its pickup from the run's lunar pool (or its own list) and shows it.</summary>
	public class ShopTerminalBehavior : NetworkBehaviour
	{
		public bool hasBeenPurchased, pickupIndexIsHidden;
		public UniquePickup pickup = new UniquePickup(PickupIndex.none);
		public int displayUpdates;
		static readonly System.Random random = new System.Random(1);
		public bool NetworkhasBeenPurchased { get => hasBeenPurchased; set => hasBeenPurchased = value; }
		public UniquePickup CurrentPickup() => pickup;
		public void SetPickup(UniquePickup newPickup, bool newHidden) { pickup = newPickup; pickupIndexIsHidden = newHidden; }
		public void SetHasBeenPurchased(bool newHasBeenPurchased) { hasBeenPurchased = newHasBeenPurchased; }
		protected void Start() { if (NetworkServer.active && pickup.pickupIndex == PickupIndex.none) GenerateNewPickupServer(); }
		public void GenerateNewPickupServer() => GenerateNewPickupServer(false);
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void GenerateNewPickupServer(bool newHidden)
		{
			var pool = Run.instance ? Run.instance.availableLunarCombinedDropList : null;
			// The pick always comes from the run's lunar combined list, using a System.Random with
			// a fixed seed, so every process rolls the same sequence. The game's terminal rolls
			// from its own drop table with randomness seeded by the run.
			var pick = pool != null && pool.Count > 0 ? pool[random.Next(pool.Count)] : PickupIndex.none;
			SetPickup(new UniquePickup(pick), newHidden);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void RerollPickup() => GenerateNewPickupServer(pickupIndexIsHidden);
		private void UpdatePickupDisplayAndAnimations() { displayUpdates++; }
	}

	public enum EffectIndex { Invalid = -1 }
	public class EffectDef { public GameObject prefab; public string prefabName, spawnSoundEventName; }
	public class EffectData { public Vector3 origin; }
	public static class EffectCatalog
	{
		public static readonly List<EffectDef> effects = new List<EffectDef>();
		public static EffectIndex FindEffectIndex(string name) { for (int i = 0; i < effects.Count; i++) if (effects[i].prefabName == name) return (EffectIndex)i; return EffectIndex.Invalid; }
		public static EffectDef GetEffectDef(EffectIndex index) => (int)index >= 0 && (int)index < effects.Count ? effects[(int)index] : null;
	}
	/// <summary>Records each spawned effect so the host can see what played.</summary>
	public static class EffectManager
	{
		public static readonly List<(EffectIndex index, Vector3 origin)> spawned = new List<(EffectIndex, Vector3)>();
		/// <summary>
		/// This stub only records the index and origin. The game's EffectManager instantiates the
		/// effect's prefab and, when transmit is true, sends it to clients. The data argument is
		/// read here, so it must not be null.
		/// </summary>
		public static void SpawnEffect(EffectIndex index, EffectData data, bool transmit) => spawned.Add((index, data.origin));
	}
}

namespace RoR2.CharacterAI
{
	public class LemurianEggController : MonoBehaviour
	{
		public GameObject lockGameObject; public bool interactable = true;
		protected void OnEnable() => InstanceTracker.Add(this);
		protected void OnDisable() => InstanceTracker.Remove(this);
		public GameObject NetworklockGameObject { get => lockGameObject; set => lockGameObject = value; }
		public void SetInteractabilityServer(bool value) => interactable = value;
	}
}

namespace RoR2.Projectile
{
	public class ProjectileController : MonoBehaviour { public GameObject owner; public int catalogIndex = -1; }
}

namespace RoR2
{
	public static class ProjectileCatalog
	{
		public static readonly List<string> projectileNames = new List<string>();
		public static int FindProjectileIndex(string name) => projectileNames.IndexOf(name);
	}
}
