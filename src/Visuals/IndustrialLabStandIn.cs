using UnityEngine;

namespace OpioidMod.Visuals;

// Industrial lab stand-in: a glass cabinet on a base with a glowing core
// column, a moving scanner ring, an outlet with glowing nozzles, a small
// robot arm, a lamp strip with a done lamp and a wall screen with state bars
// and a progress readout.
//
// Animation is procedural: Starting plays a boot chase on the lamp strip and a
// flicker ramp on the screen; Running breathes the core and shows progress;
// Done holds the bar and blinks the lamps.
internal sealed class IndustrialLabStandIn : MachineRig
{
    private static readonly Color Graphite = new Color(0.12f, 0.13f, 0.15f);
    private static readonly Color Frame = new Color(0.22f, 0.24f, 0.27f);
    private static readonly Color White = new Color(0.90f, 0.92f, 0.94f);
    private static readonly Color Cyan = new Color(0.20f, 0.90f, 1.00f);
    private static readonly Color Screen = new Color(0.03f, 0.06f, 0.10f);

    private const float CoreX = -0.42f;
    private const float CoreBottom = 0.20f;
    private const float CoreHeight = 1.10f;

    /// <summary>
    /// Materials passed through Own are the ones Animate changes per frame. Shared Solid and Glow
    /// materials are left static.
    /// </summary>
    private readonly Material coreMat;
    private readonly Material scannerMat;
    private readonly Transform scanner;
    private readonly Transform yaw;
    private readonly Transform shoulder;
    private readonly Transform elbow;
    private readonly Transform fingerL;
    private readonly Transform fingerR;
    private readonly Material screenMat;
    private readonly Transform[] bars = new Transform[7];
    private readonly Transform readout;
    private readonly LedBar strip;
    private readonly Lamp done;

    public IndustrialLabStandIn() : base("OpioidMod_IndustrialLab")
    {
        Transform r = Root.transform;
        Material paint = VisualKit.Solid(Graphite, 0.55f);
        Material metal = VisualKit.Solid(Frame, 0.7f);
        Material white = VisualKit.Solid(White, 0.5f);
        Material glass = VisualKit.Glass(new Color(0.8f, 0.92f, 1f), 0.12f, 0.9f);

        // base with the lamp strip and the done lamp on its front
        Box(r, paint, 0f, 0.09f, 0f, 1.6f, 0.18f, 0.8f, default);

        var segments = new Lamp[12];
        for (int i = 0; i < segments.Length; i++)
        {
            segments[i] = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), Cyan);
            // Segments are spaced evenly across 1.4 units, e.g. 12 segments give a 0.127 step from
            // x -0.7 to 0.7. Fewer than two segments would divide by zero.
            Box(r, segments[i].MaterialForPart, -0.7f + i * (1.4f / (segments.Length - 1)), 0.12f, 0.402f,
                0.1f, 0.02f, 0.008f);
        }
        strip = new LedBar(segments);

        done = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), new Color(0.20f, 1f, 0.35f));
        Disc(r, done.MaterialForPart, 0.72f, 0.05f, 0.402f, 0.04f, 0.012f);

        // glass cabinet with its frame and roof
        NoShadows(Box(r, glass, 0f, 1.05f, 0f, 1.56f, 1.74f, 0.76f, default));
        foreach (float x in new[] { -0.78f, 0.78f })
        {
            foreach (float z in new[] { -0.38f, 0.38f })
            {
                Box(r, metal, x, 1.05f, z, 0.04f, 1.74f, 0.04f);
            }
        }
        foreach (float y in new[] { 0.18f, 1.92f })
        {
            Box(r, metal, 0f, y, 0.38f, 1.6f, 0.04f, 0.04f);
            Box(r, metal, 0f, y, -0.38f, 1.6f, 0.04f, 0.04f);
            Box(r, metal, 0.78f, y, 0f, 0.04f, 0.04f, 0.8f);
            Box(r, metal, -0.78f, y, 0f, 0.04f, 0.04f, 0.8f);
        }
        Box(r, paint, 0f, 1.95f, 0f, 1.6f, 0.04f, 0.8f);

        Column(r, metal, CoreX, CoreBottom, -0.05f, 0.34f, 0.06f);

        // glowing core inside a glass tube, capped top and bottom
        coreMat = Own(VisualKit.Animated(Cyan, 0.8f));
        // The core and its glass tube start and end 0.06 inside the column span, leaving room for
        // the 0.06 tall metal caps at each end.
        Column(r, coreMat, CoreX, CoreBottom + 0.06f, -0.05f, 0.18f, CoreHeight - 0.12f);
        NoShadows(Column(r, VisualKit.Glass(new Color(0.85f, 0.95f, 1f), 0.25f, 0.9f),
            CoreX, CoreBottom + 0.06f, -0.05f, 0.28f, CoreHeight - 0.12f));
        Column(r, metal, CoreX, CoreBottom + CoreHeight - 0.06f, -0.05f, 0.34f, 0.06f);

        // a thin scanner ring that travels along the column, inside a cage of three rods
        scannerMat = Own(VisualKit.Animated(Cyan, 0.8f));
        scanner = Column(r, scannerMat, CoreX, CoreBottom + 0.10f, -0.05f, 0.32f, 0.015f).transform;
        for (int i = 0; i < 3; i++)
        {
            // Three cage rods 120 degrees apart on a 0.16 radius, just outside the 0.32 wide
            // scanner ring.
            float a = i * 120f * Mathf.Deg2Rad;
            Column(r, metal, CoreX + Mathf.Sin(a) * 0.16f, CoreBottom, -0.05f + Mathf.Cos(a) * 0.16f,
                0.02f, CoreHeight);
        }

        // outlet block with a row of glowing nozzles
        Box(r, white, 0.5f, 0.24f, 0.12f, 0.36f, 0.12f, 0.16f);
        for (int i = 0; i < 4; i++)
        {
            Column(r, VisualKit.Glow(Cyan, 0.8f), 0.38f + i * 0.08f, 0.3f,
                0.12f, 0.035f, 0.1f);
        }

        // robot arm: base, yaw, shoulder, elbow and a wrist with two fingers
        Transform armBase = Group(r, "ArmBase", new Vector3(0.15f, 0.18f, -0.08f));
        Column(armBase, white, 0f, 0f, 0f, 0.22f, 0.06f);
        yaw = Group(armBase, "Yaw", new Vector3(0f, 0.06f, 0f));
        Column(yaw, metal, 0f, 0f, 0f, 0.14f, 0.1f);
        shoulder = Group(yaw, "Shoulder", new Vector3(0f, 0.1f, 0f));
        Ball(shoulder, white, 0f, 0f, 0f, 0.12f);
        Box(shoulder, white, 0f, 0.2f, 0f, 0.08f, 0.4f, 0.08f);
        elbow = Group(shoulder, "Elbow", new Vector3(0f, 0.4f, 0f));
        Ball(elbow, metal, 0f, 0f, 0f, 0.09f);
        Box(elbow, white, 0f, 0.15f, 0f, 0.06f, 0.3f, 0.06f);
        Transform wrist = Group(elbow, "Wrist", new Vector3(0f, 0.3f, 0f));
        Column(wrist, VisualKit.Glow(Cyan, 1.2f), 0f, 0f, 0f, 0.07f, 0.02f);
        Box(wrist, metal, 0f, 0.035f, 0f, 0.09f, 0.03f, 0.03f);
        fingerL = Box(wrist, metal, -0.03f, 0.08f, 0f, 0.015f, 0.07f, 0.025f).transform;
        fingerR = Box(wrist, metal, 0.03f, 0.08f, 0f, 0.015f, 0.07f, 0.025f).transform;

        // wall screen with state bars and a progress readout
        Box(r, paint, 0.2f, 1.42f, -0.34f, 0.9f, 0.5f, 0.03f);

        screenMat = Own(VisualKit.Animated(Screen, 0.9f));
        Box(r, screenMat, 0.2f, 1.42f, -0.322f, 0.84f, 0.44f, 0.005f);
        {
            Material bar = VisualKit.Glow(Cyan, 1.4f);
            for (int i = 0; i < bars.Length; i++)
            {
                bars[i] = Box(r, bar, -0.12f + i * 0.08f, 1.3f, -0.318f, 0.05f, 0.1f, 0.004f)
                    .transform;
                // Bars start hidden and are shown and resized by Animate.
                bars[i].gameObject.SetActive(false);
            }
            Box(r, VisualKit.Solid(Frame, 0.5f), 0.2f, 1.22f, -0.318f, 0.7f, 0.025f, 0.004f);
        }
        readout = Box(r, VisualKit.Glow(new Color(0.30f, 1f, 0.60f), 1.6f), -0.15f, 1.22f,
            -0.315f, 0.01f, 0.025f, 0.004f).transform;

        // Puts every animated part into its idle pose at build time. The zero dt makes the arm
        // snap rather than blend.
        Animate(MachineState.Idle, 0f, 0f, 0f, 0f);
    }

    public override void Animate(MachineState state, float progress, float stateTime, float time, float dt)
    {
        // Boot ramp over 2.5 s of state time. Other states use 1, so shared formulas below read as
        // fully on.
        float up = state == MachineState.Starting ? Ease(stateTime / 2.5f) : 1f;   // core ramps on the boot
        bool powered = state == MachineState.Starting || state == MachineState.Running;

        // status strip: boot chase, progress, done blink, dim when idle
        switch (state)
        {
            case MachineState.Starting:
                strip.Chase(stateTime * 0.7f);
                break;
            case MachineState.Running:
                strip.ShowProgress(progress, time, true);
                break;
            case MachineState.Done:
                strip.All(Blink(time, 1.2f) ? 1f : 0.3f);
                break;
            default:
                strip.All(0.08f);
                break;
        }
        done.Set(state == MachineState.Done ? (Blink(time, 1.2f) ? 1f : 0.2f) : 0f);

        // screen: powered glow with a flicker ramp at boot
        float screenIn = state switch
        {
            MachineState.Starting => Mathf.PerlinNoise(time * 14f, 1.3f) > (0.45f - 0.40f * up) ? up : 0f,
            MachineState.Running => 1f,
            MachineState.Done => 0.6f,
            _ => 0.05f
        };
        VisualKit.SetGlow(screenMat, Color.Lerp(Screen, new Color(0.05f, 0.22f, 0.32f), screenIn),
            new Color(0.05f, 0.25f, 0.35f) * screenIn);
        for (int i = 0; i < bars.Length; i++)
        {
            // In Starting the bars only appear on lit frames past half ramp, so they blink in with
            // the screen flicker.
            bool active = state == MachineState.Running || (state == MachineState.Starting && screenIn > 0.5f);
            // SetActive is only called when the state differs, which avoids toggling every frame.
            if (bars[i].gameObject.activeSelf != active)
            {
                bars[i].gameObject.SetActive(active);
            }
            if (active)
            {
                // Bar heights run from 0.04 to 0.26. Each bar samples the noise at its own offset,
                // so they move out of step.
                float h = 0.04f + 0.22f * Mathf.PerlinNoise(time * 1.8f + i * 0.7f, i * 2.1f);
                bars[i].localScale = new Vector3(0.05f, h, 0.004f);
                // The bar is repositioned with its height so its bottom stays fixed at y 1.25
                // while it grows upward.
                bars[i].localPosition = new Vector3(-0.12f + i * 0.08f, 1.25f + h / 2f, -0.318f);
            }
        }
        // Done holds the readout full. Idle and Starting show it empty.
        float fill = state == MachineState.Done ? 1f : state == MachineState.Running ? progress : 0f;
        // The readout grows from the left edge at x -0.15. At fill 1 it is 0.68 wide and centred
        // at 0.19. The 0.005 floor keeps a sliver visible at zero fill rather than a zero scale.
        readout.localScale = new Vector3(Mathf.Max(0.005f, 0.68f * fill), 0.025f, 0.004f);
        readout.localPosition = new Vector3(-0.15f + 0.34f * fill, 1.22f, -0.315f);

        // core: ramp on boot, steady breath while running, dim otherwise
        float core = state switch
        {
            MachineState.Starting => up,
            MachineState.Running => 0.75f + 0.25f * Mathf.Sin(time * 2.6f),
            MachineState.Done => 0.35f,
            _ => 0.06f
        };
        VisualKit.SetGlow(coreMat, Color.Lerp(new Color(0.05f, 0.15f, 0.18f), Cyan, core),
            Cyan * (core * 2.4f));

        // scanner ring sweeps the column while powered, rests at the bottom otherwise
        float sweep = powered ? Mathf.PingPong(time * 0.5f, 1f) : 0f;
        // The ring travels from CoreBottom + 0.10 to CoreBottom + 0.10 + 0.90, which is 0.30 to
        // 1.20. That keeps it 0.10 clear of both cap ends of the 1.10 tall core.
        scanner.localPosition = new Vector3(CoreX, CoreBottom + 0.10f + sweep * (CoreHeight - 0.2f), -0.05f);
        VisualKit.SetGlow(scannerMat, Cyan, Cyan * (powered ? 3f : 0.2f));

        // robot arm: swings up on boot, works while running, rests otherwise
        float yawDeg, shoulderDeg, elbowDeg, grip;
        switch (state)
        {
            case MachineState.Starting:
                // The boot swing shrinks to half its amplitude as the ramp completes, settling the
                // arm before Running takes over.
                yawDeg = Mathf.Sin(stateTime * 5f) * 40f * (1f - up * 0.5f);
                shoulderDeg = 20f * up;
                elbowDeg = Mathf.Lerp(-110f, -60f, up);
                grip = 0.03f;
                break;
            case MachineState.Running:
                // Maps the sine to 0..1 so Ease gets an in-range input. The yaw then swings
                // between -80 and 25 degrees.
                float swing = (Mathf.Sin(time * 0.7f) + 1f) / 2f;
                yawDeg = Mathf.Lerp(-80f, 25f, Ease(swing));
                shoulderDeg = 25f + 12f * Mathf.Sin(time * 1.4f);
                elbowDeg = -55f + 18f * Mathf.Sin(time * 1.4f + 1.2f);
                // Finger offset stays between 0.004 and 0.032 from the wrist centre, so the
                // fingers never cross.
                grip = 0.018f + 0.014f * Mathf.Sin(time * 2.8f);
                break;
            default:
                yawDeg = 0f;
                shoulderDeg = 0f;
                elbowDeg = -110f;
                grip = 0.03f;
                break;
        }
        // Blend fraction for the arm joints: a dt of 0 or less snaps straight to the target pose,
        // so the constructor's Animate call starts the arm at rest. Otherwise it eases toward the
        // target, e.g. dt 0.016 gives 0.096 of the gap per frame, and any dt of 1/6 s or more
        // snaps.
        float amount = dt <= 0f ? 1f : Mathf.Clamp01(dt * 6f);
        yaw.localRotation = Quaternion.Slerp(yaw.localRotation, Quaternion.Euler(0f, yawDeg, 0f), amount);
        shoulder.localRotation = Quaternion.Slerp(shoulder.localRotation, Quaternion.Euler(shoulderDeg, 0f, 0f), amount);
        elbow.localRotation = Quaternion.Slerp(elbow.localRotation, Quaternion.Euler(elbowDeg, 0f, 0f), amount);
        fingerL.localPosition = new Vector3(-grip, 0.08f, 0f);
        fingerR.localPosition = new Vector3(grip, 0.08f, 0f);
    }
}
