/*
 * Places up to eight fixed-size nameplates inside a width by height area without overlaps. Arrange
 * sorts the entries by Id so the placement order is stable. For each entry it clamps the wanted
 * position into bounds, then tries vertical offsets that alternate above and below that anchor. It
 * keeps the first slot that stays inside the area and clears every plate placed earlier. Entries
 * with non-finite positions, or that find no free slot, end with Placed false.
 */
using System;

namespace Actor.Presentation
{
    public static class NameplateLayoutRules
    {
        public const int Capacity = 8;
        public const float Width = 88f;
        public const float Height = 22f;
        const float Gap = 2f;
        /// <summary>
        /// Offsets step by 24 (Height plus Gap) and run nearest first, so a displaced plate lands
        /// just clear of its neighbour.
        /// </summary>
        static readonly float[] Offsets =
        {
            0f, -24f, 24f, -48f, 48f, -72f, 72f, -96f, 96f,
            -120f, 120f, -144f, 144f, -168f, 168f
        };

        public struct Entry
        {
            public ulong Id;
            public int SourceIndex;
            public float X;
            public float Y;
            public bool Placed;
        }

        public static void Arrange(Entry[] entries, int count,
            float width, float height)
        {
            if (entries == null || count < 0 || count > entries.Length ||
                count > Capacity)
                throw new ArgumentOutOfRangeException(nameof(count));
            // Cleared before the size check, so an area too small for one plate leaves every entry
            // unplaced instead of keeping old results.
            for (int i = 0; i < count; i++) entries[i].Placed = false;
            if (!float.IsFinite(width) || !float.IsFinite(height) ||
                width < Width || height < Height) return;

            // Insertion sort by Id, done in place. Afterwards slot i need not hold the caller's
            // i-th entry; SourceIndex moves with its entry unchanged.
            for (int i = 1; i < count; i++)
            {
                Entry value = entries[i];
                int j = i - 1;
                while (j >= 0 && entries[j].Id > value.Id)
                {
                    entries[j + 1] = entries[j];
                    j--;
                }
                entries[j + 1] = value;
            }

            for (int i = 0; i < count; i++)
            {
                Entry entry = entries[i];
                if (!float.IsFinite(entry.X) || !float.IsFinite(entry.Y)) continue;
                float x = Math.Clamp(entry.X, 0f, width - Width);
                float anchor = Math.Clamp(entry.Y, 0f, height - Height);
                for (int j = 0; j < Offsets.Length; j++)
                {
                    float y = anchor + Offsets[j];
                    if (y < 0f || y + Height > height) continue;
                    bool overlap = false;
                    for (int k = 0; k < i; k++)
                    {
                        Entry prior = entries[k];
                        // Both boxes are padded by Gap, and only earlier entries that were
                        // actually placed can block a slot.
                        if (prior.Placed && x < prior.X + Width + Gap &&
                            x + Width + Gap > prior.X &&
                            y < prior.Y + Height + Gap &&
                            y + Height + Gap > prior.Y)
                        {
                            overlap = true; break;
                        }
                    }
                    if (overlap) continue;
                    entry.X = x;
                    entry.Y = y;
                    entry.Placed = true;
                    break;
                }
                // Written back in every case; an unplaced entry keeps the X and Y the caller
                // supplied.
                entries[i] = entry;
            }
        }
    }
}
