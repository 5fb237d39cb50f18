/*
 * Builds a machine model from primitive parts (skid, tank, sight glass, valve wheel, control
 * cabinet, gauges, lamps, an LED bar and a rotating beacon) under the rig's root, and animates it
 * from a machine state. The constructor keeps handles to every part that moves or changes colour,
 * and Animate maps state, progress and timing values onto them on each call. The level field
 * carries the liquid fill between calls so it can ease toward its target. The constructor ends by
 * calling Animate for Idle with zero dt, which sets the starting pose.
 */
using UnityEngine;

namespace OpioidMod.Visuals
{
    internal sealed class IndustrialRefineryStandIn : MachineRig
    {
        /// <summary>
        /// Colours shared by all parts; Batch and BatchDark are the two ends of the liquid colour
        /// blend used in Animate.
        /// </summary>
        private static readonly Color TankGreen = new Color(0.30f, 0.36f, 0.33f);
        private static readonly Color TankBand = new Color(0.20f, 0.23f, 0.22f);
        private static readonly Color Skid = new Color(0.18f, 0.19f, 0.20f);
        private static readonly Color Yellow = new Color(0.95f, 0.75f, 0.10f);
        private static readonly Color Black = new Color(0.08f, 0.08f, 0.09f);
        private static readonly Color Cabinet = new Color(0.42f, 0.44f, 0.46f);
        private static readonly Color Pipe = new Color(0.52f, 0.54f, 0.56f);
        private static readonly Color Batch = new Color(0.78f, 0.55f, 0.25f);
        private static readonly Color BatchDark = new Color(0.36f, 0.22f, 0.12f);

        /// <summary>
        /// The sight glass runs from 0.4 to 1.2 in local height. SightHeight is also the y of the
        /// middle tank band and SightBottom the length value of the vent pipe, so changing either
        /// moves those parts as well.
        /// </summary>
        private const float SightBottom = 0.4f;
        private const float SightHeight = 0.8f;

        private readonly Transform sightLiquid;
        private readonly Material sightMat;
        private readonly Gauge pressure;
        private readonly Gauge temperature;
        private readonly Spinner beacon;
        private readonly Material beaconMat;
        private readonly Transform valve;
        private readonly Smoke exhaust;
        private readonly Lamp warning;
        private readonly Lamp running;
        private readonly Lamp done;
        private readonly LedBar leds;

        /// <summary>
        /// Current liquid fill fraction, kept between Animate calls; its targets stay between 0.03
        /// and about 0.67.
        /// </summary>
        private float level;

        public IndustrialRefineryStandIn() : base("OpioidMod_IndustrialRefinery")
        {
            Transform r = Root.transform;

            Material tank = VisualKit.Solid(TankGreen, 0.35f);
            Material band = VisualKit.Solid(TankBand, 0.40f);
            Material cabinet = VisualKit.Solid(Cabinet, 0.45f);
            Material pipe = VisualKit.Solid(Pipe, 0.65f);

            // --- base skid ----------------------------------------------
            Box(r, VisualKit.Solid(Skid, 0.40f), 0, 0.06f, 0, 1.6f, 0.12f, 0.40f + 0.40f);
            // Sixteen stripes 0.1 wide, starting at x -0.75, alternate yellow and black across the
            // 1.6-wide skid; z 0.401 sits just past the skid's 0.4 half-depth.
            for (int i = 0; i < 16; i++)
                Box(r, VisualKit.Solid(i % 2 == 0 ? Yellow : Black, 0.30f), -0.75f + i * 0.10f, 0.06f, 0.401f, 0.1f, 0.1f, 0.01f);

            // --- the tank + domed cap + bands and rivets ----------------
            Column(r, tank, -0.35f, 0.12f, -0.02f, 0.72f, 1.32f);
            // Overwriting localScale squashes the ball to 0.30 in height, so it reads as a dome on
            // top of the 1.32-tall tank.
            Ball(r, tank, -0.35f, 1.44f, -0.02f, 0.72f).transform.localScale = new Vector3(0.72f, 0.30f, 0.72f);
            foreach (float yy in new[] { 0.3f, SightHeight, 1.3f })
                Column(r, band, -0.35f, yy, -0.02f, 0.735f, 0.04f);
            // Ten rivets at 36° steps lie on a circle of radius 0.368 around the tank axis at y
            // 0.82, next to the middle band.
            for (int i = 0; i < 10; i++)
            {
                float a = i * 36f * Mathf.Deg2Rad;
                Ball(r, band, -0.35f + Mathf.Sin(a) * 0.368f, 0.82f, -0.02f + Mathf.Cos(a) * 0.368f, 0.025f);
            }
            Column(r, pipe, -0.35f, 0.36f, 0.37f, 0.09f, 0.04f);
            Column(r, pipe, -0.35f, 1.20f, 0.37f, 0.09f, 0.04f);

            // --- front sight glass showing the liquid inside ------------
            Material sight = sightMat = Own(VisualKit.AnimatedGlass(Batch, 0.90f, 0.60f));
            // The liquid column is kept so Animate can resize it; the size given here is replaced
            // by the Animate call at the end of the constructor.
            sightLiquid = Column(r, sight, -0.35f, SightBottom, 0.37f, 0.05f, 0.02f).transform;
            // The outer glass uses 0.07 against the liquid's 0.05, so it encloses the liquid, and
            // it casts no shadow.
            NoShadows(Column(r, VisualKit.Glass(new Color(0.85f, 0.90f, 0.90f), 0.25f, 0.90f),
                             -0.35f, SightBottom, 0.37f, 0.07f, SightHeight));
            Column(r, pipe, -0.2f, 1.50f, -0.15f, 0.1f, SightBottom);
            Column(r, band, -0.2f, 1.88f, -0.15f, 0.13f, 0.04f);
            // The steam source sits just above the vent pipe and its band at 1.88; Animate sets
            // its rate.
            exhaust = new Smoke(r, SmokeKind.Steam, new Vector3(-0.2f, 1.95f, -0.15f), 0.35f, 0.45f, 2.4f, 0.04f, 15f, default);

            // --- side inlets with valve wheel ---------------------------
            VisualKit.Part(r, PrimitiveType.Cylinder, pipe, new Vector3(0.12f, 0.95f, 0.05f), new Vector3(0.09f, 0.22f, 0.09f), new Vector3(0, 0, 90));
            VisualKit.Part(r, PrimitiveType.Cylinder, pipe, new Vector3(0.12f, 0.45f, 0.05f), new Vector3(0.09f, 0.22f, 0.09f), new Vector3(0, 0, 90));
            Column(r, pipe, 0.12f, 0.95f, 0.05f, 0.13f, 0.12f);
            // The valve parts are grouped under one pivot so Animate can turn the whole wheel by
            // rotating this transform about z.
            valve = Group(r, "Valve", new Vector3(0.12f, 1.12f, 0.12f));
            Disc(valve, VisualKit.Solid(new Color(0.7f, 0.1f, 0.08f), 0.40f), 0, 0, 0, 0.24f, 0.02f);
            Disc(valve, VisualKit.Solid(Skid, 0.40f), 0, 0, 0.004f, 0.18f, 0.02f);
            // Three bars at 0°, 60° and 120° cross at the centre to give six spokes.
            for (int b = 0; b < 3; b++)
                Box(valve, VisualKit.Solid(new Color(0.7f, 0.1f, 0.08f), 0.40f), 0, 0, 0.008f, 0.20f, 0.025f, 0.015f, new Vector3(0, 0, b * 60f));

            // --- control cabinet beside the tank ------------------------
            Box(r, cabinet, 0.52f, 0.72f, 0, 0.52f, 1.2f, 0.5f);
            Box(r, VisualKit.Solid(TankBand, 0.40f), 0.52f, 1.33f, 0, 0.56f, 0.03f, 0.52f + 0.02f);
            Box(r, VisualKit.Solid(Black, 0.30f), 0.52f, 1.02f, 0.252f, 0.46f, 0.5f, 0.01f);

            // --- gauges + lamp bank on the control panel ----------------
            pressure = new Gauge(r, 0.42f, 1.14f, 0.252f + 0.006f, 0.17f);
            temperature = new Gauge(r, 0.63f, 1.14f, 0.252f + 0.006f, 0.17f);
            warning = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), new Color(1f, 0.12f, 0.08f));
            running = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), new Color(1f, 0.62f, 0.1f));
            done = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), new Color(0.2f, 1f, 0.35f));
            Disc(r, warning.MaterialForPart, 0.39f, 0.94f, 0.25f + 0.01f, 0.05f, 0.012f);
            Disc(r, running.MaterialForPart, 0.47f, 0.94f, 0.25f + 0.01f, 0.05f, 0.012f);
            Disc(r, done.MaterialForPart, 0.55f, 0.94f, 0.25f + 0.01f, 0.05f, 0.012f);
            Disc(r, VisualKit.Solid(new Color(0.15f, 0.6f, 0.20f), 0.5f), 0.66f, 0.94f, 0.25f + 0.012f, 0.07f, 0.025f);

            // Eight LEDs spaced 0.043 apart start at x 0.37, so the last one sits at about 0.671.
            var leds = new Lamp[8];
            for (int i = 0; i < leds.Length; i++)
            {
                leds[i] = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), new Color(1f, 0.7f, 0.15f));
                Box(r, leds[i].MaterialForPart, 0.37f + i * 0.043f, 0.84f, 0.25f + 0.01f, 0.032f, 0.03f, 0.01f);
            }
            // The local array shadows the field of the same name, so the field has to be assigned
            // through this.
            this.leds = new LedBar(leds);

            // hazard diamond under the panel + the beacon's base on the cabinet
            Box(r, VisualKit.Solid(Yellow, 0.30f), 0.52f, 0.50f, 0.252f, 0.2f, 0.2f, 0.01f, new Vector3(0, 0, 45));
            Box(r, VisualKit.Solid(Black, 0.30f), 0.52f, 0.50f, 0.252f + 0.006f, 0.035f, 0.1f, 0.006f);
            Column(r, VisualKit.Solid(Black, 0.40f), 0.52f, 1.345f, 0, 0.12f, 0.04f);

            // --- rotating warning beacon on top -------------------------
            beaconMat = Own(VisualKit.AnimatedGlass(new Color(1f, 0.55f, 0.05f), 0.75f, 0.60f));
            NoShadows(Ball(r, beaconMat, 0.52f, 1.43f, 0, 0.13f));
            Transform beaconGroup = Group(r, "Beacon", new Vector3(0.52f, 1.43f, 0));
            Box(beaconGroup, VisualKit.Glow(new Color(1f, 0.7f, 0.2f), 2.5f), 0.03f, 0, 0, 0.05f, 0.06f, 0.015f);
            // The beacon group spins about the vertical axis; Animate ticks it with factor 1 in
            // Starting and Running, and 0 otherwise.
            beacon = new Spinner(beaconGroup, Vector3.up, 420f);

            // A dt of zero makes the fill snap to Idle's 0.03 target instead of easing toward it
            // from 0.
            Animate(MachineState.Idle, 0, 0, 0, 0);
        }

        public override void Animate(MachineState state, float progress, float stateTime, float time, float dt)
        {
            // Ignition eases from 0 to 1 over the first 2.5 s of Starting; the formulas below only
            // read it in that state.
            float ignition = state == MachineState.Starting ? Ease(stateTime / 2.5f) : 1f;
            bool spinning = state == MachineState.Starting || state == MachineState.Running;

            // The red lamp blinks only while Starting; the green lamp blinks between 1 and 0.2 in
            // Done.
            warning.Set(state == MachineState.Starting ? Blink(time, 7f) ? 1f : 0f : 0f);
            running.Set(state == MachineState.Running ? 1f : 0f);
            done.Set(state == MachineState.Done ? (Blink(time, 1.2f) ? 1f : 0.2f) : 0f);
            switch (state)
            {
                case MachineState.Starting: leds.Chase(stateTime); break;
                case MachineState.Running: leds.ShowProgress(progress, time, true); break;
                case MachineState.Done: leds.All(Blink(time, 1.2f) ? 1f : 0.40f); break;
                default: leds.All(0); break;
            }

            // gauges: pressure spikes on ignition then settles, temperature climbs with the batch
            float pressureTarget = state == MachineState.Starting ? (ignition < 0.5f ? ignition * 1.9f : 0.95f - (ignition - 0.5f) * 0.5f)
                : state == MachineState.Running ? 0.55f + 0.2f * progress + 0.05f * Mathf.Sin(time * 1.7f) + 0.02f * Mathf.Sin(time * 9f)
                : 0.04f;
            float tempTarget = state == MachineState.Starting ? ignition * 0.5f
                : state == MachineState.Running ? 0.45f + 0.25f * progress + 0.02f * Mathf.Sin(time * 2.3f)
                : 0.08f;
            // Pressure rises as ignition*1.9 up to 0.95 at ignition 0.5, then falls to 0.70 at
            // ignition 1. Running then starts around 0.55 and climbs to 0.75 at full progress,
            // with two sine wobbles. Every other state rests at 0.04.
            pressure.Set(pressureTarget, dt);
            // Temperature ends Starting at 0.5, drops to 0.45 when Running begins, and reaches
            // 0.70 at progress 1.
            temperature.Set(tempTarget, dt);

            beacon.Tick(dt, spinning ? 1f : 0f);
            float glow = spinning ? 0.7f + 0.3f * Mathf.Sin(time * 8f) : 0f;
            Color orange = new Color(1f, 0.55f, 0.05f, 0.75f);
            // While spinning, glow swings between 0.4 and 1.0, blending the base colour from dim
            // brown toward orange and scaling the emission by twice that. At glow 0 the emission
            // is zero.
            VisualKit.SetGlow(beaconMat, Color.Lerp(new Color(0.35f, 0.2f, 0.05f, 0.75f), orange, glow), orange * (glow * 2f));

            // The wheel makes two full turns (-720°) as ignition goes from 0 to 1. It is only set
            // in Starting, so in other states it keeps its last angle.
            if (state == MachineState.Starting) valve.localEulerAngles = new Vector3(0f, 0f, -720f * ignition);

            // Steam comes faster during Starting (8) than Running (3) and stops in every other
            // state.
            exhaust.Tick(dt, state == MachineState.Running ? 3f : state == MachineState.Starting ? 8f : 0f);

            // Fill targets: Starting rises to 0.65 with ignition, Running stays between 0.63 and
            // 0.67, Done is 0.08 and any other state is 0.03.
            float pct = state == MachineState.Starting ? 0.65f * ignition
                : state == MachineState.Running ? 0.65f + 0.02f * Mathf.Sin(time * 2f)
                : state == MachineState.Done ? 0.08f : 0.03f;
            // The level moves at most 0.4 per second. Draining from 0.65 to 0.08 at the start of
            // Done takes about 1.4 s. A dt of zero or less jumps straight to the target.
            float top = dt <= 0 ? pct : Mathf.MoveTowards(level, pct, dt * 0.4f);
            level = top;
            // The 0.005 floor keeps a sliver of liquid visible; a level of 0.65 gives a height of
            // 0.52.
            float height = Mathf.Clamp(level * SightHeight, 0.005f, SightHeight);
            // The y scale is half the height and the centre sits half the height above
            // SightBottom, so the column grows upward from a fixed base.
            sightLiquid.localScale = new Vector3(0.05f, height / 2f, 0.05f);
            sightLiquid.localPosition = new Vector3(-0.35f, SightBottom + height / 2f, 0.37f);
            // While Running, the liquid darkens with eased progress; in Done it is fully dark, and
            // in other states it is the light batch colour.
            Color liquid = state == MachineState.Done ? BatchDark : state == MachineState.Running ? Color.Lerp(Batch, BatchDark, Ease(progress)) : Batch;
            // Alpha is reset to 0.90 after the colour blend, matching the opacity given when the
            // liquid material was made.
            liquid.a = 0.90f;
            VisualKit.SetBaseColor(sightMat, liquid);
        }
    }
}
