/*
 * Fills plan.Slots with one SlotSnapshot per layout slot of the lunar shop under root, in slot
 * order. Each row holds the slot's terminal and its PurchaseInteraction, whether the terminal was
 * cloned here, the prefab's native cost and a chosen pickup.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DalsaNia
{
    internal sealed partial class BazaarFeature
    {
        /// <summary>
        /// Snapshots slots 0..4 of the visit's shop in slot order before anything is charged. A
        /// missing slot gets a clone of the native terminal at its layout pose (spawned by Apply).
        /// Offers advance only the plan's streams; an empty pool or a missing piece throws.
        /// </summary>
        private void Prepare(RefreshPlan plan, PhaseSettings settings)
        {
            if (!root) throw new InvalidOperationException("No inspected lunar shop for this visit.");
            // The handle is loaded once and cached in terminalAsset, and WaitForCompletion blocks
            // until the prefab is ready.
            if (!terminalAsset.HasValue) terminalAsset = Addressables.LoadAssetAsync<GameObject>(LunarTerminalAddress);
            GameObject prefab = terminalAsset.Value.WaitForCompletion();
            PurchaseInteraction nativePrice = prefab ? prefab.GetComponent<PurchaseInteraction>() : null;
            // Both components are needed because clones get their ShopTerminalBehavior from this
            // prefab and every row takes its cost.
            if (!nativePrice || !prefab.GetComponent<ShopTerminalBehavior>()) throw new InvalidOperationException("Native lunar terminal prefab is unavailable.");
            var terminals = new ShopTerminalBehavior[BazaarLayout.Positions.Length];
            // Inactive terminals count too. A pose that matches no layout slot gives a negative
            // Slot and is skipped, and a later match for the same slot replaces the earlier one.
            foreach (ShopTerminalBehavior terminal in root.GetComponentsInChildren<ShopTerminalBehavior>(true))
            { int slot = BazaarLayout.Slot(terminal.transform); if (slot >= 0) terminals[slot] = terminal; }
            // Distinct gives each pickup one entry, so duplicates are not drawn more often than
            // other pickups, and with no Run the pool is empty.
            PickupIndex[] pool = Run.instance ? Run.instance.availableLunarCombinedDropList.Distinct().ToArray() : Array.Empty<PickupIndex>();
            for (int slot = 0; slot < terminals.Length; slot++)
            {
                ShopTerminalBehavior terminal = terminals[slot]; bool created = !terminal;
                if (created)
                {
                    GameObject clone = UnityEngine.Object.Instantiate(prefab, root);
                    clone.transform.localPosition = BazaarLayout.Positions[slot]; clone.transform.localRotation = BazaarLayout.Rotations[slot];
                    plan.Created.Add(clone); terminal = clone.GetComponent<ShopTerminalBehavior>();
                }
                PurchaseInteraction purchase = terminal.GetComponent<PurchaseInteraction>() ?? throw new InvalidOperationException("Lunar slot has no purchase interaction.");
                var row = new SlotSnapshot(terminal, purchase, created, nativePrice.cost);
                // With Heresy on, slot 0 draws from plan.Heresy instead of the pool, so over five
                // slots plan.Refresh advances four times instead of five.
                if (slot == 0 && settings.Heresy) row.Offer = new UniquePickup(ChooseHeresy(settings.HeresyProbability, ref plan.Heresy));
                else if (pool.Length == 0) throw new InvalidOperationException("No eligible lunar merchandise.");
                else row.Offer = new UniquePickup(pool[plan.Refresh.Index(pool.Length)]);
                plan.Slots.Add(row);
            }
        }
    }
}
