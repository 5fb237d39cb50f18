using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using Il2CppFishNet;
using Il2CppScheduleOne.Persistence;
using UnityEngine;

namespace OpioidMod.Systems;

/// <summary>
/// Keeps customers' preference for our drug present and, for the opioid case, carried across saves
/// by NPC ID. Works on both unlocked and locked customers so none is left out.
/// </summary>
internal static class CustomerAffinity
{
    private const float CheckEverySeconds = 30f;

    /// <summary>
    /// Set once the world has loaded; until then Tick and BeforeSave do nothing, so a save before
    /// load cannot overwrite remembered values with empty ones.
    /// </summary>
    private static bool active;

    private static float nextCheck;

    private static bool warned;

    /// Preferences the save remembers, by customer NPC ID. They are recorded while playing and
    /// restored when the world loads.
    private static Dictionary<string, float> Saved => OpioidAffinitySave.Instance is { } save
        ? save.Customers ??= new Dictionary<string, float>()
        : fallback;

    /// The drug our items ride with: `Cocaine` opens the market's stimulant demand, anything else
    /// uses the `Heroin` preference.
    public static EDrugType OurType => string.Equals(
        Cfg.DrugCategory.Value?.Trim(), "Cocaine", StringComparison.OrdinalIgnoreCase)
        ? EDrugType.Cocaine
        : EDrugType.Heroin;

    /// Whether our drug keeps its own opioid preference rather than riding on Cocaine's. This is
    /// the case that gets saved and restored.
    private static bool KeepsOwnCopy => OurType == EDrugType.Heroin;

    /// Starts a fresh save: no preferences remembered.
    public static void Reset()
    {
        active = false;
        // Clears whichever store Saved resolves to, then the fallback too, so neither the save's
        // copy nor the in-memory one carries over into a fresh save.
        Saved.Clear();
        fallback.Clear();
    }

    /// Makes sure every unlocked and locked customer has a preference our drug can be sold
    /// under. For our own opioid preference, it also restores the one we saved by their NPC ID.
    /// Called when the world loads and the customer records exist.
    public static void EnsureAll()
    {
        // Counted before restoring, because the report compares how many were restored against how
        // many the save held.
        var savedCount = KeepsOwnCopy ? Saved.Count : 0;
        var result = EnsureAllCustomers(restore: true);
        Log.Msg(result.Added > 0
            ? $"Customers: added a {OurType} preference to {result.Added} affinity lists, " +
              "so deals with our drugs can complete."
            : $"Customers: every affinity list already has a {OurType} preference.");
        if (KeepsOwnCopy)
        {
            Log.Msg(savedCount > 0
                ? $"Customers: restored {result.Restored} of {savedCount} saved opioid "
                  + $"preferences ({Leaning()})."
                : "Customers: this save has no opioid preferences saved yet, so they start neutral.");
        }

        // Only turned on after the restore, so a Tick can't record neutral values over the saved
        // ones first.
        active = true;
        nextCheck = Time.unscaledTime + CheckEverySeconds;
    }

    /// Re-checks every 30 seconds and remembers the current preferences. The save then writes
    /// what was remembered.
    public static void Tick()
    {
        if (!active || Time.unscaledTime < nextCheck)
        {
            return;
        }

        nextCheck = Time.unscaledTime + CheckEverySeconds;
        // Restore stays off here: a periodic check must not push the saved value back over what
        // the player has changed since load.
        var added = EnsureAllCustomers(restore: false).Added;
        if (added > 0) Log.Msg($"Customers: {added} affinity lists had lost their {OurType} preference; added it again.");
        Record();
    }

    /// Writes this save's own preference copies into its data, so the next load can restore them.
    /// Does nothing before the world has loaded, or when our drug rides on Cocaine's preference.
    public static void BeforeSave()
    {
        if (!active || !KeepsOwnCopy)
        {
            return;
        }

        // Recorded right before saving, so the save carries values up to this moment rather than
        // those from the last 30-second check.
        Record();
        Log.Msg($"Customers: saving {Saved.Count} opioid preferences ({Leaning()}).");
    }

    private static string Leaning()
    {
        var liked = 0;
        var disliked = 0;
        foreach (var value in Saved.Values)
        {
            // Values within 0.005 of zero count as neutral, so a restored 0 is neither liked nor
            // disliked.
            if (value > 0.005f) liked++;
            else if (value < -0.005f) disliked++;
        }

        return $"{liked} like our drugs, {disliked} dislike them";
    }

    // ---- game-facing ----

    private struct Result
    {
        public int Added, Restored;
    }

    private static Result EnsureAllCustomers(bool restore)
    {
        var result = new Result();
        try
        {
            var type = OurType;
            EnsureCustomers(Customer.UnlockedCustomers, type, restore, ref result);
            EnsureCustomers(Customer.LockedCustomers, type, restore, ref result);
        }
        catch (Exception ex)
        {
            // One warning for the whole session; a failure on every 30-second check would
            // otherwise fill the log.
            WarnOnce($"Couldn't check customers' drug preferences, so a deal with our drugs may still fail: {ex.Message}");
        }

        return result;
    }

    private static void EnsureCustomers(Il2CppSystem.Collections.Generic.List<Customer> customers,
        EDrugType type, bool restore, ref Result result)
    {
        if (customers == null)
        {
            return;
        }

        var keepsOwnCopy = KeepsOwnCopy;
        for (var i = 0; i < customers.Count; i++)
        {
            var customer = customers[i];
            if (customer == null)
            {
                continue;
            }

            var saved = keepsOwnCopy ? SavedValue(customer) : null;
            // A missing entry is created at the saved value, or neutral when nothing was saved, so
            // a deal with our drug has an entry to match.
            var affinity = Ensure(customer.currentAffinityData, type, saved ?? 0f, out var added);
            if (added)
            {
                result.Added++;
            }

            // On restore the saved value replaces whatever the game loaded, even for an existing
            // entry; with nothing saved it is reset to neutral.
            if (affinity != null && keepsOwnCopy && restore)
            {
                affinity.Affinity = saved ?? 0f;
            }

            // Counts as restored only when a saved value was actually applied: on load, or when
            // the entry had to be created from it.
            if (affinity != null && saved != null && (restore || added))
            {
                result.Restored++;
            }

            OpioidPreference.SyncAffinity(customer);

            // Default data gets a neutral entry too, so a customer generated from it also
            // carries our drug.
            var defaults = customer.customerData;
            if (defaults != null)
            {
                Ensure(defaults.DefaultAffinityData, type, 0f, out added);
                if (added)
                {
                    result.Added++;
                }
            }
        }
    }

    /// Their remembered preference for our drug, if one has been recorded.
    private static float? SavedValue(Customer customer)
    {
        var id = customer.NPC?.ID;
        // NaN and infinity are ignored and the rest clamped to -1..1, so a corrupted save value
        // can't reach the game's affinity.
        return id != null && Saved.TryGetValue(id, out var value) && !float.IsNaN(value)
            && !float.IsInfinity(value)
            ? Mathf.Clamp(value, -1f, 1f)
            : null;
    }

    /// Reads the current affinities for our drug and remembers them by NPC ID. Returns how many
    /// were read.
    private static int Record()
    {
        if (!KeepsOwnCopy)
        {
            // Riding on Cocaine's preferences, there is no copy of our own to keep here.
            return 0;
        }

        var count = 0;
        try
        {
            var type = OurType;
            count += Record(Customer.UnlockedCustomers, type);
            count += Record(Customer.LockedCustomers, type);
        }
        catch (Exception ex)
        {
            WarnOnce($"Couldn't read customers' opioid preferences, so the next save may keep older ones: {ex.Message}");
        }

        return count;
    }

    private static int Record(Il2CppSystem.Collections.Generic.List<Customer> customers, EDrugType type)
    {
        if (customers == null)
        {
            return 0;
        }

        var count = 0;
        for (var i = 0; i < customers.Count; i++)
        {
            var customer = customers[i];
            // A customer without an NPC ID can't be keyed, so it is left out of the save rather
            // than stored under a null key.
            if (customer?.NPC?.ID is not { } id)
            {
                continue;
            }

            var found = Find(customer.currentAffinityData, type);
            if (found == null || float.IsNaN(found.Affinity) || float.IsInfinity(found.Affinity))
            {
                continue;
            }

            // Overwrites per ID, so a customer listed in both lists is stored once with the last
            // value read.
            Saved[id] = Mathf.Clamp(found.Affinity, -1f, 1f);
            count++;
        }

        return count;
    }

    private static ProductTypeAffinity? Find(CustomerAffinityData? data, EDrugType type)
    {
        var list = data?.ProductAffinities;
        if (list == null)
        {
            return null;
        }

        for (var i = 0; i < list.Count; i++)
        {
            var entry = list[i];
            if (entry != null && entry.DrugType == type)
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the existing entry untouched if one exists; value applies only to a newly created
    /// entry, and added reports which case happened.
    /// </summary>
    private static ProductTypeAffinity? Ensure(CustomerAffinityData? data, EDrugType type,
        float value, out bool added)
    {
        added = false;
        if (data == null)
        {
            return null;
        }

        if (Find(data, type) is { } found)
        {
            return found;
        }

        var list = data.ProductAffinities;
        if (list == null)
        {
            // A null list is replaced with a new one attached to the data, so the added entry
            // actually lands in the customer's affinities.
            list = new Il2CppSystem.Collections.Generic.List<ProductTypeAffinity>();
            data.ProductAffinities = list;
        }

        var created = new ProductTypeAffinity { DrugType = type, Affinity = value };
        list.Add(created);
        added = true;
        return created;
    }

    private static void WarnOnce(string message)
    {
        if (warned)
        {
            return;
        }

        warned = true;
        Log.Warning(message);
    }

    /// <summary>
    /// Stands in for the save's dictionary while no save instance exists, so reads and writes still
    /// work before one is loaded.
    /// </summary>
    private static readonly Dictionary<string, float> fallback = new();
}
