using System.Collections.Generic;
using UnityEngine;

namespace OpioidMod.Visuals;

/// <summary>
/// The industrial refinery model: a kettle with a viewing window, a control panel that lights by state,
/// gauges for pressure and temperature, LED bars for the operating points and the batch, and a rotating
/// beacon that turns while a run is active.
/// </summary>
internal sealed class IndustrialRefineryRig : MachineRig
{
    public static MachineRig Make()
    {
        ModelAsset? model = ModelAsset.Get("industrial_refinery");
        return model == null ? new IndustrialRefineryStandIn() : new IndustrialRefineryRig(model);
    }

    private static readonly Color GlassTint = new Color(0.86f, 0.92f, 0.95f);
    private static readonly Color Green = new Color(0.25f, 1f, 0.3f);
    private static readonly Color Yellow = new Color(1f, 0.78f, 0.1f);
    private static readonly Color Red = new Color(1f, 0.15f, 0.1f);
    private static readonly Color Amber = new Color(1f, 0.58f, 0.08f);
    private static readonly Color PressureBar = new Color(1f, 0.72f, 0.2f);
    private static readonly Color TempBar = new Color(1f, 0.42f, 0.18f);
    private static readonly Color BatchBar = new Color(0.3f, 1f, 0.45f);
    private static readonly Color Morphine = new Color(0.86f, 0.72f, 0.44f);
    private static readonly Color Heroin = new Color(0.4f, 0.24f, 0.11f);
    private static readonly Color Heat = new Color(1f, 0.55f, 0.25f);

    private readonly Lamp ready;
    private readonly Lamp running;
    private readonly Lamp warning;
    private readonly Lamp beaconLamp;
    private readonly LedBar pressureBar;
    private readonly LedBar tempBar;
    private readonly LedBar batchBar;
    private readonly Material? screenMat;
    private readonly Material? domeMat;
    private readonly Spinner agitator;
    private readonly Spinner swirl;
    private readonly Spinner beacon;

    private readonly Transform liquid;
    private readonly Material liquidMat;
    private readonly Vector3 floor;
    private readonly Vector3 full;
    private readonly Vector3 centre;
    private readonly float runLevel;
    private readonly Transform[] boils;
    private readonly Vector3[] boilSpots;
    private readonly Transform? pressureNeedle;
    private readonly Transform? tempNeedle;
    private readonly Smoke steam;
    private readonly Light? cellLight;
    private readonly Light? beaconLight;
    private readonly Transform beaconRotor;
    /// <summary>
    /// A negative level means no liquid. Animate lifts it to 0 before rising toward a non-negative
    /// target, and hides the liquid while the level is at or below 0.003.
    /// </summary>
    private float level = -1f;
    private float pressure;
    private float temperature;
    /// <summary>
    /// Starting at -1 forces the first Animate to write emission, since every screen value (0.1 to
    /// 0.8) differs from -1 by more than 0.01.
    /// </summary>
    private float screenShown = -1f;

    private IndustrialRefineryRig(ModelAsset model) : base("OpioidMod_IndustrialRefinery")
    {
        Transform root = Root.transform;
        ready = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Green);
        running = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Yellow);
        warning = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Red);
        beaconLamp = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Amber);
        liquidMat = Own(VisualKit.Animated(Morphine, 0.85f));
        Material metal = VisualKit.Solid(new Color(0.7f, 0.72f, 0.75f), 0.75f);
        Material dark = VisualKit.Solid(new Color(0.19f, 0.2f, 0.21f), 0.5f);

        var parts = model.Instantiate(root);
        Paint(parts, "ButtonGreen", ready.MaterialForPart);
        Paint(parts, "ButtonYellow", running.MaterialForPart);
        Paint(parts, "ButtonRed", warning.MaterialForPart);
        Paint(parts, "Glass", VisualKit.Glass(GlassTint, 0.14f, 0.95f));
        Paint(parts, "Tunnel", dark);
        Paint(parts, "Liner", dark);
        Paint(parts, "Liquid", liquidMat);
        Paint(parts, "Agitator", metal);
        Paint(parts, "Fittings", metal);
        Paint(parts, "BeaconBase", VisualKit.Solid(new Color(0.06f, 0.06f, 0.065f), 0.4f));
        Paint(parts, "BeaconRotor", beaconLamp.MaterialForPart);
        // The dome gets its own animated glass material, held in domeMat so Animate can drive its
        // glow; without a BeaconDome part, domeMat stays null and those updates are skipped.
        if (parts.TryGetValue("BeaconDome", out Transform? dome))
        {
            domeMat = Own(VisualKit.AnimatedGlass(Amber, 0.55f, 0.9f));
            dome.GetComponent<MeshRenderer>().sharedMaterial = domeMat;
            NoShadows(dome.gameObject);
        }
        foreach (string name in new[] { "Glass", "Liner", "Liquid", "Tunnel", "Agitator" })
        {
            if (parts.TryGetValue(name, out Transform? casts)) NoShadows(casts.gameObject);
        }

        if (parts.TryGetValue("Screen", out Transform? screen))
        {
            // The screen gets a separate material built from the model's material, kept in
            // screenMat so Animate can change its emission alone.
            screenMat = Own(VisualKit.GlowingCopy(model.Material, "OpioidMod_IndustrialRefinery_Screen"));
            screen.GetComponent<MeshRenderer>().sharedMaterial = screenMat;
        }
        pressureBar = Bar(model, "pressure", PressureBar);
        tempBar = Bar(model, "temp", TempBar);
        batchBar = Bar(model, "batch", BatchBar);

        // Unlike Paint's TryGetValue, this indexer throws KeyNotFoundException if the model has no
        // Liquid part; the same holds for Agitator and BeaconRotor.
        liquid = parts["Liquid"];
        agitator = new Spinner(parts["Agitator"], Vector3.up, 110f);
        swirl = new Spinner(liquid, Vector3.up, 40f);
        model.TryAnchor("liquid_floor", out floor, out _);
        model.TryAnchor("liquid_full", out full, out _);
        model.TryAnchor("liquid_edge", out Vector3 wall, out _);
        model.TryAnchor("liquid_run", out Vector3 run, out _);
        model.TryAnchor("window", out Vector3 sight, out _);
        // The run height as a fraction of the floor-to-full span; for example floor 0, full 0.5
        // and run 0.3 give 0.6. The 0.01 floor on the divisor avoids dividing by zero or a
        // negative span, and the clamp keeps the result in 0 to 1.
        runLevel = Mathf.Clamp01((run.y - floor.y) / Mathf.Max(0.01f, full.y - floor.y));
        centre = floor;
        // Radius is the horizontal distance from floor to the edge anchor; toWindow is the
        // horizontal unit direction toward the window, so bubbles gather on the side facing the
        // viewer.
        float radius = new Vector2(wall.x - floor.x, wall.z - floor.z).magnitude;
        Vector3 toWindow = new Vector3(sight.x - floor.x, 0f, sight.z - floor.z).normalized;

        Material bubbleMat = Own(VisualKit.AnimatedGlass(new Color(0.95f, 0.85f, 0.65f), 0.6f, 0.9f));
        boils = new Transform[8];
        boilSpots = new Vector3[8];
        for (int i = 0; i < boils.Length; i++)
        {
            // Spreads the eight bearings evenly from -0.7 to 0.7 radians (about ±40 degrees): i =
            // 0 gives -0.7 and i = 7 gives 0.7.
            float bearing = ((i / (boils.Length - 1f)) - 0.5f) * 1.4f;
            Vector3 direction = Quaternion.Euler(0f, bearing * Mathf.Rad2Deg, 0f) * toWindow;
            // (i * 37 % 10) scatters the distances: for i = 0 to 7 it yields 0, 7, 4, 1, 8, 5, 2,
            // 9, so bubbles sit between 0.45 and 0.81 of the radius from the centre.
            boilSpots[i] = direction * radius * (0.45f + 0.4f * (i * 37 % 10) / 10f);
            // Bubbles start hidden at the floor; Animate positions and shows them only while
            // Running.
            GameObject bubble = Ball(root, bubbleMat, floor.x, floor.y, floor.z, 0.02f);
            NoShadows(bubble);
            bubble.SetActive(false);
            boils[i] = bubble.transform;
        }
        if (model.TryAnchor("inner_light", out Vector3 bulb, out _)) cellLight = MakeLight(root, bulb, Heat, 0.8f);
        beaconRotor = parts["BeaconRotor"];
        beacon = new Spinner(beaconRotor, Vector3.up, 420f);
        if (model.TryAnchor("beacon", out Vector3 lamp, out _))
            beaconLight = MakeLight(root, lamp + new Vector3(0f, 0.02f, 0f), Amber, 1.4f);
        // The last Smoke argument is the anchor's second vector halved, with Vector3.up added.
        model.TryAnchor("steam", out Vector3 condenser, out Vector3 outlet);
        steam = new Smoke(root, SmokeKind.Steam, condenser,
            0.42f, 1f, 1.5f, 0.015f, 12f, outlet * 0.5f + Vector3.up);

        // Gauges are optional: without "refinery_gauge" both needles stay null, and Needle ignores
        // them.
        ModelAsset? gauges = ModelAsset.Get("refinery_gauge");
        if (gauges != null)
        {
            pressureNeedle = Gauge(model, gauges, "gauge_pressure", "GaugePressure", 1f);
            tempNeedle = Gauge(model, gauges, "gauge_temp", "GaugeTemp", 0.82f);
        }
        // A dt of 0 snaps every smoothed value, so the rig starts fully in its idle look.
        Animate(MachineState.Idle, 0f, 0f, 0f, 0f);
    }

    private static void Paint(Dictionary<string, Transform> parts, string name, Material material)
    {
        if (parts.TryGetValue(name, out Transform? part))
            part.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    private LedBar Bar(ModelAsset model, string name, Color colour)
    {
        // All eight lamps are made whatever happens. Beads are placed only when both end anchors
        // exist; otherwise the LedBar still sets lamp levels, but nothing shows them.
        Lamp[] cells = new Lamp[8];
        for (int i = 0; i < cells.Length; i++)
            cells[i] = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), colour);
        if (model.TryAnchor("bar_" + name + "_left", out Vector3 left, out Vector3 outward) &&
            model.TryAnchor("bar_" + name + "_right", out Vector3 right, out _))
        {
            Vector3 span = right - left;
            // Step is the spacing between bead centres, and each bead is 78% of it wide to leave
            // gaps; a span of 0.07 gives a step of 0.01 and beads 0.0078 wide.
            float step = span.magnitude / (cells.Length - 1);
            for (int i = 0; i < cells.Length; i++)
            {
                // The 0.0015 push along the outward normal puts each bead just in front of the
                // panel surface.
                Vector3 at = Vector3.Lerp(left, right, i / (cells.Length - 1f)) + outward * 0.0015f;
                GameObject bead = VisualKit.Part(Root.transform, PrimitiveType.Cube, cells[i].MaterialForPart,
                    at, new Vector3(step * 0.78f, 0.011f, 0.0015f));
                bead.transform.localRotation = Quaternion.LookRotation(outward, Vector3.up);
                NoShadows(bead);
            }
        }
        return new LedBar(cells);
    }

    private Transform? Gauge(ModelAsset model, ModelAsset gauges, string anchor, string body, float size)
    {
        // Returns null without building anything when the anchor is missing. Otherwise it builds a
        // frame at the anchor facing the anchor's second vector, scaled by size (0.82 for
        // temperature).
        if (!model.TryAnchor(anchor, out Vector3 at, out Vector3 face)) return null;
        Transform frame = Group(Root.transform, body, at);
        frame.localRotation = Quaternion.LookRotation(face, Vector3.up);
        frame.localScale = Vector3.one * size;
        gauges.InstantiatePart(body, frame);
        Transform? glass = gauges.InstantiatePart("GaugeGlass", frame);
        if (glass != null)
        {
            glass.GetComponent<MeshRenderer>().sharedMaterial = VisualKit.Glass(new Color(0.92f, 0.96f, 1f), 0.12f, 0.95f);
            NoShadows(glass.gameObject);
        }
        // The needle is what changes and belongs to the group; the case never does.
        return gauges.InstantiatePart("Needle", frame);
    }

    private static Light? MakeLight(Transform parent, Vector3 at, Color colour, float range)
    {
        // The light is created disabled at zero intensity, and SetLight switches it on later. Any
        // exception is logged and null is returned, which SetLight and the callers accept.
        try
        {
            GameObject host = new GameObject("RefineryLight");
            host.transform.SetParent(parent, false);
            host.transform.localPosition = at;
            Light light = host.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = colour;
            light.range = range;
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            light.enabled = false;
            return light;
        }
        catch (System.Exception error)
        {
            Log.Warning("Industrial Refinery: no light (" + error.Message + ").");
            return null;
        }
    }

    private static void SetLight(Light? light, float intensity)
    {
        if (light == null) return;
        // Intensities of 0.01 or less disable the component, and enabled is written only when it
        // changes.
        bool on = intensity > 0.01f;
        if (light.enabled != on) light.enabled = on;
        light.intensity = intensity;
    }

    private static void Needle(Transform? needle, float value)
    {
        // Maps 0 to 1 onto -135 to +135 degrees about z: 0 gives -135, 0.5 gives 0, 1 gives 135.
        // Values outside that range are clamped.
        if (needle != null) needle.localRotation = Quaternion.Euler(0f, 0f, -135f + 270f * Mathf.Clamp01(value));
    }

    public override void Animate(MachineState state, float progress, float stateTime, float time, float dt)
    {
        // The ramp eases in over the first 2.5 s of Starting and is 1 in every other state; it
        // scales the spin-up, fill, temperature, screen and light.
        float ramp = state == MachineState.Starting ? Ease(stateTime / 2.5f) : 1f;
        bool active = state == MachineState.Starting || state == MachineState.Running;

        ready.Set(state == MachineState.Idle ? 0.55f :
                  state == MachineState.Done ? (Blink(time, 1.2f) ? 1f : 0.2f) : 0f);
        running.Set(state == MachineState.Running ? 1f :
                    state == MachineState.Starting ? (Blink(time, 6f) ? 1f : 0.15f) : 0f);
        // The warning lamp blinks only during the first 1.5 s of Starting.
        warning.Set(state == MachineState.Starting && stateTime < 1.5f && Blink(time, 4f) ? 1f : 0f);

        beacon.Tick(dt, active ? 1f : 0f);
        float flash = 0f;
        if (active)
        {
            // The fourth power of the cosine of the rotor's yaw narrows the bright pulse: yaw 0
            // gives flash 1, yaw 45° gives 0.25 + 0.75 × 0.25 = 0.4375, and from 90° to 270° the
            // flash stays at 0.25.
            float facing = Mathf.Cos(beaconRotor.localEulerAngles.y * Mathf.Deg2Rad);
            flash = 0.25f + 0.75f * Mathf.Pow(Mathf.Max(0f, facing), 4f);
        }
        beaconLamp.Set(active ? 0.6f + 0.4f * flash : 0f);
        if (domeMat != null)
        {
            VisualKit.SetGlow(domeMat, new Color(Amber.r, Amber.g, Amber.b, 0.55f), Amber * (active ? 1.2f * flash : 0f));
        }
        SetLight(beaconLight, active ? 1.6f * flash : 0f);

        // In Starting, pressure overshoots to 0.93 for 1.1 s, then settles toward 0.62.
        float pressureTarget = state switch
        {
            MachineState.Starting => stateTime < 1.1f ? 0.93f : 0.62f,
            MachineState.Running => 0.6f + 0.04f * Mathf.Sin(time * 1.7f) + 0.02f * Mathf.Sin(time * 5.3f),
            MachineState.Done => 0.06f,
            _ => 0.02f,
        };
        float temperatureTarget = state switch
        {
            MachineState.Starting => 0.12f + 0.2f * ramp,
            MachineState.Running => Mathf.Lerp(0.42f, 0.72f, progress) + 0.01f * Mathf.Sin(time * 0.9f),
            MachineState.Done => 0.3f,
            _ => 0.09f,
        };
        // The frame-rate-independent easing closes 1 - exp(-dt·k) of the gap each call; with dt
        // 0.1 and k 2.5 that is about 22%. Starting uses k = 6 for a faster climb, and temperature
        // uses a slow 0.6.
        pressure = dt <= 0f ? pressureTarget : Mathf.Lerp(pressure, pressureTarget, 1f - Mathf.Exp(-dt * (state == MachineState.Starting ? 6f : 2.5f)));
        temperature = dt <= 0f ? temperatureTarget : Mathf.Lerp(temperature, temperatureTarget, 1f - Mathf.Exp(-dt * 0.6f));
        // While active, the pressure needle jitters by ±0.006.
        Needle(pressureNeedle, pressure + (active ? 0.006f * Mathf.Sin(time * 23f) : 0f));
        Needle(tempNeedle, temperature);

        // During Starting the screen flickers: the noise threshold falls from 0.55 to 0.05 as ramp
        // grows, so it lights more often, and the lit value rises from 0.3 to 0.8.
        float screen = state switch
        {
            MachineState.Starting => Mathf.PerlinNoise(time * 13f, 4.2f) > (0.55f - 0.5f * ramp) ? 0.3f + 0.5f * ramp : 0.1f,
            MachineState.Running => 0.8f,
            MachineState.Done => 0.7f,
            _ => 0.25f,
        };
        // Emission is written only when the value moves by more than 0.01.
        if (screenMat != null && Mathf.Abs(screen - screenShown) > 0.01f)
        {
            screenShown = screen;
            VisualKit.SetEmission(screenMat, screen);
        }

        // The pressure and temperature bars follow the gauges in every state except Idle.
        bool composite = state != MachineState.Idle;
        pressureBar.ShowProgress(composite ? pressure : 0f, time, false);
        tempBar.ShowProgress(composite ? temperature : 0f, time, false);
        switch (state)
        {
            case MachineState.Starting: batchBar.Chase(stateTime); break;
            case MachineState.Running: batchBar.ShowProgress(progress, time, true); break;
            case MachineState.Done: batchBar.All(Blink(time, 1.2f) ? 1f : 0.4f); break;
            default: batchBar.All(0f); break;
        }

        // A target of -1 outside the three active states drains the level below zero. At 0.35 per
        // second, draining from 0.6 hides the liquid after about 1.7 s.
        float target = state switch
        {
            MachineState.Starting => runLevel * ramp,
            MachineState.Running => runLevel + 0.008f * Mathf.Sin(time * 2.2f),
            MachineState.Done => runLevel,
            _ => -1f,
        };
        // Jumping from -1 straight to 0 lets filling start at once instead of first climbing
        // through the negative range.
        if (target >= 0f && level < 0f) level = 0f;
        level = dt <= 0f ? target : Mathf.MoveTowards(level, target, dt * 0.35f);
        bool filled = level > 0.003f;
        if (liquid.gameObject.activeSelf != filled) liquid.gameObject.SetActive(filled);
        // The 0.003 minimum keeps the y scale from reaching zero.
        liquid.localScale = new Vector3(1f, Mathf.Max(0.003f, level), 1f);

        // The colour shifts from Morphine to Heroin as progress eases in; Done shows Heroin fully,
        // and Starting and Idle show Morphine.
        float into = state == MachineState.Done ? 1f : state == MachineState.Running ? Ease(progress) : 0f;
        VisualKit.SetBaseColor(liquidMat, Color.Lerp(Morphine, Heroin, into));
        agitator.Tick(dt, active ? ramp : 0f);
        swirl.Tick(dt, active ? ramp : 0f);

        float brightness = state switch
        {
            MachineState.Starting => 0.6f * ramp,
            MachineState.Running => 1f + 0.12f * Mathf.PerlinNoise(time * 3f, 1.7f),
            MachineState.Done => 0.35f,
            _ => 0f,
        };
        SetLight(cellLight, 1.3f * brightness);

        // Bubbles sit just above the current liquid surface; each follows its own phase, so they grow
        // and are replaced at different times.
        float surface = floor.y + Mathf.Max(0f, level) * (full.y - floor.y);
        bool boiling = state == MachineState.Running;
        for (int i = 0; i < boils.Length; i++)
        {
            if (boils[i].gameObject.activeSelf != boiling) boils[i].gameObject.SetActive(boiling);
            if (!boiling) continue;
            const float CyclesPerSecond = 0.8f;
            float phase = Mathf.Repeat(time * CyclesPerSecond + i * 0.37f, 1f);
            boils[i].localPosition = centre + boilSpots[i] + new Vector3(0f, surface - floor.y + 0.004f, 0f);
            // At 0.8 cycles per second each bubble grows linearly to 0.028 over 85% of a 1.25 s
            // cycle, then sits at 0.001 for the rest. The 0.37 phase offset per index staggers the
            // bubbles.
            boils[i].localScale = Vector3.one * (phase < 0.85f ? 0.028f * phase / 0.85f : 0.001f);
        }

        // Steam comes in bursts: 22 from 0.3 s to 1.6 s of Starting, 12 for 1.1 s out of every 14
        // s while Running, and 18 for the first 1.8 s of Done.
        float steaming = state switch { MachineState.Starting => stateTime > 0.3f && stateTime < 1.6f ? 22f : 0f,
                                        MachineState.Running => Mathf.Repeat(time, 14f) < 1.1f ? 12f : 0f,
                                        MachineState.Done => stateTime < 1.8f ? 18f : 0f, _ => 0f };
        steam.Tick(dt, steaming);
    }
}
