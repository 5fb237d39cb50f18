/*
 * Picks a layout name for a machine type, reads the embedded resource named by prefix plus that
 * name plus ".json", and parses it. Every result is cached by name, including a null from a
 * missing or malformed file, so each bad layout logs one warning and is not retried.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using UnityEngine;

namespace OpioidMod.Machines.Loading;

/// <summary>Loads and caches the embedded per-model layout JSON.</summary>
internal static class Layouts
{
    private const string Prefix = "OpioidMod.loading.";

    private static readonly Dictionary<string, Layout?> cache = new();

    private static string? ModelFor(MachineType type)
    {
        // Matches by reference, so only these exact instances map to a layout.
        if (ReferenceEquals(type, Machines.BotanicalProcessor))
        {
            return "botanical_processor";
        }
        if (ReferenceEquals(type, Machines.FinishingStation))
        {
            return "finishing_station";
        }
        if (ReferenceEquals(type, Machines.IndustrialRefinery))
        {
            return "industrial_refinery";
        }
        if (ReferenceEquals(type, Machines.PharmaMixer))
        {
            return "pharma_mixer";
        }
        // All three tablet press tiers share one layout.
        if (ReferenceEquals(type, Machines.TabletPress1) || ReferenceEquals(type, Machines.TabletPress2) || ReferenceEquals(type, Machines.TabletPress3))
        {
            return "tablet_press";
        }
        if (ReferenceEquals(type, Machines.CombinationMachine))
        {
            return "combination_machine";
        }
        if (ReferenceEquals(type, Machines.IndustrialLab))
        {
            return "industrial_lab";
        }
        return null;
    }

    /// <summary>The parsed layout for this machine, or null when it has none.</summary>
    public static Layout? For(MachineType type)
    {
        string? model = ModelFor(type);
        if (model == null)
        {
            return null;
        }
        // A cached null is returned too, so a failed load is not attempted again.
        if (cache.TryGetValue(model, out Layout? found))
        {
            return found;
        }
        Layout? layout = null;
        try
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Prefix + model + ".json")
                ?? throw new FileNotFoundException("not embedded");
            using StreamReader reader = new(stream);
            layout = Layout.Parse(reader.ReadToEnd());
        }
        catch (Exception e)
        {
            // This also catches parse errors thrown by Layout.Parse.
            Log.Warning($"Loading layout {model} failed to load ({e.Message}); that machine starts without the hands-on step.");
        }
        cache[model] = layout;
        return layout;
    }
}
