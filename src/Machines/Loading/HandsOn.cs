using System.Collections.Generic;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.UI.Stations;
using OpioidMod.Machines.Sound;
using OpioidMod.Visuals;
using UnityEngine;

namespace OpioidMod.Machines.Loading
{
    /// <summary>
    /// Makes a station's loading something the player does rather than something that happens
    /// on its own. Each input is loaded one at a time - poured, dropped or fed in: look at the
    /// thing, press E, watch the item go in, then operate the machine (hold E) before the cycle
    /// is allowed to start.
    ///
    /// It runs as a game task: the camera is steered with <c>PlayerCamera.OverrideTransform</c>,
    /// the instruction text is <c>Task.CurrentInstruction</c>, and stopping the task cancels the
    /// loading - anything borrowed is put back.
    /// </summary>
    internal sealed class HandsOn
    {
        private static HandsOn current;
        private static bool errorLogged;

        private readonly ChemistryStationInterface ui;
        private readonly ChemistryStation station;
        private readonly MachineType type;
        private readonly StationRecipe recipe;
        private readonly Contents contents;
        private readonly Layout layout;
        private readonly List<Contents.Want> steps;

        private Task task;
        private Phase phase = Phase.Load;
        private float phaseTime;
        private int index;

        private Motion motion;
        private Glow glow;
        private View view;

        private Transform actionPart;
        private float actionProgress;
        private float actionPower;

        private Transform startPart;
        private Vector3 startAt;

        private GameObject stream;
        private Contents.Staged[] staged = [];
        private string shownInstruction = "";
        private LoadingSounds sounds;

        private HandsOn(ChemistryStationInterface ui, ChemistryStation station, MachineType type,
            StationRecipe recipe, Contents contents, List<Contents.Want> steps)
        {
            this.ui = ui;
            this.station = station;
            this.type = type;
            this.recipe = recipe;
            this.contents = contents;
            layout = contents.Layout;
            this.steps = steps;
        }

        public static bool Active => current != null;

        /// <summary>
        /// Starts an interactive loading from the recipe's ingredients and the machine's
        /// contents. The steps kept are the wanted inputs whose item is one of the recipe's
        /// ingredients; anything else is ignored.
        /// </summary>
        public static bool TryBegin(ChemistryStationInterface ui, ChemistryStation station,
            MachineType type, StationRecipe recipe, Contents contents)
        {
            // Only one session runs at a time, and a machine whose contents are already borrowed
            // can't start another, so the same items are never staged twice.
            if (current != null || contents == null || contents.Borrowed) return false;

            // Ingredient ids are gathered case-insensitively so they match the wanted item ids
            // however either side spells them; a null item or id is skipped.
            HashSet<string> wanted = new(System.StringComparer.OrdinalIgnoreCase);
            foreach (StationRecipe.IngredientQuantity ingredient in recipe.Ingredients)
            for (int i = 0; i < ingredient.Items.Count; i++)
            {
                string id = ingredient.Items[i]?.ID;
                if (id != null) wanted.Add(id);
            }

            // Steps keep the order of contents.Wanted(), so that order is the order the player
            // loads in.
            List<Contents.Want> steps = [];
            foreach (Contents.Want want in contents.Wanted())
                if (wanted.Contains(want.ItemId)) steps.Add(want);

            HandsOn session = new(ui, station, type, recipe, contents, steps);
            try
            {
                session.Begin();
                // The session becomes current only after Begin succeeds; a failed start never
                // leaves a half-built session ticking.
                current = session;
                return true;
            }
            catch (System.Exception exception)
            {
                Log.Warning($"{type.Name}: the hands-on loading couldn't start ({exception.Message}); "
                    + $"starting the cycle straight away.");
                // On a failed start the task is stopped and anything borrowed is put back before
                // the caller starts the cycle directly.
                session.StopTask();
                session.TearDown();
                // The screen is reopened only when Begin got as far as creating the task, since
                // Begin closes the screen first.
                try { if (session.task != null) ui.Open(station); } catch { }
                return false;
            }
        }

        public static void TickCurrent(float dt)
        {
            HandsOn session = current;
            if (session == null) return;
            try { session.Tick(dt); }
            catch (System.Exception exception)
            {
                // Only the first error is logged for the whole run, so an error that repeats every
                // frame can't flood the log.
                if (!errorLogged)
                {
                    errorLogged = true;
                    Log.Warning($"The hands-on loading hit an error and was stopped: {exception}");
                }
                session.Abort();
            }
        }

        private void Begin()
        {
            // The station screen is closed while the task runs; every way out through End reopens
            // it.
            ui.Close();

            task = new Task();
            task.ClickDetectionEnabled = false;
            // A failure in the sounds is caught here so loading goes on silently; every later use
            // of sounds checks for null.
            try { sounds = new LoadingSounds(contents.Root, type.Id); }
            catch (System.Exception exception)
            {
                Log.Warning($"{type.Name}: the loading sounds couldn't start ({exception.Message}); loading without them.");
            }

            // staged is indexed the same way as steps, and an entry may be null, in which case
            // that step has no copies to glow or move.
            staged = contents.Borrow(steps);
            contents.OpenPorts(true);
            if (layout.Action != null) actionPart = contents.FindPart(layout.Action.Part);
            ResolveStart();

            Log.Msg($"{type.Name}: hands-on loading for {recipe.RecipeTitle} ({steps.Count} input(s)).");
            EnterLoad(0);
        }

        private void Tick(float dt)
        {
            if (phase == Phase.Over) return;

            // A station destroyed on the native side reads as non-null in managed code, so
            // WasCollected is checked as well.
            if (station == null || station.WasCollected || contents.Root == null)
            {
                Abort();
                return;
            }
            // A task that is no longer active means the player backed out, so this counts as a
            // cancel and everything borrowed is returned.
            if (task == null || !task.TaskActive)
            {
                Log.Msg($"{type.Name}: hands-on loading cancelled; nothing was used.");
                End(reopen: true);
                return;
            }
            // A cycle started some other way would use the slots while items are still borrowed,
            // so the loading stops and gives them back.
            if (station.CurrentCookOperation != null)
            {
                Log.Msg($"{type.Name}: a cycle started from elsewhere; stopped the hands-on loading.");
                StopTask();
                End(reopen: true);
                return;
            }

            phaseTime += dt;
            sounds?.Tick(dt);

            switch (phase)
            {
                case Phase.Load:
                    // The glow pulses between 0.18 and 0.40, about 0.8 cycles a second (5 radians
                    // a second).
                    glow?.Set(0.18f + 0.22f * (0.5f + 0.5f * Mathf.Sin(phaseTime * 5f)));
                    // The short wait after a phase begins stops the press that ended the last
                    // phase from also counting for this one.
                    if (phaseTime > 0.25f && Pressed())
                    {
                        glow?.Restore();
                        glow = null;
                        Contents.Staged shown = staged[index];
                        // A null motion makes the Move phase skip straight on to the next input.
                        motion = shown != null ? Motion.For(steps[index].Rule, steps[index].ItemId, shown, this) : null;
                        phase = Phase.Move;
                        phaseTime = 0f;
                    }
                    break;

                case Phase.Move:
                    if (motion == null || motion.Tick(dt)) { motion = null; EnterLoad(index + 1); }
                    break;

                case Phase.Action:
                {
                    ActionStep action = layout.Action;
                    // Holding only counts after 0.2 s, so a key still held from the previous press
                    // doesn't count toward the action.
                    bool held = phaseTime > 0.2f && Held();
                    // Power eases toward 1 or 0 at 2.5 per second, so the part spins up in 0.4 s
                    // and winds down just as smoothly.
                    actionPower = Mathf.MoveTowards(actionPower, held ? 1f : 0f, dt * 2.5f);
                    Spin(action, dt);
                    sounds?.Action(actionPower, held, dt, ActionAt());
                    if (held) actionProgress += dt;

                    // Seconds is floored at 0.1 so a zero length can't divide by zero; for
                    // example, 1 s held of 2 s shows 50%.
                    int percent = Mathf.Clamp(Mathf.FloorToInt(100f * actionProgress
                        / Mathf.Max(0.1f, action.Seconds)), 0, 100);
                    Instruct(percent > 0 ? $"{action.Text} ({percent}%)" : action.Text);

                    // Progress only ever grows, so letting go pauses the action and never resets
                    // it.
                    if (actionProgress >= action.Seconds)
                    {
                        sounds?.ActionDone(ActionAt());
                        EnterStart();
                    }
                    break;
                }

                case Phase.Start:
                    // The part keeps coasting down here at 1.5 per second, so it doesn't stop dead
                    // when the action ends.
                    if (layout.Action != null)
                    {
                        actionPower = Mathf.MoveTowards(actionPower, 0f, dt * 1.5f);
                        Spin(layout.Action, dt);
                        sounds?.Action(actionPower, false, dt, ActionAt());
                    }
                    glow?.Set(0.2f + 0.3f * (0.5f + 0.5f * Mathf.Sin(phaseTime * 5f)));
                    if (phaseTime > 0.25f && Pressed()) Finish();
                    break;
            }
        }

        // - The stages ----------------------------------------------------------------

        /// <summary>
        /// Shows the next input to load, or moves on to the action stage once every input is in.
        /// </summary>
        private void EnterLoad(int i)
        {
            // Past the last input the session moves on, so a recipe with no matching steps goes
            // straight to the action or the start.
            if (i >= steps.Count) { EnterAction(); return; }

            index = i;
            phase = Phase.Load;
            phaseTime = 0f;

            InputRule rule = steps[index].Rule;
            SetView(rule.Camera ?? layout.Camera);

            // Every staged copy of the input glows until it's picked up.
            Contents.Staged shown = staged[index];
            glow = shown != null ? new Glow(shown.Copies) : null;
            Instruct($"Press E to {rule.Verb.ToLowerInvariant()} the {steps[index].ItemName} {rule.Into}");
        }

        private void EnterAction()
        {
            if (layout.Action == null) { EnterStart(); return; }

            phase = Phase.Action;
            phaseTime = 0f;
            SetView(layout.Action.Camera ?? layout.Camera);
            Instruct(layout.Action.Text);
        }

        private void EnterStart()
        {
            phase = Phase.Start;
            phaseTime = 0f;

            View view = layout.Start?.Camera;
            if (view == null)
            {
                view = new View();
                // With no camera given, the start view looks at the button from 0.25 up and 0.7 to
                // the side.
                view.Eye = startAt + new Vector3(0f, 0.25f, 0.7f);
                view.Look = startAt;
                view.Fov = 45f;
            }
            SetView(view);
            glow = startPart != null ? new Glow(new[] { startPart }) : null;
            Instruct($"Press E to start the {type.Name}");
        }

        private void Finish()
        {
            phase = Phase.Over;
            glow?.Restore();
            glow = null;
            sounds?.StartPressed(startAt);

            // If Success throws, the task is stopped directly so it can't stay active once the
            // cycle has started.
            try { task?.Success(); } catch (System.Exception exception)
            {
                Log.Warning($"{type.Name}: couldn't end the loading task cleanly ({exception.Message}).");
                StopTask();
            }

            // The normal start path takes over from here.
            if (!Machines.StartCycle(ui, station, type, recipe, false))
                Log.Msg($"{type.Name}: the cycle didn't start after loading (the slots changed meanwhile?).");
            End(reopen: true);
        }

        private void Abort()
        {
            StopTask();
            // When the station is gone there is no screen to reopen, so the camera override is
            // released directly.
            bool reopen = station != null && !station.WasCollected;
            End(reopen);
            if (!reopen)
                try
                {
                    var camera = PlayerSingleton<PlayerCamera>.Instance;
                    // The arguments blend the camera back over 0.3 s.
                    camera?.StopTransformOverride(0.3f, true, true);
                    camera?.StopFOVOverride(0.3f);
                }
                catch { }
        }

        private void StopTask()
        {
            try { if (task != null && task.TaskActive) task.StopTask(); } catch { }
        }

        /// <summary>
        /// Puts everything back and, when asked, reopens the station screen.
        ///
        /// It's the same path whether loading finished, was cancelled, or the station went away:
        /// anything borrowed is put back either way, so a half-loaded attempt can't strand the
        /// player's items.
        /// </summary>
        private void End(bool reopen)
        {
            phase = Phase.Over;
            TearDown();
            // current is cleared only if it still points to this session, so a session that never
            // became current can't clear another one.
            if (current == this) current = null;

            if (!reopen) return;
            try { ui.Open(station); }
            catch (System.Exception exception)
            {
                Log.Warning($"{type.Name}: couldn't reopen the station screen ({exception.Message}).");
            }
        }

        private void TearDown()
        {
            try
            {
                glow?.Restore();
                glow = null;
                HideStream();
                sounds?.Dispose();
                sounds = null;
                // Items are returned only while the station's root still exists; with the root
                // gone there is nowhere to put them back.
                if (contents.Root != null) contents.Return();
            }
            catch (System.Exception exception)
            {
                Log.Warning($"{type.Name}: couldn't tidy up after the loading ({exception.Message}).");
            }
        }

        // - Input ---------------------------------------------------------------------

        private static bool Pressed() =>
            GameInput.GetButtonDown(GameInput.ButtonCode.Submit)
            || GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick);

        private static bool Held() =>
            GameInput.GetButton(GameInput.ButtonCode.Submit)
            || GameInput.GetButton(GameInput.ButtonCode.PrimaryClick);

        // - Wording and camera --------------------------------------------------------

        private void Instruct(string text)
        {
            // The instruction is only written when it changes, since the action stage calls this
            // every frame.
            if (text == shownInstruction || task == null) return;
            shownInstruction = text;
            task.CurrentInstruction = text;
        }

        /// <summary>
        /// Moves the camera to a view, blending over a short time.
        /// </summary>
        private void SetView(View next)
        {
            // Passing the view already shown does nothing, so the camera blend isn't restarted
            // every frame.
            if (ReferenceEquals(next, view)) return;
            view = next;

            PlayerCamera camera = PlayerSingleton<PlayerCamera>.Instance;
            if (camera == null) return;

            // Views are in the station's coordinates and are turned into world space here, so they
            // follow the station's place and angle.
            Vector3 eye = contents.Root.TransformPoint(next.Eye);
            Vector3 look = contents.Root.TransformPoint(next.Look);
            camera.OverrideTransform(eye, Quaternion.LookRotation(look - eye, Vector3.up), 0.45f, false);
            camera.OverrideFOV(next.Fov, 0.45f);
        }

        private void Spin(ActionStep action, float dt)
        {
            if (actionPart != null && actionPower > 0.001f)
                actionPart.Rotate(action.Axis, action.Speed * actionPower * dt, Space.Self);
        }

        private Vector3 ActionAt()
        {
            // Sounds take the action part's position in the station's coordinates; without the
            // part, the layout's look point is used.
            if (actionPart != null) return contents.Root.InverseTransformPoint(actionPart.position);
            return layout.Camera.Look;
        }

        // - The start stage --------------------------------------------------------------

        /// <summary>Resolves where the start button is, once. A point written in file coordinates is used as it stands.</summary>
        private void ResolveStart()
        {
            StartStep start = layout.Start;
            // If nothing else resolves, the start point falls back to the layout camera's look
            // point.
            startAt = layout.Camera.Look;
            if (start == null) return;

            if (start.At is { } at) { startAt = at; return; }

            if (start.Part != null)
            {
                Transform part = contents.FindPart(start.Part);
                if (part != null)
                {
                    startPart = part;
                    // The start point is taken at the mesh's bounds centre, or at the part's
                    // origin when it has no mesh.
                    Mesh mesh = part.GetComponent<MeshFilter>()?.sharedMesh;
                    startAt = contents.Root.InverseTransformPoint(
                        part.TransformPoint(mesh != null ? mesh.bounds.center : Vector3.zero));
                    return;
                }
            }

            if (start.Anchor != null)
            {
                ModelAsset model = ModelAsset.Get(layout.Model);
                if (model != null && model.TryAnchor(start.Anchor, out Vector3 point, out _)) startAt = point;
            }
        }

        private void ShowStream(InputRule rule, Transform parent, Vector3 top, Vector3 bottom)
        {
            Vector3 span = bottom - top;
            float length = span.magnitude;
            // A near-zero length would give a zero direction to rotate toward, so the stream is
            // hidden instead.
            if (length < 0.0001f) { HideStream(); return; }

            if (stream == null)
            {
                Material material = rule.Liquid
                    ? VisualKit.Glass(rule.Stream, 0.85f, 0.85f)
                    : VisualKit.Solid(rule.Stream, 0.1f);
                stream = VisualKit.Part(parent, PrimitiveType.Cylinder, material,
                    Vector3.zero, Vector3.one, Vector3.zero);
                // The stream is created once per pour and then only moved and scaled on each frame
                // after that.
                stream.name = "OpioidMod_PourStream";
                stream.GetComponent<MeshRenderer>().shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
                VisualKit.SetLayer(stream, parent.gameObject.layer);
            }

            // The radius wobbles by ±12% at 37 radians a second so the stream looks like it's
            // flowing.
            float radius = (rule.Liquid ? 0.006f : 0.008f) * (1f + 0.12f * Mathf.Sin(Time.time * 37f));
            Transform t = stream.transform;
            t.localPosition = (top + bottom) * 0.5f;
            t.localRotation = Quaternion.FromToRotation(Vector3.up, span / length);
            // Unity's cylinder is 2 units tall, so a y scale of length/2 makes it exactly as long
            // as the span.
            t.localScale = new Vector3(radius * 2f, length * 0.5f, radius * 2f);
        }

        private void HideStream()
        {
            if (stream != null) { Object.Destroy(stream); stream = null; }
        }

        // - The motions -----------------------------------------------------------------

        /// <summary>
        /// One input's action, worked out from the rule rather than written for it.
        ///
        /// A motion is a sequence of timed legs that move the staged copies of the item, plus
        /// sounds cued at points along the same clock. A pour carries the item to the port, tips
        /// it with a stream showing and carries it back; a drop carries the copies over the
        /// intake and lets them go; a feed moves them to the intake's rest point.
        /// </summary>
        private sealed class Motion
        {
            private readonly List<(float Time, System.Action<float> Apply)> legs = [];
            private readonly List<(float At, System.Action Play)> cues = [];
            private int leg;
            private float legTime;
            private float elapsed;
            private float total;

            /// <returns>True once every leg has run.</returns>
            public bool Tick(float dt)
            {
                elapsed += dt;
                bool done = TickLegs(dt);

                // Once the legs are done, every cue still waiting fires, so no sound is skipped by
                // a large dt.
                for (int i = 0; i < cues.Count; i++)
                    if (cues[i].At <= elapsed || done)
                    {
                        System.Action play = cues[i].Play;
                        // i is stepped back after the removal so the next entry is still visited.
                        cues.RemoveAt(i--);
                        play();
                    }

                return done;
            }

            private bool TickLegs(float dt)
            {
                if (leg >= legs.Count) return true;

                legTime += dt;
                (float length, System.Action<float> apply) = legs[leg];
                // A zero length gives an infinite ratio that clamps to 1, so that leg finishes in
                // a single tick.
                float t = Mathf.Clamp01(legTime / length);
                apply(t);
                if (t >= 1f)
                {
                    leg++;
                    legTime = 0f;
                }
                return leg >= legs.Count;
            }

            private void Leg(float seconds, System.Action<float> apply)
            {
                legs.Add((seconds, apply));
                total += seconds;
            }

            /// <summary>A sound scheduled into the motion, driven from the same clock the legs are.</summary>
            private void Cue(HandsOn session, float at, System.Action<LoadingSounds> play) =>
                cues.Add((at, () => { if (session.sounds != null) play(session.sounds); }));

            /// <summary>The carry time grows with the distance, within limits.</summary>
            private static float Carry(Vector3 a, Vector3 b) =>
                Mathf.Clamp(0.30f + Vector3.Distance(a, b) * 0.9f, 0.45f, 1.0f);

            public static Motion For(InputRule rule, string itemId, Contents.Staged shown, HandsOn session) =>
                rule.Mode switch
                {
                    LoadMode.Pour => Pour(rule, shown, session),
                    LoadMode.Drop => Drop(rule, itemId, shown, session),
                    _ => Feed(rule, shown, session)
                };

            /// <summary>
            /// Storage position, up to the port, tip over it with the stream on, back.
            /// </summary>
            private static Motion Pour(InputRule rule, Contents.Staged shown, HandsOn session)
            {
                Motion motion = new();

                // Only the first copy is poured.
                Transform prop = shown.Copies[0];
                float height = shown.Height;
                void Place(Vector3 mouth, Quaternion rotation)
                {
                    if (prop == null) return;
                    // The prop is placed so its mouth, one height above its pivot along the
                    // rotated up axis, lands at the given point.
                    prop.localPosition = mouth - rotation * new Vector3(0f, height, 0f);
                    prop.localRotation = rotation;
                }

                Vector3 at = rule.Spot.Copy(0).At;
                (Vector3 From, Quaternion Rotation)[] keys = Moves.PourKeys(rule, at, rule.Spot.Copy(0).Yaw, height);
                Vector3 target = rule.Intake.Point;
                void Move(int from, int to, float t) { float e = Moves.Smooth(t); Place(Vector3.Lerp(keys[from].From, keys[to].From, e), Quaternion.Slerp(keys[from].Rotation, keys[to].Rotation, e)); }
                float reach = Carry(keys[1].From, keys[2].From);

                motion.Cue(session, 0f, s => s.Lift(rule, at));
                motion.Leg(0.35f, t => Move(0, 1, t));
                motion.Leg(reach, t => Move(1, 2, t));
                // A cue set at motion.total fires as the leg about to be added begins.
                motion.Cue(session, motion.total, s => s.Tip(rule, keys[2].From));
                motion.Leg(0.5f, t => Move(2, 3, t));
                motion.Cue(session, motion.total, s => s.PourStart(rule, target));
                motion.Leg(1.5f, PourFor);
                // The stop cue fires 0.15 s before the pour ends, matching the stream draining
                // away.
                motion.Cue(session, motion.total - 0.15f, s => s.PourStop());
                motion.Leg(0.4f, t => Move(3, 2, t));
                motion.Leg(reach, t => Move(2, 1, t));
                motion.Leg(0.35f, t => Move(1, 0, t));
                motion.Cue(session, motion.total, s => s.SetDown(rule, at));

                return motion;

                void PourFor(float t)
                {
                    Place(keys[3].From, keys[3].Rotation);

                    // The stream reaches down over the first 15% and drains away over the last
                    // 15%, so it doesn't start or stop dead.
                    Vector3 mouth = Vector3.Lerp(keys[3].From, target, Mathf.Clamp01((t - 0.85f) / 0.15f));
                    Vector3 bottom = Vector3.Lerp(keys[3].From, target, Mathf.Clamp01(t / 0.15f));
                    // On the last frame the stream is hidden instead of being drawn as a
                    // zero-length stream.
                    if (t >= 1f) { session.HideStream(); return; }
                    if (prop != null) session.ShowStream(rule, prop.parent, mouth, bottom);
                }
            }

            /// <summary>
            /// Position on the bench, carried to the drop spot, released, settled.
            ///
            /// All copies move together, keeping their offsets from the first copy's spot.
            /// </summary>
            private static Motion Drop(InputRule rule, string itemId, Contents.Staged shown, HandsOn session)
            {
                Motion motion = new();

                Vector3 at0 = rule.Spot.Copy(0).At;
                Vector3[] offsets = new Vector3[shown.Copies.Count];
                for (int i = 0; i < offsets.Length; i++) offsets[i] = rule.Spot.Copy(i).At - at0;

                Vector3[] keys = Moves.DropKeys(rule, at0);
                float[] times = [0.35f, Carry(keys[1], keys[2]), 0.40f, 0.45f];

                // The pick-up sound plays as the hand starts, and the tip-in shortly after the
                // copies are let go over the intake.
                motion.Cue(session, 0f, s => s.PickUp(itemId, at0));
                // For example, with a 0.6 s carry, the tip-in plays at 0.35+0.6+0.40+0.2 = 1.55 s.
                motion.Cue(session, times[0] + times[1] + times[2] + 0.2f, s => s.TipIn(rule, itemId, rule.Intake.Point));

                for (int i = 0; i < 4; i++)
                {
                    // The loop index is copied so each lambda keeps its own leg number instead of
                    // sharing the loop variable.
                    int legIndex = i;
                    motion.Leg(times[i], t =>
                    {
                        float e = Moves.Smooth(t);
                        Vector3 c = Vector3.Lerp(keys[legIndex], keys[legIndex + 1], e);

                        // At the end of the last leg the copies vanish unless the rule keeps them.
                        (float gather, float scale) state = Moves.DropState(rule, c, legIndex, e);
                        bool vanished = legIndex == 3 && t >= 1f && !rule.Keep;
                        Pose(shown, offsets, c, state.gather, vanished ? 0f : state.scale);
                    });
                }
                return motion;
            }

            /// <summary>
            /// From the bench to the intake's rest point, shrinking on the way.
            /// </summary>
            private static Motion Feed(InputRule rule, Contents.Staged shown, HandsOn session)
            {
                Motion motion = new();
                motion.Cue(session, 0f, s => s.Feed(rule.Intake.Point));

                Vector3 at0 = rule.Spot.Copy(0).At;
                Vector3[] offsets = new Vector3[shown.Copies.Count];
                for (int i = 0; i < offsets.Length; i++) offsets[i] = rule.Spot.Copy(i).At - at0;

                Vector3 rest = rule.Intake.RestPoint;
                motion.Leg(1.1f, t =>
                {
                    float e = Moves.Smooth(t);
                    // A scale of zero at the end hides the copies.
                    Pose(shown, offsets, Vector3.Lerp(at0, rest, e), gather: 1f, scale: t >= 1f ? 0f : 1f - e);
                });
                return motion;
            }

            /// <summary>Places every pooled copy: the anchor at a point, the rest around it, all scaled together.</summary>
            private static void Pose(Contents.Staged shown, Vector3[] offsets, Vector3 at, float gather, float scale)
            {
                for (int i = 0; i < shown.Copies.Count; i++)
                {
                    Transform part = shown.Copies[i];
                    if (part == null) continue;

                    // A copy scaled to nothing is switched off instead.
                    bool on = scale > 0.001f;
                    if (part.gameObject.activeSelf != on) part.gameObject.SetActive(on);
                    part.localPosition = at + offsets[i] * gather;
                    // The scale is floored at 0.001 so the transform never gets a zero scale, even
                    // for copies switched off.
                    part.localScale = Vector3.one * Mathf.Max(scale, 0.001f);
                }
            }
        }

        private enum Phase { Load, Move, Action, Start, Over }
    }
}
