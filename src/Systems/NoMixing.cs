using S1API.Console;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Variables;
using Il2CppScheduleOne.VoiceOver;

namespace OpioidMod.Systems;

/// <summary>Opioid products can't go through a Mixing Station. Its product slot refuses them
/// (<see cref="Patch_NoMixingSlot"/>), and since an item can still end up in that slot by routes the slot filter
/// doesn't see, <see cref="Patch_NoMixingStart"/> won't start a mix while an opioid is in it.</summary>
internal static class NoMixing
{
    public static bool IsOpioid(ItemInstance item)
    {
        var id = item?.ID;
        // Opioid means any ID in the product-input list, so a new opioid product is blocked only
        // once its ID is in that list.
        return id != null && OpioidMod.Machines.ProductInputs.Ids.Contains(id);
    }

    /// <summary>Whether the slot is a Mixing Station's product slot, as opposed to its ingredient slot.</summary>
    public static bool IsProductSlot(ItemSlot slot, out MixingStation station)
    {
        station = slot.SlotOwner?.TryCast<MixingStation>();
        var productSlot = station?.ProductSlot;
        // Pointers are compared because separate Il2Cpp wrappers can stand for the same native
        // slot.
        return productSlot != null && productSlot.Pointer == slot.Pointer;
    }

    private static bool loggedSlot;
    private static bool loggedStart;

    public static void LogSlot()
    {
        if (loggedSlot) return;
        loggedSlot = true;
        Log.Msg($"Mixing Station: opioids can't be mixed, so its product slot doesn't take them.");
    }

    public static void LogStart()
    {
        if (loggedStart) return;
        loggedStart = true;
        Log.Msg($"Mixing Station: an opioid is in a station's product slot, so that mix can't start. Take it back out.");
    }
}

/// <summary>Refuse opioid product in a Mixing Station's product slot.</summary>
[HarmonyLib.HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.DoesItemMatchHardFilters))]
internal static class Patch_NoMixingSlot
{
    /// <summary>Anything that consults the slot's hard filters treats false as "not allowed".</summary>
    private static void Postfix(ItemSlot __instance, ItemInstance item, ref bool __result)
    {
        // A slot that already refuses the item, or an item that isn't an opioid, skips the station
        // lookup.
        if (!__result || !NoMixing.IsOpioid(item)) return;
        try
        {
            if (NoMixing.IsProductSlot(__instance, out _))
            {
                __result = false;
                NoMixing.LogSlot();
            }
        }
        catch { } // never let this filter take the game's inventory code down with it
    }
}

/// <summary>Refuse to start a mix while an opioid product is in the station's product slot.</summary>
[HarmonyLib.HarmonyPatch(typeof(MixingStation), nameof(MixingStation.CanStartMix))]
internal static class Patch_NoMixingStart
{
    /// <summary>The slot filter above is the front door; this catches an opioid that got into the slot some other
    /// way.</summary>
    private static void Postfix(MixingStation __instance, ref bool __result)
    {
        // Only an allowed start is overridden; the postfix never turns a refusal into a start.
        if (!__result) return;
        try
        {
            if (NoMixing.IsOpioid(__instance.ProductSlot?.ItemInstance)) { __result = false; NoMixing.LogStart(); }
        }
        catch { } // never let this gate take the station's mix-start logic down with it
    }
}
