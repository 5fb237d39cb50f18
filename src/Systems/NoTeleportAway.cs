using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.AI;

namespace OpioidMod.Systems
{
    // Customers within range of a player walk rather than teleport away.
    // A switch of walking map that would warp them onto the new map is held
    // off until that map reaches where they stand, entering a building short
    // of its door is refused, and any other warp of a customer away from you
    // is refused and kept for later. Everyone else keeps the game's warps.
    internal static partial class NoTeleportAway
    {
        // How often everyone is sampled.
        private const float SampleEvery = 0.25f;

        // A move between two samples longer than this is a jump.
        private const float JumpMetres = 6f;

        // This close to a building's entry point, entering it is left alone.
        private const float DoorReach = 2f;

        // How close the walking map has to be under someone's feet.
        private const float OnMapHorizontal = 0.3f;
        private const float OnMapVertical = 0.6f;

        // A repeated message is logged again after this long.
        private const float LogAgainSeconds = 60f;

        // A warp this short is left to the game.
        private const float SmallSnap = 4f;

        // How long a refused warp is kept.
        private const float DeferredForSeconds = 600f;

        private static Dictionary<nint, Kept> kept = new Dictionary<nint, Kept>();
        private static Dictionary<nint, Sample> samples = new Dictionary<nint, Sample>();
        private static Dictionary<nint, NPCScheduleManager> schedules = new Dictionary<nint, NPCScheduleManager>();
        private static Dictionary<nint, bool> customers = new Dictionary<nint, bool>();
        private static Dictionary<string, float> logged = new Dictionary<string, float>();
        private static Dictionary<int, int> agentIds = new Dictionary<int, int>();
        private static HashSet<string> warned = new HashSet<string>();
        private static bool switching;
        private static bool warping;
        private static bool loaded;
        private static float nextSample;

        public static bool On { get { return Cfg.NoTeleportAway.Value; } }
        private static float Range { get { return Cfg.Number("NoTeleportAwayRange", 40f, 5f, 500f); } }

        // A game load starts over: no pointers from a destroyed world are kept.
        public static void Reset()
        {
            kept.Clear();
            deferred.Clear();
            samples.Clear();
            schedules.Clear();
            customers.Clear();
            logged.Clear();
            agentIds.Clear();
            loaded = false;
            nextSample = 0f;
        }

        private static void Warn(string where, Exception e)
        {
            // Each place warns only the first time it fails, so an error repeated every sample
            // can't flood the log.
            if (warned.Add(where)) Log.Warning("No teleporting away: " + where + ": " + e.Message);
        }

        private static bool Once(string key, float now)
        {
            float last;
            // A key logged less than LogAgainSeconds ago is dropped; the first call for a key
            // always passes and stamps the time.
            if (logged.TryGetValue(key, out last) && now - last < LogAgainSeconds) return false;
            logged[key] = now;
            return true;
        }

        private static bool IsHost { get { return InstanceFinder.IsServer; } }

        // The walking map's agent id for an agent type, cached.
        private static int AgentId(NPCMovement.EAgentType type)
        {
            // Cached by the enum's int value, so each settings name is looked up once until Reset
            // clears the cache after a load.
            int key = (int)type;
            int id;
            if (agentIds.TryGetValue(key, out id)) return id;
            string settings;
            switch (type)
            {
                case NPCMovement.EAgentType.Big: settings = "Big Humanoid"; break;
                case NPCMovement.EAgentType.NoCosts: settings = "Ignore Costs"; break;
                default: settings = "Humanoid"; break;
            }
            id = NavMeshUtility.GetNavMeshAgentID(settings);
            agentIds[key] = id;
            return id;
        }

        // The mesh of this agent type lies directly under `feet`.
        private static bool OnMap(Vector3 feet, int agentTypeId)
        {
            var filter = new NavMeshQueryFilter();
            filter.agentTypeID = agentTypeId;
            filter.areaMask = NavMesh.AllAreas;
            NavMeshHit hit;
            // Nothing within 1 m counts as off the map; a hit further than OnMapHorizontal
            // sideways or OnMapVertical up or down counts as off it too.
            if (!NavMesh.SamplePosition(feet, out hit, 1f, filter)) return false;
            Vector3 gap = hit.position - feet;
            // The checks are split so that a slope or step under the feet, within 0.6 m up or
            // down, still counts when the sideways gap is no more than 0.3 m.
            return new Vector2(gap.x, gap.z).magnitude <= OnMapHorizontal && Mathf.Abs(gap.y) <= OnMapVertical;
        }

        // NPCMovement.SetAgentType: a switch to a walking map that doesn't
        // reach where they're standing would teleport them onto it, so it is
        // refused and remembered; SwitchBack makes it later.
        public static bool AllowAgentSwitch(NPCMovement movement, NPCMovement.EAgentType type)
        {
            // SwitchBack sets switching while it makes a kept switch, so the switch it asks for
            // must pass through here and not be refused again.
            if (switching || !On) return true;
            try
            {
                if (movement == null || !IsHost) return true;
                NavMeshAgent agent = movement._agent;
                // An agent that is disabled or already off the mesh has nothing to teleport from,
                // so the game's switch goes ahead.
                if (agent == null || !agent.enabled || !agent.isOnNavMesh) return true;
                int target = AgentId(type);
                if (agent.agentTypeID == target) return true;
                if (OnMap(movement.FootPosition, target))
                {
                    // The wanted map already reaches them, so any older kept switch for them is
                    // stale and is dropped.
                    kept.Remove(movement.Pointer);
                    return true;
                }
                float now = Time.unscaledTime;
                Kept already;
                // A second refused switch overwrites only the type; Since keeps the time of the
                // first, so the later log shows the whole wait.
                if (kept.TryGetValue(movement.Pointer, out already)) already.Type = type;
                else kept[movement.Pointer] = new Kept(movement, type, now);
                string who = movement._npc?.FullName ?? "someone";
                if (Once("keep " + movement.Pointer, now))
                {
                    Log.Msg("No teleporting away: " + who + " stays on the walking map they're on; the "
                        + type + " map doesn't reach where they're standing "
                        + "(" + ClosestPlayer(movement.FootPosition).ToString("0") + " m from you), so the "
                        + "game would have teleported them onto it. They switch once they've stopped on it.");
                }
                return false;
            }
            catch (Exception e) { Warn("walking map", e); return true; }
        }

        // Makes a refused switch once it no longer shows: they're indoors,
        // off the mesh, or stopped where the wanted map reaches them. Someone
        // coming to you for product is left as they are for now.
        private static void SwitchBack(float now)
        {
            if (kept.Count == 0) return;
            List<nint> done = null;
            foreach (KeyValuePair<nint, Kept> pair in kept)
            {
                Kept entry = pair.Value;
                NPCMovement movement = entry.Movement;
                bool finished = true;
                try
                {
                    NavMeshAgent agent = movement != null ? movement._agent : null;
                    NPC npc = movement != null ? movement._npc : null;
                    // An entry whose agent or NPC is gone, or that already has the wanted type,
                    // counts as finished and is removed.
                    if (agent != null && npc != null && agent.agentTypeID != AgentId(entry.Type))
                    {
                        // While they come to you for product the switch waits, because making it
                        // now could teleport them onto the new map.
                        if (npc.Behaviour?.RequestProductBehaviour?.Enabled == true) finished = false;
                        else if (npc.isInBuilding || !agent.enabled || !agent.isOnNavMesh
                            || (!movement.IsMoving && OnMap(movement.FootPosition, AgentId(entry.Type))))
                        {
                            switching = true;
                            // finally clears the flag even if SetAgentType throws, or every later
                            // switch would pass unchecked.
                            try { movement.SetAgentType(entry.Type); }
                            finally { switching = false; }
                            Log.Msg("No teleporting away: " + npc.FullName + " is back on the " + entry.Type
                                + " walking map (" + (now - entry.Since).ToString("0") + " s later"
                                + (npc.isInBuilding ? ", indoors" : "") + ").");
                        }
                        else finished = false;
                    }
                }
                catch (Exception e) { Warn("switching back", e); }
                // Keys are gathered and removed after the loop, since a dictionary can't be
                // changed while it is enumerated. A failed entry is also removed, so it can't fail
                // again on every tick.
                if (finished) (done ?? (done = new List<nint>())).Add(pair.Key);
            }
            if (done == null) return;
            foreach (nint key in done) kept.Remove(key);
        }

        // Entering a building from further than DoorReach off its entry
        // point, within range of you, is refused: they walk on to the door.
        public static bool AllowEnter(NPCEvent_StayInBuilding stay)
        {
            if (!On) return true;
            try
            {
                if (stay == null || !IsHost) return true;
                var npc = stay.npc;
                var entry = stay.GetEntryPoint();
                if (npc == null || entry == null) return true;
                Vector3 at = npc.transform.position;
                float gap = Vector3.Distance(at, entry.position);
                // Up close the game's own entry is only a short step, so it goes ahead.
                if (gap <= DoorReach) return true; // opening the door from up close
                float near = ClosestPlayer(at);
                // Beyond Range no one can see the pop-in, so the game's entry goes ahead.
                if (near > Range) return true;
                float now = Time.unscaledTime;
                if (Once("enter " + npc.Pointer, now))
                {
                    string building = stay.Building != null ? stay.Building.name : "a building";
                    Log.Msg("No teleporting away: " + npc.FullName + " would have vanished into " + building
                        + " from " + gap.ToString("0") + " m short of the door " + "(" + near.ToString("0")
                        + " m from you); they walk on to it instead.");
                }
                // Returning false skips PlayEnterAnimation, leaving them outside to keep walking.
                return false;
            }
            catch (Exception e) { Warn("building entry", e); return true; }
        }

        // NPCMovement.Warp: a customer's warp of more than SmallSnap, while
        // they're within Range of you and not brought closer to you, is
        // refused. Unless they're coming to you for product, the warp is kept.
        public static bool AllowWarp(NPCMovement movement, Vector3 to, Quaternion rotation)
        {
            // warping and switching mark warps and switches this mod makes itself, which must not
            // be refused. Before Loaded, a load's own placement warps go through.
            if (warping || switching || !On || !loaded) return true;
            try
            {
                if (movement == null || !IsHost) return true;
                NPC npc = movement._npc;
                // Only a visible customer who is outdoors is held back. While any player sleeps
                // every warp goes ahead, so the game's night moves still happen.
                if (npc == null || npc.isInBuilding || !npc.isVisible || !IsCustomer(npc) || AnyoneSleeping()) return true;
                Vector3 from = npc.transform.position;
                Vector3 moved = to - from;
                // Only horizontal distance counts, so a warp that only moves them up or down onto
                // a floor is never refused.
                float jump = new Vector2(moved.x, moved.z).magnitude;
                if (jump <= SmallSnap) return true;
                float near = ClosestPlayer(from);
                if (near > Range) return true;
                // A warp that brings them closer to you is left alone.
                float toNear = ClosestPlayer(to);
                // The 2 m margin means a warp that leaves them about as far from you still counts
                // as a warp away. For example, 30 m from you before and 29 m after is refused,
                // while 30 m before and 27 m after is let through.
                if (toNear < near - 2f) return true;
                float now = Time.unscaledTime;
                NPCBehaviour behaviour = npc.Behaviour;
                Il2CppScheduleOne.NPCs.Behaviour.Behaviour active = behaviour != null ? behaviour.activeBehaviour : null;
                string doing = Doing(npc);
                // Coming to you for product: they walk up from where they are.
                bool requested = active != null && behaviour.RequestProductBehaviour != null
                    && active.Pointer == behaviour.RequestProductBehaviour.Pointer;
                if (requested)
                {
                    // Someone coming to you for product walks up, so no older warp is kept to be
                    // replayed for them.
                    deferred.Remove(npc.Pointer);
                }
                else
                {
                    // The latest refused warp is the one kept.
                    deferred[npc.Pointer] = new Deferred(movement, to, rotation,
                        active != null ? active.Pointer : IntPtr.Zero,
                        ActionOf(npc) != null ? ActionOf(npc).Pointer : IntPtr.Zero, now);
                }
                if (Once("warp " + npc.Pointer, now))
                {
                    Log.Msg("No teleporting away: stopped " + npc.FullName + " being teleported "
                        + jump.ToString("0") + " m away (" + near.ToString("0") + " m -> " + toNear.ToString("0") + " m from you; " + doing + "). "
                        + (requested ? "They walk up to you from where they are."
                                     : "They walk instead; if they're still at it once they're out of range, "
                                     + "the teleport happens then."));
                }
                // Returning false skips the game's Warp, so they stay where they are.
                return false;
            }
            catch (Exception e) { Warn("teleport", e); return true; }
        }

        private static bool IsCustomer(NPC npc)
        {
            bool customer;
            // Whether an NPC is a customer is cached by pointer, so GetComponent runs once per NPC
            // until Reset.
            if (customers.TryGetValue(npc.Pointer, out customer)) return customer;
            customer = npc.GetComponent<Customer>() != null;
            customers[npc.Pointer] = customer;
            return customer;
        }

        private static bool AnyoneSleeping()
        {
            var players = Player.PlayerList;
            if (players == null) return false;
            for (int i = 0; i < players.Count; i++)
                if (players[i] != null && players[i].IsSleeping) return true;
            return false;
        }

        // A few times a second, on the host only.
        public static void Tick()
        {
            if (!On) return;
            float now = Time.unscaledTime;
            // unscaledTime keeps sampling at a steady rate when game time is sped up or paused.
            if (now < nextSample) return;
            nextSample = now + SampleEvery;
            try
            {
                // The rate limit still moves forward on a client, so clients skip this check
                // cheaply four times a second.
                if (!IsHost) return;
                SwitchBack(now);
                ReplayDeferred(now);
                Watch(now);
            }
            catch (Exception e) { Warn("tick", e); }
        }

        // Samples everyone: near you, their pathing failures are cleared,
        // and a jump away from you that still happened is warned about.
        private static void Watch(float now)
        {
            var npcs = NPCManager.NPCRegistry;
            if (npcs == null) return;
            float range = Range;
            for (int i = 0; i < npcs.Count; i++)
            {
                NPC npc = npcs[i];
                if (npc == null) continue;
                nint key = npc.Pointer;
                try
                {
                    Vector3 at = npc.transform.position;
                    float fromPlayer = ClosestPlayer(at);
                    // Someone in a vehicle or indoors moves with it or out of sight, so their
                    // moves aren't held or judged.
                    bool counts = fromPlayer <= range && npc.IsConscious && !npc.IsInVehicle && !npc.isInBuilding;
                    if (counts) HoldFailures(npc, fromPlayer, now);
                    Sample before;
                    // A move is judged only when the last sample counted, so leaving a vehicle or
                    // building, or coming into range, isn't taken for a jump.
                    if (samples.TryGetValue(key, out before) && before.Counts && !npc.IsInVehicle)
                    {
                        Vector3 moved = at - before.Position;
                        float jump = new Vector2(moved.x, moved.z).magnitude;
                        // Both conditions must hold: a move of over 6 m in 0.25 s, and ending more
                        // than 3 m further from you. A fast walk toward you, or past you, isn't
                        // warned about.
                        if (jump > JumpMetres && fromPlayer > before.FromPlayer + 3f)
                        {
                            string through;
                            if (!WentThroughDoor(npc, before.Position, out through) && Once("jump " + key, now))
                            {
                                Log.Warning("No teleporting away: " + npc.FullName + " still jumped " + jump.ToString("0")
                                    + " m away (" + before.FromPlayer.ToString("0") + " m -> "
                                    + fromPlayer.ToString("0") + " m from you)" + through + ". Doing: " + Doing(npc) + ".");
                            }
                        }
                    }
                    // Every NPC is stored each sample, counted or not, so the next sample compares
                    // with where they were just before.
                    samples[key] = new Sample { Position = at, FromPlayer = fromPlayer, Counts = counts };
                }
                catch (Exception e) { Warn("watch", e); }
            }
        }

        // True if they went into a building close to its nearest door;
        // `where` describes the building and the door for the log.
        private static bool WentThroughDoor(NPC npc, Vector3 before, out string where)
        {
            where = "";
            if (!npc.isInBuilding) return false;
            NPCEnterableBuilding building = npc.CurrentBuilding;
            where = ", into " + (building != null ? building.BuildingName : "a building");
            if (building == null) return false;
            StaticDoor door = building.GetClosestDoor(before, false);
            Transform point = door != null ? door.AccessPoint : null;
            if (point == null) return false;
            float gap = Vector3.Distance(before, point.position);
            where += " from " + gap.ToString("0") + " m short of its door";
            // Within 4 m of the door, the jump is taken as a normal walk-in. This is looser than
            // DoorReach, to allow for their move before the sample.
            return gap <= 4f;
        }

        private static NPCAction ActionOf(NPC npc)
        {
            NPCScheduleManager schedule;
            if (!schedules.TryGetValue(npc.Pointer, out schedule))
            {
                // The true argument also finds an inactive schedule manager. A null result is
                // cached as well, so the search isn't repeated.
                schedule = npc.GetComponentInChildren<NPCScheduleManager>(true);
                schedules[npc.Pointer] = schedule;
            }
            return schedule != null ? schedule.ActiveAction : null;
        }

        // The game teleports after five failed walks in a row; near you the
        // count is cleared, so they keep walking.
        private static void HoldFailures(NPC npc, float fromPlayer, float now)
        {
            NPCAction action = ActionOf(npc);
            if (action == null) return;
            int failures = action.consecutivePathingFailures;
            if (failures <= 0) return;
            // Clearing the count on every sample while near keeps it below five, the number at
            // which the game teleports.
            action.consecutivePathingFailures = 0;
            // A single failure is common and is cleared without logging; from two on it is logged
            // at most once a minute.
            if (failures >= 2 && Once("fail " + npc.Pointer, now))
            {
                Log.Msg("No teleporting away: " + npc.FullName + " couldn't find a way (" + failures + " tries, "
                    + action.GetIl2CppType().Name + ", " + fromPlayer.ToString("0") + " m from you); "
                    + "the game teleports after five, so they keep walking instead.");
            }
        }

        // Their scheduled action and active behaviour, for the log.
        private static string Doing(NPC npc)
        {
            string doing = "nothing scheduled";
            try
            {
                NPCAction action = ActionOf(npc);
                if (action != null) doing = action.GetIl2CppType().Name;
                string behaviour = npc.Behaviour?.activeBehaviour?.Name;
                if (!string.IsNullOrEmpty(behaviour)) doing += ", behaviour " + behaviour;
            }
            catch { }
            return doing;
        }

        private static float ClosestPlayer(Vector3 at)
        {
            // With no players every distance is float.MaxValue, so every range check fails and the
            // game's own teleports apply.
            float nearest = float.MaxValue;
            var players = Player.PlayerList;
            if (players == null) return nearest;
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player == null) continue;
                float gap = Vector3.Distance(at, player.transform.position);
                if (gap < nearest) nearest = gap;
            }
            return nearest;
        }

        public static void Loaded()
        {
            loaded = true;
            Log.Msg(On
                ? "No teleporting away: on. Within " + Range.ToString("0") + " m of you, people walk away instead of teleporting "
                  + "(walking map, failed walks, building doors, and any other teleport of a customer away from you); "
                  + "walking up to you still starts near you."
                : "No teleporting away: off (NoTeleportAway); the base game's teleports apply.");
        }

        private sealed class Kept
        {
            public readonly NPCMovement Movement;
            public NPCMovement.EAgentType Type;
            public readonly float Since;
            public Kept(NPCMovement movement, NPCMovement.EAgentType type, float since)
            {
                Movement = movement;
                Type = type;
                Since = since;
            }
        }

        // A refused warp: where to and how turned, the behaviour and the
        // action they had when it was wanted.
        private sealed class Deferred
        {
            public readonly NPCMovement Movement;
            public readonly Vector3 To;
            public readonly Quaternion Rotation;
            public readonly nint Behaviour;
            public readonly nint Action;
            public readonly float Since;
            public Deferred(NPCMovement movement, Vector3 to, Quaternion rotation, nint behaviour, nint action, float since)
            {
                Movement = movement;
                To = to;
                Rotation = rotation;
                Behaviour = behaviour;
                Action = action;
                Since = since;
            }
        }

        private struct Sample
        {
            public Vector3 Position;
            public float FromPlayer;
            public bool Counts;
        }

        /// <summary>
        /// The game's warps held back for later, one per NPC pointer; Reset clears it on a load.
        /// </summary>
        private static readonly Dictionary<nint, Deferred> deferred = new Dictionary<nint, Deferred>();

        // Makes a refused warp once they're out of Range of every player,
        // if they're still at what they were doing when it was wanted: the
        // same behaviour and the same scheduled action. One kept longer than
        // DeferredForSeconds, or whose behaviour or action has moved on, is
        // dropped, since the game has had them do something else since.
        private static void ReplayDeferred(float now)
        {
            if (deferred.Count == 0) return;
            List<nint> done = null;
            float range = Range;
            foreach (KeyValuePair<nint, Deferred> pair in deferred)
            {
                Deferred entry = pair.Value;
                bool finished = true;
                try
                {
                    NPCMovement movement = entry.Movement;
                    NPC npc = movement != null ? movement._npc : null;
                    if (npc != null && now - entry.Since <= DeferredForSeconds)
                    {
                        NPCBehaviour behaviour = npc.Behaviour;
                        Il2CppScheduleOne.NPCs.Behaviour.Behaviour active = behaviour != null ? behaviour.activeBehaviour : null;
                        NPCAction action = ActionOf(npc);
                        bool stillAtIt = (active != null ? active.Pointer : IntPtr.Zero) == entry.Behaviour
                            && (action != null ? action.Pointer : IntPtr.Zero) == entry.Action;
                        if (stillAtIt)
                        {
                            float near = ClosestPlayer(npc.transform.position);
                            if (near > range)
                            {
                                warping = true;
                                // finally clears the flag even if Warp throws, or every later warp
                                // would pass unchecked.
                                try { movement.Warp(entry.To, entry.Rotation); }
                                finally { warping = false; }
                                Log.Msg("No teleporting away: " + npc.FullName + " is out of range now ("
                                    + near.ToString("0") + " m from you), so the teleport held back "
                                    + (now - entry.Since).ToString("0") + " s ago happens.");
                            }
                            else finished = false;
                        }
                    }
                }
                catch (Exception e) { Warn("replaying a teleport", e); }
                // As in SwitchBack: keys are removed after the loop, and a failed entry is removed
                // too, so it can't fail again on every tick.
                if (finished) (done ?? (done = new List<nint>())).Add(pair.Key);
            }
            if (done == null) return;
            foreach (nint key in done) deferred.Remove(key);
        }
    }

    // NPCMovement.SetAgentType, the game's walking-map switch: see AllowAgentSwitch.
    [HarmonyPatch(typeof(NPCMovement), nameof(NPCMovement.SetAgentType))]
    internal static class Patch_KeepWalkingMap
    {
        private static bool Prefix(NPCMovement __instance, NPCMovement.EAgentType type)
        {
            return NoTeleportAway.AllowAgentSwitch(__instance, type);
        }
    }

    // NPCMovement.Warp - the game's one teleport: see AllowWarp.
    [HarmonyPatch(typeof(NPCMovement), nameof(NPCMovement.Warp), new Type[] { typeof(Vector3), typeof(Quaternion) })]
    internal static class Patch_NoWarpAway
    {
        private static bool Prefix(NPCMovement __instance, Vector3 position, Quaternion rotation)
        {
            return NoTeleportAway.AllowWarp(__instance, position, rotation);
        }
    }

    // Walking straight into a building instead of popping in at the door:
    // see AllowEnter.
    [HarmonyPatch(typeof(NPCEvent_StayInBuilding), nameof(NPCEvent_StayInBuilding.PlayEnterAnimation))]
    internal static class Patch_NoPopIn
    {
        private static bool Prefix(NPCEvent_StayInBuilding __instance)
        {
            return NoTeleportAway.AllowEnter(__instance);
        }
    }
}
