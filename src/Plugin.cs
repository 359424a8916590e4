/*
 * Starts the plugin: it builds each feature with callbacks that read shared state, registers the
 * PhaseMessage protocol once per process, and hooks run, stage, scene, body and user events. At
 * each run start the server reloads config and freezes one PhaseSettings snapshot. Broadcast
 * pushes that snapshot to clients on events and about once a second, and clients adopt it through
 * Receive. Stage-scoped feature state is reset on scene changes, run start and run end, and
 * OnDestroy undoes the hooks and registrations.
 */
using BepInEx;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace DalsaNia;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(R2API.Networking.NetworkingAPI.PluginGUID)]
public sealed class Plugin : BaseUnityPlugin
{
	public const string PluginGuid = "com.valteto.ror2.belvinextweaks";
	public const string PluginName = "DalsaNia";
	public const string PluginVersion = "1.0.3";
	const string NetworkKey = PluginGuid + ";" + PluginVersion;
	Configuration configuration; bool ownsNetworkKey;
	/// <summary>
	/// messageRegistered is static so the message type is registered with R2API only once per
	/// process. On clients, remote holds a copy of the last accepted server message, which the
	/// Bazaar, teleporter and moon features read.
	/// </summary>
	static bool messageRegistered; PhaseSettings activeSettings; PhaseMessage remote;
	internal RunSettings ServerSettings { get; private set; }
	DepartureFeature departures; TeleporterFeature teleporters; BazaarFeature bazaar; AmbryFeature ambry;
	AbilityCurseFeature abilityCurse; HealingFeature healing; EnemyEconomyFeature economy;
	HealingEconomyDescriptions healingDescriptions;
	OpeningChampionFeature opening; FogFeature fog; MoonFeature moon;
	EclipseAccessFeature eclipseAccess;
	readonly IncomeFeature income = new IncomeFeature();
	/// <summary>
	/// syncTimer counts down to the next periodic broadcast. ResetStage zeroes it, so the first
	/// server step after a scene change broadcasts at once.
	/// </summary>
	bool stageReady; float syncTimer;

	void Awake()
	{
		configuration = new Configuration(Config);
		eclipseAccess = new EclipseAccessFeature(Logger);
		eclipseAccess.Enable();
		if (!messageRegistered)
		{
			if (!NetworkingAPI.RegisterMessageType<PhaseMessage>())
				throw new InvalidOperationException("Could not register DalsaNia settings protocol.");
			messageRegistered = true;
		}
		PhaseMessage.Receiver = Receive;
		// Features get lambdas rather than the settings object, so they always see the current
		// snapshot, including one replaced after an E2 failure or by a client receive.
		departures = new DepartureFeature(() => activeSettings, Logger); departures.Enable();
		bazaar = new BazaarFeature(() => activeSettings, () => remote, Broadcast, Logger); bazaar.Enable();
		abilityCurse = new AbilityCurseFeature(() => activeSettings, DescriptionSettings, Logger);
		abilityCurse.Enable();
		ambry = new AmbryFeature(() => activeSettings, Logger);
		ambry.Enable();
		opening = new OpeningChampionFeature(() => activeSettings, DescriptionSettings, Logger);
		opening.Enable();
		healing = new HealingFeature(() => activeSettings, Logger);
		healing.Enable();
		economy = new EnemyEconomyFeature(() => activeSettings, Logger);
		economy.Enable();
		healingDescriptions = new HealingEconomyDescriptions(DescriptionSettings);
		teleporters = new TeleporterFeature(
			() => activeSettings, DescriptionSettings, () => remote, Broadcast, E2Failed, Logger);
		teleporters.Enable();
		fog = new FogFeature(() => activeSettings, Logger); fog.Enable();
		moon = new MoonFeature(() => activeSettings, () => remote, Broadcast, Logger); moon.Enable();
		// Adds this name-and-version key to the game's network mod list only once. ownsNetworkKey
		// records whether this instance added it.
		if (!NetworkModCompatibilityHelper.networkModList.Contains(NetworkKey))
		{
			NetworkModCompatibilityHelper.networkModList =
				NetworkModCompatibilityHelper.networkModList.Append(NetworkKey).ToArray();
			ownsNetworkKey = true;
		}
		Run.onRunStartGlobal += OnRunStart; Run.onRunDestroyGlobal += OnRunDestroy;
		Stage.onStageStartGlobal += StageStarted; SceneManager.activeSceneChanged += SceneChanged;
		CharacterBody.onBodyStartGlobal += BodyStarted; NetworkUser.onNetworkUserLoadedSceneServer += UserLoaded;
		Logger.LogInfo(PluginName + " " + PluginVersion + ": F01/F02 hooks=" + departures.Ready +
			", F03 hooks=" + teleporters.Ready + ", E2 patch=" + teleporters.E2Ready +
			", F04/F05 hooks=" + bazaar.Ready + ". F06 hooks=" + ambry.Ready +
			", E1 patches=" + opening.Ready + ". E8 source hooks=" + abilityCurse.Ready +
			". E5 hooks=" + healing.Ready + ", E6 hooks=" + economy.Ready +
			". F08 hooks=" + fog.Ready + ", F07/F09 hooks=" + moon.Ready +
			". Eclipse access=" + eclipseAccess.Ready + ".");
		if (Run.instance) Logger.LogWarning("Loaded during a run; settings will be captured at the next run start.");
	}
	PhaseSettings DescriptionSettings()
	{
		// During a run this returns the active snapshot. Outside a run it builds a preview from
		// the current config, and inside a run with no snapshot yet it returns null.
		if (activeSettings != null) return activeSettings;
		return Run.instance || configuration == null ? null : PhaseSettings.From(configuration.Snapshot(),
			departures?.Ready == true, teleporters?.Ready == true, teleporters?.E2Ready == true,
			bazaar?.Ready == true, ambry?.Ready == true, opening?.Ready == true, abilityCurse?.Ready == true,
			healing?.Ready == true, economy?.Ready == true, fog?.Ready == true, moon?.Ready == true);
	}
	void OnRunStart(Run run)
	{
		// Cleared before the server check so a client never keeps settings from an earlier run;
		// clients then wait for Receive.
		ResetStage(); remote = null; activeSettings = null;
		if (!NetworkServer.active || configuration == null) return;
		try { Config.Reload(); } catch (Exception error) { Logger.LogWarning("Could not reload config; using currently bound values: " + error.Message); }
		ServerSettings = configuration.Snapshot();
		if (run is EclipseRun) Logger.LogInfo("Eclipse run started with difficulty " + run.selectedDifficulty + ".");
		bazaar?.BeginRun(run.seed);
		opening?.BeginRun(); economy?.BeginRun(); fog?.ResetRun();
		// Config is read only here, so edits made later in the run take effect at the next run
		// start.
		activeSettings = PhaseSettings.From(ServerSettings, departures?.Ready == true,
			teleporters?.Ready == true, teleporters?.E2Ready == true, bazaar?.Ready == true,
			ambry?.Ready == true, opening?.Ready == true, abilityCurse?.Ready == true,
			healing?.Ready == true, economy?.Ready == true, fog?.Ready == true, moon?.Ready == true);
		Logger.LogInfo("Run settings frozen: F01=" + activeSettings.Income + ", F02=" +
			activeSettings.Scanner + ", F03=" + activeSettings.StageWide + ", F04=" +
			activeSettings.BazaarRefresh + ", F05=" + activeSettings.Heresy + ", F06=" + activeSettings.Ambry +
			", E1=" + activeSettings.OpeningChampion + ", E5=" + activeSettings.HealingOverTime +
			", E6=" + activeSettings.EnemyGoldGrowth + ", E8=" + activeSettings.AbilityCurseExemption +
			", F07=" + activeSettings.ShipBoarding + ", F08=" + activeSettings.SimulacrumFog +
			", F09=" + activeSettings.MoonPortal + ", E2Enabled=" + activeSettings.E2Enabled +
			", E2Replacement=" + activeSettings.E2Replacement +
			". All implemented features use this frozen snapshot.");
		// Sends at once so clients already in the run get the frozen settings without waiting for
		// the periodic sync.
		Broadcast();
	}
	void OnRunDestroy(Run run) { ResetStage(); economy?.EndRun(); fog?.ResetRun(); ServerSettings = null; activeSettings = null; remote = null; }
	/// <summary>
	/// stageReady holds back the income and opening ticks in FixedUpdate until a Stage has actually
	/// started after a scene change.
	/// </summary>
	void StageStarted(Stage stage) { stageReady = true; opening?.StageStarted(stage); moon?.StageStarted(); Broadcast(); }
	void SceneChanged(Scene previous, Scene next) { ResetStage(); }
	/// <summary>
	/// Also drops remote, so clients ignore state from the previous scene until the next broadcast
	/// arrives.
	/// </summary>
	void ResetStage() { stageReady = false; income.Reset(); departures?.Reset(); teleporters?.Reset(); bazaar?.ResetVisit(); ambry?.Reset(); opening?.ResetStage(); abilityCurse?.Reset(); healing?.Reset(); economy?.Reset(); moon?.Reset(); remote = null; syncTimer = 0; }
	void BodyStarted(CharacterBody body) { if (NetworkServer.active) { income.BodyStarted(body); healing?.BodyStarted(body); } }
	void UserLoaded(NetworkUser user) { Broadcast(); }
	void FixedUpdate()
	{
		// Gameplay ticks run only on the server and only while a run and a snapshot exist.
		if (!NetworkServer.active || activeSettings == null || !Run.instance) return;
		float seconds = Time.fixedDeltaTime;
		departures?.Tick(seconds);
		healing?.Tick(seconds);
		moon?.Tick(seconds);
		if (stageReady)
		{
			// A committed departure or moon transition reaches the income and opening ticks as a
			// single flag.
			bool transitionActive = departures?.Committed == true || moon?.TransitionCommitted == true;
			income.Tick(activeSettings, transitionActive, seconds);
			opening?.Tick(seconds, transitionActive);
		}
		syncTimer -= seconds;
		// Resends about once a second for clients that missed an event-driven broadcast.
		if (syncTimer <= 0) { syncTimer = 1; Broadcast(); }
	}
	void LateUpdate()
	{
		// Presentation updates run every frame on every peer, server or client.
		teleporters?.UpdatePresentation();
		moon?.UpdatePresentation();
		eclipseAccess?.Tick();
	}
	void Broadcast()
	{
		if (!NetworkServer.active || !Run.instance || activeSettings == null) return;
		// A zero teleporter id marks stage-wide state inactive; StageId is 0 when no Stage exists
		// yet.
		uint teleporterId = teleporters?.ServerWideId ?? 0;
		new PhaseMessage { Version = PhaseMessage.Protocol, RunId = Run.instance.netId.Value,
			Seed = Run.instance.seed, StageId = Stage.instance ? Stage.instance.netId.Value : 0,
			TeleporterId = teleporterId, StageWideActive = teleporterId != 0, Settings = activeSettings,
			MoonControllerId = moon?.ControllerId ?? 0, MoonBoardingActive = moon?.BoardingVisible == true,
			MoonAboard = moon?.Aboard ?? 0, MoonLiving = moon?.Living ?? 0, MoonPending = moon?.Pending ?? 0,
			BazaarRefresherId = bazaar?.RefresherId ?? 0,
			BazaarUsedUserIds = bazaar?.UsedUserIds ?? Array.Empty<uint>() }
			.Send(NetworkDestination.Clients);
	}
	void Receive(PhaseMessage message)
	{
		// Accepts only messages for the current run's network id and seed, with the matching
		// protocol version.
		if (!Run.instance || !message.MatchesRun(Run.instance.netId.Value, Run.instance.seed)) return;
		activeSettings = message.Settings;
		// Kept as a copy so the cached state has its own Bazaar id array, separate from the
		// received message.
		remote = message.Copy();
	}
	void E2Failed(Exception error)
	{
		Logger.LogError("E2 unavailable until plugin reload; restoring vanilla E2 and suppressing F03 at E2+: " + error);
		// Only E2 switches back to vanilla; the new settings are broadcast at once so clients
		// follow.
		if (activeSettings != null) activeSettings = activeSettings.WithVanillaE2();
		Broadcast();
	}
	void OnDestroy()
	{
		Run.onRunStartGlobal -= OnRunStart; Run.onRunDestroyGlobal -= OnRunDestroy;
		Stage.onStageStartGlobal -= StageStarted; SceneManager.activeSceneChanged -= SceneChanged;
		CharacterBody.onBodyStartGlobal -= BodyStarted; NetworkUser.onNetworkUserLoadedSceneServer -= UserLoaded;
		// Clearing Receiver stops client messages from reaching a destroyed plugin.
		PhaseMessage.Receiver = null; ResetStage(); eclipseAccess?.Dispose(); departures?.Dispose(); teleporters?.Dispose(); bazaar?.Dispose(); ambry?.Dispose();
		opening?.Dispose(); abilityCurse?.Dispose(); healing?.Dispose(); economy?.Dispose(); healingDescriptions?.Dispose(); fog?.Dispose(); moon?.Dispose();
		ServerSettings = null; activeSettings = null;
		// Removes the key only if this instance added it, so an entry added elsewhere stays.
		if (ownsNetworkKey) NetworkModCompatibilityHelper.networkModList =
			NetworkModCompatibilityHelper.networkModList.Where(key => !string.Equals(key, NetworkKey, StringComparison.Ordinal)).ToArray();
	}
}
