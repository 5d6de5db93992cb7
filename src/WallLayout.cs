/*
 * Holds the row and column counts of a wall grid, each at least one.
 */
using System;

namespace RdpScreenWall
{
    internal struct WallLayout
    {
        public readonly int Rows;
        public readonly int Cols;

        public WallLayout(int rows, int cols)
        {
            // Zero or negative counts become 1. For example, (0, -2) gives a 1x1 grid.
            Rows = Math.Max(1, rows);
            Cols = Math.Max(1, cols);
        }
    }
}
