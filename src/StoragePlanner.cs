using System;
using System.Collections.Generic;
using System.Linq;

namespace StorageSorter
{
    // One storage slot. Grouped into shelves (rows) by ShelfOrder.
    public sealed class SlotInfo
    {
        public int ShelfOrder;     // rows sorted by this, then by SlotIndex
        public int SlotIndex;
        public int? Category;      // OrderAndOrganize category of this shelf (null = none)
        public int Pid;            // -1 = empty
        public int Count;
        public bool Locked;        // left out of the plan
        public object Tag;         // carried through for the caller

        /// <summary>
        /// A box with Count 0 still counts as a box. A negative Count makes the slot free.
        /// </summary>
        public bool HasBox { get { return Pid >= 0 && Count >= 0; } }
    }

    public struct SlotContent : IEquatable<SlotContent>
    {
        /// <summary>
        /// Both fields must be -1 for IsEmpty. A slot with Pid -1 but another Count is not equal to
        /// Empty.
        /// </summary>
        public static readonly SlotContent Empty = new SlotContent(-1, -1);
        public int Pid, Count;
        public SlotContent(int pid, int count) { Pid = pid; Count = count; }
        public bool IsEmpty { get { return Pid == -1 && Count == -1; } }
        public bool Equals(SlotContent o) { return Pid == o.Pid && Count == o.Count; }
        public override bool Equals(object o) { return o is SlotContent && Equals((SlotContent)o); }
        public override int GetHashCode() { return Pid * 397 ^ Count; }
        public override string ToString() { return IsEmpty ? "(empty)" : string.Format("P{0}x{1}", Pid, Count); }
    }

    public sealed class PlanResult
    {
        public int BoxesBefore, BoxesAfter;
        public int UnitsBefore, UnitsAfter;
        public int ChangedSlots;
        public Dictionary<SlotInfo, SlotContent> Target = new Dictionary<SlotInfo, SlotContent>();
        public string Error;       // non-null -> the plan is not valid
    }

    // Pure logic: no Unity, no game types. Produces a target arrangement from a snapshot.
    //
    //   1. Group boxes by product.
    //   2. If merging, pour each product's units into the fewest boxes (capacity limit applies).
    //      Boxes with no units are kept as they are.
    //   3. Order boxes by their group, then by product id, then fullest box first.
    //   4. Shelves with a category take boxes of that group first; the rest is assigned in
    //      order, shelves without a category first, then category shelves.
    public static class StoragePlanner
    {
        private sealed class Box
        {
            public int Pid, Count, Group;
        }

        /// <summary>
        /// Slots on one shelf must share a Category, because only the first slot's is read. Locked
        /// slots never appear in Target, and Tag is never touched.
        /// </summary>
        public static PlanResult Plan(IList<SlotInfo> slots, Func<int, int> groupOf, Func<int, int> maxPerBox, bool merge)
        {
            var result = new PlanResult();

            var usable = slots.Where(s => !s.Locked).ToList();

            var boxes = new List<Box>();
            foreach (var s in usable.Where(s => s.HasBox))
            {
                boxes.Add(new Box { Pid = s.Pid, Count = s.Count, Group = groupOf(s.Pid) });
            }

            result.BoxesBefore = boxes.Count;
            result.UnitsBefore = boxes.Sum(b => b.Count);

            if (merge)
            {
                var merged = new List<Box>();
                foreach (var grp in boxes.GroupBy(b => b.Pid))
                {
                    // Clamped to 1 so a zero or negative limit cannot divide by zero.
                    int limit = Math.Max(1, maxPerBox(grp.Key));
                    var have = grp.Where(b => b.Count > 0).ToList();          // boxes with contents
                    int total = have.Sum(b => b.Count);
                    int group = grp.First().Group;
                    // Ceiling division: 25 units with a limit of 10 need 3 boxes.
                    int minBoxes = (total + limit - 1) / limit;
                    // Some box already exceeds the limit (two boxes of 15 with a limit of 10 need
                    // 3). Keeping them means merging never increases the box count.
                    if (minBoxes > have.Count)
                    {
                        merged.AddRange(have);                                // already over the limit: keep as is
                    }
                    else
                    {
                        // Repacks in full boxes, with the remainder last: 7+5+4 at a limit of 10
                        // becomes 10 and 6.
                        while (total > 0)
                        {
                            int part = Math.Min(limit, total);
                            merged.Add(new Box { Pid = grp.Key, Count = part, Group = group });
                            total -= part;
                        }
                    }
                    // Empty boxes keep their slot count, so BoxesAfter never falls below the
                    // number of empty boxes.
                    merged.AddRange(grp.Where(b => b.Count == 0));            // boxes with no units: leave untouched
                }
                boxes = merged;
            }

            // LINQ ordering is stable, so fully tied boxes keep their snapshot order.
            boxes = boxes.OrderBy(b => b.Group).ThenBy(b => b.Pid).ThenByDescending(b => b.Count).ToList();

            result.BoxesAfter = boxes.Count;
            result.UnitsAfter = boxes.Sum(b => b.Count);

            var shelves = usable
                .GroupBy(s => s.ShelfOrder).OrderBy(g => g.Key)
                .Select(g => g.OrderBy(s => s.SlotIndex).ToList()).ToList();
            // Every usable slot defaults to empty, so slots the boxes don't reach are planned
            // empty.
            foreach (var s in usable)
            {
                result.Target[s] = SlotContent.Empty;
            }

            // Boxes are taken from the ordered queue and placed into the next free slot of a shelf.
            var spare = new LinkedList<Box>(boxes);
            var freeSlots = new Dictionary<List<SlotInfo>, int>();
            foreach (var shelf in shelves)
            {
                freeSlots[shelf] = 0;
            }
            Action<List<SlotInfo>, Box> place = (shelf, b) =>
            {
                int n = freeSlots[shelf]++;
                result.Target[shelf[n]] = new SlotContent(b.Pid, b.Count);
            };

            // 1) matching category shelves first
            foreach (var shelf in shelves.Where(sh => sh[0].Category != null))
            {
                int cat = (int)shelf[0].Category;
                var node = spare.First;
                while (node != null && freeSlots[shelf] < shelf.Count)
                {
                    // Next is saved first because Remove unlinks the node.
                    var next = node.Next;
                    if (node.Value.Group == cat)
                    {
                        place(shelf, node.Value);
                        spare.Remove(node);
                    }
                    node = next;
                }
            }

            // 2) then everything else, shelves without a category first
            foreach (bool pass in new[] { false, true })
            {
                // The false pass fills shelves without a category. The true pass puts leftovers on
                // category shelves.
                foreach (var shelf in shelves.Where(sh => (sh[0].Category != null) == pass))
                {
                    while (spare.Count > 0 && freeSlots[shelf] < shelf.Count)
                    {
                        place(shelf, spare.First.Value);
                        spare.RemoveFirst();
                    }
                }
            }

            // The box count never exceeds the usable slots, because merging never adds boxes. This
            // only guards that invariant.
            if (spare.Count > 0)
            {
                result.Error = string.Format("{0} box(es) did not fit (this should not happen).", spare.Count);
                return result;
            }
            if (result.UnitsAfter != result.UnitsBefore)
            {
                result.Error = string.Format("Unit count mismatch {0} -> {1}.", result.UnitsBefore, result.UnitsAfter);
                return result;
            }

            // Counts slots whose planned content differs from the snapshot. Locked slots are
            // excluded.
            result.ChangedSlots = usable.Count(s =>
                !result.Target[s].Equals(new SlotContent(s.Pid, s.Count)));
            return result;
        }
    }
}
