using System;
using OpioidMod.Machines.Loading;
using UnityEngine;

namespace OpioidMod.Machines.Sound;

/// Turns a loading sequence's events into sound. It only picks clips and
/// volumes; Sfx knows how to play them and Clips knows what makes which
/// sound.
internal sealed class LoadingSounds : IDisposable
{
    private readonly Sfx sfx;
    private readonly ActionSound action;
    private bool held;
    private float ticks;

    public LoadingSounds(Transform modelRoot, string machineId)
    {
        sfx = new Sfx(modelRoot, "OpioidMod_LoadingSounds", 1f, 12f, null);
        action = ActionSound.For(machineId);
    }

    /// <summary>
    /// Matched exactly and case-sensitively, unlike the rule's Into check.
    /// </summary>
    private static bool Pills(string itemId) =>
        itemId == "opioidmod:oxycodone" || itemId == "opioidmod:percocet";

    /// <summary>
    /// A rule whose Into names a tray or "over" counts as pouring onto a surface; this changes the
    /// pour clip for liquids and the pitch for powders.
    /// </summary>
    private static bool OntoSurface(InputRule rule) =>
        rule.Into.Contains("tray", StringComparison.OrdinalIgnoreCase) ||
        rule.Into.Contains("over", StringComparison.OrdinalIgnoreCase);

    private void At(ClipSet set, float volume, Vector3 at, float pitch = 1f,
        float delay = 0f, float cut = float.PositiveInfinity) =>
        sfx.Play(set, volume, pitch, delay, cut, at);

    // A liquid is a bottle lifted off glass, anything else is a bag rustling.
    public void Lift(InputRule rule, Vector3 at)
    {
        if (rule.Liquid)
            At(Clips.GlassDown, 0.08f, at, 1.25f, cut: 0.25f);
        else
            At(Clips.BagRustle, 0.3f, at);
    }

    public void Tip(InputRule rule, Vector3 at)
    {
        if (rule.Liquid) At(Clips.CapPop, 0.25f, at);
        else At(Clips.BagRustle, 0.35f, at, pitch: 1.1f);
    }

    // The pour loops until PourStop.
    public void PourStart(InputRule rule, Vector3 into)
    {
        ClipSet set;
        float pitch = 1f;
        if (rule.Liquid)
        {
            set = OntoSurface(rule) ? Clips.SurfacePour : Clips.LiquidPour;
        }
        else
        {
            set = Clips.PowderPour;
            pitch = OntoSurface(rule) ? 0.8f : 1f;  // lower onto a surface
        }
        sfx.Loop("pour", set, 1f, pitch, rate: 6f, at: into);
    }

    /// <summary>
    /// Stopping goes through the same "pour" key with zero volume and no position; the clip passed
    /// here only fills the parameter.
    /// </summary>
    public void PourStop() => sfx.Loop("pour", Clips.PowderPour, 0f, 1f, 4f, null);

    // A liquid makes a glass sound, anything else is a bag being set down.
    public void SetDown(InputRule rule, Vector3 at)
    {
        if (rule.Liquid) At(Clips.GlassDown, 0.18f, at, cut: 0.5f);
        else At(Clips.BagDown, 0.18f, at);
    }

    // Pills come up as a short rattle.
    public void PickUp(string itemId, Vector3 at)
    {
        if (Pills(itemId)) Rattle(at, 3, 0.6f);
        else At(Clips.BagRustle, 0.3f, at);
    }

    // Pills rattle in, anything else pours with a rustle. Unless the
    // container is kept, a metal tap follows.
    public void TipIn(InputRule rule, string itemId, Vector3 into)
    {
        if (Pills(itemId)) Rattle(into, 7, 1f);
        else
        {
            At(Clips.PowderPour, 0.9f, into, 1.1f, cut: 0.6f);
            At(Clips.BagRustle, 0.25f, into, delay: 0.05f);
        }
        // Kept containers get no tap, since none is set down on the machine.
        if (!rule.Keep)
            At(Clips.MetalTap, 0.22f, into, pitch: 1.1f, delay: 0.3f);
    }

    // Ticks at random pitches and short random gaps, each a little quieter
    // than the one before.
    private void Rattle(Vector3 at, int count, float volume)
    {
        float delay = 0f;
        for (int step = 0; step < count; step++)
        {
            // Each tick is 8% quieter than the first: the seventh of a pill tip-in plays at 0.52
            // of the volume. A count above 13 would reach zero or negative volume.
            At(Clips.PillTick, volume * (1f - step * 0.08f), at,
                UnityEngine.Random.Range(0.9f, 1.35f), delay);
            delay += UnityEngine.Random.Range(0.025f, 0.07f);
        }
    }

    public void Feed(Vector3 at)
    {
        At(Clips.PlantRustle, 0.5f, at);
        // Delays stagger the feed into rustle, crunch at 0.45 s, then a lower rustle at 0.7 s.
        At(Clips.Crunch, 0.5f, at, delay: 0.45f);
        At(Clips.PlantRustle, 0.35f, at, pitch: 0.9f, delay: 0.7f);
    }

    // A start sound when holding begins from low power, then the machine's
    // loop and optional media loop scaled by power, with metal taps at the
    // machine's tick rate.
    public void Action(float power, bool holding, float dt, Vector3 at)
    {
        // The start sound plays only on the frame holding begins, and only if power is still under
        // half, so a quick re-press while the machine is spun up gets no second start.
        if (holding && !held && power < 0.5f)
            At(action.Start, action.StartVolume, at, action.Pitch);
        held = holding;
        // Pitch runs from 0.6 of the machine's pitch at zero power to the full pitch at power 1,
        // e.g. power 0.5 gives 0.8.
        sfx.Loop("motor", action.Loop, action.LoopVolume * power,
            action.Pitch * (0.6f + 0.4f * power), 6f, at);
        if (action.Media != null)
            sfx.Loop("media", action.Media, action.MediaVolume * power,
                action.MediaPitch, 6f, at);

        // Fractional ticks carry over between frames in ticks; at 10 ticks per second and power
        // 0.5, one tap falls every 0.2 s. Below 0.05 power the count is frozen, not reset.
        if (action.TicksPerSecond <= 0f || power <= 0.05f) return;
        ticks += dt * action.TicksPerSecond * power;
        // A long frame can owe several taps, and all of them play at once.
        while (ticks >= 1f)
        {
            ticks -= 1f;
            At(Clips.MetalTap, 0.22f * power, at, UnityEngine.Random.Range(1.3f, 1.5f));
        }
    }

    public void ActionDone(Vector3 at) =>
        At(action.Stop, action.StopVolume, at, action.Pitch);

    public void StartPressed(Vector3 at) => At(Clips.Button, 0.9f, at);

    public void Tick(float dt) => sfx.Tick(dt);
    public void Dispose() => sfx.Dispose();
}
