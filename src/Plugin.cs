using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace XpScaling;

// Scales the XP gear earns by the free space left on its upgrade grid. A grid left mostly
// empty earns considerably more, and a jam packed one earns little beyond the base amount.
[MycoMod(null, ModFlags.IsClientSide)]
[BepInPlugin("xpscaling", "XPScaling", "0.2.0")]
[BepInProcess("Mycopunk.exe")]
public class Plugin : BaseUnityPlugin
{
    // Empty cells that earn one full BonusXpScalar.
    private const float StarterCellCount = 25f;

    // Highest value either setting accepts.
    private const float MaxScalar = 99f;

    private static ManualLogSource Log;
    private static ConfigEntry<float> bonusXpScalar;
    private static ConfigEntry<float> globalXpScalar;

    // What one piece of gear earns, and the size of its last counted shape this run.
    private static readonly Dictionary<PlayerData.GearData, ItemRecord> items = new Dictionary<PlayerData.GearData, ItemRecord>();

    private sealed class ItemRecord
    {
        // Last shape counted this run. Null means the grid was not read this run, and ScaledXp
        // then counts it as it is now.
        public int? LastRunEmptyRegion;
        // XP already handed out this run.
        public int XpGranted;
    }

    private void Awake()
    {
        Log = Logger;
        // A BonusXpScalar of 0 makes empty space worth nothing. A GlobalXpScalar of 0 makes every
        // scaled gain 0.
        bonusXpScalar = Config.Bind(
            "General",
            "BonusXpScalar",
            0.65f,
            new ConfigDescription("", new AcceptableValueRange<float>(0f, MaxScalar)));
        globalXpScalar = Config.Bind(
            "General",
            "GlobalXpScalar",
            1f,
            new ConfigDescription("", new AcceptableValueRange<float>(0f, MaxScalar)));

        UpgradeLookupIndex.Bind(Config, Log);

        new Harmony("xpscaling").PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo("loaded, BonusXpScalar=" + bonusXpScalar.Value
            + ", GlobalXpScalar=" + globalXpScalar.Value);
    }

    // scaled XP = XP x GlobalXpScalar x (1 + emptyRegion / StarterCellCount x BonusXpScalar)
    //
    // BonusXpScalar is the extra share of XP earned per StarterCellCount empty cells, which is
    // what makes a mostly empty grid worth more than a packed one. GlobalXpScalar then scales
    // the whole amount, empty space included.
    private static int ScaleXp(int xp, int emptyRegion, float bonusScalar, float globalScalar)
    {
        // StarterCellCount is a float, so the division keeps fractions. With 100 XP,
        // GlobalXpScalar 1, BonusXpScalar 0.65 and 25 empty cells, the result is 100 x 1.65 = 165.
        // With 10 empty cells it is 100 x 1.26 = 126.
        return Mathf.RoundToInt(xp * globalScalar * (1f + emptyRegion / StarterCellCount * bonusScalar));
    }

    // Gives the mod up and leaves the run as the game had it whenever a handler fails.
    private static void Guarded(string failure, Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            Log.LogError(failure + ": " + e);
        }
    }

    private static ItemRecord RecordFor(PlayerData.GearData data)
    {
        // A record is made on first use, so any gear that gets XP or a grid count has one until
        // the next clear.
        if (!items.TryGetValue(data, out var record))
        {
            record = new ItemRecord();
            items[data] = record;
        }
        return record;
    }

    // A real run, rather than the character select screen.
    private static bool IsRunInProgress()
    {
        var mission = MissionManager.Instance;
        return mission != null && mission.IsMissionActive && !mission.HasMissionEnded;
    }

    // Counts the current shape, and keeps it for the run.
    private static void RememberGrid(PlayerData.GearData data)
    {
        RecordFor(data).LastRunEmptyRegion = GearGrid.LargestEmptyRegion(data);
    }

    // The shape last counted this run, or the grid as it is now when none was counted.
    private static int ScaledXp(PlayerData.GearData data, int xp)
    {
        try
        {
            // Only a running mission refreshes the stored shape. Gains outside one reuse the shape
            // last counted in the run, if there is one.
            if (IsRunInProgress())
                RememberGrid(data);

            int emptyRegion = RecordFor(data).LastRunEmptyRegion ?? GearGrid.LargestEmptyRegion(data);
            return ScaleXp(xp, emptyRegion, bonusXpScalar.Value, globalXpScalar.Value);
        }
        catch (Exception e)
        {
            Log.LogError("left XP unscaled: " + e);
            // The gain still goes through, at its unscaled amount.
            return xp;
        }
    }

    // Scales every XP gain and keeps count of what was handed out.
    [HarmonyPatch(typeof(PlayerData.GearData), "AddXP")]
    private static class AddXpPatch
    {
        private static void Prefix(PlayerData.GearData __instance, ref int xp)
        {
            // Zero and negative gains pass through unscaled.
            if (xp > 0)
                xp = ScaledXp(__instance, xp);
        }

        private static void Postfix(PlayerData.GearData __instance, int xp)
        {
            // Receives xp as Prefix left it, so the total is of scaled amounts. Zero and negative
            // gains are included too.
            RecordFor(__instance).XpGranted += xp;
        }
    }

    // Counts the grid again whenever an upgrade is placed or taken off during a run.
    [HarmonyPatch(typeof(ModuleEquipSlots), "OnEquippedOrUnequipped")]
    private static class GridEditedPatch
    {
        private static void Postfix(ModuleEquipSlots __instance)
        {
            Guarded("could not count an edited grid", () =>
            {
                // Slots with skins set are skipped, and so are edits outside a running mission.
                if (!__instance.skins && __instance.target != null && IsRunInProgress())
                    RememberGrid(PlayerData.GetGearData(__instance.target.Info));
            });
        }
    }

    // A new mission starts with nothing recorded.
    [HarmonyPatch(typeof(MissionManager), "OnNetworkSpawn")]
    private static class MissionStartedPatch
    {
        private static void Postfix()
        {
            // Drops records left from an earlier run.
            items.Clear();
        }
    }

    // Shows the XP actually handed out on the rewards screen.
    [HarmonyPatch(typeof(MissionRewardsWindow), "SetRewards")]
    private static class RewardsPatch
    {
        private static void Prefix(List<RewardInfo> rewards)
        {
            Guarded("left rewards unscaled", () =>
            {
                for (int i = 0; i < rewards.Count; i++)
                {
                    var reward = rewards[i];
                    // Only gear that went through AddXP this mission has a record. Other rewards
                    // keep the game's amount.
                    if (reward.reward is IUpgradable gear
                        && items.TryGetValue(PlayerData.GetGearData(gear.Info), out var record))
                    {
                        reward.amount = record.XpGranted;
                        rewards[i] = reward;
                    }
                }
            });
        }

        private static void Postfix()
        {
            // Cleared once the screen is filled, so later gains start a fresh count.
            items.Clear();
        }
    }
}
