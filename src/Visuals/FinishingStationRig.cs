using System;
using System.Collections.Generic;
using UnityEngine;

namespace OpioidMod.Visuals;

/// <summary>
/// Finishing Station: two hot plates under a shallow tray each, one slow fan,
/// and a progress bar on the panel. It runs a reduction or a purification,
/// never both, so the material laid on the plates is taken from
/// Program / Output: paste on the plates while it reduces, a powder heap
/// while it purifies.
/// </summary>
internal sealed class FinishingStationRig : MachineRig
{
    /// <summary>
    /// One shallow tray lying on a hot plate.
    /// </summary>
    private struct Tray
    {
        /// <summary>
        /// The paste slab on this tray. Animate shows it only while a reduction is shown.
        /// </summary>
        public Transform Layer;
        public Vector3 Floor;   // centre of the tray floor, world
        public Vector2 Size;    // x by z
    }

    /// <summary>
    /// The heat materials are made first because both the asset branch and BuildStandIn assign
    /// heat[i] to the plate glow.
    /// </summary>
    public FinishingStationRig() : base("OpioidMod_FinishingStation")
    {
        Transform parent = Root.transform;

        // Starts as morphine paste. Animate recolours it for the drug and the progress.
        layerMat = Own(VisualKit.Animated(MorphinePaste, 0.5f));
        filmMat = Own(VisualKit.AnimatedGlass(Content.PurifierTint, FilmAlpha, 0.85f));
        // The fill cube below uses this lamp's MaterialForPart, so bar.Set in Animate controls how
        // bright the fill is.
        bar = new Lamp(Own(VisualKit.Animated(Color.white, 0.25f)), BarColor);
        for (int i = 0; i < 2; i++)
        {
            heat[i] = Own(VisualKit.Animated(LampOff, 0.6f));
        }

        ModelAsset asset = ModelAsset.Get("finishing_station");
        Vector3[] trayMin = new Vector3[2];
        Vector3[] trayMax = new Vector3[2];
        Vector3[] lampUnder = new Vector3[2];
        Transform fan;
        if (asset != null)
        {
            Dictionary<string, Transform> nodes = asset.Instantiate(parent);
            // The dictionary indexer throws if the model has no Fan, GlowLeft or GlowRight node.
            fan = nodes["Fan"];
            // Each hot plate carries its own light and haze once it is lit.
            nodes["GlowLeft"].GetComponent<MeshRenderer>().sharedMaterial = heat[0];
            nodes["GlowRight"].GetComponent<MeshRenderer>().sharedMaterial = heat[1];

            string[] sides = { "left", "right" };
            for (int i = 0; i < 2; i++)
            {
                asset.TryAnchor($"tray_{sides[i]}_min", out Vector3 lo, out _);
                asset.TryAnchor($"tray_{sides[i]}_max", out Vector3 hi, out _);
                // Min and Max sort the two anchors per axis, so they may mark any pair of opposite
                // corners. For example, lo (0.3, 0.9, 0.1) and hi (0.1, 0.9, 0.4) give min (0.1,
                // 0.9, 0.1) and max (0.3, 0.9, 0.4).
                trayMin[i] = Vector3.Min(lo, hi);
                trayMax[i] = Vector3.Max(lo, hi);
                asset.TryAnchor($"lamp_{sides[i]}_under", out lampUnder[i], out _);
            }

            asset.TryAnchor("bar_left", out Vector3 start, out Vector3 facing);
            asset.TryAnchor("bar_right", out Vector3 end, out _);
            // Moves the start 2 mm along the anchor's facing, so the fill sits just off the panel
            // surface.
            barStart = start + facing * 0.002f;
            // Along the panel's long axis: the fill grows out from the left end.
            barAxis = (end - start).normalized;
            // Animate scales the fill to barLength times the mark, so a mark of 1 spans the whole
            // distance from bar_left to bar_right.
            barLength = (end - start).magnitude;
            barFill = VisualKit.Part(parent, PrimitiveType.Cube, bar.MaterialForPart,
                barStart, Vector3.one).transform;
            // Turns the cube's local z toward facing, which matches the 0.002 depth that Animate
            // gives the fill.
            barFill.localRotation = Quaternion.LookRotation(facing, Vector3.up);
        }
        else
        {
            // BuildStandIn writes the tray corners and lamp points into the arrays passed to it.
            fan = BuildStandIn(trayMin, trayMax, lampUnder);
            barStart = new Vector3(0.5f, 1.06f, 0.23f);
            barAxis = Vector3.right;
            barLength = 0.24f;
            barFill = VisualKit.Part(parent, PrimitiveType.Cube, bar.MaterialForPart,
                barStart, Vector3.one).transform;
        }
        NoShadows(barFill.gameObject);

        // The spinner turns the fan node about its local forward axis, with 540 passed as its
        // rate.
        this.fan = new Spinner(fan, Vector3.forward, 540);

        for (int i = 0; i < 2; i++)
        {
            Vector3 min = trayMin[i];
            Vector3 max = trayMax[i];
            Vector3 floor = (min + max) / 2;
            Vector2 size = new(max.x - min.x, max.z - min.z);

            Transform layer = Box(parent, layerMat,
                floor.x, floor.y, floor.z, size.x, 0.01f, size.y).transform;
            NoShadows(layer.gameObject);
            // Hidden until Animate decides paste is laid.
            layer.gameObject.SetActive(false);
            trays[i] = new Tray { Layer = layer, Floor = floor, Size = size };

            haze[i] = new Smoke(parent, SmokeKind.Steam, floor + new Vector3(0, 0.03f, 0),
                0.35f, 0.12f, 3, Mathf.Min(size.x, size.y) * 0.35f, 20);
            // Placed 6 cm below the lamp anchor. The entry is null if MakeLight failed, and
            // Animate checks for that.
            lights[i] = MakeLight(parent, lampUnder[i] + new Vector3(0, -0.06f, 0));
        }

        // A single film sits slightly above and behind the first tray's centre. Animate sets its
        // scale and alpha.
        film = Ball(parent, filmMat, 0, 0, 0, 1).transform;
        film.localPosition = trays[0].Floor + new Vector3(0, 0.0125f, -0.037f);
        NoShadows(film.gameObject);
        film.gameObject.SetActive(false);

        // Puts everything into the idle look at once: bar hidden, plates cold, lights off, no
        // layer and no heaps.
        Animate(MachineState.Idle, 0, 0, 0, 0);
    }

    // Materials.
    private static readonly Color MorphinePaste = new(0.80f, 0.55f, 0.24f);
    private static readonly Color MorphinePowder = new(0.96f, 0.92f, 0.80f);
    /// <summary>
    /// Animate uses the heroin colours only when Batch names heroin. Any other drug gets the
    /// morphine colours.
    /// </summary>
    private static readonly Color HeroinPaste = new(0.42f, 0.25f, 0.12f);
    private static readonly Color HeroinPowder = new(0.55f, 0.38f, 0.24f);
    /// <summary>
    /// Animate blends the plate glow between LampOff and LampHeat by the heat value.
    /// </summary>
    private static readonly Color LampOff = new(0.42f, 0.24f, 0.08f);
    private static readonly Color LampHeat = new(1.0f, 0.50f, 0.12f);
    private static readonly Color BarColor = new(0.30f, 1.0f, 0.45f);

    // Opacity of the purifier solution and the sizes of the heaps shown
    // while purifying and once finished.
    private const float FilmAlpha = 0.55f;
    /// <summary>
    /// Scales passed to Props.Make for each heap: the smaller one while purifying, the larger one
    /// for finished stock.
    /// </summary>
    private const float PurifyHeap = 0.06f;
    private const float FinishedHeap = 0.10f;

    private readonly Material layerMat;
    private readonly Material filmMat;   // purifier solution over the tray
    private readonly Transform film;
    /// <summary>
    /// The "drug|purify" key of the heaps now built, or null when none are shown. It starts as
    /// null, which matches the idle state, so nothing is built until heaps are wanted.
    /// </summary>
    private string heapsOf;

    private readonly Spinner fan;
    private readonly Lamp bar;
    private readonly Transform barFill;
    private readonly Vector3 barStart;
    private readonly Vector3 barAxis;
    private readonly float barLength;
    private readonly Tray[] trays = new Tray[2];
    private readonly List<Transform> heaps = new();
    private readonly Material[] heat = new Material[2];
    private readonly Light[] lights = new Light[2];
    private readonly Smoke[] haze = new Smoke[2];

    /// <summary>
    /// Ordinal and case-insensitive. Two nulls count as equal, and a null never equals a string.
    /// </summary>
    private static bool Same(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>The drug fortified by one of the recipes, not the recipe's id.</summary>
    private static bool IsDrug(string id)
    {
        if (id == null)
        {
            return false;
        }

        // Matches only recipe values, which are the products. An id that appears only as a recipe
        // key returns false.
        foreach (KeyValuePair<string, string> recipe in Systems.QualityRules.PurifyRecipes)
        {
            if (Same(id, recipe.Value))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The drug the station is working on and whether it is reduction,
    /// purification or finished stock. Reduction names its product in
    /// Program; purification names the recipe, whose key is the input.
    /// </summary>
    private (string Drug, bool Purify) Batch(MachineState state)
    {
        string drug = null;
        bool? purify = null;

        // These two fixed programs are reductions, and each names its own product.
        if (Same(Program, "opioidmod:morphine-finishing"))
        {
            purify = false;
            drug = "opioidmod:morphine";
        }
        else if (Same(Program, "opioidmod:heroin-finishing"))
        {
            purify = false;
            drug = "opioidmod:heroin";
        }
        else if (Program != null)
        {
            // Any other program that matches a recipe key is a purification of that recipe's
            // product. An unknown program leaves both the drug and the job unset.
            foreach (KeyValuePair<string, string> recipe in Systems.QualityRules.PurifyRecipes)
            {
                if (Same(Program, recipe.Key))
                {
                    purify = true;
                    drug = recipe.Value;
                    break;
                }
            }
        }

        // Finished stock waits in the output tray, but only once its drug is
        // actually there.
        if (state == MachineState.Done && IsDrug(Output))
        {
            drug = Output;
            // ??= keeps a job that Program already chose. Otherwise any output other than plain
            // morphine or heroin counts as purified. For example, a null Program with Output
            // morphine in Done gives morphine as a reduction.
            purify ??= !Same(Output, "opioidmod:morphine") && !Same(Output, "opioidmod:heroin");
        }

        // The defaults guarantee a drug for Animate: when nothing matched, morphine as a
        // reduction.
        return (drug ?? "opioidmod:morphine", purify ?? false);
    }

    // Rebuilds the heaps only when the drug or the job changes.
    private void ShowHeaps(string drug, bool purify)
    {
        // For example "opioidmod:heroin|True". A null drug gives a null key, so repeated calls
        // with nothing to show return at once.
        string key = drug == null ? null : $"{drug}|{purify}";
        if (key == heapsOf)
        {
            return;
        }

        foreach (Transform heap in heaps)
        {
            // Heaps already destroyed elsewhere compare equal to null under Unity's equality and
            // are skipped.
            if (heap != null)
            {
                UnityEngine.Object.Destroy(heap.gameObject);
            }
        }
        heaps.Clear();
        // The key is recorded before the null-drug return, so a cleared state is remembered as
        // well.
        heapsOf = key;

        if (drug == null)
        {
            return;
        }

        List<(Vector3 At, float Yaw, float Scale)> layout = new();
        if (purify)
        {
            // Two heaps on the first tray.
            Vector3 bowl = trays[0].Floor;
            // The two purification heaps sit 7.5 cm apart along z, and the second is turned 40
            // degrees.
            layout.Add((bowl + new Vector3(0, 0.0129f, 0.0009f), 0, PurifyHeap));
            layout.Add((bowl + new Vector3(0, 0.0129f, -0.0741f), 40, PurifyHeap));
        }
        else
        {
            // Two clusters on each tray.
            foreach (Tray tray in trays)
            {
                layout.Add((tray.Floor + new Vector3(tray.Size.x * -0.2f, 0.017f, tray.Size.y * 0.15f), 0, FinishedHeap));
                layout.Add((tray.Floor + new Vector3(tray.Size.x * 0.18f, 0.017f, tray.Size.y * -0.12f), 130, FinishedHeap));
            }
        }

        foreach ((Vector3 at, float yaw, float scale) in layout)
        {
            // A failed Make is skipped, so heaps holds only props that were made. The key is
            // already recorded, so a failure is not retried until the key changes.
            Transform made = Machines.Loading.Props.Make(drug, scale, Root.transform, Root.layer, out _);
            if (made == null)
            {
                continue;
            }

            made.localPosition = at;
            made.localRotation = Quaternion.Euler(0, yaw, 0);
            heaps.Add(made);
        }
    }

    /// <summary>
    /// The light is created disabled with zero intensity. Animate turns it on while a plate is hot.
    /// On an exception it logs a warning and returns null.
    /// </summary>
    private static Light MakeLight(Transform parent, Vector3 at)
    {
        try
        {
            GameObject go = new("HeatLight");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = LampHeat;
            light.range = 0.9f;
            light.intensity = 0;
            light.shadows = LightShadows.None;
            light.enabled = false;
            return light;
        }
        catch (Exception e)
        {
            Log.Warning("Finishing Station: no heat light (" + e.Message + ").");
            return null;
        }
    }

    /// <summary>The fallback: tray housing on four feet.</summary>
    private Transform BuildStandIn(Vector3[] trayMin, Vector3[] trayMax, Vector3[] lampUnder)
    {
        Transform parent = Root.transform;
        Material machineMat = VisualKit.Solid(new Color(0.74f, 0.77f, 0.80f), 0.65f);
        Material darkMat = VisualKit.Solid(new Color(0.34f, 0.36f, 0.40f), 0.45f);

        // The table top has four dark legs under its corners.
        Box(parent, machineMat, 0, 0.86f, 0, 1.60f, 0.05f, 0.80f);
        foreach (float x in new[] { -0.74f, 0.74f })
        {
            foreach (float z in new[] { -0.34f, 0.34f })
            {
                Column(parent, darkMat, x, 0, z, 0.05f, 0.84f);
            }
        }

        float[] centres = { -0.44f, 0.10f };
        for (int i = 0; i < 2; i++)
        {
            float cx = centres[i];
            Box(parent, machineMat, cx, 0.892f, 0.02f, 0.46f, 0.02f, 0.36f);
            trayMin[i] = new Vector3(cx - 0.21f, 0.905f, -0.14f);
            trayMax[i] = new Vector3(cx + 0.21f, 0.905f, 0.18f);
            // An overhead hood with a glowing strip just beneath it. The strip uses heat[i], so it
            // glows like the model's plates.
            Box(parent, darkMat, cx, 1.45f, 0.02f, 0.46f, 0.08f, 0.36f);
            Box(parent, heat[i], cx, 1.405f, 0.02f, 0.42f, 0.012f, 0.32f);
            // The light ends up 6 cm lower, at 1.34, after the constructor's offset.
            lampUnder[i] = new Vector3(cx, 1.40f, 0.02f);
        }

        // Blades radiating from the hub.
        Transform fan = Group(parent, "Fan", new Vector3(0.58f, 1.42f, -0.33f));
        for (int i = 0; i < 4; i++)
        {
            // The blades are spaced 45 degrees apart, at 10, 55, 100 and 145 degrees. Each box is
            // centred on the hub, so every blade reaches both sides of it.
            Box(fan, machineMat, 0, 0, 0, 0.26f, 0.05f, 0.008f, new Vector3(0, 0, i * 45 + 10));
        }
        return fan;
    }

    public override void Animate(
        MachineState state, float progress, float stateTime, float time, float dt)
    {
        bool live = state == MachineState.Starting || state == MachineState.Running;
        // While Starting, ramp eases in over 2.5 seconds of state time; 1.25 s in, it is
        // Ease(0.5). Every other state uses 1.
        float ramp = state == MachineState.Starting ? Ease(stateTime / 2.5f) : 1;
        (string drug, bool purify) = Batch(state);
        bool heroin = Same(drug, "opioidmod:heroin");

        // Progress bar: fills while working, blinks when the job is done.
        float mark = state switch
        {
            MachineState.Starting => 0.02f,
            MachineState.Running => Mathf.Max(0.02f, progress),
            MachineState.Done => 1,
            _ => 0,
        };
        // When Done, the bar blinks between full and 30 percent brightness. Otherwise it is fully
        // lit whenever the mark is above zero.
        bar.Set(state == MachineState.Done
            ? (MachineRig.Blink(time, 1.2f) ? 1f : 0.3f)
            : (mark > 0 ? 1f : 0));
        barFill.gameObject.SetActive(mark > 0);
        barFill.localScale = new Vector3(barLength * mark, 0.012f, 0.002f);
        barFill.localPosition = barStart + barAxis * (barLength * mark / 2);

        for (int i = 0; i < 2; i++)
        {
            // While Starting, a plate flickers: it reaches the full ramp when the Perlin sample is
            // above 0.35 and 20 percent of it otherwise. While Running, it swings between 0.7 and
            // 1.0, with each plate out of phase.
            float heat = state switch
            {
                MachineState.Starting =>
                    ramp * (Mathf.PerlinNoise(time * 9, i * 3.7f) > 0.35f ? 1 : 0.2f),
                MachineState.Running => 0.85f + 0.15f * Mathf.Sin(time * 1.3f + i),
                _ => 0,
            };
            // Emission is LampHeat scaled by 2.5 times heat, so a hot plate glows brighter than
            // its base colour.
            VisualKit.SetGlow(this.heat[i], Color.Lerp(LampOff, LampHeat, heat), LampHeat * (heat * 2.5f));
            if (lights[i] != null)
            {
                // The 0.01 threshold keeps the light disabled whenever heat is zero.
                lights[i].enabled = heat > 0.01f;
                lights[i].intensity = heat * 1.2f;
            }
            // Reduction steams both plates, purification only the first.
            bool hazed = state == MachineState.Running && (!purify || i == 0);
            haze[i].Tick(dt, hazed ? 10 : 0);
        }
        fan.Tick(dt, live ? ramp : 0);

        // Paste laid on the plates while it reduces, drying as it goes.
        bool laid = !purify && state != MachineState.Idle;
        // The paste spreads out with the ramp while Starting and lies at full size otherwise.
        float settle = state == MachineState.Starting ? ramp : 1;
        if (laid)
        {
            Color thick = heroin ? HeroinPaste : MorphinePaste;
            Color dry = heroin ? HeroinPowder : MorphinePowder;
            // While Running, the paste fades toward its powder colour by eased progress. Done
            // shows pure powder, and Starting shows thick paste.
            VisualKit.SetBaseColor(layerMat, state switch
            {
                MachineState.Running => Color.Lerp(thick, dry, Ease(progress)),
                MachineState.Done => dry,
                _ => thick,
            });
        }

        // The layer is a little thicker once the job is done.
        float thickness = state == MachineState.Done ? 0.014f : 0.010f;
        foreach (Tray tray in trays)
        {
            // SetActive is called only when the state differs.
            if (tray.Layer.gameObject.activeSelf != laid)
            {
                tray.Layer.gameObject.SetActive(laid);
            }
            if (!laid)
            {
                continue;
            }
            float across = Mathf.Max(0.05f, settle) * 0.92f;
            tray.Layer.localScale = new Vector3(tray.Size.x * across, thickness, tray.Size.y * across);
            // Raised by half its thickness plus 3 mm, so the slab's underside sits just above the
            // floor.
            tray.Layer.localPosition = tray.Floor + new Vector3(0, thickness / 2 + 0.003f, 0);
        }

        // Heaps: while it purifies, and once finished stock is in the tray.
        bool heaped = state == MachineState.Done || (purify && live);
        // Passing null clears any heaps. They show while purifying in Starting or Running, and in
        // Done for either job.
        ShowHeaps(heaped ? drug : null, purify);

        // Purification solution over the first tray, fading as it works.
        float wet = purify switch
        {
            false => 0,
            _ when state == MachineState.Starting => FilmAlpha,
            _ when state == MachineState.Running => FilmAlpha * (1 - Ease(progress)),
            _ => 0,
        };
        // Wet is 0.55 while Starting and 0.55 × (1 − Ease(progress)) while Running. Near the end
        // of the run it falls below 0.02 and the film hides.
        bool showFilm = wet > 0.02f;
        if (film.gameObject.activeSelf != showFilm)
        {
            film.gameObject.SetActive(showFilm);
        }
        if (showFilm)
        {
            Color c = Content.PurifierTint;
            // The fade is carried in the alpha of the base colour.
            VisualKit.SetBaseColor(filmMat, new Color(c.r, c.g, c.b, wet));
            float spread = Mathf.Lerp(0.25f, 1f, settle);
            // The film grows from a quarter size to full size as settle rises.
            film.localScale = new Vector3(0.17f * spread, 0.006f, 0.22f * spread);
        }
    }
}
