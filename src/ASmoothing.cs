/*
 * Smooths a table: each cell of the range becomes the rounded mean of itself and of its up, down,
 * left and right neighbours that lie in the table, all taken from the values before the pass.
 */
using System;

namespace TorvaRia
{
    public class ASmoothing
    {
        public static void SmoothData(ATable table)
        {
            SmoothData(table, 0, table.XAxis.GetSize() - 1, 0, table.YAxis.GetSize() - 1);
        }

        /// <summary>Smooths the cells from minCol to maxCol and minRow to maxRow, inclusive.</summary>
        public static void SmoothData(ATable table, int minCol, int maxCol, int minRow, int maxRow)
        {
            int cols = table.XAxis.GetSize();
            int rows = table.YAxis.GetSize();
            int[,] before = new int[cols, rows];
            for (int col = 0; col < cols; col++)
            {
                for (int row = 0; row < rows; row++)
                {
                    before[col, row] = table.GetCellByIndex(col, row);
                }
            }

            int[,] neighbours = { { 0, 0 }, { 0, -1 }, { 0, 1 }, { -1, 0 }, { 1, 0 } };
            for (int col = minCol; col <= maxCol; col++)
            {
                for (int row = minRow; row <= maxRow; row++)
                {
                    int sum = 0, count = 0;
                    for (int i = 0; i < neighbours.GetLength(0); i++)
                    {
                        int c = col + neighbours[i, 0], r = row + neighbours[i, 1];
                        if (c < 0 || c >= cols || r < 0 || r >= rows) continue;
                        sum += before[c, r];
                        count++;
                    }
                    table.SetCellByIndex(col, row, (int)Math.Round(sum / (double)count));
                }
            }
        }
    }
}
