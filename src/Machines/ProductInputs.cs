using System;
using HarmonyLib;
using S1API.Stations;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.StationFramework;

namespace OpioidMod.Machines;

// Our own drugs as station ingredients. Two things have to happen: each drug borrows a station
// model from a vanilla item so the station framework can handle it, and the ingredient slots of a
// machine whose recipes name it accept it.
internal static class ProductInputs
{
    // Our drugs that may go into a station as ingredients.
    public static readonly System.Collections.Generic.HashSet<string> Ids = new(
        new[] { "opioidmod:morphine", "opioidmod:heroin", "opioidmod:oxycodone", "opioidmod:fentanyl", "opioidmod:percocet", "opioidmod:lacedheroin" },
        StringComparer.OrdinalIgnoreCase);

    private static bool warned;

    public static void Prepare()
    {
        // Cocaine's station model is tried first, then pseudo's; whichever is found is lent to
        // every drug.
        var brick = Native("cocaine")?.StationItem ?? Native("pseudo")?.StationItem;
        if (brick == null)
        {
            if (!warned) { warned = true; Log.Warning("No station model to lend to the drugs used as ingredients; the refinery, Percocet and lacing recipes may fail."); }
            return;
        }
        foreach (string id in Ids)
        {
            StorableItemDefinition item = Native(id);
            // A drug that already has a station model keeps it; only empty ones are filled.
            if (item != null && item.StationItem == null) item.StationItem = brick;
        }
    }

    private static StorableItemDefinition Native(string id) =>
        Il2CppScheduleOne.Registry.GetItem(id)?.TryCast<StorableItemDefinition>();

    // The name of a packaged stack of one of our drugs sitting in the station's ingredient slots, if any.
    public static string PackagedInput(ChemistryStation station)
    {
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<ItemSlot> slots = station.IngredientSlots;
        for (int i = 0; i < slots.Length; i++)
        {
            var stack = slots[i]?.ItemInstance?.TryCast<ProductItemInstance>();
            // Only stacks with packaging applied count, and only our drugs.
            if (stack != null && stack.AppliedPackaging != null && Ids.Contains(stack.ID))
                return stack.Name;
        }
        return null;
    }

    // Whether one of a machine's recipes lists this item id as an ingredient.
    public static bool MachineUses(MachineType type, string itemId)
    {
        foreach (ChemistryStationRecipe recipe in ChemistryStationRecipes.GetAll())
        {
            // Only recipes listed for this machine type are looked at, so a drug is allowed on
            // just the machines whose own recipes use it.
            if (!type.RecipeIds.Contains(recipe.RecipeID)) continue;
            foreach (ChemistryStationRecipeIngredient ingredient in recipe.Ingredients)
                foreach (string id in ingredient.ItemIds)
                    if (string.Equals(id, itemId, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}

[HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.DoesItemMatchHardFilters))]
internal static class Patch_ProductInputSlots
{
    private static void Postfix(ItemSlot __instance, ItemInstance item, ref bool __result)
    {
        // The result is only ever widened: a slot the game already accepts stays as it is, and
        // nothing is refused here.
        if (__result || item == null) return;
        try
        {
            string id = item.ID;
            if (id == null || !ProductInputs.Ids.Contains(id)) return;
            var station = __instance.SlotOwner?.TryCast<ChemistryStation>();
            // Only ingredient slots of our machines qualify, so output slots and vanilla stations
            // keep the game's filter.
            if (station == null || !Machines.TryGetType(station, out MachineType type) || !IsIngredientSlot(station, __instance))
                return;
            // Only where one of the machine's recipes takes this drug.
            if (ProductInputs.MachineUses(type, id)) __result = true;
        }
        catch { }
    }

    private static bool IsIngredientSlot(ChemistryStation station, ItemSlot slot)
    {
        var slots = station.IngredientSlots;
        for (int i = 0; i < slots.Length; i++)
            if (slots[i] != null && slots[i].Pointer == slot.Pointer) return true;
        return false;
    }
}
