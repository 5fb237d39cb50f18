/*
 * After each filter-panel search update, every result entry's Icon image is set to its own item
 * definition's sprite, and the number of swaps is logged once. RedrawFilterButtons is a separate
 * call that refreshes the slot filter buttons. Both catch their own errors, so a failure doesn't
 * escape into the game's method.
 */
using HarmonyLib;
using Il2CppScheduleOne.UI.Items;
using UnityEngine;
using UnityEngine.UI;

namespace OpioidMod.Ui;

// Search entries can be drawn with their template's sprite; each one is given its own item's icon.
[HarmonyPatch(typeof(FilterConfigPanel), nameof(FilterConfigPanel.UpdateSearch))]
internal static class FilterIcons
{
    /// <summary>
    /// Each flag lets its message appear at most once, so repeated searches don't repeat it.
    /// </summary>
    private static bool logged;
    private static bool warned;

    private static void Postfix(FilterConfigPanel __instance)
    {
        try
        {
            var changed = Refresh(__instance);
            if (changed > 0 && !logged)
            {
                logged = true;
                Log.Msg($"Filter screen: {changed} item icon(s) updated from their template's to their own.");
            }
        }
        catch (Exception e)
        {
            if (!warned)
            {
                warned = true;
                Log.Warning("Filter screen: couldn't update the item icons: " + e.Message);
            }
        }
    }

    private static int Refresh(FilterConfigPanel panel)
    {
        var categories = panel.searchCategories;
        if (categories == null)
        {
            return 0;
        }

        var changed = 0;
        for (var c = 0; c < categories.Count; c++)
        {
            var items = categories[c]?.Items;
            if (items == null)
            {
                continue;
            }

            for (var i = 0; i < items.Count; i++)
            {
                var entry = items[i];
                var sprite = entry?.ItemDefinition?.Icon;
                var icon = IconOf(entry?.Entry);
                // An entry whose item has no icon, or whose Icon child has no Image, is left as
                // drawn and isn't counted.
                if (sprite == null || icon == null)
                {
                    continue;
                }

                var current = icon.sprite;
                // Native pointers are compared, so only entries showing a different sprite are
                // written and counted; with 3 entries of which 1 already shows its icon, changed
                // ends at 2. A null current sprite counts as a change.
                if (current == null || current.Pointer != sprite.Pointer)
                {
                    icon.sprite = sprite;
                    changed++;
                }
            }
        }

        return changed;
    }

    // The entry's child named "Icon".
    private static Image? IconOf(RectTransform? entry)
    {
        if (entry == null)
        {
            return null;
        }

        var child = entry.Find("Icon");
        return child != null ? child.GetComponent<Image>() : null;
    }

    // Redraws every slot filter button that is assigned to a slot, so it shows the current icons.
    public static void RedrawFilterButtons()
    {
        try
        {
            var redrawn = 0;
            // FindObjectsOfTypeAll also returns inactive objects, so hidden buttons are redrawn
            // too. Buttons without an assigned slot are skipped.
            var buttons = Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.UI.Items.ItemSlotFilterButton>();
            for (var i = 0; i < buttons.Length; i++)
            {
                var button = buttons[i];
                if (button == null || button.AssignedSlot == null)
                {
                    continue;
                }

                button.RefreshAppearance();
                redrawn++;
            }

            if (redrawn > 0)
            {
                Log.Msg($"Icons: redrew {redrawn} slot filter button(s).");
            }
        }
        catch (Exception e)
        {
            // Unlike the search postfix, this warns on every failure rather than once.
            Log.Warning("Icons: couldn't redraw the slot filter buttons; reopening the storage fixes them. " + e.Message);
        }
    }
}
