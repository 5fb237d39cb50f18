using OpioidMod.Machines;
using UnityEngine;

namespace OpioidMod.Visuals;

/// <summary>
/// The combination machine (drying-hopper style): oxy is blended with
/// acetaminophen into Percocet, or fentanyl with heroin - two hoppers feed a
/// fast paddle mixer in a covered drum while two LED programme tiles light up.
/// </summary>
internal sealed class CombinationRig : MachineRig
{
    /// <summary>
    /// Shared brightness for the lit start button and the base of the running frame pulse, and also
    /// the fill fraction the powder rises to.
    /// </summary>
    private const float RunLevel = 0.75f;

    public static MachineRig Make()
    {
        var model = ModelAsset.Get("combination_machine");
        return model != null ? new CombinationRig(model) : new CombinationStandIn();
    }

    private static readonly Color GlassTint = new(0.86f, 0.93f, 0.97f);
    private static readonly Color Green = new(0.25f, 1f, 0.3f);
    private static readonly Color Yellow = new(1f, 0.78f, 0.1f);
    private static readonly Color Red = new(1f, 0.15f, 0.1f);
    private static readonly Color Highlight = new(0.3f, 0.9f, 1f);
    private static readonly Color Segment = new(0.3f, 0.95f, 1f);
    // The two cut powders and the late-batch blends.
    private static readonly Color OxyPowder = new(0.72f, 0.82f, 0.95f);
    private static readonly Color AcetaminophenPowder = new(0.97f, 0.97f, 0.94f);
    private static readonly Color PercocetBlend = new(0.95f, 0.95f, 0.92f);
    private static readonly Color HeroinPowder = new(0.52f, 0.4f, 0.29f);
    private static readonly Color FentanylPowder = new(0.96f, 0.96f, 0.96f);
    private static readonly Color LacedBlend = new(0.5f, 0.44f, 0.4f);

    /// <summary>
    /// Status lights and the two programme tile frames; each lamp starts from a white animated
    /// material and takes its own colour.
    /// </summary>
    private readonly Lamp ready, running, warning, percFrame, laceFrame;
    private readonly LedBar leds;
    private readonly Material screenMat, startMat, stopMat;
    private readonly Spinner agitator, swirl;
    private readonly Transform powder;
    private readonly Material powderMat;
    private readonly Transform[] streams = new Transform[2];
    private readonly Material[] streamMats = new Material[2];
    /// <summary>
    /// Local Y of each stream part as loaded; Animate uses it as the fixed top end when it scales
    /// the stream down to the powder surface.
    /// </summary>
    private readonly float[] streamTop = new float[2];
    /// <summary>
    /// Powder level 0 maps to floor.y and level 1 to full.y.
    /// </summary>
    private readonly Vector3 floor, full;
    /// <summary>
    /// -1 means no powder; Animate snaps it to 0 the first time a non-negative target appears, so
    /// the fill rises from empty.
    /// </summary>
    private float level = -1f;
    /// <summary>
    /// Last emission written for the start button, stop button and screen (indices 0, 1, 2); -1
    /// makes the first Glow call always write.
    /// </summary>
    private readonly float[] shownGlow = { -1f, -1f, -1f };

    private CombinationRig(ModelAsset model) : base("OpioidMod_CombinationMachine")
    {
        var t = Root.transform;
        ready = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Green);
        running = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Yellow);
        warning = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Red);
        percFrame = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Highlight);
        laceFrame = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Highlight);

        // Nine segments; the layout below spaces them evenly between two anchors, so the count
        // also sets their pitch.
        var bars = new Lamp[9];
        for (int i = 0; i < bars.Length; i++)
            bars[i] = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Segment);
        leds = new LedBar(bars);
        powderMat = Own(VisualKit.Animated(PercocetBlend, 0.1f));

        var steel = VisualKit.Solid(new Color(0.74f, 0.76f, 0.79f), 0.8f);

        var parts = model.Instantiate(t);
        Paint(parts, "LampRed", warning.MaterialForPart);
        Paint(parts, "LampYellow", running.MaterialForPart);
        Paint(parts, "LampGreen", ready.MaterialForPart);
        Paint(parts, "Glass", VisualKit.Glass(GlassTint, 0.14f, 0.95f));
        Paint(parts, "PortRim", steel);
        Paint(parts, "Agitator", steel);
        Paint(parts, "Liner", VisualKit.Solid(new Color(0.2f, 0.21f, 0.22f), 0.5f));
        Paint(parts, "Powder", powderMat);
        // These parts cast no shadows; names missing from the model are skipped.
        foreach (var name in new[] { "Glass", "Liner", "Powder", "StreamA", "StreamB", "Agitator" })
            if (parts.TryGetValue(name, out var keep)) NoShadows(keep.gameObject);

        screenMat = Glowing(parts, "Screen", model.Material);
        startMat = Glowing(parts, "ButtonStart", model.Material);
        stopMat = Glowing(parts, "ButtonStop", model.Material);
        Frame(model, "prog_percocet", percFrame);
        Frame(model, "prog_laced", laceFrame);

        // Segments are built only when both bar anchors exist, oriented by the left anchor's
        // facing. With 9 bars the pitch is span/8, segment i sits i/8 of the way along, its width
        // is 0.8 of the pitch to leave gaps, and it is pushed 0.0015 out along the facing so it
        // sits in front of the panel.
        if (model.TryAnchor("bar_left", out var barLeft, out var barFacing) &&
            model.TryAnchor("bar_right", out var barRight, out _))
        {
            var span = barRight - barLeft;
            var pitch = span.magnitude / (bars.Length - 1);
            for (int i = 0; i < bars.Length; i++)
            {
                var p = Vector3.Lerp(barLeft, barRight, i / (float)(bars.Length - 1)) + barFacing * 0.0015f;
                var seg = VisualKit.Part(t, PrimitiveType.Cube, bars[i].MaterialForPart,
                    p, new Vector3(pitch * 0.8f, 0.007f, 0.0015f));
                seg.transform.localRotation = Quaternion.LookRotation(barFacing, Vector3.up);
                NoShadows(seg);
            }
        }

        // Indexed directly, so the model must contain Agitator and Powder parts.
        agitator = new Spinner(parts["Agitator"], Vector3.up, 140f); // fast paddle mixing
        powder = parts["Powder"];
        swirl = new Spinner(powder, Vector3.up, 60f);
        model.TryAnchor("powder_floor", out floor, out _);
        model.TryAnchor("powder_full", out full, out _);

        string[] gates = { "StreamA", "StreamB" };
        for (int i = 0; i < 2; i++)
        {
            // The material is created even when the stream part is missing; streams[i] then stays
            // null and Animate skips that slot.
            streamMats[i] = Own(VisualKit.Animated(Color.white, 0.1f));
            if (!parts.TryGetValue(gates[i], out var stream)) continue;
            stream.GetComponent<MeshRenderer>().sharedMaterial = streamMats[i];
            streamTop[i] = stream.localPosition.y;
            // Hidden until Animate opens the drain window at the start of a batch.
            stream.gameObject.SetActive(false);
            streams[i] = stream;
        }
        // Applies the idle look before the first frame; dt 0 makes the powder level snap rather
        // than move.
        Animate(MachineState.Idle, 0, 0, 0, 0);
    }

    private static void Paint(System.Collections.Generic.Dictionary<string, Transform> parts, string name, Material material)
    {
        if (parts.TryGetValue(name, out var part)) part.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// Gives the part its own glowing copy of the model material so emission changes stay on that
    /// part; returns null when the part is missing, which Glow accepts.
    /// </summary>
    private Material Glowing(System.Collections.Generic.Dictionary<string, Transform> parts, string name, Material source)
    {
        if (!parts.TryGetValue(name, out var part)) return null;
        var material = Own(VisualKit.GlowingCopy(source, "OpioidMod_Combination_" + name));
        part.GetComponent<MeshRenderer>().sharedMaterial = material;
        return material;
    }

    /// <summary>
    /// Draws four thin bars around the rectangle between anchor_min and anchor_max, measured in
    /// local x and y. Min and Max reorder the corners so swapped anchors still work, and the
    /// horizontal bars are lengthened by grow so the corners overlap.
    /// </summary>
    private void Frame(ModelAsset model, string anchor, Lamp lamp)
    {
        if (!model.TryAnchor(anchor + "_min", out var min, out var facing) ||
            !model.TryAnchor(anchor + "_max", out var max, out _)) return;
        var lo = Vector3.Min(min, max);
        var hi = Vector3.Max(min, max);
        var mid = (lo + hi) / 2 + facing * 0.0015f;
        var width = hi.x - lo.x;
        var height = hi.y - lo.y;
        const float grow = 0.0025f;
        var flat = Quaternion.LookRotation(facing, Vector3.up);
        foreach (var (pos, size) in new[]
        {
            (new Vector3(mid.x, hi.y, mid.z), new Vector3(width + grow, grow, 0.0015f)),
            (new Vector3(mid.x, lo.y, mid.z), new Vector3(width + grow, grow, 0.0015f)),
            (new Vector3(lo.x, mid.y, mid.z), new Vector3(grow, height, 0.0015f)),
            (new Vector3(hi.x, mid.y, mid.z), new Vector3(grow, height, 0.0015f)),
        })
        {
            var b = VisualKit.Part(Root.transform, PrimitiveType.Cube, lamp.MaterialForPart, pos, size);
            b.transform.localRotation = flat;
            NoShadows(b);
        }
    }

    /// <summary>
    /// Writes emission only when the value moves more than 0.01 from the last write; a steady 0.75
    /// while running is written once and then skipped.
    /// </summary>
    private void Glow(int index, Material material, float value)
    {
        if (material != null && Mathf.Abs(value - shownGlow[index]) > 0.01f)
        {
            shownGlow[index] = value;
            VisualKit.SetEmission(material, value);
        }
    }

    private static bool Same(string a, string b) => string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);

    public override void Animate(MachineState state, float progress, float stateTime, float time, float dt)
    {
        // Starting eases run over 2.5 s of stateTime; every other state uses 1.
        float run = state == MachineState.Starting ? Ease(stateTime / 2.5f) : 1f;
        bool on = state == MachineState.Starting || state == MachineState.Running;
        // Displays query the machine while `ProductItem` is still empty, so
        // once the batch is done the output is the best clue to what ran.
        var fallback = Program == null && state == MachineState.Done &&
            (Same(Output, "opioidmod:lacedheroin") || Same(Output, "opioidmod:percocet"));
        // Laced is chosen by the laced programme id or, on the Done fallback, by laced output; any
        // other known recipe lights the Percocet tile.
        bool laced = Same(Program, "opioidmod:lacedheroin-combination") ||
            (fallback && Same(Output, "opioidmod:lacedheroin"));
        // Without a Program (and outside the Done fallback) both tiles stay dark and the powder
        // keeps its last colour.
        bool recipeKnown = Program != null || fallback;

        // Green lamp: steady 0.55 in Idle, blinking between 1 and 0.2 at Done, off otherwise.
        ready.Set(state == MachineState.Idle ? 0.55f : state == MachineState.Done ? (Blink(time, 1.2f) ? 1f : 0.2f) : 0f);
        running.Set(state == MachineState.Running ? 1f :
                    state == MachineState.Starting ? (Blink(time, 6f) ? 1f : 0.15f) : 0f);
        // The red lamp blinks only during the first 1.5 s of Starting.
        warning.Set(state == MachineState.Starting && stateTime < 1.5f && Blink(time, 4f) ? 1f : 0f);

        Glow(0, startMat, on ? RunLevel : 0.08f);
        Glow(1, stopMat, on ? 0.08f : 0.45f);
        // During Starting the screen ramps from 0.35 to 0.8 as run goes from 0 to 1, meeting the
        // Running value.
        Glow(2, screenMat, state == MachineState.Starting ? 0.35f + 0.45f * run :
                state == MachineState.Running ? 0.8f : state == MachineState.Done ? 0.7f : 0.3f);

        // While running, the frame pulses 0.75 ± 0.25, between 0.5 and 1.
        float frame = state == MachineState.Starting ? (Blink(time, 5f) ? 1f : 0.2f) :
            state == MachineState.Running ? RunLevel + 0.25f * Mathf.Sin(time * 3f) :
            state == MachineState.Done ? (Blink(time, 1.2f) ? 1f : 0.3f) : 0f;
        // A live programme lights its own tile; the bench shows neither.
        percFrame.Set(recipeKnown && !laced ? frame : 0f);
        laceFrame.Set(recipeKnown && laced ? frame : 0f);

        switch (state)
        {
            case MachineState.Starting: leds.Chase(stateTime); break;
            case MachineState.Running: leds.ShowProgress(progress, time, true); break;
            case MachineState.Done: leds.All(Blink(time, 1.2f) ? 1f : 0.4f); break;
            default: leds.All(0f); break;
        }

        // Target fill eases up to 0.75 during Starting, wobbles by ±0.012 while running, holds at
        // Done, and is -1 in Idle so the powder sinks out of view.
        float target = state == MachineState.Starting ? RunLevel * run :
                       state == MachineState.Running ? RunLevel + 0.012f * Mathf.Sin(time * 2.4f) :
                       state == MachineState.Done ? RunLevel : -1f;
        if (target >= 0f && level < 0f) level = 0f;
        // With dt <= 0 the level snaps to target; otherwise it moves 0.4 per second, so filling
        // from 0 to 0.75 takes about 1.9 s.
        level = dt <= 0 ? target : Mathf.MoveTowards(level, target, dt * 0.4f);

        // Powder is hidden at or below 0.003, and its Y scale is clamped to 0.003 so it never
        // reaches zero.
        var showPowder = level > 0.003f;
        if (powder.gameObject.activeSelf != showPowder) powder.gameObject.SetActive(showPowder);
        powder.localScale = new Vector3(1f, Mathf.Max(0.003f, level), 1f);
        if (recipeKnown)
        {
            // The start colour sits 20% of the way from the first powder to the second; blend
            // follows eased progress and reaches the finished blend at Done.
            var start = laced ? Color.Lerp(HeroinPowder, FentanylPowder, 0.2f) : Color.Lerp(OxyPowder, AcetaminophenPowder, 0.2f);
            var end = laced ? LacedBlend : PercocetBlend;
            float blend = state == MachineState.Running ? Ease(progress) : state == MachineState.Done ? 1 : 0;
            VisualKit.SetBaseColor(powderMat, Color.Lerp(start, end, blend));
        }
        agitator.Tick(dt, on ? run : 0);
        swirl.Tick(dt, on ? run : 0);

        // Feed streams show only during the first 2.4 s of Starting.
        bool drain = state == MachineState.Starting && stateTime < 2.4f;
        // Height of the powder surface; a negative level is clamped so the surface stays at the
        // floor.
        float top = floor.y + Mathf.Max(0f, level) * (full.y - floor.y);
        for (int i = 0; i < 2; i++)
        {
            var stream = streams[i];
            if (stream == null) continue;
            if (stream.gameObject.activeSelf != drain) stream.gameObject.SetActive(drain);
            if (!drain) continue;
            var colour = i == 0 ? (laced ? HeroinPowder : OxyPowder) : (laced ? FentanylPowder : AcetaminophenPowder);
            VisualKit.SetBaseColor(streamMats[i], colour);
            float gap = streamTop[i] - floor.y;
            // Scales the stream to reach from its top down to the surface. With streamTop 1.0,
            // floor 0.5 and top 0.6, amount = 0.4 / 0.5 = 0.8, so the streams shorten as the
            // powder rises; a non-positive gap keeps full length.
            float amount = gap <= 0f ? 1f : Mathf.Clamp01((streamTop[i] - top) / gap);
            // Width flickers between 0.75 and 1.25, and the phase offset of 2 per index keeps the
            // two streams out of step.
            float shimmer = 1f + 0.25f * Mathf.Sin(time * 23f + i * 2f);
            stream.localScale = new Vector3(shimmer, amount, shimmer);
        }
    }
}
