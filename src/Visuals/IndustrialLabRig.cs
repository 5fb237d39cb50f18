using System;
using System.Collections.Generic;
using UnityEngine;

namespace OpioidMod.Visuals
{
    // The Industrial Laboratory (a synthesis suite) -- as the measured mesh: the block HMI with its
    // START/PAUSE buttons and indicator lamps, the gas-sensor column, and the bath whose liquid
    // column, stirrer and bubbles carry the run. Coordinates are read off the model's landmarks.
    internal sealed class IndustrialLabRig : MachineRig
    {
        private static readonly Color GlassTint = new Color(0.86f, 0.93f, 0.97f);
        private static readonly Color LiquidStart = new Color(0.33f, 0.43f, 0.50f);
        private static readonly Color LiquidEnd   = new Color(0.42f, 0.76f, 0.98f);
        private static readonly Color Condensate  = new Color(0.80f, 0.90f, 1.00f);
        private static readonly Color Green  = new Color(0.25f, 1.00f, 0.30f);
        private static readonly Color Yellow = new Color(1.00f, 0.78f, 0.10f);
        private static readonly Color Red    = new Color(1.00f, 0.15f, 0.10f);
        private static readonly Color Pilot   = new Color(1.00f, 0.95f, 0.85f);
        private static readonly Color Ceiling = new Color(0.85f, 0.93f, 1.00f);
        private static readonly Color Segment = new Color(0.30f, 0.95f, 1.00f);
        /// <summary>
        /// Animate uses this as the level target when the bath is full, and as the starting end of
        /// the fall during the run.
        /// </summary>
        private const float FullLevel = 0.85f;   // the bath's full level (m) above the seam
        /// <summary>
        /// At the end of the run the level target reaches this value, before Done drops it to 0.03.
        /// </summary>
        private const float EndLevel  = 0.25f;   // ... and its drained one, before the wash-out

        private readonly Lamp ready, running, warning;
        private readonly Lamp startButton, stopButton, pilot, ceiling;
        private readonly LedBar leds;
        private readonly Material screenMat;
        private readonly Light innerLight;
        private readonly Spinner stirrer;
        private readonly Transform bowl, column;
        private readonly Material liquidMat;
        /// <summary>
        /// These anchors are in the rig root's local space, like every other position placed under
        /// root.
        /// </summary>
        private readonly Vector3 floor, seam;
        private readonly float columnHeight;
        private readonly Transform[] flaskLevels;
        private readonly Transform drip;
        private readonly Vector3 dripTop, flaskLow, flaskFull;
        /// <summary>
        /// Each bubble has its own fixed horizontal offset from the vessel floor, set once in the
        /// constructor.
        /// </summary>
        private readonly Transform[] bubbles = new Transform[12];
        private readonly Vector2[] bubbleSpots = new Vector2[12];

        /// <summary>
        /// A negative value means the liquid is hidden, and any value above -0.5 shows it.
        /// </summary>
        private float level;             // the displayed bath level
        /// <summary>
        /// Starts at -1, so the first Animate call always writes the screen emission.
        /// </summary>
        private float screenShown = -1f;

        /// <summary>
        /// The lamps and their materials are created first, so that Paint can hand their materials
        /// to the model's parts. Generated pieces are then parented to the same root.
        /// </summary>
        private IndustrialLabRig(ModelAsset model) : base("OpioidMod_IndustrialLab")
        {
            var root = Root.transform;
            // Each lamp gets its own animated material, so setting one lamp never changes another.
            ready = new Lamp(Own(VisualKit.Animated(Color.white, EndLevel)), Green);
            running = new Lamp(Own(VisualKit.Animated(Color.white, EndLevel)), Yellow);
            warning = new Lamp(Own(VisualKit.Animated(Color.white, EndLevel)), Red);
            startButton = new Lamp(Own(VisualKit.Animated(Color.white, EndLevel)), Green);
            stopButton = new Lamp(Own(VisualKit.Animated(Color.white, EndLevel)), Red);
            pilot = new Lamp(Own(VisualKit.Animated(Color.white, EndLevel)), Pilot);
            ceiling = new Lamp(Own(VisualKit.Animated(Color.white, EndLevel)), Ceiling);
            var segments = new Lamp[9];
            for (int i = 0; i < segments.Length; i++)
                segments[i] = new Lamp(Own(VisualKit.Animated(Color.white, EndLevel)), Segment);
            leds = new LedBar(segments);

            // The bowl and the column share this material, so one colour write in Animate tints
            // both.
            liquidMat = Own(VisualKit.AnimatedGlass(LiquidStart, 0.74f, FullLevel));
            var bubbleMat = Own(VisualKit.AnimatedGlass(new Color(0.92f, 0.97f, 1f), 0.45f, 0.6f));
            var dripMat = VisualKit.Glass(Condensate, 0.62f, FullLevel);
            var liquidTint = VisualKit.Solid(DrugModels.FentanylWhite, 0.35f);
            var metalMat = VisualKit.Solid(new Color(0.05f, 0.05f, 0.055f), 0.45f);

            // The result is looked up by part name, and Paint silently skips any name the model
            // lacks.
            var p = model.Instantiate(root);
            Paint(p, "LampRed", warning.MaterialForPart);
            Paint(p, "LampYellow", running.MaterialForPart);
            Paint(p, "LampGreen", ready.MaterialForPart);
            Paint(p, "ButtonGreen", startButton.MaterialForPart);
            Paint(p, "ButtonRed", stopButton.MaterialForPart);
            Paint(p, "LightPanels", ceiling.MaterialForPart);       // the ceiling luminaires
            Paint(p, "Glass", VisualKit.Glass(GlassTint, 0.14f, 0.95f));
            Paint(p, "Handles", metalMat);
            Paint(p, "Probe", metalMat);
            Paint(p, "Stirrer", VisualKit.Solid(new Color(0.74f, 0.76f, 0.79f), 0.80f));
            Paint(p, "LiquidBowl", liquidMat);
            Paint(p, "LiquidColumn", liquidMat);

            foreach (string nm in new[] { "Glass", "LiquidBowl", "LiquidColumn", "LightPanels", "Stirrer" })
                if (p.TryGetValue(nm, out var t)) NoShadows(t.gameObject);

            // The model's Cap is removed and a fresh one, lit as the pilot lamp, is set on the
            // "btn_white" landmark.
            UnityEngine.Object.Destroy(p["Cap"].gameObject);
            if (model.TryAnchor("btn_white", out var whiteButtonAt, out _))
            {
                var cap = model.InstantiatePart("Cap", root);
                if (cap != null)
                {
                    cap.localPosition = whiteButtonAt;
                    cap.GetComponent<MeshRenderer>().sharedMaterial = pilot.MaterialForPart;
                    NoShadows(cap.gameObject);
                }
            }

            // The telemetry screen lights from within.
            if (p.TryGetValue("Screen", out var screen))
            {
                screenMat = Own(VisualKit.GlowingCopy(model.Material, "OpioidMod_IndustrialLab_Screen"));
                screen.GetComponent<MeshRenderer>().sharedMaterial = screenMat;
            }

            // The LED readout is nine segments spanning left to right across the front panel.
            if (model.TryAnchor("bar_left", out var barLeft, out var barUp)
                && model.TryAnchor("bar_right", out var barRight, out var along))
            {
                along = barRight - barLeft;
                // The spacing is a ninth of the span between pitches: a 0.16 m span gives 0.02 m,
                // and each cube is 0.82 of that (0.0164 m), which leaves a small gap between
                // segments.
                float width = along.magnitude / (segments.Length - 1);
                for (int i = 0; i < segments.Length; i++)
                {
                    // The fraction runs from 0 to 1 in steps of one eighth, so the first and last
                    // segments are centred exactly on the two anchors.
                    var centre = Vector3.Lerp(barLeft, barRight, i / (float)(segments.Length - 1))
                               + barUp * 0.0015f;                   // just proud of the panel
                    var go = VisualKit.Part(root, PrimitiveType.Cube, segments[i].MaterialForPart,
                        centre, new Vector3(width * 0.82f, 0.007f, 0.0015f));
                    // Aiming local z along barUp puts the 0.0015 m depth of each cube along the
                    // panel normal, with its 0.007 m height kept upright.
                    go.transform.localRotation = Quaternion.LookRotation(barUp, Vector3.up);
                    NoShadows(go);
                }
            }

            // When the anchor is missing, or MakeLight fails, innerLight stays null, and Animate
            // checks for that.
            if (model.TryAnchor("inner_light", out var cellAt, out _))
                innerLight = MakeLight(root, cellAt);

            // The stirrer turns about the vertical axis.
            stirrer = new Spinner(p["Stirrer"], Vector3.up, 220f);

            bowl = p["LiquidBowl"];
            column = p["LiquidColumn"];
            model.TryAnchor("vessel_seam", out seam, out _);
            model.TryAnchor("vessel_full", out var full, out _);
            model.TryAnchor("vessel_edge", out var edge, out _);
            model.TryAnchor("vessel_floor", out floor, out _);
            // The height from the seam to the full mark; Animate multiplies the level by it to
            // place the liquid surface for the bubbles.
            columnHeight = full.y - seam.y;
            float radius = (edge - seam).magnitude;
            for (int i = 0; i < bubbles.Length; i++)
            {
                // Successive bubbles step 2.4 rad around the vessel, and (i*37)%10 runs
                // 0,7,4,1,8,5,2,9,6,3,0,7. The reach therefore spans 0.25 to 0.79 of the radius:
                // for example, i = 1 gives 0.25 + 0.6*0.7 = 0.67.
                float angle = i * 2.4f;
                float reach = radius * (EndLevel + 0.6f * ((i * 37) % 10) / 10f);
                bubbleSpots[i] = new Vector2(Mathf.Cos(angle) * reach, Mathf.Sin(angle) * reach);
                var ball = Ball(root, bubbleMat, floor.x, floor.y, floor.z, 0.015f);
                NoShadows(ball);
                ball.SetActive(false);
                bubbles[i] = ball.transform;
            }

            var levels = new List<Transform>();
            // Parts are read as FlaskLiquid01, FlaskLiquid02 and so on, stopping at the first
            // missing number. If none exist the array is empty, and the flask display then does
            // nothing.
            for (int i = 1; ; i++)
            {
                if (!p.TryGetValue("FlaskLiquid" + i.ToString("00"), out var l)) break;
                l.GetComponent<MeshRenderer>().sharedMaterial = liquidTint;
                NoShadows(l.gameObject);
                l.gameObject.SetActive(false);
                levels.Add(l);
            }
            flaskLevels = levels.ToArray();

            model.TryAnchor("drip_top", out dripTop, out _);
            model.TryAnchor("flask_low", out flaskLow, out _);
            model.TryAnchor("flask_full", out flaskFull, out _);
            drip = Ball(root, dripMat, dripTop.x, dripTop.y, dripTop.z, 0.012f).transform;
            NoShadows(drip.gameObject);
            drip.gameObject.SetActive(false);

            // With dt = 0 every animated value snaps to its Idle target, so the liquid, bubbles,
            // drop and flask meshes start out hidden.
            Animate(MachineState.Idle, 0, 0, 0, 0);
        }

        private static void Paint(Dictionary<string, Transform> parts, string name, Material material)
        {
            if (parts.TryGetValue(name, out var t))
                t.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// The light starts disabled at zero intensity, and Animate enables it only while the
        /// ceiling brightness is above 0.01. If creating it throws, the warning is logged and null
        /// is returned.
        /// </summary>
        private static Light MakeLight(Transform parent, Vector3 at)
        {
            try
            {
                var go = new GameObject("CellLight");
                go.transform.SetParent(parent, false);
                go.transform.localPosition = at;
                var l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = Ceiling;
                l.range = 1.1f;
                l.intensity = 0f;
                l.shadows = LightShadows.None;
                l.enabled = false;
                return l;
            }
            catch (Exception e)
            {
                Log.Warning("Industrial Laboratory: no cell light (" + e.Message + ").");
                return null;
            }
        }

        public override void Animate(MachineState state, float progress, float stateTime, float time, float dt)
        {
            // The start-up ramp is fed stateTime/2.5, so it is fed 1 after 2.5 s of Starting. In
            // every other state it is 1.
            float spinUp = state == MachineState.Starting ? Ease(stateTime / 2.5f) : 1f;
            bool on = state == MachineState.Starting || state == MachineState.Running;

            ready.Set(state == MachineState.Idle ? 0.55f : state == MachineState.Done ? (Blink(time, 1.2f) ? 1f : 0.2f) : 0f);
            running.Set(state == MachineState.Running ? 1f
                : state == MachineState.Starting ? (Blink(time, 6f) ? 1f : 0.15f) : 0f);
            // The red lamp blinks only during the first 1.5 s of Starting.
            warning.Set(state == MachineState.Starting && stateTime < 1.5f && Blink(time, 4f) ? 1f : 0f);
            startButton.Set(on ? 0.95f : 0.15f);
            stopButton.Set(on ? 0.15f : 0.6f);
            pilot.Set(0.75f);                                       // always on

            // The ceiling luminaires: come up flickering, then burn steady.
            float c;
            switch (state)
            {
                case MachineState.Starting:
                    // The noise threshold falls from 0.75 to 0.30 over 1.6 s (0.525 at 0.8 s), so
                    // the lights flash more and more often until they stay on.
                    c = stateTime < 1.6f
                        ? (Mathf.PerlinNoise(time * 16f, 0.7f) > 0.75f - 0.45f * (stateTime / 1.6f) ? 1f : 0.05f)
                        : 1f;
                    break;
                case MachineState.Running: c = 1f; break;
                case MachineState.Done: c = 0.6f; break;
                default: c = 0f; break;
            }
            ceiling.Set(c);
            if (innerLight != null)
            {
                bool want = c > 0.01f;
                // The enabled flag is written only when it changes, while the intensity follows
                // the ceiling value every frame.
                if (innerLight.enabled != want) innerLight.enabled = want;
                innerLight.intensity = 1.1f * c;
            }

            float screen;
            switch (state)
            {
                // As spinUp goes from 0 to 1, the screen flickers more often and more brightly,
                // and it ends at 0.85, which matches Running.
                case MachineState.Starting: screen = Mathf.PerlinNoise(time * 13f, 2.1f) > 0.5f - 0.45f * spinUp ? 0.4f + 0.45f * spinUp : 0.08f; break;
                case MachineState.Running: screen = 0.85f; break;
                case MachineState.Done: screen = 0.7f; break;
                default: screen = 0.12f; break;
            }
            // The emission is rewritten only when it moves by more than 0.01, which skips steady
            // frames.
            if (screenMat != null && Mathf.Abs(screen - screenShown) > 0.01f)
            {
                screenShown = screen;
                VisualKit.SetEmission(screenMat, screen);
            }

            switch (state)
            {
                case MachineState.Starting: leds.Chase(stateTime); break;
                case MachineState.Running: leds.ShowProgress(progress, time, true); break;
                case MachineState.Done: leds.All(Blink(time, 1.2f) ? 1f : 0.4f); break;
                default: leds.All(0f); break;
            }

            // The bath's level: rising as it pours in, falling as the drain wash-out empties it.
            float target;
            switch (state)
            {
                // Starting fills from 0 toward 0.85 along the ramp. Running lowers the level from
                // 0.85 to 0.25 as progress goes from 0 to 1 (Mathf.Lerp clamps this), with a
                // ±0.015 ripple. Any other state outside Done targets -1, which hides the liquid.
                case MachineState.Starting: target = FullLevel * spinUp; break;
                case MachineState.Running: target = Mathf.Lerp(FullLevel, EndLevel, progress) + 0.015f * Mathf.Sin(time * 3.3f); break;
                case MachineState.Done: target = 0.03f; break;
                default: target = -1f; break;
            }
            // Coming from hidden, the level jumps to 0 rather than climbing up from -1, so the
            // fill is seen from empty.
            if (target >= 0 && level < 0) level = 0;
            // The level moves at 0.3 per second, so 0 to 0.85 takes about 2.8 s. Going back to
            // Idle from 0.03, it hides after about 1.8 s, when it drops past -0.5. With dt ≤ 0 it
            // snaps straight to the target.
            level = dt <= 0 ? target : Mathf.MoveTowards(level, target, dt * 0.3f);
            bool shown = level > -0.5f;
            if (bowl.gameObject.activeSelf != shown) { bowl.gameObject.SetActive(shown); column.gameObject.SetActive(shown); }
            // The floor of 0.004 keeps the y-scale above zero while the level is zero or negative.
            column.localScale = new Vector3(1f, Mathf.Max(0.004f, level), 1f);
            var liquid = state == MachineState.Running ? Color.Lerp(LiquidStart, LiquidEnd, Ease(progress))
                       : state == MachineState.Done ? LiquidEnd : LiquidStart;
            // Alpha is forced back to 0.74 every frame, because the colour constants are opaque.
            liquid.a = 0.74f;
            VisualKit.SetBaseColor(liquidMat, liquid);

            stirrer.Tick(dt, on ? spinUp : 0f);

            // Bubbles rise through the liquid column while the run is going.
            float top = seam.y + Mathf.Max(0f, level) * columnHeight;
            for (int i = 0; i < bubbles.Length; i++)
            {
                // Bubbles show only while Running, and only when the liquid stands more than 0.08
                // m above the floor.
                bool show = state == MachineState.Running && top - floor.y > 0.08f;
                if (bubbles[i].gameObject.activeSelf != show) bubbles[i].gameObject.SetActive(show);
                if (!show) continue;
                // Each bubble loops upward every 1/0.45 ≈ 2.2 s, staggered by 0.113 of a cycle,
                // and grows from 0.009 to 0.021 in scale as it climbs from 0.01 m above the floor
                // to 0.02 m below the surface.
                float rise = Mathf.Repeat(time * 0.45f + i * 0.113f, 1f);
                var spot = bubbleSpots[i];
                float drift = time * 2.2f + i;
                bubbles[i].localPosition = floor + new Vector3(spot.x + Mathf.Sin(drift) * 0.01f,
                    0.01f + rise * (top - floor.y - 0.03f), spot.y + Mathf.Cos(drift) * 0.01f);
                bubbles[i].localScale = Vector3.one * (0.009f + 0.012f * rise);
            }

            // The finished salt so far, and the bright drop falling in for as long as it is growing.
            float filled = state == MachineState.Running ? progress : state == MachineState.Done ? 1f : 0f;
            // Only one flask mesh is active at a time. With six meshes and 0.5 filled,
            // CeilToInt(3) - 1 gives index 2. Nothing shows at or below 0.02.
            int stage = filled <= 0.02f || flaskLevels.Length == 0 ? -1
                : Mathf.Clamp(Mathf.CeilToInt(filled * flaskLevels.Length) - 1, 0, flaskLevels.Length - 1);
            for (int i = 0; i < flaskLevels.Length; i++)
            {
                bool want = i == stage;
                if (flaskLevels[i].gameObject.activeSelf != want) flaskLevels[i].gameObject.SetActive(want);
            }
            bool dripping = state == MachineState.Running;
            if (drip.gameObject.activeSelf != dripping) drip.gameObject.SetActive(dripping);
            if (dripping)
            {
                // Without a stage, or with fewer than two meshes, the drop lands 0.02 m below
                // flask_low. Otherwise its landing height rises with the stage: stage 2 of six
                // gives 0.4 of the way to flask_full.
                float fill = stage < 0 || flaskLevels.Length < 2 ? flaskLow.y - 0.02f
                    : Mathf.Lerp(flaskLow.y, flaskFull.y, stage / (flaskLevels.Length - 1f));
                // Each fall lasts 1.25 s. Squaring the phase makes the drop speed up as it falls,
                // and its scale peaks at 0.013 halfway down.
                float fall = Mathf.Repeat(time * 0.8f, 1f);
                drip.localPosition = new Vector3(dripTop.x, Mathf.Lerp(dripTop.y, fill, fall * fall), dripTop.z);
                drip.localScale = Vector3.one * (0.008f + 0.005f * Mathf.Sin(fall * Mathf.PI));
            }
        }

        // ---- Factory ---------------------------------------------------------------------------

        public static MachineRig Make()
        {
            var model = ModelAsset.Get("industrial_lab");
            return model != null ? new IndustrialLabRig(model) : new IndustrialLabStandIn();
        }
    }
}
