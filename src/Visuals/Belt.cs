using UnityEngine;

namespace OpioidMod.Visuals;

/// <summary>
/// A run of boxes carried from one point to another and back again on a loop, like product on a
/// moving line. The line itself is drawn separately by <see cref="VisualKit.Strand"/>; this is the
/// things riding on it.
/// </summary>
internal sealed class Belt
{
    private readonly Transform[] items;
    private readonly Vector3 from;
    private readonly Vector3 to;
    private float phase;

    public Belt(Transform[] items, Vector3 from, Vector3 to)
    {
        this.items = items;
        this.from = from;
        this.to = to;
        // Items stay hidden until the first running tick.
        Show(false);
    }

    public void Tick(float dt, float speed, bool running)
    {
        // Visibility is set before the early return so stopping the line hides its items. The
        // activeSelf check skips redundant SetActive calls.
        Show(running);
        if (!running) return;

        // Phase wraps within 0..1, so speed is in trips per second: 0.5 means two seconds from
        // start to end.
        phase = Mathf.Repeat(phase + dt * speed, 1f);
        for (int i = 0; i < items.Length; i++)
        {
            // Items are spaced evenly along the run; with four, they sit at offsets 0, 0.25, 0.5
            // and 0.75. When t wraps, an item jumps from the end back to the start.
            float t = Mathf.Repeat(phase + i / (float)items.Length, 1f);
            items[i].localPosition = Vector3.Lerp(from, to, t);
        }
    }

    private void Show(bool shown)
    {
        foreach (Transform part in items)
            if (part.gameObject.activeSelf != shown) part.gameObject.SetActive(shown);
    }
}

/// <summary>
/// A fan, a flywheel, a table: something that spins while its machine is on. The axis
/// is in the spinner's own space.
/// </summary>
internal sealed class Spinner
{
    private readonly Transform part;
    private readonly Vector3 axis;
    private readonly float maxSpeed;
    private float speed;

    public Spinner(Transform part, Vector3 axis, float degreesPerSecond)
    {
        this.part = part;
        this.axis = axis;
        maxSpeed = degreesPerSecond;
    }

    /// <param name="power">0 stops it, 1 is full speed; negative spins it backwards.</param>
    public void Tick(float dt, float power)
    {
        // Acceleration is capped at 0.8 of full speed per second: 1.25 s from rest to full, and
        // 2.5 s to reverse from full one way to full the other.
        speed = Mathf.MoveTowards(speed, maxSpeed * power, maxSpeed * dt * 0.8f);
        // Near-zero speeds are skipped so a stopped part isn't nudged every frame.
        if (Mathf.Abs(speed) > 0.01f) part.Rotate(axis, speed * dt, Space.Self);
    }
}
