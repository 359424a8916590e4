/*
 * Pays living, participating players an income each time their IncomeClock ticks. Payment happens
 * only on allowed stage scenes with no living hostiles, while money-cost loot remains and the
 * teleporter is idle. Tick evaluates the run, scene and stage gate once, steps one clock per
 * connected NetworkUser, re-checks the conditions at payout and pays each master at most once per
 * call. BodyStarted restarts timing: all clocks when an enemy spawns, or only the clock of the
 * user whose body started.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DalsaNia {
  sealed class IncomeFeature {
    readonly Dictionary<NetworkUser, IncomeClock> clocks = new Dictionary<NetworkUser, IncomeClock>();
    readonly HashSet<NetworkUser> connected = new HashSet<NetworkUser>();
    /// <summary>
    /// Masters paid during the current Tick; users sharing a master are paid once.
    /// </summary>
    readonly HashSet<CharacterMaster> paid = new HashSet<CharacterMaster>();
    /// <summary>
    /// Reusable buffer, since clocks cannot be modified while its keys are enumerated.
    /// </summary>
    readonly List<NetworkUser> stale = new List<NetworkUser>();
    readonly IncomeStageGate stageGate = new IncomeStageGate();
    internal void Reset() { clocks.Clear(); connected.Clear(); paid.Clear(); stale.Clear(); stageGate.Reset(); }
    internal void BodyStarted(CharacterBody body) {
      if (body && body.teamComponent) {
        var enemies = TeamMask.GetEnemyTeams(TeamIndex.Player);
        // An enemy-team spawn clears every clock, so all accumulated time restarts.
        if (body.teamComponent.teamIndex != TeamIndex.Player &&
            body.teamComponent.teamIndex != TeamIndex.Neutral &&
            enemies.HasTeam(body.teamComponent.teamIndex)) { clocks.Clear(); return; }
      }
      foreach (var user in NetworkUser.readOnlyInstancesList)
          if (user && user.master && ReferenceEquals(user.master.GetBody(), body))
            clocks.Remove(user);
    }
    internal void Tick(PhaseSettings settings, bool departing, float delta) {
      var run = Run.instance; var currentScene = SceneCatalog.GetSceneDefForCurrentScene();
      var teleporter = TeleporterInteraction.instance;
      stageGate.ObserveTeleporter(teleporter && !teleporter.isIdle);
      // The exact type check excludes other Run subclasses; only plain runs and Eclipse runs
      // qualify.
      bool standard = run && (run.GetType() == typeof(Run) || run is EclipseRun);
      bool baseAllows = settings.Income && standard && currentScene &&
        Stage.instance && !departing && !SceneExitController.isRunning &&
        !run.isGameOverServer;
      // The verified policy defers to GameplayRules; otherwise goldshores and any Stage or
      // UntimedStage scene qualify.
      if (baseAllows) baseAllows = settings.IncomeStages == IncomeStagePolicy.VerifiedOrdinaryStages
        ? GameplayRules.IsIncomeScene(currentScene.cachedName)
        : currentScene.cachedName == "goldshores" ||
          currentScene.sceneType == SceneType.Stage ||
          currentScene.sceneType == SceneType.UntimedStage;
      // Loot availability is taken before hostiles are ruled out, so the stage gate sees it even
      // while enemies live.
      bool stagePurchasable = baseAllows && HasPurchasableLoot();
      if (baseAllows) baseAllows = !HasHostiles();
      connected.Clear(); paid.Clear();
      foreach (var user in NetworkUser.readOnlyInstancesList) {
        if (!user) continue;
        connected.Add(user);
        if (!clocks.TryGetValue(user, out IncomeClock clock))
          clocks.Add(user, clock = new IncomeClock());
        var master = user.master; var body = master ? master.GetBody() : null;
        bool playing = user.isParticipating && body != null && body.isPlayerControlled &&
          body.healthComponent && body.healthComponent.alive;
        bool freeLevelUp = master && master.inventory &&
          master.inventory.GetItemCountEffective(DLC2Content.Items.OnLevelUpFreeUnlock) > 0;
        // The cap is the difficulty-scaled cost of 400; the clock stops advancing once money
        // reaches it.
        uint cap = (uint)Math.Max(0, run ? run.GetDifficultyScaledCost(400) : 0);
        // The clock advances only while every condition holds; its result says a payout is due.
        bool tick = clock.Step(baseAllows && playing &&
          master && master.money < cap && stageGate.AllowsIncome(stagePurchasable, freeLevelUp), delta);
        // Conditions are re-checked at payout; paid.Add comes last, so only a master passing every
        // check is marked.
        if (tick && !HasHostiles() && HasPurchasableLoot() &&
            (!TeleporterInteraction.instance || TeleporterInteraction.instance.isIdle) &&
            body != null && master != null && body.healthComponent.alive && !(master.inventory &&
             master.inventory.GetItemCountEffective(DLC2Content.Items.OnLevelUpFreeUnlock) > 0) &&
            paid.Add(master)) {
          // The unit passed to CappedIncome is the difficulty-scaled cost of 1.
          uint income = GameplayRules.CappedIncome(master.money, cap, (uint)Math.Max(0, run.GetDifficultyScaledCost(1)));
          if (income != 0u) master.GiveMoney(income, false);
        }
      }
      stale.Clear();
      // Clocks of users no longer connected are removed.
      foreach (var user in clocks.Keys) if (!connected.Contains(user)) stale.Add(user);
      foreach (var user in stale) clocks.Remove(user);
    }
    /// <summary>
    /// Loot counts only if active, available, unlocked, priced above zero in money and a chest,
    /// option chest, shop terminal, roulette chest, chance shrine or goldshores beacon.
    /// </summary>
    static bool HasPurchasableLoot() {
      foreach (var purchase in InstanceTracker.GetInstancesList<PurchaseInteraction>()) {
        if (purchase && purchase.isActiveAndEnabled && purchase.available &&
            !purchase.lockGameObject && purchase.costType == CostTypeIndex.Money &&
            purchase.cost > 0 && (
              purchase.GetComponent<ChestBehavior>() || purchase.GetComponent<OptionChestBehavior>() ||
              purchase.GetComponent<ShopTerminalBehavior>() || purchase.GetComponent<RouletteChestController>() ||
              purchase.GetComponent<ShrineChanceBehavior>() || IsGoldCoastBeacon(purchase))) return true;
      }
      return false;
    }
    static bool IsGoldCoastBeacon(PurchaseInteraction purchase) {
      // Matches only beacons listed by the current goldshores mission controller.
      var mission = GoldshoresMissionController.instance;
      return SceneCatalog.GetSceneDefForCurrentScene()?.cachedName == "goldshores" && mission &&
        mission.beaconInstanceList.Contains(purchase.gameObject);
    }
    static bool HasHostiles() {
      // Hostile means alive on a team hostile to Player, with Player and Neutral removed
      // explicitly.
      var enemies = TeamMask.GetEnemyTeams(TeamIndex.Player);
      enemies.RemoveTeam(TeamIndex.Player); enemies.RemoveTeam(TeamIndex.Neutral);
      foreach (var body in CharacterBody.readOnlyInstancesList)
        if (body && body.teamComponent && enemies.HasTeam(body.teamComponent.teamIndex) && body.healthComponent && body.healthComponent.alive)
          return true;
      return false;
    }
  }
}
