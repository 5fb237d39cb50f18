/*
 * Turns one machine's state changes and frame ticks into sound through a private Sfx engine. The
 * profile id is resolved once in the constructor and picks the branch in every switch, so an id
 * that matches no case plays nothing. Enter plays timed one-shots when a cycle opens or finishes,
 * and Tick sets the looping layers' volumes each frame and fires the refinery's periodic vent and
 * the press's tablet clicks. Tick must run every frame, because it also advances the Sfx clock
 * that releases delayed shots and drives all fades. Dispose hands off to the Sfx engine.
 */
using System;
using OpioidMod.Visuals;
using UnityEngine;

namespace OpioidMod.Machines.Sound;

/// <summary>
/// One machine's sound layers, given a moment: plays shots on state changes and holds
/// looping layers under the states that have them.
/// </summary>
/// <remarks>
/// The start sounds open a cycle and the finish chime closes it, the same way for
/// every machine.
/// </remarks>
internal sealed class CycleSounds : IDisposable
{
    /// <summary>
    /// Holder-local point 0.8 units up where the cycle's sounds play. Tablet clicks use their own
    /// point instead.
    /// </summary>
    static readonly Vector3 Middle = new(0f, 0.8f, 0f);

    readonly Sfx sfx;
    readonly string id;
    /// <summary>
    /// Last frame's position in the refinery's 14-second vent cycle. Starting at -1 stops a vent
    /// from firing on the first frame.
    /// </summary>
    float lastVent = -1f;
    /// <summary>
    /// Tablets counted so far this run. -1 means the next Running frame only records the count.
    /// </summary>
    int lastTablets = -1;

    public CycleSounds(Transform holder, string machineId)
    {
        id = MachineSoundSamples.Profile(machineId);
        // Voices are full volume within 1.5 units and fade linearly to silence at 18. Their level
        // follows SfxVolume.Current, the default master.
        sfx = new Sfx(holder, "OpioidMod_CycleSounds", 1.5f, 18f);
    }

    /// <summary>
    /// The argument order differs from Sfx.Play: delay comes before pitch here. A finite cut makes
    /// the shot fade over Sfx's 0.3-second CutFade once it passes that age. For example, a cut of
    /// 2.1 fades the shot between 2.1 and 2.4 seconds.
    /// </summary>
    void Shot(ClipSet set, float volume, float delay = 0f, float pitch = 1f, float cut = float.PositiveInfinity)
    {
        sfx.Play(set, volume, pitch, delay, cut, Middle);
    }

    public void Enter(MachineState from, MachineState to)
    {
        // Starting entered from Running plays no opening. Done plays its closing only after
        // Running or Starting, so reaching it from any other state stays silent.
        if (to == MachineState.Starting && from != MachineState.Running) Starting();
        else if (to == MachineState.Done && (from == MachineState.Running || from == MachineState.Starting)) Done();

        // A new run counts its tablets from scratch.
        if (to == MachineState.Running)
        {
            // Resetting on every entry to Running keeps a new run from clicking once for the
            // previous run's count.
            lastTablets = -1;
        }
    }

    /// <summary>
    /// The sounds that open a cycle, per machine.
    /// </summary>
    void Starting()
    {
        // The delays stagger each opening into a short sequence. The refinery's last blip plays
        // 1.3 seconds after entry.
        switch (id)
        {
            case "opioidmod_botanicalprocessor":
                Shot(Clips.Beep, 0.22f);
                Shot(Clips.Beep, 0.22f, 0.55f);

                // Into the empty beaker.
                Shot(Clips.LiquidPour, 0.6f, 0.3f, 1f, 2.1f);
                Shot(Clips.MotorStart, 0.4f, 0.35f);
                break;

            case "opioidmod_finishingstation":
                Shot(Clips.LightOn, 0.55f);
                Shot(Clips.LightOn, 0.35f, 0.22f, 1.15f);
                Shot(Clips.LightOn, 0.3f, 0.5f, 0.95f);

                Shot(Clips.Beep, 0.22f, 0.7f);
                Shot(Clips.MotorStart, 0.4f, 0.8f, 1.25f);
                break;

            case "opioidmod_industrialrefinery":
                Shot(Clips.Beep, 0.22f);
                Shot(Clips.Beep, 0.22f, 0.5f);

                // Air being forced out as the doser opens.
                Shot(Clips.Vent, 0.8f, 0.3f, 1f, 1.3f);
                Shot(Clips.MotorStart, 0.4f, 0.6f, 0.85f);

                // The liquid going into the bowl.
                Shot(Clips.LiquidPour, 0.55f, 0.7f, 0.85f, 1.8f);

                Shot(Clips.Blip, 0.07f, 1.3f);
                break;

            case "opioidmod_pharmamixer":
                Shot(Clips.Beep, 0.22f);
                Shot(Clips.MixerStart, 0.5f, 0.25f, 1.1f);

                // The salt goes in as sand, the game's nearest to a powder.
                Shot(Clips.PowderPour, 0.7f, 0.3f, 1f, 0.9f);
                break;

            case "opioidmod_tabletpress1":
                Shot(Clips.Beep, 0.22f);
                Shot(Clips.Pneumatic, 0.25f, 0.3f, 1f);
                Shot(Clips.MotorStart, 0.4f, 0.5f);
                break;

            case "opioidmod_combinationmachine":
                Shot(Clips.Beep, 0.22f);
                Shot(Clips.Beep, 0.22f, 0.5f);
                Shot(Clips.PowderPour, 0.8f, 0.2f, 1f, 2.1f);
                Shot(Clips.MotorStart, 0.4f, 0.8f);
                break;

            case "opioidmod_industriallab":
                Shot(Clips.LightOn, 0.5f);
                Shot(Clips.LightOn, 0.3f, 0.2f, 1.1f);
                Shot(Clips.Blip, 0.07f, 0.5f);
                Shot(Clips.Beep, 0.22f, 0.8f);
                Shot(Clips.Beep, 0.22f, 1.25f);

                // The ampoule filling.
                Shot(Clips.LiquidPour, 0.55f, 0.4f, 1f, 2f);
                Shot(Clips.MotorStart, 0.4f, 0.9f, 0.95f);
                break;
        }
    }

    void Done()
    {
        switch (id)
        {
            case "opioidmod_botanicalprocessor":
                Shot(Clips.MotorStop, 0.25f);

                // Pouring the result out.
                Shot(Clips.SurfacePour, 0.45f, 0.1f, 0.9f, 1.4f);
                Shot(Clips.Ding, 0.9f, 0.5f);
                break;

            case "opioidmod_finishingstation":
                Shot(Clips.MotorStop, 0.25f, 0f, 1.25f);
                Shot(Clips.LightOff, 0.5f, 0.1f, 1f);
                Shot(Clips.Ding, 0.9f, 0.4f);
                break;

            case "opioidmod_industrialrefinery":
                Shot(Clips.Vent, 0.7f, 0f, 1f, 1.8f);
                Shot(Clips.MotorStop, 0.25f, 0.2f, 0.85f);
                Shot(Clips.Ding, 0.9f, 0.8f);
                break;

            case "opioidmod_pharmamixer":
                Shot(Clips.MixerStop, 0.45f, 0f, 1.1f);
                Shot(Clips.Ding, 0.9f, 0.6f);
                break;

            case "opioidmod_tabletpress1":
                Shot(Clips.MotorStop, 0.25f);
                Shot(Clips.Pneumatic, 0.20f, 0.3f, 0.9f);
                Shot(Clips.Ding, 0.9f, 0.7f);
                break;

            case "opioidmod_combinationmachine":
                Shot(Clips.MotorStop, 0.25f);
                Shot(Clips.Ding, 0.9f, 0.4f);
                break;

            case "opioidmod_industriallab":
                Shot(Clips.MotorStop, 0.25f, 0f, 0.95f);
                Shot(Clips.Ding, 0.9f, 0.4f);
                break;
        }
    }

    /// <summary>
    /// Every layer's base volume is scaled by on, which is between 0 and 1. Layers of other
    /// machines are never touched.
    /// </summary>
    void Layers(float on)
    {
        switch (id)
        {
            case "opioidmod_botanicalprocessor":
                Layer("stir", Clips.Stirring, 0.5f * on);

                // The bowl simmering under the stirrer.
                Layer("boil", Clips.Boil, 0.2f * on);
                break;

            case "opioidmod_finishingstation":
                Layer("fan", Clips.Fan, 0.14f * on, 1.1f);
                break;

            case "opioidmod_industrialrefinery":
                Layer("boil", Clips.Boil, 0.25f * on);
                Layer("stir", Clips.Stirring, 0.3f * on, 0.8f);
                break;

            case "opioidmod_pharmamixer":
                Layer("drum", Clips.MixerLoop, 0.2f * on, 1.1f);
                Layer("powder", Clips.PowderPour, 0.5f * on, 0.9f);
                break;

            case "opioidmod_tabletpress1":
                Layer("motor", Clips.MotorLoop, 0.35f * on, 1.05f);
                break;

            case "opioidmod_combinationmachine":
                Layer("powder", Clips.PowderPour, 0.5f * on, 0.8f);
                Layer("motor", Clips.MotorLoop, 0.35f * on, 1f);
                break;

            case "opioidmod_industriallab":
                Layer("boil", Clips.Boil, 0.2f * on);
                Layer("stir", Clips.Stirring, 0.3f * on, 0.9f);
                break;
        }
    }

    void Layer(string key, ClipSet set, float volume, float pitch = 1f)
    {
        // The 0.25 rate is volume per second. A layer at 0.5 therefore takes two seconds to reach
        // full volume or to die away. Sfx never creates a loop while its volume is 0, so idle
        // frames make no sources.
        sfx.Loop(key, set, volume, pitch, 0.25f, Middle);
    }

    public void Tick(float dt, MachineState state, float stateTime, float progress, float time)
    {
        // The layers rise over the opening seconds of a start so they read as starting
        // up rather than appearing, and fade out at their loop rate once the machine is
        // neither starting nor running.
        float on = state == MachineState.Starting
            ? Mathf.Clamp01((stateTime - 1f) / 1.5f)
            : (state == MachineState.Running ? 1f : 0f);

        // This is called on every frame, idle ones too. At on = 0 it sets each existing layer's
        // target to zero, which is what fades them out.
        Layers(on);

        // lastVent is updated in every state, so a wrap that happens while the machine is not
        // running fires nothing.
        if (id == "opioidmod_industrialrefinery")
        {
            // The clock rises to 14 and then drops back to 0. A value below the last frame's value
            // means the cycle just wrapped, which happens once every 14 seconds of time.
            var clock = Mathf.Repeat(time, 14f);
            if (state == MachineState.Running && lastVent >= 0f && clock < lastVent)
            {
                Shot(Clips.Vent, 0.45f, 0f, 1.05f, 1.1f);
            }

            lastVent = clock;
        }
        else if (id == "opioidmod_tabletpress1" && state == MachineState.Running)
        {
            // One click each time the bar crosses another of its 24 steps.
            var done = Mathf.FloorToInt(Mathf.Clamp01(progress) * 24f);
            // If progress jumps several steps in one frame, only one click plays. For example,
            // going from 10 to 13 done plays a single tick.
            if (lastTablets >= 0 && done > lastTablets)
            {
                // Each tick gets a random pitch from 1.05 to 1.3, so repeated clicks do not sound
                // identical.
                sfx.Play(Clips.PillTick, 0.6f, UnityEngine.Random.Range(1.05f, 1.3f), 0f,
                    float.PositiveInfinity, new Vector3(0f, 0.5f, 0.3f));
            }
            lastTablets = done;
        }

        // This runs last so that shots queued earlier in this frame with no delay are already
        // playing. It also moves the layer volumes toward the targets set above.
        sfx.Tick(dt);
    }

    public void Dispose() => sfx.Dispose();
}
