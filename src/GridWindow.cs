/*
 * Computes the layout numbers for a scrolling grid that only builds enough cells to cover the
 * viewport. It gives the pool size, the index of the first visible cell and the total content
 * height.
 */
using System;
using UnityEngine;

namespace Quavidex.ItemUpgrader
{
    public static class GridWindow
    {
        public static int PoolSize(double viewport, double rowStride, int columns)
        {
            // Visible rows are rounded up, and two spare rows are added. For example, a viewport
            // of 300 with a stride of 100 and 4 columns gives (3 + 2) * 4 = 20 cells.
            return ((int)Math.Ceiling(viewport / rowStride) + 2) * columns;
        }

        public static int FirstIndex(double offset, double rowStride, int columns, int count)
        {
            // The row is found from the offset minus 8, then moved back one row. The result is
            // clamped to the last row, which is 2 for 10 items in 4 columns, and returned as that
            // row's first cell.
            int first = Math.Max(0, (int)Math.Floor(Math.Max(0.0, offset - 8.0) / rowStride) - 1);
            int last = Math.Max(0, (count + columns - 1) / columns - 1);
            return Math.Min(first, last) * columns;
        }

        public static double ContentHeight(int count, int columns, double cellHeight, double gap)
        {
            if (count == 0) return 16.0;
            // Adds the fixed 16 to all rows of cell height plus gap, minus the trailing gap. For
            // example, 5 items in 2 columns with a cell height of 40 and a gap of 4 gives 16 + 3 *
            // 44 - 4 = 144.
            return 16.0 + Math.Ceiling(count / (double)columns) * (cellHeight + gap) - gap;
        }
    }
}
