// Stand-in for the game's RoR2 assembly (entity states, teleporter, holdout zone, locker, boss group), used only to build and run this repo here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.CharacterAI;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
	public class EntityState
	{
		public EntityStateMachine outer;
		public GameObject gameObject => outer ? outer.gameObject : null;
		public Transform transform => outer ? outer.transform : null;
		public CharacterBody characterBody => outer ? outer.GetComponent<CharacterBody>() : null;
		public HealthComponent healthComponent => outer ? outer.GetComponent<HealthComponent>() : null;
		public float fixedAge;
		public virtual void OnEnter() { }
		public virtual void OnExit() { }
		public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
	}

	/// <summary>Holds one state; SetNextState exits the old state and enters the new one at once.</summary>
	public class EntityStateMachine : MonoBehaviour
	{
		public EntityState state;
		/// <summary>
		/// Here the old state's OnExit and the new state's OnEnter both run inside this call, so
		/// code after a SetNextState call in the old state already runs with the new state
		/// installed. The real machine only queues the state and switches to it on its next update.
		/// </summary>
		public void SetNextState(EntityState next) { state?.OnExit(); state = next; if (next != null) { next.outer = this; next.OnEnter(); } }
		/// <summary>
		/// Only FixedUpdate reaches the state in this stub. The real machine also forwards Update,
		/// and this stub's EntityState has no Update method to receive it.
		/// </summary>
		protected void FixedUpdate() => state?.FixedUpdate();
		protected void OnDestroy() { var old = state; state = null; old?.OnExit(); }
	}

	/// <summary>A survivor ability that costs its user a fraction of combined health on use.</summary>
	public abstract class SelfDamageState : EntityState
	{
		public float healthCostFraction = 0.1f;
		protected DamageInfo SelfHit() => new DamageInfo { damage = healthComponent.fullCombinedHealth * healthCostFraction, attacker = gameObject, position = transform.position };
	}
	public class FireFlower2 : SelfDamageState
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void OnEnter() { base.OnEnter(); if (NetworkServer.active) healthComponent.TakeDamage(SelfHit()); }
	}
}

namespace EntityStates.Treebot
{
	public class Proliferation : SelfDamageState
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void OnEnter() { base.OnEnter(); if (NetworkServer.active) healthComponent.TakeDamage(SelfHit()); }
	}
}

namespace EntityStates.Treebot.Weapon
{
	public abstract class AimThrowableBase : SelfDamageState { protected virtual void OnProjectileFiredLocal() { } public void Fire() => OnProjectileFiredLocal(); }
	public class AimFlower : AimThrowableBase
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void OnProjectileFiredLocal() { if (NetworkServer.active) healthComponent.TakeDamage(SelfHit()); }
	}
	public class AimMortar2 : AimThrowableBase
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void OnProjectileFiredLocal() { if (NetworkServer.active) healthComponent.TakeDamage(SelfHit()); }
	}
	public class FireMortar2 : SelfDamageState
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void OnEnter() { base.OnEnter(); if (NetworkServer.active) healthComponent.TakeDamage(SelfHit()); }
	}
	public class FireSonicBoom : SelfDamageState
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void OnEnter() { base.OnEnter(); if (NetworkServer.active) healthComponent.TakeDamage(SelfHit()); }
	}
	public class FirePlantSonicBoom : FireSonicBoom
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void OnEnter() { if (NetworkServer.active) healthComponent.TakeDamage(SelfHit()); }
	}
}

namespace EntityStates.VoidSurvivor.Weapon
{
	public class CrushBase : SelfDamageState
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void OnEnter() { base.OnEnter(); if (NetworkServer.active) healthComponent.TakeDamage(SelfHit()); }
	}
	public class Suppress : SelfDamageState
	{
		/// <summary>Drains health once per second while held.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void FixedUpdate() { float before = fixedAge; base.FixedUpdate(); if (NetworkServer.active && (int)fixedAge != (int)before) healthComponent.TakeDamage(SelfHit()); }
	}
}

namespace RoR2
{
	/// <summary>A vehicle carrying a passenger body that it hurts every tenth of a second.</summary>
	public class SojournVehicleBase : MonoBehaviour
	{
		public CharacterBody characterBody;
		public float damagePerTick = 1f;
		float timer;
		protected void FixedUpdate() { timer += Time.fixedDeltaTime; while (timer >= 0.1f) { timer -= 0.1f; OnFixedUpdateForTenthSecond(); } }
		protected virtual void OnFixedUpdateForTenthSecond() { }
	}
	public class SojournVehicle : SojournVehicleBase
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void OnFixedUpdateForTenthSecond() { if (NetworkServer.active && characterBody) characterBody.healthComponent.TakeDamage(new DamageInfo { damage = damagePerTick, attacker = characterBody.gameObject, position = transform.position }); }
	}

	/// <summary>Raises onBossGroupDefeatedServer once every member's body is dead.</summary>
	public class BossGroup : MonoBehaviour
	{
		public static event Action<BossGroup> onBossGroupDefeatedServer;
		public readonly List<CharacterMaster> members = new List<CharacterMaster>();
		public bool defeated;
		protected void FixedUpdate()
		{
			if (!NetworkServer.active || defeated || members.Count == 0) return;
			foreach (var member in members) { var body = member ? member.GetBody() : null; if (body && body.healthComponent.alive) return; }
			defeated = true; onBossGroupDefeatedServer?.Invoke(this);
		}
	}

	public class TeleporterInteraction : NetworkBehaviour
	{
		public static TeleporterInteraction instance;
		public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;
		public EntityStates.EntityStateMachine mainStateMachine;
		public HoldoutZoneController holdoutZoneController;
		public BossGroup bossGroup;
		public OutsideInteractableLocker outsideInteractableLocker;
		public CombatDirector bossDirector, companionBoss, bonusDirector;
		public bool isIdle => mainStateMachine && mainStateMachine.state is IdleState;
		public bool isCharging => mainStateMachine && mainStateMachine.state is ChargingState;
		public bool isCharged => mainStateMachine && mainStateMachine.state is ChargedState;
		protected void Awake()
		{
			instance = this;
			mainStateMachine = GetComponent<EntityStates.EntityStateMachine>() ?? gameObject.AddComponent<EntityStates.EntityStateMachine>();
			holdoutZoneController = GetComponent<HoldoutZoneController>(); bossGroup = GetComponent<BossGroup>(); outsideInteractableLocker = GetComponent<OutsideInteractableLocker>();
			if (outsideInteractableLocker) outsideInteractableLocker.enabled = false;
			if (holdoutZoneController) holdoutZoneController.enabled = false;
			mainStateMachine.SetNextState(new IdleState());
		}
		protected void OnDestroy() { if (instance == this) instance = null; }
		/// <summary>Starting the event: the idle teleporter begins charging.</summary>
		public void OnInteractionBegin(Interactor activator) { if (isIdle) mainStateMachine.SetNextState(new ChargingState()); }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool IsInChargingRange(CharacterBody body) => holdoutZoneController && HoldoutZoneController.IsPointInChargingRadius(holdoutZoneController, holdoutZoneController.transform.position, holdoutZoneController.currentRadius * holdoutZoneController.currentRadius, body.corePosition);
		internal static void RaiseCharged(TeleporterInteraction tp) => onTeleporterChargedGlobal?.Invoke(tp);

		public class BaseTeleporterState : EntityStates.EntityState { public TeleporterInteraction teleporterInteraction => outer.GetComponent<TeleporterInteraction>(); }
		public class IdleState : BaseTeleporterState { }
		public class ChargedState : BaseTeleporterState { }
		/// <summary>Turns on the holdout zone, locker and event directors; charged at full charge.</summary>
		public class ChargingState : BaseTeleporterState
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			public override void OnEnter()
			{
				base.OnEnter(); var tp = teleporterInteraction;
				if (tp.holdoutZoneController) tp.holdoutZoneController.enabled = true;
				if (tp.outsideInteractableLocker) tp.outsideInteractableLocker.enabled = true;
				foreach (var director in new[] { tp.bossDirector, tp.companionBoss, tp.bonusDirector }) if (director) director.enabled = true;
			}
			public override void FixedUpdate()
			{
				base.FixedUpdate(); var tp = teleporterInteraction;
				if (NetworkServer.active && tp.holdoutZoneController && tp.holdoutZoneController.charge >= 1f) { RaiseCharged(tp); outer.SetNextState(new ChargedState()); }
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			public override void OnExit()
			{
				var tp = teleporterInteraction;
				if (tp.outsideInteractableLocker) tp.outsideInteractableLocker.enabled = false;
				if (tp.holdoutZoneController) tp.holdoutZoneController.enabled = false;
				foreach (var director in new[] { tp.bossDirector, tp.companionBoss, tp.bonusDirector }) if (director) director.enabled = false;
				base.OnExit();
			}
		}
	}

	public class HoldoutZoneObjectiveTracker : ObjectivePanelController.ObjectiveTracker
	{
		protected override string GenerateString() => "Charge the zone (" + Mathf.FloorToInt(((HoldoutZoneController)sourceDescriptor.source).charge * 100f) + "%)";
		protected override bool IsDirty() => true;
	}

	/// <summary>
	/// Charges while the charging team stands inside: each second adds (players inside / living
	/// players) / baseChargeDuration. At Eclipse 2+ the radius is halved.
	/// </summary>
	public class HoldoutZoneController : MonoBehaviour
	{
		public float baseRadius = 60f, baseChargeDuration = 90f, currentRadius, charge;
		public TeamIndex chargingTeam = TeamIndex.Player;
		public Renderer radiusIndicator;
		static HoldoutZoneController() { ObjectivePanelController.collectObjectiveSources += OnCollectObjectiveSources; }
		protected void OnEnable() => InstanceTracker.Add(this);
		protected void OnDisable() => InstanceTracker.Remove(this);
		protected void FixedUpdate() { if (NetworkServer.active) DoUpdate(Time.fixedDeltaTime); }
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void DoUpdate(float deltaTime)
		{
			float radius = baseRadius;
			if (Run.instance && Run.instance.selectedDifficulty >= DifficultyIndex.Eclipse2) radius = radius * 0.5f;
			currentRadius = radius;
			int inside = CountPlayersInRadius(this, transform.position, radius * radius, chargingTeam);
			int living = Math.Max(1, CountLivingPlayers(chargingTeam));
			if (inside > 0) charge = Mathf.Min(1f, charge + deltaTime / baseChargeDuration * inside / living);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static int CountPlayersInRadius(HoldoutZoneController holdoutZoneController, Vector3 origin, float chargingRadiusSqr, TeamIndex teamIndex)
		{
			int count = 0;
			foreach (var body in CharacterBody.readOnlyInstancesList)
				if (Living(body, teamIndex) && IsPointInChargingRadius(holdoutZoneController, origin, chargingRadiusSqr, body.corePosition)) count++;
			return count;
		}
		static bool Living(CharacterBody body, TeamIndex team) => body && body.isPlayerControlled && body.teamComponent.teamIndex == team && body.healthComponent.alive;
		private static int CountLivingPlayers(TeamIndex teamIndex) => CharacterBody.readOnlyInstancesList.Count(body => Living(body, teamIndex));
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool IsPointInChargingRadius(HoldoutZoneController holdoutZoneController, Vector3 origin, float chargingRadiusSqr, Vector3 point) => (point - origin).sqrMagnitude <= chargingRadiusSqr;
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void OnCollectObjectiveSources(CharacterMaster master, List<ObjectivePanelController.ObjectiveSourceDescriptor> output)
		{
			foreach (var zone in InstanceTracker.GetInstancesList<HoldoutZoneController>())
				if (zone && zone.isActiveAndEnabled) output.Add(new ObjectivePanelController.ObjectiveSourceDescriptor { source = zone, master = master, objectiveType = typeof(HoldoutZoneObjectiveTracker) });
		}
	}

	/// <summary>While enabled, locks every purchasable and Lemurian egg outside its radius; unlocks all when disabled.</summary>
	public class OutsideInteractableLocker : MonoBehaviour
	{
		public float radius = 60f;
		private Dictionary<PurchaseInteraction, GameObject> lockObjectMap = new Dictionary<PurchaseInteraction, GameObject>();
		private Dictionary<LemurianEggController, GameObject> eggLockInfoMap = new Dictionary<LemurianEggController, GameObject>();
		bool Outside(Component target) => (target.transform.position - transform.position).sqrMagnitude > radius * radius;
		GameObject NewLock(Component target) { var obj = new GameObject("PurchaseLock"); obj.transform.position = target.transform.position; NetworkServer.Spawn(obj); if (target.TryGetComponent(out SpecialObjectAttributes attributes)) attributes.Networklocked = true; return obj; }
		static void Unlock(Component target) { if (target.TryGetComponent(out SpecialObjectAttributes attributes)) attributes.Networklocked = false; }
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void FixedUpdate()
		{
			if (!NetworkServer.active) return;
			foreach (var purchase in InstanceTracker.GetInstancesList<PurchaseInteraction>().ToArray())
				if (purchase && Outside(purchase) && !lockObjectMap.ContainsKey(purchase) && !purchase.lockGameObject) lockObjectMap[purchase] = purchase.NetworklockGameObject = NewLock(purchase);
			foreach (var egg in InstanceTracker.GetInstancesList<LemurianEggController>().ToArray())
				if (egg && Outside(egg) && !eggLockInfoMap.ContainsKey(egg)) { eggLockInfoMap[egg] = egg.NetworklockGameObject = NewLock(egg); egg.SetInteractabilityServer(false); }
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnDisable()
		{
			foreach (var pair in lockObjectMap.ToArray()) { if (pair.Key && pair.Key.lockGameObject == pair.Value) { pair.Key.NetworklockGameObject = null; Unlock(pair.Key); } if (pair.Value) NetworkServer.Destroy(pair.Value); }
			foreach (var pair in eggLockInfoMap.ToArray()) { if (pair.Key && pair.Key.lockGameObject == pair.Value) { pair.Key.NetworklockGameObject = null; pair.Key.SetInteractabilityServer(true); Unlock(pair.Key); } if (pair.Value) NetworkServer.Destroy(pair.Value); }
			lockObjectMap.Clear(); eggLockInfoMap.Clear();
		}
	}
}
