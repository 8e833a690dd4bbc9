using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Xunit;

// The plug-in's records and the index are static, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XpScaling.Tests;

public class PluginTests
{
    private static readonly string ConfigPath = Path.Combine("BepInEx", "config", "xpscaling.cfg");
    private static readonly string LoadOutput;
    private static int lastId;

    private readonly PlayerData player = PlayerData.Instance = new PlayerData();
    private readonly MissionManager mission = MissionManager.Instance = new MissionManager();
    private readonly List<UpgradeInfo> bucket = new List<UpgradeInfo>();

    // Loaded once for the whole run, as the mod loader does: a second Awake would patch twice.
    // The settings file makes every gain 100 x 2 x (1 + emptyRegion / 25).
    static PluginTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[General]\nBonusXpScalar = 1\nGlobalXpScalar = 2\n");
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        Chainloader.LoadPlugin(typeof(Plugin).Assembly);
        Console.SetOut(console);
        LoadOutput = output.ToString();
    }

    public PluginTests() => player.data[0] = bucket;

    // Every test takes new IDs, since the index outlives a test.
    private UpgradeInstance Upgrade(int id = 0)
    {
        var upgrade = new UpgradeInstance { InstanceID = id == 0 ? ++lastId : id };
        bucket.Add(new UpgradeInfo { Instances = { upgrade } });
        return upgrade;
    }

    // A piece of gear whose grid has one upgrade placed over the cells given.
    private PlayerData.GearData Gear(int width, int height, params (int, int)[] covered)
    {
        var gear = player.AddGear("gear", width, height);
        new ModuleEquipSlots { target = gear.Gear }.Equip(Upgrade().InstanceID, covered);
        return gear;
    }

    private static readonly (int, int)[] Column1 = { (1, 0), (1, 1), (1, 2), (1, 3), (1, 4) };
    private static readonly (int, int)[] Column3 = { (3, 0), (3, 1), (3, 2), (3, 3), (3, 4) };

    private static int Gain(PlayerData.GearData gear, int xp = 100)
    {
        int before = gear.totalXP;
        gear.AddXP(xp);
        return gear.totalXP - before;
    }

    private void StartMission()
    {
        mission.OnNetworkSpawn();
        mission.IsMissionActive = true;
        mission.HasMissionEnded = false;
    }

    private static int[] ShowRewards(params (object Reward, int Amount)[] given)
    {
        var rewards = given.Select(g => new RewardInfo { reward = g.Reward, amount = g.Amount }).ToList();
        new MissionRewardsWindow().SetRewards(rewards);
        return rewards.Select(r => r.amount).ToArray();
    }

    private UpgradeInstance Find(int id) => player.GetUpgradeInstanceFromID(id);

    [Fact]
    public void LoadingReadsTheSettingsFileAndBindsEverySetting()
    {
        Assert.Contains("loaded, BonusXpScalar=1, GlobalXpScalar=2", LoadOutput);
        Assert.Contains("[UpgradeLookupIndex]", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void AnXpGainIsScaledByTheLargestEmptyRegionOfItsGrid()
    {
        // Column 1 of 5 x 5 leaves 5 open cells on one side and 15 on the other.
        Assert.Equal(320, Gain(Gear(5, 5, Column1)));
    }

    [Fact]
    public void AGridEditedDuringARunIsCountedAndItsShapeReusedAfterIt()
    {
        var gear = Gear(5, 5);
        var slots = new ModuleEquipSlots { target = gear.Gear };
        StartMission();
        slots.Equip(Upgrade().InstanceID, Column1);
        mission.HasMissionEnded = true;
        // Taken off after the run: not counted, so the gain still sees 15 open cells.
        slots.Unequip(gear.equippedUpgrades[^1].ID);
        Assert.Equal(320, Gain(gear));
    }

    [Fact]
    public void EditsInSlotsShowingSkinsAreNotCounted()
    {
        var gear = Gear(5, 5, Column1);
        StartMission();
        new ModuleEquipSlots { target = gear.Gear }.OnEquippedOrUnequipped();
        new ModuleEquipSlots { target = gear.Gear, skins = true }.Equip(Upgrade().InstanceID, Column3);
        mission.HasMissionEnded = true;
        Assert.Equal(320, Gain(gear));
    }

    [Fact]
    public void ANewMissionStartsWithNothingRecorded()
    {
        var gear = Gear(5, 5);
        StartMission();
        gear.AddXP(100);
        StartMission();
        Assert.Equal(new[] { 100 }, ShowRewards((gear.Gear, 100)));
    }

    [Fact]
    public void TheRewardsScreenShowsTheXpHandedOut()
    {
        var gear = Gear(5, 5, Column1);
        StartMission();
        gear.AddXP(100);
        mission.HasMissionEnded = true;
        gear.AddXP(100);
        Assert.Equal(new[] { 640 }, ShowRewards((gear.Gear, 200)));
    }

    [Fact]
    public void OtherRewardsKeepTheGamesAmountAndTheCountIsClearedAfterTheScreen()
    {
        var gear = Gear(5, 5);
        var idle = Gear(5, 5);
        StartMission();
        gear.AddXP(100);
        Assert.Equal(new[] { 400, 7, 5 }, ShowRewards((gear.Gear, 100), ("coins", 7), (idle.Gear, 5)));
        Assert.Equal(new[] { 100 }, ShowRewards((gear.Gear, 100)));
    }

    [Fact]
    public void OpenCellsTouchAlongTheDiagonalsTheirColumnsParityGives()
    {
        // Odd column 1 reaches a row down, so (1, 0) and (0, 1) touch; even column 0 reaches a
        // row up, so (0, 0) and (1, 1) do not.
        Assert.Equal(216, Gain(Gear(2, 2, (0, 0), (1, 1))));
        Assert.Equal(208, Gain(Gear(2, 2, (1, 0), (0, 1))));
    }

    [Fact]
    public void OccupiedCellsCloseOffRegionsAndCellsOffTheGridAreIgnored()
    {
        // (2, 0) splits 6 x 1 into regions of 2 and 3 open cells.
        Assert.Equal(224, Gain(Gear(6, 1, (2, 0), (6, 0), (-1, 0))));
    }

    [Fact]
    public void GearWithNoGridOrNoResolvablePlacementsEarnsOnWhatItHolds()
    {
        Assert.Equal(200, Gain(player.AddGear("no grid", 0, 0)));
        var gear = player.AddGear("unknown upgrade", 5, 5);
        gear.equippedUpgrades.Add(new EquippedUpgrade { ID = ++lastId });
        Assert.Equal(400, Gain(gear));
        gear.equippedUpgrades = null;
        Assert.Equal(400, Gain(gear));
    }

    [Fact]
    public void GainsOfZeroOrLessAndGainsOnAnUnreadableGearPassUnscaled()
    {
        var gear = Gear(5, 5);
        Assert.Equal(0, Gain(gear, 0));
        Assert.Equal(-10, Gain(gear, -10));
        Assert.Equal(100, Gain(new PlayerData.GearData()));
    }

    // The index answers a lookup of this instance without the game's search.
    private void AssertAnsweredByIndex(UpgradeInstance upgrade)
    {
        int searches = player.searches;
        Assert.Same(upgrade, Find(upgrade.InstanceID));
        Assert.Equal(searches, player.searches);
    }

    [Fact]
    public void ALookupTheIndexHoldsSkipsTheGamesSearch()
    {
        var upgrade = Upgrade();
        Assert.Same(upgrade, Find(upgrade.InstanceID));
        AssertAnsweredByIndex(upgrade);
    }

    [Fact]
    public void DuplicatedAndStaleIdsAreAnsweredAsTheGamesSearchAnswersThem()
    {
        var first = Upgrade();
        Upgrade(first.InstanceID);
        Assert.Same(first, Find(first.InstanceID));
        Assert.Same(first, Find(first.InstanceID));

        // Entries made stale by an ID changed and by a place gone, with the index left in use.
        var kept = Upgrade();
        var held = Upgrade();
        int id = held.InstanceID;
        Assert.Same(held, Find(id));
        held.InstanceID = ++lastId;
        Assert.Null(Find(id));
        Assert.Same(held, Find(held.InstanceID));
        bucket.RemoveAt(bucket.Count - 1);
        Assert.Null(Find(held.InstanceID));
        AssertAnsweredByIndex(kept);
    }
}
