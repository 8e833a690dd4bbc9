using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace XpScaling;

/*
 * Answers the game's lookup of an upgrade instance by ID from an index.
 *
 * The index keeps where the first instance carrying an ID lives in the inventory. IDs that turn
 * up more than once, or that a rebuild cannot place, are left to the game's own search from then
 * on. An index entry is used only while it still points at the same instance with the same ID;
 * anything else falls through to the game's search.
 */
internal static class UpgradeLookupIndex
{
    private const string Section = "UpgradeLookupIndex";
    private static ManualLogSource log;
    private static ConfigEntry<bool> useIndex;

    // Where the first instance carrying an ID lives, and which one it is.
    private readonly struct Slot
    {
        public readonly UpgradeInstance Instance;
        public readonly int Key;
        public readonly int InfoIndex;
        public readonly int InstanceIndex;

        public Slot(UpgradeInstance instance, int key, int infoIndex, int instanceIndex)
        {
            Instance = instance;
            Key = key;
            InfoIndex = infoIndex;
            InstanceIndex = instanceIndex;
        }
    }

    private static readonly Dictionary<int, Slot> slots = new Dictionary<int, Slot>();

    // IDs left to the game's search. An ID is never removed once added.
    private static readonly HashSet<int> searchOnlyIds = new HashSet<int>();

    private static bool faulted;
    /// <summary>
    /// faulted is only ever set to true, so after one fault the index stays off while the game
    /// runs.
    /// </summary>
    private static bool Active => useIndex.Value && !faulted;

    internal static void Bind(ConfigFile config, ManualLogSource logger)
    {
        log = logger;
        useIndex = config.Bind(Section, "Enabled", true,
            "Use the index for upgrade lookups.");
    }

    // The indexed instance for an ID, or null to let the game search.
    private static UpgradeInstance Find(int id)
    {
        var data = PlayerData.Instance?.data;
        // The stored positions date from the last rebuild. Lists may have shrunk since then, so
        // each index is bounds-checked.
        if (data == null || !slots.TryGetValue(id, out var slot)
            || !data.TryGetValue(slot.Key, out var infos) || slot.InfoIndex >= infos.Count)
            return null;

        var instances = infos[slot.InfoIndex].Instances;
        if (instances == null || slot.InstanceIndex >= instances.Count)
            return null;

        // Anything that is not exactly the same instance at the same place falls through to
        // the search.
        var instance = instances[slot.InstanceIndex];
        // The slot's position now holding another instance, or the instance's ID having changed,
        // means the entry is stale.
        if (instance != slot.Instance || instance.InstanceID != id)
            return null;

        return instance;
    }

    // Walks the whole inventory.
    private static void Rebuild()
    {
        // searchOnlyIds is kept, so IDs already left to the search never come back into the index.
        slots.Clear();
        foreach (var bucket in PlayerData.Instance.data)
        {
            for (int infoIndex = 0; infoIndex < bucket.Value.Count; infoIndex++)
            {
                var instances = bucket.Value[infoIndex].Instances;
                if (instances == null)
                    continue;

                for (int instanceIndex = 0; instanceIndex < instances.Count; instanceIndex++)
                    Add(instances[instanceIndex], bucket.Key, infoIndex, instanceIndex);
            }
        }
    }

    private static void Add(UpgradeInstance instance, int key, int infoIndex, int instanceIndex)
    {
        int id = instance.InstanceID;
        if (searchOnlyIds.Contains(id))
            return;

        // A true result means an earlier instance had this ID. Both are dropped and the ID is
        // left to the search from now on, so the index never answers for a duplicated ID.
        if (slots.Remove(id))
            searchOnlyIds.Add(id);
        else
            slots[id] = new Slot(instance, key, infoIndex, instanceIndex);
    }

    // Turns the index off and logs why.
    private static void Fault(System.Exception e)
    {
        faulted = true;
        log.LogError("upgrade lookup index turned off: " + e);
    }

    /*
     * While the index is active, a lookup it can answer skips the game's search. Otherwise the
     * game searches, and when the search finds an instance the index does not hold, the index is
     * rebuilt; an ID the rebuild still cannot place is left to the search from then on.
     */
    [HarmonyPatch(typeof(PlayerData), nameof(PlayerData.GetUpgradeInstanceFromID), new System.Type[] { typeof(int) })]
    private static class LookupPatch
    {
        private static bool Prefix(int id, ref UpgradeInstance __result)
        {
            if (!Active)
                return true;

            try
            {
                __result = Find(id);
            }
            catch (System.Exception e)
            {
                // __result is still null here, so the game's search runs.
                Fault(e);
            }

            // Returning false skips the game's search and keeps the indexed answer.
            return __result == null;
        }

        private static void Postfix(int id, UpgradeInstance __result)
        {
            // Nothing can be learned when the search found nothing, or for an ID the search
            // already owns.
            if (!Active || __result == null || searchOnlyIds.Contains(id))
                return;

            try
            {
                // Postfix also runs after Prefix answered. A hit here means the index already
                // holds this instance, so no rebuild is needed.
                if (Find(id) != null)
                    return;

                Rebuild();
                // An ID still missing after a rebuild goes to the search for good, so later
                // lookups of it do not rebuild again.
                if (!slots.ContainsKey(id))
                    searchOnlyIds.Add(id);
            }
            catch (System.Exception e)
            {
                Fault(e);
            }
        }
    }
}
