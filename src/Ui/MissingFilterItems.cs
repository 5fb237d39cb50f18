using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;

namespace OpioidMod.Ui;

/// <summary>Drops a slot filter entry whose item isn't in the game any more, before
/// the game reads it, since the game then breaks the whole filter.</summary>
internal static class MissingFilterItems
{
    private static bool warned;
    private static readonly HashSet<string> Reported = new();

    /// <summary>
    /// Walks backwards so RemoveAt does not shift entries that are still to be checked. Null, empty
    /// and unknown IDs are all removed.
    /// </summary>
    internal static void Clean(ItemSlot slot)
    {
        try
        {
            var filter = slot?.PlayerFilter;
            var ids = filter?.ItemIDs;
            if (filter == null || ids == null || ids.Count == 0) return;
            bool changed = false;
            for (int i = ids.Count - 1; i >= 0; i--)
            {
                string id = ids[i];
                if (string.IsNullOrEmpty(id) || !Registry.ItemExists(id))
                {
                    ids.RemoveAt(i);
                    changed = true;
                    // Each missing ID is logged only once per session, however many slots name it.
                    if (id != null && Reported.Add(id))
                        Log.Msg($"Slot filters: \"{id}\" isn't an item in this game (the mod it came from isn't installed), so it's taken out of the slot filters that name it. Storage with such a filter got stuck when opened.");
                }
            }
            // An Include list emptied of every entry would let nothing in at all.
            if (changed && ids.Count == 0 && filter.Type == SlotFilter.EType.Whitelist)
                filter.Type = SlotFilter.EType.None;
        }
        catch (Exception e)
        {
            // Errors are swallowed so the game's own method still runs. Only the first one is
            // logged.
            if (!warned)
            {
                warned = true;
                Log.Warning("Slot filters: couldn't check a filter for missing items: " + e.Message);
            }
        }
    }
}

/// <summary>Cleans a slot's filter before the filter button that shows it reads it.</summary>
[HarmonyPatch(typeof(ItemSlotFilterButton), nameof(ItemSlotFilterButton.AssignSlot))]
internal static class Patch_FilterButtonAssign
{
    /// <summary>
    /// Harmony binds the prefix parameters by name, so they must match the patched method's
    /// parameter names.
    /// </summary>
    private static void Prefix(ItemSlot slot) => MissingFilterItems.Clean(slot);
}

/// <summary>And again on a refresh.</summary>
[HarmonyPatch(typeof(ItemSlotFilterButton), nameof(ItemSlotFilterButton.RefreshAppearance))]
internal static class Patch_FilterButtonRefresh
{
    private static void Prefix(ItemSlotFilterButton __instance) => MissingFilterItems.Clean(__instance.AssignedSlot);
}

/// <summary>Before the filter dialog opens or refreshes, which reads the same filter.</summary>
[HarmonyPatch(typeof(FilterConfigPanel), "Open")]
internal static class Patch_FilterPanelOpen
{
    /// <summary>
    /// Open is patched by name because it is given as a string.
    /// </summary>
    private static void Prefix(ItemSlotUI ui) => MissingFilterItems.Clean(ui?.assignedSlot);
}

[HarmonyPatch(typeof(FilterConfigPanel), nameof(FilterConfigPanel.RefreshDisplay))]
internal static class Patch_FilterPanelRefresh
{
    private static void Prefix(FilterConfigPanel __instance) => MissingFilterItems.Clean(__instance.OpenSlot);
}
