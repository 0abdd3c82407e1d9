/*
 * Tests the storage planner by parsing compact shelf strings into slots, planning with groups of
 * ten product ids and boxes of ten, and comparing a rendered layout and the plan's counters.
 */
using System.Collections.Generic;
using System.Linq;
using StorageSorter;
using Xunit;

public class StoragePlannerTests
{
    // A shelf a string: an optional "cN" category, then slots "pidxcount" or "-"; a count of -1 is a locked slot.
    private static List<SlotInfo> Slots(params string[] shelves)
    {
        var slots = new List<SlotInfo>();
        for (int shelf = 0; shelf < shelves.Length; shelf++)
        {
            var words = shelves[shelf].Split(' ').ToList();
            int? category = null;
            if (words[0].StartsWith("c"))
            {
                category = int.Parse(words[0].Substring(1));
                words.RemoveAt(0);
            }
            for (int i = 0; i < words.Count; i++)
            {
                // "-" becomes pid -1 with count -1, an empty slot that is not locked, while "3x-1"
                // keeps pid 3 with count -1 and so is locked.
                int[] pair = words[i] == "-" ? new[] { -1, -1 } : words[i].Split('x').Select(int.Parse).ToArray();
                slots.Add(new SlotInfo { ShelfOrder = shelf, SlotIndex = i, Category = category, Pid = pair[0], Count = pair[1], Locked = pair[0] >= 0 && pair[1] < 0 });
            }
        }
        return slots;
    }

    // Groups are tens of product ids; ten items a box.
    private static string Plan(List<SlotInfo> slots, bool merge, out PlanResult plan)
    {
        plan = StoragePlanner.Plan(slots, pid => pid / 10, pid => 10, merge);
        Assert.Null(plan.Error);
        // Out parameters cannot be captured by the lambdas below, so the plan is copied to a local
        // first.
        PlanResult result = plan;
        return string.Join(" | ", slots.GroupBy(s => s.ShelfOrder).Select(shelf => string.Join(" ", shelf.Select(s =>
            !result.Target.ContainsKey(s) ? "locked" : result.Target[s].IsEmpty ? "-" : string.Format("{0}x{1}", result.Target[s].Pid, result.Target[s].Count)))));
    }

    [Fact]
    public void Boxes_go_by_group_then_product_fullest_first_around_locked_slots()
    {
        PlanResult plan;
        // Pids 3 and 5 fall in group 0 and 12 in group 1, so 3x7 and 3x4 come first, then 5x10,
        // then 12x5, stepping over the locked second slot.
        Assert.Equal("3x7 locked 3x4 5x10 12x5 | - - -", Plan(Slots("12x5 3x-1 3x4 - 5x10", "3x7 - -"), false, out plan));
        Assert.Equal(4, plan.ChangedSlots);   // 3x4 stays where it was
        Assert.Equal(4, plan.BoxesAfter);
    }

    [Fact]
    public void Merge_fills_boxes_to_the_limit_keeping_units_empty_boxes_and_overfull_products()
    {
        PlanResult plan;
        // Product 3's 4+5+6=15 units become 3x10 and 3x5, each 5x12 already exceeds the limit and
        // stays whole, and the empty 7x0 box is kept.
        Assert.Equal("3x10 3x5 5x12 5x12 7x0 - -", Plan(Slots("3x4 5x12 3x5 7x0 3x6 5x12 -"), true, out plan));
        Assert.Equal(6, plan.BoxesBefore);
        Assert.Equal(5, plan.BoxesAfter);
        // 15 + 12 + 12 + 0 = 39.
        Assert.Equal(39, plan.UnitsAfter);
        Assert.Equal(plan.UnitsBefore, plan.UnitsAfter);
    }

    [Fact]
    public void Category_shelves_take_their_group_first_and_the_rest_fills_plain_shelves_first()
    {
        PlanResult plan;
        // Group 1 (pids 12, 13) goes to the c1 shelf, and group 0's 3, 4 and 5 fill the plain
        // shelf. That leaves 6x4 to take the spare c1 slot, so the c2 shelf, which matches no
        // group here, ends up empty.
        Assert.Equal("12x5 13x1 6x4 | 3x4 4x4 5x4 | - - -",
            Plan(Slots("c1 - - -", "3x4 4x4 5x4", "c2 6x4 12x5 13x1"), false, out plan));
    }
}
