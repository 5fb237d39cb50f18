using System;
using System.Collections.Generic;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.StationFramework;
using OpioidMod.Machines.Loading;
using OpioidMod.Machines.Sound;
using OpioidMod.Visuals;
using UnityEngine;

namespace OpioidMod.Machines;

/// <summary>
/// One chemistry station shown as a machine: its model, its loaded contents and its
/// sounds. Built when the station's model arrives; dismantled when the station leaves
/// the world.
///
/// Every frame is told how the operation stands, and turns that into the pictures:
/// waiting between cycles, starting up, running, and the output sitting in the
/// dispenser.
/// </summary>
internal sealed class MachineView
{
    /// <summary>How long a cycle stays in its start-up state.</summary>
    private const float StartupSeconds = 2.5f;

    /// <summary>Beyond this distance from the eye a machine stops animating.</summary>
    private const float AnimateDistance = 30f;

    private readonly ChemistryStation station;
    private readonly MachineType type;
    private readonly MachineRig rig;
    private readonly Transform holder;
    private MachineAudio audio;
    private CycleSounds sounds;

    /// <summary>What's loaded, built once the placement is known.</summary>
    public Contents Contents { get; private set; }

    public ChemistryStation Station => station;

    public MachineType Type => type;

    public Transform Holder => holder;

    private readonly HashSet<nint> ours = new();

    private MachineState state;
    private float stateTime;
    private float shownProgress;
    private bool hadOperation;
    private float completeFor;
    private bool finalizeWarned;
    private float rescanIn;

    /// <summary>How far the station camera has to stand back from our model so it
    /// never sees inside it.</summary>
    private const float CameraClearance = 0.6f;

    private bool failureLogged;

    private MachineView(ChemistryStation station, MachineType type, MachineRig rig, Transform holder)
    {
        this.station = station;
        this.type = type;
        this.rig = rig;
        this.holder = holder;
        // The station's own renderers can come back on, so they are hidden again
        // every second; the first pass is staggered between stations.
        rescanIn = UnityEngine.Random.Range(0.1f, 1f);
        // Our own renderers and lights, which the hide pass leaves alone.
        foreach (var r in holder.GetComponentsInChildren<Renderer>(true)) ours.Add(r.Pointer);
        foreach (var l in holder.GetComponentsInChildren<Light>(true)) ours.Add(l.Pointer);
    }

    /// <returns>The view, or null if the station couldn't take ours.</returns>
    public static MachineView Create(ChemistryStation station, MachineType type)
    {
        var rig = type.MakeRig();
        // A null holder means the station couldn't be measured; the rig is destroyed so nothing is
        // left behind.
        var holder = Machines.Place(station.transform, rig, none => false);
        if (holder == null)
        {
            rig.Destroy();
            Log.Warning(type.Name + ": couldn't measure the station, keeping the chemistry station look.");
            return null;
        }

        var view = new MachineView(station, type, rig, holder);
        // Layer first, then hide, then camera: the camera step measures the placed holder.
        view.UseStationLayer();
        view.HideOriginals();
        view.ClearCamera();
        // Contents, audio and sounds are optional; any of them failing still leaves a working
        // view.
        try { view.Contents = Contents.Create(station, type, rig); }
        catch (Exception e) { Log.Warning(type.Name + ": couldn't set up its loaded-products display: " + e.Message); }

        try { view.audio = new MachineAudio(station, type, holder); }
        catch (Exception e) { Log.Warning(type.Name + ": custom machine audio unavailable: " + e.Message); }
        try { view.sounds = new CycleSounds(holder, type.Id); }
        catch (Exception e) { Log.Warning(type.Name + ": machine step sounds unavailable: " + e.Message); }
        return view;
    }

    /// <summary>
    /// Pushes this station's default camera back out of our model.
    /// </summary>
    private void ClearCamera()
    {
        try
        {
            var cam = station.CameraPosition_Default;
            if (cam == null) return;
            // Bounds of this holder's meshes, in the station's space.
            if (!VisualKit.MeshBounds(holder, station.transform,
                    none => false, out var bounds)) return;
            // How far the model reaches along the holder's forward axis.
            var wrapperAim = holder.localRotation * Vector3.forward;
            float reach = float.NegativeInfinity;
            // The eight corners of the bounds; bits 0, 1 and 2 of i choose min or max on x, y and
            // z.
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                reach = Mathf.Max(reach, Vector3.Dot(corner, wrapperAim));
            }
            var p = station.transform.InverseTransformPoint(cam.position);
            // Distance of the camera in front of the model's farthest point along the aim; it is
            // pushed out to reach CameraClearance.
            float apart = Vector3.Dot(p, wrapperAim) - reach;
            if (apart < CameraClearance)
                cam.position = station.transform.TransformPoint(
                    p + wrapperAim * (CameraClearance - apart));
        }
        catch (Exception e) { Log.Warning(type.Name + ": couldn't move the station camera back (" + e.Message + ")."); }
    }

    /// <summary>
    /// Puts our model on the same layer as the station's own renderers.
    /// </summary>
    private void UseStationLayer()
    {
        foreach (var r in station.GetComponentsInChildren<Renderer>(true))
        {
            // Takes the layer of the first renderer that isn't ours, then stops.
            if (r.transform.IsChildOf(holder)) continue;
            VisualKit.SetLayer(rig.Root, r.gameObject.layer);
            return;
        }
    }

    private void HideOriginals()
    {
        foreach (var r in station.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers already forced off are left as they are, so each pass only touches ones
            // that came back on.
            if (ours.Contains(r.Pointer) || r.forceRenderingOff) continue;
            if (r.transform.IsChildOf(holder)) continue;
            r.forceRenderingOff = true;
        }
        foreach (var l in station.GetComponentsInChildren<Light>(true))
        {
            if (ours.Contains(l.Pointer) || !l.enabled) continue;
            if (l.transform.IsChildOf(holder)) continue;
            l.enabled = false;
        }
    }

    /// <summary>Brings the model up to date with its station; false when there is nothing more to show.</summary>
    public bool Tick(float dt, float time, Vector3 eye, bool server)
    {
        // False tells the caller the station is gone, and the view can be disposed.
        if (station == null || station.WasCollected || holder == null) return false;

        if ((rescanIn -= dt) <= 0f)
        {
            rescanIn = 1f;
            HideOriginals();
        }

        var operation = station.CurrentCookOperation;
        float progress = 0f;

        if (operation != null)
        {
            rig.Output = null;

            // The program the operation is being made of, shown on the machine itself.
            try { rig.Program = operation.RecipeID; }
            catch { rig.Program = null; }
            // The recipe is resolved every frame, since the operation may have been set without
            // going through the setter patches.
            Machines.ResolveRecipe(operation);

            // Progress against the recipe's cook time.
            var recipe = operation.recipe;
            // At least 1, so a zero or missing cook time can't divide by zero.
            int span = Math.Max(1, recipe != null ? recipe.CookTime_Mins : 1);
            progress = Mathf.Clamp01((float)operation.CurrentTime / span);

            if (!hadOperation)
            {
                hadOperation = true;
                // An operation already under way goes straight to Running.
                SetState(operation.CurrentTime > 0 ? MachineState.Running : MachineState.Starting);
                // The shown progress starts where the operation already is, so it doesn't sweep up
                // from zero.
                shownProgress = progress;
            }
            else if (state == MachineState.Starting && stateTime >= StartupSeconds)
            {
                SetState(MachineState.Running);
            }

            if (recipe != null)
                FinalizeIfStuck(operation, dt, server);
        }
        else
        {
            hadOperation = false;
            // Resets the stuck timer so a new operation starts its count from zero.
            completeFor = 0f;

            // The standard stations' rule: whatever the cycle produced is what stands
            // in the dispenser until a player takes it out.
            bool has = station.OutputSlot != null && station.OutputSlot.Quantity > 0;
            string product = null;
            if (has)
            {
                product = station.OutputSlot.ItemInstance?.ID;
                Content.Seen(product);
            }
            rig.Output = product;

            SetState(has ? MachineState.Done : MachineState.Idle);
            progress = has ? 1f : 0f;
        }

        // Audio follows the live operation as read now, not the cached state.
        audio?.Tick(dt, station.CurrentCookOperation != null);
        sounds?.Tick(dt, state, stateTime, shownProgress, time);

        stateTime += dt;
        shownProgress = UnityEngine.Mathf.MoveTowards(
            shownProgress, progress,
            dt * UnityEngine.Mathf.Max(0.05f, UnityEngine.Mathf.Abs(progress - shownProgress) * 2f));
        if (state == MachineState.Idle) shownProgress = 0f;

        // Squared distances are compared, so no square root is taken.
        bool near = (station.transform.position - eye).sqrMagnitude <= AnimateDistance * AnimateDistance;
        if (near) rig.Animate(state, shownProgress, stateTime, time, dt);
        Contents?.Tick(dt, near);
        return true;
    }

    /// <returns>true once, so the exception gets reported just once.</returns>
    public bool Failed(Exception e)
    {
        // Later failures return false, so the caller logs the exception only once.
        if (failureLogged) return false;
        failureLogged = true;
        return true;
    }

    private void SetState(MachineState next)
    {
        // Only a real change resets the timer and plays the transition sound.
        if (next == state) return;
        sounds?.Enter(state, next);
        state = next;
        stateTime = 0f;
    }

    /// <summary>
    /// On the server, finishes an operation that is complete but still standing a few
    /// seconds after its cook time has run out.
    /// </summary>
    private void FinalizeIfStuck(ChemistryCookOperation operation, float dt, bool server)
    {
        // Only on the server, only once the cook time has run out, and only when the operation
        // says it is complete.
        if (!server || operation.CurrentTime < operation.recipe.CookTime_Mins || !operation.IsComplete())
        {
            completeFor = 0f;
            return;
        }

        completeFor += dt;
        // An operation has to stay complete for 4 seconds before it counts as stuck.
        if (completeFor < 4f) return;
        // Waits a while before trying again.
        completeFor = -30f;
        try
        {
            station.FinalizeOperation();
            Log.Msg(type.Name + ": finished a completed cycle.");
        }
        catch (Exception e)
        {
            // Only the first failure is logged, so a repeating failure doesn't flood the log.
            if (!finalizeWarned)
            {
                finalizeWarned = true;
                Log.Warning(type.Name + ": couldn't finish a completed cycle: " + e.Message);
            }
        }
    }

    public void Dispose()
    {
        audio?.Dispose();
        sounds?.Dispose();
        rig.Destroy();
        if (holder != null) UnityEngine.Object.Destroy(holder.gameObject);
    }
}
