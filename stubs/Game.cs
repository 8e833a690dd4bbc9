// Plain stand-in for the game's own types that the plug-in uses: the player's gear and upgrade
// inventory, the mission, the upgrade slots and the rewards screen. It holds the data and does
// the game's part only as far as the plug-in's hooks need. The methods that the plug-in patches
// are never inlined, so that a patch always takes effect.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

// The game's mod marker; metadata only.
[AttributeUsage(AttributeTargets.Class)]
public class MycoModAttribute : Attribute
{
    public MycoModAttribute(string name, ModFlags flags)
    {
    }
}

[Flags]
public enum ModFlags
{
    IsClientSide = 1,
}

public interface IUpgradable
{
    GearInfo Info { get; }
}

public class GearInfo
{
    private readonly int width;
    private readonly int height;

    public GearInfo(string name, int width, int height)
    {
        Name = name;
        this.width = width;
        this.height = height;
    }

    public string Name { get; }
    public bool HasUpgradeGrid => width > 0 && height > 0;

    public void GetUpgradeGridSize(out int width, out int height, bool unused)
    {
        width = this.width;
        height = this.height;
    }
}

public class Gear : IUpgradable
{
    public Gear(string name, int width, int height) => Info = new GearInfo(name, width, height);

    public GearInfo Info { get; }

    public override string ToString() => Info.Name;
}

public class PlayerData
{
    public static PlayerData Instance;

    // The upgrade inventory: each key holds a list of upgrades, each with the instances owned.
    public Dictionary<int, List<UpgradeInfo>> data = new();

    public readonly List<GearData> gear = new();

    // Counts the runs of the search below, so that a run shows when the search was skipped.
    public int searches;

    public static GearData GetGearData(GearInfo info) => Instance.gear.Find(g => g.Gear.Info == info);

    // The player comes to own a piece of gear.
    public GearData AddGear(string name, int width, int height)
    {
        var added = new GearData { Gear = new Gear(name, width, height) };
        gear.Add(added);
        return added;
    }

    // The game's own search: the first instance in the inventory with that ID.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public UpgradeInstance GetUpgradeInstanceFromID(int id)
    {
        searches++;
        foreach (var infos in data.Values)
        {
            foreach (var info in infos)
            {
                var found = info.Instances?.Find(i => i.InstanceID == id);
                if (found != null)
                    return found;
            }
        }
        return null;
    }

    public class GearData
    {
        public IUpgradable Gear;
        public List<EquippedUpgrade> equippedUpgrades = new();
        public int totalXP;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddXP(int xp) => totalXP += xp;
    }
}

public class UpgradeInfo
{
    public List<UpgradeInstance> Instances = new();
}

public class UpgradeInstance
{
    public int InstanceID;

    // The cells the instance covers on each gear's grid it is placed on.
    public readonly Dictionary<IUpgradable, (int X, int Y)[]> cells = new();

    public CellIterator GetEquippedCells(IUpgradable gear) =>
        new CellIterator(cells.GetValueOrDefault(gear, Array.Empty<(int, int)>()));
}

public class CellIterator : IDisposable
{
    private readonly (int X, int Y)[] cells;
    private int index = -1;

    public CellIterator((int X, int Y)[] cells) => this.cells = cells;

    public int X => cells[index].X;
    public int Y => cells[index].Y;

    public bool MoveNext() => ++index < cells.Length;

    public void Dispose()
    {
    }
}

// An upgrade placed on a gear's grid, known by its instance's ID.
public class EquippedUpgrade
{
    public int ID;

    public UpgradeInstance GetUpgrade() => PlayerData.Instance.GetUpgradeInstanceFromID(ID);
}

public class MissionManager
{
    public static MissionManager Instance;
    public bool IsMissionActive;
    public bool HasMissionEnded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNetworkSpawn()
    {
    }
}

// The upgrade slots of one piece of gear, where the player places upgrades on its grid.
public class ModuleEquipSlots
{
    public bool skins;
    public IUpgradable target;

    public void Equip(int id, params (int X, int Y)[] cells)
    {
        PlayerData.Instance.GetUpgradeInstanceFromID(id).cells[target] = cells;
        PlayerData.GetGearData(target.Info).equippedUpgrades.Add(new EquippedUpgrade { ID = id });
        OnEquippedOrUnequipped();
    }

    public void Unequip(int id)
    {
        PlayerData.GetGearData(target.Info).equippedUpgrades.RemoveAll(u => u.ID == id);
        OnEquippedOrUnequipped();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEquippedOrUnequipped()
    {
    }
}

public struct RewardInfo
{
    public object reward;
    public int amount;
}

public class MissionRewardsWindow
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRewards(List<RewardInfo> rewards)
    {
        foreach (var reward in rewards)
            Console.WriteLine($"reward: {reward.reward} {reward.amount}");
    }
}
