/*
 * Harmony hooks that turn some chemistry stations into the mod's machines, plus a generator for
 * their looping processing sounds. When a station's grid item is set up, the machine look is
 * attached if `Machines.TryGetType` recognises it. The station interface patches refilter the
 * recipe list on open, sort and every UI update, and show errors there. The Begin prefix handles a
 * machine's start itself and refuses recipes that are not allowed. Prefixes on both cook-operation
 * setters resolve the operation's recipe, and finalizing a mod product on the server makes it
 * discoverable. `MachineSoundSamples` builds eight-second loops at 22050 samples per second from
 * sines, filtered noise and decaying pulses.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI.Stations;
using OpioidMod.Ui;
using UnityEngine;

namespace OpioidMod.Machines;

/// <summary>Gives a station our look once it is set up on the grid.</summary>
[HarmonyPatch(typeof(ChemistryStation), nameof(ChemistryStation.InitializeGridItem))]
internal static class Patch_MachineInit
{
    /// <summary>
    /// Runs after the original setup. A station that `TryGetType` doesn't recognise keeps its
    /// standard look, and any exception is only logged as a warning.
    /// </summary>
    private static void Postfix(ChemistryStation __instance)
    {
        try
        {
            if (Machines.TryGetType(__instance, out var type))
                Machines.Attach(__instance, type);
        }
        catch (Exception e)
        {
            Log.Warning("Couldn't set up a machine model: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(ChemistryStationInterface), nameof(ChemistryStationInterface.Open))]
internal static class Patch_MachineOpen
{
    [HarmonyPriority(Priority.High)]
    private static void Postfix(ChemistryStationInterface __instance)
    {
        // Each step runs in its own `Run`, so an exception in filtering can't skip the scroll or
        // the title.
        Run(() => Machines.FilterRecipes(__instance));
        Run(() =>
        {
            var station = __instance.ChemistryStation;
            // The second argument tells the scroll whether this is a machine; a null station
            // counts as not one.
            MachineRecipeScroll.Opened(__instance,
                station != null && Machines.TryGetType(station, out _));
        });
        Run(() => StationTitle.Apply(__instance));
    }

    /// <summary>
    /// Swallows and logs any exception; the sort and update patches reuse it too.
    /// </summary>
    internal static void Run(Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            Log.Warning("Machine recipe filter: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(ChemistryStationInterface), nameof(ChemistryStationInterface.SortRecipes))]
internal static class Patch_MachineSort
{
    [HarmonyPriority(Priority.High)]
    private static void Postfix(ChemistryStationInterface __instance)
    {
        // Filters again after the game has sorted its recipe list.
        Patch_MachineOpen.Run(() => Machines.FilterRecipes(__instance));
    }
}

[HarmonyPatch(typeof(ChemistryStationInterface), nameof(ChemistryStationInterface.UpdateUI))]
internal static class Patch_MachineUpdateUI
{
    [HarmonyPriority(Priority.High)]
    private static void Postfix(ChemistryStationInterface __instance)
    {
        Patch_MachineOpen.Run(() =>
        {
            // Filtering runs on every UI update. A machine also advances its recipe scroll and
            // shows whatever `Blocker` reports, while a standard station shows an error only when
            // its selection isn't allowed.
            Machines.FilterRecipes(__instance);

            var station = __instance.ChemistryStation;
            if (station != null && Machines.TryGetType(station, out var type))
            {
                MachineRecipeScroll.Tick(__instance);
                var blocker = Machines.Blocker(__instance, station, type);
                if (blocker != null) Machines.ShowError(__instance, blocker);
            }
            else if (!Machines.SelectedAllowed(__instance))
            {
                Machines.ShowError(__instance, "That needs one of Doc's machines.");
            }
        });
    }
}

[HarmonyPatch(typeof(ChemistryStationInterface), nameof(ChemistryStationInterface.BeginTask))]
internal static class Patch_MachineBegin
{
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(ChemistryStationInterface __instance)
    {
        try
        {
            var station = __instance.ChemistryStation;
            bool isMachine = station != null &&
                               Machines.TryGetType(station, out _);
            // The selection is read before `FixSelection` so the log can tell whether it was
            // switched.
            string before = SelectedId(__instance);
            Machines.FixSelection(__instance);
            if (isMachine)
            {
                string after = SelectedId(__instance);
                Log.Msg($"{station.ItemInstance?.Definition?.Name}: Begin pressed" +
                        (before == after
                            ? $" (recipe {after})."
                            : $"; switched the selection from {before} (another machine's) to {after}."));
            }

            if (!Machines.SelectedAllowed(__instance))
            {
                if (isMachine) Log.Msg("Begin refused: the selected recipe belongs to another machine.");
                return false;
            }

            // A null station, or one that isn't a machine, lets the game's own Begin run.
            if (station == null || !Machines.TryGetType(station, out var type)) return true;

            Machines.Begin(__instance, station, type);
            return false;
        }
        catch (Exception e)
        {
            Log.Error($"Couldn't start the machine: {e}");
            return false;
        }
    }

    private static string SelectedId(ChemistryStationInterface ui)
    {
        // "none" when any link in the chain is null, "unknown" when reading it throws.
        try { return ui.selectedRecipe?.Recipe?.RecipeID ?? "none"; }
        catch { return "unknown"; }
    }
}

/// <summary>Resolves the operation's recipe as the operation is set.</summary>
[HarmonyPatch(typeof(ChemistryStation), nameof(ChemistryStation.SetCookOperation))]
internal static class Patch_MachineCookOperationRecipe
{
    /// <summary>
    /// `Priority.First` resolves the recipe before other prefixes and the original setter see the
    /// operation.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(ChemistryCookOperation operation)
    {
        Machines.ResolveRecipe(operation);
    }
}

/// <summary>Standard interface Begin goes through a network-generated operation setter.</summary>
[HarmonyPatch(typeof(ChemistryStation), "RpcLogic___SetCookOperation_1024887225")]
internal static class Patch_MachineCookOperationRecipeNetwork
{
    /// <summary>
    /// The generated network method is named by string and gets the same resolution, because the
    /// standard interface's Begin goes through it.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(ChemistryCookOperation operation)
    {
        Machines.ResolveRecipe(operation);
    }
}

/// <summary>Makes our products discoverable in the phone.</summary>
[HarmonyPatch(typeof(ChemistryStation), nameof(ChemistryStation.FinalizeOperation))]
internal static class Patch_MachineFinalize
{
    /// <summary>
    /// The product ID is read before the original runs and passed to the postfix through `__state`;
    /// any failure leaves it null.
    /// </summary>
    private static void Prefix(ChemistryStation __instance, out string __state)
    {
        __state = null;
        try { __state = __instance?.CurrentCookOperation?.Recipe?.Product?.Item?.ID; }
        catch { }
    }

    private static void Postfix(string __state)
    {
        // Only IDs beginning with "opioidmod:", in any case, go on.
        if (__state == null ||
            !__state.StartsWith("opioidmod:", StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            // Only the server calls `Discover`.
            if (Il2CppFishNet.InstanceFinder.IsServer) Content.Discover(__state);
        }
        catch (Exception e)
        {
            Log.Warning("Couldn't add " + __state + " to the phone: " + e.Message);
        }
    }
}

/// <summary>Eight-second processing loops, generated as samples.</summary>
internal static class MachineSoundSamples
{
    public const int Rate = 22050;

    /// <summary>The second and third tablet presses use the first one's sound.</summary>
    public static string Profile(string id) =>
        id == "opioidmod_tabletpress2" || id == "opioidmod_tabletpress3"
            ? "opioidmod_tabletpress1"
            : id;

    /// <summary>
    /// n = 8 × 22050 = 176400 samples, plus xf = 441 (1/50 s) for the crossfade. The fixed seed
    /// 1739 gives the same samples on every call.
    /// </summary>
    public static float[] Generate(string id)
    {
        id = Profile(id);
        const int n = 8 * Rate;
        const int xf = Rate / 50;
        var s = new float[n + xf];
        var rng = new System.Random(1739);
        double n1 = 0, n2 = 0;
        // Starting at −Rate gives one second of warm-up, so the noise filters have settled before
        // the first stored sample; negative indices are never written.
        for (int i = -Rate; i < s.Length; i++)
        {
            double t = (double)i / Rate;
            double white = rng.NextDouble() * 2 - 1;
            // Two one-pole low-pass filters: `n1` follows white noise at 0.12 per sample, and `n2`
            // follows `n1` at 0.035, giving a deeper rumble.
            n1 += 0.12 * (white - n1);
            n2 += 0.035 * (n1 - n2);
            // Any id left after `Profile` that isn't listed here throws `ArgumentException`.
            double v = id switch
            {
                "opioidmod_botanicalprocessor" =>
                    0.15 * Tone(72, t) + 0.07 * Tone(144, t) + 0.65 * n1 * (0.6 + 0.4 * Tone(2, t)),
                "opioidmod_finishingstation" =>
                    0.1 * Tone(120, t) + 0.035 * Tone(240, t) + 0.85 * n1 * (0.86 + 0.14 * Tone(8, t)),
                "opioidmod_industrialrefinery" =>
                    0.21 * Tone(48, t) + 0.1 * Tone(96, t) + 0.65 * n2 + 0.36 * n1 * Pulse(t, 2, 9)
                    + 0.22 * white * Pulse(t, 0.5, 15),
                "opioidmod_pharmamixer" =>
                    0.16 * Tone(84, t) * (0.75 + 0.25 * Tone(1.5, t)) + 0.1 * Tone(168, t)
                    + 0.55 * n1 * (0.65 + 0.35 * Tone(3, t)),
                "opioidmod_tabletpress1" =>
                    0.11 * Tone(90, t) + 0.05 * Tone(180, t)
                    + Pulse(t, 4, 45) * (0.55 * white + 0.28 * Tone(700, t))
                    + Pulse(t + 0.085, 4, 70) * 0.28 * n1,
                "opioidmod_combinationmachine" =>
                    0.11 * Tone(156, t) + 0.06 * Tone(312, t) + 0.5 * n1 * (0.5 + 0.5 * Tone(2.5, t))
                    + 0.25 * white * Pulse(t, 1, 30),
                "opioidmod_industriallab" =>
                    0.14 * Tone(60, t) + 0.07 * Tone(360, t) + 0.55 * n1
                    + 0.4 * n2 * (0.5 + 0.5 * Tone(0.5, t)) + 0.15 * white * Pulse(t, 0.25, 12),
                _ => throw new ArgumentException("Unknown machine audio profile: " + id)
            };
            if (i >= 0) s[i] = (float)v;
        }
        // Blends the extra tail into the start so the loop wraps seamlessly. At i = 0 (q = 0) the
        // sample equals s[n], continuing from the loop's end; at i = 220, q ≈ 0.5 mixes both
        // halves. The resize then drops the tail.
        for (int i = 0; i < xf; i++)
        {
            float q = (float)i / xf;
            s[i] = s[n + i] * (1 - q) + s[i] * q;
        }

        Array.Resize(ref s, n);
        return s;
    }

    /// <summary>
    /// A unit sine at `hz` Hertz, evaluated at time `t` seconds.
    /// </summary>
    private static double Tone(double hz, double t) => Math.Sin(2 * Math.PI * hz * t);

    private static double Pulse(double t, double hz, double decay)
    {
        // `x` is the phase within each 1/hz period, from 0 up to 1. The attack term reaches about
        // 0.998 by x = 0.01, and `decay` sets the fall. For example, with hz = 4 and decay = 45
        // there are four hits a second, and at x = 0.01 the value is about 0.998 × e^−0.45 ≈ 0.64.
        double x = t * hz - Math.Floor(t * hz);
        return (1 - Math.Exp(-x * 600)) * Math.Exp(-x * decay);
    }

}
