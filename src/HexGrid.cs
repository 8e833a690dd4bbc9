using System;

namespace XpScaling;

// Finds where empty cells touch together.
//
// The grid is a hex grid stored in offset form. Each row is one cell tall, and alternate
// columns sit half a row apart. The neighbours of (x, y) are:
//
//   even x: (x, y-1), (x, y+1), (x-1, y), (x+1, y), (x-1, y-1), (x+1, y-1)
//   odd x:  (x, y-1), (x, y+1), (x-1, y), (x+1, y), (x-1, y+1), (x+1, y+1)
//
// The first two make the column, the rest reach the neighbouring columns.
internal static class HexGrid
{
    private static readonly (int dx, int dy)[] EvenColumnNeighbors =
        { (0, -1), (0, 1), (-1, 0), (1, 0), (-1, -1), (1, -1) };
    private static readonly (int dx, int dy)[] OddColumnNeighbors =
        { (0, -1), (0, 1), (-1, 0), (1, 0), (-1, 1), (1, 1) };

    // Size of the largest group of open cells that touch. Occupied cells that merely surround
    // the group only enclose it and never add to it.
    public static int LargestEmptyRegion(bool[] occupied, int width, int height)
    {
        // Occupied cells start out as already seen, so Fill only ever counts open cells. The clone
        // leaves the caller's array unchanged.
        var seen = (bool[])occupied.Clone();
        int largest = 0;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
                largest = Math.Max(largest, Fill(seen, x, y, width, height));
        }
        return largest;
    }

    private static int Fill(bool[] seen, int x, int y, int width, int height)
    {
        // Off-grid neighbours and cells already counted add nothing, so no cell is counted twice.
        if (x < 0 || x >= width || y < 0 || y >= height || seen[y * width + x])
            return 0;

        seen[y * width + x] = true;
        int count = 1;
        // The column's parity picks the diagonal offsets described above.
        var neighbors = x % 2 == 0 ? EvenColumnNeighbors : OddColumnNeighbors;
        foreach (var (dx, dy) in neighbors)
            count += Fill(seen, x + dx, y + dy, width, height);
        return count;
    }
}
