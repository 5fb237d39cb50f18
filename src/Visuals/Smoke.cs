using Il2CppInterop.Runtime.InteropTypes.Arrays;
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

/// <summary>
/// Puffs drawn with the game's own smoke: a particle system of our own, set up for a
/// <see cref="SmokeKind"/>, wearing the material of a smoke the game has loaded.
/// </summary>
internal static class GameSmoke
{
    /// <summary>The game's smoke material, found once and shared by every puff; never edited.</summary>
    private static Material look;

    /// <summary>
    /// A stopped particle system under <paramref name="parent"/> at <paramref name="origin"/>,
    /// blowing along <paramref name="direction"/> (both in the parent's space) from a disc of
    /// <paramref name="radius"/>, fanning out up to <paramref name="spread"/> degrees. Puffs start
    /// up to <paramref name="size"/> across, leave at up to <paramref name="speed"/> and last up to
    /// <paramref name="life"/> seconds. Its emission is zero; the caller sets the rate and plays it.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">The game has no smoke loaded to borrow the look from.</exception>
    public static ParticleSystem Make(SmokeKind kind, Transform parent, Vector3 origin, Vector3 direction,
        float size, float speed, float life, float radius, float spread)
    {
        var material = Look()
            ?? throw new System.InvalidOperationException("the game has no smoke loaded to borrow its look");
        var (tint, gravity, grownFrom, grownTo) = Kind(kind);

        var go = new GameObject("OpioidMod_" + kind + "Smoke");
        // Built switched off, so the system doesn't start puffing before it is set up.
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = origin;
        // The cone blows along its own forward axis.
        go.transform.localRotation = Quaternion.FromToRotation(Vector3.forward, direction);
        // Made on the first puff, after the model was put on the station's layer, so it takes the
        // layer of what it hangs from.
        go.layer = parent.gameObject.layer;

        var system = go.AddComponent<ParticleSystem>();
        var main = system.main;
        main.loop = true;
        main.playOnAwake = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.75f, life);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.6f, speed);
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(tint);
        main.gravityModifier = new ParticleSystem.MinMaxCurve(gravity);
        // Sizes, speeds and the disc are in the rig's units, so the puffs scale with the model
        // fitted to its station.
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        // Enough for the busiest rate the rigs ask for (ten a second) over the longest life.
        main.maxParticles = Mathf.CeilToInt(12f * life) + 8;

        var emission = system.emission;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);

        var shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = spread;
        shape.radius = radius;

        // Each puff swells (or, for dust, settles) over its life...
        var grow = system.sizeOverLifetime;
        grow.enabled = true;
        grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, grownFrom, 1f, grownTo));

        // ...and fades in fast and out slowly, so none pops in or out.
        var gradient = new Gradient();
        gradient.SetKeys(
            new Il2CppStructArray<GradientColorKey>(new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f),
            }),
            new Il2CppStructArray<GradientAlphaKey>(new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.15f),
                new GradientAlphaKey(0f, 1f),
            }));
        var fade = system.colorOverLifetime;
        fade.enabled = true;
        fade.color = new ParticleSystem.MinMaxGradient(gradient);

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        go.SetActive(true);
        return system;
    }

    /// <summary>
    /// Colour (its alpha the puff's opacity), gravity (negative rises), and the size at birth and
    /// at death as a share of the start size.
    /// </summary>
    private static (Color Tint, float Gravity, float GrownFrom, float GrownTo) Kind(SmokeKind kind) => kind switch
    {
        // Thick white steam that rises a little as it billows out.
        SmokeKind.Steam => (new Color(0.94f, 0.95f, 0.97f, 0.45f), -0.05f, 0.5f, 1.6f),
        // A thin grey trail that hardly spreads.
        SmokeKind.Wisp => (new Color(0.72f, 0.72f, 0.75f, 0.25f), -0.02f, 0.4f, 1.1f),
        // Pale powder that puffs out and settles back down.
        _ => (new Color(0.92f, 0.9f, 0.84f, 0.4f), 0.15f, 0.8f, 1.2f),
    };

    /// <summary>
    /// The material of the first particle system the game has loaded whose material or object is
    /// named for smoke or steam; null while there is none, and looked for again next time.
    /// </summary>
    private static Material Look()
    {
        if (look != null) return look;
        foreach (var renderer in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>())
        {
            var material = renderer != null ? renderer.sharedMaterial : null;
            if (material == null) continue;
            if (Smoky(material.name) || Smoky(renderer.gameObject.name))
            {
                look = material;
                break;
            }
        }
        return look;
    }

    private static bool Smoky(string name) =>
        name != null && (name.Contains("smoke", System.StringComparison.OrdinalIgnoreCase)
            || name.Contains("steam", System.StringComparison.OrdinalIgnoreCase));
}
