/*
 * Puts botanists and handlers to work on their assigned chemistry stations, around each employee's
 * own update. Before advances a pending StartJob (walk to the access point, pose, wait, start the
 * cook) or holds an employee whose item carry is running, and otherwise marks them in probing so
 * the game's update runs. A no-work reason the game submits during that update sets saidIdle
 * through OnNoWork, and After then passes an idle, non-busy employee to Work. Work empties outputs
 * first, then starts recipes, then, for a botanist, stocks from the supplies stash, and submits
 * collected complaints only when nothing began.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.StationFramework;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace OpioidMod.Machines
{
    // Has your own people empty, start and stock your machines.
    internal static partial class OperatorWork
    {
        /// <summary>
        /// Base time spent at the station before the cook starts, divided by the employee's work
        /// speed in BeginWork: speed 2 gives 3 seconds, and speed 0.1 is clamped to 0.25, giving 24
        /// seconds.
        /// </summary>
        private const float WorkSeconds = 6f;
        /// <summary>
        /// Seconds after the job is created that the employee may spend walking before Tick gives
        /// the job up.
        /// </summary>
        private const float WalkTimeout = 90f;
        /// <summary>
        /// Horizontal distance, measured by Flat, within which the employee counts as having
        /// reached the access point.
        /// </summary>
        private const float Near = 1.2f;
        /// <summary>
        /// Animator bool that BeginWork sets true and End sets false.
        /// </summary>
        private const string UsePose = "UseChemistryStation";

        private const string NothingToDo = "There's nothing for me to do right now.";
        /// <summary>
        /// OnNoWork compares against this with ==, so it must match the game's reason text exactly.
        /// </summary>
        private const string HandlerUnassigned = "I haven't been assigned to any stations or routes.";

        /// <summary>
        /// One employee's pending trip to start one recipe on one station. Before calls Tick on
        /// every update while Tick returns true, then calls End once to undo the pose and the
        /// station's user claim.
        /// </summary>
        private sealed class StartJob
        {
            private readonly ChemistryStation station;
            private readonly MachineType type;
            private readonly string recipeId;
            private readonly Operator op;
            private readonly float giveUpAt;

            /// <summary>
            /// Stays false while walking and becomes true in BeginWork. Once it is true, Tick only
            /// waits for startAt.
            /// </summary>
            private bool working;
            /// <summary>
            /// posed and using_ record which of BeginWork's two side effects succeeded, so End
            /// reverts only those.
            /// </summary>
            private bool posed;
            private bool using_;
            private float startAt;
            private float lastOrder;
            private Vector3 lastTarget;

            public StartJob(ChemistryStation station, MachineType type, StationRecipe recipe, Operator op)
            {
                this.station = station;
                this.type = type;
                this.op = op;
                // Only the id is kept, so Tick can tell when the station's selected recipe has
                // been changed since the job was queued.
                recipeId = recipe.RecipeID;
                giveUpAt = Time.time + WalkTimeout;
                // Starting far in the past makes the 10-second re-order condition true on the
                // first Tick, even if the employee is already moving.
                lastOrder = -100f;
            }

            // False once there is nothing more to do, true while still going.
            public bool Tick(Employee employee)
            {
                // Every condition is checked again on each update. Returning false makes Before
                // call End and drop the job, and a later probed update may pick the work up again.
                if (station == null || employee.Fired || !employee.CanWork()) return false;
                // A cook already running means the machine was started some other way, so the trip
                // is pointless.
                if (station.CurrentCookOperation != null) return false;

                var recipe = station.stationConfiguration?.Recipe?.SelectedRecipe;
                if (recipe == null || recipe.RecipeID != recipeId) return false;      // different recipe now
                if (!station.HasIngredientsForRecipe(recipe)) return false;           // out of stock
                if (station.PlayerUserObject != null) return false;                   // you're using it

                // Walks to the machine's access point rather than its centre.
                var ground = employee.transform.position;
                // Recomputed on each update because the chosen point depends on where the employee
                // currently stands.
                var at = Operators.AccessPoint(station, ground);

                if (!working)
                {
                    // Arrival needs both closeness and standing still, so work does not begin
                    // mid-stride.
                    if (Flat(ground, at) <= Near && !employee.Movement.IsMoving)
                    {
                        BeginWork(employee);
                        return true;
                    }

                    if (Time.time > giveUpAt)
                    {
                        Log.Msg($"{op}: {employee.FullName} couldn't reach the {type.Name}; trying again later.");
                        return false;
                    }

                    if (employee.IsWaitingOutside) employee.SetIdle(false);

                    // A destination is re-issued only if the employee has stopped, the access
                    // point has shifted more than 0.3 horizontally, or 10 seconds have passed
                    // since the last order. This keeps a path from being requested on every
                    // update.
                    if (!employee.Movement.IsMoving || Flat(lastTarget, at) > 0.3f ||
                        Time.time - lastOrder > 10f)
                    {
                        employee.SetDestination(at, true);
                        lastTarget = at;
                        lastOrder = Time.time;
                    }
                    return true;
                }

                // The employee stays held at the machine until the delay set in BeginWork has
                // passed.
                if (Time.time < startAt) return true;
                // The job ends here whether or not the start succeeds.
                if (!Machines.StartByEmployee(station, type, recipe, $"{Operators.Job(op)} {employee.FullName}"))
                    Log.Msg($"{op}: {employee.FullName} couldn't start the {type.Name} after all.");
                return false;
            }

            /// <summary>
            /// Marks arrival and sets startAt. The pose and the user claim are each tried on their
            /// own, and a failure is swallowed, leaving that flag false.
            /// </summary>
            private void BeginWork(Employee employee)
            {
                working = true;
                // Nobody working a machine stands with their back to it.
                employee.Movement.FacePoint(station.transform.position, 0.5f);

                try
                {
                    employee.SetAnimationBool_Networked(null, UsePose, true);
                    posed = true;
                }
                catch { }

                try
                {
                    station.SetNPCUser(employee.NetworkObject);
                    using_ = true;
                }
                catch { }

                // Example: with CurrentWorkSpeed 1.5 and Time.time 200, startAt is 200 + 6 / 1.5 =
                // 204.
                startAt = Time.time + (WorkSeconds / Mathf.Max(0.25f, employee.CurrentWorkSpeed));
            }

            /// <summary>
            /// Called by Before after Tick returns false or throws. The station's NPC user is
            /// cleared only while it is still this employee, compared by native pointer, so a user
            /// set by someone else is left alone.
            /// </summary>
            public void End(Employee employee)
            {
                try
                {
                    if (posed) employee.SetAnimationBool_Networked(null, UsePose, false);
                    if (using_ && station != null && station.NPCUserObject != null &&
                        station.NPCUserObject.Pointer == employee.NetworkObject.Pointer)
                        station.SetNPCUser(null);
                }
                catch { }
            }

            /// <summary>
            /// Distance with height ignored. Vector3 is a struct passed by value, so zeroing y here
            /// does not change the caller's vectors.
            /// </summary>
            private static float Flat(Vector3 a, Vector3 b)
            {
                a.y = b.y = 0f;
                return Vector3.Distance(a, b);
            }
        }

        /// <summary>
        /// Pending start jobs keyed by the employee's native pointer: at most one per employee,
        /// removed once Tick returns false.
        /// </summary>
        private static readonly Dictionary<IntPtr, StartJob> jobs = new();

        // When each employee started a carry, so a route that didn't take them anywhere doesn't lock them out.
        private static readonly Dictionary<IntPtr, float> carrying = new();

        // Set round the NoWork calls this code makes itself, so they're not mistaken for the game's own.
        private static bool submitting;

        // False when something has already been done about this employee, and their own update is skipped.
        public static bool Before(Employee employee)
        {
            // Off the server the game's update always runs, and probing is never set. After
            // therefore does nothing there.
            if (!Operators.IsServer()) return true;

            var pointer = employee.Pointer;

            if (jobs.TryGetValue(pointer, out var job))
            {
                bool still;
                // An exception inside Tick ends the job the same way a normal finish does.
                try { still = job.Tick(employee); }
                catch (Exception e)
                {
                    Operators.Once("job-tick", $"A machine job hit an error and stopped: {e.Message}", true);
                    still = false;
                }

                // While the job continues, the game's own update is skipped for this employee.
                if (still)
                {
                    employee.MarkIsWorking();
                    return false;
                }
                job.End(employee);
                jobs.Remove(pointer);
            }

            // Carrying something to a machine: while the carry is running, and for a few seconds after.
            if (carrying.TryGetValue(pointer, out var since))
            {
                var move = employee.MoveItemBehaviour;
                // Example: Carry at t=100 with a behaviour that never turns on holds the employee
                // until t=104, and then the entry is dropped. A behaviour still enabled or active
                // at t=110 keeps holding them.
                if ((move != null && (move.Enabled || move.Active)) || Time.time - since < 4f)
                {
                    employee.MarkIsWorking();
                    return false;
                }
                carrying.Remove(pointer);
            }

            // Reached only when nothing held the employee. This update is the probed one, and
            // saidIdle is reset so that only reasons submitted during it count.
            probing = pointer;
            saidIdle = false;
            return true;
        }


        /// <summary>
        /// A single slot: it relies on After following Before for the same employee before another
        /// employee's update is probed. After clears it.
        /// </summary>
        private static IntPtr probing;
        private static bool saidIdle;

        /// <summary>
        /// True if the move behaviour, any of a botanist's work behaviours, or a packager's
        /// packaging or brick press behaviour is enabled or active. After uses it to leave alone an
        /// employee the game put to work despite giving a reason.
        /// </summary>
        private static bool Busy(Employee employee)
        {
            if (Running(employee.MoveItemBehaviour)) return true;

            var behaviours = employee.TryCast<Botanist>()?._workBehaviours;
            for (int i = 0; behaviours != null && i < behaviours.Count; i++)
                if (Running(behaviours[i])) return true;

            var packager = employee.TryCast<Packager>();
            return packager != null &&
                (Running(packager.PackagingBehaviour) || Running(packager.BrickPressBehaviour));
        }

        private static bool Running(Il2CppScheduleOne.NPCs.Behaviour.Behaviour behaviour) =>
            behaviour != null && (behaviour.Enabled || behaviour.Active);

        /// <summary>
        /// Each phase returns on its first action, so at most one new task is begun per call.
        /// Complaints gathered along the way are submitted only when every phase came up empty.
        /// </summary>
        private static void Work(Employee employee, Operator op)
        {
            var machines = Operators.Assigned(Operators.SelectedOf(employee), op);
            // No assigned machines means nothing is done and nothing is complained about.
            if (machines.Count == 0) return;

            var waiting = new List<(string reason, string fix)>();
            var ready = new List<(ChemistryStation station, MachineType type)>();

            foreach (var (station, type) in machines)
            {
                if (station == null) continue;
                // An unreachable station gets a complaint and is left out of all three phases.
                if (!CanReach(employee, station))
                {
                    waiting.Add(($"I can't get to the {type.Name}.",
                        $"Make sure there's a clear path to the {type.Name}."));
                    continue;
                }
                ready.Add((station, type));
            }

            // First anything that needs putting away, at any assigned machine.
            foreach (var (station, type) in ready)
                if (Empty(employee, station, type, op)) return;

            // Then anything that can be started.
            foreach (var (station, type) in ready)
                if (Start(employee, station, type, op, waiting)) return;

            // The stash serves anything the routes above didn't; only a botanist has one.
            if (op == Operator.Botanist)
            {
                // Cast, not TryCast: op is Botanist only when the Botanist patch calls After.
                var botanist = employee.Cast<Botanist>();
                foreach (var (station, type) in ready)
                    if (Stock(botanist, station, type, waiting)) return;
            }

            // Dropping the same complaint twice in a row (two machines with the same shortage, say) would
            // just shout it.
            var asked = new HashSet<string>();
            // Deduplication is by reason alone. If two stations give the same reason with
            // different fixes, only the first fix is shown.
            foreach (var (reason, fix) in waiting)
                if (asked.Add(reason))
                    Submit(employee, reason, fix);
        }

        // Whether there is a walkable way to where this machine is kept.
        private static bool CanReach(Employee employee, ChemistryStation station)
        {
            // A station that isn't a transit entity, or a check that throws, counts as reachable.
            try
            {
                var at = station.TryCast<ITransitEntity>();
                return at == null || employee.Movement.CanGetTo(at, 1f);
            }
            catch { return true; }
        }

        // A route out of whatever sits in a machine's output, to its configured destination.
        private static bool Empty(Employee employee, ChemistryStation station, MachineType type, Operator op)
        {
            // Returns true only when a carry was begun. A missing destination route, or a route
            // the move behaviour rejects for this item, is passed over without a complaint.
            var slot = station.OutputSlot;
            var item = slot?.ItemInstance;
            if (item == null || slot.Quantity <= 0) return false;

            var route = station.stationConfiguration?.DestinationRoute;
            var move = employee.MoveItemBehaviour;
            if (route == null || move == null || !move.IsTransitRouteValid(route, item.ID))
                return false;

            // -1 is the amount for the whole output, whereas Stock passes the exact shortfall.
            Carry(employee, route, item, -1,
                $"{op}: {employee.FullName} takes {slot.Quantity} {item.Name} from the {type.Name} to its destination.");
            return true;
        }

        /// <summary>
        /// Checks run in order: no running cook, a selected recipe, a recipe the machine allows,
        /// ingredients present, no blocker, no current user. Each failure returns false so the next
        /// station is tried. Success queues a StartJob and returns true.
        /// </summary>
        private static bool Start(Employee employee, ChemistryStation station, MachineType type, Operator op,
            List<(string reason, string fix)> issues)
        {
            if (station.CurrentCookOperation != null) return false;

            var recipe = station.stationConfiguration?.Recipe?.SelectedRecipe;
            if (recipe == null)
            {
                issues.Add(($"The {type.Name} has no recipe picked.", $"Pick its recipe on the {type.Name} with your management clipboard."));
                return false;
            }

            if (!Machines.Allowed(station, recipe))
            {
                issues.Add(($"The {type.Name} can't make {recipe.RecipeTitle}.",
                    "Pick one of its own recipes with your management clipboard."));
                return false;
            }

            // Only a handler complains here. A botanist's shortfall is left to Stock, which
            // reports what the stash lacks.
            if (!station.HasIngredientsForRecipe(recipe))
            {
                if (op == Operator.Handler)
                    issues.Add(($"The {type.Name} isn't loaded.",
                        $"Load it, or give me a route that brings it what {recipe.RecipeTitle} needs."));
                return false;
            }

            ProductInputs.Prepare();

            var blocked = Machines.Blocker(station, type, recipe);
            if (blocked != null)
            {
                // Chooses the fix text: with items waiting in the output, setting a destination
                // lets Empty clear it on a later update.
                var full = station.OutputSlot != null && station.OutputSlot.Quantity > 0;
                issues.Add(($"The {type.Name}: {blocked}",
                    full
                        ? $"Set a destination on the {type.Name} with your management clipboard so I can empty it."
                        : $"Sort it out at the machine."));
                return false;
            }

            // A station in use by a player or another NPC is skipped silently.
            if (station.PlayerUserObject != null || station.NPCUserObject != null)
                return false;

            // Replaces any earlier job for this employee. Before runs it from the next update
            // onward.
            jobs[employee.Pointer] = new StartJob(station, type, recipe, op);
            employee.SetIdle(false);
            Log.Msg($"{op}: {employee.FullName} goes to start {recipe.RecipeTitle} on the {type.Name}.");
            return true;
        }

        // The botanist carries what the recipe is still missing from their supplies stash to the machine.
        // Returns whether a carry was started.
        private static bool Stock(Botanist botanist, ChemistryStation station, MachineType type,
            List<(string reason, string fix)> issues)
        {
            if (station.CurrentCookOperation != null) return false;

            var recipe = station.stationConfiguration?.Recipe?.SelectedRecipe;
            if (recipe == null || !Machines.Allowed(station, recipe)) return false;

            // Has somewhere to put what it produces.
            if (station.OutputSlot?.Quantity > 0 && !station.DoesOutputHaveSpace(recipe)) return false;

            var supplies = botanist.GetSuppliesAsTransitEntity();
            if (supplies == null)
            {
                issues.Add(($"I don't have a supplies stash.",
                    $"Use your management clipboard to give me one, with what the {type.Name} needs in it."));
                return false;
            }
            if (!botanist.IsEntityAccessible(supplies))
            {
                issues.Add(($"I can't get to my supplies stash.", "Make sure there's a clear path to it."));
                return false;
            }

            var machine = station.TryCast<ITransitEntity>();
            var move = botanist.MoveItemBehaviour;
            if (machine == null || move == null) return false;

            var missing = new List<string>();
            foreach (var ingredient in recipe.Ingredients)
            {
                // Example: the recipe needs 3, the slots hold 1 in total, so 2 are carried.
                // Holding 3 or more skips the ingredient.
                var have = Count(station.IngredientSlots, ingredient);
                if (have >= ingredient.Quantity) continue;

                // Passing what is already loaded makes Find accept only stash items of that
                // quality.
                var item = Find(supplies.OutputSlots, ingredient, Loaded(station.IngredientSlots, ingredient));
                if (item == null)
                {
                    missing.Add(Name(ingredient));
                    continue;
                }

                var route = new TransitRoute(supplies, machine);
                // A route the behaviour rejects gives a complaint, and the next ingredient is
                // tried.
                if (!move.IsTransitRouteValid(route, item.ID))
                {
                    issues.Add(($"The {type.Name} has no room for {item.Name}.",
                        $"Take something out of the {type.Name}."));
                    continue;
                }

                Carry(botanist, route, item, ingredient.Quantity - have,
                    $"Botanist: {botanist.FullName} brings {ingredient.Quantity - have} {item.Name} from their supplies to the {type.Name}.");
                return true;
            }

            // Reached only when no carry began. For example, two missing ingredients read "needs A
            // and B".
            if (missing.Count > 0)
                issues.Add(($"The {type.Name} needs {string.Join(" and ", missing)}.",
                    $"Put it in my supplies stash."));
            return false;
        }

        // The game's own MoveItemBehaviour, given a route and switched on.
        private static void Carry(Employee employee, TransitRoute route, Il2CppScheduleOne.ItemFramework.ItemInstance item,
            int amount, string line)
        {
            var move = employee.MoveItemBehaviour;
            employee.SetIdle(false);
            move.Initialize(route, item, amount, false);
            move.Enable_Networked();

            carrying[employee.Pointer] = Time.time;
            Log.Msg(line);
        }

        // Il2CppInterop drops trailing defaulted arguments, so there is no two-argument call to make.
        private static void Submit(Employee employee, string reason, string fix)
        {
            // While submitting is true, OnNoWork ignores the call. The finally block resets it
            // even if submission throws.
            try
            {
                submitting = true;
                employee.SubmitNoWorkReason(reason, fix, 1);
            }
            finally
            {
                submitting = false;
            }
        }

        // Whether any of the ingredient's items has this id.
        private static bool Matches(StationRecipe.IngredientQuantity ingredient, string id)
        {
            if (id == null) return false;
            for (int i = 0; i < ingredient.Items.Count; i++)
            {
                var definition = ingredient.Items[i];
                if (definition != null && string.Equals(definition.ID, id, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sums the quantity over every slot whose item matches, whatever its quality. Null slots
        /// are skipped.
        /// </summary>
        private static int Count(Il2CppReferenceArray<ItemSlot> slots, StationRecipe.IngredientQuantity ingredient)
        {
            var total = 0;
            for (int i = 0; i < slots.Length; i++)
            {
                var item = slots[i]?.ItemInstance;
                if (item != null && Matches(ingredient, item.ID))
                    total += slots[i].Quantity;
            }
            return total;
        }

        // What the machine already holds of this ingredient, so Find can match its quality.
        private static ItemInstance Loaded(Il2CppReferenceArray<ItemSlot> slots, StationRecipe.IngredientQuantity ingredient)
        {
            for (int i = 0; i < slots.Length; i++)
            {
                var held = slots[i]?.ItemInstance;
                if (held != null && slots[i].Quantity > 0 && Matches(ingredient, held.ID))
                    return held;
            }
            return null;
        }

        // This ingredient in the stash - of the same quality as what the machine already holds, if it holds any.
        private static Il2CppScheduleOne.ItemFramework.ItemInstance Find(Il2CppSystem.Collections.Generic.List<ItemSlot> slots,
            StationRecipe.IngredientQuantity ingredient, Il2CppScheduleOne.ItemFramework.ItemInstance like)
        {
            Il2CppScheduleOne.ItemFramework.ItemInstance other = null;
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                var slot = slots[i];
                var item = slot?.ItemInstance;
                if (item == null || slot.Quantity <= 0 || !Matches(ingredient, item.ID)) continue;
                if (like == null || Same(item, like)) return item;
                other ??= item;
            }
            return like != null ? null : other;
        }

        /// <summary>
        /// Equal ids are required. Quality is compared only when both items are quality items, so a
        /// plain item matches on its id alone.
        /// </summary>
        private static bool Same(Il2CppScheduleOne.ItemFramework.ItemInstance a, Il2CppScheduleOne.ItemFramework.ItemInstance b)
        {
            if (!string.Equals(a.ID, b.ID, StringComparison.OrdinalIgnoreCase)) return false;

            var quality = a.TryCast<Il2CppScheduleOne.ItemFramework.QualityItemInstance>();
            var other = b.TryCast<Il2CppScheduleOne.ItemFramework.QualityItemInstance>();
            return quality == null || other == null || quality.Quality == other.Quality;
        }

        /// <summary>
        /// Names the ingredient by its first acceptable item, with fallback text when it has no
        /// items.
        /// </summary>
        private static string Name(StationRecipe.IngredientQuantity ingredient)
        {
            var first = ingredient.Items.Count > 0 ? ingredient.Items[0] : null;
            return first != null ? first.Name : "its ingredients";
        }

        // After the employee's own update: when it found nothing for them to do, their machines get a turn.
        public static void After(Employee employee, Operator op)
        {
            // Harmony runs this even when Before skipped the game's update; only the update Before
            // let through for this very employee counts.
            var pointer = employee.Pointer;
            if (pointer != probing) return;
            // The flags are copied and then cleared, so a repeated After for this employee, or the
            // next employee's update, starts fresh.
            var idle = saidIdle;
            probing = IntPtr.Zero;
            saidIdle = false;

            // The game gave no reason not to work, or started something after all.
            if (!idle || Busy(employee)) return;

            try
            {
                // A failure in Work is caught here and does not escape into the game's update.
                Work(employee, op);
            }
            catch (Exception e)
            {
                Operators.Once("work", $"Couldn't put an employee to work on the machines: {e.Message}", true);
            }
        }

        // Every no-work reason on its way in: one the game gives during the update Before let through
        // marks the employee as idle.
        public static void OnNoWork(Employee employee, ref string reason, ref string fix)
        {
            // The reasons Work submits itself are passed on untouched.
            if (submitting) return;

            // Any reason the game gives during the probed update counts as idle, including the one
            // rewritten below.
            if (employee.Pointer == probing) saidIdle = true;

            // The game never sees a handler's machines, so a handler who runs only machines would be
            // told they have nothing assigned.
            if (reason == HandlerUnassigned &&
                Operators.Assigned(Operators.SelectedOf(employee), Operator.Handler).Count > 0)
            {
                reason = NothingToDo;
                fix = "Load the machines I run, or give me more stations or routes with your management clipboard.";
            }
        }
    }
}
