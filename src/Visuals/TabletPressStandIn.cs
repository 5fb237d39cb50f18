/*
 * Stands in for the model-based press using only boxes, columns, discs and cylinders at fixed
 * coordinates in the root's space. The constructor lays out the frame, turret, chute, tray and
 * panel, and keeps the parts Animate moves: the spinning turret with its twelve punches, hidden
 * tray tablets, a Belt of three chute tablets, two panel lamps and an eight-segment LED bar.
 * Animate maps the machine state onto these much as the model rig does, but with one done lamp
 * instead of ready and warning lamps, and the punches dip only while cycling.
 */
using UnityEngine;

namespace OpioidMod.Visuals;

/// <summary>A tableting press built from boxes and columns, for when the
/// press model is missing.</summary>
internal sealed class TabletPressStandIn : MachineRig
{
    private readonly Transform turret;
    private readonly Spinner turretSpin;
    private readonly Transform[] punches;
    private readonly Transform[] trayTablets;
    private readonly Belt falling;
    private readonly Lamp running;
    private readonly Lamp done;
    private readonly LedBar leds;

    private static readonly Color Body = new(0.9f, 0.91f, 0.92f);
    private static readonly Color Steel = new(0.7f, 0.73f, 0.76f);
    private static readonly Color SteelDark = new(0.32f, 0.34f, 0.37f);
    private static readonly Color Panel = new(0.13f, 0.14f, 0.16f);

    public TabletPressStandIn() : base("OpioidMod_TabletPress")
    {
        var pillPaste = new Color(0.2f, 0.32f, 0.62f);
        var parent = Root.transform;

        var cast = VisualKit.Solid(Body, 0.35f);
        var metal = VisualKit.Solid(Steel, 0.7f);
        var darkSteel = VisualKit.Solid(SteelDark, 0.5f);
        var pill = VisualKit.Solid(pillPaste, 0.5f);
        var tablet = VisualKit.Solid(Models.OxyBlue, 0.45f);

        // Frame.
        Box(parent, cast, -0.1f, 0.42f, 0f, 1.3f, 0.84f, 0.76f);
        Box(parent, pill, -0.1f, 0.84f, 0f, 1.32f, 0.035f, 0.78f);              // powder-feed table
        Box(parent, pill, -0.1f, 0.06f, 0.381f, 1.3f, 0.06f, 0.010f);           // pill strip low on the front

        // The turret centre and punch ring radius are shared by the parts built around the turret
        // so they line up.
        const float TurretX = -0.2f, TurretRadius = 0.26f;
        const float TurretY = 0.98f, TurretZ = -0.02f;

        // The pillar under the turret.
        Column(parent, darkSteel, TurretX, 0.86f, TurretZ, 0.20f, 0.06f);

        // --- Turntable with twelve punches ---------------------------------
        turret = Group(parent, "Turret", new Vector3(TurretX, TurretY, TurretZ));
        Column(turret, metal, 0f, -0.05f, 0f, 0.572f, 0.06f);
        Column(turret, pill, 0f, 0.01f, 0f, 0.585f, 0.012f); // die plate around the punches
        const int PunchCount = 12;
        punches = new Transform[PunchCount];
        // Punches sit evenly on a ring of TurretRadius in the turret's space, so turning the
        // turret carries them round; Animate changes only their height.
        for (var i = 0; i < PunchCount; i++)
        {
            var ring = i * Mathf.PI * 2f / PunchCount;
            var punch = Group(turret, "Punch",
                new Vector3(Mathf.Sin(ring) * TurretRadius, 0.02f, Mathf.Cos(ring) * TurretRadius));
            Column(punch, metal, 0f, 0f, 0f, 0.045f, 0.16f);
            Column(punch, darkSteel, 0f, 0.16f, 0f, 0.06f, 0.03f);
            punches[i] = punch;
        }
        turretSpin = new Spinner(turret, Vector3.up, 180f);

        // Fixed punch and its bar so it reads as a real tableting press.
        Column(parent, darkSteel, TurretX, 1.27f, TurretZ, 0.598f, 0.04f);
        VisualKit.Part(parent, PrimitiveType.Cylinder, pill,
            new Vector3(TurretX, TurretY + 0.26f, TurretZ + 0.26f),
            new Vector3(0.12f, 0.05f, 0.12f), new Vector3(0f, 0f, 90f));
        foreach (var side in new[] { -0.33f, 0.33f })
            Column(parent, darkSteel, TurretX + side, 0.87f, -0.22f, 0.05f, 0.44f); // arms reaching the fixed punch

        // --- Hopper above the turret -----------------------------------------
        Box(parent, cast, TurretX, 1.42f, -0.1f, 0.3f, 0.22f, TurretRadius);
        Box(parent, pill, TurretX, 1.535f, -0.1f, 0.32f, 0.02f, 0.28f);
        Column(parent, darkSteel, TurretX, 1.29f, -0.1f, 0.08f, 0.04f);
        // A clear guard around the turret.
        NoShadows(Box(parent,
            VisualKit.Glass(new Color(0.85f, 0.92f, 0.95f), 0.18f, 0.9f),
            TurretX, 1.08f, TurretZ, 0.7f, 0.42f, 0.66f));

        // --- Chute from the punches to the tray --------------------------------
        var chuteStart = new Vector3(TurretX + 0.3f, TurretY, 0.22f);
        var chuteEnd = new Vector3(0.4f, 0.72f, 0.38f);
        // The pitch is the chute's slope against its horizontal run and the yaw is its heading in
        // the x–z plane, both in degrees. Worked: start (0.1, 0.98, 0.22) to end (0.4, 0.72, 0.38)
        // gives a run of 0.34, a pitch of about −37°, a yaw of about 62° and a box about 0.43 long
        // centred midway.
        var chutePitch = Mathf.Atan2(chuteEnd.y - chuteStart.y,
            new Vector2(chuteEnd.x - chuteStart.x, chuteEnd.z - chuteStart.z).magnitude) * Mathf.Rad2Deg;
        var chuteYaw = Mathf.Atan2(chuteEnd.x - chuteStart.x, chuteEnd.z - chuteStart.z) * Mathf.Rad2Deg;
        Box(parent, metal, (chuteStart.x + chuteEnd.x) / 2f, (chuteStart.y + chuteEnd.y) / 2f,
            (chuteStart.z + chuteEnd.z) / 2f,
            0.08f, 0.01f, (chuteEnd - chuteStart).magnitude, new Vector3(-chutePitch, chuteYaw, 0f));

        // --- Bagging tray -------------------------------------------------------
        var tray = new Vector3(0.45f, 0.62f, 0.50f);
        // Base, floor and four walls, with the walls at ±0.24 in x and ±0.10 in z around the tray
        // centre.
        Box(parent, cast, tray.x, tray.y - 0.04f, tray.z - 0.06f, 0.54f, 0.06f, 0.30f);
        Box(parent, metal, tray.x, tray.y, tray.z, 0.48f, 0.015f, 0.20f);
        Box(parent, metal, tray.x, tray.y + 0.02f, tray.z + 0.10f, 0.48f, 0.04f, 0.01f);
        Box(parent, metal, tray.x, tray.y + 0.02f, tray.z - 0.10f, 0.48f, 0.04f, 0.01f);
        Box(parent, metal, tray.x - 0.24f, tray.y + 0.02f, tray.z, 0.01f, 0.04f, 0.20f);
        Box(parent, metal, tray.x + 0.24f, tray.y + 0.02f, tray.z, 0.01f, 0.04f, 0.20f);
        trayTablets = new Transform[24];
        // gridCol works out to 10, so i / 30 is 0 for all 24 tablets and they lie in one layer.
        // They form columns 0.42/9 ≈ 0.047 apart in x and rows i / 10 (0, 1 or 2) 0.06 apart in z,
        // plus an index-based z jitter of 0 to 0.016. For example, i = 13 sits in column 3, row 1,
        // with a jitter of 0.016.
        var gridCol = Mathf.Max(3, Mathf.RoundToInt(9.6f));
        for (var i = 0; i < 24; i++)
        {
            var stack = i / (gridCol * 3);
            var inStack = i % (gridCol * 3);
            var local = new Vector3(
                tray.x - 0.24f + 0.03f + inStack % gridCol * (0.42f / Mathf.Max(1, gridCol - 1)),
                tray.y + 0.012f + stack * 0.012f,
                tray.z - 0.06f + inStack / gridCol * 0.06f + i * 13 % 5 * 0.004f);
            // Tilts of up to 14 degrees in x and z come from the index, so the scatter is the same
            // each time.
            var tabletObj = VisualKit.Part(parent, PrimitiveType.Cylinder, tablet, local,
                new Vector3(0.04f, 0.006f, 0.04f),
                new Vector3(i * 7 % 15, 0f, i * 11 % 15));
            tabletObj.SetActive(false);
            trayTablets[i] = tabletObj.transform;
        }

        // --- Three tablets dropping through the chute -------------------------
        const int Falling = 3;
        var fallingTransforms = new Transform[Falling];
        for (var i = 0; i < fallingTransforms.Length; i++)
            fallingTransforms[i] = VisualKit.Part(parent, PrimitiveType.Cylinder, tablet,
                chuteStart, new Vector3(0.04f, 0.006f, 0.04f),
                new Vector3(-chutePitch, chuteYaw, 0f)).transform;
        // The Belt starts 0.01 above the chute start and ends just above the tray floor.
        falling = new Belt(fallingTransforms,
                           chuteStart + new Vector3(0f, 0.01f, 0f),
                           new Vector3(tray.x, tray.y + 0.03f, tray.z - 0.02f));

        // --- Panel indicators -------------------------------------------------
        Box(parent, VisualKit.Solid(Panel, 0.3f), 0.32f, 0.5f, 0.38f + 0.002f, 0.42f, 0.2f, 0.01f);
        // The lamps are made before their discs so each disc can wear its lamp's MaterialForPart.
        running = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), new Color(1f, 0.62f, 0.1f));
        done = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), new Color(0.2f, 1f, 0.35f));
        Disc(parent, running.MaterialForPart, 0.16f, 0.45f, 0.388f, 0.04f, 0.012f);
        Disc(parent, done.MaterialForPart, 0.23f, 0.45f, 0.388f, 0.04f, 0.012f);
        Disc(parent, VisualKit.Solid(new Color(0.85f, 0.12f, 0.1f), 0.5f), 0.47f, 0.45f, 0.39f, 0.06f, 0.025f); // stop button
        var segments = new Lamp[8];
        for (var i = 0; i < segments.Length; i++)
        {
            segments[i] = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), new Color(0.3f, 0.7f, 1f));
            // Eight LED segments 0.035 wide and 0.045 apart along x, leaving small gaps between
            // them.
            Box(parent, segments[i].MaterialForPart, 0.16f + i * 0.045f, 0.55f, 0.38f + 0.008f, 0.035f, 0.03f, 0.008f);
        }
        leds = new LedBar(segments);

        Animate(MachineState.Idle, 0f, 0f, 0f, 0f);
    }

    public override void Animate(MachineState state, float progress, float stateTime, float time, float dt)
    {
        // During Starting the turret speed goes through Ease over the first 2.5 seconds; it is
        // zero outside Starting and Running.
        var ramp = state == MachineState.Starting ? Ease(stateTime / 2.5f) : 1f;
        var cycling = state is MachineState.Starting or MachineState.Running;

        // The running lamp blinks while Starting and stays lit while Running. The done lamp blinks
        // only in Done.
        running.Set(state == MachineState.Starting ? (Blink(time, 6f) ? 1f : 0.15f)
                    : state == MachineState.Running ? 1f : 0f);
        done.Set(state == MachineState.Done ? (Blink(time, 1.2f) ? 1f : 0.2f) : 0f);
        switch (state)
        {
            case MachineState.Starting: leds.Chase(stateTime); break;
            case MachineState.Running: leds.ShowProgress(progress, time, true); break;
            case MachineState.Done: leds.All(Blink(time, 1.2f) ? 1f : 0.4f); break;
            default: leds.All(0f); break;
        }

        turretSpin.Tick(dt, cycling ? ramp : 0f);

        // --- Turret and twelve punches cycling up and down --------------------
        // Each punch's depth depends on where it sits as the turret turns.
        var turretHeading = turret.localEulerAngles.y * Mathf.Deg2Rad;
        for (var i = 0; i < punches.Length; i++)
        {
            // Only punches whose turned angle has a positive cosine dip, and the sixth power keeps
            // the dip narrow. Height is 0.06 minus up to 0.08, so the deepest punch reaches −0.02.
            // When not cycling, every punch returns to 0.06, which is above the 0.02 it was built
            // at.
            var punchAngle = i * Mathf.PI * 2f / punches.Length + turretHeading;
            var punchDepth = Mathf.Max(0f, Mathf.Cos(punchAngle));
            var localY = cycling ? Mathf.Pow(punchDepth, 6f) * 0.08f : 0f;
            var punchPos = punches[i].localPosition;
            punches[i].localPosition = new Vector3(punchPos.x, 0.02f - localY + 0.04f, punchPos.z);
        }

        // The Belt's running flag is true only in Running, not during Starting.
        falling.Tick(dt, 0.9f, state == MachineState.Running);

        // Running shows floor(progress × 24) tablets, so progress 0.3 shows 7. Done shows all of
        // them and other states show none.
        var shown = state == MachineState.Running ? Mathf.FloorToInt(progress * trayTablets.Length)
                    : state == MachineState.Done ? trayTablets.Length : 0;
        for (var i = 0; i < trayTablets.Length; i++)
        {
            var set = i < shown;
            // SetActive is called only when a tablet's state changes.
            if (trayTablets[i].gameObject.activeSelf != set) trayTablets[i].gameObject.SetActive(set);
        }
    }
}
