/*
 * Applies two optional rules to the Moon stage of a plain or Eclipse run, driven from the host. In
 * the first, ship boarding, the stock escape-ship charge zone is replaced by a count of living
 * players inside the ship's hangar, and the escape completes when that count satisfies the
 * boarding clock. In the second, the Moon portal, the frog's Deep Void portal is spawned
 * automatically once the escape begins, and frog purchases are held back while that runs. Enable
 * installs the hooks once, StageStarted and Tick locate and drive the scene objects, and Reset
 * returns every changed native object to its saved state. Clients only render the objective row
 * from a synced message.
 */
using BepInEx.Logging;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace DalsaNia {

/// <summary>The two Moon rules, isolated from every other stage.</summary>
internal sealed class MoonFeature : IDisposable {
  /// <summary>
  /// Transform under the Moon2DropshipZone root; player core positions are converted into its local
  /// space before the hangar test.
  /// </summary>
  internal const string BayPath = "RescueshipMoon/escapeship/DropshipArmature/ROOT/Base";
  internal const string ZonePath = "HoldoutZoneContainer/HoldoutZone";
  /// <summary>
  /// Masters seen alive with a player body this stage, so a master with no body later counts as
  /// pending only if it was once seen here; cleared on Reset.
  /// </summary>
  private readonly HashSet<CharacterMaster> humanMasters = new HashSet<CharacterMaster>();
  private readonly Func<PhaseSettings> settings;
  private readonly Func<PhaseMessage> remote;
  private readonly Action changed;
  private readonly ManualLogSource log;
  private ILHook exitStateHook;
  private Type mainType;
  private FieldInfo deadline;
  private FieldInfo requiredExpansion;
  /// <summary>
  /// Once its Route leaves None, ship completion and portal exits are decided; a fresh gate is
  /// created on every Reset.
  /// </summary>
  private MoonTransitionGate gate = new MoonTransitionGate();
  private readonly BoardingClock boarding = new BoardingClock();
  private EscapeSequenceController escape;
  private HoldoutZoneController zone;
  private Transform bay;
  private Transform holdoutState;
  private MultiBodyTrigger nativeAllPlayers;
  /// <summary>
  /// Enabled state of the native all-players trigger captured at discovery, written back on Reset.
  /// </summary>
  private bool triggerEnabled;
  private bool geometry;
  private bool observed;
  private bool completing;
  /// <summary>
  /// Lets the original escape completion pass through the Complete hook at most once per stage.
  /// </summary>
  private bool completionInvoked;
  private bool discoveringFailed;
  private bool indicatorActive;
  private bool ringActive;
  private bool leasedPresentation;
  private GameObject chargeIndicator;
  private GameObject ring;
  private FrogController frog;
  private PortalSpawner spawner;
  private PurchaseInteraction frogPurchase;
  private GameObject portal;
  private SceneDef portalDestination;
  /// <summary>
  /// Above zero while the hooked portal spawn runs, so a nested call inside it returns false.
  /// </summary>
  private int attemptDepth;
  private bool spawning;
  private bool portalFinished;
  private bool portalWarned;
  private int portalAttempts;
  private float searchTimer;
  private float portalTimer;
  private float portalElapsed;
  internal bool Ready { get; private set; }
  internal int Aboard { get; private set; }
  internal int Living { get; private set; }
  internal int Pending { get; private set; }
  internal bool TransitionCommitted => gate.Route != MoonRoute.None;
  /// <summary>
  /// Zero when no controller is known; a client message must match this id.
  /// </summary>
  internal uint ControllerId => escape ? escape.netId.Value : 0;
  /// <summary>
  /// Only the base Run type or EclipseRun qualifies, not other Run subclasses, and only in the
  /// scene cached as moon2.
  /// </summary>
  private bool MoonScene => Run.instance && (Run.instance.GetType() == typeof(Run) || Run.instance is RoR2.EclipseRun) && SceneCatalog.GetSceneDefForCurrentScene()?.cachedName == "moon2";
  /// <summary>
  /// observed becomes true only after Tick has seen the main escape state, so nothing is blocked
  /// before the escape has started.
  /// </summary>
  private bool Scope => Ready && NetworkServer.active && MoonScene && escape && observed && (settings()?.ShipBoarding == true || settings()?.MoonPortal == true);
  private bool Main => escape && escape.mainStateMachine && escape.mainStateMachine.state?.GetType() == mainType;
  /// <summary>
  /// Reads endTime from the live state by reflection; because of the &amp;&amp;, the cast runs only
  /// while Main holds.
  /// </summary>
  private bool Expired => Main && ((Run.FixedTimeStamp)deadline.GetValue(escape.mainStateMachine.state)).hasPassed;
  internal bool BoardingVisible {
    get {
      if (!geometry || !MoonScene || settings()?.ShipBoarding != true || !escape) return false;
      // A client trusts the host message only when both the stage netId and the controller id
      // match, so a message left from an earlier stage hides the row.
      if (!NetworkServer.active) {
        var message = remote();
        return message != null && Stage.instance && message.StageId == Stage.instance.netId.Value && ControllerId != 0 &&
               message.MoonControllerId == ControllerId && message.MoonBoardingActive;
      }
      return Main && holdoutState && holdoutState.gameObject.activeInHierarchy && !Run.instance.isGameOverServer && gate.Route == MoonRoute.None;
    }
  }

  internal MoonFeature(Func<PhaseSettings> settings, Func<PhaseMessage> remote, Action changed, ManualLogSource log) {
    this.settings = settings; this.remote = remote; this.changed = changed; this.log = log;
  }

  internal void Enable() {
    try {
      // All reflection lookups run before any hook is attached; any failure lands in the catch,
      // where Dispose detaches whatever was added and Ready stays false.
      mainType = typeof(EscapeSequenceController).GetNestedType("EscapeSequenceMainState", BindingFlags.NonPublic | BindingFlags.Public) ?? throw new MissingMemberException("EscapeSequenceMainState");
      deadline = mainType.GetField("endTime", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public) ?? throw new MissingFieldException("EscapeSequenceMainState.endTime");
      // Expired casts this field to Run.FixedTimeStamp, so any other type is refused here.
      if (deadline.FieldType != typeof(Run.FixedTimeStamp)) throw new InvalidOperationException("Moon deadline schema changed.");
      requiredExpansion = typeof(PortalSpawner).GetField("requiredExpansion", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public) ?? throw new MissingFieldException("PortalSpawner.requiredExpansion");
      var setState = typeof(SceneExitController).GetMethod("SetState", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public) ?? throw new MissingMethodException("SceneExitController.SetState");
      // The IL prologue passes the argument to PermitExitState as an int, which is valid only for
      // a single enum parameter backed by int.
      if (setState.ReturnType != typeof(void) || setState.GetParameters().Length != 1 || !setState.GetParameters()[0].ParameterType.IsEnum ||
          Enum.GetUnderlyingType(setState.GetParameters()[0].ParameterType) != typeof(int)) throw new InvalidOperationException("Scene-exit state signature changed.");
      // Prepends a check to SetState: it loads this and the new state, calls PermitExitState,
      // branches to the original first instruction on true, and returns before any original code
      // on false, so the state change is dropped.
      exitStateHook = new ILHook(setState, il => {
        var cursor = new ILCursor(il);
        var cont = cursor.Next;
        cursor.Emit(OpCodes.Ldarg_0); cursor.Emit(OpCodes.Ldarg_1);
        cursor.EmitDelegate<Func<SceneExitController, int, bool>>(PermitExitState);
        cursor.Emit(OpCodes.Brtrue, cont);
        cursor.Emit(OpCodes.Ret);
      });
      On.RoR2.SceneExitController.Begin += ExitBegin;
      On.RoR2.EscapeSequenceController.CompleteEscapeSequence += Complete;
      On.RoR2.HoldoutZoneController.DoUpdate += Charge;
      On.RoR2.HoldoutZoneController.OnCollectObjectiveSources += FilterObjectives;
      ObjectivePanelController.collectObjectiveSources += Objectives;
      On.RoR2.PortalSpawner.AttemptSpawnPortalServer += AttemptPortal;
      On.RoR2.PurchaseInteraction.OnInteractionBegin += Purchase;
      // Routes objective text through this instance; cleared in Dispose.
      BoardShipObjectiveTracker.Describe = Describe;
      Ready = true;
    } catch (Exception exception) {
      Dispose(); log.LogError("F07/F09 unavailable; native Moon escape and frog retained: " + exception);
    }
  }

  /// <summary>
  /// Reset runs first so references and native settings from the previous stage are restored before
  /// new ones are found.
  /// </summary>
  internal void StageStarted() { Reset(); Discover(); }

  private void Discover() {
    // After one failure per stage, discovery is not retried; Tick otherwise retries every half
    // second while escape is null.
    if (!Ready || !MoonScene || discoveringFailed) return;
    try {
      var roots = SceneManager.GetActiveScene().GetRootGameObjects();
      // Single throws when the root name matches zero or several objects, which sends control to
      // the catch.
      escape = roots.Single(root => root.name == "EscapeSequenceController").GetComponent<EscapeSequenceController>();
      if (!escape) throw new InvalidOperationException("Moon escape controller missing.");
      var zoneRoot = roots.Single(root => root.name == "Moon2DropshipZone").transform;
      bay = zoneRoot.Find(BayPath); zone = zoneRoot.Find(ZonePath)?.GetComponent<HoldoutZoneController>();
      holdoutState = zoneRoot.Find("States/Holdout"); nativeAllPlayers = zoneRoot.Find("States/WaitForPlayers/ServerLogic/AllPlayersTrigger")?.GetComponent<MultiBodyTrigger>();
      chargeIndicator = zoneRoot.Find("States/Holdout/RescueshipChargingIndicator")?.gameObject;
      if (!bay || !zone || !holdoutState || !nativeAllPlayers || !chargeIndicator) throw new InvalidOperationException("Moon ship hierarchy differs from the inspected scene.");
      var baseCollider = bay.Find("Collision, Base")?.GetComponent<MeshCollider>(); var tailCollider = bay.Find("Tail/Collision, Tail")?.GetComponent<MeshCollider>();
      // Mesh names, collider positions within 0.03 units, a 60 second charge and a 40 unit radius
      // must all match; any mismatch leaves geometry false, while an escape already assigned stays
      // usable for the portal rule.
      if (!baseCollider || !tailCollider || !baseCollider.sharedMesh || !tailCollider.sharedMesh || baseCollider.sharedMesh.name != "DropshipCollisionBase" ||
          tailCollider.sharedMesh.name != "DropshipCollisionTail" || Vector3.Distance(baseCollider.transform.localPosition, new Vector3(0f, 8.62f, -0.96f)) > .03f ||
          Vector3.Distance(tailCollider.transform.localPosition, new Vector3(.09f, 3.11f, -1.17f)) > .03f ||
          zone.baseChargeDuration != 60f || zone.baseRadius != 40f) throw new InvalidOperationException("Moon ship collision/holdout geometry changed; native charging retained.");
      geometry = true; triggerEnabled = nativeAllPlayers.enabled;
    } catch (Exception exception) {
      geometry = false; discoveringFailed = true;
      log.LogWarning("F07 layout unavailable; native charging retained. F09 can still use the escape controller: " + exception.Message);
    }
  }

  private bool OwnZone(HoldoutZoneController candidate) => Ready && geometry && MoonScene && settings()?.ShipBoarding == true && candidate == zone;

  /// <summary>
  /// Skipping the original for the owned zone means native charging never advances while ship
  /// boarding is on.
  /// </summary>
  private void Charge(On.RoR2.HoldoutZoneController.orig_DoUpdate orig, HoldoutZoneController self, float delta) {
    if (!OwnZone(self)) orig(self, delta);
  }

  private void ExitBegin(On.RoR2.SceneExitController.orig_Begin orig, SceneExitController self) { if (!Scope || gate.MayBegin(self)) orig(self); }

  /// <summary>
  /// Out of scope, or for the state value 0, every change passes. Otherwise the gate must allow the
  /// controller, and an exit whose destination the run can pick must also win the portal route,
  /// which raises changed.
  /// </summary>
  private bool PermitExitState(SceneExitController self, int state) {
    if (!Scope || state == 0) return true;
    if (!gate.MayBegin(self)) return false;
    if (self.destinationScene && Run.instance.CanPickStage(self.destinationScene)) {
      bool permitted = gate.PermitPortal(self);
      if (permitted) changed();
      return permitted;
    }
    return true;
  }

  private void Complete(On.RoR2.EscapeSequenceController.orig_CompleteEscapeSequence orig, EscapeSequenceController self) {
    // Falls through to the native completion for other controllers, or when both rules are off or
    // settings are null.
    if (!Ready || !MoonScene || self != escape || settings() == null || (!settings().ShipBoarding && !settings().MoonPortal)) { orig(self); return; }
    // Blocked when already run once, when the main state is not active or has expired, while a
    // scene exit runs, or after the portal route was chosen.
    if (completionInvoked || !Main || Expired || SceneExitController.isRunning || gate.Route == MoonRoute.Portal) return;
    bool boardable = settings()?.ShipBoarding == true && geometry;
    // With boarding usable, only the call made from Tick, marked by completing, gets through, so
    // native triggers cannot end the escape.
    if (boardable && !completing) return;
    if (!boardable && !gate.TryShip(self)) return;
    completionInvoked = true;
    orig(self);
    changed();
  }

  internal void Tick(float delta) {
    if (!Ready || !MoonScene || settings() == null) return;
    if (!escape && !discoveringFailed) {
      searchTimer -= delta;
      if (searchTimer <= 0f) { searchTimer = .5f; Discover(); }
    }
    if (!escape) return;
    if (Main) observed = true;
    // Any failed condition resets the boarding clock, so its debounce starts again from zero.
    if (!Scope || !Main || Expired || Run.instance.isGameOverServer || SceneExitController.isRunning || gate.Route != MoonRoute.None) {
      boarding.Reset(); return;
    }
    if (settings().MoonPortal) PortalTick(delta);
    if (!geometry || !settings().ShipBoarding) return;
    // Set every tick while boarding drives completion; Reset restores the saved value.
    nativeAllPlayers.enabled = false;
    int oldAboard = Aboard, oldLiving = Living, oldPending = Pending;
    Living = Pending = Aboard = 0;
    foreach (var user in NetworkUser.readOnlyInstancesList) {
      if (!user || !user.isParticipating || !user.master) continue;
      var master = user.master; var body = master.GetBody();
      if (body && body.isPlayerControlled && !body.IsDrone && body.healthComponent && body.healthComponent.alive) {
        humanMasters.Add(master); Living++;
        var localPosition = bay.InverseTransformPoint(body.corePosition);
        if (RemainingRules.InsideBay(localPosition.x, localPosition.y, localPosition.z)) Aboard++;
      } else if (master.IsExtraLifePendingServer() || (!body && humanMasters.Contains(master) && !master.IsDeadAndOutOfLivesServer())) Pending++;
    }
    if (oldAboard != Aboard || oldLiving != Living || oldPending != Pending) changed();
    bool state = holdoutState.gameObject.activeInHierarchy;
    // While the holdout state is inactive, -1 goes to the clock in place of the aboard count.
    if (boarding.Step(state ? Aboard : -1, Living, Pending, delta, settings().BoardingDebounce) && gate.TryShip(escape)) {
      // completing is true only for this call, so the Complete hook lets it through; finally
      // clears it even if completion throws.
      completing = true; try { escape.CompleteEscapeSequence(); } finally { completing = false; }
    }
  }
  /// <summary>
  /// Polls every half second until finished. A missing frog or a spawner that is not ready stops
  /// the rule after 15 seconds, and placement gets at most three attempts.
  /// </summary>
  private void PortalTick(float delta) {
    if (portalFinished) return;
    portalElapsed += delta;
    portalTimer -= delta;
    if (portalTimer > 0f) return;
    portalTimer = .5f;
    if (!frog) {
      // A frog is taken only when exactly one match exists in the escape controller's scene.
      var candidates = UnityEngine.Object.FindObjectsOfType<FrogController>().Where(value => value.gameObject.scene == escape.gameObject.scene && value.name.Replace("(Clone)", "") == "FrogInteractable").ToArray();
      if (candidates.Length == 1) { frog = candidates[0]; spawner = frog.GetComponent<PortalSpawner>(); frogPurchase = frog.GetComponent<PurchaseInteraction>(); }
    }
    if (!frog || !spawner || !frogPurchase) { if (portalElapsed >= 15f) PortalStop("native frog/spawner was not available after escape began"); return; }
    var card = spawner.PortalSpawnCard;
    var exit = (card && card.prefab) ? card.prefab.GetComponent<SceneExitController>() : null;
    var required = (ExpansionDef)requiredExpansion.GetValue(spawner);
    if (!card || card.name != "iscDeepVoidPortal" || !exit || !exit.destinationScene || exit.destinationScene.cachedName != "voidraid") {
      PortalStop("frog destination/card differs from inspected assets"); return;
    }
    // An unavailable expansion or destination ends the rule with an info message only, leaving
    // portalWarned unset.
    if (!required || !Run.instance.IsExpansionEnabled(required) || !Run.instance.CanPickStage(exit.destinationScene)) {
      portalFinished = true; log.LogInfo("F09: Deep Void destination/expansion is unavailable; automatic portal skipped."); return;
    }
    portalDestination = exit.destinationScene;
    portal = FindPortal(portalDestination);
    if (portal) { FinishPortal(); return; }
    if (!spawner.WillSpawn) { if (portalElapsed >= 15f) PortalStop("native spawner content/stage gates did not become ready"); return; }
    if (portalAttempts >= 3) { PortalStop("native portal placement failed three times"); return; }
    portalAttempts++;
    spawning = true;
    // Subscribed only for this attempt; it records the spawned portal and disables the frog
    // purchase.
    void Spawned(GameObject value) {
      portal = value;
      if (frogPurchase) frogPurchase.SetAvailable(false);
    }
    spawner.onPortalSpawnedServer += Spawned;
    try {
      if (spawner.AttemptSpawnPortalServer()) {
        if (!portal) portal = FindPortal(exit.destinationScene);
        if (portal) FinishPortal();
      } else if (!portal) {
        // A false return with no portal sets WillSpawn again so the next poll can retry, within
        // the attempt limit.
        spawner.WillSpawn = true;
      }
    } catch (Exception exception) {
      // The portal may exist even though a later native callback threw, so it is looked up before
      // the rule is stopped.
      if (!portal && portalDestination) portal = FindPortal(portalDestination);
      if (portal) { FinishPortal(); log.LogWarning("F09 portal exists despite a native downstream callback failure: " + exception.Message); }
      else { spawner.WillSpawn = true; PortalStop("native spawn failed: " + exception.Message); }
    } finally {
      spawner.onPortalSpawnedServer -= Spawned;
      spawning = false;
    }
  }
  /// <summary>
  /// Matches a DeepVoidPortal object, with any (Clone) suffix removed, in the active scene that
  /// leads to the given destination.
  /// </summary>
  private static GameObject FindPortal(SceneDef destination) => UnityEngine.Object.FindObjectsOfType<SceneExitController>().FirstOrDefault(value => value.gameObject.scene == SceneManager.GetActiveScene() && value.destinationScene == destination && value.name.Replace("(Clone)", "") == "DeepVoidPortal")?.gameObject;
  private void FinishPortal() {
    portalFinished = true;
    if (frogPurchase) frogPurchase.SetAvailable(false);
    log.LogInfo("F09: native Deep Void portal exists; no coin payment or frog interaction. Escape deadline remains active.");
  }
  /// <summary>
  /// Warns at most once per stage; later stops only set portalFinished.
  /// </summary>
  private void PortalStop(string reason) { portalFinished = true; if (!portalWarned) { portalWarned = true; log.LogWarning("F09 skipped: " + reason + ". Native frog fallback retained."); } }

  private bool AttemptPortal(On.RoR2.PortalSpawner.orig_AttemptSpawnPortalServer orig, PortalSpawner self) {
    if (!Scope || !settings()!.MoonPortal || self != spawner) return orig(self);
    // A nested call during the hooked spawn is refused.
    if (attemptDepth > 0) return false;
    if (!portal && portalDestination) portal = FindPortal(portalDestination);
    // An existing portal ends the rule and refuses another spawn.
    if (portal) { FinishPortal(); return false; }
    attemptDepth++;
    try { return orig(self); } finally { attemptDepth--; }
  }
  private void Purchase(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin orig, PurchaseInteraction self, Interactor interactor) {
    bool frogPurchase = self.GetComponent<FrogController>() && self.name.Replace("(Clone)", "") == "FrogInteractable";
    if (Scope && settings()!.MoonPortal && frogPurchase) {
      if (!portal && portalDestination) portal = FindPortal(portalDestination);
      // Frog purchases are swallowed while a portal exists, a spawn is running, or the rule is
      // unfinished; after PortalStop with no portal, the native purchase runs.
      if (portal || spawning || !portalFinished) return;
    }
    orig(self, interactor);
  }

  private void FilterObjectives(On.RoR2.HoldoutZoneController.orig_OnCollectObjectiveSources orig, CharacterMaster master, List<ObjectivePanelController.ObjectiveSourceDescriptor> sources) {
    orig(master, sources);
    if (!geometry || settings()?.ShipBoarding != true || !MoonScene) return;
    // The native zone row is removed so only the hangar row from Objectives shows.
    sources.RemoveAll(source => source.source == zone);
  }

  private void Objectives(CharacterMaster master, List<ObjectivePanelController.ObjectiveSourceDescriptor> sources) {
    if (!BoardingVisible) return;
    sources.Add(new ObjectivePanelController.ObjectiveSourceDescriptor { source = escape, master = master, objectiveType = typeof(BoardShipObjectiveTracker) });
  }

  private string Describe(UnityEngine.Object source) {
    if (!escape || source != escape) return EclipseDescriptionText.Highlight("Enter the escape ship's hangar");
    // On the host, counts come from the last Tick, for example "3/4 living players inside (1
    // reviving)".
    if (NetworkServer.active) return EclipseDescriptionText.Highlight($"Enter the escape ship's hangar: {Aboard}/{Living} living players inside" + (Pending > 0 ? $" ({Pending} reviving)" : ""));
    var message = remote();
    if (message != null && Stage.instance && message.StageId == Stage.instance.netId.Value && message.MoonControllerId == ControllerId && message.MoonBoardingActive) {
      return EclipseDescriptionText.Highlight($"Enter the escape ship's hangar: {message.MoonAboard}/{message.MoonLiving} living players inside" + (message.MoonPending > 0 ? $" ({message.MoonPending} reviving)" : ""));
    }
    // Shown on a client until a matching host message arrives.
    return EclipseDescriptionText.Highlight("Enter the escape ship's hangar: synchronizing…");
  }

  internal void UpdatePresentation() {
    if (!OwnZone(zone)) return;
    // The first call saves the active states of the ring and charge indicator; later calls only
    // hide them, and Reset restores the saved states.
    if (!leasedPresentation) {
      ring = zone.radiusIndicator ? zone.radiusIndicator.gameObject : null;
      if (ring) ringActive = ring.activeSelf;
      if (chargeIndicator) indicatorActive = chargeIndicator.activeSelf;
      leasedPresentation = true;
    }
    if (leasedPresentation) { if (ring) ring.SetActive(false); if (chargeIndicator) chargeIndicator.SetActive(false); }
  }

  internal void Reset() {
    // Restores native objects before their references are cleared below; reversing these steps
    // would leave them disabled.
    if (nativeAllPlayers && geometry) nativeAllPlayers.enabled = triggerEnabled;
    if (leasedPresentation) { if (ring) ring.SetActive(ringActive); if (chargeIndicator) chargeIndicator.SetActive(indicatorActive); }
    escape = null; zone = null; bay = holdoutState = null; nativeAllPlayers = null; ring = null; chargeIndicator = null;
    frog = null; spawner = null; frogPurchase = null; portal = null; portalDestination = null; attemptDepth = 0;
    geometry = observed = completing = completionInvoked = discoveringFailed = leasedPresentation = spawning = portalFinished = portalWarned = false;
    searchTimer = portalTimer = portalElapsed = 0f;
    Living = Pending = Aboard = 0; portalAttempts = 0; gate = new MoonTransitionGate(); boarding.Reset(); humanMasters.Clear();
  }
  public void Dispose() {
    // Each removal is safe even if Enable failed before adding that hook, which is why Enable's
    // catch calls this.
    On.RoR2.SceneExitController.Begin -= ExitBegin;
    On.RoR2.EscapeSequenceController.CompleteEscapeSequence -= Complete;
    On.RoR2.HoldoutZoneController.DoUpdate -= Charge;
    On.RoR2.HoldoutZoneController.OnCollectObjectiveSources -= FilterObjectives;
    ObjectivePanelController.collectObjectiveSources -= Objectives;
    On.RoR2.PortalSpawner.AttemptSpawnPortalServer -= AttemptPortal;
    On.RoR2.PurchaseInteraction.OnInteractionBegin -= Purchase;
    exitStateHook?.Dispose(); exitStateHook = null; BoardShipObjectiveTracker.Describe = null;
    Reset(); Ready = false;
  }
}

/// <summary>F07 objective row.</summary>
public sealed class BoardShipObjectiveTracker : ObjectivePanelController.ObjectiveTracker {
  /// <summary>
  /// Set by the Moon rule while enabled; when null, the row falls back to the plain hangar text.
  /// </summary>
  internal static Func<UnityEngine.Object, string> Describe;
  protected override string GenerateString() => Describe?.Invoke(sourceDescriptor.source) ?? EclipseDescriptionText.Highlight("Enter the escape ship's hangar");
  /// <summary>
  /// Always dirty, so the text is regenerated each update and the live counts stay current.
  /// </summary>
  protected override bool IsDirty() => true;
}

}
