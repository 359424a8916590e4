/*
 * Swaps the flat Eclipse 6 enemy gold cut for a growth ratio on the server. Recalculate snapshots
 * the run's coefficient and a player baseline. Spawned turns that snapshot into a ratio stored for
 * each qualifying enemy's DeathRewards. The OnKilledServer IL patch sends each payout through
 * Amount, which applies the stored ratio or the flat factor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace DalsaNia;

internal sealed class EnemyEconomyFeature : IDisposable
{
   readonly Func<PhaseSettings> settings;
   readonly ManualLogSource log;
   /// <summary>
   /// attached lets Dispose remove the IL hook only if it was added; warned limits the fallback
   /// warning to once per run.
   /// </summary>
   bool attached, warned;
   Run coefficientOwner;
   float coefficient, playerBaseline;
   /// <summary>
   /// Keyed weakly by DeathRewards, so a destroyed enemy's ratio goes away without explicit
   /// removal.
   /// </summary>
   ConditionalWeakTable<DeathRewards, RewardScale> scales = new();
   private sealed class RewardScale { internal double Ratio; }
   internal bool Ready { get; private set; }
   /// <summary>
   /// Requires a successful Enable, the server, the setting turned on, and an Eclipse run at
   /// Eclipse6 difficulty or above.
   /// </summary>
   bool Active => Ready && NetworkServer.active && settings()?.EnemyGoldGrowth == true && Run.instance is EclipseRun && Run.instance.selectedDifficulty >= DifficultyIndex.Eclipse6;
   internal EnemyEconomyFeature(Func<PhaseSettings> settings, ManualLogSource log) { this.settings = settings; this.log = log; }
   internal void Enable()
   {
      try
      {
         IL.RoR2.DeathRewards.OnKilledServer += Payout; attached = true;
         SpawnCard.onSpawnedServerGlobal += Spawned;
         On.RoR2.Run.RecalculateDifficultyCoefficentInternal += Recalculate;
         Ready = true;
      }
      catch (Exception ex)
      {
         // Removes any hook already added, so a partial setup is never left live and vanilla
         // payouts stay in force.
         IL.RoR2.DeathRewards.OnKilledServer -= Payout; Dispose();
         log.LogError("E6 growth replacement unavailable; native enemy gold retained: " + ex);
      }
   }
   void Recalculate(On.RoR2.Run.orig_RecalculateDifficultyCoefficentInternal orig, Run self)
   {
      // For example, 2 players give 0.7 + 0.6 = 1.3. The coefficient is read after orig, so it is
      // the freshly recalculated value.
      float baseline = 0.7f + 0.3f * self.participatingPlayerCount;
      orig(self); coefficientOwner = self; coefficient = self.compensatedDifficultyCoefficient; playerBaseline = baseline;
   }
   static bool KnownSetup(Delegate callback)
   {
      // Climbs to the outermost declaring type, so callbacks defined in nested types count as
      // their containing class.
      Type owner = callback.Method.DeclaringType;
      while (owner?.DeclaringType != null) owner = owner.DeclaringType;
      return owner == typeof(CombatDirector) || owner == typeof(OpeningChampionFeature);
   }
   /// <summary>
   /// Stores a ratio only for spawns set up through a recognised callback, on a team hostile to
   /// players, whose snapshot belongs to the current run and still equals its coefficient. Any
   /// other enemy stays on the fallback. Remove comes before Add because the table's Add throws on
   /// a duplicate key.
   /// </summary>
   void Spawned(SpawnCard.SpawnResult result) { if (!(Active && result.success && result.spawnedInstance && result.spawnRequest?.onSpawnedServer != null && result.spawnRequest.onSpawnedServer.GetInvocationList().Any(KnownSetup)))return; var master = result.spawnedInstance.GetComponent<CharacterMaster>(); CharacterBody body = master ? master.GetBody() : null; if (!body || !body.teamComponent || !TeamMask.GetEnemyTeams(TeamIndex.Player).HasTeam(body.teamComponent.teamIndex)) return; var rewards = body.GetComponent<DeathRewards>(); if (!rewards || coefficientOwner != Run.instance || coefficient != Run.instance.compensatedDifficultyCoefficient)return;var ratio = HealingEconomyRules.GrowthRatio(coefficient, playerBaseline, settings().EnemyGoldExponent); if (!HealingEconomyRules.Finite(ratio))return;
      // weakly retain only a setup supplied by a recognised payload/feature; everything ambiguous remains vanilla E6.
      scales.Remove(rewards); scales.Add(rewards, new RewardScale(){Ratio = ratio});
   }
   bool Scope(DeathRewards rewards, DamageReport report) => Active && report.attackerTeamIndex == TeamIndex.Player && TeamMask.GetEnemyTeams(TeamIndex.Player).HasTeam(report.victimTeamIndex);
   /// <summary>
   /// The fallback matches the native factor, so 100 gold becomes 80. It also covers kills outside
   /// Scope.
   /// </summary>
   uint Amount(uint normal, DeathRewards rewards, DamageReport report) { if (Scope(rewards, report)) { if (scales.TryGetValue(rewards, out var value))return HealingEconomyRules.EnemyGold(normal, value.Ratio); if (!warned) { warned = true; log.LogWarning("E6: an enemy has no verified native reward-setup snapshot; retaining vanilla E6 for unknown/custom setup. Other gold sources are unchanged."); } } return (uint)(normal * 0.8f); }
   void Payout(ILContext il) => HealingPatchEmitter.ApplyEconomy(il, cursor => cursor.EmitDelegate<Func<uint, DeathRewards, DamageReport, uint>>(Amount));
   /// <summary>
   /// A coefficient snapshot already taken for the current run is kept.
   /// </summary>
   internal void BeginRun() { warned = false; Reset(); if (coefficientOwner != Run.instance) coefficientOwner = null; }
   internal void EndRun() { Reset(); coefficientOwner = null; }
   internal void Reset() => scales = new();
   public void Dispose() { if (attached) IL.RoR2.DeathRewards.OnKilledServer -= Payout; SpawnCard.onSpawnedServerGlobal -= Spawned; On.RoR2.Run.RecalculateDifficultyCoefficentInternal -= Recalculate; Ready = attached = false; EndRun(); }
}
