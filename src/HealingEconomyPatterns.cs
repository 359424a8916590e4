/*
 * Finds the instructions in game IL that the hooks rewrite. Each one is found by a single unique
 * anchor, and its neighbours are then checked. A count other than one, or an unexpected neighbour,
 * throws InvalidOperationException, so the patch aborts instead of editing the wrong spot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace DalsaNia;

internal static class HealingEconomyPatterns
{
   /// <summary>
   /// Returns the only matching index; zero or several matches throw with the count found.
   /// </summary>
   internal static int One(IReadOnlyList<Instruction> code, Func<Instruction, bool> match, string name) { var matches = Enumerable.Range(0, code.Count).Where(i => match(code[i])).ToArray(); if (matches.Length != 1) throw new InvalidOperationException(name + " expected once; found " + matches.Length); return matches[0]; }
   internal static bool Call(Instruction i, string type, string name) => i.Operand is MethodReference method && method.DeclaringType.FullName == type && method.Name == name;

   /// <summary>
   /// The 0.4 constant must have a full-combined-health getter within the twelve instructions
   /// before it, and a PermanentCurse field within itself and the fourteen after it.
   /// </summary>
   internal static int CurseCoefficient(IReadOnlyList<Instruction> code) { int coefficient = One(code, i => i.OpCode == OpCodes.Ldc_R4 && (float)i.Operand == .4f, "E8 curse coefficient"); if (!code.Skip(Math.Max(0, coefficient - 12)).Take(12).Any(i => Call(i, "RoR2.HealthComponent", "get_fullCombinedHealth")) || !code.Skip(coefficient).Take(15).Any(i => (i.Operand as FieldReference)?.Name == "PermanentCurse")) throw new InvalidOperationException("E8 curse coefficient context changed."); return coefficient; }
   internal static int DamageCall(IReadOnlyList<Instruction> code) => One(code, i => Call(i, "RoR2.HealthComponent", "TakeDamage"), "Ability health-cost call");

   internal static (int EclipseDivisor, int HealerLdarg3, int EntryLdarg0, int ValidityGate, int ConversionStore) HealLayout(IReadOnlyList<Instruction> code)
   {
      // Expects the difficulty getter followed by a load of 7, then at d+4 the float 2, a divide,
      // a store to an argument and a load of argument 3. For example, d = 40 yields EclipseDivisor
      // 44 and HealerLdarg3 47.
      int d = One(code, i => Call(i, "RoR2.Run", "get_selectedDifficulty"), "E5 difficulty gate"); int healer = d + 4;
      if (code[d + 1].OpCode != OpCodes.Ldc_I4_7 || code[healer].OpCode != OpCodes.Ldc_R4 || (float)code[healer].Operand != 2f || code[healer + 1].OpCode != OpCodes.Div || code[healer + 2].OpCode != OpCodes.Starg_S || code[healer + 3].OpCode != OpCodes.Ldarg_3) throw new InvalidOperationException("E5 divisor/native repeat gate changed.");
      int entry = One(code, i => (i.Operand as FieldReference)?.Name == "currentEquipmentIndex", "Healing entry equipment gate");
      // entry - 1 is returned as EntryLdarg0, the argument-0 load just before the equipment field.
      if (code[entry - 1].OpCode != OpCodes.Ldarg_0 || code[entry - 2].OpCode != OpCodes.Stloc_1 || code[entry - 3].OpCode != OpCodes.Ldc_I4_0 || code[entry - 4].OpCode != OpCodes.Stloc_0) throw new InvalidOperationException("Healing baseline/critical locals changed.");
      // ValidityGate is the instruction just before the get_alive call.
      int alive = One(code, i => Call(i, "RoR2.HealthComponent", "get_alive"), "Healing validity gate") - 1; int disabled = One(code, i => (i.Operand as FieldReference)?.Name == "HealingDisabled", "Healing disabled gate");
      if ((code[disabled + 1].Operand as MethodReference)?.Name != "HasBuff" || code[disabled + 2].OpCode != OpCodes.Brfalse_S && code[disabled + 2].OpCode != OpCodes.Brfalse || code[disabled + 3].OpCode != OpCodes.Ldc_R4 || (float)code[disabled + 3].Operand != 0 || code[disabled + 4].OpCode != OpCodes.Ret || code[disabled + 5].OpCode != OpCodes.Ldc_I4_0) throw new InvalidOperationException("Healing admission branch changed.");
      // ConversionStore is the zero load after the zero-return branch. It must come after the
      // validity gate and be followed by a store to local 2.
      int convert = disabled + 5; if (convert <= alive || code[convert + 1].OpCode != OpCodes.Stloc_2) throw new InvalidOperationException("Healing conversion local changed.");
      return (healer, healer + 3, entry - 1, alive, convert);
   }

   /// <summary>
   /// Matches the same sequence that Amount in EnemyEconomyFeature reproduces for its fallback: an
   /// unsigned-to-float conversion, a multiply by 0.8, and a convert to uint.
   /// </summary>
   internal static int EconomyFactor(IReadOnlyList<Instruction> code) { int enemy = One(code, i => i.OpCode == OpCodes.Ldc_R4 && (float)i.Operand == .8f, "E6 enemy gold factor"); if (code[enemy - 2].OpCode != OpCodes.Conv_R_Un || code[enemy - 1].OpCode != OpCodes.Conv_R4 || code[enemy + 1].OpCode != OpCodes.Mul || code[enemy + 2].OpCode != OpCodes.Conv_U4 || !code.Skip(Math.Max(0, enemy - 8)).Take(8).Any(i => Call(i, "RoR2.Run", "get_selectedDifficulty"))) throw new InvalidOperationException("E6 enemy gold factor context changed."); return enemy; }
}
