using System;
using HarmonyLib;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.UI;

namespace OpioidMod.Ui;

/// <summary>
/// Scrolls the phone shop's order list with the mouse wheel when its rows are taller
/// than the list's box, by moving the layout's top padding, and adds a "more" hint to
/// the subtitle while there are rows further down.
/// </summary>
[HarmonyPatch(typeof(PhoneShopInterface), nameof(PhoneShopInterface.Open))]
internal static class PhoneShopScroll
{
    /// <summary>
    /// The leading spaces keep the hint apart from the subtitle. SetHint matches this exact text
    /// when removing it.
    /// </summary>
    private const string Hint = "  (scroll for more)";
    private static PhoneShopInterface shop;
    private static RectTransform list;
    private static VerticalLayoutGroup layout;
    /// <summary>
    /// The layout's own top padding. Scrolling lowers the top padding by the offset, and restoring
    /// returns to this value.
    /// </summary>
    private static int basePadding;
    private static TextAnchor baseAlignment;
    private static float offset;
    private static bool warned;
    private static bool wheelLogged;
    private static bool overflowLogged;

    /// <summary>
    /// Before the shop opens again, the last list gets its own padding and alignment back, so the
    /// opening reads them unscrolled.
    /// </summary>
    private static void Prefix()
    {
        if (layout == null) return;
        layout.padding.top = basePadding;
        layout.childAlignment = baseAlignment;
    }

    /// <summary>
    /// The shop has opened with its rows: its list and layout are taken, from the top.
    /// </summary>
    private static void Postfix(PhoneShopInterface __instance)
    {
        try
        {
            shop = __instance;
            list = __instance.ItemContainer;
            layout = list != null ? list.GetComponent<VerticalLayoutGroup>() : null;
            if (layout == null) return;
            basePadding = layout.padding.top;
            baseAlignment = layout.childAlignment;
            offset = 0f;
            Apply(true);
        }
        catch (Exception e) { Warn(e); }
    }

    /// <summary>
    /// Runs every frame while the shop is open. The state it uses is set when the shop opens.
    /// </summary>
    public static void Tick()
    {
        if (shop == null || list == null || layout == null) return;
        try
        {
            if (shop.WasCollected || !shop.IsOpen) return;
            float before = offset;
            float step = RowStep();

            float notches = WheelNotches();
            // Subtracting means wheel up (positive) lowers the offset, which moves the rows back
            // down toward the top.
            if (notches != 0f) offset -= notches * step;

            // The scrollbar axis scrolls too.
            float move = Il2CppScheduleOne.GameInput.UIScrollbarAxis;
            if (Mathf.Abs(move) > 0.2f)
                offset -= move * step * 6f * Time.unscaledDeltaTime;

            // Forced only on a change; otherwise only when the layout differs.
            Apply(!Mathf.Approximately(before, offset));
        }
        catch (Exception e) { Warn(e); }
    }

    private static void Apply(bool force)
    {
        if (list == null || layout == null || shop == null) return;
        // Overflow is measured against the base padding, so a scrolled padding does not change how
        // much is left to scroll.
        float overflow = ContentHeight() - list.rect.height;   // this layout's rows against this list box
        if (overflow <= 1f)
        {
            offset = 0f;
            // Everything fits: back to the layout's own padding and alignment.
            if (layout.padding.top != basePadding || layout.childAlignment != baseAlignment)
            {
                layout.padding.top = basePadding;
                layout.childAlignment = baseAlignment;
                LayoutRebuilder.MarkLayoutForRebuild(list);
            }
            SetHint(false);
            return;
        }
        LogOverflow(overflow);
        // The offset stays between 0 and overflow. For example, rows 900 px tall in a 600 px box
        // give a maximum offset of 300, so the padding goes down to basePadding − 300.
        offset = Mathf.Clamp(offset, 0f, overflow);
        int padding = basePadding - Mathf.RoundToInt(offset);
        if (force || layout.padding.top != padding || layout.childAlignment != TextAnchor.UpperCenter)
        {
            // Top alignment is needed so the padding change actually moves the rows. With a
            // centred alignment the shift would be split.
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.padding.top = padding;
            LayoutRebuilder.MarkLayoutForRebuild(list);
        }
        SetHint(offset < overflow - 1f);   // one spare pixel is rounding, not a row to see
    }

    private static float ContentHeight()
    {
        if (list == null || layout == null) return 0f;
        // Counted from the rows themselves, with the base padding rather than the
        // scrolled one.
        float height = basePadding + layout.padding.bottom;
        int shown = 0;
        for (int i = 0; i < list.childCount; i++)
        {
            var child = list.GetChild(i);
            var row = child.TryCast<RectTransform>();
            if (row == null || !child.gameObject.activeSelf) continue;
            height += row.rect.height;
            shown++;
        }
        // Every gap between two rows is one whole spacing - the same arithmetic the
        // layout does, so what it reads back as the needed height matches.
        return height + Mathf.Max(0, shown - 1) * layout.spacing;
    }

    /// <summary>How far one notch of the wheel scrolls: the height of a row that's
    /// actually there plus the spacing, with a fallback while no row has a height
    /// yet.</summary>
    private static float RowStep()
    {
        if (list != null && layout != null)
            for (int i = 0; i < list.childCount; i++)
            {
                var row = list.GetChild(i).TryCast<RectTransform>();
                if (row != null && row.gameObject.activeSelf && row.rect.height > 1f)
                    return row.rect.height + layout.spacing;
            }
        // The fallback step is used while no active row has a height yet.
        return 70f;
    }

    /// <summary>The notches given this frame, and which input they were read
    /// from. Logged once, the first time the wheel moves: if it never moves and
    /// nothing logged, no wheel device is reaching the game at all.</summary>
    private static float WheelNotches()
    {
        float notches = MouseWheel.Notches(out string source);
        if (notches != 0f && !wheelLogged)
        {
            wheelLogged = true;
            Log.Msg("Order list: scrolling with the mouse wheel (read from " + source + ").");
        }
        return notches;
    }

    private static void LogOverflow(float overflow)
    {
        if (overflowLogged || list == null) return;
        overflowLogged = true;
        bool mouse = MouseWheel.MouseFound();
        Log.Msg($"Order list is {overflow:0} px taller than its box ({list.childCount} rows); scroll with the mouse wheel. Mouse found: {(mouse ? "yes" : "no")}.");
    }

    private static void SetHint(bool more)
    {
        var label = shop != null ? shop.SubtitleLabel : null;
        if (label == null) return;
        string text = label.text ?? string.Empty;
        bool shown = text.EndsWith(Hint, StringComparison.Ordinal);
        if (more && !shown) label.text = text + Hint;
        else if (!more && shown) label.text = text[..^Hint.Length];
    }

    private static void Warn(Exception e)
    {
        if (!warned) { warned = true; Log.Warning("Order list scrolling: " + e.Message); }
    }
}
