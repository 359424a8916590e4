/*
 * Rescales Simulacrum fog damage to player bodies according to the wave reached. Enable resolves
 * the run's fog controller field and patches the fog update so that its TakeDamage call goes
 * through Hit. Hit changes the damage only for hits from the run's own controller, and it always
 * forwards the hit, so all other damage stays native. The highest wave seen is tracked for each
 * run instance.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using UnityEngine.Networking;

namespace DalsaNia;

internal sealed class FogFeature : IDisposable
{
   readonly Func<PhaseSettings> settings;
   readonly ManualLogSource log;
   FieldInfo controller;
   InfiniteTowerRun run;
   int lastWave;
   bool attached;
   internal bool Ready { get; private set; }
   internal FogFeature(Func<PhaseSettings> settings, ManualLogSource log) { this.settings = settings; this.log = log; }
   internal void Enable()
   {
      try
      {
         controller = typeof(InfiniteTowerRun).GetField("fogDamageController", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ?? throw new MissingFieldException("InfiniteTowerRun.fogDamageController");
         // Confirms the field holds a FogDamageController, so the identity comparison in Hit
         // compares controllers.
         if (controller.FieldType != typeof(FogDamageController)) throw new InvalidOperationException("Simulacrum fog ownership changed.");
         IL.RoR2.FogDamageController.MyFixedUpdate += Patch; attached = true;
         Ready = true;
      }
      catch (Exception ex) { IL.RoR2.FogDamageController.MyFixedUpdate -= Patch; Dispose(); log.LogError("F08 unavailable; native fog damage retained: " + ex); }
   }
   void Patch(ILContext il)
   {
      var code = il.Body.Instructions.ToArray(); int i = HealingEconomyPatterns.DamageCall(code);
      // The call becomes a no-op in place. Its victim and damage info stay on the stack, and any
      // branch that targets this instruction stays valid. Argument 0 is then pushed as Hit's third
      // argument.
      code[i].OpCode = OpCodes.Nop; code[i].Operand = null;
      var cursor = new ILCursor(il) { Index = i + 1 }; cursor.Emit(OpCodes.Ldarg_0);
      cursor.EmitDelegate<Action<HealthComponent, DamageInfo, FogDamageController>>(Hit);
   }
   void Hit(HealthComponent victim, DamageInfo info, FogDamageController source)
   {
      var settings = this.settings();
      var instance = Run.instance as InfiniteTowerRun;
      if (Ready && NetworkServer.active && settings?.SimulacrumFog == true && instance != null && instance && victim.body && victim.body.teamComponent.teamIndex == TeamIndex.Player && controller.GetValue(instance) == (object)source)
      {
         // A new run instance restarts tracking, and within a run the wave never decreases.
         if (run != instance) { run = instance; lastWave = 0; }
         lastWave = Math.Max(lastWave, instance.waveIndex);
         info.damage = RemainingRules.FogHit(info.damage, RemainingRules.FogFactor(lastWave, settings.FogInitial, settings.FogGrowth, settings.FogCap));
      }
      victim.TakeDamage(info);
   }
   internal void ResetRun() { run = null; lastWave = 0; }
   public void Dispose() { if (attached) IL.RoR2.FogDamageController.MyFixedUpdate -= Patch; attached = Ready = false; ResetRun(); }
}
