/*
 * Checks the mod's hooks against the game's real assembly. One test loads the plugin, confirms
 * every feature reports its hooks attached, and sees changed health and description text in an
 * Eclipse run. It then destroys the plugin and sees native behavior return. The theory reads each
 * target method fresh with Mono.Cecil and runs a pattern finder three ways: on the native body it
 * must find its single match, on an unrelated method it must throw, and on a body duplicated by
 * Doubled it must also throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using UnityEngine;
using Xunit;

namespace DalsaNia.Tests;

public class HookTests
{
	[Fact]
	public void EveryFeatureAttachesAndUnloadRestoresNativeMethods()
	{
		var plugin = Host.Start();
		// Assert.Single requires exactly one log line with every flag True, so a feature that
		// failed to attach, or a second startup report, fails here.
		Assert.Single(Host.Log("DalsaNia 1.0.3: F01/F02 hooks=True, F03 hooks=True, E2 patch=True, F04/F05 hooks=True. F06 hooks=True, E1 patches=True. E8 source hooks=True. E5 hooks=True, E6 hooks=True. F08 hooks=True, F07/F09 hooks=True. Eclipse access=True."));
		Language.currentLanguage.strings["ECLIPSE_2_DESCRIPTION"] = "<mspace=0.5em>(2)</mspace> Teleporter radius cut by 50%";
		Host.StartRun<EclipseRun>(difficulty: DifficultyIndex.Eclipse2);
		var first = Host.AddPlayer(); Host.Step(1);
		// With the plugin loaded the new player spawns at full health; the same spawn after unload
		// gets 50, the native halved start.
		Assert.Equal(100f, first.healthComponent.health, 3);
		Assert.Contains("Teleporter credits increased +20%", Language.GetString("ECLIPSE_2_DESCRIPTION"));
		// Destroying the plugin's GameObject unloads it; everything after this must behave
		// natively.
		UnityEngine.Object.DestroyImmediate(plugin.gameObject);
		var body = Host.AddPlayer(); Host.Step(1);
		Assert.Equal(50f, body.healthComponent.health, 3);
		Assert.Equal("<mspace=0.5em>(2)</mspace> Teleporter radius cut by 50%", Language.GetString("ECLIPSE_2_DESCRIPTION"));
	}

	/// <summary>
	/// Reads the game assembly from disk on every call, so each caller gets its own unmodified
	/// definition and Doubled can mutate one copy without touching another.
	/// </summary>
	static MethodDefinition Method(string type, string name) =>
		ModuleDefinition.ReadModule(typeof(Run).Assembly.Location).GetType(type).Methods.Single(method => method.Name == name);

	/// <summary>The method's body twice over, so every pattern in it matches twice.</summary>
	static MethodDefinition Doubled(MethodDefinition method)
	{
		// Appends one Nop per existing instruction, doubling the count; for example, 12
		// instructions become 24.
		foreach (var instruction in method.Body.Instructions.ToArray()) method.Body.Instructions.Add(Instruction.Create(OpCodes.Nop));
		var original = method.Body.Instructions.Take(method.Body.Instructions.Count / 2).ToArray();
		// Gives each appended Nop the opcode and operand of its original, so positions 12 to 23
		// repeat 0 to 11; branch operands still target the first half.
		for (int i = 0; i < original.Length; i++) { var copy = method.Body.Instructions[original.Length + i]; copy.OpCode = original[i].OpCode; copy.Operand = original[i].Operand; }
		// A single SurvivorDef local gets a twin of the same type, so finders that match on that
		// local also see two.
		if (method.Body.Variables.Count(variable => variable.VariableType.Name == "SurvivorDef") == 1) method.Body.Variables.Add(new VariableDefinition(method.Body.Variables.First(variable => variable.VariableType.Name == "SurvivorDef").VariableType));
		return method;
	}

	public static IEnumerable<object[]> Finders() => new[]
	{
		new object[] { "RoR2.HoldoutZoneController", "DoUpdate", (Action<MethodDefinition>)(m => TeleporterPatchPattern.FindMultiplier(m.Body.Instructions.ToArray(), 4)) },
		new object[] { "RoR2.CharacterMaster", "OnBodyStart", (Action<MethodDefinition>)(m => SpawningPatchPatterns.HealthMultiplier(m.Body.Instructions.ToArray())) },
		new object[] { "RoR2.DeathRewards", "OnKilledServer", (Action<MethodDefinition>)(m => SpawningPatchPatterns.GoldAmount(m.Body.Instructions.ToArray())) },
		new object[] { "RoR2.DeathRewards", "OnKilledServer", (Action<MethodDefinition>)(m => HealingEconomyPatterns.EconomyFactor(m.Body.Instructions.ToArray())) },
		new object[] { "RoR2.HealthComponent", "Heal", (Action<MethodDefinition>)(m => HealingEconomyPatterns.HealLayout(m.Body.Instructions.ToArray())) },
		new object[] { "RoR2.HealthComponent", "TakeDamageProcess", (Action<MethodDefinition>)(m => HealingEconomyPatterns.CurseCoefficient(m.Body.Instructions.ToArray())) },
		new object[] { "RoR2.FogDamageController", "MyFixedUpdate", (Action<MethodDefinition>)(m => HealingEconomyPatterns.DamageCall(m.Body.Instructions.ToArray())) },
		new object[] { "RoR2.EclipseRun", "OverrideRuleChoices", (Action<MethodDefinition>)(m => EclipseAccessPatterns.Selection(m)) },
		new object[] { "RoR2.EclipseRun", "OnClientGameOver", (Action<MethodDefinition>)(m => EclipseAccessPatterns.Award(m)) },
	};

	[Theory, MemberData(nameof(Finders))]
	public void PatternFindersAcceptOneMatchAndThrowOnNoneOrTwo(string type, string name, Action<MethodDefinition> find)
	{
		find(Method(type, name));
		// An unrelated method holds no match, which must throw.
		Assert.Throws<InvalidOperationException>(() => find(Method("RoR2.Language", "GetLocalizedStringByToken")));
		// Two matches must throw as well, so a finder never picks one of several.
		Assert.Throws<InvalidOperationException>(() => find(Doubled(Method(type, name))));
	}
}
