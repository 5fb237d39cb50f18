using UnityEngine;

namespace OpioidMod.Visuals;

/// <summary>
/// The Pharmaceutical Mixer: a glass mixing bowl on a cabinet with a paddle driven from the lid.
/// Pharmaceutical Base and Tablet Filler pour in from two feed pipes as a cycle starts, the paddle
/// turns the powder bed until the two shades become one Tablet Blend, and the panel's lamps and
/// LED bar show the state. Built from the "pharma_mixer" model when it loads, otherwise from
/// simple shapes.
/// </summary>
internal sealed class PharmaMixerRig : MachineRig
{
    private const float RunLevel = 0.8f;
    /// <summary>How long the two powders pour in after a start.</summary>
    private const float PourSeconds = 2.4f;

    // The stand-in's bowl, in the rig's own space.
    private const float BowlX = -0.2f;
    private const float BowlFloor = 0.935f;
    private const float BowlDepth = 0.3f;
    private const float LidUnderside = 1.27f;

    private static readonly Color GlassTint = new(0.86f, 0.93f, 0.97f);
    private static readonly Color Green = new(0.25f, 1f, 0.3f);
    private static readonly Color Yellow = new(1f, 0.78f, 0.1f);
    private static readonly Color Red = new(1f, 0.15f, 0.1f);
    private static readonly Color Segment = new(0.35f, 1f, 0.45f);
    // The two ingredients and what they make, in the shades their items are tinted.
    private static readonly Color BasePowder = new(0.9f, 0.92f, 0.96f);
    private static readonly Color FillerPowder = new(0.9f, 0.88f, 0.8f);
    private static readonly Color Blend = new(0.95f, 0.95f, 0.97f);

    private readonly Lamp ready, running, warning;
    private readonly LedBar leds;
    private readonly Material screenMat;
    private readonly Spinner paddle;
    private readonly Transform powder;
    private readonly Material powderMat;
    private readonly Transform[] streams = new Transform[2];
    private readonly float[] streamTop = new float[2];
    private readonly Vector3 floor, full;
    private readonly Smoke dust;
    private float level = -1f;
    private float shownScreen = -1f;

    public PharmaMixerRig() : base("OpioidMod_PharmaMixer")
    {
        var t = Root.transform;

        // Each lamp owns its own material, so one lamp's brightness never shows on another.
        ready = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Green);
        running = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Yellow);
        warning = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Red);
        var bars = new Lamp[9];
        for (int i = 0; i < bars.Length; i++)
            bars[i] = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Segment);
        leds = new LedBar(bars);
        powderMat = Own(VisualKit.Animated(Color.Lerp(BasePowder, FillerPowder, 0.5f), 0.1f));
        Material[] streamMats = { VisualKit.Solid(BasePowder, 0.1f), VisualKit.Solid(FillerPowder, 0.1f) };

        var model = ModelAsset.Get("pharma_mixer");
        if (model != null)
        {
            var steel = VisualKit.Solid(new Color(0.74f, 0.76f, 0.79f), 0.8f);
            var parts = model.Instantiate(t);
            Paint(parts, "LampGreen", ready.MaterialForPart);
            Paint(parts, "LampYellow", running.MaterialForPart);
            Paint(parts, "LampRed", warning.MaterialForPart);
            Paint(parts, "Glass", VisualKit.Glass(GlassTint, 0.14f, 0.95f));
            Paint(parts, "Paddle", steel);
            Paint(parts, "Powder", powderMat);
            foreach (var name in new[] { "Glass", "Powder", "Paddle", "StreamA", "StreamB" })
                if (parts.TryGetValue(name, out var keep)) NoShadows(keep.gameObject);
            screenMat = Glowing(parts, "Screen", model.Material);

            if (model.TryAnchor("bar_left", out var barLeft, out var barFacing) &&
                model.TryAnchor("bar_right", out var barRight, out _))
            {
                var span = barRight - barLeft;
                // Nine segments span eight gaps; each is 80% of the pitch wide, leaving a visible
                // gap between them.
                var pitch = span.magnitude / (bars.Length - 1);
                for (int i = 0; i < bars.Length; i++)
                {
                    // Pushed 2 mm out along the panel's facing so the segments sit proud of it.
                    var p = Vector3.Lerp(barLeft, barRight, i / (float)(bars.Length - 1)) + barFacing * 0.002f;
                    var seg = VisualKit.Part(t, PrimitiveType.Cube, bars[i].MaterialForPart,
                        p, new Vector3(pitch * 0.8f, 0.018f, 0.002f));
                    seg.transform.localRotation = Quaternion.LookRotation(barFacing, Vector3.up);
                    NoShadows(seg);
                }
            }

            // An empty group stands in for a moving part the model lacks, so the rig still runs.
            paddle = new Spinner(parts.TryGetValue("Paddle", out var blades) ? blades : Group(t, "Paddle", Vector3.zero),
                Vector3.up, 220f);
            powder = parts.TryGetValue("Powder", out var bed) ? bed : Group(t, "Powder", Vector3.zero);
            model.TryAnchor("powder_floor", out floor, out _);
            model.TryAnchor("powder_full", out full, out _);

            string[] gates = { "StreamA", "StreamB" };
            for (int i = 0; i < 2; i++)
            {
                // A missing stream leaves its slot empty; Animate skips empty slots.
                if (!parts.TryGetValue(gates[i], out var stream)) continue;
                stream.GetComponent<MeshRenderer>().sharedMaterial = streamMats[i];
                // The stream hangs from its pivot, which marks the top of the fall.
                streamTop[i] = stream.localPosition.y;
                stream.gameObject.SetActive(false);
                streams[i] = stream;
            }
        }
        else
        {
            BuildStandIn(bars, streamMats, out paddle, out powder);
            floor = new Vector3(BowlX, BowlFloor, 0f);
            full = new Vector3(BowlX, BowlFloor + BowlDepth, 0f);
        }

        // Powder thrown up where the feeds land, a little under the lid.
        dust = new Smoke(t, SmokeKind.Dust, full + new Vector3(0f, 0.02f, 0f), 0.16f, 0.08f, 1.6f, 0.06f, 35f);

        // Applies the idle look at once, so nothing shows an in-between state before the first
        // real update.
        Animate(MachineState.Idle, 0f, 0f, 0f, 0f);
    }

    private static void Paint(System.Collections.Generic.Dictionary<string, Transform> parts, string name, Material material)
    {
        if (parts.TryGetValue(name, out var part)) part.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    private Material Glowing(System.Collections.Generic.Dictionary<string, Transform> parts, string name, Material source)
    {
        if (!parts.TryGetValue(name, out var part)) return null;
        var material = Own(VisualKit.GlowingCopy(source, "OpioidMod_PharmaMixer_" + name));
        part.GetComponent<MeshRenderer>().sharedMaterial = material;
        return material;
    }

    /// <summary>The fallback: a cabinet with a glass bowl on top, a lid motor, two feed pipes and a
    /// front panel.</summary>
    private void BuildStandIn(Lamp[] segments, Material[] streamMats, out Spinner blades, out Transform bed)
    {
        var t = Root.transform;
        var whitePaint = VisualKit.Solid(new Color(0.94f, 0.95f, 0.96f), 0.4f);
        var steel = VisualKit.Solid(new Color(0.74f, 0.76f, 0.79f), 0.8f);
        var steelDark = VisualKit.Solid(new Color(0.36f, 0.38f, 0.42f), 0.5f);
        var band = VisualKit.Solid(new Color(0.2f, 0.45f, 0.75f), 0.4f);
        var glass = VisualKit.Glass(GlassTint, 0.2f, 0.9f);

        // Cabinet, 0.9 tall, with a blue band round its top edge.
        Box(t, whitePaint, 0f, 0.45f, 0f, 1.2f, 0.9f, 0.7f);
        Box(t, band, 0f, 0.9f, 0f, 1.22f, 0.03f, 0.72f);
        Box(t, steelDark, 0f, 0.03f, 0.352f, 1.18f, 0.06f, 0.01f);

        // The bowl: a steel foot, the glass wall, the lid and the motor on it.
        Column(t, steelDark, BowlX, 0.9f, 0f, 0.6f, BowlFloor - 0.9f);
        NoShadows(Column(t, glass, BowlX, BowlFloor, 0f, 0.56f, LidUnderside - BowlFloor));
        Column(t, steel, BowlX, LidUnderside, 0f, 0.6f, 0.03f);
        Column(t, steelDark, BowlX, LidUnderside + 0.03f, 0f, 0.16f, 0.18f);

        // The powder bed grows up from the floor: its group is scaled in height by the level.
        bed = Group(t, "Powder", new Vector3(BowlX, BowlFloor, 0f));
        NoShadows(Column(bed, powderMat, 0f, 0f, 0f, 0.52f, BowlDepth));

        // Paddle: a shaft down from the lid with two crossed blades just off the floor.
        var arm = Group(t, "Paddle", new Vector3(BowlX, BowlFloor + 0.03f, 0f));
        Column(arm, steel, 0f, 0f, 0f, 0.03f, LidUnderside - BowlFloor - 0.03f);
        Box(arm, steel, 0f, 0.02f, 0f, 0.46f, 0.025f, 0.06f);
        Box(arm, steel, 0f, 0.02f, 0f, 0.06f, 0.025f, 0.46f);
        // A scraper arm above the full bed, so the turning shows while the blades are buried.
        Box(arm, steel, 0f, 0.27f, 0f, 0.4f, 0.02f, 0.04f);
        blades = new Spinner(arm, Vector3.up, 220f);

        // Two feed pipes through the lid, each under a hopper banded in its powder's shade, and the
        // stream that falls from it, hung from the lid so shortening it lifts its lower end.
        float[] feeds = { BowlX - 0.13f, BowlX + 0.13f };
        for (int i = 0; i < 2; i++)
        {
            float x = feeds[i];
            Column(t, steel, x, LidUnderside + 0.03f, -0.1f, 0.05f, 0.35f);
            Column(t, whitePaint, x, LidUnderside + 0.38f, -0.1f, 0.2f, 0.16f);
            Column(t, streamMats[i], x, LidUnderside + 0.54f, -0.1f, 0.21f, 0.02f);

            var fall = LidUnderside - BowlFloor;
            var stream = Group(t, "Stream", new Vector3(x, LidUnderside, -0.1f));
            NoShadows(VisualKit.Part(stream, PrimitiveType.Cylinder, streamMats[i],
                new Vector3(0f, -fall / 2f, 0f), new Vector3(0.022f, fall / 2f, 0.022f)));
            streamTop[i] = LidUnderside;
            stream.gameObject.SetActive(false);
            streams[i] = stream;
        }

        // Front panel on the right: three lamps over the LED bar.
        Box(t, steelDark, 0.3f, 0.62f, 0.352f, 0.44f, 0.36f, 0.01f);
        Disc(t, ready.MaterialForPart, 0.16f, 0.72f, 0.36f, 0.04f, 0.012f);
        Disc(t, running.MaterialForPart, 0.22f, 0.72f, 0.36f, 0.04f, 0.012f);
        Disc(t, warning.MaterialForPart, 0.28f, 0.72f, 0.36f, 0.04f, 0.012f);
        for (int k = 0; k < segments.Length; k++)
            NoShadows(Box(t, segments[k].MaterialForPart, 0.14f + k * 0.032f, 0.58f, 0.36f, 0.026f, 0.02f, 0.006f));
    }

    public override void Animate(MachineState state, float progress, float stateTime, float time, float dt)
    {
        // Start-up eases in over 2.5 s; every other state is at full strength.
        float run = state == MachineState.Starting ? Ease(stateTime / 2.5f) : 1f;
        bool on = state == MachineState.Starting || state == MachineState.Running;

        ready.Set(state == MachineState.Idle ? 0.55f : state == MachineState.Done ? (Blink(time, 1.2f) ? 1f : 0.2f) : 0f);
        running.Set(state == MachineState.Running ? 1f :
                    state == MachineState.Starting ? (Blink(time, 6f) ? 1f : 0.15f) : 0f);
        // The red lamp blinks only for the first 1.5 s of a start.
        warning.Set(state == MachineState.Starting && stateTime < 1.5f && Blink(time, 4f) ? 1f : 0f);

        switch (state)
        {
            case MachineState.Starting: leds.Chase(stateTime); break;
            case MachineState.Running: leds.ShowProgress(progress, time, true); break;
            case MachineState.Done: leds.All(Blink(time, 1.2f) ? 1f : 0.4f); break;
            default: leds.All(0f); break;
        }

        if (screenMat != null)
        {
            float screen = state == MachineState.Starting ? 0.35f + 0.45f * run :
                state == MachineState.Running ? 0.8f : state == MachineState.Done ? 0.7f : 0.3f;
            // Changes of a hundredth or less aren't written, to spare an emission write a frame.
            if (Mathf.Abs(screen - shownScreen) > 0.01f)
            {
                shownScreen = screen;
                VisualKit.SetEmission(screenMat, screen);
            }
        }

        // The bed rises to the run level as the powders pour in, stirs a little while mixing,
        // stays full when done and drains once the batch is taken. -1 marks an empty bowl.
        float target = state == MachineState.Starting ? RunLevel * run :
                       state == MachineState.Running ? RunLevel + 0.01f * Mathf.Sin(time * 2.2f) :
                       state == MachineState.Done ? RunLevel : -1f;
        // Snapped from the empty marker to 0 first, so the bed rises from the floor.
        if (target >= 0f && level < 0f) level = 0f;
        // 0.4 of the bowl a second, so filling to 0.8 takes 2 s; a dt of 0 snaps to the target.
        level = dt <= 0f ? target : Mathf.MoveTowards(level, target, dt * 0.4f);
        var showPowder = level > 0.003f;
        if (powder.gameObject.activeSelf != showPowder) powder.gameObject.SetActive(showPowder);
        powder.localScale = new Vector3(1f, Mathf.Max(0.003f, level), 1f);

        // Half base, half filler as it goes in; one even blend by the end of the run. An idle
        // bowl keeps the last shade while it drains.
        var unmixed = Color.Lerp(BasePowder, FillerPowder, 0.5f);
        if (state == MachineState.Starting) VisualKit.SetBaseColor(powderMat, unmixed);
        else if (state == MachineState.Running) VisualKit.SetBaseColor(powderMat, Color.Lerp(unmixed, Blend, Ease(progress)));
        else if (state == MachineState.Done) VisualKit.SetBaseColor(powderMat, Blend);

        paddle.Tick(dt, on ? run : 0f);

        // The feeds pour only at the start, shortening as the bed rises toward them.
        bool pouring = state == MachineState.Starting && stateTime < PourSeconds;
        float top = floor.y + Mathf.Max(0f, level) * (full.y - floor.y);
        for (int i = 0; i < 2; i++)
        {
            var stream = streams[i];
            if (stream == null) continue;
            if (stream.gameObject.activeSelf != pouring) stream.gameObject.SetActive(pouring);
            if (!pouring) continue;
            float gap = streamTop[i] - floor.y;
            // A stream whose top is at or below the floor keeps its full length.
            float amount = gap <= 0f ? 1f : Mathf.Clamp01((streamTop[i] - top) / gap);
            float shimmer = 1f + 0.2f * Mathf.Sin(time * 21f + i * 2f);
            stream.localScale = new Vector3(shimmer, amount, shimmer);
        }
        dust.Tick(dt, pouring ? 6f : 0f);
    }
}
