using UnityEngine;

namespace OpioidMod.Visuals;

// The mod's item models, taken from the loaded item art when it is there and otherwise
// built from primitives.
internal static class Models
{
    public const string PoppyPodsName = "OpioidMod_OpiumPoppy_Model";

    // The harvest pod's height, and a shared size value used by several models.
    public const float HarvestPodHeight = 0.41f;
    public const float HarvestPodCentre = 0.2f;

    public static readonly Color PodGreen = new(0.56f, 0.64f, 0.45f);
    private static readonly Color PodDark = new(0.42f, 0.50f, 0.34f);
    private static readonly Color PodCrown = new(0.36f, 0.27f, 0.30f);
    private static readonly Color Stem = new(0.38f, 0.47f, 0.28f);
    public static readonly Color Syrup = new(0.32f, 0.56f, 0.30f);
    private static readonly Color Cap = new(0.12f, 0.12f, 0.14f);
    private static readonly Color Label = new(0.93f, 0.90f, 0.82f);
    private static readonly Color LabelStripe = new(0.30f, 0.60f, 0.34f);
    public static readonly Color Tin = new(0.56f, 0.60f, 0.66f); // brushed steel for the refining unit
    private static readonly Color TinLid = new(0.30f, 0.33f, 0.38f);
    private static readonly Color Crystal = new(0.84f, 0.86f, 0.90f);
    private static readonly Color PodDry = new(0.72f, 0.62f, 0.42f);     // dried poppy pods
    private static readonly Color PodDryDark = new(0.60f, 0.50f, 0.33f);
    private static readonly Color Leaf = new(0.44f, 0.57f, 0.47f);       // grass green poppy leaf
    private static readonly Color StemGreen = new(0.47f, 0.60f, 0.40f);
    private static readonly Color Bud = new(0.50f, 0.62f, 0.40f);        // closed bud, still green before it opens
    private static readonly Color Petal = new(0.86f, 0.16f, 0.14f);      // poppy red
    private static readonly Color FlowerHeart = new(0.12f, 0.10f, 0.12f);// the flower's dark centre
    private static readonly Color Kraft = new(0.74f, 0.61f, 0.43f);
    private static readonly Color KraftDark = new(0.60f, 0.48f, 0.32f);
    public static readonly Color BasePaste = new(0.80f, 0.56f, 0.26f);  // crude base, warm amber
    private static readonly Color Drum = new(0.92f, 0.93f, 0.95f);      // white chemical drum
    private static readonly Color DrumBand = new(0.25f, 0.45f, 0.75f);
    private static readonly Color Sack = new(0.88f, 0.85f, 0.78f);      // paper filler sack
    private static readonly Color HazardYellow = new(0.95f, 0.78f, 0.10f);
    private static readonly Color Ink = new(0.12f, 0.12f, 0.14f);
    public static readonly Color OxyBlue = new(0.45f, 0.68f, 0.92f);
    public static readonly Color PercWhite = new(0.97f, 0.96f, 0.92f);

    // Fresh poppy pods.
    public static GameObject PoppyPods()
    {
        // The art model is used whenever it is returned; the primitive bundle is built only when
        // that call gives null.
        return ItemModels.Item("PodsFresh", PoppyPodsName) ?? PodBundle(PoppyPodsName, PodGreen, PodDark);
    }

    // The same pods gone brown and dry.
    public static GameObject DriedPods()
    {
        return ItemModels.Item("PodsDried", "OpioidMod_DriedPods_Model")
               ?? PodBundle("OpioidMod_DriedPods_Model", PodDry, PodDryDark);
    }

    // Poppy pods: a big pod at the centre with two smaller pods off to the sides, so it
    // reads as a cluster of pods rather than one. Shared by the fresh and dried bundles.
    private static GameObject PodBundle(string name, Color main, Color second)
    {
        GameObject root = new(name);
        Transform t = root.transform;

        // Positions and angles are fixed, so every bundle looks the same.
        Pod(t, new Vector3(0f, 0f, 0.05f), Vector3.zero, 1f, main);
        Pod(t, new Vector3(-0.20f, 0.13f, -0.16f), new Vector3(0f, 25f, 82f), 0.85f, second);
        Pod(t, new Vector3(0.22f, 0.12f, -0.12f), new Vector3(0f, -30f, -78f), 0.8f, main);

        return root;
    }

    // One bulbous pod: a round body with a short stem and a flat top that is ringed by
    // raised spokes, which is what a capsule pod looks like from above.
    private static void Pod(Transform parent, Vector3 position, Vector3 euler, float size, Color body)
    {
        GameObject pod = new("Pod");
        pod.transform.SetParent(parent, false);
        pod.transform.localPosition = position;
        pod.transform.localEulerAngles = euler;
        // Scaling the pod's root scales every part and offset inside it together, so one size
        // value resizes the whole pod.
        pod.transform.localScale = Vector3.one * size;
        Transform t = pod.transform;

        Material stemMat = VisualKit.Solid(Stem, 0.1f);
        Material bodyMat = VisualKit.Solid(body, 0.15f);

        // The stem is 0.08 tall, from 0 to 0.08. The body sphere centred at 0.22 reaches up to
        // 0.39, where the crown sits.
        VisualKit.Part(t, PrimitiveType.Cylinder, stemMat, new Vector3(0f, 0.04f, 0f), new Vector3(0.05f, 0.04f, 0.05f));
        VisualKit.Part(t, PrimitiveType.Sphere, bodyMat, new Vector3(0f, 0.22f, 0f), new Vector3(0.30f, 0.34f, 0.30f));

        // The pod's flat crown, with the spokes around the edge.
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(PodCrown, 0.1f),
            new Vector3(0f, 0.395f, 0f), new Vector3(0.17f, 0.012f, 0.17f));

        // Each cube crosses the whole crown, so 8 cubes turned 22.5 degrees apart cover 180
        // degrees and give 16 evenly spaced spoke ends.
        for (int i = 0; i < 8; i++)
        {
            VisualKit.Part(t, PrimitiveType.Cube, VisualKit.Solid(PodCrown, 0.1f),
                new Vector3(0f, 0.405f, 0f), new Vector3(0.012f, 0.012f, 0.19f), new Vector3(0f, i * 22.5f, 0f));
        }
    }

    // A poppy plant at a chosen growth from 0 (just planted) up to 1. Each stalk carries a bud
    // from 0.4, an open flower from 0.7, and a pod once the plant is fully grown.
    //
    // When the item art is present the plant is built from its parts; otherwise it falls back
    // to the primitives in PoppyPlantPrimitive.
    public static GameObject PoppyPlant(float growth, bool fullyGrown)
    {
        // This only asks whether the art is available. Inside the modelled path, any single piece
        // that comes back null is skipped, not replaced by a primitive.
        return ItemModels.Available ? PoppyPlantModelled(growth, fullyGrown) : PoppyPlantPrimitive(growth, fullyGrown);
    }

    // The plant from the item art: a ring of leaves at the ground, then stalks with a bud,
    // a flower or a pod on top.
    private static GameObject PoppyPlantModelled(float growth, bool fullyGrown)
    {
        // Clamping keeps the leaf and stalk counts below in range: growth 0 gives 4 leaves, 0.5
        // gives 6 and 1 gives 8.
        growth = Mathf.Clamp01(growth);
        // The name includes the clamped growth to two decimals, for example
        // OpioidMod_PoppyPlant_0.50.
        GameObject root = new($"OpioidMod_PoppyPlant_{growth:0.00}");
        Transform t = root.transform;

        int leaves = 4 + Mathf.RoundToInt(growth * 4f);
        for (int i = 0; i < leaves; i++)
        {
            // Leaves are spread evenly with a 15 degree start, and every odd leaf is turned 12
            // degrees further so the ring does not look regular.
            float degrees = i * 360f / leaves + 15f + (i % 2) * 12f;
            float radians = degrees * Mathf.Deg2Rad;
            Transform leaf = ItemModels.Piece("Leaf", t, "Leaf");
            if (leaf == null) continue;
            // Odd leaves sit slightly higher and tilt a little more, so neighbouring leaves
            // overlap instead of cutting through each other.
            leaf.localPosition = new Vector3(
                Mathf.Sin(radians) * 0.010f,
                0.012f + 0.004f * (i % 2),
                Mathf.Cos(radians) * 0.010f);
            leaf.localRotation = Quaternion.Euler(-6f - 6f * (i % 2), degrees, 0f);
            // Leaves grow with the plant and vary by index: at growth 1 the scales run 1.15, 1.23
            // and 1.31.
            leaf.localScale = Vector3.one * (0.55f + 0.6f * growth + 0.08f * (i % 3));
        }

        // A fully grown plant always has three stalks. Otherwise it has 1 below growth 0.5, 2 from
        // 0.5, and 3 only at exactly 1.
        int stalks = fullyGrown ? 3 : 1 + Mathf.FloorToInt(growth * 2f);
        float stalkHeight = 0.18f + 0.7f * growth;
        for (int s = 0; s < stalks; s++)
        {
            // Stalks are centred around x = 0 with 0.07 between them, so three stalks sit at
            // -0.07, 0 and 0.07.
            float offset = stalks == 1 ? 0f : (s - (stalks - 1) / 2f) * 0.07f;
            // Even stalks lean forward and odd ones lean back, so the heads do not line up in a
            // row.
            float lean = s % 2 == 0 ? 0.02f : -0.03f;
            // Each later stalk is 12% shorter. At growth 1 the heights are 0.88, 0.774 and 0.669.
            float height = stalkHeight * (1f - 0.12f * s);
            Vector3 foot = new(offset, 0f, lean);
            // The x tilt is the lean in degrees, 2 or -3. The z tilt turns outer stalks away from
            // the middle, 4.2 degrees at an offset of 0.07.
            Quaternion slant = Quaternion.Euler(lean * 100f, 0f, -offset * 60f);

            // A thin stalk from the root up to the head.
            Transform stick = ItemModels.Piece("Stem", t, "Stalk");
            if (stick != null)
            {
                stick.localPosition = foot;
                stick.localRotation = slant;
                stick.localScale = new Vector3(1f, height, 1f);
            }

            // At the top of the stalk: a pod once the plant is fully grown, the open flower once
            // it has flowered, or a bud before that.
            Vector3 top = foot + slant * new Vector3(0f, height, 0f);
            // Fully grown is checked first, so a grown plant shows pods whatever its growth value
            // is.
            if (fullyGrown)
            {
                // Pods alternate between the unripe and ripe pieces from stalk to stalk.
                Transform pod = ItemModels.Piece(s % 2 == 0 ? "Pod" : "PodRipe", t, "Pod");
                if (pod != null)
                {
                    // The pod is dropped 0.03 so it sits over the stalk's tip rather than floating
                    // above it.
                    pod.localPosition = top - new Vector3(0f, 0.03f, 0f);
                    pod.localRotation = slant * Quaternion.Euler(0f, s * 40f, 0f);
                    pod.localScale = Vector3.one * 0.42f;
                }
            }
            else if (growth >= 0.7f)
            {
                Transform flower = ItemModels.Piece("Flower", t, "Flower");
                if (flower != null)
                {
                    flower.localPosition = top;
                    flower.localRotation = slant * Quaternion.Euler(0f, s * 50f, 0f);
                    flower.localScale = Vector3.one * (0.85f + 0.3f * growth);
                }
            }
            else if (growth >= 0.4f)
            {
                // The still-green bud, hanging turned over a little.
                Transform bud = ItemModels.Piece("Bud", t, "Bud");
                if (bud != null)
                {
                    bud.localPosition = top;
                    bud.localRotation = slant * Quaternion.Euler(0f, 0f, -35f);
                }
            }
        }

        return root;
    }

    // The same plant built from primitives, used when the item art cannot be loaded.
    private static GameObject PoppyPlantPrimitive(float growth, bool fullyGrown)
    {
        growth = Mathf.Clamp01(growth);
        GameObject root = new($"OpioidMod_PoppyPlant_{growth:0.00}");
        Transform t = root.transform;
        Material leaf = VisualKit.Solid(Leaf, 0.1f);

        // This fallback has fewer leaves than the modelled plant: 3 at growth 0, up to 6 at growth
        // 1.
        int leaves = 3 + Mathf.RoundToInt(growth * 3f);
        for (int i = 0; i < leaves; i++)
        {
            float angle = i * 360f / leaves + 15f;
            float radians = angle * Mathf.Deg2Rad;
            // The leaves spread outward as the plant grows, from 0.07 to 0.12 from the centre.
            float spread = 0.07f + 0.05f * growth;
            VisualKit.Part(t, PrimitiveType.Sphere, leaf,
                new Vector3(Mathf.Sin(radians) * spread, 0.03f + 0.015f * (i % 2), Mathf.Cos(radians) * spread),
                new Vector3(0.06f, 0.012f, 0.16f + 0.08f * growth),
                new Vector3(-22f, angle, 0f));
        }

        int stalks = fullyGrown ? 3 : 1 + Mathf.FloorToInt(growth * 2f);
        Material stalkMat = VisualKit.Solid(StemGreen, 0.1f);
        float stalkHeight = 0.18f + 0.7f * growth;
        for (int s = 0; s < stalks; s++)
        {
            float offset = stalks == 1 ? 0f : (s - (stalks - 1) / 2f) * 0.07f;
            float lean = s % 2 == 0 ? 0.02f : -0.03f;
            float height = stalkHeight * (1f - 0.12f * s);
            float tilt = offset * 60f;
            Vector3 foot = new(offset, 0f, lean);
            Quaternion slant = Quaternion.Euler(lean * 100f, 0f, -tilt);

            // A Unity cylinder is 2 units tall, so a y scale of half the height gives the full
            // length. Placing its centre at half the height along the slant puts its base at the
            // foot.
            VisualKit.Part(t, PrimitiveType.Cylinder, stalkMat,
                    foot + slant * new Vector3(0f, height * 0.5f, 0f),
                    new Vector3(0.022f, height * 0.5f, 0.022f), slant.eulerAngles)
.name = "Stalk";

            Vector3 top = foot + slant * new Vector3(0f, height, 0f);
            if (fullyGrown)
            {
                // Pod() names its object "Pod", which is what RemoveStalksAndPods looks for.
                Pod(t, top - new Vector3(0f, 0.03f, 0f), new Vector3(0f, s * 40f, 0f), 0.42f,
                    s % 2 == 0 ? PodGreen : PodDark);
            }
            else if (growth >= 0.7f)
            {
                Flower(t, top);
            }
            else if (growth >= 0.4f)
            {
                // The still-green bud, hanging turned over a little.
                VisualKit.Part(t, PrimitiveType.Sphere, VisualKit.Solid(Bud, 0.15f),
                    top + new Vector3(0.02f, -0.01f, 0f), new Vector3(0.05f, 0.07f, 0.05f),
                    new Vector3(0f, 0f, -35f));
            }
        }

        return root;
    }

    // The poppy's flower: four red petals and a small dark centre on top of the stalk.
    private static void Flower(Transform parent, Vector3 top)
    {
        Material petal = VisualKit.Solid(Petal, HarvestPodCentre);
        for (int i = 0; i < 4; i++)
        {
            float angle = i * 90f + 20f;
            float radians = angle * Mathf.Deg2Rad;
            VisualKit.Part(parent, PrimitiveType.Sphere, petal,
                top + new Vector3(Mathf.Sin(radians) * 0.045f, 0.02f, Mathf.Cos(radians) * 0.045f),
                new Vector3(0.1f, 0.018f, 0.08f), new Vector3(-25f, angle, 0f));
        }
        VisualKit.Part(parent, PrimitiveType.Sphere, VisualKit.Solid(FlowerHeart, HarvestPodCentre),
            top + new Vector3(0f, 0.03f, 0f), Vector3.one * 0.035f);
    }

    // Removes the stalks and pods from a plant model.
    public static void RemoveStalksAndPods(GameObject plant)
    {
        // This walks backwards because DestroyImmediate removes the child at once and shifts the
        // indices after it. Only direct children named "Stalk" or "Pod" go; leaves, flowers and
        // buds stay.
        for (int i = plant.transform.childCount - 1; i >= 0; i--)
        {
            GameObject child = plant.transform.GetChild(i).gameObject;
            if (child.name == "Stalk" || child.name == "Pod") UnityEngine.Object.DestroyImmediate(child);
        }
    }

    // A single pod on a stalk of the given height, the ripe pod when darker is set.
    public static GameObject HarvestPod(float stalk, bool darker)
    {
        if (ItemModels.Available)
        {
            GameObject livePart = new("OpioidMod_HarvestPod");

            Transform s = ItemModels.Piece("Stem", livePart.transform, "Stalk");
            // Only the stem's height follows the stalk length. The 2.05 x and z widen the art stem
            // to suit a single pod.
            if (s != null) s.localScale = new Vector3(2.05f, stalk, 2.05f);

            Transform p = ItemModels.Piece(darker ? "PodRipe" : "Pod", livePart.transform, "Pod");
            // The pod sits 0.02 below the stalk's top so the two meet without a gap.
            if (p != null) p.localPosition = new Vector3(0f, stalk - 0.02f, 0f);

            return livePart;
        }

        GameObject model = new("OpioidMod_HarvestPod");
        Transform t = model.transform;

        // The same half-height rule as the plant stalks: the cylinder runs from 0 up to the stalk
        // length.
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(StemGreen, 0.1f),
            new Vector3(0f, stalk / 2f, 0f), new Vector3(0.045f, stalk / 2f, 0.045f));

        Pod(t, new Vector3(0f, stalk - 0.02f, 0f), Vector3.zero, 1f, darker ? PodDark : PodGreen);

        return model;
    }

    // Loose poppy heads gathered up, three of them overlapping.
    public static GameObject PodHeads()
    {
        GameObject root = new("OpioidMod_PodHeads_Model");
        Transform t = root.transform;

        Pod(t, new Vector3(-0.09f, 0.06f, 0.01f), new Vector3(0f, 0f, 8f), 0.75f, PodGreen);
        Pod(t, new Vector3(0.08f, 0f, -0.03f), new Vector3(0f, 40f, -6f), 0.8f, PodDark);
        Pod(t, new Vector3(0f, 0.12f, 0.07f), new Vector3(6f, 75f, 0f), 0.7f, PodGreen);

        return root;
    }

    // A kraft paper seed pouch with a folded top and a poppy printed on its front.
    public static GameObject SeedPacket()
    {
        GameObject root = new("OpioidMod_SeedPacket_Model");
        Transform t = root.transform;

        VisualKit.Part(t, PrimitiveType.Cube, VisualKit.Solid(Kraft, 0.1f),
            new Vector3(0f, 0.21f, 0f), new Vector3(0.30f, 0.42f, 0.05f));
        VisualKit.Part(t, PrimitiveType.Cube, VisualKit.Solid(KraftDark, 0.1f),
            new Vector3(0f, 0.435f, 0f), new Vector3(0.30f, 0.04f, 0.056f));

        Material seedMat = VisualKit.Solid(Petal, HarvestPodCentre);
        for (int i = 0; i < 4; i++)
        {
            float angle = (i * 90f + 45f) * Mathf.Deg2Rad;
            // The petals are laid flat against the front face. The face is at z = -0.025, since
            // the cube is 0.05 deep, so -0.027 puts them just in front.
            VisualKit.Part(t, PrimitiveType.Cylinder, seedMat,
                new Vector3(Mathf.Cos(angle) * 0.045f, 0.24f + Mathf.Sin(angle) * 0.045f, -0.027f),
                new Vector3(0.08f, 0.003f, 0.08f), new Vector3(90f, 0f, 0f));
        }
        // The flower's centre sits at -0.03, in front of the petals, so it is drawn over them.
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(FlowerHeart, HarvestPodCentre),
            new Vector3(0f, 0.24f, -0.03f), new Vector3(0.035f, 0.003f, 0.035f),
            new Vector3(90f, 0f, 0f));
        VisualKit.Part(t, PrimitiveType.Cube, VisualKit.Solid(StemGreen, 0.1f),
            new Vector3(0f, 0.13f, -0.027f), new Vector3(0.012f, 0.12f, 0.004f));

        return root;
    }

    // Wet base: a jar of amber paste, sealed with a cap and labelled.
    public static GameObject BotanicalExtract()
    {
        return ItemModels.Item("BotanicalExtract", "OpioidMod_BotanicalExtract_Model") ?? BotanicalExtractPrimitive();
    }

    internal static GameObject BotanicalExtractPrimitive()
    {
        GameObject root = new("OpioidMod_BotanicalExtract_Model");
        Transform t = root.transform;

        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(BasePaste, 0.6f),
            new Vector3(0f, 0.17f, 0f), new Vector3(0.34f, 0.17f, 0.34f));
        // The label's radius is a little larger than the jar's, 0.345 against 0.34, so it shows on
        // the outside.
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(Label, 0.1f),
            new Vector3(0f, 0.15f, 0f), new Vector3(0.345f, 0.06f, 0.345f));
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(Cap, 0.35f),
            new Vector3(0f, 0.36f, 0f), new Vector3(0.30f, 0.03f, 0.30f));

        return root;
    }

    // Refined agent base: a bottle of poppy syrup, still in its milky green.
    public static GameObject BotanicalAgent()
    {
        return ItemModels.Item("BotanicalAgent", "OpioidMod_BotanicalAgent_Model") ?? BotanicalAgentPrimitive();
    }

    internal static GameObject BotanicalAgentPrimitive()
    {
        GameObject root = new("OpioidMod_BotanicalAgent_Model");
        Transform t = root.transform;

        Material body = VisualKit.Solid(Syrup, 0.75f);
        VisualKit.Part(t, PrimitiveType.Cylinder, body,
            new Vector3(0f, 0.30f, 0f), new Vector3(0.32f, 0.30f, 0.32f));
        VisualKit.Part(t, PrimitiveType.Sphere, body,
            new Vector3(0f, 0.60f, 0f), new Vector3(0.32f, 0.14f, 0.32f));
        VisualKit.Part(t, PrimitiveType.Cylinder, body,
            new Vector3(0f, 0.70f, 0f), new Vector3(0.10f, 0.07f, 0.10f));
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(Cap, 0.35f),
            new Vector3(0f, 0.79f, 0f), new Vector3(0.12f, 0.04f, 0.12f));

        // Front label with a green stripe.
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(Label, 0.1f),
            new Vector3(0f, 0.30f, 0f), new Vector3(0.325f, 0.12f, 0.325f));
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(LabelStripe, 0.1f),
            new Vector3(0f, 0.30f, 0f), new Vector3(0.328f, 0.025f, 0.328f));

        return root;
    }

    // Purifying agent: the botanical agent's bottle in the purifier's tint.
    public static GameObject PurifyingAgent()
    {
        return ItemModels.Item("purifying_agent", "PurifyingAgent", "OpioidMod_PurifyingAgent_Model")
               ?? Content.Tinted(BotanicalAgent, Content.PurifierTint)();
    }

    // Refining unit: a squat brushed-steel canister with a label and a lid, with a handful
    // of crystals on top.
    public static GameObject RefineryAgent()
    {
        return ItemModels.Item("RefineryAgent", "OpioidMod_RefineryAgent_Model") ?? RefineryAgentPrimitive();
    }

    internal static GameObject RefineryAgentPrimitive()
    {
        GameObject root = new("OpioidMod_RefineryAgent_Model");
        Transform t = root.transform;

        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(Tin, 0.55f),
            new Vector3(0f, 0.15f, 0f), new Vector3(0.44f, 0.15f, 0.44f));
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(Label, 0.1f),
            new Vector3(0f, 0.14f, 0f), new Vector3(0.445f, 0.05f, 0.445f));
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(TinLid, 0.5f),
            new Vector3(0f, 0.315f, 0f), new Vector3(0.46f, 0.02f, 0.46f));

        Material crystal = VisualKit.Solid(Crystal, 0.8f);
        VisualKit.Part(t, PrimitiveType.Cube, crystal, new Vector3(0.05f, 0.36f, 0.03f),
            Vector3.one * 0.07f, new Vector3(20f, 35f, 10f));
        VisualKit.Part(t, PrimitiveType.Cube, crystal, new Vector3(-0.07f, 0.35f, -0.04f),
            Vector3.one * 0.055f, new Vector3(-15f, 70f, 25f));
        VisualKit.Part(t, PrimitiveType.Cube, crystal, new Vector3(0f, 0.35f, -0.09f),
            Vector3.one * 0.045f, new Vector3(40f, 10f, -20f));
        VisualKit.Part(t, PrimitiveType.Cube, crystal, new Vector3(-0.02f, 0.39f, 0f),
            Vector3.one * 0.05f, new Vector3(5f, 50f, 45f));

        return root;
    }

    // Pharma base: a sealed white chemical drum with a blue band.
    public static GameObject PharmaBase()
    {
        return ItemModels.Item("PharmaBase", "OpioidMod_PharmaBase_Model") ?? PharmaBasePrimitive();
    }

    private static GameObject PharmaBasePrimitive()
    {
        GameObject root = new("OpioidMod_PharmaBase_Model");
        Transform t = root.transform;

        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(Drum, 0.35f),
            new Vector3(0f, HarvestPodCentre, 0f), new Vector3(0.38f, HarvestPodCentre, 0.38f));
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(DrumBand, 0.3f),
            new Vector3(0f, HarvestPodCentre, 0f), new Vector3(0.385f, 0.06f, 0.385f));
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(DrumBand, 0.4f),
            new Vector3(0f, 0.42f, 0f), new Vector3(0.40f, 0.025f, 0.40f));

        return root;
    }

    // Tablet filler: a paper sack with a folded top and a blue label.
    public static GameObject TabletFiller()
    {
        return ItemModels.Item("TabletFiller", "OpioidMod_TabletFiller_Model") ?? TabletFillerPrimitive();
    }

    private static GameObject TabletFillerPrimitive()
    {
        GameObject root = new("OpioidMod_TabletFiller_Model");
        Transform t = root.transform;

        VisualKit.Part(t, PrimitiveType.Cube, VisualKit.Solid(Sack, 0.1f),
            new Vector3(0f, 0.22f, 0f), new Vector3(0.32f, 0.44f, 0.20f));
        VisualKit.Part(t, PrimitiveType.Cube, VisualKit.Solid(new Color(0.80f, 0.76f, 0.68f), 0.1f),
            new Vector3(0f, 0.46f, 0.02f), new Vector3(0.32f, 0.06f, 0.16f), new Vector3(-20f, 0f, 0f));
        // The label sits at -0.101, just outside the sack's front face at -0.10.
        VisualKit.Part(t, PrimitiveType.Cube, VisualKit.Solid(DrumBand, HarvestPodCentre),
            new Vector3(0f, 0.25f, -0.101f), new Vector3(0.22f, 0.12f, 0.005f));

        return root;
    }

    // Acetaminophen: a small white tablet jar with a red band and a white lid.
    public static GameObject Acetaminophen()
    {
        return ItemModels.Item("Acetaminophen", "OpioidMod_Acetaminophen_Model") ?? AcetaminophenPrimitive();
    }

    private static GameObject AcetaminophenPrimitive()
    {
        GameObject root = new("OpioidMod_Acetaminophen_Model");
        Transform t = root.transform;

        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(Drum, 0.45f),
            new Vector3(0f, 0.16f, 0f), new Vector3(0.30f, 0.16f, 0.30f));
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(new Color(0.85f, HarvestPodCentre, 0.18f), 0.3f),
            new Vector3(0f, 0.16f, 0f), new Vector3(0.305f, 0.07f, 0.305f));
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(Drum, 0.5f),
            new Vector3(0f, 0.34f, 0f), new Vector3(0.24f, 0.03f, 0.24f));

        return root;
    }

    // Synthetic feedstock: a grey-blue chemical container with a hazard ring.
    public static GameObject SyntheticFeedstock()
    {
        return ItemModels.Item("SyntheticFeedstock", "OpioidMod_SyntheticFeedstock_Model") ?? SyntheticFeedstockPrimitive();
    }

    private static GameObject SyntheticFeedstockPrimitive()
    {
        GameObject root = new("OpioidMod_SyntheticFeedstock_Model");
        Transform t = root.transform;

        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(new Color(0.60f, 0.63f, 0.67f), 0.6f),
            new Vector3(0f, 0.25f, 0f), new Vector3(0.30f, 0.25f, 0.30f));
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(HazardYellow, 0.3f),
            new Vector3(0f, 0.30f, 0f), new Vector3(0.305f, 0.05f, 0.305f));
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(Ink, 0.3f),
            new Vector3(0f, 0.30f, 0f), new Vector3(0.306f, 0.012f, 0.306f));
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(Ink, 0.5f),
            new Vector3(0f, 0.52f, 0f), new Vector3(0.10f, 0.03f, 0.10f));

        return root;
    }

    // Synthetic catalyst: a vial cluster with glowing liquid.
    public static GameObject SyntheticAgent()
    {
        return ItemModels.Item("SyntheticAgent", "OpioidMod_SyntheticAgent_Model") ?? SyntheticAgentPrimitive();
    }

    private static GameObject SyntheticAgentPrimitive()
    {
        GameObject root = new("OpioidMod_SyntheticAgent_Model");
        Transform t = root.transform;

        VisualKit.Part(t, PrimitiveType.Cube, VisualKit.Solid(Ink, 0.4f),
            new Vector3(0f, 0.03f, 0f), new Vector3(0.30f, 0.06f, 0.14f));
        for (int i = 0; i < 3; i++)
        {
            // The three vials sit at x = -0.09, 0 and 0.09.
            float x = -0.09f + i * 0.09f;
            VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Glow(new Color(0.20f, 0.85f, 0.95f), 0.6f),
                new Vector3(x, 0.17f, 0f), new Vector3(0.06f, 0.11f, 0.06f));
            VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(new Color(0.85f, 0.85f, 0.88f), 0.5f),
                new Vector3(x, 0.30f, 0f), new Vector3(0.065f, 0.02f, 0.065f));
        }

        return root;
    }

    // Narcan: a white box with an orange stripe beside a small canister with an orange nozzle.
    public static GameObject Narcan()
    {
        return ItemModels.Item("Narcan", "OpioidMod_Narcan_Model") ?? NarcanPrimitive();
    }

    private static GameObject NarcanPrimitive()
    {
        GameObject root = new("OpioidMod_Narcan_Model");
        Transform t = root.transform;

        VisualKit.Part(t, PrimitiveType.Cube, VisualKit.Solid(Drum, 0.3f),
            new Vector3(-0.06f, 0.14f, 0f), new Vector3(HarvestPodCentre, 0.28f, 0.07f));
        VisualKit.Part(t, PrimitiveType.Cube, VisualKit.Solid(new Color(0.95f, 0.45f, 0.10f), 0.3f),
            new Vector3(-0.06f, 0.18f, -0.036f), new Vector3(HarvestPodCentre, 0.06f, 0.004f));
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(Drum, 0.4f),
            new Vector3(0.11f, 0.07f, 0f), new Vector3(0.06f, 0.07f, 0.06f));
        VisualKit.Part(t, PrimitiveType.Cylinder, VisualKit.Solid(new Color(0.95f, 0.45f, 0.10f), 0.4f),
            new Vector3(0.11f, 0.17f, 0f), new Vector3(0.03f, 0.035f, 0.03f));

        return root;
    }

    // Refined batch: the extract's jar in a darker amber.
    public static GameObject RefinedBatch()
    {
        return ItemModels.Item("RefinedBatch", "OpioidMod_RefinedBatch_Model") ?? RefinedBatchPrimitive();
    }

    private static GameObject RefinedBatchPrimitive()
    {
        GameObject root = BotanicalExtractPrimitive();
        root.name = "OpioidMod_RefinedBatch_Model";
        // This reuses the extract's jar and only renames and recolours it.
        VisualKit.Recolor(root, new Color(0.62f, 0.44f, 0.30f));
        return root;
    }

    // Tablet blend: a frosted glass bowl with a blue strip across the top.
    public static GameObject TabletBlend()
    {
        return ItemModels.Item("TabletBlend", "OpioidMod_TabletBlend_Model") ?? TabletBlendPrimitive();
    }

    private static GameObject TabletBlendPrimitive()
    {
        GameObject root = new("OpioidMod_TabletBlend_Model");
        Transform t = root.transform;

        VisualKit.Part(t, PrimitiveType.Sphere, VisualKit.Glass(new Color(0.96f, 0.96f, 0.98f), 0.85f, 0.9f),
            new Vector3(0f, 0.13f, 0f), new Vector3(0.36f, 0.26f, 0.28f));
        VisualKit.Part(t, PrimitiveType.Cube, VisualKit.Solid(DrumBand, 0.3f),
            new Vector3(0f, 0.26f, 0f), new Vector3(0.20f, 0.03f, 0.04f));

        return root;
    }

    // One tablet, oblong for Percocet and round for the others.
    private static void Pill(Transform parent, Material m, Vector3 position, Vector3 euler, bool oblong)
    {
        if (oblong)
        {
            // The capsule is turned 90 degrees about z so it lies flat. The scale given to Part is
            // then replaced with an uneven one to flatten it into an oblong tablet.
            VisualKit.Part(parent, PrimitiveType.Capsule, m, position, new Vector3(0.035f, 0.035f, 0.035f), euler + new Vector3(0f, 0f, 90f))
                .transform.localScale = new Vector3(0.035f, 0.040f, 0.020f);
        }
        else
        {
            // The y scale of 0.008 makes the cylinder a thin disc.
            VisualKit.Part(parent, PrimitiveType.Cylinder, m, position, new Vector3(0.05f, 0.008f, 0.05f), euler);
        }
    }

    // A scattered pile of loose tablets in the given colour.
    public static GameObject PillPile(Color color, bool oblong)
    {
        GameObject root = new(oblong ? "OpioidMod_PercocetPills_Model" : "OpioidMod_OxyPills_Model");
        Transform t = root.transform;
        Material m = VisualKit.Solid(color, 0.45f);

        Vector3[] spots =
        {
            new(0f, 0.01f, 0f), new(0.055f, 0.01f, 0.020f), new(-0.05f, 0.01f, 0.030f),
            new(0.020f, 0.01f, -0.05f), new(-0.03f, 0.01f, -0.04f),
            // a couple stacked, so it is a pile and not a scatter
            new(0.010f, 0.027f, 0.010f), new(-0.02f, 0.030f, -0.005f)
        };
        for (int i = 0; i < spots.Length; i++)
        {
            // Each tablet is turned another 51 degrees so no two line up. The two stacked tablets,
            // indices 5 and 6, also tilt 12 degrees as if resting on the ones below.
            Pill(t, m, spots[i], new Vector3(i > 4 ? 12f : 0f, i * 51f, 0f), oblong);
        }

        return root;
    }
}
