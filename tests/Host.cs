using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using R2API.Networking;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DalsaNia.Tests;

/// <summary>The host's part shared by the tests: loader, scenes, runs, players, engine steps and the client side.</summary>
internal static class Host
{
	internal static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.PluginGuid + ".cfg");

	/// <summary>A fresh engine and game state, then the plug-in created as the loader does.</summary>
	internal static Plugin Start(string config = null)
	{
		EngineLoop.Reset(); Logger.Clear(); NetworkingAPI.ClearOutbox(); EffectManager.spawned.Clear();
		LocalUserManager.localUsers.Clear(); SurvivorCatalog.survivors.Clear(); Language.currentLanguage.strings.Clear();
		if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
		if (config != null) { Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)); File.WriteAllText(ConfigPath, config); }
		var loader = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(loader);
		return loader.AddComponent<Plugin>();
	}

	internal static void Stop(Plugin plugin) { UnityEngine.Object.DestroyImmediate(plugin.gameObject); if (Run.instance) UnityEngine.Object.DestroyImmediate(Run.instance.gameObject); }

	/// <summary>Loads the scene, then starts a run of type T and a stage in it (one engine frame).</summary>
	internal static T StartRun<T>(string scene = "golemplains", DifficultyIndex difficulty = DifficultyIndex.Normal, ulong seed = 7, SceneType type = SceneType.Stage) where T : Run
	{
		LoadScene(scene, type);
		var run = new GameObject("Run").AddComponent<T>(); run.seed = seed; run.selectedDifficulty = difficulty;
		UnityEngine.Object.DontDestroyOnLoad(run.gameObject); NetworkServer.Spawn(run.gameObject);
		NetworkServer.Spawn(new GameObject("Stage").AddComponent<Stage>().gameObject);
		Step(1); return run;
	}

	internal static void LoadScene(string scene, SceneType type = SceneType.Stage)
	{ if (SceneCatalog.FindSceneDef(scene) == null) SceneCatalog.Register(new SceneDef(scene, type)); SceneManager.LoadScene(scene); }

	internal static void NewStage(string scene, SceneType type = SceneType.Stage) { LoadScene(scene, type); NetworkServer.Spawn(new GameObject("Stage").AddComponent<Stage>().gameObject); Step(1); }

	/// <summary>A participating user with a master and a living, player-controlled body at the position.</summary>
	internal static CharacterBody AddPlayer(Vector3 position = default, uint money = 0)
	{
		var userObject = new GameObject("NetworkUser"); UnityEngine.Object.DontDestroyOnLoad(userObject);
		var user = userObject.AddComponent<NetworkUser>(); user.id = new NetworkUserId((ulong)NetworkUser.readOnlyInstancesList.Count + 1); NetworkServer.Spawn(userObject);
		var master = new GameObject("PlayerMaster").AddComponent<CharacterMaster>(); master.teamIndex = TeamIndex.Player; master.money = money; user.master = master;
		UnityEngine.Object.DontDestroyOnLoad(master.gameObject);
		var body = master.SpawnBody(position); body.isPlayerControlled = true; body.gameObject.AddComponent<Interactor>();
		return body;
	}

	/// <summary>A body of the team, with a master when it should pay gold on death.</summary>
	internal static CharacterBody AddMonster(Vector3 position = default, TeamIndex team = TeamIndex.Monster, uint gold = 0)
	{
		var master = new GameObject("MonsterMaster").AddComponent<CharacterMaster>(); master.teamIndex = team;
		var body = master.SpawnBody(position); body.gameObject.AddComponent<DeathRewards>().goldReward = gold;
		return body;
	}

	internal static void Step(int frames) => EngineLoop.Step(frames);
	internal static void Seconds(float seconds) => EngineLoop.Step((int)Math.Round(seconds / Time.fixedDeltaTime));

	/// <summary>Kills the body with a hit from the attacker.</summary>
	internal static void Kill(CharacterBody victim, CharacterBody attacker) =>
		victim.healthComponent.TakeDamage(new DamageInfo { damage = victim.healthComponent.health + 1, attacker = attacker ? attacker.gameObject : null });

	/// <summary>Acts as a client: delivers every message the host broadcast, with NetworkServer.active false.</summary>
	internal static void DeliverToClient()
	{
		var messages = NetworkingAPI.Outbox.ToArray(); NetworkingAPI.ClearOutbox(); NetworkServer.active = false;
		try { foreach (var message in messages) NetworkingAPI.Deliver(message.Type, message.Bytes); } finally { NetworkServer.active = true; }
	}

	internal static string[] Log(string part) => Logger.Lines.Where(line => line.Contains(part)).ToArray();
}
