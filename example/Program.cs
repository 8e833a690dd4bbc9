// Does the host's part: loads the plug-in as the mod loader does, then plays a run read from
// standard input, one command a line, through the game's stand-in in stubs/.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;

Chainloader.LoadPlugin(typeof(XpScaling.Plugin).Assembly);

var player = PlayerData.Instance = new PlayerData();
var mission = MissionManager.Instance = new MissionManager();
// Every upgrade instance in the order it joined the inventory, and what each gear earned this
// mission before the plug-in scaled it.
var joined = new List<UpgradeInstance>();
var earned = new Dictionary<PlayerData.GearData, int>();
player.data[0] = new List<UpgradeInfo>();

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith('#'))
        continue;

    Console.WriteLine("> " + line);
    var gear = player.gear.Find(g => g.Gear.Info.Name == words.ElementAtOrDefault(1));
    switch (words[0])
    {
        case "gear":
            player.AddGear(words[1], int.Parse(words[2]), int.Parse(words[3]));
            break;
        case "upgrade":
            joined.Add(new UpgradeInstance { InstanceID = int.Parse(words[1]) });
            player.data[0].Add(new UpgradeInfo { Instances = { joined[^1] } });
            break;
        case "equip":
            new ModuleEquipSlots { target = gear.Gear }.Equip(int.Parse(words[2]), words.Skip(3).Select(c => c.Split(','))
                .Select(c => (int.Parse(c[0]), int.Parse(c[1]))).ToArray());
            break;
        case "unequip":
            new ModuleEquipSlots { target = gear.Gear }.Unequip(int.Parse(words[2]));
            break;
        case "start":
            mission.OnNetworkSpawn();
            (mission.IsMissionActive, mission.HasMissionEnded) = (true, false);
            earned.Clear();
            break;
        case "xp":
            int amount = int.Parse(words[2]);
            earned[gear] = earned.GetValueOrDefault(gear) + amount;
            gear.AddXP(amount);
            Console.WriteLine($"{words[1]} XP: {gear.totalXP}");
            break;
        case "end":
            mission.HasMissionEnded = true;
            break;
        case "rewards":
            new MissionRewardsWindow().SetRewards(earned
                .Select(e => new RewardInfo { reward = e.Key.Gear, amount = e.Value }).ToList());
            break;
        case "find":
            var found = player.GetUpgradeInstanceFromID(int.Parse(words[1]));
            Console.WriteLine(found == null ? "none" : $"upgrade #{joined.IndexOf(found) + 1} of the inventory");
            break;
        default:
            Console.WriteLine("unknown command: " + words[0]);
            break;
    }
}
