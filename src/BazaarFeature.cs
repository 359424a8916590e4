/*
 * Runs on the server to change two parts of the inspected Bazaar layout: the left lunar bud draws
 * its stock from a seeded two-branch pick, and the lunar refresher becomes a three-coin refresh of
 * every lunar slot, usable once per player per visit. Enable installs the RoR2 hooks and Dispose
 * removes them. BeginRun seeds the run, ResetVisit clears per-visit state, and EnsureVisit binds
 * the first verified shop root of a visit and derives that visit's random streams. A refresh
 * builds a RefreshPlan, confirms the native charge through the Deduct hook and the onPurchase
 * callback, and then either commits and hands the plan to UpdateSweep or rolls back and refunds.
 * Clients read the refresher id and used-user ids from the remote message to show the disabled
 * state and text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DalsaNia
{
    /// <summary>F04/F05 authority: pool-backed stock and per-user refresh.</summary>
    internal sealed partial class BazaarFeature : IDisposable
    {
        /// <summary>
        /// Set only after every hook has attached; if Enable throws, it calls Dispose and this
        /// stays false.
        /// </summary>
        internal bool Ready { get; private set; }
        /// <summary>
        /// Keyed by NetworkUserId; here it answers per-user use checks (HasUsed, HasRemainingUse)
        /// and reports the in-flight Busy flag between TryBegin and Finish.
        /// </summary>
        private readonly BazaarVisitGate<NetworkUserId> gate = new();
        private readonly Func<PhaseSettings> settings;
        private readonly ManualLogSource log;
        /// <summary>
        /// Clients read BazaarRefresherId and BazaarUsedUserIds from the message this returns, in
        /// HasUsed.
        /// </summary>
        private readonly Func<PhaseMessage> remote;
        /// <summary>
        /// Invoked once after each committed refresh.
        /// </summary>
        private readonly Action changed;
        private Transform root;
        /// <summary>
        /// Counts the shop roots bound this run; together with seed it keys each visit's two random
        /// streams.
        /// </summary>
        private uint visits;
        private ulong seed;
        /// <summary>
        /// heresy drives the left-bud roll and refresh is handed into each RefreshPlan; both are
        /// copied before use and written back only on success, so a failed roll or a rolled-back
        /// refresh leaves them unchanged.
        /// </summary>
        private BazaarRandom heresy, refresh;
        /// <summary>
        /// The plan whose purchase is in progress; Deduct counts coins only while it is set, and
        /// ResetVisit marks it Cancelled so the commit check fails.
        /// </summary>
        private RefreshPlan pending;
        internal const string LunarTerminalAddress = "RoR2/Base/LunarShopTerminal/LunarShopTerminal.prefab";
        private AsyncOperationHandle<GameObject>? terminalAsset;
        internal const string RerollEffectAddress = "RoR2/Base/LunarRecycler/LunarRerollEffect.prefab";
        internal const string SweepEffectAddress = "RoR2/Base/LunarRecycler/LunarRecyclerFX.prefab";
        private AsyncOperationHandle<GameObject>? rerollEffect, sweepEffect;
        /// <summary>
        /// The committed plan being revealed; while it is non-null, RefresherAvailable returns
        /// false.
        /// </summary>
        private RefreshPlan sweeping;
        private float sweepStarted;
        /// <summary>
        /// Lets Failure log each distinct message once per visit; ResetVisit clears it.
        /// </summary>
        private readonly HashSet<string> failures = new();
        /// <summary>
        /// Bound once in Enable to the non-public UpdatePickupDisplayAndAnimations, then called on
        /// each revealed slot.
        /// </summary>
        private Action<ShopTerminalBehavior> updateDisplay;
        /// <summary>
        /// poolWarning limits the empty-branch warning to once per visit; refreshUnavailable sends
        /// the rest of the visit to the vanilla refresher after a failure.
        /// </summary>
        private bool poolWarning, refreshUnavailable, visitInitialized;
        private PurchaseInteraction refresher;
        /// <summary>
        /// The refresher's cost before it was forced to 3, which DisableRefresh restores.
        /// </summary>
        private int originalRefresherCost;
        internal BazaarFeature(Func<PhaseSettings> settings, Func<PhaseMessage> remote, Action changed, ManualLogSource log)
        { this.settings = settings; this.remote = remote; this.changed = changed; this.log = log; }
        /// <summary>
        /// Returns 0 when no refresher is remembered.
        /// </summary>
        internal uint RefresherId => refresher ? refresher.GetComponent<NetworkIdentity>().netId.Value : 0u;
        internal uint[] UsedUserIds => NetworkUser.readOnlyInstancesList.Where(user => user && gate.HasUsed(user.id)).Select(user => user.netId.Value).ToArray();
        /// <summary>
        /// Follows interactor to body to master, then finds the user with that master; any missing
        /// link gives null.
        /// </summary>
        private static NetworkUser Payer(Interactor who)
        {
            CharacterBody body = who ? who.GetComponent<CharacterBody>() : null;
            CharacterMaster master = body ? body.master : null;
            return master ? NetworkUser.readOnlyInstancesList.FirstOrDefault(user => user && user.master == master) : null;
        }
        private bool HasUsed(PurchaseInteraction self, NetworkUser payer)
        {
            // A null payer counts as unused. On a client, the message must name this same
            // refresher by netId and list the payer's netId, so a message about another refresher
            // reads as unused.
            if (!payer) return false; if (NetworkServer.active) return gate.HasUsed(payer.id);
            PhaseMessage message = remote(); NetworkIdentity identity = self.GetComponent<NetworkIdentity>();
            return message != null && identity && message.BazaarRefresherId == identity.netId.Value &&
                   message.BazaarUsedUserIds.Contains(payer.netId.Value);
        }
        internal void Enable()
        {
            try
            {
                // The reflection lookup runs before any hook attaches, so a missing method throws
                // before anything is changed.
                MethodInfo update = typeof(ShopTerminalBehavior).GetMethod("UpdatePickupDisplayAndAnimations", BindingFlags.Instance | BindingFlags.NonPublic) ?? throw new MissingMethodException("ShopTerminalBehavior.UpdatePickupDisplayAndAnimations");
                updateDisplay = (Action<ShopTerminalBehavior>)update.CreateDelegate(typeof(Action<ShopTerminalBehavior>));
                On.RoR2.ShopTerminalBehavior.GenerateNewPickupServer_bool += Generate; On.RoR2.ShopTerminalBehavior.RerollPickup += Reroll;
                On.RoR2.PurchaseInteraction.Start += PurchaseStarted;
                On.RoR2.PurchaseInteraction.SetAvailable += SetAvailable;
                On.RoR2.PurchaseInteraction.OnInteractionBegin += Purchase; On.RoR2.PurchaseInteraction.GetInteractability += Interactability;
                On.RoR2.PurchaseInteraction.GetDisplayName += DisplayName;
                On.RoR2.PurchaseInteraction.GetContextString += Context;
                On.RoR2.NetworkUser.DeductLunarCoins += Deduct;
                RoR2Application.onFixedUpdate += UpdateSweep;
                Ready = true;
            }
            catch (Exception e) { Dispose(); log.LogError("F04/F05 unavailable; vanilla Bazaar retained: " + e); }
        }
        /// <summary>
        /// ResetVisit runs first so a pending plan is cancelled; because visits restarts at 0, the
        /// first visit of the run keys its streams with 1.
        /// </summary>
        internal void BeginRun(ulong runSeed) { ResetVisit(); seed = runSeed; visits = 0; }
        /// <summary>
        /// Clears everything tied to one visit, including the gate's per-user uses and the bound
        /// root, so the next EnsureVisit binds again.
        /// </summary>
        internal void ResetVisit()
        { if (pending != null) pending.Cancelled = true; sweeping = null; root = null; refresher = null; gate.Reset(); poolWarning = refreshUnavailable = visitInitialized = false; failures.Clear(); }
        // Exact shop transform, and every merchandise slot classified.
        private static bool ShopRoot(Transform candidate)
        {
            return candidate != null && candidate.name == "LunarShop" && candidate.gameObject.scene.name == "bazaar" &&
                   (candidate.localPosition - new Vector3(11.239998f, -7.76f, -10.86f)).sqrMagnitude < 0.01f &&
                   Quaternion.Angle(candidate.localRotation, new Quaternion(0f, 0.14248678f, 0f, 0.9897967f)) < 2f &&
                   (candidate.localScale - Vector3.one).sqrMagnitude < 0.0001f;
        }
        /// <summary>
        /// Matched by name token, a parent that passes ShopRoot, and a local position within 0.1
        /// units of the recorded one.
        /// </summary>
        private static bool Refresher(PurchaseInteraction purchase)
        {
            return purchase != null && purchase.displayNameToken == "LUNAR_REROLL_NAME" && ShopRoot(purchase.transform.parent) &&
                   (purchase.transform.localPosition - new Vector3(-5.551644f, -7.301207f, -10.852246f)).sqrMagnitude < 0.01f;
        }
        /// <summary>
        /// A bud is a terminal under the shop root that BazaarLayout.Slot maps to an index of 0 or
        /// more.
        /// </summary>
        private static bool Bud(ShopTerminalBehavior terminal) { return terminal != null && ShopRoot(terminal.transform.parent) && BazaarLayout.Slot(terminal.transform) >= 0; }
        /// <summary>
        /// refreshUnavailable counts only on the server, the only side that sets it.
        /// </summary>
        private bool RefreshActive(PurchaseInteraction purchase) { return settings()?.BazaarRefresh == true && Refresher(purchase) && !(NetworkServer.active && refreshUnavailable); }
        /// <summary>
        /// Checks the layout on every call, even after the visit is bound, so a changed shop throws
        /// and the callers fall back to vanilla.
        /// </summary>
        private void EnsureVisit(Transform shop)
        {
            if (!ShopRoot(shop)) throw new InvalidOperationException("Bazaar layout root differs from inspected scene.");
            var slots = new HashSet<int>();
            foreach (ShopTerminalBehavior terminal in shop.GetComponentsInChildren<ShopTerminalBehavior>(true))
            {
                int slot = BazaarLayout.Slot(terminal.transform); PurchaseInteraction purchase = terminal.GetComponent<PurchaseInteraction>();
                // A lunar terminal with no slot means the layout differs, so the visit is refused
                // instead of mapped by guess.
                if (slot < 0 && purchase && purchase.displayNameToken == "LUNAR_TERMINAL_NAME") throw new InvalidOperationException("Lunar merchandise layout moved or gained unclassified slots; re-audit required.");
                if (slot >= 0 && !slots.Add(slot)) throw new InvalidOperationException("Duplicate lunar merchandise slot.");
            }
            // The same root means the visit is already bound, so uses and streams are kept.
            if (root == shop) return;
            // Binding a different root would wipe players' uses mid-visit, so it is refused.
            if (visitInitialized) throw new InvalidOperationException("A second/replaced lunar shop root cannot reset this visit's player uses.");
            root = shop; visitInitialized = true; visits++; gate.Reset(); heresy = BazaarRandom.ForVisit(seed, visits, true); refresh = BazaarRandom.ForVisit(seed, visits, false);
            log.LogInfo($"Bazaar visit {visits}: mapped left bud at local {BazaarLayout.Positions[0]}; live screenshot confirmation remains pending.");
        }
        private void Generate(On.RoR2.ShopTerminalBehavior.orig_GenerateNewPickupServer_bool orig, ShopTerminalBehavior self, bool hidden)
        {
            PhaseSettings s = settings();
            // Only the server, with Heresy on, and only the unpurchased slot 0 bud takes the
            // custom roll; every other case runs native generation.
            if (!NetworkServer.active || s == null || !s.Heresy || !Bud(self) || BazaarLayout.Slot(self.transform) != 0 || self.NetworkhasBeenPurchased) { orig(self, hidden); return; }
            // The roll advances a copy; heresy takes the new state only after SetPickup succeeds,
            // so a failed roll reuses the same state next time.
            try { EnsureVisit(self.transform.parent); BazaarRandom next = heresy; PickupIndex pick = ChooseHeresy(s.HeresyProbability, ref next); self.SetPickup(new UniquePickup(pick), hidden); heresy = next; }
            catch (Exception e) { Failure("F05 stock roll failed; using vanilla stock", e); orig(self, hidden); }
        }
        private void Reroll(On.RoR2.ShopTerminalBehavior.orig_RerollPickup orig, ShopTerminalBehavior self)
        {
            // Routes rerolls through Generate; the wrapper drops the hidden flag because native
            // RerollPickup has none, and the terminal's current hidden state is passed on.
            Generate((terminal, hidden) => orig(terminal), self, self.pickupIndexIsHidden);
        }
        /// <summary>
        /// Removes duplicates from the lunar pool, then splits it into preferred (the four
        /// skill-replacement items found by catalog name) and fallback (everything else).
        /// </summary>
        private PickupIndex ChooseHeresy(float probability, ref BazaarRandom random)
        {
            if (!Run.instance) throw new InvalidOperationException("No active run.");
            var recyclerTargets = new HashSet<PickupIndex>();
            foreach (string tag in new[] { "LunarPrimaryReplacement", "LunarSecondaryReplacement", "LunarUtilityReplacement", "LunarSpecialReplacement" })
            {
                ItemIndex item = ItemCatalog.FindItemIndex(tag);
                if (item != ItemIndex.None) recyclerTargets.Add(PickupCatalog.FindPickupIndex(item));
            }
            PickupIndex[] pool = Run.instance.availableLunarCombinedDropList.Distinct().ToArray();
            PickupIndex[] preferred = pool.Where(recyclerTargets.Contains).ToArray();
            PickupIndex[] fallback = pool.Where(pickup => !recyclerTargets.Contains(pickup)).ToArray();
            // For example, if none of the four items is in the pool, preferred is empty and the
            // warning is logged once; the configured probability is still passed on unchanged.
            if (preferred.Length == 0 || fallback.Length == 0)
            {
                // Never lower the configured chain probability to fit an empty tier.
                if (!poolWarning) { poolWarning = true; log.LogWarning("F05: one lunar branch has no eligible stock; using the available branch. Exact configured probability requires both pools."); }
            }
            return HeresyRules.Choose(preferred, fallback, probability, ref random);
        }
        private void PurchaseStarted(On.RoR2.PurchaseInteraction.orig_Start orig, PurchaseInteraction self)
        {
            orig(self);
            // An active refresher is remembered, its visit is bound, its cost is forced to 3 and
            // its availability is recomputed; any failure restores the cost and switches the visit
            // to vanilla.
            if (NetworkServer.active && RefreshActive(self)) { try { RememberRefresher(self); EnsureVisit(self.transform.parent); self.Networkcost = 3; self.SetAvailable(RefresherAvailable()); } catch (Exception e) { DisableRefresh(self, e); } }
        }
        private bool RefresherAvailable()
        {
            // False while a refresh is in flight or a sweep runs; otherwise the gate decides from
            // the users currently connected.
            return !gate.Busy && sweeping == null && gate.HasRemainingUse(NetworkUser.readOnlyInstancesList.Where(user => user).Select(user => user.id));
        }
        private void SetAvailable(On.RoR2.PurchaseInteraction.orig_SetAvailable orig, PurchaseInteraction self, bool available)
        {
            // Overrides whatever availability native code asks for, so it cannot re-enable the
            // refresher mid-sweep or disable it while uses remain.
            if (NetworkServer.active && RefreshActive(self)) available = RefresherAvailable();
            orig(self, available);
        }
        /// <summary>
        /// Captures the cost only when the refresher changes, so a repeat call cannot record the
        /// already-forced 3.
        /// </summary>
        private void RememberRefresher(PurchaseInteraction self) { if (refresher != self) { refresher = self; originalRefresherCost = self.cost; } }
        private void DisableRefresh(PurchaseInteraction self, Exception error)
        {
            refreshUnavailable = true;
            if (refresher == self) self.Networkcost = originalRefresherCost;
            Failure("F04 layout unavailable; vanilla refresher retained for this visit", error);
        }
        private void Purchase(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin orig, PurchaseInteraction self, Interactor activator)
        {
            PhaseSettings s = settings();
            if (!NetworkServer.active || s == null || !s.BazaarRefresh || refreshUnavailable) { orig(self, activator); return; }
            ShopTerminalBehavior selectedTerminal = self.GetComponent<ShopTerminalBehavior>();
            // While a refresh is in flight, purchases at classified buds are dropped so no stock
            // can be bought mid-transaction.
            if (gate.Busy && selectedTerminal && Bud(selectedTerminal)) return;
            if (!Refresher(self)) { orig(self, activator); return; }
            try { RememberRefresher(self); EnsureVisit(self.transform.parent); }
            catch (Exception e) { DisableRefresh(self, e); orig(self, activator); return; }
            // The inspected refresher is the only entitlement path.
            if (gate.Busy || sweeping != null || !self.available || !activator) return;
            // Cost is forced back to 3 before the affordability check.
            self.Networkcost = 3;
            if (self.costType != CostTypeIndex.LunarCoin || !self.CanBeAffordedByInteractor(activator) || self.GetInteractability(activator) != RoR2.Interactability.Available) return;
            // A null payer or a refused TryBegin returns before anything is charged or changed.
            NetworkUser payer = Payer(activator); if (payer == null || !gate.TryBegin(payer.id)) return;
            // The plan starts from the current stream states, which are copied back only on
            // commit.
            RefreshPlan plan = new RefreshPlan(payer, heresy, refresh);
            // The native listeners are held here, swapped for the proof listener during orig, and
            // put back in finally on every path.
            PurchaseEvent callbacks = self.onPurchase;
            UnityAction<Interactor> proof = _ => plan.CallbackReached = true;
            bool committed = false;
            try
            {
                // Effect handles are loaded once and cached until Dispose; WaitForCompletion
                // blocks until each asset is loaded.
                Prepare(plan, s); if (!rerollEffect.HasValue) rerollEffect = Addressables.LoadAssetAsync<GameObject>(RerollEffectAddress);
                if (!sweepEffect.HasValue) sweepEffect = Addressables.LoadAssetAsync<GameObject>(SweepEffectAddress);
                plan.SweepIndex = ResolveEffect(sweepEffect.Value.WaitForCompletion(), "LunarRecyclerFX", "Play_lunar_reroller_activate");
                plan.SlotIndex = ResolveEffect(rerollEffect.Value.WaitForCompletion(), "LunarRerollEffect", "Play_lunar_reroller_item_change");
                Transform effectRoot = self.transform.Find("UseEffectRoot"); if (!effectRoot) throw new InvalidOperationException("Native lunar recycler effect origin is missing.");
                plan.EffectOrigin = effectRoot.position;
                // Runs before the charge, so any slot that cannot be restored throws and the
                // purchase never reaches native code.
                Apply(plan);
                // pending is set just before orig, so Deduct counts only charges made during this
                // purchase.
                self.onPurchase = new PurchaseEvent(); self.onPurchase.AddListener(proof); pending = plan;
                // Paid == 3 and PurchaseEvent callback are required before rerolls or use.
                try { orig(self, activator); }
                // An observer throwing after the paid callback cannot erase a completed purchase.
                catch (Exception downstream) { if (!plan.CallbackReached || plan.Paid != 3u) throw; log.LogError("F04 purchase completed; a downstream native/mod callback failed: " + downstream); }
                // Refund branches or unverified three-coin charges roll back below.
                if (!plan.CallbackReached || plan.Paid != 3u || plan.Cancelled) throw new InvalidOperationException("Native purchase did not complete an exact three-coin transaction.");
                committed = true;
            }
            catch (Exception e) { Failure("F04 refresh rolled back", e); }
            finally
            {
                // Clears pending and restores the listeners before the commit or rollback branch
                // runs.
                pending = null; if (self != null) self.onPurchase = callbacks;
                if (committed)
                {
                    // Streams advance and the gate finishes with success only once the purchase is
                    // committed.
                    heresy = plan.Heresy; refresh = plan.Refresh; if (gate.Busy) gate.Finish(true);
                    if (self != null) self.Networkcost = 3;
                    sweeping = plan;
                    // Anchors the reveal timing that UpdateSweep measures.
                    sweepStarted = Time.fixedTime;
                    if (self != null) self.SetAvailable(false);
                    EffectManager.SpawnEffect(plan.SweepIndex, new EffectData { origin = plan.EffectOrigin }, true);
                    changed(); log.LogInfo("F04: refreshed all five lunar slots; charged the interacting player 3 Lunar Coins; that player's visit use exhausted.");
                }
                else
                {
                    // Whole-refresh rollback on every refusal or verification failure.
                    try { Rollback(plan); if (plan.Paid != 0 && plan.Payer) plan.Payer.AwardLunarCoins(plan.Paid); }
                    catch (Exception e) { log.LogError("F04 refund/recovery failed; inspect the player's coins and stock: " + e); }
                    finally { if (gate.Busy) gate.Finish(false); }
                }
            }
        }
        private static EffectIndex ResolveEffect(GameObject prefab, string name, string sound)
        {
            // Both the loaded prefab and the live catalog entry must match by name, and the
            // catalog entry's spawn sound must match too; a mismatch throws, which rolls the
            // purchase back.
            if (!prefab || prefab.name != name) throw new InvalidOperationException("Unexpected Bazaar effect asset: " + name);
            EffectIndex index = EffectCatalog.FindEffectIndex(name); EffectDef def = EffectCatalog.GetEffectDef(index);
            if (def == null || def.prefabName != name || !def.prefab || def.spawnSoundEventName != sound) throw new InvalidOperationException("Native Bazaar effect or sound is unavailable in the live catalog: " + name);
            return index;
        }
        private void UpdateSweep()
        {
            if (!NetworkServer.active) return;
            // Runs every fixed update on the server and resyncs the refresher whenever its
            // availability differs from RefresherAvailable, which reads the current user list.
            if (refresher && RefreshActive(refresher) && refresher.available != RefresherAvailable()) refresher.SetAvailable(RefresherAvailable());
            if (sweeping == null) return;
            RefreshPlan plan = sweeping; float elapsed = Time.fixedTime - sweepStarted;
            for (int index = 0; index < plan.Slots.Count; index++)
            {
                // Row i is revealed once elapsed reaches 0.9 - 0.1*i seconds: index 0 at 0.9 s and
                // index 4 at 0.5 s, so higher indices reveal first.
                SlotSnapshot row = plan.Slots[index]; if (row.Revealed || elapsed < 0.9f - 0.1f * index) continue;
                row.Revealed = true;
                // A row whose terminal or purchase is gone is still marked revealed but skipped.
                if (row.Terminal && row.Purchase)
                {
                    row.Terminal.SetPickup(row.Offer, false); row.Terminal.SetHasBeenPurchased(false);
                    updateDisplay(row.Terminal); row.Purchase.SetAvailable(true);
                    EffectManager.SpawnEffect(plan.SlotIndex, new EffectData { origin = row.EffectOrigin }, true);
                }
            }
            // After one second the sweep ends and the refresher's availability is recomputed.
            if (elapsed < 1f) return; sweeping = null; if (refresher) refresher.SetAvailable(RefresherAvailable());
        }
        private void Deduct(On.RoR2.NetworkUser.orig_DeductLunarCoins orig, NetworkUser self, uint amount)
        { orig(self, amount); if (pending != null && pending.Payer == self && !pending.CallbackReached) pending.Paid = checked(pending.Paid + amount); }
        private static void Apply(RefreshPlan plan)
        {
            // Every slot is reset to unpurchased at its normal cost and made unavailable; created
            // terminals are spawned on the network. A slot still marked purchased throws, which
            // rolls the purchase back.
            foreach (SlotSnapshot row in plan.Slots)
            {
                row.Terminal.SetHasBeenPurchased(false); row.Purchase.Networkcost = row.NormalCost; row.Purchase.SetAvailable(false);
                if (row.Created) NetworkServer.Spawn(row.Terminal.gameObject);
                if (row.Terminal.NetworkhasBeenPurchased) throw new InvalidOperationException("A lunar slot could not be restored.");
            }
        }
        private void Rollback(RefreshPlan plan)
        {
            // Created clones are removed first: those with a netId go through
            // NetworkServer.Destroy and the rest are destroyed locally. Each clone has its own
            // try, so one failure does not stop the others.
            foreach (GameObject clone in plan.Created)
            {
                try { if (!clone) continue; clone.transform.SetParent(null); clone.SetActive(false); NetworkIdentity identity = clone.GetComponent<NetworkIdentity>(); if (identity && identity.netId.Value != 0) NetworkServer.Destroy(clone); else UnityEngine.Object.Destroy(clone); }
                catch (Exception e) { log.LogError("F04 rollback could not remove a replacement slot: " + e); }
            }
            // Existing slots get their snapshotted pickup, purchased flag, cost and availability
            // back; created rows are skipped because their objects were removed above.
            foreach (SlotSnapshot row in plan.Slots)
            {
                try { if (row.Created || row.Terminal == null) continue; row.Terminal.SetPickup(row.Pickup, row.Hidden); row.Terminal.SetHasBeenPurchased(row.Purchased); row.Purchase.Networkcost = row.Cost; row.Purchase.SetAvailable(row.Available); }
                catch (Exception e) { log.LogError("F04 rollback could not restore a lunar slot: " + e); }
            }
        }
        private Interactability Interactability(On.RoR2.PurchaseInteraction.orig_GetInteractability orig, PurchaseInteraction self, Interactor who)
        {
            // An active refresher shows Disabled when it is unavailable or already used by this
            // interactor, and also on the server while busy or sweeping.
            if (RefreshActive(self) && (!self.available || HasUsed(self, Payer(who)) || (NetworkServer.active && (gate.Busy || sweeping != null)))) return RoR2.Interactability.Disabled;
            return orig(self, who);
        }
        private string DisplayName(On.RoR2.PurchaseInteraction.orig_GetDisplayName orig, PurchaseInteraction self)
        {
            // The custom name appears only at cost 3, so a refresher reverted to its original cost
            // keeps its native name.
            return RefreshActive(self) && self.cost == 3 ? "Refresh all lunar stock" : orig(self);
        }
        private string Context(On.RoR2.PurchaseInteraction.orig_GetContextString orig, PurchaseInteraction self, Interactor who)
        {
            if (!RefreshActive(self) || self.cost != 3) return orig(self, who);
            return HasUsed(self, Payer(who)) ? "Refresh all lunar stock — your use is exhausted" : "Refresh all lunar stock — 3 Lunar Coins — 1 use per player per visit";
        }
        private void Failure(string message, Exception error)
        { if (failures.Add(message)) log.LogError(message + ": " + error); }
        /// <summary>
        /// Removes every hook, releases the cached asset handles, and clears visit state, leaving
        /// Ready false.
        /// </summary>
        public void Dispose()
        {
            On.RoR2.ShopTerminalBehavior.GenerateNewPickupServer_bool -= Generate; On.RoR2.ShopTerminalBehavior.RerollPickup -= Reroll;
            On.RoR2.PurchaseInteraction.Start -= PurchaseStarted;
            On.RoR2.PurchaseInteraction.SetAvailable -= SetAvailable;
            On.RoR2.PurchaseInteraction.OnInteractionBegin -= Purchase; On.RoR2.PurchaseInteraction.GetInteractability -= Interactability;
            On.RoR2.PurchaseInteraction.GetDisplayName -= DisplayName;
            On.RoR2.PurchaseInteraction.GetContextString -= Context;
            On.RoR2.NetworkUser.DeductLunarCoins -= Deduct;
            RoR2Application.onFixedUpdate -= UpdateSweep;
            if (rerollEffect.HasValue) { Addressables.Release(rerollEffect.Value); rerollEffect = null; }
            if (sweepEffect.HasValue) { Addressables.Release(sweepEffect.Value); sweepEffect = null; }
            if (terminalAsset.HasValue) { Addressables.Release(terminalAsset.Value); terminalAsset = null; }
            ResetVisit(); Ready = false;
        }
        /// <summary>
        /// Holds one refresh transaction: the payer, copied random states, the Deduct tally, the
        /// callback proof, effect indices, slot snapshots and created clones.
        /// </summary>
        private sealed class RefreshPlan
        {
            internal readonly NetworkUser Payer;
            internal BazaarRandom Heresy, Refresh;
            internal bool CallbackReached, Cancelled;
            internal uint Paid;
            internal Vector3 EffectOrigin;
            internal EffectIndex SweepIndex, SlotIndex;
            internal readonly List<SlotSnapshot> Slots = new();
            internal readonly List<GameObject> Created = new();
            internal RefreshPlan(NetworkUser payer, BazaarRandom heresy, BazaarRandom refresh) { Payer = payer; Heresy = heresy; Refresh = refresh; }
        }
        /// <summary>
        /// Records a slot's state at construction so Rollback can restore it; Offer is the pickup
        /// that UpdateSweep reveals. A missing RerollEffectRoot throws, which aborts the refresh.
        /// </summary>
        private sealed class SlotSnapshot
        {
            internal readonly ShopTerminalBehavior Terminal;
            internal readonly PurchaseInteraction Purchase;
            internal readonly UniquePickup Pickup;
            internal UniquePickup Offer;
            internal readonly bool Hidden, Purchased, Available, Created;
            internal readonly int Cost;
            internal bool Revealed;
            internal readonly int NormalCost;
            internal readonly Vector3 EffectOrigin;
            internal SlotSnapshot(ShopTerminalBehavior terminal, PurchaseInteraction purchase, bool created, int normalCost)
            {
                Terminal = terminal; Purchase = purchase; Created = created; NormalCost = normalCost;
                Pickup = terminal.CurrentPickup(); Hidden = terminal.pickupIndexIsHidden; Purchased = terminal.NetworkhasBeenPurchased;
                Available = purchase.available; Cost = purchase.cost;
                Transform slotEffect = terminal.transform.Find("RerollEffectRoot");
                if (!slotEffect) throw new InvalidOperationException("Native lunar terminal effect origin is missing.");
                EffectOrigin = slotEffect.position;
            }
        }
    }
}
