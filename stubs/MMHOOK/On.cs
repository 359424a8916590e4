// Stand-in for the generated On hook assembly (On.RoR2 events), used only to build and run this repo here.
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;

namespace On.RoR2
{
	/// <summary>
	/// Each On class in this stub carries only the few orig_/hook_ delegate pairs and events this
	/// program uses, whereas the generated MMHOOK assembly has such a pair and event for every
	/// hookable method of the game type, so any other On hook will not compile here.
	/// </summary>
	public static class EclipseRun
	{
		public delegate void orig_OverrideRuleChoices(global::RoR2.EclipseRun self, global::RoR2.RuleChoiceMask mustInclude, global::RoR2.RuleChoiceMask mustExclude, ulong runSeed);
		public delegate void hook_OverrideRuleChoices(orig_OverrideRuleChoices orig, global::RoR2.EclipseRun self, global::RoR2.RuleChoiceMask mustInclude, global::RoR2.RuleChoiceMask mustExclude, ulong runSeed);
		public static event hook_OverrideRuleChoices OverrideRuleChoices { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.EclipseRun), "OverrideRuleChoices"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.EclipseRun), "OverrideRuleChoices"), value); }
	}
	public static class EscapeSequenceController
	{
		public delegate void orig_CompleteEscapeSequence(global::RoR2.EscapeSequenceController self);
		public delegate void hook_CompleteEscapeSequence(orig_CompleteEscapeSequence orig, global::RoR2.EscapeSequenceController self);
		public static event hook_CompleteEscapeSequence CompleteEscapeSequence { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.EscapeSequenceController), "CompleteEscapeSequence"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.EscapeSequenceController), "CompleteEscapeSequence"), value); }
	}
	public static class HealthComponent
	{
		public delegate void orig_Die(global::RoR2.HealthComponent self, bool forceHealthZero);
		public delegate void hook_Die(orig_Die orig, global::RoR2.HealthComponent self, bool forceHealthZero);
		public static event hook_Die Die { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.HealthComponent), "Die"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.HealthComponent), "Die"), value); }
		public delegate void orig_ReviveCharacterInvisibly(global::RoR2.HealthComponent self);
		public delegate void hook_ReviveCharacterInvisibly(orig_ReviveCharacterInvisibly orig, global::RoR2.HealthComponent self);
		public static event hook_ReviveCharacterInvisibly ReviveCharacterInvisibly { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.HealthComponent), "ReviveCharacterInvisibly"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.HealthComponent), "ReviveCharacterInvisibly"), value); }
	}
	public static class HoldoutZoneController
	{
		public delegate int orig_CountPlayersInRadius(global::RoR2.HoldoutZoneController holdoutZoneController, global::UnityEngine.Vector3 origin, float chargingRadiusSqr, global::RoR2.TeamIndex teamIndex);
		public delegate int hook_CountPlayersInRadius(orig_CountPlayersInRadius orig, global::RoR2.HoldoutZoneController holdoutZoneController, global::UnityEngine.Vector3 origin, float chargingRadiusSqr, global::RoR2.TeamIndex teamIndex);
		public static event hook_CountPlayersInRadius CountPlayersInRadius { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.HoldoutZoneController), "CountPlayersInRadius"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.HoldoutZoneController), "CountPlayersInRadius"), value); }
		public delegate void orig_DoUpdate(global::RoR2.HoldoutZoneController self, float deltaTime);
		public delegate void hook_DoUpdate(orig_DoUpdate orig, global::RoR2.HoldoutZoneController self, float deltaTime);
		public static event hook_DoUpdate DoUpdate { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.HoldoutZoneController), "DoUpdate"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.HoldoutZoneController), "DoUpdate"), value); }
		public delegate bool orig_IsPointInChargingRadius(global::RoR2.HoldoutZoneController holdoutZoneController, global::UnityEngine.Vector3 origin, float chargingRadiusSqr, global::UnityEngine.Vector3 point);
		public delegate bool hook_IsPointInChargingRadius(orig_IsPointInChargingRadius orig, global::RoR2.HoldoutZoneController holdoutZoneController, global::UnityEngine.Vector3 origin, float chargingRadiusSqr, global::UnityEngine.Vector3 point);
		public static event hook_IsPointInChargingRadius IsPointInChargingRadius { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.HoldoutZoneController), "IsPointInChargingRadius"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.HoldoutZoneController), "IsPointInChargingRadius"), value); }
		public delegate void orig_OnCollectObjectiveSources(global::RoR2.CharacterMaster master, global::System.Collections.Generic.List<global::RoR2.UI.ObjectivePanelController.ObjectiveSourceDescriptor> output);
		public delegate void hook_OnCollectObjectiveSources(orig_OnCollectObjectiveSources orig, global::RoR2.CharacterMaster master, global::System.Collections.Generic.List<global::RoR2.UI.ObjectivePanelController.ObjectiveSourceDescriptor> output);
		public static event hook_OnCollectObjectiveSources OnCollectObjectiveSources { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.HoldoutZoneController), "OnCollectObjectiveSources"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.HoldoutZoneController), "OnCollectObjectiveSources"), value); }
	}
	public static class Language
	{
		public delegate string orig_GetLocalizedStringByToken(global::RoR2.Language self, string token);
		public delegate string hook_GetLocalizedStringByToken(orig_GetLocalizedStringByToken orig, global::RoR2.Language self, string token);
		public static event hook_GetLocalizedStringByToken GetLocalizedStringByToken { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.Language), "GetLocalizedStringByToken"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.Language), "GetLocalizedStringByToken"), value); }
	}
	public static class NetworkUser
	{
		public delegate void orig_DeductLunarCoins(global::RoR2.NetworkUser self, uint count);
		public delegate void hook_DeductLunarCoins(orig_DeductLunarCoins orig, global::RoR2.NetworkUser self, uint count);
		public static event hook_DeductLunarCoins DeductLunarCoins { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.NetworkUser), "DeductLunarCoins"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.NetworkUser), "DeductLunarCoins"), value); }
	}
	public static class OutsideInteractableLocker
	{
		public delegate void orig_FixedUpdate(global::RoR2.OutsideInteractableLocker self);
		public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.OutsideInteractableLocker self);
		public static event hook_FixedUpdate FixedUpdate { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.OutsideInteractableLocker), "FixedUpdate"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.OutsideInteractableLocker), "FixedUpdate"), value); }
		public delegate void orig_OnDisable(global::RoR2.OutsideInteractableLocker self);
		public delegate void hook_OnDisable(orig_OnDisable orig, global::RoR2.OutsideInteractableLocker self);
		public static event hook_OnDisable OnDisable { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.OutsideInteractableLocker), "OnDisable"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.OutsideInteractableLocker), "OnDisable"), value); }
	}
	public static class PortalSpawner
	{
		public delegate bool orig_AttemptSpawnPortalServer(global::RoR2.PortalSpawner self);
		public delegate bool hook_AttemptSpawnPortalServer(orig_AttemptSpawnPortalServer orig, global::RoR2.PortalSpawner self);
		public static event hook_AttemptSpawnPortalServer AttemptSpawnPortalServer { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.PortalSpawner), "AttemptSpawnPortalServer"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.PortalSpawner), "AttemptSpawnPortalServer"), value); }
	}
	public static class PreGameController
	{
		public delegate void orig_StartRun(global::RoR2.PreGameController self);
		public delegate void hook_StartRun(orig_StartRun orig, global::RoR2.PreGameController self);
		public static event hook_StartRun StartRun { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.PreGameController), "StartRun"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.PreGameController), "StartRun"), value); }
	}
	public static class PurchaseInteraction
	{
		public delegate string orig_GetContextString(global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
		public delegate string hook_GetContextString(orig_GetContextString orig, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
		public static event hook_GetContextString GetContextString { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.PurchaseInteraction), "GetContextString"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.PurchaseInteraction), "GetContextString"), value); }
		public delegate string orig_GetDisplayName(global::RoR2.PurchaseInteraction self);
		public delegate string hook_GetDisplayName(orig_GetDisplayName orig, global::RoR2.PurchaseInteraction self);
		public static event hook_GetDisplayName GetDisplayName { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.PurchaseInteraction), "GetDisplayName"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.PurchaseInteraction), "GetDisplayName"), value); }
		public delegate global::RoR2.Interactability orig_GetInteractability(global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
		public delegate global::RoR2.Interactability hook_GetInteractability(orig_GetInteractability orig, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
		public static event hook_GetInteractability GetInteractability { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.PurchaseInteraction), "GetInteractability"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.PurchaseInteraction), "GetInteractability"), value); }
		public delegate void orig_OnInteractionBegin(global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
		public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
		public static event hook_OnInteractionBegin OnInteractionBegin { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.PurchaseInteraction), "OnInteractionBegin"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.PurchaseInteraction), "OnInteractionBegin"), value); }
		public delegate void orig_SetAvailable(global::RoR2.PurchaseInteraction self, bool newAvailable);
		public delegate void hook_SetAvailable(orig_SetAvailable orig, global::RoR2.PurchaseInteraction self, bool newAvailable);
		public static event hook_SetAvailable SetAvailable { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.PurchaseInteraction), "SetAvailable"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.PurchaseInteraction), "SetAvailable"), value); }
		public delegate void orig_Start(global::RoR2.PurchaseInteraction self);
		public delegate void hook_Start(orig_Start orig, global::RoR2.PurchaseInteraction self);
		public static event hook_Start Start { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.PurchaseInteraction), "Start"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.PurchaseInteraction), "Start"), value); }
	}
	public static class Run
	{
		public delegate void orig_RecalculateDifficultyCoefficentInternal(global::RoR2.Run self);
		public delegate void hook_RecalculateDifficultyCoefficentInternal(orig_RecalculateDifficultyCoefficentInternal orig, global::RoR2.Run self);
		public static event hook_RecalculateDifficultyCoefficentInternal RecalculateDifficultyCoefficentInternal { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.Run), "RecalculateDifficultyCoefficentInternal"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.Run), "RecalculateDifficultyCoefficentInternal"), value); }
	}
	public static class SceneExitController
	{
		public delegate void orig_Begin(global::RoR2.SceneExitController self);
		public delegate void hook_Begin(orig_Begin orig, global::RoR2.SceneExitController self);
		public static event hook_Begin Begin { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.SceneExitController), "Begin"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.SceneExitController), "Begin"), value); }
		public delegate void orig_UpdateServer(global::RoR2.SceneExitController self);
		public delegate void hook_UpdateServer(orig_UpdateServer orig, global::RoR2.SceneExitController self);
		public static event hook_UpdateServer UpdateServer { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.SceneExitController), "UpdateServer"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.SceneExitController), "UpdateServer"), value); }
	}
	public static class SceneExitControllerColossusPortal
	{
		public delegate void orig_Begin(global::RoR2.SceneExitControllerColossusPortal self);
		public delegate void hook_Begin(orig_Begin orig, global::RoR2.SceneExitControllerColossusPortal self);
		public static event hook_Begin Begin { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.SceneExitControllerColossusPortal), "Begin"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.SceneExitControllerColossusPortal), "Begin"), value); }
		public delegate void orig_UpdateServer(global::RoR2.SceneExitControllerColossusPortal self);
		public delegate void hook_UpdateServer(orig_UpdateServer orig, global::RoR2.SceneExitControllerColossusPortal self);
		public static event hook_UpdateServer UpdateServer { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.SceneExitControllerColossusPortal), "UpdateServer"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.SceneExitControllerColossusPortal), "UpdateServer"), value); }
	}
	public static class ShopTerminalBehavior
	{
		public delegate void orig_GenerateNewPickupServer_bool(global::RoR2.ShopTerminalBehavior self, bool newHidden);
		public delegate void hook_GenerateNewPickupServer_bool(orig_GenerateNewPickupServer_bool orig, global::RoR2.ShopTerminalBehavior self, bool newHidden);
		public static event hook_GenerateNewPickupServer_bool GenerateNewPickupServer_bool { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.ShopTerminalBehavior), "GenerateNewPickupServer", typeof(bool)), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.ShopTerminalBehavior), "GenerateNewPickupServer", typeof(bool)), value); }
		public delegate void orig_RerollPickup(global::RoR2.ShopTerminalBehavior self);
		public delegate void hook_RerollPickup(orig_RerollPickup orig, global::RoR2.ShopTerminalBehavior self);
		public static event hook_RerollPickup RerollPickup { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.ShopTerminalBehavior), "RerollPickup"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.ShopTerminalBehavior), "RerollPickup"), value); }
	}
	public static class TeleporterInteraction
	{
		public delegate bool orig_IsInChargingRange(global::RoR2.TeleporterInteraction self, global::RoR2.CharacterBody body);
		public delegate bool hook_IsInChargingRange(orig_IsInChargingRange orig, global::RoR2.TeleporterInteraction self, global::RoR2.CharacterBody body);
		public static event hook_IsInChargingRange IsInChargingRange { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.TeleporterInteraction), "IsInChargingRange"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.TeleporterInteraction), "IsInChargingRange"), value); }
		public static class ChargingState
		{
			public delegate void orig_OnEnter(global::RoR2.TeleporterInteraction.ChargingState self);
			public delegate void hook_OnEnter(orig_OnEnter orig, global::RoR2.TeleporterInteraction.ChargingState self);
			public static event hook_OnEnter OnEnter { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.TeleporterInteraction.ChargingState), "OnEnter"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.TeleporterInteraction.ChargingState), "OnEnter"), value); }
			public delegate void orig_OnExit(global::RoR2.TeleporterInteraction.ChargingState self);
			public delegate void hook_OnExit(orig_OnExit orig, global::RoR2.TeleporterInteraction.ChargingState self);
			public static event hook_OnExit OnExit { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.TeleporterInteraction.ChargingState), "OnExit"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.TeleporterInteraction.ChargingState), "OnExit"), value); }
		}
	}
}
namespace On.RoR2.UI
{
	public static class EclipseRunScreenController
	{
		public delegate void orig_OnDisable(global::RoR2.UI.EclipseRunScreenController self);
		public delegate void hook_OnDisable(orig_OnDisable orig, global::RoR2.UI.EclipseRunScreenController self);
		public static event hook_OnDisable OnDisable { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.UI.EclipseRunScreenController), "OnDisable"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.UI.EclipseRunScreenController), "OnDisable"), value); }
		public delegate void orig_UpdateDisplayedSurvivor(global::RoR2.UI.EclipseRunScreenController self);
		public delegate void hook_UpdateDisplayedSurvivor(orig_UpdateDisplayedSurvivor orig, global::RoR2.UI.EclipseRunScreenController self);
		public static event hook_UpdateDisplayedSurvivor UpdateDisplayedSurvivor { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.UI.EclipseRunScreenController), "UpdateDisplayedSurvivor"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.UI.EclipseRunScreenController), "UpdateDisplayedSurvivor"), value); }
	}
	public static class RuleCategoryController
	{
		public delegate void orig_SetData(global::RoR2.UI.RuleCategoryController self, global::RoR2.RuleCategoryDef categoryDef, global::RoR2.RuleChoiceMask availability, global::RoR2.RuleBook ruleBook);
		public delegate void hook_SetData(orig_SetData orig, global::RoR2.UI.RuleCategoryController self, global::RoR2.RuleCategoryDef categoryDef, global::RoR2.RuleChoiceMask availability, global::RoR2.RuleBook ruleBook);
		public static event hook_SetData SetData { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.UI.RuleCategoryController), "SetData"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.UI.RuleCategoryController), "SetData"), value); }
	}
	public static class RuleChoiceController
	{
		public delegate void orig_UpdateChoiceDisplay(global::RoR2.UI.RuleChoiceController self, global::RoR2.RuleChoiceDef displayChoiceDef);
		public delegate void hook_UpdateChoiceDisplay(orig_UpdateChoiceDisplay orig, global::RoR2.UI.RuleChoiceController self, global::RoR2.RuleChoiceDef displayChoiceDef);
		public static event hook_UpdateChoiceDisplay UpdateChoiceDisplay { add => HookEndpointManager.Add(HookEndpointManager.Method(typeof(global::RoR2.UI.RuleChoiceController), "UpdateChoiceDisplay"), value); remove => HookEndpointManager.Remove(HookEndpointManager.Method(typeof(global::RoR2.UI.RuleChoiceController), "UpdateChoiceDisplay"), value); }
	}
}
