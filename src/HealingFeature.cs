/*
 * Replaces immediate healing of Player-team health components in Eclipse 5 or higher runs with
 * pooled, rate-limited delivery, and only while the server is active. An IL patch on
 * HealthComponent.Heal sends each eligible heal to Admit. Admit stores a scaled amount in that
 * component's pool and makes Heal return 0. Tick later drains each pool within a per-tick budget
 * by calling Heal again with a release ticket armed, so the patched method sees a nonzero release
 * mode, skips admission and heals natively. Active requires Ready, so nothing is pooled until
 * Enable has attached every hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DalsaNia {
  sealed class HealingFeature : IDisposable {
    /// <summary>
    /// The state a pooled heal is re-applied with: the proc mask, the nonRegen flag and the
    /// critical flag, compared field by field.
    /// </summary>
    readonly struct Payload : IEquatable<Payload> {
      internal readonly ProcChainMask Mask;
      internal readonly bool NonRegen, Critical;
      internal Payload(ProcChainMask mask, bool nonRegen, bool critical) {
        Mask = mask; NonRegen = nonRegen; Critical = critical;
      }
      public bool Equals(Payload other) =>
        Mask.Equals(other.Mask) && NonRegen == other.NonRegen && Critical == other.Critical;
      public override bool Equals(object other) => other is Payload payload && Equals(payload);
      /// <summary>
      /// The two flags use separate bits (1 and 2), so different flag combinations on the same mask
      /// hash differently.
      /// </summary>
      public override int GetHashCode() => Mask.GetHashCode() ^ (NonRegen ? 1 : 0) ^ (Critical ? 2 : 0);
    }

    readonly Func<PhaseSettings> settings; readonly ManualLogSource log;
    /// <summary>
    /// attached records that the IL hook was added, so Dispose removes it only then; tickFailure
    /// limits delivery-error logging to the first failure.
    /// </summary>
    bool attached, tickFailure;
    internal bool Ready { get; private set; }

    /// <summary>
    /// Admission and every Tick re-check this, so disabling the setting, losing server status or
    /// leaving an Eclipse 5+ run makes Tick reset all pools. A null settings() counts as disabled.
    /// </summary>
    bool Active => Ready && NetworkServer.active && (settings()?.HealingOverTime ?? false) &&
      Run.instance is EclipseRun && Run.instance.selectedDifficulty >= DifficultyIndex.Eclipse5;
    /// <summary>
    /// A component without a body never applies.
    /// </summary>
    bool Applies(HealthComponent self) => Active && self.body && self.body.teamComponent.teamIndex == TeamIndex.Player;

    internal HealingFeature(Func<PhaseSettings> settings, ManualLogSource log) { this.settings = settings; this.log = log; }

    readonly Dictionary<HealthComponent, HealingPool<Payload>> pools = new Dictionary<HealthComponent, HealingPool<Payload>>();
    /// <summary>
    /// Components inside an invisible revive; Admit removes the entry and lets that one heal
    /// through natively.
    /// </summary>
    readonly HashSet<HealthComponent> initializing = new HashSet<HealthComponent>();
    /// <summary>
    /// Tick arms this for one component just before calling Heal, the patch consumes it inside
    /// Heal, and Tick clears it afterwards even if Heal throws.
    /// </summary>
    readonly HealingReleaseTicket<HealthComponent> release = new HealingReleaseTicket<HealthComponent>();

    internal void Enable() {
      // Ready is set only after all three hooks attach; on any failure the catch unhooks and
      // Dispose resets, leaving native healing in place.
      try { IL.RoR2.HealthComponent.Heal += Patch; attached = true;
        On.RoR2.HealthComponent.Die += Die;
        On.RoR2.HealthComponent.ReviveCharacterInvisibly += Revive;
        Ready = true;
      } catch (Exception e) { IL.RoR2.HealthComponent.Heal -= Patch; Dispose(); log.LogError("E5 replacement unavailable; native healing retained: " + e); }
    }

    /// <summary>
    /// Supplies the four pieces HealingPatchEmitter splices in: admission, a gate that keeps
    /// nonRegen only for components this feature does not handle, a divisor forced to 1 for handled
    /// components, and the release-mode read.
    /// </summary>
    void Patch(ILContext il) => HealingPatchEmitter.Apply(il,
      cursor => cursor.EmitDelegate<Func<HealthComponent, float, ProcChainMask, bool, bool, int, bool>>(Admit),
      cursor => cursor.EmitDelegate<Func<HealthComponent, bool, bool>>((self, nonRegen) => nonRegen && !Applies(self)),
      cursor => cursor.EmitDelegate<Func<float, HealthComponent, float>>((native, self) => Applies(self) ? 1f : native),
      cursor => cursor.EmitDelegate<Func<HealthComponent, int>>(ConsumeRelease));
    int ConsumeRelease(HealthComponent self) => release.Consume(self);

    /// <summary>
    /// Returning true makes the patched Heal return 0 without healing.
    /// </summary>
    bool Admit(HealthComponent self, float amount, ProcChainMask mask,
        bool nonRegen, bool critical, int releaseMode) {
      // A heal issued by Tick carries a nonzero release mode and must pass through, or delivery
      // would only re-pool itself.
      if (releaseMode != HealingRelease.None || !Applies(self)) return false;
      // A registered reviving component gets exactly one native heal; later heals are pooled
      // again.
      if (initializing.Remove(self)) return false;
      if (!pools.TryGetValue(self, out HealingPool<Payload> pool)) pools.Add(self, pool = new HealingPool<Payload>());
      int corpsebloom = CorpsebloomCount(self);
      double baseline = amount * HealingEconomyRules.AdmissionFactor;
      // Corpsebloom multiplies the pooled amount by one plus its stack count: 3 stacks turn a
      // baseline of 10 into 40. RepeatHeal is then added to the mask, so a heal already carrying
      // it is not multiplied again.
      if (nonRegen && corpsebloom > 0 && !mask.HasProc(ProcType.RepeatHeal)) {
        baseline *= 1d + corpsebloom; mask.AddProc(ProcType.RepeatHeal);
      }
      pool.Admit(baseline, Missing(self), new Payload(mask, nonRegen, critical));
      return true;
    }

    static int CorpsebloomCount(HealthComponent self) => self.body && self.body.inventory
      ? Math.Max(0, self.body.inventory.GetItemCountEffective(RoR2Content.Items.RepeatHeal)) : 0;
    /// <summary>
    /// Clamped so a component above full health reports 0 missing.
    /// </summary>
    static double Missing(HealthComponent self) => Math.Max(0f, self.fullHealth - self.health);

    internal void Tick(float delta) {
      // Leaving the active state empties the pools instead of holding them for later.
      if (!Active) { Reset(); return; }
      if (!HealingEconomyRules.Finite(delta) || delta <= 0f) return;
      // Iterates over a copy because Discard and the removal below change pools inside the loop.
      foreach (var entry in pools.ToArray()) {
        var self = entry.Key; var pool = entry.Value;
        // Destroyed, dead or no longer eligible components lose their pending healing.
        if (!self || !self.alive || !Applies(self)) { Discard(self); continue; }
        // The pool is trimmed against current missing health before and between takes, since each
        // delivered heal lowers it.
        pool.Trim(Missing(self));
        // While healing is disabled, pending healing is dropped, not deferred.
        if (self.body.HasBuff(RoR2Content.Buffs.HealingDisabled)) { pool.Clear(); continue; }
        // With fullHealth 200, a delivery rate of 0.05 and delta 0.1, the budget is 200 * 0.05 *
        // 0.1 = 1 health for this tick.
        double budget = self.fullHealth * HealingEconomyRules.DeliveryRate(settings().HealingRate, CorpsebloomCount(self)) * delta;
        // Makes at most 64 takes per component per tick, stopping early when the budget or pool
        // runs out or the component dies.
        try { for (int bounded = 0; bounded < 64 && budget > 0 && pool.Total > 0 && self && self.alive; bounded++) {
            pool.Trim(Missing(self));
            float amount = (float)pool.Take(budget, out Payload payload);
            if (amount <= 0 || !HealingEconomyRules.Finite(amount)) break;
            budget -= amount;
            // Arming right before Heal and clearing in finally means only this one call sees the
            // release mode and its critical flag.
            release.Arm(self, payload.Critical);
            try { self.Heal(amount, payload.Mask, payload.NonRegen); }
            finally { release.Clear(); }
          }
        } catch (Exception e) {
          // An exception drops only this component's pool; the other components are still
          // processed.
          pool.Clear();
          if (!tickFailure) { tickFailure = true; log.LogError("E5 delivery failed; affected pending healing discarded: " + e); }
        }
        // The reference check removes the emptied pool only if it is still the one stored for this
        // component.
        if (pool.Total <= 0 && pools.TryGetValue(self, out var current) && object.ReferenceEquals(current, pool))
          pools.Remove(self);
      }
    }

    /// <summary>
    /// Pending healing is discarded before the native death runs.
    /// </summary>
    void Die(On.RoR2.HealthComponent.orig_Die orig, HealthComponent self, bool forceHealthZero) {
      Discard(self); orig(self, forceHealthZero);
    }
    void Revive(On.RoR2.HealthComponent.orig_ReviveCharacterInvisibly orig, HealthComponent self) {
      // Only an entry added here is removed afterwards, because Admit may already have consumed it
      // during orig.
      Discard(self); bool registered = initializing.Add(self);
      try { orig(self); }
      finally { if (registered) initializing.Remove(self); }
    }
    /// <summary>
    /// Discards pools of destroyed components, of this body's own health component and of
    /// components with the same master, so a respawned character starts empty.
    /// </summary>
    internal void BodyStarted(CharacterBody body) {
      foreach (var key in pools.Keys.ToArray())
        if (!key || ReferenceEquals(key, body.healthComponent) ||
            (body.master && key.body && ReferenceEquals(key.body.master, body.master))) Discard(key);
    }
    void Discard(HealthComponent self) {
      if (pools.TryGetValue(self, out HealingPool<Payload> pool)) pool.Clear();
      pools.Remove(self);
    }
    internal void Reset() {
      foreach (HealingPool<Payload> pool in pools.Values) pool.Clear();
      pools.Clear(); initializing.Clear(); release.Clear();
    }
    public void Dispose() {
      if (attached) IL.RoR2.HealthComponent.Heal -= Patch;
      On.RoR2.HealthComponent.Die -= Die;
      On.RoR2.HealthComponent.ReviveCharacterInvisibly -= Revive;
      Ready = attached = false; Reset();
    }
  }

  /// <summary>
  /// Throws if local 0 is not a float or local 1 is not a bool; Enable catches this and keeps
  /// native healing.
  /// </summary>
  static class HealingPatchEmitter {
    internal static void Apply(ILContext il, Action<ILCursor> emitAdmission,
        Action<ILCursor> emitRepeatGate, Action<ILCursor> emitDivisor,
        Action<ILCursor> emitConsumeRelease) {
      // Instructions are captured as references before any edit, so the insertions below do not
      // shift them.
      var layout = HealingEconomyPatterns.HealLayout(il.Body.Instructions.ToArray());
      var divisor = il.Body.Instructions[layout.EclipseDivisor]; var nonRegenLoad = il.Body.Instructions[layout.HealerLdarg3];
      var critEntry = il.Body.Instructions[layout.EntryLdarg0]; var validityGate = il.Body.Instructions[layout.ValidityGate];
      var conversion = il.Body.Instructions[layout.ConversionStore];
      if (il.Body.Variables[0].VariableType.MetadataType != MetadataType.Single ||
          il.Body.Variables[1].VariableType.MetadataType != MetadataType.Boolean)
        throw new InvalidOperationException("Healing baseline/critical local types changed.");
      var release = new VariableDefinition(il.Module.TypeSystem.Int32);
      il.Body.Variables.Add(release);
      var add = new ILCursor(il);
      // The conversion store becomes a nop; after it, self, amount, mask, nonRegen, the critical
      // local and the release local go to admission, and a true result returns 0f.
      conversion.OpCode = OpCodes.Nop; conversion.Operand = null;
      add.Goto(conversion, MoveType.After);
      add.Emit(OpCodes.Ldarg_0); add.Emit(OpCodes.Ldarg_1);
      add.Emit(OpCodes.Ldarg_2); add.Emit(OpCodes.Ldarg_3);
      add.Emit(OpCodes.Ldloc_1); add.Emit(OpCodes.Ldloc, release);
      emitAdmission(add); var admitted = add.DefineLabel();
      add.Emit(OpCodes.Brfalse, admitted);
      add.Emit(OpCodes.Ldc_R4, 0f); add.Emit(OpCodes.Ret);
      add.MarkLabel(admitted); add.Emit(OpCodes.Ldc_I4_0);
      // The removed ldarg.3 is replaced by ldarg.0, ldarg.3 and the gate, leaving one bool on the
      // stack as before.
      nonRegenLoad.OpCode = OpCodes.Nop; nonRegenLoad.Operand = null;
      add.Goto(nonRegenLoad, MoveType.After);
      add.Emit(OpCodes.Ldarg_0); add.Emit(OpCodes.Ldarg_3);
      emitRepeatGate(add);
      // The native value after the divisor instruction and self go to the divisor delegate, whose
      // float takes its place.
      add.Goto(divisor, MoveType.After);
      add.Emit(OpCodes.Ldarg_0); emitDivisor(add);
      // The release mode read here is stored. A nonzero mode sets local 1 to mode == 2 (so 2 is
      // critical and 1 is not) and jumps to the validity gate. Zero restores the removed ldarg.0
      // and continues normally.
      critEntry.OpCode = OpCodes.Nop; critEntry.Operand = null; add.Goto(critEntry, MoveType.After);
      add.Emit(OpCodes.Ldarg_0); emitConsumeRelease(add);
      add.Emit(OpCodes.Stloc, release);
      var normalRouting = add.DefineLabel();
      add.Emit(OpCodes.Ldloc, release);
      add.Emit(OpCodes.Brfalse, normalRouting);
      add.Emit(OpCodes.Ldloc, release);
      add.Emit(OpCodes.Ldc_I4_2);
      add.Emit(OpCodes.Ceq);
      add.Emit(OpCodes.Stloc_1);
      add.Emit(OpCodes.Br, validityGate);
      add.MarkLabel(normalRouting);
      add.Emit(OpCodes.Ldarg_0);
    }

    /// <summary>
    /// Nops the five instructions centred on the factor match, then inserts self, the first
    /// argument and emitAmount's code after the last of them.
    /// </summary>
    internal static void ApplyEconomy(ILContext il, Action<ILCursor> emitAmount) {
      int factor = HealingEconomyPatterns.EconomyFactor(il.Body.Instructions.ToArray());
      var original = il.Body.Instructions[factor + 2];
      for (int i = factor - 2; i <= factor + 2; i++) { il.Body.Instructions[i].OpCode = OpCodes.Nop; il.Body.Instructions[i].Operand = null; }
      var cursor = new ILCursor(il); cursor.Goto(original, MoveType.After);
      cursor.Emit(OpCodes.Ldarg_0); cursor.Emit(OpCodes.Ldarg_1);
      emitAmount(cursor);
    }
  }
}
