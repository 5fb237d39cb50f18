/*
 * Builds the combination machine from primitive boxes, discs and columns when no model asset is
 * available, and animates it from the same inputs as the model rig. The constructor keeps the
 * hopper fills, paddle, screen, tiles, progress bar, lamps and six pill capsules, then runs one
 * idle Animate. Animate decides laced from Program or, at Done, from Output. It then sets the
 * lamps, screen and tile glow, the progress bar, hopper colour and fill, the paddle spin, and how
 * many pills show.
 */
using OpioidMod.Machines;
using UnityEngine;

namespace OpioidMod.Visuals;

/// <summary>
/// Fallback combination machine (drying-hopper style). Two hoppers drain their
/// powders into a fast paddle mixer under the lid while two programme tiles
/// light up; as the batch runs, finished pills fill the output trough.
/// </summary>
internal sealed class CombinationStandIn : MachineRig
{
    private static readonly Color White = new Color(0.94f, 0.95f, 0.96f);
    private static readonly Color Steel = new Color(0.72f, 0.75f, 0.78f);
    private static readonly Color SteelDark = new Color(0.36f, 0.38f, 0.42f);
    private static readonly Color Teal = new Color(0.15f, 0.6f, 0.6f);
    private static readonly Color Screen = new Color(0.04f, 0.07f, 0.1f);
    private static readonly Color PercTile = new Color(0.95f, 0.95f, 0.9f);
    private static readonly Color LaceTile = new Color(0.55f, 0.45f, 0.4f);

    /// <summary>
    /// Hopper contents columns that SetFill resizes and moves each frame.
    /// </summary>
    private readonly Transform leftFill, rightFill;
    private readonly Material leftMat, rightMat;
    private readonly Spinner paddle;
    private readonly Material screenMat, percTile, laceTile;
    private readonly Transform progressBar;
    private readonly Lamp running, done;
    /// <summary>
    /// Finished pills in two rows of three, revealed in order as progress rises.
    /// </summary>
    private readonly Transform[] batch = new Transform[6];

    public CombinationStandIn() : base("OpioidMod_CombinationMachine")
    {
        var t = Root.transform;
        var whitePaint = VisualKit.Solid(White, 0.4f);
        var steel = VisualKit.Solid(Steel, 0.7f);
        var steelDark = VisualKit.Solid(SteelDark, 0.5f);
        var tealBand = VisualKit.Solid(Teal, 0.4f);
        var glass = VisualKit.Glass(new Color(0.85f, 0.93f, 0.97f), 0.22f, 0.9f);

        Box(t, whitePaint, -0.1f, 0.5f, 0, 1.3f, 1.0f, 0.76f);
        Box(t, tealBand, -0.1f, 1.0f, 0, 1.32f, 0.03f, 0.78f);
        Box(t, tealBand, -0.1f, 0.05f, 0.381f, 1.30f, 0.05f, 0.01f);

        leftMat = Own(VisualKit.Animated(Models.OxyBlue, 0.4f));
        rightMat = Own(VisualKit.Animated(new Color(0.97f, 0.97f, 0.97f), 0.2f));
        // The x values -0.45 and 0.05 must match the ones Animate passes to SetFill, which
        // repositions these columns.
        leftFill = Hopper(t, -0.45f, leftMat, glass, steelDark);
        rightFill = Hopper(t, 0.05f, rightMat, glass, steelDark);

        Column(t, steel, -0.2f, 1.02f, -0.15f, 0.50f, 0.06f);
        Disc(t, steelDark, -0.2f, 0.62f, 0.382f, 0.42f, 0.015f);
        NoShadows(Disc(t, glass, -0.2f, 0.62f, 0.39f, 0.34f, 0.01f));
        var mixer = Group(t, "Paddle", new Vector3(-0.2f, 0.62f, 0.33f));
        Box(mixer, steel, 0, 0, 0, 0.30f, 0.04f, 0.02f);
        Box(mixer, steel, 0, 0, 0, 0.04f, 0.30f, 0.02f);
        Disc(mixer, steelDark, 0, 0, 0.012f, 0.06f, 0.02f);
        // Spins about the forward axis so the cross turns in the plane of the front window.
        paddle = new Spinner(mixer, Vector3.forward, 200f); // fast mixing

        Box(t, steelDark, 0.38f, 0.66f, 0.382f, 0.36f, 0.30f, 0.01f);
        screenMat = Own(VisualKit.Animated(Screen, 0.9f));
        Box(t, screenMat, 0.38f, 0.66f, 0.388f, 0.32f, 0.26f, 0.004f);
        percTile = Own(VisualKit.Animated(PercTile, 0.4f));
        laceTile = Own(VisualKit.Animated(LaceTile, 0.4f));
        Box(t, percTile, 0.31f, 0.72f, 0.391f, 0.12f, 0.08f, 0.004f);
        Box(t, laceTile, 0.45f, 0.72f, 0.391f, 0.12f, 0.08f, 0.004f);
        Box(t, VisualKit.Solid(SteelDark, 0.3f), 0.38f, 0.6f, 0.391f, 0.26f, 0.025f, 0.004f);
        // Starts at minimum width; Animate resizes and shifts it each frame.
        progressBar = Box(t, VisualKit.Glow(new Color(0.3f, 1f, 0.6f), 1.6f),
                           0.25f, 0.6f, 0.393f, 0.01f, 0.025f, 0.004f).transform;
        running = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), new Color(1f, 0.62f, 0.1f));
        done = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), new Color(0.2f, 1f, 0.35f));
        Disc(t, running.MaterialForPart, 0.29f, 0.48f, 0.385f, 0.04f, 0.012f);
        Disc(t, done.MaterialForPart, 0.35f, 0.48f, 0.385f, 0.04f, 0.012f);

        // Outlet chute + output batch trough.
        Box(t, whitePaint, 0.68f, 0.35f, 0.05f, 0.24f, 0.7f, 0.5f);
        Box(t, steel, 0.68f, 0.72f, 0.12f, 0.20f, 0.02f, 0.30f);
        for (int i = 0; i < batch.Length; i++)
        {
            // i % 3 picks the column and i / 3 the row, so pill 4 sits at x 0.68, z 0.16; the 90°
            // Z rotation lays the capsule on its side.
            var pill = VisualKit.Part(t, PrimitiveType.Capsule, VisualKit.Solid(Models.PercWhite, 0.4f),
                                       new Vector3(0.62f + i % 3 * 0.06f, 0.745f, 0.06f + i / 3 * 0.1f),
                                       new Vector3(0.035f, 0.04f, 0.02f), new Vector3(0, 0, 90f));
            pill.SetActive(false);
            batch[i] = pill.transform;
        }
        NoShadows(Box(t, glass, 0.68f, 0.8f, 0.12f, 0.20f, 0.14f, 0.30f));

        Animate(MachineState.Idle, 0, 0, 0, 0);
    }

    /// <summary>
    /// Stacks a base collar, the contents column, a glass shell and a top rim, and returns the
    /// contents so SetFill can scale it.
    /// </summary>
    private Transform Hopper(Transform t, float x, Material contents, Material glass, Material steelDark)
    {
        Column(t, steelDark, x, 1.02f, 0, 0.10f, 0.1f);
        var fill = Column(t, contents, x, 1.14f, 0, 0.26f, 0.20f).transform;
        NoShadows(Column(t, glass, x, 1.12f, 0, 0.30f, 0.36f));
        Column(t, steelDark, x, 1.48f, 0, 0.32f, 0.03f);
        return fill;
    }

    public override void Animate(MachineState state, float progress, float stateTime, float time, float dt)
    {
        float run = state == MachineState.Starting ? Ease(stateTime / 2.5f) : 1f;
        bool on = state == MachineState.Starting || state == MachineState.Running;
        // Program wins; Output is read only at Done. Laced is any id containing "laced", ignoring
        // case.
        string work = Program ?? (state == MachineState.Done ? Output : null);
        bool laced = work != null && work.IndexOf("laced", System.StringComparison.OrdinalIgnoreCase) >= 0;

        running.Set(state == MachineState.Running ? 1f :
                    state == MachineState.Starting && Blink(time, 6) ? 1f : state == MachineState.Starting ? 0.15f : 0f);
        done.Set(state == MachineState.Done ? (Blink(time, 1.2f) ? 1f : 0.2f) : 0f);

        // Screen strength ramps with run in Starting, sits at 0.15 in Idle and is full otherwise.
        var on_screen = state == MachineState.Starting ? run : state == MachineState.Idle ? 0.15f : 1f;
        VisualKit.SetGlow(screenMat, Color.Lerp(Screen, new Color(0.08f, 0.2f, 0.25f), on_screen),
                          new Color(0.05f, 0.18f, 0.22f) * on_screen);
        // The tile of the running programme pulses while a batch is on.
        float tile = 0.6f + 0.4f * Mathf.Sin(time * 4);
        // Outside a batch both tiles rest at 0.15 in Idle or 0.3 otherwise; during a batch the
        // active tile swings from 0.2 to 1 and the other stays at 0.3.
        float percStrength = (on && !laced ? tile : state == MachineState.Idle ? 0.15f : 0.3f);
        float laceStrength = (on && laced ? tile : state == MachineState.Idle ? 0.15f : 0.3f);
        // The base colour goes from 40% to full with strength, while emission scales directly with
        // it.
        VisualKit.SetGlow(percTile, PercTile * (0.4f + 0.6f * percStrength), PercTile * percStrength);
        VisualKit.SetGlow(laceTile, LaceTile * (0.4f + 0.6f * laceStrength), LaceTile * laceStrength);

        float shown = state == MachineState.Done ? 1f : state == MachineState.Running ? progress : 0f;
        // Width 0.26 × shown and centre 0.25 + 0.13 × shown keep the left edge at 0.25; at shown
        // 0.5 the bar is 0.13 wide, centred at 0.315.
        progressBar.localScale = new Vector3(Mathf.Max(0.005f, 0.26f * shown), 0.025f, 0.004f);
        progressBar.localPosition = new Vector3(0.25f + 0.13f * shown, 0.6f, 0.393f);

        // Each side dumps its own powder into the bowl at the start.
        VisualKit.SetBaseColor(leftMat, laced ? Looks.HeroinPowder : Models.OxyBlue);
        VisualKit.SetBaseColor(rightMat, laced ? new Color(0.98f, 0.98f, 0.99f) : new Color(0.97f, 0.97f, 0.97f));
        // Hoppers are full through Starting, drain linearly with progress while running, and are
        // empty in Idle and Done.
        float amount = state == MachineState.Starting ? 1f : state == MachineState.Running ? 1f - progress : 0f;
        SetFill(leftFill, -0.45f, amount);
        SetFill(rightFill, 0.05f, amount);

        paddle.Tick(dt, on ? run : 0);

        // At progress 0.5, FloorToInt(3.0) shows three pills; Done shows all six.
        int visible = state == MachineState.Done ? batch.Length :
            state == MachineState.Running ? Mathf.FloorToInt(progress * batch.Length) : 0;
        for (int i = 0; i < batch.Length; i++)
        {
            var pill = i < visible;
            if (batch[i].gameObject.activeSelf != pill) batch[i].gameObject.SetActive(pill);
        }
    }

    /// <summary>
    /// Hides the column below 2% and otherwise scales Y to half the visible height with the centre
    /// visible/2 above 1.12, so the base stays at 1.12 while the top drops; the 0.005 floor avoids
    /// zero scale.
    /// </summary>
    private static void SetFill(Transform fill, float x, float amount)
    {
        bool have = amount > 0.02f;
        if (fill.gameObject.activeSelf != have) fill.gameObject.SetActive(have);
        const float height = 0.30f;
        float visible = height * amount;
        fill.localScale = new Vector3(0.26f, Mathf.Max(0.005f, visible / 2f), 0.26f);
        fill.localPosition = new Vector3(x, 1.12f + visible / 2f, 0);
    }
}
