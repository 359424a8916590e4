// Stand-in for the generated IL hook assembly (IL.RoR2 events), used only to build and run this repo here.
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;

namespace IL.RoR2
{
	/// <summary>
	/// Each class here declares only the IL events this program hooks, whereas the generated MMHOOK
	/// assembly declares one for every hookable method of the game type, so subscribing to any
	/// other method will not compile against this stub.
	/// </summary>
	public static class CharacterMaster
	{
		public static event ILContext.Manipulator OnBodyStart { add => HookEndpointManager.Modify(HookEndpointManager.Method(typeof(global::RoR2.CharacterMaster), "OnBodyStart"), value); remove => HookEndpointManager.Unmodify(HookEndpointManager.Method(typeof(global::RoR2.CharacterMaster), "OnBodyStart"), value); }
	}
	public static class DeathRewards
	{
		public static event ILContext.Manipulator OnKilledServer { add => HookEndpointManager.Modify(HookEndpointManager.Method(typeof(global::RoR2.DeathRewards), "OnKilledServer"), value); remove => HookEndpointManager.Unmodify(HookEndpointManager.Method(typeof(global::RoR2.DeathRewards), "OnKilledServer"), value); }
	}
	public static class EclipseRun
	{
		public static event ILContext.Manipulator OnClientGameOver { add => HookEndpointManager.Modify(HookEndpointManager.Method(typeof(global::RoR2.EclipseRun), "OnClientGameOver"), value); remove => HookEndpointManager.Unmodify(HookEndpointManager.Method(typeof(global::RoR2.EclipseRun), "OnClientGameOver"), value); }
		public static event ILContext.Manipulator OverrideRuleChoices { add => HookEndpointManager.Modify(HookEndpointManager.Method(typeof(global::RoR2.EclipseRun), "OverrideRuleChoices"), value); remove => HookEndpointManager.Unmodify(HookEndpointManager.Method(typeof(global::RoR2.EclipseRun), "OverrideRuleChoices"), value); }
	}
	public static class FogDamageController
	{
		public static event ILContext.Manipulator MyFixedUpdate { add => HookEndpointManager.Modify(HookEndpointManager.Method(typeof(global::RoR2.FogDamageController), "MyFixedUpdate"), value); remove => HookEndpointManager.Unmodify(HookEndpointManager.Method(typeof(global::RoR2.FogDamageController), "MyFixedUpdate"), value); }
	}
	public static class HealthComponent
	{
		public static event ILContext.Manipulator Heal { add => HookEndpointManager.Modify(HookEndpointManager.Method(typeof(global::RoR2.HealthComponent), "Heal"), value); remove => HookEndpointManager.Unmodify(HookEndpointManager.Method(typeof(global::RoR2.HealthComponent), "Heal"), value); }
		public static event ILContext.Manipulator TakeDamageProcess { add => HookEndpointManager.Modify(HookEndpointManager.Method(typeof(global::RoR2.HealthComponent), "TakeDamageProcess"), value); remove => HookEndpointManager.Unmodify(HookEndpointManager.Method(typeof(global::RoR2.HealthComponent), "TakeDamageProcess"), value); }
	}
	public static class HoldoutZoneController
	{
		public static event ILContext.Manipulator DoUpdate { add => HookEndpointManager.Modify(HookEndpointManager.Method(typeof(global::RoR2.HoldoutZoneController), "DoUpdate"), value); remove => HookEndpointManager.Unmodify(HookEndpointManager.Method(typeof(global::RoR2.HoldoutZoneController), "DoUpdate"), value); }
	}
}
