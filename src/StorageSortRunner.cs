/*
 * Runs one storage sort as a coroutine over three frames. The first step raises IsSorting and
 * yields. The second takes a snapshot of every storage shelf's slots, has StoragePlanner.Plan work
 * out the target and writes only the slots that differ. The third counts the boxes again and shows
 * the result. Each step runs through Guarded, so an exception is logged, shown as an error notice
 * and ends the run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace StorageSorter
{
    // One storage sort: snapshot the shelves, plan, write the changed slots, check and report.
    internal static class StorageSortRunner
    {
        /// <summary>
        /// Raised by Run's first step and cleared in its finally, so it drops when the routine
        /// finishes, when a step fails or when the caller disposes it.
        /// </summary>
        public static bool IsSorting { get; private set; }

        public static IEnumerator Run()
        {
            IsSorting = true;
            try
            {
                yield return null;
                PlanResult plan = null;
                if (Guarded(() => plan = Sort()) && plan != null)
                {
                    // A null plan means Sort stopped early and has already shown why. This yield
                    // lets a frame pass after the writes before Report counts again, and the tests
                    // change a shelf in that frame.
                    yield return null;
                    Guarded(() => Report(plan));
                }
            }
            finally
            {
                IsSorting = false;
            }
        }

        // A coroutine cannot yield inside try/catch, so each step between frames is guarded here.
        private static bool Guarded(Action step)
        {
            try
            {
                step();
                return true;
            }
            catch (Exception e)
            {
                // The log gets the whole exception with its stack trace, while the HUD gets only
                // the translated "error" text. Returning false stops Run before its next step.
                Plugin.Log.LogError("Storage sort failed: " + e);
                Notifier.Show(Loc.T("error"));
                return false;
            }
        }

        // Returns the plan once it is written, or null when nothing was written.
        private static PlanResult Sort()
        {
            List<SlotInfo> slots = Snapshot();
            if (slots.Count == 0)
            {
                Notifier.Show(Loc.T("no_shelves"));
                return null;
            }
            // The capacity lookup indexes productsData by product id with no range check, so a
            // product beyond it throws and Guarded reports an error; the tests expect this for
            // product 30 when the tiers end at 19. MergeBoxes is read once, here.
            PlanResult plan = StoragePlanner.Plan(slots, GroupOf,
                pid => ProductListing.Instance.productsData[pid].maxItemsPerBox, Plugin.MergeBoxes.Value);
            if (plan.Error != null)
            {
                Plugin.Log.LogError("Storage sort aborted: " + plan.Error);
                Notifier.Show(Loc.T("aborted"));
                return null;
            }
            if (plan.ChangedSlots == 0)
            {
                Notifier.Show(Loc.T("already_sorted"));
                return null;
            }
            foreach (KeyValuePair<SlotInfo, SlotContent> pair in plan.Target)
            {
                SlotInfo slot = pair.Key;
                // Slots whose target equals their snapshot content are not written. Pairs lie flat
                // in productInfoArray, so slot k's product id sits at 2k and its count at 2k+1:
                // slot 3 writes indexes 6 and 7. Tag is the Data_Container that Snapshot stored.
                if (!pair.Value.Equals(new SlotContent(slot.Pid, slot.Count)))
                {
                    ((Data_Container)slot.Tag).EmployeeUpdateArrayValuesStorage(slot.SlotIndex * 2, pair.Value.Pid, pair.Value.Count);
                }
            }
            return plan;
        }

        private static List<SlotInfo> Snapshot()
        {
            var slots = new List<SlotInfo>();
            Transform storage = NPC_Manager.Instance.storageOBJ.transform;
            // Shelves are read in child order and ShelfOrder is the child index, so a child
            // without a Data_Container leaves a gap in the numbers and adds no slot.
            for (int shelf = 0; shelf < storage.childCount; shelf++)
            {
                var container = storage.GetChild(shelf).GetComponent<Data_Container>();
                if (container == null)
                {
                    continue;
                }
                // With UseCategoryShelves off, every slot gets a null category, so all shelves
                // count as plain even when OrderAndOrganize has grouped them.
                int? category = Plugin.UseCategoryShelves.Value ? OaoBridge.GetCategory(container) : null;
                int[] pairs = container.productInfoArray;
                for (int i = 0; i + 1 < pairs.Length; i += 2)
                {
                    slots.Add(new SlotInfo
                    {
                        ShelfOrder = shelf,
                        SlotIndex = i / 2,
                        Category = category,
                        Pid = pairs[i],
                        Count = pairs[i + 1],
                        Locked = pairs[i] >= 0 && pairs[i + 1] < 0,   // a product label with no box
                        Tag = container,
                    });
                }
            }
            return slots;
        }

        // The product's group: the tier whose "first-last" range holds it, as OrderAndOrganize numbers its categories.
        private static int GroupOf(int pid)
        {
            ProductListing listing = ProductListing.Instance;
            // Tier i pairs with productGroups[i], the loop stops at the shorter array, and the
            // first matching tier wins. With tiers "0-9" and "10-19" for groups 0 and 1, product
            // 12 gives 1 and product 30 gives -1.
            for (int i = 0; i < listing.tiers.Length && i < listing.productGroups.Length; i++)
            {
                string[] range = listing.tiers[i].Split('-');
                int first, last;
                if (range.Length == 2 && int.TryParse(range[0], out first) && int.TryParse(range[1], out last) &&
                    pid >= first && pid <= last)
                {
                    return listing.productGroups[i];
                }
            }
            return -1;
        }

        private static void Report(PlanResult plan)
        {
            // Locked slots hold no box, so every box read now stands in a planned slot.
            int boxes = Snapshot().Count(s => s.HasBox);
            // Only a shortfall is reported: 2 planned boxes with 1 found logs a warning and shows
            // the lost notice with 1. The sorted notice follows either way.
            if (boxes < plan.BoxesAfter)
            {
                Plugin.Log.LogWarning(string.Format("{0} of {1} planned box(es) are in storage after the sort.", boxes, plan.BoxesAfter));
                Notifier.Show(Loc.T("lost", plan.BoxesAfter - boxes));
            }
            // The category note appears when any snapshot slot had a category, and the merge note
            // only when the box count changed, as in "boxes 6 → 5".
            string category = plan.Target.Keys.Any(s => s.Category != null) ? Loc.T("sorted.category") : "";
            string merged = plan.BoxesBefore != plan.BoxesAfter ? Loc.T("sorted.merged", plan.BoxesBefore, plan.BoxesAfter) : "";
            Notifier.Show(Loc.T("sorted", plan.ChangedSlots, category, merged));
        }
    }
}
