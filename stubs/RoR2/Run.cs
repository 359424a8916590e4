// Stand-in for the game's RoR2 assembly (runs, stages, scenes, users), used only to build and run this repo here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
	public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8 }
	public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission, UntimedStage }
	public enum GameModeIndex { Invalid = -1 }

	public class SceneDef : UnityEngine.Object
	{
		public string cachedName; public SceneType sceneType = SceneType.Stage;
		public SceneDef(string name, SceneType type) { this.name = cachedName = name; sceneType = type; }
	}

	/// <summary>The host registers scene definitions; the current one follows the active scene's name.</summary>
	public static class SceneCatalog
	{
		static readonly Dictionary<string, SceneDef> defs = new Dictionary<string, SceneDef>();
		public static SceneDef Register(SceneDef def) { defs[def.cachedName] = def; return def; }
		public static SceneDef GetSceneDefForCurrentScene() { defs.TryGetValue(SceneManager.GetActiveScene().name ?? "", out var def); return def; }
		public static SceneDef FindSceneDef(string name) { defs.TryGetValue(name, out var def); return def; }
	}

	public class Run : NetworkBehaviour
	{
		public static Run instance { get; private set; }
		public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;
		public DifficultyIndex selectedDifficulty { get; set; } = DifficultyIndex.Normal;
		public ulong seed;
		public bool isGameOverServer;
		public GameEndingDef gameOverEnding;
		public SceneDef nextStageScene;
		public int loopClearCount, stageClearCount;
		public float difficultyCoefficient = 1f, compensatedDifficultyCoefficient = 1f, runStopwatch;
		public List<PickupIndex> availableLunarCombinedDropList = new List<PickupIndex>();
		public readonly List<ExpansionManagement.ExpansionDef> enabledExpansions = new List<ExpansionManagement.ExpansionDef>();
		public readonly List<SceneDef> pickableStages = new List<SceneDef>();
		public int participatingPlayerCount { get { int n = 0; foreach (var user in NetworkUser.readOnlyInstancesList) if (user && user.isParticipating) n++; return n; } }

		/// <summary>A fixed-time instant; hasPassed once the fixed clock reaches it.</summary>
		public struct FixedTimeStamp
		{
			public readonly float t;
			public FixedTimeStamp(float t) { this.t = t; }
			public static FixedTimeStamp now => new FixedTimeStamp(Time.fixedTime);
			public bool hasPassed => Time.fixedTime >= t;
			public static FixedTimeStamp operator +(FixedTimeStamp a, float b) => new FixedTimeStamp(a.t + b);
		}

		protected virtual void Start() { instance = this; RecalculateDifficultyCoefficent(); onRunStartGlobal?.Invoke(this); }
		protected virtual void OnDestroy() { if (instance == this) { onRunDestroyGlobal?.Invoke(this); instance = null; } }
		protected virtual void FixedUpdate() { if (!isGameOverServer) runStopwatch += Time.fixedDeltaTime; RecalculateDifficultyCoefficent(); }
		public float GetRunStopwatch() => runStopwatch;
		public void RecalculateDifficultyCoefficent() => RecalculateDifficultyCoefficentInternal();
		/// <summary>Difficulty grows with players and time: (1 + 0.0506 × minutes × (1 + 0.3 × (players − 1))) × 1.15^stages.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void RecalculateDifficultyCoefficentInternal()
		{
			int players = Math.Max(1, participatingPlayerCount);
			float playerFactor = 0.7f + 0.3f * players;
			// The game scales this time term by the selected difficulty's scaling value and by
			// players raised to 0.2. This stub uses neither. Example: 1 player, 600 seconds and no
			// cleared stages gives playerFactor 1 and time 0.506, so the coefficient is 1.506.
			float time = runStopwatch / 60f * 0.0506f * (1f + 0.3f * (players - 1));
			difficultyCoefficient = (playerFactor + time) * MathF.Pow(1.15f, stageClearCount);
			compensatedDifficultyCoefficient = difficultyCoefficient;
		}
		/// <summary>Prices scale with the square of difficulty: cost × coefficient^1.25.</summary>
		public int GetDifficultyScaledCost(int baseCost) => (int)(baseCost * MathF.Pow(difficultyCoefficient, 1.25f));
		public bool CanPickStage(SceneDef scene) => scene && pickableStages.Contains(scene);
		public bool IsExpansionEnabled(ExpansionManagement.ExpansionDef expansion) => expansion && enabledExpansions.Contains(expansion);
		public void BeginGameOver(GameEndingDef ending) { if (isGameOverServer) return; isGameOverServer = true; gameOverEnding = ending; OnClientGameOver(new RunReport { gameEnding = ending }); }
		public virtual void OverrideRuleChoices(RuleChoiceMask mustInclude, RuleChoiceMask mustExclude, ulong runSeed) { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void OnClientGameOver(RunReport runReport) { }
	}

	public class GameEndingDef : UnityEngine.Object { public bool isWin; }
	public class RunReport { public GameEndingDef gameEnding; }

	public class Stage : NetworkBehaviour
	{
		public static Stage instance { get; private set; }
		public static event Action<Stage> onStageStartGlobal;
		public SceneDef sceneDef;
		protected void Start() { instance = this; sceneDef = SceneCatalog.GetSceneDefForCurrentScene(); onStageStartGlobal?.Invoke(this); }
		protected void OnDestroy() { if (instance == this) instance = null; }
	}

	/// <summary>Ticks every fixed frame and raises onFixedUpdate.</summary>
	public class RoR2Application : MonoBehaviour
	{
		public static event Action onFixedUpdate;
		protected void FixedUpdate() => onFixedUpdate?.Invoke();
	}

	public struct NetworkUserId : IEquatable<NetworkUserId>
	{
		public ulong value;
		public NetworkUserId(ulong value) { this.value = value; }
		public bool Equals(NetworkUserId other) => value == other.value;
		public override bool Equals(object obj) => obj is NetworkUserId other && Equals(other);
		public override int GetHashCode() => value.GetHashCode();
	}

	public class NetworkUser : NetworkBehaviour
	{
		public static IReadOnlyList<NetworkUser> readOnlyInstancesList => InstanceTracker.GetInstancesList<NetworkUser>();
		public static event Action<NetworkUser> onNetworkUserLoadedSceneServer;
		public CharacterMaster master;
		public NetworkUserId id;
		public bool isParticipating = true;
		public uint lunarCoins;
		public LocalUser localUser;
		protected void OnEnable() => InstanceTracker.Add(this);
		protected void OnDisable() => InstanceTracker.Remove(this);
		/// <summary>The host's part calls this when the user finished loading the scene.</summary>
		public void LoadedScene() => onNetworkUserLoadedSceneServer?.Invoke(this);
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void DeductLunarCoins(uint count) { lunarCoins -= Math.Min(lunarCoins, count); }
		public void AwardLunarCoins(uint count) { lunarCoins += count; }
	}

	public class LocalUser { public UserProfile userProfile; }
	public static class LocalUserManager
	{
		public static readonly List<LocalUser> localUsers = new List<LocalUser>();
		public static IReadOnlyList<LocalUser> readOnlyLocalUsersList => localUsers;
		public static LocalUser GetFirstLocalUser() => localUsers.Count > 0 ? localUsers[0] : null;
	}

	public class UserProfile
	{
		public SurvivorDef survivorPreference;
		public readonly HashSet<UnlockableDef> unlockables = new HashSet<UnlockableDef>();
		public SurvivorDef GetSurvivorPreference() => survivorPreference;
		public bool HasUnlockable(UnlockableDef def) => def && unlockables.Contains(def);
		public void GrantUnlockable(UnlockableDef def) { if (def) unlockables.Add(def); }
	}
	public class UnlockableDef : UnityEngine.Object { public UnlockableDef(string name) { this.name = name; } }

	public class SurvivorDef : UnityEngine.Object
	{
		public string displayNameToken; public bool hidden;
		public SurvivorDef(string name) { this.name = name; displayNameToken = name.ToUpperInvariant() + "_NAME"; }
		/// <summary>
		/// This always returns true in this stub. The game's check can refuse a survivor that needs
		/// an entitlement the user does not have.
		/// </summary>
		public bool CheckUserHasRequiredEntitlement(LocalUser user) => true;
	}
	public static class SurvivorCatalog
	{
		public static readonly List<SurvivorDef> survivors = new List<SurvivorDef>();
		public static IEnumerable<SurvivorDef> orderedSurvivorDefs => survivors;
	}

	/// <summary>Token lookup: the current language's table, or the token itself when missing.</summary>
	public class Language
	{
		public static Language currentLanguage = new Language();
		public readonly Dictionary<string, string> strings = new Dictionary<string, string>();
		[MethodImpl(MethodImplOptions.NoInlining)]
		public string GetLocalizedStringByToken(string token) => token != null && strings.TryGetValue(token, out var text) ? text : token;
		public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);
	}

	/// <summary>Plain xorshift-based generator: the same seed gives the same sequence.</summary>
	public class Xoroshiro128Plus
	{
		ulong s0, s1;
		public Xoroshiro128Plus(ulong seed) { s0 = Mix(ref seed); s1 = Mix(ref seed); }
		static ulong Mix(ref ulong x) { ulong z = x += 0x9E3779B97F4A7C15UL; z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL; z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL; return z ^ (z >> 31); }
		public ulong Next() { ulong a = s0, b = s1, r = a + b; b ^= a; s0 = ((a << 24) | (a >> 40)) ^ b ^ (b << 16); s1 = (b << 37) | (b >> 27); return r; }
		public float nextNormalizedFloat => (Next() >> 40) / (float)(1UL << 24);
		public int RangeInt(int min, int max) => min + (int)(Next() % (ulong)Math.Max(1, max - min));
	}

	public static class LegacyResourcesAPI
	{
		static readonly Dictionary<string, UnityEngine.Object> assets = new Dictionary<string, UnityEngine.Object>();
		/// <summary>The host's part registers a prefab under its resource path.</summary>
		public static void Register(string path, UnityEngine.Object asset) { assets[path] = asset; UnityEngine.Object.MarkAsAsset(asset); }
		/// <summary>
		/// This returns only what Register stored, and null for any other path or a type that does
		/// not match. The game loads such assets from its own resources.
		/// </summary>
		public static T Load<T>(string path) where T : UnityEngine.Object => assets.TryGetValue(path, out var asset) ? asset as T : null;
	}

	public static class NetworkModCompatibilityHelper { public static string[] networkModList = Array.Empty<string>(); }

	public static class InstanceTracker
	{
		static readonly Dictionary<Type, object> lists = new Dictionary<Type, object>();
		public static List<T> GetInstancesList<T>() where T : MonoBehaviour { if (!lists.TryGetValue(typeof(T), out var list)) lists[typeof(T)] = list = new List<T>(); return (List<T>)list; }
		public static void Add<T>(T item) where T : MonoBehaviour { var list = GetInstancesList<T>(); if (!list.Contains(item)) list.Add(item); }
		public static void Remove<T>(T item) where T : MonoBehaviour => GetInstancesList<T>().Remove(item);
	}

	public static class GameModeCatalog
	{
		public static readonly List<Run> gameModes = new List<Run>();
		public static Run GetGameModePrefabComponent(GameModeIndex index) => (int)index >= 0 && (int)index < gameModes.Count ? gameModes[(int)index] : null;
	}

	public class GoldshoresMissionController : MonoBehaviour
	{
		public static GoldshoresMissionController instance;
		public List<GameObject> beaconInstanceList = new List<GameObject>();
		protected void OnEnable() => instance = this;
		protected void OnDisable() { if (instance == this) instance = null; }
	}
}

namespace RoR2.ExpansionManagement
{
	public class ExpansionDef : UnityEngine.Object { }
}
