using System;

namespace Actor.Presentation
{
    /// <summary>
    /// A traveller's satchel: five belt pockets, each holding one kind of good up to its stack, and the pocket in hand.
    /// </summary>
    public sealed class FordSatchel
    {
        public const int Pockets = 5;
        const int Stack = 9;

        readonly FordItem[] items = new FordItem[Pockets];
        readonly int[] counts = new int[Pockets];

        /// <summary>The pocket in hand, or -1 when everything is stowed.</summary>
        public int Active { get; private set; } = -1;

        public FordItem Equipped => Active >= 0 ? items[Active] : FordItem.None;

        /// <summary>
        /// A crossbow occupies a whole pocket; every other good stacks to 9.
        /// </summary>
        static int Limit(FordItem item) => item == FordItem.Crossbow ? 1 : Stack;

        static bool Valid(int pocket) => pocket >= 0 && pocket < Pockets;

        public FordItem Item(int pocket) => Valid(pocket) ? items[pocket] : FordItem.None;

        public int Count(int pocket) => Valid(pocket) ? counts[pocket] : 0;

        public int Total(FordItem item)
        {
            int total = 0;
            // None never totals, even though it fills the empty pockets.
            for (int i = 0; i < Pockets; i++) if (items[i] == item && item != FordItem.None) total += counts[i];
            return total;
        }

        /// <summary>How many more of the good fit: the room left in its pockets and in the empty ones.</summary>
        public int RoomFor(FordItem item)
        {
            if (item == FordItem.None) return 0;
            int room = 0;
            for (int i = 0; i < Pockets; i++)
                if (items[i] == item || items[i] == FordItem.None) room += Limit(item) - counts[i];
            return room;
        }

        public bool CanAdd(FordItem item) => RoomFor(item) > 0;

        /// <summary>Puts up to <paramref name="count"/> in: first on its stacks, then in empty pockets. Returns how many went in.</summary>
        public int Add(FordItem item, int count)
        {
            if (item == FordItem.None || count < 1) return 0;
            int added = 0;
            // Pass 0 tops up existing stacks and pass 1 opens empty pockets, so goods consolidate
            // before spreading out.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < Pockets && added < count; i++)
                {
                    if (pass == 0 ? items[i] != item : items[i] != FordItem.None) continue;
                    int put = Math.Min(count - added, Limit(item) - counts[i]);
                    if (put <= 0) continue;
                    items[i] = item;
                    counts[i] += put;
                    added += put;
                }
            return added;
        }

        /// <summary>Takes exactly <paramref name="count"/> of the good, from the last pockets first; takes nothing when there are fewer.</summary>
        public bool Take(FordItem item, int count)
        {
            // Checking the total first means a take is all or nothing.
            if (count < 1 || Total(item) < count) return false;
            for (int i = Pockets - 1; i >= 0 && count > 0; i--)
            {
                if (items[i] != item) continue;
                // RemoveAt also clears the hand when it empties the held pocket.
                count -= RemoveAt(i, count);
            }
            return true;
        }

        /// <summary>Takes up to <paramref name="count"/> from one pocket. Returns how many came out.</summary>
        public int RemoveAt(int pocket, int count)
        {
            if (!Valid(pocket) || count < 1) return 0;
            int removed = Math.Min(count, counts[pocket]);
            counts[pocket] -= removed;
            if (counts[pocket] == 0)
            {
                items[pocket] = FordItem.None;
                if (Active == pocket) Active = -1;
            }
            return removed;
        }

        /// <summary>Takes the pocket in hand, or stows it when it is already in hand; an empty pocket can't be taken.</summary>
        public void Select(int pocket)
        {
            // Selecting the held pocket stows it; Select(-1) while stowed leaves it stowed.
            if (Active == pocket) Active = -1;
            else if (Valid(pocket) && items[pocket] != FordItem.None) Active = pocket;
        }

        /// <summary>Takes the next pocket that holds something, after the one in hand.</summary>
        public void SelectNext()
        {
            for (int step = 1; step <= Pockets; step++)
            {
                // From -1 the search starts at pocket 0. If only the held pocket has goods, it
                // comes back to it; if nothing has goods, Active is unchanged.
                int pocket = (Active + step + Pockets) % Pockets;
                if (items[pocket] != FordItem.None) { Active = pocket; return; }
            }
        }

        public void Stow() => Active = -1;

        /// <summary>Moves a pocket onto another: the same good stacks, a different one swaps places. The hand follows its pocket.</summary>
        public void Move(int from, int to)
        {
            if (!Valid(from) || !Valid(to) || from == to || items[from] == FordItem.None) return;
            if (items[to] == items[from])
            {
                // put can be 0 when the target is full; RemoveAt then does nothing. The hand moves
                // only when the whole stack moves, and is checked before RemoveAt clears it.
                int put = Math.Min(counts[from], Limit(items[to]) - counts[to]);
                counts[to] += put;
                if (Active == from && counts[from] == put) Active = to;
                RemoveAt(from, put);
                return;
            }
            (items[from], items[to]) = (items[to], items[from]);
            (counts[from], counts[to]) = (counts[to], counts[from]);
            if (Active == from) Active = to;
            else if (Active == to) Active = from;
        }

        public void CopyFrom(FordSatchel other)
        {
            // Both arrays are copied element by element, so the two satchels share no state.
            Array.Copy(other.items, items, Pockets);
            Array.Copy(other.counts, counts, Pockets);
            Active = other.Active;
        }

        /// <summary>Sets a pocket as the authority reported it.</summary>
        public void RestorePocket(int pocket, FordItem item, uint count)
        {
            if (!Valid(pocket)) return;
            // A count of 0 empties the pocket, and larger counts are cut to the good's limit.
            // Active is left alone, so call RestoreSelection afterwards.
            items[pocket] = count == 0 ? FordItem.None : item;
            counts[pocket] = item == FordItem.None ? 0 : (int)Math.Min(count, (uint)Limit(item));
        }

        public void RestoreSelection(int pocket) => Active = Valid(pocket) && items[pocket] != FordItem.None ? pocket : -1;
    }
}
