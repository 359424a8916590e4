/*
 * Scales the money income of the artifact trial's monster combat directors while the trial's
 * combat state is active, and undoes it when that state exits. Enable installs two IL hooks on the
 * nested CombatState. One calls Enter just before its base OnEnter call; the other calls Reset at
 * the start of OnExit. Enter wraps each distinct enabled monster director in an IncomeLease, which
 * multiplies its wave multipliers and counts its spawns. Reset disposes the leases, dividing the
 * multipliers back, and logs the spawns and elapsed time. Any failure tears down what was built
 * and leaves the game's own income in place.
 */
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
namespace DalsaNia {
  internal sealed class AmbryFeature : IDisposable {
    readonly Func<PhaseSettings> settings; readonly ManualLogSource log; readonly List<IncomeLease> leases = new List<IncomeLease>();
    /// <summary>
    /// activeState records which state instance owns the current leases, so only that instance's
    /// OnExit resets them.
    /// </summary>
    ILHook enter, exit; EntityStates.EntityState activeState; float started; int spawnCount; internal bool Ready { get; private set; }
    internal AmbryFeature(Func<PhaseSettings> settings, ManualLogSource log) { this.settings = settings; this.log = log; }
    internal void Enable() {
      try {
        // Touching IncomeLease here runs its reflection lookups inside this try, so a missing
        // field is caught and reported rather than failing later during a trial.
        IncomeLease.Validate();
        var state = typeof(ArtifactTrialMissionController).GetNestedType("CombatState", BindingFlags.NonPublic) ?? throw new MissingMemberException("ArtifactTrialMissionController.CombatState");
        enter = new ILHook(state.GetMethod("OnEnter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly), il => {
          var c = new ILCursor(il);
          // AfterLabel moves labels that targeted the base call onto the inserted code, so
          // branches reaching that call also run Enter first.
          if (!c.TryGotoNext(MoveType.AfterLabel,
            x => x.Operand is Mono.Cecil.MethodReference m && m.Name == "OnEnter" && m.DeclaringType.Name == "ArtifactTrialMissionControllerBaseState")) throw new InvalidOperationException("Trial base enter call changed.");
          c.Emit(OpCodes.Ldarg_0);
          c.EmitDelegate<Action<EntityStates.EntityState>>(Enter);
        });
        exit = new ILHook(state.GetMethod("OnExit", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly), il => {
          var c = new ILCursor(il);
          // A fresh cursor sits at the method start, so the check runs before the rest of OnExit.
          c.Emit(OpCodes.Ldarg_0);
          c.EmitDelegate<Action<EntityStates.EntityState>>(s => { if (activeState == s) Reset(); });
        });
        Ready = true;
      } catch (Exception e) { Dispose(); log.LogError("F06 unavailable; vanilla Ambry spawning retained: " + e); }
    }
    void Enter(EntityStates.EntityState state) {
      var ps = settings(); var scene = SceneCatalog.GetSceneDefForCurrentScene();
      if (!NetworkServer.active || ps == null || !ps.Ambry || !scene || !SpawningRules.AmbryScene(scene.cachedName)) return;
      // Clears any leases left from an earlier state whose exit never reached Reset, so
      // multipliers are never stacked.
      Reset();
      try {
        var owner = state.outer.GetComponent<ArtifactTrialMissionController>();
        if (!owner || owner.combatDirectors == null) throw new InvalidOperationException("Active trial has no director references.");
        // The set skips a director listed twice; otherwise a 2x factor would be applied twice,
        // giving 4x.
        var directors = new HashSet<CombatDirector>();
        foreach (var d in owner.combatDirectors)
          if (d && d.enabled && d.teamIndex == TeamIndex.Monster && directors.Add(d))
            leases.Add(new IncomeLease(d, ps.AmbryMultiplier, _ => spawnCount++));
        // Throwing sends control to the catch, which resets and logs.
        if (leases.Count == 0) throw new InvalidOperationException("No active Ambry enemy directors were found.");
        activeState = state; started = Time.fixedTime; spawnCount = 0;
        log.LogInfo($"F06: {leases.Count} trial-owned directors use {ps.AmbryMultiplier:0.##}x income. Spawn cadence, key drops and population limits remain native.");
      } catch (Exception e) { Reset(); log.LogError("F06 trial adjustment unavailable; income restored: " + e); }
    }
    internal void Reset() {
      foreach (var lease in leases) lease.Dispose();
      leases.Clear();
      if (activeState != null)
        log.LogInfo($"F06 trial measurement: {spawnCount} spawned masters in {Time.fixedTime - started:0.00}s of gameplay time. Compare matched seeds; budget does not guarantee proportional density.");
      activeState = null; spawnCount = 0;
    }
    /// <summary>
    /// Hooks are removed before Reset restores incomes, so no further Enter can create leases
    /// afterwards.
    /// </summary>
    public void Dispose() { enter?.Dispose(); exit?.Dispose(); Reset(); Ready = false; enter = null; exit = null; }
    sealed class IncomeLease : IDisposable {
      static readonly FieldInfo waves = typeof(CombatDirector).GetField("moneyWaves", BindingFlags.Instance | BindingFlags.NonPublic)
        ?? throw new MissingFieldException("CombatDirector.moneyWaves");
      static readonly FieldInfo multiplier = waves.FieldType.GetElementType().GetField("multiplier")
        ?? throw new MissingFieldException("DirectorMoneyWave.multiplier");
      readonly CombatDirector director; readonly object[] entries; readonly float factor; readonly UnityAction<GameObject> spawned; bool disposed;
      /// <summary>
      /// Wave entries must be reference types; with a struct, SetValue would change a boxed copy
      /// and the director would never see it.
      /// </summary>
      internal static void Validate() { if (waves.FieldType.GetElementType().IsValueType || multiplier.FieldType != typeof(float)) throw new InvalidOperationException("Director income field changed."); }
      internal IncomeLease(CombatDirector director, float factor, UnityAction<GameObject> spawned) {
        this.director = director; this.factor = factor; this.spawned = spawned;
        var array = (Array)waves.GetValue(director) ?? throw new InvalidOperationException("Trial income waves are not initialized.");
        if (array.Length == 0) throw new InvalidOperationException("Trial income waves are empty.");
        // Copies the references, so Dispose restores the same wave objects even if the director
        // later swaps its array.
        entries = new object[array.Length]; array.CopyTo(entries, 0);
        foreach (var entry in entries) if (entry == null) throw new InvalidOperationException("Invalid trial income wave.");
        int n = 0;
        // n counts the entries already scaled, so a failure partway undoes exactly those before
        // rethrowing.
        try {
          // A multiplier of 1.0 with factor 1.5 becomes 1.5; Dispose divides it back to 1.0.
          foreach (var entry in entries) { multiplier.SetValue(entry, (float)multiplier.GetValue(entry) * factor); n++; }
          director.onSpawnedServer.AddListener(spawned);
        } catch { for (int j = 0; j < n; j++) multiplier.SetValue(entries[j], (float)multiplier.GetValue(entries[j]) / factor); throw; }
      }
      public void Dispose() {
        // The flag prevents a second Dispose from dividing the multipliers again.
        if (disposed) return; disposed = true;
        foreach (var entry in entries) multiplier.SetValue(entry, (float)multiplier.GetValue(entry) / factor);
        // Unity's null check skips a destroyed director whose listener can no longer fire.
        if (director) director.onSpawnedServer.RemoveListener(spawned);
      }
    }
  }
}
