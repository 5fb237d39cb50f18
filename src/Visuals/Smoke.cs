using UnityEngine;

namespace OpioidMod.Visuals;

/// <summary>A burst of gas (<see cref="GameSmoke"/>) that turns
/// on and off with how fast the machine is making things.</summary>
internal sealed class Smoke(
    Transform parent, SmokeKind kind, Vector3 origin, float size,
    float speed, float life, float radius, float spread = 15f,
    Vector3 direction = default)
{
    private ParticleSystem system;
    private bool made;
    private float shownRate = -1f;

    /// <summary>
    /// Points the smoke at <paramref name="rate"/> puffs per second — and
    /// starts it to match.
    /// </summary>
    public void Tick(float dt, float rate)
    {
        // The burst is made lazily on the first positive rate, and made is set before the attempt
        // so a failure is never retried every frame.
        if (!made)
        {
            if (rate <= 0f) return;     // no point making a burst nobody ever sees
            made = true;
            try
            {
                system = GameSmoke.Make(kind, parent, origin,
                    direction == default ? Vector3.up : direction,
                    size, speed, life, radius, spread);
            }
            catch (System.Exception e)
            {
                Log.Warning($"Couldn't make the machine's {kind} smoke: {e.Message}");
                system = null;          // just no smoke — it's still a machine
            }
        }
        if (system == null) return;

        // Emission is rewritten only when the rate moves by a hundredth or more; shownRate starts
        // at -1 so the first call always writes it.
        if (Mathf.Abs(rate - shownRate) >= 0.01f)
        {
            shownRate = rate;
            var e = system.emission;
            // A negative rate is clamped to zero, which stops new puffs but lets the ones already
            // out finish their life.
            e.rateOverTime = new ParticleSystem.MinMaxCurve(Mathf.Max(0f, rate));
        }
        // The system is never stopped here; a rate of zero only starves it, so existing smoke
        // fades out naturally.
        if (rate > 0f && !system.isPlaying) system.Play();
    }
}
