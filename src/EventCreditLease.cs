/*
 * Temporarily multiplies the income of a teleporter's combat directors by
 * GameplayRules.EventCreditMultiplier and undoes it on Dispose. The constructor reads the
 * non-public money-wave fields by reflection. For each enabled, distinct director it scales the
 * credit, the credit multiplier and every wave's multiplier and accumulated award, then records
 * the director. Dispose divides the same values back and empties the record.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;

namespace DalsaNia;

internal sealed class EventCreditLease : IDisposable
{
   const BindingFlags waveFields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
   /// <summary>
   /// Resolved once when the type initializes, so a missing field throws before any director is
   /// touched.
   /// </summary>
   static readonly FieldInfo waves = typeof(CombatDirector).GetField("moneyWaves", BindingFlags.Instance | BindingFlags.NonPublic) ?? throw new MissingFieldException("CombatDirector.moneyWaves");
   static readonly Type waveType = waves.FieldType.GetElementType();
   static readonly FieldInfo multiplier = waveType.GetField("multiplier", waveFields) ?? throw new MissingFieldException("DirectorMoneyWave.multiplier");
   static readonly FieldInfo accumulated = waveType.GetField("accumulatedAward", waveFields) ?? throw new MissingFieldException("DirectorMoneyWave.accumulatedAward");
   /// <summary>
   /// Scale unboxes both fields as float, and this check confirms that cast holds.
   /// </summary>
   internal static void Validate() { if (multiplier.FieldType != typeof(float) || accumulated.FieldType != typeof(float)) throw new InvalidOperationException("Unexpected teleporter director income schema."); }
   readonly List<(CombatDirector Director, object[] Waves)> owned = new();
   internal EventCreditLease(TeleporterInteraction teleporter)
   {
      var seen = new HashSet<CombatDirector>();
      try
      {
         // The set skips a director referenced by more than one slot, which would otherwise be
         // scaled twice.
         foreach (var director in new[] { teleporter.bossDirector, teleporter.companionBoss, teleporter.bonusDirector })
            if (director && director.enabled && seen.Add(director))
            {
               var source = (Array)waves.GetValue(director) ?? throw new InvalidOperationException("Event director has no initialized money waves.");
               var copy = new object[source.Length]; source.CopyTo(copy, 0);
               foreach (var wave in copy) if (wave == null)throw new InvalidOperationException("Null event income wave.");
               owned.Add((director, copy));
               // For example, a multiplier of 2 turns a credit of 100 into 200, and Dispose's
               // division restores 100.
               director.monsterCredit *= GameplayRules.EventCreditMultiplier; director.creditMultiplier *= GameplayRules.EventCreditMultiplier;
               foreach (var wave in copy) { Scale(multiplier, wave, GameplayRules.EventCreditMultiplier); Scale(accumulated, wave, GameplayRules.EventCreditMultiplier); }
            }
      }
      catch { Dispose(); throw; }
   }
   static void Scale(FieldInfo field, object entry, float scale) => field.SetValue(entry, (float)field.GetValue(entry) * scale);
   public void Dispose() { foreach (var item in owned) { if (item.Director) { item.Director.monsterCredit /= GameplayRules.EventCreditMultiplier; item.Director.creditMultiplier /= GameplayRules.EventCreditMultiplier; } foreach (var wave in item.Waves) { Scale(multiplier, wave, 1f / GameplayRules.EventCreditMultiplier); Scale(accumulated, wave, 1f / GameplayRules.EventCreditMultiplier); } } owned.Clear(); }
}
