using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using S1API.Internal.Abstraction;
using S1API.Saveables;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Product;

namespace OpioidMod.Systems;

/// <summary>
/// Gives customers a fitting use animation for the mod's drugs. The game's consume routine
/// picks the animation from the product definition's first drug type, so for the routine's
/// first step the mod's tablets read as shrooms (the eating animation, with the held item
/// hidden) and its other drugs, and heroin, read as cocaine (the snorting animation). The
/// definition's drug types are put back right after that step.
/// </summary>
[HarmonyPatch]
internal static class ConsumeAnimation
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private const BindingFlags Nested = BindingFlags.Public | BindingFlags.NonPublic;

    private static MethodBase moveNext;
    private static PropertyInfo stepState;
    private static PropertyInfo stepOwner;
    private static PropertyInfo ownerProduct;
    private static PropertyInfo ownerBehaviour;
    private static Swap pending;
    private static string setup = "not set up";
    private static bool warned;
    private static readonly HashSet<string> logged = new();

    /// <summary>Finds the consume routine's MoveNext by the shape of its closure and
    /// iterator - the product, owner and state properties and their types - not by
    /// the nested type names. Without them the patch isn't applied.</summary>
    private static bool Prepare()
    {
        try
        {
            foreach (var behaviour in typeof(ConsumeProductBehaviour).GetNestedTypes(Nested))
            {
                var product = behaviour.GetProperty("product", Members);
                var owner = behaviour.GetProperty("__4__this", Members);
                // The property names are the generated closure names. They are matched together
                // with their types so an unrelated nested type doesn't match.
                if (product?.PropertyType != typeof(ProductItemInstance)) continue;
                if (owner?.PropertyType != typeof(ConsumeProductBehaviour)) continue;
                foreach (var routine in behaviour.GetNestedTypes(Nested))
                {
                    var move = routine.GetMethod("MoveNext", Members, null, Type.EmptyTypes, null);
                    var state = routine.GetProperty("__1__state", Members);
                    var routineOwner = routine.GetProperty("__4__this", Members);
                    if (move == null || state?.PropertyType != typeof(int) ||
                        routineOwner?.PropertyType != behaviour) continue;
                    moveNext = move;
                    stepState = state;
                    stepOwner = routineOwner;
                    ownerProduct = product;
                    ownerBehaviour = owner;
                    setup = "ready (" + routine.Name + ".MoveNext)";
                    return true;
                }
            }
            setup = "couldn't find the game's consume routine";
        }
        catch (Exception e)
        {
            setup = "couldn't look for the game's consume routine: " + e.Message;
        }
        return false;
    }

    /// <summary>
    /// Prepare returning false stops Harmony before this is called with a null target.
    /// </summary>
    private static MethodBase TargetMethod() => moveNext;

    /// <summary>Said once, telling players the effects still work.</summary>
    public static void ReportSetup()
    {
        if (moveNext == null && logged.Add("setup"))
            Log.Warning("Customers' use animation for our drugs is off: " + setup +
                ". They skip the animation; the effects still apply.");
    }

    private static void Prefix(Il2CppSystem.Object __instance, out Swap __state)
    {
        __state = null;
        try
        {
            // Acts only on the routine's first step (state 0). Later steps don't change the types
            // again.
            if (stepState.GetValue(__instance) is not int state || state != 0) return;
            var owner = stepOwner.GetValue(__instance);
            var product = owner != null ? ownerProduct.GetValue(owner) as ProductItemInstance : null;
            var definition = product?.Definition?.TryCast<ProductDefinition>();
            var drugTypes = definition?.DrugTypes;
            string id = definition?.ID;
            if (definition == null || drugTypes == null || drugTypes.Count == 0 || drugTypes[0] == null ||
                id == null) return;
            var original = drugTypes[0].DrugType;

            // Only the mod's own drugs and heroin change anything; every other drug keeps
            // the animation it has always had.
            if (!id.StartsWith("opioidmod:", StringComparison.OrdinalIgnoreCase) && original != EDrugType.Heroin) return;
            bool tablet = string.Equals(id, "opioidmod:oxycodone", StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(id, "opioidmod:percocet", StringComparison.OrdinalIgnoreCase);
            var branch = tablet ? EDrugType.Shrooms : EDrugType.Cocaine;
            // A drug that already has the branch type needs no change.
            if (original == branch) return;   // already routed
            var swap = new Swap(id, definition, drugTypes, tablet, owner != null ? ownerBehaviour.GetValue(owner) as ConsumeProductBehaviour : null);
            // Kept in a static field as well, so Tick can undo the swap if Postfix never runs.
            // Only one swap is tracked at a time.
            pending = swap;
            definition.DrugTypes = StandIn(branch);
            __state = swap;
        }
        catch (Exception e)
        {
            WarnOnce("Customers' use animation failed: " + e.Message);
        }
    }

    /// <summary>The same stand-in list every time for a drug type, so it's built only
    /// once.</summary>
    private static readonly Dictionary<EDrugType, Il2CppSystem.Collections.Generic.List<DrugTypeContainer>> standIns = new();

    private static Il2CppSystem.Collections.Generic.List<DrugTypeContainer> StandIn(EDrugType type)
    {
        if (!standIns.TryGetValue(type, out var list))
        {
            list = new Il2CppSystem.Collections.Generic.List<DrugTypeContainer>();
            list.Add(new DrugTypeContainer { DrugType = type });
            standIns[type] = list;
        }
        return list;
    }

    /// <summary>
    /// Runs even when the prefix did nothing, so a null state means there is nothing to undo.
    /// </summary>
    private static void Postfix(Swap __state)
    {
        if (__state == null) return;
        Restore(__state);
        if (__state.Tablet) HideHeldItem(__state);
        if (logged.Add(__state.Id))
            Log.Msg(__state.Tablet
                ? "Customers' use animation: " + __state.Id + " uses the eating animation (the shroom one, its mushroom hidden)."
                : "Customers' use animation: " + __state.Id + " uses cocaine's snorting animation.");
    }

    /// <summary>A use that aborts between the prefix and the postfix would leave the
    /// drug wearing the stand-in type; if one is still swapped, put it back.</summary>
    public static void Tick()
    {
        if (pending != null)
        {
            Restore(pending);
            WarnOnce("A customer's use animation failed partway; their drug's type was put back.");
        }
    }

    private static void Restore(Swap swap)
    {
        try { swap.Definition.DrugTypes = swap.Original; }
        catch (Exception e) { WarnOnce("Couldn't put back the drug type of " + swap.Id + ": " + e.Message); }
        // Clears pending only when it is this same swap.
        if (pending == swap) pending = null;
    }

    /// <summary>Hides the customer's held item while the eating animation plays, so no
    /// mushroom shows in the hand.</summary>
    private static void HideHeldItem(Swap swap)
    {
        try
        {
            var equippable = swap.Behaviour?.Npc?.Avatar?.CurrentEquippable;
            if (equippable == null)
            {
                if (logged.Add("no-held-item"))
                    Log.Msg("Customers' use animation: no held item to hide for " + swap.Id + "; the mushroom may show.");
                return;
            }
            // The true argument includes inactive children, so renderers that are enabled later
            // are hidden as well.
            foreach (var r in equippable.GetComponentsInChildren<UnityEngine.Renderer>(true))
                r.enabled = false;
        }
        catch (Exception e)
        {
            WarnOnce("Couldn't hide the mushroom for " + swap.Id + ": " + e.Message);
        }
    }

    private static void WarnOnce(string message)
    {
        if (!warned) { warned = true; Log.Warning(message); }
    }

    private sealed class Swap
    {
        public readonly string Id;
        public readonly ProductDefinition Definition;
        public readonly Il2CppSystem.Collections.Generic.List<DrugTypeContainer> Original;
        public readonly bool Tablet;
        public readonly ConsumeProductBehaviour Behaviour;

        public Swap(string id, ProductDefinition definition,
            Il2CppSystem.Collections.Generic.List<DrugTypeContainer> original, bool tablet,
            ConsumeProductBehaviour behaviour)
        {
            Id = id; Definition = definition; Original = original; Tablet = tablet;
            Behaviour = behaviour;
        }
    }
}

/// <summary>Saved affinity values per customer, keyed by the customer's ID.</summary>
public sealed class OpioidAffinitySave : Saveable
{
    internal static OpioidAffinitySave Instance;

    [SaveableField("opioidmod_affinity")]
    public Dictionary<string, float> Customers = new();

    /// <summary>
    /// The constructor sets the static Instance each time, so the most recently built save is the
    /// one used.
    /// </summary>
    public OpioidAffinitySave() { Instance = this; }
}
