using UnityEngine;

namespace OpioidMod.Visuals;

/// <summary>
/// The ammeter dial: cream face, dark bezel ring, red sector at the high end, and a needle that eases
/// toward the angle the script asks for. +120° at 0, -120° at full — 240° of travel.
/// </summary>
internal sealed class Gauge
{
    /// <summary>
    /// Pivot at the dial centre; the needle block hangs off it, so rotating this turns the needle
    /// about its base.
    /// </summary>
    private readonly Transform needle;
    /// <summary>
    /// Angle currently drawn, in degrees, which trails the requested angle while easing.
    /// </summary>
    private float shown;

    public Gauge(Transform parent, float x, float y, float z, float d)
    {
        Material face = VisualKit.Solid(new Color(0.95f, 0.94f, 0.9f), 0.3f);
        Material dark = VisualKit.Solid(new Color(0.2f, 0.21f, 0.23f), 0.6f);

        VisualKit.Part(parent, PrimitiveType.Cylinder, dark, new Vector3(x, y, z), new Vector3(d * 1.12f, 0.008f, d * 1.12f), new Vector3(90, 0, 0));
        VisualKit.Part(parent, PrimitiveType.Cylinder, face, new Vector3(x, y, z + 0.006f), new Vector3(d, 0.004f, d), new Vector3(90, 0, 0));

        Material red = VisualKit.Solid(new Color(0.85f, 0.15f, 0.1f), 0.3f);
        VisualKit.Part(parent, PrimitiveType.Cube, red, new Vector3(x + d * 0.3f, y + d * 0.24f, z + 0.009f), new Vector3(d * 0.16f, d * 0.05f, 0.002f), new Vector3(0, 0, -40));

        GameObject pivot = new("Needle");
        pivot.transform.SetParent(parent, false);
        pivot.transform.localPosition = new Vector3(x, y, z + 0.012f);
        // The block is offset by half its length (0.2·d of 0.4·d) so its end, not its middle, sits
        // on the pivot.
        VisualKit.Part(pivot.transform, PrimitiveType.Cube, VisualKit.Solid(new Color(0.85f, 0.1f, 0.08f), 0.3f),
            new Vector3(0, d * 0.2f, 0), new Vector3(d * 0.05f, d * 0.4f, 0.003f), default(Vector3));
        needle = pivot.transform;

        // Snaps to +120° at once; easing from 0 would sweep the needle in from straight up.
        Set(0f, 0f);
    }

    /// <param name="dt">Seconds since last frame; pass 0 to snap with no easing.</param>
    public void Set(float value, float dt)
    {
        // Value is clamped to 0..1, and 0.5 gives 0°, straight up. Readings past full rest on the
        // stop.
        float angle = Mathf.Lerp(120f, -120f, Mathf.Clamp01(value));
        // The factor is clamped to 1, so any frame longer than about 0.17 s jumps to the target
        // instead of overshooting. At 60 fps each frame closes a tenth of the gap.
        shown = dt <= 0f ? angle : Mathf.Lerp(shown, angle, Mathf.Clamp01(dt * 6f));
        needle.localEulerAngles = new Vector3(0f, 0f, shown);
    }
}
