namespace Radiance;

public sealed partial class ShadowBvh
{
    private sealed partial class BinaryBuilder
    {
        /// <summary>
        /// Binned surface-area-heuristic split of <c>_idx[start..start+count)</c> on one axis:
        /// centroids go into <see cref="Bins"/> buckets over [min, min + extent], the cheapest
        /// boundary between buckets is chosen and the range is partitioned in place. Returns the
        /// first index of the right half, or -1 to keep a leaf when <paramref name="allowLeaf"/>
        /// and the leaf costs no more than the best split.
        /// </summary>
        private int BinnedSahSplit(int start, int count, int axis, double min, double extent, double parentHalfArea, bool allowLeaf)
        {
            var binCount = new int[Bins];
            var binBox = new double[Bins * 6];
            for (int b = 0; b < Bins; b++) ResetBox(binBox, b);

            for (int i = start; i < start + count; i++)
            {
                int t = _idx[i];
                int b = BinOf(_cent[t * 3 + axis], min, extent);
                binCount[b]++;
                Grow(binBox, b, t);
            }

            // Sweep from the right: area × count of every right part.
            var rightCost = new double[Bins];
            var acc = new double[6];
            ResetBox(acc, 0);
            int n = 0;
            for (int b = Bins - 1; b > 0; b--)
            {
                Merge(acc, binBox, b);
                n += binCount[b];
                rightCost[b] = n == 0 ? 0 : BoxHalfArea(acc) * n;
            }

            ResetBox(acc, 0);
            n = 0;
            int best = -1;
            double bestCost = double.MaxValue;
            for (int b = 0; b < Bins - 1; b++)
            {
                Merge(acc, binBox, b);
                n += binCount[b];
                if (n == 0 || n == count) continue;
                double cost = BoxHalfArea(acc) * n + rightCost[b + 1];
                if (cost < bestCost) { bestCost = cost; best = b; }
            }

            // Costs in triangle tests: one traversal step plus the expected tests of both halves.
            double area = Math.Max(parentHalfArea, 1e-300);
            double splitCost = 1.0 + bestCost / area;
            if (best < 0) return allowLeaf ? -1 : start + count / 2;
            if (allowLeaf && count <= splitCost) return -1;

            // Partition: bins up to best to the left.
            int lo = start, hi = start + count - 1;
            while (lo <= hi)
            {
                if (BinOf(_cent[_idx[lo] * 3 + axis], min, extent) <= best) lo++;
                else { (_idx[lo], _idx[hi]) = (_idx[hi], _idx[lo]); hi--; }
            }
            return lo;
        }

        private static int BinOf(double c, double min, double extent) =>
            Math.Clamp((int)((c - min) / extent * Bins), 0, Bins - 1);

        private static void ResetBox(double[] box, int b)
        {
            int o = b * 6;
            box[o] = box[o + 1] = box[o + 2] = double.MaxValue;
            box[o + 3] = box[o + 4] = box[o + 5] = double.MinValue;
        }

        private void Grow(double[] box, int b, int t)
        {
            int o = b * 6;
            for (int a = 0; a < 3; a++)
            {
                box[o + a] = Math.Min(box[o + a], _bmin[t * 3 + a]);
                box[o + 3 + a] = Math.Max(box[o + 3 + a], _bmax[t * 3 + a]);
            }
        }

        private static void Merge(double[] acc, double[] box, int b)
        {
            int o = b * 6;
            for (int a = 0; a < 3; a++)
            {
                acc[a] = Math.Min(acc[a], box[o + a]);
                acc[3 + a] = Math.Max(acc[3 + a], box[o + 3 + a]);
            }
        }

        private static double BoxHalfArea(double[] box) =>
            box[0] > box[3] ? 0 : HalfArea(box[3] - box[0], box[4] - box[1], box[5] - box[2]);
    }
}
