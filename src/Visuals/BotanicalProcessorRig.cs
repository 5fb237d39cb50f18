/*
 * Builds and drives the visuals of the brewing table. The constructor either instantiates the
 * "botanical_processor" model, painting its named parts and reading its anchors, or builds a
 * primitive version through BuildStandIn; both paths fill the same fields. Animate is then called
 * with the machine state, progress from 0 to 1, seconds in the state, a running time and the frame
 * step. From these it sets the lamps, the LED bar, the button press, the liquid level and colour,
 * the stirrer, bubbles, steam, the flask fill and a falling drip. The constructor ends with an
 * Idle call at zero step, so the table starts empty and unlit.
 */
using Il2CppInterop.Runtime;
using UnityEngine;

namespace OpioidMod.Visuals
{
    /// <summary>The brewing table: reactor, stirrer, glowing liquid, LEDs, drip flask.</summary>
    internal sealed class BotanicalProcessorRig : MachineRig
    {
        private static readonly UnityEngine.Color GlassTint = new UnityEngine.Color(0.85f, 0.93f, 0.97f);
        private static readonly UnityEngine.Color LiquidGreen = new UnityEngine.Color(0.36f, 0.60f, 0.22f);
        private static readonly UnityEngine.Color LiquidAmber = new UnityEngine.Color(0.82f, 0.55f, 0.18f);
        private static readonly UnityEngine.Color Green = new UnityEngine.Color(0.25f, 1f, 0.30f);
        private static readonly UnityEngine.Color Yellow = new UnityEngine.Color(1.00f, 0.78f, 0.10f);
        private static readonly UnityEngine.Color Red = new UnityEngine.Color(1.00f, 0.15f, 0.10f);
        private static readonly UnityEngine.Color Segment = new UnityEngine.Color(0.35f, 1f, 0.45f);
        /// <summary>
        /// Chamber floor height for the primitive build, shared by the glass column, the liquid
        /// group, the stirrer group and chamberFloor.
        /// </summary>
        private const float StandInFloor = 0.85f;

        private readonly Transform liquid;
        private readonly Material liquidMat;
        private readonly Spinner stirrer;
        private readonly Lamp ready, running, warning, buttonGlow;
        private readonly Smoke steam;
        private readonly Transform button;
        private readonly Vector3 buttonHome;
        private readonly Vector3 buttonPush;
        private readonly Transform[] flaskLevels;
        private readonly Transform drip;
        private readonly Vector3 dripTop, flaskLow, flaskFull;
        /// <summary>
        /// Current fill fraction, scaled into liquid's Y axis and eased toward each frame's target.
        /// </summary>
        private float level;

        public BotanicalProcessorRig() : base("OpioidMod_BotanicalProcessor")
        {
            Transform r = Root.transform;

            ready = new Lamp(Own(VisualKit.Animated(UnityEngine.Color.white, 0.25f)), Green);
            running = new Lamp(Own(VisualKit.Animated(UnityEngine.Color.white, 0.25f)), Yellow);
            warning = new Lamp(Own(VisualKit.Animated(UnityEngine.Color.white, 0.25f)), Red);
            buttonGlow = new Lamp(Own(VisualKit.Animated(UnityEngine.Color.white, 0.25f)), Green);
            // The bar placement divides by lamps.Length - 1, so this count must stay at least 2.
            var lamps = new Lamp[9];
            for (int k = 0; k < lamps.Length; k++)
                lamps[k] = new Lamp(Own(VisualKit.Animated(UnityEngine.Color.white, 0.25f)), Segment);
            leds = new LedBar(lamps);
            liquidMat = Own(VisualKit.AnimatedGlass(LiquidGreen, 0.72f, 0.85f));
            Material glow = Own(VisualKit.AnimatedGlass(new UnityEngine.Color(0.95f, 1f, 0.92f), 0.45f, 0.6f));
            Material flaskWater = VisualKit.Glass(LiquidAmber, 0.78f, 0.8f);
            var flaskList = new System.Collections.Generic.List<Transform>();
            // bowlR, nut and stirrerT are assigned in both branches before they are used below.
            float bowlR;
            Vector3 nut;
            Transform stirrerT;

            ModelAsset mdl = ModelAsset.Get("botanical_processor");
            if (mdl != null)
            {
                var parts = mdl.Instantiate(r);
                // Paint skips absent names, but the direct lookups below need Glass, Liquid,
                // Stirrer and Button in the model; a missing one throws KeyNotFoundException.
                Paint(parts, "LampGreen", ready.MaterialForPart);
                Paint(parts, "LampYellow", running.MaterialForPart);
                Paint(parts, "LampRed", warning.MaterialForPart);
                Paint(parts, "Button", buttonGlow.MaterialForPart);
                Paint(parts, "Glass", VisualKit.Glass(GlassTint, 0.16f, 0.95f));
                Paint(parts, "ChamberSteel", VisualKit.Solid(new UnityEngine.Color(0.30f, 0.31f, 0.33f), 0.55f));
                Paint(parts, "Stirrer", VisualKit.Solid(new UnityEngine.Color(0.74f, 0.76f, 0.79f), 0.8f));
                Paint(parts, "Liquid", liquidMat);
                NoShadows(parts["Glass"].gameObject);
                NoShadows(parts["Liquid"].gameObject);
                NoShadows(parts["Stirrer"].gameObject);
                liquid = parts["Liquid"];
                stirrerT = parts["Stirrer"];
                button = parts["Button"];
                // The rest position; Animate adds the push offset to it rather than moving the
                // button cumulatively.
                buttonHome = button.localPosition;
                mdl.TryAnchor("button", out _, out Vector3 buttonDir);
                // The press moves 0.008 units against the button anchor's direction.
                buttonPush = -buttonDir * 0.008f;
                mdl.TryAnchor("chamber_floor", out chamberFloor, out _);
                mdl.TryAnchor("chamber_edge", out Vector3 floorEdge, out _);
                mdl.TryAnchor("chamber_top", out Vector3 topEdge, out _);
                // bowlR is the floor-to-edge distance and sets how far out bubbles sit;
                // chamberHeight is the floor-to-top height and turns the fill fraction into a
                // liquid height.
                bowlR = (floorEdge - chamberFloor).magnitude;
                chamberHeight = topEdge.y - chamberFloor.y;
                mdl.TryAnchor("nut", out nut, out _);
                // Reads FlaskLiquid01, FlaskLiquid02 and so on until the first missing number;
                // each surface is one fill step and starts hidden.
                for (int f = 1; parts.TryGetValue("FlaskLiquid" + f.ToString("00"), out Transform surf); f++)
                {
                    surf.GetComponent<MeshRenderer>().sharedMaterial = flaskWater;
                    NoShadows(surf.gameObject);
                    surf.gameObject.SetActive(false);
                    flaskList.Add(surf);
                }
                mdl.TryAnchor("drip_top", out dripTop, out _);
                mdl.TryAnchor("flask_low", out flaskLow, out _);
                mdl.TryAnchor("flask_full", out flaskFull, out _);

                // The LED segments get geometry only when both bar anchors exist.
                if (mdl.TryAnchor("bar_left", out Vector3 left, out Vector3 facing) && mdl.TryAnchor("bar_right", out Vector3 end, out _))
                {
                    Vector3 span = end - left;
                    // Segments are centred evenly from end to end: a span of 0.16 gives a pitch of
                    // 0.02 over 8 gaps, and each segment is 80% of that wide, leaving small gaps.
                    float pitch = span.magnitude / (lamps.Length - 1);
                    for (int k = 0; k < lamps.Length; k++)
                    {
                        // The 0.002 push along facing sets the segment just in front of the
                        // surface.
                        Vector3 at = Vector3.Lerp(left, end, k / (lamps.Length - 1f)) + facing * 0.002f;
                        var seg = VisualKit.Part(r, PrimitiveType.Cube, lamps[k].MaterialForPart,
                                                 at, new Vector3(pitch * 0.8f, 0.018f, 0.002f), Vector3.zero);
                        // Turns each cube so its thin depth axis lies along the facing direction.
                        seg.transform.localRotation = Quaternion.LookRotation(facing, Vector3.up);
                        NoShadows(seg);
                    }
                }
            }
            else
            {
                // No flask surfaces are built here, so flaskLevels stays empty; with dripTop,
                // flaskLow and flaskFull equal, the drip only falls 0.03 below the spout.
                var stand = BuildStandIn(lamps);
                liquid = stand.Item1; stirrerT = stand.Item2;
                chamberFloor = new Vector3(0f, StandInFloor, 0f);
                // Matches the 0.35 height of the liquid column built in BuildStandIn.
                chamberHeight = 0.35f;
                bowlR = 0.25f;
                nut = new Vector3(0f, 1.25f, 0f);
                flaskFull = new Vector3(0.6f, 0.9f, 0f);
                flaskLow = dripTop = flaskFull;
            }

            flaskLevels = flaskList.ToArray();
            // The drip sphere starts at the spout and stays hidden until Running.
            drip = Ball(r, flaskWater, dripTop.x, dripTop.y, dripTop.z, 0.014f).transform;
            NoShadows(drip.gameObject);
            drip.gameObject.SetActive(false);
            stirrer = new Spinner(stirrerT, Vector3.up, 260f);
            // Steam rises from 0.03 above the nut anchor.
            steam = new Smoke(r, SmokeKind.Steam, nut + new Vector3(0f, 0.03f, 0f), 0.5f, 0.3f, 2.6f, 0.03f, 14f);

            for (int k = 0; k < bubbles.Length; k++)
            {
                // Angles step by 2.4 radians; radii vary through (k*37)%10, e.g. k=1 gives 7 and
                // 0.62 of bowlR, and k=2 gives 4 and 0.44, always within 0.2 to 0.74 of bowlR.
                float an = k * 2.4f, rd = bowlR * (0.2f + 0.6f * ((k * 37) % 10) / 10f);
                bubbleSpots[k] = new Vector2(Mathf.Cos(an) * rd, Mathf.Sin(an) * rd);
                var b = Ball(r, glow, chamberFloor.x, chamberFloor.y, chamberFloor.z, 0.02f);
                NoShadows(b);
                b.SetActive(false);
                bubbles[k] = b.transform;
            }
            // A zero step makes level jump straight to its target instead of easing.
            Animate(MachineState.Idle, 0f, 0f, 0f, 0f);
        }

        private static void Paint(System.Collections.Generic.Dictionary<string, Transform> parts, string name, Material material)
        {
            if (parts.TryGetValue(name, out Transform t)) t.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        private (Transform, Transform) BuildStandIn(Lamp[] segments)
        {
            Transform r = Root.transform;
            UnityEngine.Color steel = new UnityEngine.Color(0.42f, 0.43f, 0.45f);

            Box(r, VisualKit.Solid(steel, 0.4f), 0f, 0.42f, 0f, 1.6f, 0.84f, 0.8f);
            NoShadows(Column(r, VisualKit.Glass(GlassTint, 0.18f, 0.9f), 0f, StandInFloor, 0f, 0.5f, 0.36f));
            // The column is built at the origin, then parented without keeping world position, so
            // it sits at the Liquid group's origin on the floor and scaling the group raises it
            // from the floor up.
            Transform level = Column(r, liquidMat, 0f, 0f, 0f, 0.48f, 0.35f).transform;
            Transform liquid = Group(r, "Liquid", new Vector3(0f, StandInFloor, 0f));
            level.SetParent(liquid, false);
            // The arm group's origin is on the chamber floor, so the spinner turns it about the
            // vertical axis there.
            Transform arm = Group(r, "Stirrer", new Vector3(0f, StandInFloor, 0f));
            Column(arm, VisualKit.Solid(new UnityEngine.Color(0.74f, 0.76f, 0.79f), 0.8f), 0f, 0.03f, 0f, 0.02f, 0.32f);
            Box(arm, VisualKit.Solid(new UnityEngine.Color(0.74f, 0.76f, 0.79f), 0.8f), 0f, 0.08f, 0f, 0.30f, 0.01f, 0.04f);

            Disc(r, ready.MaterialForPart, 0.50f, 0.80f, 0.41f, 0.04f, 0.012f);
            Disc(r, running.MaterialForPart, 0.56f, 0.80f, 0.41f, 0.04f, 0.012f);
            Disc(r, warning.MaterialForPart, 0.62f, 0.80f, 0.41f, 0.04f, 0.012f);
            for (int k = 0; k < segments.Length; k++)
                Box(r, segments[k].MaterialForPart, -0.2f + k * 0.03f, 0.7f, 0.405f, 0.024f, 0.02f, 0.006f);
            return (liquid, arm);
        }

        public override void Animate(MachineState state, float progress, float stateTime, float time, float dt)
        {
            // While Starting, ramp eases from stateTime / 2.5, e.g. 1.25 s gives an input of 0.5;
            // in every other state it is 1.
            float ramp = state == MachineState.Starting ? Ease(stateTime / 2.5f) : 1f;
            bool heating = state == MachineState.Starting || state == MachineState.Running;
            // Ready glows dimly at Idle and blinks when Done; running stays solid in Running and
            // blinks fast while Starting; warning blinks only in the first 1.5 s of Starting.
            ready.Set(state == MachineState.Idle ? 0.55f : state == MachineState.Done ? (Blink(time, 1.2f) ? 1f : 0.2f) : 0f);
            running.Set(state == MachineState.Running ? 1f : state == MachineState.Starting ? (Blink(time, 6f) ? 1f : 0.15f) : 0f);
            warning.Set(state == MachineState.Starting && stateTime < 1.5f && Blink(time, 4f) ? 1f : 0f);
            buttonGlow.Set(heating ? 0.9f : 0.35f);

            switch (state)
            {
                case MachineState.Starting: leds.Chase(stateTime); break;
                case MachineState.Running: leds.ShowProgress(progress, time, true); break;
                case MachineState.Done: leds.All(Blink(time, 1.2f) ? 1f : 0.4f); break;
                default: leds.All(0f); break;
            }

            // Only the model has a button; the primitive build leaves it null. It is pressed for
            // the first 0.35 s of Starting.
            if (button != null) button.localPosition = buttonHome
                + (state == MachineState.Starting && stateTime < 0.35f ? buttonPush : Vector3.zero);

            // The fill climbs with ramp while Starting, wobbles 0.02 around 0.7225 while Running,
            // drops to 0.12 when Done and is empty otherwise.
            float target =
                state == MachineState.Starting ? 0.7225f * ramp :
                state == MachineState.Running  ? 0.7225f + 0.02f * Mathf.Sin(time * 3.1f) :
                state == MachineState.Done     ? 0.12f : 0f;
            // Level moves at most 0.30 per second, so filling from 0 to 0.7225 takes about 2.4 s.
            level = dt <= 0f ? target : Mathf.MoveTowards(level, target, dt * 0.30f);
            // Nearly empty liquid is hidden; the Max keeps its scale from collapsing to zero.
            bool some = level > 0.004f;
            if (liquid.gameObject.activeSelf != some) liquid.gameObject.SetActive(some);
            liquid.localScale = new Vector3(1f, Mathf.Max(0.004f, level), 1f);

            Color shade = state == MachineState.Running ? Color.Lerp(LiquidGreen, LiquidAmber, Ease(progress))
                        : state == MachineState.Done    ? LiquidAmber : LiquidGreen;
            // The colour constants are opaque, so alpha is set again to keep the liquid
            // see-through.
            shade.a = 0.72f;
            VisualKit.SetBaseColor(liquidMat, shade);
            stirrer.Tick(dt, heating ? ramp : 0f);

            // Liquid height in local units, e.g. 0.7225 × 0.35 ≈ 0.25 when full.
            float liquidTop = level * chamberHeight;
            for (int k = 0; k < bubbles.Length; k++)
            {
                bool show = state == MachineState.Running && liquidTop > 0.05f;
                if (bubbles[k].gameObject.activeSelf != show) bubbles[k].gameObject.SetActive(show);
                if (!show) continue;
                // Each bubble loops every 2 s, offset by 0.137 per index. It rises from 0.02 above
                // the floor to 0.02 below the surface and grows from 0.012 to 0.028.
                float phase = Mathf.Repeat(time * 0.5f + k * 0.137f, 1f);
                Vector2 spot = bubbleSpots[k];
                bubbles[k].localPosition = chamberFloor + new Vector3(spot.x + Mathf.Sin(time * 4f + k) * 0.008f,
                    0.02f + phase * (liquidTop - 0.04f), spot.y);
                bubbles[k].localScale = Vector3.one * (0.012f + 0.016f * phase);
            }
            steam.Tick(dt, state == MachineState.Running ? 8f : state == MachineState.Starting ? 4f : 0f);

            // Drain follows progress while Running and is full when Done.
            float drain = state == MachineState.Running ? progress : state == MachineState.Done ? 1f : 0f;
            // Index of the one visible flask surface: with 4 surfaces and drain 0.3, ceil(1.2) - 1
            // gives 1. Drain of 0.02 or less shows none, and the clamp keeps drain 1 on the last
            // surface.
            int flask = drain <= 0.02f || flaskLevels.Length == 0
                ? -1 : Mathf.Clamp(Mathf.CeilToInt(drain * flaskLevels.Length) - 1, 0, flaskLevels.Length - 1);
            for (int k = 0; k < flaskLevels.Length; k++)
            {
                bool on = k == flask;
                if (flaskLevels[k].gameObject.activeSelf != on) flaskLevels[k].gameObject.SetActive(on);
            }
            bool flowing = state == MachineState.Running;
            if (drip.gameObject.activeSelf != flowing) drip.gameObject.SetActive(flowing);
            if (flowing)
            {
                // The drip lands on the current surface, placed between flaskLow and flaskFull by
                // index; with no surface shown or fewer than two, it stops 0.03 below flaskLow.
                float top = flask < 0 || flaskLevels.Length < 2
                    ? flaskLow.y - 0.03f
                    : Mathf.Lerp(flaskLow.y, flaskFull.y, flask / (flaskLevels.Length - 1f));
                // Each drop repeats about every 1.1 s; squaring the phase makes it speed up as it
                // falls, and it swells from 0.010 to 0.016 mid-fall.
                float fall = Mathf.Repeat(time * 0.9f, 1f);
                drip.localPosition = new Vector3(dripTop.x, Mathf.Lerp(dripTop.y, top, fall * fall), dripTop.z);
                drip.localScale = Vector3.one * (0.010f + 0.006f * Mathf.Sin(fall * Mathf.PI));
            }
        }

        /// <summary>
        /// Set in both branches, from the chamber_floor anchor or the primitive floor, and used as
        /// the bubbles' origin.
        /// </summary>
        private readonly Vector3 chamberFloor;
        private readonly float chamberHeight;
        /// <summary>
        /// bubbles and bubbleSpots are parallel arrays indexed together, so their lengths must
        /// match.
        /// </summary>
        private readonly Transform[] bubbles = new Transform[10];
        private readonly Vector2[] bubbleSpots = new Vector2[10];
        private readonly LedBar leds;
    }
}
