using System;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;
using UnityEngine.UI;

namespace OpioidMod.Ui;

/// <summary>
/// Keeps one station list scrollable at a time. All state is static and tied to the recipe
/// container found last, and it is reset whenever a different container shows up.
/// </summary>
internal static class MachineRecipeScroll
{
    // The scroll layout most recently found can already be pointing at a
    // different station, so it's checked again every time the UI opens.
    private static ScrollRect scroll;
    private static RectTransform content;
    private static VerticalLayoutGroup layout;
    private static IntPtr contentPtr;
    private static bool applied;
    private static Vector2 savedSize;
    private static Vector2 savedPos;
    private static float savedSensitivity;
    private static bool toTop;
    private static bool warned;
    private static bool missingLogged;
    private static bool overflowLogged;
    private static bool wheelLogged;

    /// <summary>
    /// Called when a recipe is opened. The flag says whether the recipe is one of the mod's own.
    /// </summary>
    public static void Opened(ChemistryStationInterface ui, bool ours)
    {
        try
        {
            if (!Find(ui)) return;
            if (ours) toTop = true;   // a recipe of ours opens with its button showing
            else Restore();            // a game recipe gets the list back as it was
        }
        catch (Exception e) { Warn(e); }
    }

    /// <summary>Makes a long station list scroll, and scrolls it with the mouse
    /// wheel.</summary>
    public static void Tick(ChemistryStationInterface ui)
    {
        try
        {
            // Stops early, without restoring anything, while the list is hidden. The saved layout
            // then waits until the list shows again.
            if (!Find(ui) || content == null || scroll == null || !content.gameObject.activeInHierarchy) return;
            var viewport = scroll.viewport != null ? scroll.viewport : scroll.transform.TryCast<RectTransform>();
            if (viewport == null) return;
            float view = viewport.rect.height;
            float need = ContentHeight();
            // The one pixel of slack stops a list that fits almost exactly from being treated as
            // overflowing.
            if (need <= view + 1f)
            {
                Restore();   // a list that fits goes back the way it was
                return;
            }
            // Saves the game's own size, position and sensitivity only once per overflow.
            // Re-saving on later frames would store the values this class changed.
            if (!applied)
            {
                savedSize = content.sizeDelta;
                savedPos = content.anchoredPosition;
                savedSensitivity = scroll.scrollSensitivity;
                applied = true;
            }
            // The game sizes the list once from its own guess of the row height;
            // the real rows take more, so at the end it stops exactly where the
            // guess said it should and the last row is cut off. Size it to the
            // rows as they are now.
            if (Mathf.Abs(content.rect.height - need) > 0.5f)
                content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, need);
            scroll.scrollSensitivity = 0f;   // no wheel lands the game halfway through a row

            LogOverflow(need, view);
            // The jump to the top happens on the first overflowing frame after the list was
            // opened, and only once.
            if (toTop) { toTop = false; scroll.verticalNormalizedPosition = 1f; }

            // Every row is the same height as the first one with some on it.
            float step = RowStep();
            float delta = 0f;
            // Wheel notches, and where they were read from.
            float notches = MouseWheel.Notches(out string source);
            if (notches != 0f)
            {
                // Adds a whole row per notch. It is turned into a normalized change below: with a
                // 44 px step and 440 px of overflow, one notch moves 0.1.
                delta += notches * step;
                if (!wheelLogged)
                {
                    wheelLogged = true;
                    Log.Msg("Machine recipe list: scrolling with the mouse wheel (read from " + source + ").");
                }
            }
            // The scrollbar axis moves the list too.
            float move = Il2CppScheduleOne.GameInput.UIScrollbarAxis;
            if (Mathf.Abs(move) > 0.2f)
                delta += move * step * 6f * Time.unscaledDeltaTime;

            if (delta != 0f)
                scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + delta / (need - view));
        }
        catch (Exception e) { Warn(e); }
    }

    /// <summary>
    /// Does nothing unless values were saved. It clears the flag so the next overflow saves again.
    /// </summary>
    private static void Restore()
    {
        if (!applied || content == null || scroll == null) return;
        applied = false;
        content.sizeDelta = savedSize;
        content.anchoredPosition = savedPos;
        scroll.scrollSensitivity = savedSensitivity;
    }

    /// <summary>Finds the scroll view above the recipe list. Checks that what it last
    /// found is still the one in front of it, since the interface is reused per machine
    /// and each one's parts have to come from that machine's own panel.</summary>
    private static bool Find(ChemistryStationInterface ui)
    {
        var list = ui?.RecipeContainer;
        if (list == null) return false;
        // The native pointer is compared because the managed wrapper can differ for the same
        // object.
        if (scroll != null && content != null && contentPtr == list.Pointer) return true;

        // A new container means the saved values belong to another panel, so they are dropped
        // without restoring them.
        applied = false;
        scroll = null; content = null; layout = null; contentPtr = IntPtr.Zero;
        Transform up = list;
        // Looks at most five levels up, starting at the container itself.
        for (int i = 0; i < 5 && up != null && scroll == null; i++, up = up.parent)
            scroll = up.GetComponent<ScrollRect>();
        if (scroll == null)
        {
            if (!missingLogged) { missingLogged = true; Log.Warning("Machine recipe list: no scroll view above the recipe list, so it can't scroll."); }
            return false;
        }
        content = list;
        contentPtr = list.Pointer;
        layout = list.GetComponent<VerticalLayoutGroup>();
        return true;
    }

    /// <summary>What the rows add up to, from the rows themselves - the same numbers
    /// the layout uses.</summary>
    private static float ContentHeight()
    {
        if (content == null) return 0f;
        float height = layout != null ? layout.padding.top + layout.padding.bottom : 0f;
        int shown = 0;
        for (int i = 0; i < content.childCount; i++)
        {
            var row = Row(i);
            if (row == null) continue;
            height += row.rect.height;
            shown++;
        }
        // Spacing counts only between rows. For example, 3 rows of 40 px with spacing 4 and
        // padding 10+10 come to 20 + 120 + 8 = 148.
        return height + Mathf.Max(0, shown - 1) * (layout != null ? layout.spacing : 0f);
    }

    /// <summary>How far along one row is - the height of a row plus the space between
    /// rows - from rows that are on.</summary>
    private static float RowStep()
    {
        if (content != null)
            for (int i = 0; i < content.childCount; i++)
            {
                var row = Row(i);
                if (row != null && row.rect.height > 1f)
                    return row.rect.height + (layout != null ? layout.spacing : 0f);
            }
        // Used until some row has a real height.
        return 40f;
    }

    /// <summary>A recipe row that's really there: active and not ignored by the
    /// layout.</summary>
    private static RectTransform Row(int index)
    {
        var child = content.GetChild(index);
        if (!child.gameObject.activeSelf) return null;
        var le = child.GetComponent<LayoutElement>();
        if (le != null && le.ignoreLayout) return null;
        return child.TryCast<RectTransform>();
    }

    private static void LogOverflow(float need, float view)
    {
        if (overflowLogged) return;
        overflowLogged = true;
        string mouse = MouseWheel.MouseFound() ? "yes" : "no";
        Log.Msg($"Machine recipe list: {need:0} px of rows in a {view:0} px box; scroll with the mouse wheel. Mouse found: {mouse}.");
    }

    private static void Warn(Exception e)
    {
        if (!warned) { warned = true; Log.Warning("Machine recipe list scrolling: " + e.Message); }
    }
}
