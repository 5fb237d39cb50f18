using UnityEngine;

namespace OpioidMod.Visuals;

/// <summary>
/// A tableting press built from its model, with a turning punch turret,
/// falling tablets and a tray that fills as the run goes on.
/// </summary>
internal sealed class TabletPressRig : MachineRig
{
    private readonly Transform[] punches = new Transform[PunchCount];
    private readonly Transform[] falling = new Transform[Falling];
    /// <summary>
    /// Pre-placed hidden pile tablets; Animate shows only the first floor(progress × TrayTablets)
    /// of them.
    /// </summary>
    private readonly Transform[] tray = new Transform[TrayTablets];
    private readonly Transform turret;
    private readonly Spinner spin;
    /// <summary>
    /// ringRadius is the horizontal distance from the turret to the punch_ring anchor, and restY is
    /// the anchor's height above the turret. dipDepth is the punch_ring height minus the punch_dip
    /// height.
    /// </summary>
    private readonly float ringRadius;
    private readonly float restY;
    private readonly float dipDepth;
    private readonly Vector3[] path;      // tablets exit -> across -> down -> pile
    /// <summary>
    /// Running length at each path point: entry 0 stays zero and entry i adds the distance from
    /// point i−1, so the last entry is the whole path length that Along scales by.
    /// </summary>
    private readonly float[] pathLength;
    private readonly Lamp ready;
    private readonly Lamp running;
    private readonly Lamp warning;
    private readonly LedBar leds;

    /// <summary>
    /// Wraps within 0 to 1 and advances only while Running.
    /// </summary>
    private float phase;                  // how far along the fall path

    private static readonly Color Green = new(0.25f, 1f, 0.3f);
    private static readonly Color Yellow = new(1f, 0.78f, 0.10f);
    private static readonly Color Red = new(1f, 0.15f, 0.10f);
    private static readonly Color Segment = new(0.35f, 1f, 0.45f);
    private const int PunchCount = 12;
    private const int TrayTablets = 24;
    private const int Falling = 4;   // tablets in the air at any moment

    /// <summary>
    /// The model-based press when the model is there, otherwise the stand-in
    /// built from simple shapes.
    /// </summary>
    public static MachineRig Make()
    {
        var model = ModelAsset.Get("tablet_press");
        return model != null ? new TabletPressRig(model) : new TabletPressStandIn();
    }

    private TabletPressRig(ModelAsset model) : base("OpioidMod_TabletPress")
    {
        var parent = Root.transform;

        // The lamps are made before the model is cloned so their MaterialForPart can be painted
        // onto the model's lamp parts below.
        ready = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Green);
        running = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Yellow);
        warning = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Red);
        var segments = new Lamp[9];
        for (var i = 0; i < segments.Length; i++)
            segments[i] = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Segment);
        leds = new LedBar(segments);

        var steel = VisualKit.Solid(new Color(0.6f, 0.62f, 0.65f), 0.72f);
        var white = VisualKit.Solid(new Color(0.8f, 0.82f, 0.85f), 0.85f);
        var pill = VisualKit.Solid(Models.OxyBlue, 0.45f);

        // Paint skips any name the model lacks. The Punch and Tablet parts are destroyed in this
        // copy because fresh clones are made per punch and per tablet below.
        var parts = model.Instantiate(parent);
        Paint(parts, "LampGreen", ready.MaterialForPart);
        Paint(parts, "LampYellow", running.MaterialForPart);
        Paint(parts, "LampRed", warning.MaterialForPart);
        Paint(parts, "Turret", steel);
        Paint(parts, "Roller", steel);
        Object.Destroy(parts["Punch"].gameObject);
        Object.Destroy(parts["Tablet"].gameObject);

        // --- The punch turret, built from one real punch the model keeps ------
        turret = parts["Turret"];
        spin = new Spinner(turret, Vector3.up, 150f);
        model.TryAnchor("punch_ring", out var ringUp, out _);
        model.TryAnchor("punch_dip", out var ringDown, out _);
        // Worked: punch_ring at (0.1, 0.3, 0.2) with the turret at (0, 0.2, 0.2) gives an offset
        // of (0.1, 0.1, 0), so ringRadius is 0.1 and restY is 0.1.
        var ringOffset = ringUp - turret.localPosition;
        ringRadius = new Vector2(ringOffset.x, ringOffset.z).magnitude;
        restY = ringOffset.y;
        dipDepth = ringUp.y - ringDown.y;
        for (var i = 0; i < PunchCount; i++)
        {
            // An empty group stands in when the model has no punch part.
            var punch = model.InstantiatePart("Punch", turret);
            if (punch == null) punch = Group(turret, "Punch", Vector3.zero);
            var graphic = punch.GetComponent<MeshRenderer>();
            if (graphic != null) graphic.sharedMaterial = white;
            punches[i] = punch;
        }

        // --- Tablets falling out the die, then resting in the tray ------------
        model.TryAnchor("tab_exit", out var exit, out _);
        model.TryAnchor("chute_top", out var throat, out _);
        model.TryAnchor("chute_end", out var crossing, out _);
        model.TryAnchor("pile", out var pileCenter, out _);
        model.TryAnchor("tray_min", out var trayMin, out _);
        model.TryAnchor("tray_max", out var trayMax, out _);
        // Each path point and pile tablet is raised by Lift so tablets sit just above the surfaces
        // they cross or rest on.
        const float Lift = 0.006f;
        path =
        [
            exit + Vector3.up * Lift,
            throat + Vector3.up * Lift,
            crossing + Vector3.up * Lift,
            pileCenter + Vector3.up * Lift
        ];
        pathLength = new float[path.Length];
        for (var i = 1; i < path.Length; i++)
            pathLength[i] = pathLength[i - 1] + Vector3.Distance(path[i - 1], path[i]);

        for (var i = 0; i < Falling; i++)
        {
            falling[i] = Tablet(model, pill, path[0]);
            falling[i].gameObject.SetActive(false);
        }

        // Finished tablets heap up in rings around the pile, kept inside the tray.
        var min = Vector3.Min(trayMin, trayMax);
        var max = Vector3.Max(trayMin, trayMax);
        for (var i = 0; i < TrayTablets; i++)
        {
            // Rows hold 13, 8 and 3 tablets (indices 0–12, 13–20 and 21–23), each a smaller ring
            // 0.007 higher, so the pile narrows as it rises.
            var row = i < 13 ? 0 : i < 21 ? 1 : 2;
            var within = row switch { 0 => i, 1 => i - 13, _ => i - 21 };
            var across = row switch { 0 => 13, 1 => 8, _ => 3 };
            // Each tablet turns 2.399 radians past the one before it in its row. Its distance from
            // the pile centre grows with the square root of its place in the row; for example, row
            // 0 at place 12 sits at 0.075 × √(12.5/13) ≈ 0.0735.
            var turn = within * 2.399f + row;
            var spread = (row == 0 ? 0.075f : row == 1 ? 0.045f : 0.018f)
                         * Mathf.Sqrt((within + 0.5f) / across);
            var at = pileCenter + new Vector3(
                Mathf.Cos(turn) * spread,
                Lift + row * 0.007f,
                Mathf.Sin(turn) * spread);
            // Keeps each tablet 0.02 inside the tray, whichever anchor holds the smaller
            // coordinate.
            at.x = Mathf.Clamp(at.x, min.x + 0.02f, max.x - 0.02f);
            at.z = Mathf.Clamp(at.z, min.z + 0.02f, max.z - 0.02f);
            var spot = Tablet(model, pill, at);
            // Tilts of −12 to 12 degrees and a yaw under 180 are made from the index, so the heap
            // looks scattered but is the same every time; i = 1 gives (0, 53, −8).
            spot.localRotation = Quaternion.Euler(i * 37 % 25 - 12f, i * 53 % 180, i * 29 % 25 - 12f);
            spot.gameObject.SetActive(false);
            tray[i] = spot;
        }

        // --- A ribbon of light along the bar ----------------------------------
        if (model.TryAnchor("bar_left", out var barLeft, out var barDirection)
            && model.TryAnchor("bar_right", out var barRight, out _))
        {
            var span = barRight - barLeft;
            const float Spacing = 0.002f;
            // Nine segments span eight gaps, and each is 82% of a gap wide so seams show between
            // them. Each sits 0.002 out along the bar direction, and LookRotation turns its thin z
            // side to face that way.
            var step = span.magnitude / (segments.Length - 1);
            for (var i = 0; i < segments.Length; i++)
            {
                var at = Vector3.Lerp(barLeft, barRight, i / (segments.Length - 1f)) + barDirection * Spacing;
                var lit = VisualKit.Part(parent, PrimitiveType.Cube, segments[i].MaterialForPart, at,
                    new Vector3(step * 0.82f, 0.022f, 0.002f));
                lit.transform.localRotation = Quaternion.LookRotation(barDirection, Vector3.up);
                NoShadows(lit);
            }
        }

        // Starts the rig in its idle look, with the tablets hidden and the ready lamp dim.
        Animate(MachineState.Idle, 0f, 0f, 0f, 0f);
    }

    private Transform Tablet(ModelAsset model, Material pill, Vector3 at)
    {
        var tablet = model.InstantiatePart("Tablet", Root.transform);
        if (tablet != null)
        {
            tablet.GetComponent<MeshRenderer>().sharedMaterial = pill;
        }
        else
        {
            tablet = VisualKit.Part(Root.transform, PrimitiveType.Cylinder, pill, Vector3.zero,
                new Vector3(0.02f, 0.003f, 0.02f)).transform;
        }
        tablet.localPosition = at;
        NoShadows(tablet.gameObject);
        return tablet;
    }

    private static void Paint(System.Collections.Generic.Dictionary<string, Transform> parts,
        string name, Material material)
    {
        if (parts.TryGetValue(name, out var part))
            part.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>A point along the fall path, by how far along it is.</summary>
    /// <remarks>t is a fraction of the path's whole length.</remarks>
    private Vector3 Along(float t)
    {
        // Turns t into a distance, then finds the first stretch whose end reaches it; the last
        // stretch takes anything left over from rounding. The span floor avoids dividing by zero
        // when two points coincide. For example, lengths [0, 0.1, 0.3, 0.4] and t = 0.5 give a
        // distance of 0.2, which lands halfway between path[1] and path[2].
        var distance = Mathf.Clamp01(t) * pathLength[^1];
        for (var i = 1; i < path.Length; i++)
        {
            if (distance <= pathLength[i] || i == path.Length - 1)
            {
                var span = Mathf.Max(0.00001f, pathLength[i] - pathLength[i - 1]);
                return Vector3.Lerp(path[i - 1], path[i], Mathf.Clamp01((distance - pathLength[i - 1]) / span));
            }
        }
        return path[^1];
    }

    public override void Animate(MachineState state, float progress, float stateTime, float time, float dt)
    {
        // During Starting the turret speed goes through Ease over the first 2.5 seconds; it is
        // zero outside Starting and Running.
        var ramp = state == MachineState.Starting ? Ease(stateTime / 2.5f) : 1f;
        var cycling = state is MachineState.Starting or MachineState.Running;
        var pressing = state == MachineState.Running;

        ready.Set(state switch { MachineState.Idle => 0.55f, MachineState.Done => Blink(time, 1.2f) ? 1f : 0.2f, _ => 0f });
        running.Set(state == MachineState.Starting ? (Blink(time, 6f) ? 1f : 0.15f) : pressing ? 1f : 0f);
        // The warning lamp blinks only in the first 1.5 seconds of Starting.
        warning.Set(state == MachineState.Starting && stateTime < 1.5f && Blink(time, 4f) ? 1f : 0f);

        switch (state)
        {
            case MachineState.Starting: leds.Chase(stateTime); break;
            case MachineState.Running: leds.ShowProgress(progress, time, true); break;
            case MachineState.Done: leds.All(Blink(time, 1.2f) ? 1f : 0.4f); break;
            default: leds.All(0f); break;
        }

        spin.Tick(dt, cycling ? ramp : 0f);

        // The angle is read back after the spinner has moved the turret, so the punches follow
        // however far it has turned.
        var heading = turret.localEulerAngles.y * Mathf.Deg2Rad; // turret angle now
        for (var i = 0; i < PunchCount; i++)
        {
            var angle = i * Mathf.PI * 2f / PunchCount;
            // The sixth power of the clipped cosine gives a sharp dip. A punch at cosine 1 drops
            // the full dipDepth, one at cosine 0.5 drops about 1.6% of it, and punches on the far
            // half do not drop. This runs in every state.
            var dip = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(angle + heading)), 6f) * dipDepth;
            punches[i].localPosition = new Vector3(
                Mathf.Sin(angle) * ringRadius, restY - dip, Mathf.Cos(angle) * ringRadius);
        }

        // --- Tablets falling out the die, spaced down the path ----------------
        if (pressing) phase = Mathf.Repeat(phase + dt * 0.7f, 1f);
        for (var i = 0; i < Falling; i++)
        {
            var tablet = falling[i];
            if (tablet.gameObject.activeSelf != pressing) tablet.gameObject.SetActive(pressing);
            if (!pressing) continue;

            // Phase advances 0.7 of the path per second. The tablets sit a quarter path apart and
            // wrap, so phase 0.9 puts tablet 1 at 0.15. Each spins 1.5 turns over the whole path.
            var at = Mathf.Repeat(phase + i / (float)Falling, 1f);
            tablet.localPosition = Along(at);
            tablet.localRotation = Quaternion.Euler(at * 540f, i * 40f, 0f);
        }

        // --- The finished tablets, banked in the tray -------------------------
        var shown = state switch
        {
            MachineState.Running => Mathf.FloorToInt(progress * TrayTablets),
            MachineState.Done => TrayTablets,
            _ => 0
        };
        // Worked: Running at progress 0.5 shows 12 tablets, Done shows all 24 and other states
        // show none. SetActive is called only when a tablet's state changes.
        for (var i = 0; i < TrayTablets; i++)
        {
            var live = i < shown;
            if (tray[i].gameObject.activeSelf != live) tray[i].gameObject.SetActive(live);
        }
    }
}
