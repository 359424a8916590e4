// Stand-in for the game's RoR2 assembly (directors, spawn cards, stage info), used only to build and run this repo here.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
	public enum GraphType { Ground, Air, Rail }
	public class NodeGraph : UnityEngine.Object { }

	public class SpawnCard : UnityEngine.Object
	{
		public enum EliteRules { Default, ArtifactOnly, Lunar }
		public struct SpawnResult { public bool success; public GameObject spawnedInstance; public DirectorSpawnRequest spawnRequest; public Vector3 position; public Quaternion rotation; }
		public static event Action<SpawnResult> onSpawnedServerGlobal;
		public GameObject prefab; public int directorCreditCost; public GraphType nodeGraphType; public EliteRules eliteRules;
		/// <summary>Instantiates the prefab at the spot; a master prefab also gets its body.</summary>
		public virtual SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest request)
		{
			var obj = UnityEngine.Object.Instantiate(prefab, position, rotation); obj.transform.position = position;
			var master = obj.GetComponent<CharacterMaster>();
			if (master) { if (request.teamIndexOverride.HasValue) master.teamIndex = request.teamIndexOverride.Value; master.SpawnBody(position); }
			NetworkServer.Spawn(obj);
			return new SpawnResult { success = true, spawnedInstance = obj, spawnRequest = request, position = position, rotation = rotation };
		}
		internal static void RaiseSpawned(SpawnResult result) => onSpawnedServerGlobal?.Invoke(result);
	}
	public class CharacterSpawnCard : SpawnCard { public bool noElites; }
	public class InteractableSpawnCard : SpawnCard { }

	public class DirectorCard
	{
		public SpawnCard spawnCard; public int selectionWeight = 1; public bool preventOverhead, available = true;
		public bool isExclusivelyElite => spawnCard is CharacterSpawnCard card && card.eliteRules == SpawnCard.EliteRules.ArtifactOnly;
		public bool IsAvailable() => available;
		public SpawnCard GetSpawnCard() => spawnCard;
	}

	public class DirectorCardCategorySelection : UnityEngine.Object
	{
		public struct Category { public string name; public DirectorCard[] cards; public float selectionWeight; }
		public Category[] categories = Array.Empty<Category>();
	}

	public class DirectorPlacementRule
	{
		public enum PlacementMode { Direct, Approximate, ApproximateSimple, NearestNode, Random, RandomNormalized, Exact }
		public PlacementMode placementMode; public Vector3 position; public Quaternion rotation = Quaternion.identity;
		public float minDistance, maxDistance; public bool preventOverhead; public bool IgnoreSwarmsArtifact { get; set; }
	}

	public class DirectorSpawnRequest
	{
		public SpawnCard spawnCard; public DirectorPlacementRule placementRule; public Xoroshiro128Plus rng;
		public TeamIndex? teamIndexOverride; public bool ignoreTeamMemberLimit;
		public Action<SpawnCard.SpawnResult> onSpawnedServer;
		public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng) { this.spawnCard = spawnCard; this.placementRule = placementRule; this.rng = rng; }
	}

	public struct SpawnPositionResult { public Vector3 position; public Quaternion rotation; }

	/// <summary>Places spawns on the host-given nodes: the first node within the rule's distance band.</summary>
	public class DirectorCore : MonoBehaviour
	{
		public static DirectorCore instance;
		public readonly List<Vector3> nodes = new List<Vector3>();
		protected void Awake() => instance = this;
		protected void OnDestroy() { if (instance == this) instance = null; }
		public bool TryGetSpawnPosition(DirectorSpawnRequest request, out SpawnPositionResult result)
		{
			var rule = request.placementRule;
			foreach (var node in nodes)
			{
				float distance = Vector3.Distance(node, rule.position);
				// Direct mode takes the first node whatever its distance. Nodes are tried in list
				// order, so the same request always gets the same node. The game's director picks
				// spots from its node graph and uses the request's rng, which this stub ignores.
				if (rule.placementMode == DirectorPlacementRule.PlacementMode.Direct || (distance >= rule.minDistance && distance <= rule.maxDistance))
				{ result = new SpawnPositionResult { position = node, rotation = Quaternion.identity }; return true; }
			}
			result = default; return false;
		}
		public GameObject TrySpawnObject(DirectorSpawnRequest request)
		{
			var rule = request.placementRule; Vector3 position; Quaternion rotation = rule.rotation;
			if (rule.placementMode == DirectorPlacementRule.PlacementMode.Direct || (int)rule.placementMode == 6) position = rule.position;
			else if (TryGetSpawnPosition(request, out var spot)) { position = spot.position; rotation = spot.rotation; }
			else return null;
			var result = request.spawnCard.DoSpawn(position, rotation, request);
			request.onSpawnedServer?.Invoke(result);
			SpawnCard.RaiseSpawned(result);
			return result.spawnedInstance;
		}
	}

	public class SceneInfo : MonoBehaviour
	{
		public static SceneInfo instance;
		public readonly Dictionary<GraphType, NodeGraph> graphs = new Dictionary<GraphType, NodeGraph>();
		protected void Awake() => instance = this;
		protected void OnDestroy() { if (instance == this) instance = null; }
		public NodeGraph GetNodeGraph(GraphType type) => graphs.TryGetValue(type, out var graph) ? graph : null;
	}

	public class ClassicStageInfo : MonoBehaviour
	{
		public static ClassicStageInfo instance;
		private DirectorCardCategorySelection modifiableMonsterCategories;
		public DirectorCardCategorySelection monsterCategories { get => modifiableMonsterCategories; set => modifiableMonsterCategories = value; }
		protected void Awake() => instance = this;
		protected void OnDestroy() { if (instance == this) instance = null; }
	}

	public class DirectorMoneyWave
	{
		public float interval = 1f, timer, multiplier = 1f, accumulatedAward;
		/// <summary>Pays multiplier × difficulty per interval into the wave's award.</summary>
		public float Update(float delta, float difficulty)
		{
			timer += delta; if (timer < interval) return 0f; timer -= interval;
			accumulatedAward += multiplier * difficulty; float paid = MathF.Floor(accumulatedAward); accumulatedAward -= paid; return paid;
		}
	}

	/// <summary>Earns credits from its money waves and buys its spawn card whenever it can afford it.</summary>
	public class CombatDirector : MonoBehaviour
	{
		public class EliteTierDef
		{
			public EliteDef[] eliteTypes; public float costMultiplier = 1f; public Func<SpawnCard.EliteRules, bool> isAvailable = rules => rules == SpawnCard.EliteRules.Default;
			public bool CanSelect(SpawnCard.EliteRules rules) => isAvailable(rules);
		}
		public static float baseEliteCostMultiplier = 6f;
		public static EliteTierDef[] eliteTiers = {
			new EliteTierDef { eliteTypes = new[] { RoR2Content.Elites.Fire }, costMultiplier = 6f },
			new EliteTierDef { eliteTypes = new[] { RoR2Content.Elites.Poison, RoR2Content.Elites.Haunted }, costMultiplier = 36f } };
		private DirectorMoneyWave[] moneyWaves = { new DirectorMoneyWave() };
		public float monsterCredit, creditMultiplier = 1f, expRewardCoefficient = 0.2f, goldRewardCoefficient = 1f;
		public TeamIndex teamIndex = TeamIndex.Monster;
		public SpawnCard spawnCard;
		public UnityEvent<GameObject> onSpawnedServer = new UnityEvent<GameObject>();
		protected void FixedUpdate()
		{
			if (!NetworkServer.active) return;
			float difficulty = Run.instance ? Run.instance.compensatedDifficultyCoefficient : 1f;
			foreach (var wave in moneyWaves) monsterCredit += wave.Update(Time.fixedDeltaTime, difficulty) * creditMultiplier;
			if (spawnCard && spawnCard.prefab && monsterCredit >= spawnCard.directorCreditCost && DirectorCore.instance) Spawn();
		}
		void Spawn()
		{
			// This stub never uses eliteTiers, expRewardCoefficient or goldRewardCoefficient, so
			// every monster it spawns is plain. The game's combat director can make elites and
			// sets kill rewards from these coefficients.
			var request = new DirectorSpawnRequest(spawnCard, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = transform.position }, null) { teamIndexOverride = teamIndex };
			request.onSpawnedServer = result => { if (result.success) onSpawnedServer.Invoke(result.spawnedInstance); };
			monsterCredit -= spawnCard.directorCreditCost;
			DirectorCore.instance.TrySpawnObject(request);
		}
	}
}
