using Il2CppScheduleOne;
using UnityEngine;
using UnityEngine.InputSystem;

namespace OpioidMod.Ui;

/// <summary>Reads the mouse wheel, so a list can be scrolled a whole row per
/// notch.</summary>
internal static class MouseWheel
{
    /// <summary>Which way the wheel moved this frame, in notches, and where it was read
    /// from. The game's own inputs are the fallbacks when the mouse gives nothing.</summary>
    public static float Notches(out string source)
    {
        float wheel = 0f;
        // Stays empty when nothing is read.
        source = "";

        try
        {
            var mouse = Mouse.current;
            if (mouse != null)
            {
                wheel = mouse.scroll.ReadValue().y;
                source = "mouse";
            }
        }
        catch { }   // ignored: no mouse device at all; try the next

        // The next source is tried only when the previous one gave nothing. A source that reads
        // zero still sets the source name.
        if (Mathf.Abs(wheel) < 0.01f)
        {
            try
            {
                wheel = GameInput.MouseScrollDelta;
                source = "GameInput.MouseScrollDelta";
            }
            catch { }   // ignored: property unavailable; try the next
        }

        if (Mathf.Abs(wheel) < 0.01f)
        {
            try
            {
                wheel = GameInput.MouseWheelAxis.y;
                source = "GameInput.MouseWheelAxis";
            }
            catch { }   // ignored: property unavailable; nothing more to read from
        }

        // Only the direction is returned, ±1 or 0, so devices with different wheel scales all
        // scroll one row per notch.
        return Mathf.Abs(wheel) < 0.01f ? 0f : Mathf.Sign(wheel);
    }

    public static bool MouseFound()
    {
        try { return Mouse.current != null; }
        catch { return false; }
    }
}
