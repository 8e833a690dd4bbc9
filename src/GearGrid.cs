namespace XpScaling;

// Counts the largest open region of the grid a player built by hand. Players place upgrades
// on the hex grid themselves, so two players build different shapes with the same upgrades.
internal static class GearGrid
{
    // Largest empty region this piece of gear's grid holds, in cells.
    public static int LargestEmptyRegion(PlayerData.GearData data)
    {
        // A gear without an upgrade grid counts as no empty space, so ScaleXp applies only
        // GlobalXpScalar to it.
        var gear = data.Gear;
        if (!gear.Info.HasUpgradeGrid)
            return 0;

        gear.Info.GetUpgradeGridSize(out int width, out int height, false);
        return HexGrid.LargestEmptyRegion(FindOccupiedCells(data, width, height), width, height);
    }

    // Cells of this gear's grid an equipped upgrade covers.
    public static bool[] FindOccupiedCells(PlayerData.GearData data, int width, int height)
    {
        var gear = data.Gear;
        // Row-major, cell (x, y) at y * width + x. Every cell starts open, so a grid with nothing
        // equipped is one region of width * height cells.
        var occupied = new bool[width * height];
        var placements = data.equippedUpgrades;
        // A null placement list counts as no upgrades.
        for (int i = 0; i < (placements?.Count ?? 0); i++)
        {
            var upgrade = placements[i].GetUpgrade();
            // A placement whose upgrade cannot be resolved covers no cells.
            if (upgrade == null)
                continue;

            // Out-of-range cells are ignored.
            var cells = upgrade.GetEquippedCells(gear);
            try
            {
                while (cells.MoveNext())
                {
                    if (cells.X < 0 || cells.X >= width || cells.Y < 0 || cells.Y >= height)
                        continue;
                    occupied[cells.Y * width + cells.X] = true;
                }
            }
            finally
            {
                // Runs even when walking the cells throws.
                cells.Dispose();
            }
        }
        return occupied;
    }
}
