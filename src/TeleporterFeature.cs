/*
 * Hooks teleporter charging, holdout-zone checks, outside interactable lockers and localized text
 * to implement two features. For F03, when the boss group of the charging current teleporter falls
 * on the server and GameplayRules.StageWideAllowed permits, that teleporter is recorded as wide.
 * The range, radius and player-count hooks then treat living players as inside its zone, and
 * clients reach the same answer by matching the remote phase message against their run and stage.
 * For E2, in an Eclipse 2+ run the IL hook swaps the zone's 0.5 radius factor for 1, and the
 * server takes an event credit lease on the first charge entry. Charge exit or completion releases
 * locker locks and clears per-teleporter state, and Reset and Dispose restore the saved ring and
 * locker state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace DalsaNia
{
    // F03 (stage-wide teleporter charging) and E2 (event credit replacement).
    // Each feature is independently guarded and shares only the stage-wide mode.
    // Boss condition, holdout zone and charge range all resolve through the
    // single charging teleporter that is the current instance.
    internal sealed class TeleporterFeature : IDisposable
    {
        /// <summary>
        /// Read afresh at every gameplay decision, so a setting change takes effect on the next
        /// call; a null result disables both features.
        /// </summary>
        private readonly Func<PhaseSettings> settings;
        /// <summary>
        /// Read only by Description, so item and eclipse text can follow different settings than
        /// gameplay.
        /// </summary>
        private readonly Func<PhaseSettings> descriptionSettings;
        /// <summary>
        /// Supplies the client's view of which teleporter is wide; it is only consulted when this
        /// process is not the server.
        /// </summary>
        private readonly Func<PhaseMessage> remote;
        /// <summary>
        /// Invoked whenever the server's wide teleporter is set or cleared.
        /// </summary>
        private readonly Action changed;
        private readonly Action<Exception> e2Failed;
        private readonly ManualLogSource log;
        /// <summary>
        /// wideTeleporter is set only on the server. creditOwner is the teleporter whose charge
        /// holds the lease. finishedTeleporter is the last teleporter that left charging or
        /// finished charging; its locker stays off.
        /// </summary>
        private TeleporterInteraction wideTeleporter, creditOwner, finishedTeleporter;
        private EventCreditLease credits;
        /// <summary>
        /// The ring renderer hidden by UpdatePresentation and its previous enabled state, restored
        /// when it stops being hidden.
        /// </summary>
        private Renderer hiddenRing;
        private bool ringWasEnabled, radiusAttached;
        private OutsideInteractableLocker wideLocker;
        private bool lockerWasEnabled;
        /// <summary>
        /// Bound in Enable to the game's non-public static living-player counter.
        /// </summary>
        private Func<TeamIndex, int> countLiving;
        internal bool Ready { get; private set; }
        internal bool E2Ready { get; private set; }
        /// <summary>
        /// Always 0 on clients, because wideTeleporter is only assigned on the server.
        /// </summary>
        internal uint ServerWideId => wideTeleporter && IsWide(wideTeleporter) ? wideTeleporter.netId.Value : 0;

        internal TeleporterFeature(Func<PhaseSettings> settings, Func<PhaseSettings> descriptionSettings,
                                   Func<PhaseMessage> remote, Action changed, Action<Exception> e2Failed, ManualLogSource log)
        {
            this.settings = settings;
            this.descriptionSettings = descriptionSettings;
            this.remote = remote;
            this.changed = changed;
            this.e2Failed = e2Failed;
            this.log = log;
        }

        /// <summary>
        /// Two guarded stages. A failure in the first disposes everything and leaves both flags
        /// false. A failure in the second only leaves E2Ready false, so F03 keeps working.
        /// </summary>
        internal void Enable()
        {
            try
            {
                MethodInfo count = typeof(HoldoutZoneController).GetMethod("CountLivingPlayers", BindingFlags.Static | BindingFlags.NonPublic)
                    ?? throw new MissingMethodException("HoldoutZoneController.CountLivingPlayers");
                countLiving = (Func<TeamIndex, int>)count.CreateDelegate(typeof(Func<TeamIndex, int>));
                On.RoR2.TeleporterInteraction.ChargingState.OnEnter += Enter;
                On.RoR2.TeleporterInteraction.ChargingState.OnExit += Exit;
                On.RoR2.HoldoutZoneController.CountPlayersInRadius += CountPlayers;
                On.RoR2.TeleporterInteraction.IsInChargingRange += InChargingRange;
                On.RoR2.HoldoutZoneController.IsPointInChargingRadius += InHoldout;
                // Forces TeleporterLockCleanup's static field lookups now, so a missing or retyped
                // field fails inside this try instead of later during Release.
                TeleporterLockCleanup.Validate();
                On.RoR2.OutsideInteractableLocker.FixedUpdate += UpdateLocker;
                On.RoR2.OutsideInteractableLocker.OnDisable += LockerDisabled;
                On.RoR2.Language.GetLocalizedStringByToken += Description;
                BossGroup.onBossGroupDefeatedServer += BossDefeated;
                TeleporterInteraction.onTeleporterChargedGlobal += Charged;
                Ready = true;
            }
            catch (Exception ex) { Dispose(); log.LogError("F03/E2 teleporter hooks unavailable: " + ex); return; }
            try
            {
                EventCreditLease.Validate();
                IL.RoR2.HoldoutZoneController.DoUpdate += Radius;
                // Records the IL hook so Dispose removes it only when it was added.
                radiusAttached = true;
                E2Ready = true;
            }
            catch (Exception ex)
            {
                IL.RoR2.HoldoutZoneController.DoUpdate -= Radius;
                E2Ready = false;
                log.LogError("E2 replacement unavailable; vanilla E2 retained and F03 still suppressed at E2+: " + ex);
            }
        }

        /// <summary>
        /// A non-Eclipse run never counts, whatever its difficulty.
        /// </summary>
        private static bool E2Run => Run.instance is EclipseRun && Run.instance.selectedDifficulty >= DifficultyIndex.Eclipse2;

        // True when any current network user's master holds Focused Convergence.
        private static bool HasFocusedConvergence()
        {
            foreach (RoR2.NetworkUser u in RoR2.NetworkUser.readOnlyInstancesList)
                if (u && u.master && u.master.inventory &&
                    u.master.inventory.GetItemCountEffective(RoR2.RoR2Content.Items.FocusConvergence) > 0) return true;
            return false;
        }

        /// <summary>
        /// The predicate runs on every DoUpdate. It neutralizes the factor only for the current
        /// instance's zone in an Eclipse 2+ run when E2 is disabled or the replacement is on.
        /// Example: E2Enabled true with E2Replacement false keeps the vanilla value.
        /// </summary>
        private void Radius(ILContext il)
        {
            TeleporterPatches.ReplaceE2Radius(il, zone =>
            {
                PhaseSettings current = settings();
                TeleporterInteraction active = TeleporterInteraction.instance;
                return E2Ready && current != null && E2Run && active && active.holdoutZoneController == zone
                    && (!current.E2Enabled || current.E2Replacement);
            });
        }

        // The server's first charge step prices the fight; the lease then
        // applies for the event's life. Everything here runs only on the server.
        private void Enter(On.RoR2.TeleporterInteraction.ChargingState.orig_OnEnter orig, TeleporterInteraction.ChargingState self)
        {
            // The vanilla entry runs first, and the rest is skipped on clients.
            orig(self);
            if (!NetworkServer.active) return;
            PhaseSettings current = settings();
            TeleporterInteraction tp = self.outer.GetComponent<TeleporterInteraction>();
            // The credits != null check keeps a single lease alive; a second entry before the
            // matching exit leaves the first lease in place.
            if (!tp || current == null || !E2Run || !current.E2Enabled || !current.E2Replacement || credits != null) return;
            try
            {
                credits = new EventCreditLease(tp);
                creditOwner = tp;
                log.LogInfo("E2: teleporter initial boss/companion/bonus credit balances and cached income scaled once by 1.20.");
            }
            catch (Exception ex)
            {
                // Once off, E2Ready also stops the radius predicate and the description rewrite
                // until Enable runs again.
                E2Ready = false;
                e2Failed(ex);
            }
        }

        private void Exit(On.RoR2.TeleporterInteraction.ChargingState.orig_OnExit orig, TeleporterInteraction.ChargingState self)
        {
            // Recorded before orig, so locker hooks reached while orig runs already treat this
            // teleporter as finished.
            finishedTeleporter = self.outer.GetComponent<TeleporterInteraction>();
            try { orig(self); }
            finally
            {
                TeleporterInteraction tp = self.outer.GetComponent<TeleporterInteraction>();
                FinishLocker(tp);
                if (tp == creditOwner) { credits?.Dispose(); credits = null; creditOwner = null; }
                if (tp == wideTeleporter) { wideTeleporter = null; changed(); }
                UpdatePresentation();
            }
        }

        // The boss "defeat" condition: a chosen teleporter that is charging and
        // still the current instance.
        private void BossDefeated(BossGroup group)
        {
            TeleporterInteraction tp = TeleporterInteraction.instance;
            PhaseSettings current = settings();
            // The group must be the current instance's own boss group while that teleporter is
            // charging; defeats of other boss groups are ignored.
            if (!NetworkServer.active || current == null || !tp || !tp.isCharging || tp.bossGroup != group ||
                !GameplayRules.StageWideAllowed(current.StageWide, E2Run, current.E2Enabled, HasFocusedConvergence())) return;
            wideTeleporter = tp;
            log.LogInfo("F03: complete teleporter boss group defeated; stage-wide charging enabled.");
            changed();
        }

        /// <summary>
        /// Same cleanup as Exit, except that the lease is left for Exit to release.
        /// </summary>
        private void Charged(TeleporterInteraction tp)
        {
            finishedTeleporter = tp;
            FinishLocker(tp);
            if (tp == wideTeleporter) { wideTeleporter = null; changed(); }
            UpdatePresentation();
        }

        // True only for the specific active, charging teleporter. There is no
        // wide allowance in non-qualifying modes.
        internal bool IsWide(TeleporterInteraction tp)
        {
            PhaseSettings current = settings();
            if (!Ready || current == null || !tp || !tp.isCharging ||
                !GameplayRules.StageWideAllowed(current.StageWide, E2Run, current.E2Enabled, HasFocusedConvergence())) return false;
            // The server trusts its own record. A client needs a phase message matching both the
            // run (netId and seed) and the stage and teleporter netIds. Both sides first apply
            // their own settings and the Focused Convergence check, and until Enable succeeds
            // every hook falls through to vanilla.
            if (NetworkServer.active) return wideTeleporter == tp;
            PhaseMessage remote = this.remote();
            return remote != null && Run.instance && Stage.instance &&
                remote.MatchesRun(Run.instance.netId.Value, Run.instance.seed) &&
                remote.MatchesStage(Stage.instance.netId.Value, tp.netId.Value);
        }

        private int CountPlayers(On.RoR2.HoldoutZoneController.orig_CountPlayersInRadius orig, HoldoutZoneController zone,
                                 Vector3 origin, float radiusSquared, TeamIndex team)
        {
            TeleporterInteraction tp = TeleporterInteraction.instance;
            // Only the wide zone's charging team is replaced by the count of all living team
            // members, wherever they stand; any other team or zone uses the vanilla radius count.
            if (NetworkServer.active && tp && tp.holdoutZoneController == zone && team == zone.chargingTeam && IsWide(tp))
                return countLiving(team);
            return orig(zone, origin, radiusSquared, team);
        }

        private bool InHoldout(On.RoR2.HoldoutZoneController.orig_IsPointInChargingRadius orig, HoldoutZoneController zone,
                               Vector3 origin, float radiusSquared, Vector3 point)
        {
            TeleporterInteraction tp = TeleporterInteraction.instance;
            // There is no server check here, so clients also treat every point as inside the wide
            // zone.
            return (tp && tp.holdoutZoneController == zone && IsWide(tp)) || orig(zone, origin, radiusSquared, point);
        }

        // While the current teleporter is wide or finished, its outside
        // interactable locker stays disabled and its locks are released.
        private void UpdateLocker(On.RoR2.OutsideInteractableLocker.orig_FixedUpdate orig, OutsideInteractableLocker self)
        {
            TeleporterInteraction tp = TeleporterInteraction.instance;
            if (NetworkServer.active && tp && tp.outsideInteractableLocker == self && (tp == finishedTeleporter || IsWide(tp)))
            {
                // Switching to a different locker first restores the previous one, and the enabled
                // state is saved only at the switch. Skipping orig keeps the vanilla update from
                // relocking, and locks are released again on each fixed update.
                if (wideLocker != self) { RestoreLocker(); wideLocker = self; lockerWasEnabled = self.enabled; }
                self.enabled = false;
                TeleporterLockCleanup.Release(self);
                return;
            }
            orig(self);
        }

        private void LockerDisabled(On.RoR2.OutsideInteractableLocker.orig_OnDisable orig, OutsideInteractableLocker self)
        {
            // The finally releases locks even if the vanilla OnDisable throws, both for the
            // current teleporter's locker and for the tracked wide locker.
            try { orig(self); }
            finally
            {
                TeleporterInteraction tp = TeleporterInteraction.instance;
                if (NetworkServer.active && ((tp && tp.outsideInteractableLocker == self) || self == wideLocker))
                    TeleporterLockCleanup.Release(self);
            }
        }

        private void FinishLocker(TeleporterInteraction tp)
        {
            // Unlike UpdateLocker, nothing is saved here, so a finished teleporter's locker is
            // left disabled.
            if (!NetworkServer.active || !tp || !tp.outsideInteractableLocker) return;
            tp.outsideInteractableLocker.enabled = false;
            TeleporterLockCleanup.Release(tp.outsideInteractableLocker);
        }

        private bool InChargingRange(On.RoR2.TeleporterInteraction.orig_IsInChargingRange orig, TeleporterInteraction self, CharacterBody body)
            => IsWide(self) || orig(self, body);

        // Purely presentational: hides the wide teleporter's radius indicator locally.
        internal void UpdatePresentation()
        {
            TeleporterInteraction tp = TeleporterInteraction.instance;
            // The locker is restored whenever the current teleporter is missing or not wide.
            if (!tp || !IsWide(tp)) RestoreLocker();
            Renderer ring = tp != null && IsWide(tp) ? tp.holdoutZoneController.radiusIndicator : null;
            // The ring's original state is captured only when the target renderer changes, and it
            // is disabled again on every call. Moving away from a ring restores it first.
            if (ring != hiddenRing)
            {
                RestoreRing();
                hiddenRing = ring;
                if (hiddenRing != null) ringWasEnabled = hiddenRing.enabled;
            }
            if (hiddenRing != null) hiddenRing.enabled = false;
        }

        private void RestoreRing()
        {
            if (hiddenRing != null) hiddenRing.enabled = ringWasEnabled;
            hiddenRing = null;
        }

        private void RestoreLocker()
        {
            TeleporterInteraction tp = TeleporterInteraction.instance;
            // The locker is re-enabled only if it still belongs to the charging, unfinished
            // current teleporter. Otherwise it stays disabled, and in every case it is forgotten.
            if (wideLocker && tp && tp.isCharging && tp != finishedTeleporter && tp.outsideInteractableLocker == wideLocker)
                wideLocker.enabled = lockerWasEnabled;
            wideLocker = null;
        }

        // F03 appends a suffix to the Focused Convergence description. E2
        // rewrites the second line of the Eclipse 2-8 descriptions.
        private string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token)
        {
            string text = orig(self, token);
            // Conditional item text uses the shared Highlight rule.
            if (RoR2Content.Items.FocusConvergence != null &&
                token == RoR2Content.Items.FocusConvergence.descriptionToken &&
                (descriptionSettings()?.StageWide ?? false))
                return text + "\n" + EclipseDescriptionText.Highlight(
                    "Owning this item prevents stage-wide teleporter charging.");
            // The length check against "ECLIPSE_2_DESCRIPTION" (21 characters) plus the prefix and
            // suffix leave index 8 as the single level digit. Example: ECLIPSE_5_DESCRIPTION is
            // rewritten, while ECLIPSE_1_DESCRIPTION, ECLIPSE_9_DESCRIPTION and
            // ECLIPSE_10_DESCRIPTION are returned unchanged.
            if (!E2Ready || string.IsNullOrEmpty(token) || token.Length != "ECLIPSE_2_DESCRIPTION".Length ||
                !token.StartsWith("ECLIPSE_", StringComparison.Ordinal) || !token.EndsWith("_DESCRIPTION", StringComparison.Ordinal) ||
                token[8] < '2' || token[8] > '8') return text;
            PhaseSettings current = descriptionSettings();
            // E2 enabled without the replacement keeps the vanilla text. With E2 disabled, the
            // second line is replaced with the disabled notice.
            if (current == null || current.E2Enabled && !current.E2Replacement) return text;
            string replacement = current.E2Enabled ? EclipseDescriptionText.Level2 : "E2 disabled (DalsaNia)";
            return EclipseDescriptionText.ReplaceLine(text, 2, replacement);
        }

        internal void Reset()
        {
            credits?.Dispose(); credits = null; creditOwner = null;
            wideTeleporter = null;
            // RestoreLocker runs before finishedTeleporter is cleared, so a finished teleporter's
            // locker still counts as finished and is not re-enabled.
            RestoreRing(); RestoreLocker(); finishedTeleporter = null;
        }

        public void Dispose()
        {
            if (radiusAttached) IL.RoR2.HoldoutZoneController.DoUpdate -= Radius;
            On.RoR2.TeleporterInteraction.ChargingState.OnEnter -= Enter;
            On.RoR2.TeleporterInteraction.ChargingState.OnExit -= Exit;
            On.RoR2.HoldoutZoneController.CountPlayersInRadius -= CountPlayers;
            On.RoR2.TeleporterInteraction.IsInChargingRange -= InChargingRange;
            On.RoR2.HoldoutZoneController.IsPointInChargingRadius -= InHoldout;
            On.RoR2.OutsideInteractableLocker.FixedUpdate -= UpdateLocker;
            On.RoR2.OutsideInteractableLocker.OnDisable -= LockerDisabled;
            On.RoR2.Language.GetLocalizedStringByToken -= Description;
            BossGroup.onBossGroupDefeatedServer -= BossDefeated;
            TeleporterInteraction.onTeleporterChargedGlobal -= Charged;
            // Also reached from Enable's failure path, so it runs before some hooks were attached.
            Reset(); Ready = false; E2Ready = false; radiusAttached = false;
        }
    }

    // Validates the locker's non-public lock maps once, then releases every
    // lock they hold.
    internal static class TeleporterLockCleanup
    {
        /// <summary>
        /// Initialized on first use of the class. Map throws unless the field exists with exactly
        /// the expected dictionary type.
        /// </summary>
        private static readonly FieldInfo purchases = Map<PurchaseInteraction>("lockObjectMap");
        private static readonly FieldInfo eggs = Map<RoR2.CharacterAI.LemurianEggController>("eggLockInfoMap");

        private static FieldInfo Map<T>(string name)
        {
            FieldInfo f = typeof(OutsideInteractableLocker).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            if (f == null || f.FieldType != typeof(Dictionary<T, GameObject>)) throw new MissingFieldException("OutsideInteractableLocker." + name);
            return f;
        }

        /// <summary>
        /// Discards touch both fields only to trigger the static initialization.
        /// </summary>
        internal static void Validate() { _ = purchases; _ = eggs; }

        internal static void Release(OutsideInteractableLocker locker)
        {
            // Each map is iterated over a ToArray snapshot, so entries can be removed inside the
            // loop.
            if (!NetworkServer.active || !locker) return;
            if (purchases.GetValue(locker) is Dictionary<PurchaseInteraction, GameObject> first)
            {
                foreach ((PurchaseInteraction key, GameObject obj) in first.ToArray())
                {
                    // A target's lock is cleared only if it still points at this map's lock
                    // object. The lock object is destroyed and the entry removed either way.
                    if (key && key.lockGameObject == obj) { key.NetworklockGameObject = null; ClearMarker(key); }
                    if (obj) NetworkServer.Destroy(obj);
                    first.Remove(key);
                }
            }
            if (eggs.GetValue(locker) is Dictionary<RoR2.CharacterAI.LemurianEggController, GameObject> second)
            {
                foreach ((RoR2.CharacterAI.LemurianEggController key, GameObject obj) in second.ToArray())
                {
                    if (key && key.lockGameObject == obj)
                    { key.NetworklockGameObject = null; key.SetInteractabilityServer(true); ClearMarker(key); }
                    if (obj) NetworkServer.Destroy(obj);
                    second.Remove(key);
                }
            }
        }

        // Clears the locked flag of the target's SpecialObjectAttributes, if any.
        private static void ClearMarker(Component target)
        {
            if (target.TryGetComponent<SpecialObjectAttributes>(out SpecialObjectAttributes attributes))
                attributes.Networklocked = false;
        }
    }

    internal static class TeleporterPatches
    {
        internal static void ReplaceE2Radius(ILContext il, Func<HoldoutZoneController, bool> neutralize)
        {
            int at = TeleporterPatchPattern.FindMultiplier(il.Body.Instructions.ToArray(), (int)DifficultyIndex.Eclipse2);
            // Index at + 1 is the Mul, so the emitted code runs after the 0.5 is pushed. The
            // delegate takes that 0.5 and self and pushes 1 or the vanilla value, and Mul then
            // multiplies the local by it.
            ILCursor c = new ILCursor(il) { Index = at + 1 };
            c.Emit(OpCodes.Ldarg_0); // HoldoutZoneController self
            c.EmitDelegate<Func<float, HoldoutZoneController, float>>((vanilla, zone) => neutralize(zone) ? 1f : vanilla);
        }
    }

    internal static class TeleporterPatchPattern
    {
        // Exactly one Eclipse>=2 difficulty check followed by the 0.5 factor multiply.
        internal static int FindMultiplier(System.Collections.Generic.IReadOnlyList<Instruction> code, int eclipse2)
        {
            // i stops below Count - 5, so i + 5 is always a valid index. The matched sequence is
            // the difficulty getter, the Eclipse2 constant, a blt, an ldloc, ldc.r4 0.5 and a mul.
            int[] matches = Enumerable.Range(0, Math.Max(0, code.Count - 5)).Where(i =>
                code[i].Operand is MethodReference m && m.DeclaringType.FullName == "RoR2.Run" && m.Name == "get_selectedDifficulty" &&
                IsInt(code[i + 1], eclipse2) && (code[i + 2].OpCode == OpCodes.Blt || code[i + 2].OpCode == OpCodes.Blt_S) &&
                code[i + 3].OpCode.Code.ToString().StartsWith("Ldloc", StringComparison.Ordinal) &&
                code[i + 4].OpCode == OpCodes.Ldc_R4 && (float)code[i + 4].Operand == 0.5f &&
                code[i + 5].OpCode == OpCodes.Mul).ToArray();
            // Zero or several matches throw, which fails Enable's second stage and leaves E2Ready
            // false. The returned index is that of the 0.5 load.
            if (matches.Length != 1) throw new InvalidOperationException("E2 radius pattern expected once; found " + matches.Length);
            return matches[0] + 4;
        }

        /// <summary>
        /// The short form ldc.i4.4 matches only when the value is 4, ldc.i4.s compares its sbyte
        /// operand, and ldc.i4 compares its int operand.
        /// </summary>
        private static bool IsInt(Instruction instruction, int value) =>
            (instruction.OpCode == OpCodes.Ldc_I4_4 && value == 4) ||
            (instruction.OpCode == OpCodes.Ldc_I4 && (int)instruction.Operand == value) ||
            (instruction.OpCode == OpCodes.Ldc_I4_S && (sbyte)instruction.Operand == value);
    }
}
