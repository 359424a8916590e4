// Stand-in for the game's RoR2 assembly (scene exits, moon escape, portals, trials, fog, objectives), used only to build and run this repo here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
	/// <summary>
	/// A stage exit: Begin starts ExtractExp; UpdateServer moves on to TeleportOut after 2 s and to
	/// Finished after 1 s more, which sets the run's next stage.
	/// </summary>
	public class SceneExitController : NetworkBehaviour
	{
		public enum ExitState { Idle, ExtractExp, TeleportOut, Finished }
		public static bool isRunning;
		public SceneDef destinationScene;
		private ExitState exitState;
		float stateTimer;
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Begin() { if (NetworkServer.active && exitState == ExitState.Idle) SetState(ExitState.ExtractExp); }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetState(ExitState newState)
		{
			if (newState == exitState) return;
			exitState = newState; stateTimer = 0f;
			isRunning = newState != ExitState.Idle;
			if (newState == ExitState.Finished && Run.instance) Run.instance.nextStageScene = destinationScene;
		}
		protected void FixedUpdate() { if (NetworkServer.active) UpdateServer(); }
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void UpdateServer()
		{
			stateTimer += Time.fixedDeltaTime;
			if (exitState == ExitState.ExtractExp && stateTimer >= 2f) SetState(ExitState.TeleportOut);
			else if (exitState == ExitState.TeleportOut && stateTimer >= 1f) SetState(ExitState.Finished);
		}
		protected void OnDestroy() { if (exitState != ExitState.Idle) isRunning = false; }
	}

	/// <summary>The colossus portal's exit: the same three steps as SceneExitController.</summary>
	public class SceneExitControllerColossusPortal : NetworkBehaviour
	{
		public enum ExitState { Idle, ExtractExp, TeleportOut, Finished }
		public SceneDef destinationScene;
		private ExitState exitState;
		float stateTimer;
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Begin() { if (NetworkServer.active && exitState == ExitState.Idle) { exitState = ExitState.ExtractExp; stateTimer = 0f; } }
		protected void FixedUpdate() { if (NetworkServer.active) UpdateServer(); }
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void UpdateServer()
		{
			stateTimer += Time.fixedDeltaTime;
			if (exitState == ExitState.ExtractExp && stateTimer >= 2f) { exitState = ExitState.TeleportOut; stateTimer = 0f; }
			else if (exitState == ExitState.TeleportOut && stateTimer >= 1f) { exitState = ExitState.Finished; if (Run.instance) Run.instance.nextStageScene = destinationScene; }
		}
	}

	public class MultiBodyTrigger : MonoBehaviour { }
	public class FrogController : MonoBehaviour { }

	/// <summary>Places its portal card's prefab beside itself once, if its expansion is on.</summary>
	public class PortalSpawner : MonoBehaviour
	{
		public InteractableSpawnCard portalSpawnCard;
		public ExpansionDef requiredExpansion;
		public InteractableSpawnCard PortalSpawnCard => portalSpawnCard;
		public bool WillSpawn { get; set; } = true;
		public event Action<GameObject> onPortalSpawnedServer;
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool AttemptSpawnPortalServer()
		{
			if (!NetworkServer.active || !WillSpawn || !portalSpawnCard || !portalSpawnCard.prefab || !Run.instance || !Run.instance.IsExpansionEnabled(requiredExpansion)) return false;
			var portal = UnityEngine.Object.Instantiate(portalSpawnCard.prefab, transform.position + new Vector3(0f, 0f, 5f), Quaternion.identity);
			NetworkServer.Spawn(portal); WillSpawn = false;
			onPortalSpawnedServer?.Invoke(portal);
			return true;
		}
	}

	/// <summary>The moon escape: its main state runs until endTime; completing it wins the run.</summary>
	public class EscapeSequenceController : NetworkBehaviour
	{
		public static GameEndingDef escapeEnding = new GameEndingDef { name = "EscapeSequenceSuccess", isWin = true };
		public EntityStateMachine mainStateMachine;
		public float countdownDuration = 240f;
		public bool completed;
		protected void Awake() { mainStateMachine = GetComponent<EntityStateMachine>() ?? gameObject.AddComponent<EntityStateMachine>(); }
		public void BeginEscapeSequence() => mainStateMachine.SetNextState(new EscapeSequenceMainState());
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void CompleteEscapeSequence() { completed = true; if (Run.instance) Run.instance.BeginGameOver(escapeEnding); }
		/// <summary>
		/// In this stub the main state only records endTime and has no FixedUpdate, so the
		/// countdown never ends anything; the real escape state acts when its time runs out.
		/// </summary>
		public class EscapeSequenceMainState : EntityState
		{
			private Run.FixedTimeStamp endTime;
			public override void OnEnter() { base.OnEnter(); endTime = Run.FixedTimeStamp.now + outer.GetComponent<EscapeSequenceController>().countdownDuration; }
		}
	}

	/// <summary>Trial mission: the trial's directors fight while its combat state runs and stop when it exits.</summary>
	public class ArtifactTrialMissionController : MonoBehaviour
	{
		public CombatDirector[] combatDirectors = Array.Empty<CombatDirector>();
		public EntityStateMachine missionStateMachine;
		protected void Awake() { missionStateMachine = GetComponent<EntityStateMachine>() ?? gameObject.AddComponent<EntityStateMachine>(); }
		public class ArtifactTrialMissionControllerBaseState : EntityState
		{
			protected ArtifactTrialMissionController missionController;
			public override void OnEnter() { base.OnEnter(); missionController = outer.GetComponent<ArtifactTrialMissionController>(); }
		}
		private class CombatState : ArtifactTrialMissionControllerBaseState
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			public override void OnEnter() { base.OnEnter(); }
			[MethodImpl(MethodImplOptions.NoInlining)]
			public override void OnExit() { foreach (var director in missionController.combatDirectors) if (director) director.enabled = false; base.OnExit(); }
		}
	}

	/// <summary>Deals each body in the fog a share of its combined health per second.</summary>
	public class FogDamageController : MonoBehaviour
	{
		public List<CharacterBody> bodiesInFog = new List<CharacterBody>();
		public float healthFractionPerSecond = 0.05f;
		protected void FixedUpdate() { if (NetworkServer.active) MyFixedUpdate(Time.fixedDeltaTime); }
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void MyFixedUpdate(float deltaTime)
		{
			for (int i = 0; i < bodiesInFog.Count; i++)
			{
				CharacterBody body = bodiesInFog[i];
				if (!body || !body.healthComponent.alive) continue;
				body.healthComponent.TakeDamage(new DamageInfo { damage = body.healthComponent.fullCombinedHealth * healthFractionPerSecond * deltaTime, position = body.corePosition });
			}
		}
	}

	public class InfiniteTowerRun : Run
	{
		public FogDamageController fogDamageController;
		public int waveIndex;
	}
}

namespace RoR2.UI
{
	/// <summary>Collects the objective rows of a master from every source.</summary>
	public class ObjectivePanelController : MonoBehaviour
	{
		public struct ObjectiveSourceDescriptor { public UnityEngine.Object source; public CharacterMaster master; public Type objectiveType; }
		public abstract class ObjectiveTracker
		{
			public ObjectiveSourceDescriptor sourceDescriptor;
			protected abstract string GenerateString();
			protected abstract bool IsDirty();
			public string GetString() => GenerateString();
		}
		public static event Action<CharacterMaster, List<ObjectiveSourceDescriptor>> collectObjectiveSources;
		/// <summary>The rows the panel shows for this master.</summary>
		public static List<string> GetObjectiveStrings(CharacterMaster master)
		{
			var sources = new List<ObjectiveSourceDescriptor>(); collectObjectiveSources?.Invoke(master, sources);
			var lines = new List<string>();
			foreach (var source in sources) { var tracker = (ObjectiveTracker)Activator.CreateInstance(source.objectiveType); tracker.sourceDescriptor = source; lines.Add(tracker.GetString()); }
			return lines;
		}
	}
}
