using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppFishNet;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.UI.Management;
using Operator = OpioidMod.Machines.Operator;

namespace OpioidMod.Machines;

/// <summary>
/// Who runs a machine: chemists, botanists or handlers. Each machine's clipboard is named after the
/// machine, offers only its own recipes and takes only its operator's kind of employee; the management
/// clipboards' checks follow that choice, and chemists leave alone the machines they don't run.
/// </summary>
internal static partial class Operators
{
    /// <summary>The lowercase job line a machine's message and action use ("A botanist is supposed to…").</summary>
    internal static string Job(Operator op) =>
        op == Operator.Botanist ? "botanist" : op == Operator.Handler ? "handler" : "chemist";

    internal static string JobPlural(Operator op) =>
        op == Operator.Botanist ? "Botanists" : op == Operator.Handler ? "Handlers" : "Chemists";

    /// <summary>Whether this instance is the server (the host in multiplayer); false when that can't be asked.</summary>
    internal static bool IsServer()
    {
        // Asking InstanceFinder can throw when no network manager exists; that case counts as not
        // being the server.
        try
        {
            return InstanceFinder.IsServer;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sets up one machine's clipboard: "Chemistry Station" is what the game calls every such station, so
    /// the clipboard's name is replaced by the machine's own; its recipe list is limited to its own recipes,
    /// and its assigned-employee field takes only the employee type that operates it.
    /// </summary>
    internal static void SetUp(ChemistryStation station, MachineType type)
    {
        var cfg = station.stationConfiguration;
        if (cfg == null) return;

        try
        {
            var name = ((EntityConfiguration)cfg).Name;
            // Only a blank name or the game's default is replaced, so a name the player typed is
            // kept.
            if (name != null && IsGameName(name.Value))
            {
                // The default value is set too, so a reset of the field yields the machine's name
                // rather than "Chemistry Station".
                name._defaultValue = type.Name;
                name.SetValue(type.Name, false);
                if (setUpLogged.Add("name:" + type.Id))
                    Log.Msg(type.Name + ": the management clipboard calls it by its own name now, not \"Chemistry Station\".");
            }
        }
        catch (System.Exception e)
        {
            Once("name", "Couldn't rename a machine on the clipboard: " + e.Message);
        }

        try
        {
            FixRecipeOptions(cfg, type);
        }
        catch (System.Exception e)
        {
            Once("options", "Couldn't limit a machine's clipboard recipes: " + e.Message);
        }

        try
        {
            var assigned = cfg.AssignedChemist;
            if (assigned != null)
            {
                var wanted = OperatorClass(type.Operator);
                // Types are compared by full name rather than reference, so the requirement is
                // only reassigned when it actually differs.
                if (assigned.TypeRequirement == null || assigned.TypeRequirement.FullName != wanted.FullName)
                    assigned.TypeRequirement = wanted;
            }
        }
        catch (System.Exception e)
        {
            Once("assigned-type", "Couldn't set which employee a machine takes: " + e.Message);
        }
    }

    private static bool IsGameName(string value) =>
        string.IsNullOrWhiteSpace(value) || value.Trim().Equals("Chemistry Station", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Handlers are the game's Packager class; any operator besides Botanist and Handler falls back
    /// to Chemist.
    /// </summary>
    private static Il2CppSystem.Type OperatorClass(Operator op) =>
        op == Operator.Botanist ? Il2CppType.Of<Botanist>() : op == Operator.Handler ? Il2CppType.Of<Packager>() : Il2CppType.Of<Chemist>();

    /// <summary>
    /// The clipboard's recipe picker shows one list shared by every station of that kind. A machine's
    /// clipboard gets a copy holding only its own recipes, sorted by ID, and a selected recipe the machine
    /// may not run is cleared.
    /// </summary>
    private static void FixRecipeOptions(ChemistryStationConfiguration cfg, MachineType type)
    {
        var field = cfg.Recipe;
        if (field == null) return;
        Il2CppSystem.Collections.Generic.List<StationRecipe> current;
        try
        {
            current = field.Options;
        }
        catch
        {
            current = null;
        }

        var pointer = field.Pointer;
        // Options is only replaced when it is not already the list this method stored for this
        // field (matched by native pointer), so the copy is built once per field and rebuilt only
        // if something else swaps the list back.
        if (current != null && ownOptions.TryGetValue(pointer, out var stored) && stored == current.Pointer) return;

        var ids = new List<string>(type.RecipeIds);
        // Ordinal sort keeps the picker order stable regardless of the order RecipeIds come in.
        ids.Sort(StringComparer.Ordinal);
        var own = new Il2CppSystem.Collections.Generic.List<StationRecipe>();
        foreach (var id in ids)
        {
            var recipe = Machines.Recipe(id);
            if (recipe != null)
                own.Add(recipe);
        }

        // When none of the machine's recipe IDs resolve, the field keeps the shared list rather
        // than being left with no options.
        if (own.Count == 0) return;
        // Read before Options is swapped so the old selection can still be checked against the
        // machine's own recipes.
        var previous = field.SelectedRecipe;
        // The shared list is never edited; the field gets its own list, so other stations of the
        // same kind keep the full recipe set.
        field.Options = own;
        ownOptions[pointer] = own.Pointer;

        try
        {
            // Failures while clearing the selection are swallowed; the new options stay in place
            // either way.
            if (previous != null && !Machines.Allowed(cfg.Station, previous))
                field.SetRecipe(null, false);
        }
        catch
        {
        }

        if (setUpLogged.Add("options:" + type.Id))
            Log.Msg(
                $"{type.Name}: its clipboard offers only its own {own.Count} recipe(s).");
    }

    /// <summary>The machines inside <paramref name="selected"/> that belong to <paramref name="op"/>'s job.</summary>
    internal static List<(ChemistryStation station, MachineType type)> Assigned(
        Il2CppSystem.Collections.Generic.List<BuildableItem> selected, Operator op)
    {
        var list = new List<(ChemistryStation, MachineType)>();
        if (selected == null) return list;
        for (var i = 0; i < selected.Count; i++)
        {
            var station = selected[i]?.TryCast<ChemistryStation>();
            if (station != null && Machines.TryGetType(station, out var type) && type.Operator == op)
                list.Add((station, type));
        }

        return list;
    }

    /// <summary>The assignment list a botanist's or handler's card has (the chemist's is AssignedStations).</summary>
    internal static Il2CppSystem.Collections.Generic.List<BuildableItem> SelectedOf(Employee employee)
    {
        var botanist = employee.TryCast<Botanist>();
        if (botanist != null) return botanist.configuration?.Assigns?.SelectedObjects;
        var packager = employee.TryCast<Packager>();
        return packager?.configuration?.Stations?.SelectedObjects;
    }

    /// <summary>
    /// Strips our machines out of an assignment list before it reaches the game.
    /// </summary>
    internal static Il2CppSystem.Collections.Generic.List<BuildableItem> WithoutMachines(
        Il2CppSystem.Collections.Generic.List<BuildableItem> objects)
    {
        var hit = false;
        // A first pass looks for any of our machines so the list is passed through unchanged in
        // the common case with none.
        for (var i = 0; i < objects.Count && !hit; i++)
            hit = IsOurs(objects[i]);
        if (!hit) return objects;

        // A new list is built rather than removing from objects, leaving the caller's list as it
        // was.
        var kept = new Il2CppSystem.Collections.Generic.List<BuildableItem>();
        for (var i = 0; i < objects.Count; i++)
            if (!IsOurs(objects[i])) kept.Add(objects[i]);
        return kept;
    }

    private static bool IsOurs(BuildableItem item)
    {
        var station = item?.TryCast<ChemistryStation>();
        return station != null && Machines.TryGetType(station, out _);
    }

    // ---- Tick-time enforcement ---------------------------------------------------------------

    /// <summary>
    /// Whether a chemist may start work at this station: any other station only on a recipe it allows;
    /// one of our machines only when chemists run it and its selected recipe is allowed and not blocked.
    /// </summary>
    internal static bool ChemistMayStart(ChemistryStation station)
    {
        var recipe = station.stationConfiguration?.Recipe?.SelectedRecipe;
        // Stations that are not our machines still go through the recipe check, so a chemist at an
        // ordinary station cannot start a recipe it may not run.
        if (!Machines.TryGetType(station, out var type))
            return recipe == null || Machines.Allowed(station, recipe);
        // Machines run by botanists or handlers are never started by chemists, whatever recipe is
        // selected.
        if (type.Operator != Operator.Chemist) return false;
        // With no recipe selected there is nothing to block, so the chemist is not held back here.
        if (recipe == null) return true;
        if (!Machines.Allowed(station, recipe)) return false;
        // Prepare is called before Blocker, which is consulted only after the recipe passes
        // Allowed.
        ProductInputs.Prepare();
        return Machines.Blocker(station, type, recipe) == null;
    }

    /// <summary>Whether a chemist may empty this station's output (our machines' products are theirs to carry off).</summary>
    internal static bool ChemistMayEmpty(ChemistryStation station) =>
        !Machines.TryGetType(station, out var type) || type.Operator == Operator.Chemist;

    /// <summary>Removes what fails <paramref name="keep"/> from a ready-station list, telling the player once.</summary>
    internal static void Filter(Il2CppSystem.Collections.Generic.List<ChemistryStation> list, Func<ChemistryStation, bool> keep, string what)
    {
        if (list == null) return;
        // Runs backwards so RemoveAt does not shift entries still to be visited.
        for (var i = list.Count - 1; i >= 0; i--)
        {
            var station = list[i];
            // Null entries are left in the list, not removed.
            if (station == null || keep(station)) continue;
            list.RemoveAt(i);
            if (Machines.TryGetType(station, out var type))
                Once($"chemist-{what}:{station.Pointer}",
                    $"Chemists: left the {type.Name} alone ({what}; {(type.Operator != Operator.Chemist ? $"{JobPlural(type.Operator).ToLowerInvariant()} run it" : "it can't start the selected recipe yet")}).", false);
        }
    }

    /// <summary>
    /// Keyed by the recipe field's native pointer, valued by the pointer of the list this class
    /// gave it.
    /// </summary>
    private static readonly Dictionary<nint, nint> ownOptions = [];

    /// <summary>
    /// Holds "name:" and "options:" keys per machine type ID so each setup message is logged once
    /// per type, not once per station.
    /// </summary>
    private static readonly HashSet<string> setUpLogged = [];

    /// <summary>Chemists' configurations waiting to be checked on the next tick.</summary>
    private static readonly List<ChemistConfiguration> chemistChecks = [];

    /// <summary>Queues a chemist's configuration for the next tick's check (on the host only).</summary>
    internal static void QueueChemistCheck(ChemistConfiguration cfg)
    {
        // On clients nothing is queued; a configuration already waiting, matched by native
        // pointer, is not added again.
        if (IsServer() && !chemistChecks.Exists(c => c.Pointer == cfg.Pointer))
            chemistChecks.Add(cfg);
    }

    /// <summary>Takes the machines that chemists don't run off every queued chemist's station list.</summary>
    internal static void Tick()
    {
        if (chemistChecks.Count == 0) return;
        // The queue is copied and cleared first, so configurations queued while this runs wait for
        // the next tick instead of changing the list being iterated.
        var list = new List<ChemistConfiguration>(chemistChecks);
        chemistChecks.Clear();
        foreach (var cfg in list)
        {
            try
            {
                var field = cfg.Stations;
                var selected = field?.SelectedObjects;
                if (field == null || selected == null) continue;
                // Matches are collected first and removed afterwards, since RemoveItem changes
                // SelectedObjects while it is being walked.
                var ours = new List<BuildableItem>();
                for (var s = 0; s < selected.Count; s++)
                {
                    var station = selected[s]?.TryCast<ChemistryStation>();
                    if (station != null && Machines.TryGetType(station, out var t) && t.Operator != Operator.Chemist)
                        ours.Add(selected[s]);
                }

                foreach (var item in ours)
                {
                    string name;
                    var station = item.TryCast<ChemistryStation>();
                    name = station != null && Machines.TryGetType(station, out var mt) ? mt.Name : "machine";
                    field.RemoveItem(item);
                    var worker = cfg.chemist != null ? cfg.chemist.FullName : "A chemist";
                    // Any name other than the botanical processor's is reported as run by
                    // handlers.
                    Log.Msg($"{worker}: took the {name} off their stations; {(name == Machines.BotanicalProcessor.Name ? "botanists" : "handlers")} run it now.");
                }
            }
            catch (System.Exception e)
            {
                // One shared key, so only the first failure of any chemist check is warned about.
                Once("chemist-check", "Couldn't take a machine off a chemist's list: " + e.Message);
            }
        }
    }

    /// <summary>
    /// The station's access point nearest to <paramref name="from"/>, or its own position when it has none.
    /// </summary>
    internal static Vector3 AccessPoint(ChemistryStation station, Vector3 from)
    {
        try
        {
            var points = station.AccessPoints;
            if (points != null && points.Length > 0)
            {
                var best = station.transform.position;
                // MaxValue marks "nothing found yet"; if every access point is null it stays there
                // and the station's position is used.
                var bestDistance = float.MaxValue;
                for (var i = 0; i < points.Length; i++)
                {
                    if (points[i] == null) continue;

                    // Squared distance is enough to compare and skips the square root.
                    var distance = (points[i].position - from).sqrMagnitude;
                    if (distance >= bestDistance) continue;

                    bestDistance = distance;
                    best = points[i].position;
                }

                if (bestDistance < float.MaxValue) return best;
            }
        }
        catch
        {
            // Fall back to the station's own position.
        }

        return station.transform.position;
    }

    internal static void Once(string key, string message, bool warn = true)
    {
        if (!once.Add(key)) return;
        if (warn)
            Log.Warning(message);
        else
            Log.Msg(message);
    }

    /// <summary>
    /// Keys seen by Once; a key that has been used silences every later message under it.
    /// </summary>
    private static readonly HashSet<string> once = [];

    // ---- Clipboard decisions -----------------------------------------------------------------

    /// <summary>
    /// Why an employee of <paramref name="op"/>'s job may not take this station, or null when they may.
    /// Chemists keep every stock station; botanists and handlers take none. One of our machines goes
    /// only to its own operator's job, and, when <paramref name="self"/> is given, only while no one
    /// else has it.
    /// </summary>
    internal static string Refusal(ChemistryStation station, Operator op, Il2CppScheduleOne.NPCs.NPC self)
    {
        if (!Machines.TryGetType(station, out var type))
            return op == Operator.Chemist ? null : $"{JobPlural(op)} don't run chemistry stations.";

        if (type.Operator != op)
            return $"A {Job(type.Operator)} is supposed to run the {type.Name}.";

        // Without an employee to judge for (the chemist's check, where the game has already looked
        // at the assignment), the job alone decides.
        if (self == null) return null;
        var assigned = station.stationConfiguration?.AssignedChemist?.SelectedNPC;
        if (assigned != null && assigned.Pointer != self.Pointer)
            return "Already assigned to " + assigned.FullName;
        return null;
    }

    /// <summary>
    /// A botanist's or handler's station list accepts only the kinds of object in its type
    /// requirements, and chemistry stations aren't among them; this adds them, so the machines can be
    /// picked. Which station each employee may really take is then up to <see cref="Refusal"/>.
    /// </summary>
    internal static void AllowMachines(ObjectListField field)
    {
        var parent = field?.ParentConfig;
        if (parent == null) return;

        // Only the botanist's assignments and the handler's stations; any other list is left as it is.
        var botanist = parent.TryCast<BotanistConfiguration>();
        var packager = parent.TryCast<PackagerConfiguration>();
        var list = botanist != null ? botanist.Assigns : packager?.Stations;
        if (list == null || list.Pointer != field.Pointer) return;

        var types = field.TypeRequirements;
        if (types == null) return;
        var wanted = Il2CppType.Of<ChemistryStation>();
        // Types are compared by full name, so the station type is added only once.
        for (var i = 0; i < types.Count; i++)
            if (types[i] != null && types[i].FullName == wanted.FullName) return;
        types.Add(wanted);
    }

    /// <summary>
    /// Marks the machines of <paramref name="op"/>'s job in <paramref name="selected"/> as run by
    /// <paramref name="npc"/>, and lets go of the machines they had that are no longer in it, so
    /// <see cref="Refusal"/> tells the others who has which.
    /// </summary>
    internal static void Claim(Il2CppSystem.Collections.Generic.List<BuildableItem> selected,
        Il2CppScheduleOne.NPCs.NPC npc, Operator op)
    {
        if (npc == null) return;
        var mine = Assigned(selected, op);

        foreach (var (station, type) in mine)
        {
            var field = station.stationConfiguration?.AssignedChemist;
            if (field == null) continue;
            var current = field.SelectedNPC;
            if (current != null && current.Pointer == npc.Pointer) continue;
            // Not networked: every player's game runs this same change of the list.
            field.SetNPC(npc, false);
            Log.Msg($"{npc.FullName}: runs the {type.Name} now.");
        }

        foreach (var view in Machines.Placed)
        {
            var station = view.Station;
            if (station == null || view.Type.Operator != op) continue;
            var field = station.stationConfiguration?.AssignedChemist;
            var current = field?.SelectedNPC;
            if (current == null || current.Pointer != npc.Pointer) continue;
            if (mine.Exists(m => m.station.Pointer == station.Pointer)) continue;
            field.SetNPC(null, false);
            Log.Msg($"{npc.FullName}: no longer runs the {view.Type.Name}.");
        }
    }
}

// ---- Clipboard checks --------------------------------------------------------------------------

/// <summary>A chemist's clipboard: a station the game accepts may still be refused for chemists.</summary>
[HarmonyPatch(typeof(ChemistConfiguration), "IsStationValid")]
static class Patch_ChemistStationValid
{
    static void Postfix(BuildableItem obj, ref string reason, ref bool __result)
    {
        // Only stations the game already accepted are looked at; a refusal by the game is never
        // overturned.
        if (!__result) return;

        try
        {
            var station = obj?.TryCast<ChemistryStation>();
            var refusal = station != null ? Operators.Refusal(station, Operator.Chemist, null) : null;
            if (refusal != null)
            {
                __result = false;
                reason = refusal;
            }
        }
        catch (System.Exception e)
        {
            Operators.Once("valid-chemist", "Clipboard check for chemists failed: " + e.Message);
        }
    }
}

/// <summary>The same decision for a botanist's clipboard, judged for that botanist.</summary>
[HarmonyPatch(typeof(BotanistConfiguration), "IsStationValid")]
static class Patch_BotanistStationValid
{
    /// <summary>
    /// Returning false skips the game's own check, so on a chemistry station this judgement
    /// replaces it entirely.
    /// </summary>
    static bool Prefix(BotanistConfiguration __instance, BuildableItem obj, ref string reason, ref bool __result) =>
        Judge(obj, Operator.Botanist, __instance._botanist, ref reason, ref __result);

    /// <summary>True when the base game should still be asked (nothing determinate to say here).</summary>
    internal static bool Judge(BuildableItem obj, Operator op, Il2CppScheduleOne.NPCs.NPC self,
        ref string reason, ref bool result)
    {
        try
        {
            var station = obj?.TryCast<ChemistryStation>();
            // Anything that is not a chemistry station is left to the game.
            if (station == null) return true;
            var refusal = Operators.Refusal(station, op, self);
            result = refusal == null;
            // An accepted station gets an empty reason rather than null.
            reason = refusal ?? string.Empty;
            return false;
        }
        catch (System.Exception e)
        {
            Operators.Once("valid-" + op, "Clipboard check for " + Operators.JobPlural(op).ToLowerInvariant() + " failed: " + e.Message);
            // On an error the game's own check runs as if this patch were absent.
            return true;
        }
    }
}

/// <summary>The same decision for a handler's clipboard.</summary>
[HarmonyPatch(typeof(PackagerConfiguration), "IsStationValid")]
static class Patch_PackagerStationValid
{
    static bool Prefix(PackagerConfiguration __instance, BuildableItem obj, ref string reason, ref bool __result) =>
        Patch_BotanistStationValid.Judge(obj, Operator.Handler, __instance.packager, ref reason, ref __result);
}

/// <summary>Before an object list on a clipboard is opened, each of its fields may offer the machines.</summary>
[HarmonyPatch(typeof(ObjectListFieldUI), "Clicked")]
static class Patch_ObjectListAllowMachines
{
    static void Prefix(ObjectListFieldUI __instance)
    {
        try
        {
            var fields = __instance.Fields;
            for (var i = 0; fields != null && i < fields.Count; i++)
                Operators.AllowMachines(fields[i]);
        }
        catch (System.Exception e)
        {
            Operators.Once("allow", "Couldn't offer the machines on the clipboard: " + e.Message);
        }
    }
}

/// <summary>The game's own handling of an employee's assignments never sees our machines; they are claimed afterwards.</summary>
[HarmonyPatch(typeof(BotanistConfiguration), "AssignsChanged")]
static class Patch_BotanistAssignsChanged
{
    static void Prefix(ref Il2CppSystem.Collections.Generic.List<BuildableItem> objects)
    {
        try
        {
            // The list is swapped before the game handles it, so the game only ever sees the
            // non-machine stations.
            if (objects != null) objects = Operators.WithoutMachines(objects);
        }
        catch (System.Exception e)
        {
            Operators.Once("assigns-prefix", "Couldn't pass a botanist's list on: " + e.Message);
        }
    }

    static void Postfix(BotanistConfiguration __instance)
    {
        try
        {
            // Runs after the game so the machines still in the selected objects are claimed for
            // this botanist.
            Operators.Claim(__instance.Assigns?.SelectedObjects, __instance._botanist, Operator.Botanist);
        }
        catch (System.Exception e)
        {
            Operators.Once("assigns-botanist", "Couldn't mark a botanist's machines: " + e.Message);
        }
    }
}

/// <summary>
/// Same order as for botanists: machines stripped before the game sees the list, then claimed for
/// the handler.
/// </summary>
[HarmonyPatch(typeof(PackagerConfiguration), "AssignedStationsChanged")]
static class Patch_PackagerStationsChanged
{
    static void Prefix(ref Il2CppSystem.Collections.Generic.List<BuildableItem> objects)
    {
        try
        {
            if (objects != null) objects = Operators.WithoutMachines(objects);
        }
        catch (System.Exception e)
        {
            Operators.Once("stations-prefix", "Couldn't pass a handler's list on: " + e.Message);
        }
    }

    static void Postfix(PackagerConfiguration __instance)
    {
        try
        {
            Operators.Claim(__instance.Stations?.SelectedObjects, __instance.packager, Operator.Handler);
        }
        catch (System.Exception e)
        {
            Operators.Once("stations-handler", "Couldn't mark a handler's machines: " + e.Message);
        }
    }
}

// ---- Chemists ------------------------------------------------------------------------------------

/// <summary>A chemist's changed station list is checked on the next tick.</summary>
[HarmonyPatch(typeof(ChemistConfiguration), "AssignedStationsChanged")]
static class Patch_ChemistStationsChanged
{
    /// <summary>
    /// The check is deferred to Tick rather than done here, since it removes items from the same
    /// list whose change triggered this call.
    /// </summary>
    static void Postfix(ChemistConfiguration __instance)
    {
        try
        {
            Operators.QueueChemistCheck(__instance);
        }
        catch
        {
        }
    }
}

/// <summary>Chemists start work only where <see cref="Operators.ChemistMayStart"/> allows it.</summary>
[HarmonyPatch(typeof(Chemist), nameof(Chemist.GetChemistryStationsReadyToStart))]
static class Patch_ChemistStarts
{
    static void Postfix(Il2CppSystem.Collections.Generic.List<ChemistryStation> __result)
    {
        try
        {
            // The game's result list is edited in place, so the chemist never sees the removed
            // stations.
            Operators.Filter(__result, Operators.ChemistMayStart, "start");
        }
        catch (System.Exception e)
        {
            Operators.Once("chemist-start", "Couldn't check a chemist's stations: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(Chemist), nameof(Chemist.GetChemStationsReadyToMove))]
static class Patch_ChemistMoves
{
    static void Postfix(Il2CppSystem.Collections.Generic.List<ChemistryStation> __result)
    {
        try
        {
            Operators.Filter(__result, Operators.ChemistMayEmpty, "empty");
        }
        catch (System.Exception e)
        {
            Operators.Once("chemist-move", "Couldn't check a chemist's stations: " + e.Message);
        }
    }
}
