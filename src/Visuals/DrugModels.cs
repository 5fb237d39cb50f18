/*
 * Builds the game objects that show each drug look, as a single loose piece, a small heap or a
 * fill for a box of a given size. Each public builder first tries the modelled path, which places
 * copies of a look's "Drug" mesh part from a model asset. When no asset is found it falls back to
 * primitive pieces built from meshes and materials made in code. All scatter comes from a seeded
 * xorshift `Rng` with fixed seeds, so the same look and size give the same layout on every call.
 * The modelled and primitive tablet builders share seeds and draw order, so both paths lay out
 * tablets on the same grid. Mesh reach values are measured once per look and kept in a static
 * cache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OpioidMod.Visuals
{
    /// <summary>
    /// A small xorshift generator. As a struct, each copy advances on its own, so every builder
    /// keeps it in one local variable and its draws follow one sequence per build.
    /// </summary>
    struct Rng
    {
        /// <summary>
        /// Must stay non-zero. Xorshift maps an all-zero state to zero, and from then on `Next`
        /// would return 0 forever.
        /// </summary>
        private uint state;

        public Rng(uint seed)
        {
            // A zero seed is replaced by a fixed non-zero constant to keep that rule. Every other
            // seed is used as given.
            state = seed == 0 ? 0x9E3779B9 : seed;
        }

        public float Next()
        {
            // Three shift-xor steps scramble the 32-bit state. Bits shifted past the top of the
            // uint are dropped.
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            // Keeps the top 24 bits and divides by 2^24, giving a value in [0, 1). The largest
            // result is (2^24 − 1) / 2^24, so 1 is never returned. 24 bits fit a float's
            // significand exactly.
            return (state >> 8) / (float)(1 << 24);
        }

        /// <summary>
        /// Linear map of `Next` onto [min, max). For example, Range(0, 360) with a draw of 0.5
        /// gives 180.
        /// </summary>
        public float Range(float min, float max) => min + (max - min) * Next();
    }

    static class DrugModels
    {
        /// <summary>
        /// X and Z are fractions of the fill's width and depth, and Size is a fraction of the
        /// shorter side. Shade indexes the three-entry shade array in `Chunks`, so it must be 0, 1
        /// or 2.
        /// </summary>
        struct ChunkSpot
        {
            public float X, Z, Size;
            public int Shade;

            public ChunkSpot(float x, float z, float size, int shade)
            {
                X = x; Z = z; Size = size; Shade = shade;
            }
        }

        /// <summary>
        /// X and Z are heap offsets that later get a spread factor, and Y is the resting height.
        /// TiltX and TiltZ are fixed tilts in degrees. The yaw is drawn at build time.
        /// </summary>
        struct PillSpot
        {
            public float X, Y, Z, TiltX, TiltZ;

            public PillSpot(float x, float y, float z, float tiltX, float tiltZ)
            {
                X = x; Y = y; Z = z; TiltX = tiltX; TiltZ = tiltZ;
            }
        }

        /// <summary>
        /// The public colours are each look's main colour, as returned by `Main`. The private ones
        /// are shading variants used only inside this class.
        /// </summary>
        public static readonly Color MorphineCream = new Color(0.95f, 0.90f, 0.77f);
        private static readonly Color MorphineClump = new Color(0.89f, 0.83f, 0.68f);

        public static readonly Color HeroinPowder = new Color(0.60f, 0.42f, 0.26f);
        private static readonly Color HeroinDark = new Color(0.42f, 0.27f, 0.15f);
        private static readonly Color HeroinMid = new Color(0.52f, 0.35f, 0.20f);
        private static readonly Color HeroinLight = new Color(0.66f, 0.48f, 0.30f);

        public static readonly Color FentanylWhite = new Color(0.95f, 0.96f, 0.99f);
        private static readonly Color Glint = new Color(0.93f, 0.97f, 1f);

        public static readonly Color LacedPowder = new Color(0.53f, 0.46f, 0.42f);
        private static readonly Color LacedDark = new Color(0.40f, 0.33f, 0.29f);
        private static readonly Color LacedMid = new Color(0.48f, 0.40f, 0.35f);
        private static readonly Color LacedLight = new Color(0.58f, 0.50f, 0.45f);

        public static readonly Color OxyBlue = new Color(0.45f, 0.68f, 0.92f);
        public static readonly Color PercWhite = new Color(0.97f, 0.96f, 0.92f);

        // (centre height, ring radius, rock count, low scale, high scale, tilt)
        // for each mound above the bed. Fill-only: the loose models are one pile.
        private static readonly (float Centre, float Radius, int Count, float Low, float High, float Tilt)[] RockLayers =
        {
            (0.13f, 0.25f, 5, 0.24f, 0.30f, 25f),
            (0.27f, 0.12f, 2, 0.22f, 0.28f, 30f),
        };

        /// <summary>
        /// Any look not listed here, which includes LacedHeroin, falls to the default and gets
        /// LacedPowder.
        /// </summary>
        public static Color Main(DrugLook look)
        {
            switch (look)
            {
                case DrugLook.Morphine: return MorphineCream;
                case DrugLook.Heroin: return HeroinPowder;
                case DrugLook.Oxycodone: return OxyBlue;
                case DrugLook.Percocet: return PercWhite;
                case DrugLook.Fentanyl: return FentanylWhite;
                default: return LacedPowder;
            }
        }

        /// <summary>
        /// Prefers the modelled pile and falls back to primitives only when `LooseModelled` returns
        /// null because the look has no asset.
        /// </summary>
        public static GameObject Loose(DrugLook look) =>
            LooseModelled(look, heap: false) ?? LoosePrimitive(look, heap: false);

        /// <summary>
        /// The heap flag changes only the pill looks. Powder looks build the same pile as `Loose`,
        /// and in the modelled path only the object name differs.
        /// </summary>
        public static GameObject Heap(DrugLook look) =>
            LooseModelled(look, heap: true) ?? LoosePrimitive(look, heap: true);

        /// <summary>
        /// Powder builders get unit width, height and depth. With `loose: true` they use their own
        /// fixed heights instead of `h`. Percocet and any look not listed are built as oblong
        /// tablets.
        /// </summary>
        private static GameObject LoosePrimitive(DrugLook look, bool heap)
        {
            // The name ends in "_Loose" even when a pill heap is built.
            GameObject group = new GameObject($"OpioidMod_{look}_Loose");
            Transform t = group.transform;
            switch (look)
            {
                case DrugLook.Morphine: Morphine(t, 1f, 1f, 1f, loose: true); break;
                case DrugLook.Heroin: Chunks(t, laced: false, 1f, 1f, loose: true); break;
                case DrugLook.LacedHeroin: Chunks(t, laced: true, 1f, 1f, loose: true); break;
                case DrugLook.Fentanyl: Fentanyl(t, 1f, 1f, 1f, loose: true); break;
                case DrugLook.Oxycodone: if (heap) PillHeap(t, false); else OnePill(t, false); break;
                default: if (heap) PillHeap(t, true); else OnePill(t, true); break;
            }
            return group;
        }

        /// <summary>
        /// `size` is the box to fill: x is the width, y the height and z the depth, all in local
        /// units.
        /// </summary>
        public static GameObject Fill(DrugLook look, Vector3 size) =>
            FillModelled(look, size) ?? FillPrimitive(look, size);

        /// <summary>
        /// Each builder gets the box dimensions. `Chunks` takes only width and depth as positional
        /// arguments, so its height is passed by name.
        /// </summary>
        private static GameObject FillPrimitive(DrugLook look, Vector3 size)
        {
            GameObject group = new GameObject($"OpioidMod_{look}_Fill");
            Transform t = group.transform;
            float w = size.x, h = size.y, d = size.z;
            switch (look)
            {
                case DrugLook.Morphine: Morphine(t, w, h, d, loose: false); break;
                case DrugLook.Heroin: Chunks(t, laced: false, w, d, loose: false, height: h); break;
                case DrugLook.LacedHeroin: Chunks(t, laced: true, w, d, loose: false, height: h); break;
                case DrugLook.Fentanyl: Fentanyl(t, w, h, d, loose: false); break;
                case DrugLook.Oxycodone: PillLayers(t, size, false); break;
                default: PillLayers(t, size, true); break;
            }
            return group;
        }

        /// <summary>
        /// Maps each look to its asset name, and any unlisted look uses the percocet asset. Callers
        /// treat a null result as "no model" and build primitives instead.
        /// </summary>
        private static ModelAsset Asset(DrugLook look) => ModelAsset.Get(look switch
        {
            DrugLook.Morphine => "drug_morphine",
            DrugLook.Heroin => "drug_heroin",
            DrugLook.LacedHeroin => "drug_lacedheroin",
            DrugLook.Fentanyl => "drug_fentanyl",
            DrugLook.Oxycodone => "drug_oxycodone",
            _ => "drug_percocet",
        });

        public static bool IsPill(DrugLook look) =>
            look == DrugLook.Oxycodone || look == DrugLook.Percocet;

        /// <summary>
        /// Instantiates the asset's "Drug" part under `parent`. If the part cannot be made, it
        /// returns without placing anything, and the rest of the pile is still built. The scale is
        /// uniform on all axes.
        /// </summary>
        private static void Place(ModelAsset asset, Transform parent, Vector3 at, Vector3 euler, float scale)
        {
            Transform t = asset.InstantiatePart("Drug", parent);
            if (t == null) return;
            t.localPosition = at;
            t.localEulerAngles = euler;
            t.localScale = Vector3.one * scale;
        }

        // One modelled pile: the head in the middle, a few rocks at its foot.
        // Deterministic, like the primitive loose pieces.
        private static GameObject LooseModelled(DrugLook look, bool heap)
        {
            // With no asset, null tells `Loose` and `Heap` to build primitives instead.
            ModelAsset asset = Asset(look);
            if (asset == null) return null;
            // The "_Modelled" suffix tells these objects apart from the primitive ones, which use
            // the same base name.
            GameObject group = new GameObject($"OpioidMod_{look}_{(heap ? "Heap" : "Loose")}" + ModelledSuffix);
            Transform t = group.transform;
            if (IsPill(look))
            {
                bool oblong = look == DrugLook.Percocet;
                // The oblong Percocet mesh is scaled larger than the round Oxycodone one.
                float scale = oblong ? 0.56f : 0.34f;
                if (!heap)
                {
                    // A single pill sits at the origin with only a yaw: 30° for oblong tablets and
                    // 20° for round ones. These match `OnePill`.
                    Place(asset, t, Vector3.zero, new Vector3(0f, oblong ? 30f : 20f, 0f), scale);
                    return group;
                }
                // Uses the same seeds as `PillHeap` (501/502), so the modelled and primitive heaps
                // draw the same sequence of yaws.
                Rng rng = new Rng(oblong ? (uint)502 : (uint)501);
                float spread = oblong ? 1.2f : 1f;
                foreach (PillSpot spot in HeapSpots)
                {
                    // Y is lowered by 0.032, the height of the floor tablets in `HeapSpots`. This
                    // puts the floor ring at y = 0 and keeps the upper tablets' lift; for example,
                    // 0.180 becomes 0.148.
                    Place(asset, t, new Vector3(spot.X * spread, spot.Y - 0.032f, spot.Z * spread),
                        new Vector3(spot.TiltX, rng.Range(0f, 360f), spot.TiltZ), scale);
                }
                return group;
            }
            // Powder looks get the full-size mesh as the pile's head, at yaw 25°.
            Place(asset, t, Vector3.zero, new Vector3(0f, 25f, 0f), 1f);
            // The seed is 600 plus the look's enum value, so each look scatters its foot rocks
            // differently but the same way every time.
            Rng rockRng = new Rng(600u + (uint)look);
            // Three small rocks sit about 0.6 units out from the head, around its foot.
            Vector3[] pieces =
            {
                new Vector3(0.62f, 0f, 0.22f),
                new Vector3(-0.6f, 0f, 0.3f),
                new Vector3(0.12f, 0f, -0.58f),
            };
            foreach (Vector3 at in pieces)
            {
                // Draws happen in a fixed order: x tilt, yaw, z tilt, then scale. Reordering them
                // would change every pile.
                Place(asset, t, at, new Vector3(rockRng.Range(-15f, 15f), rockRng.Range(0f, 360f), rockRng.Range(-15f, 15f)), rockRng.Range(0.16f, 0.26f));
            }
            return group;
        }

        // A pile is rocks: the flat floor rocks, then rings of rocks stacked
        // up towards the middle. Deterministic, so every pickup and every
        // same-size refill pass is the same heap.
        private static GameObject FillModelled(DrugLook look, Vector3 size)
        {
            ModelAsset asset = Asset(look);
            if (asset == null) return null;
            GameObject group = new GameObject($"OpioidMod_{look}_Fill" + ModelledSuffix);
            Transform t = group.transform;
            // Pill looks build stacked tablets, oblong for Percocet. Every other look builds a
            // rock pile.
            if (IsPill(look)) TabletLayers(asset, t, size, look == DrugLook.Percocet);
            else RockPile(asset, t, size, look);
            return group;
        }

        /// <summary>
        /// Works in two passes: a flat bed of rocks on a staggered grid, then the ring mounds from
        /// `RockLayers`. Positions are fractions of the box, scaled by size.x and size.z. Rock
        /// scale uses the shorter side, `unit`, so rocks keep their shape in a long box.
        /// </summary>
        private static void RockPile(ModelAsset asset, Transform t, Vector3 size, DrugLook look)
        {
            // The seed is 700 plus the look value, so each look gets its own fixed pile.
            Rng rng = new Rng(700u + (uint)look);
            float unit = Mathf.Min(size.x, size.z);
            float reach = Reach(asset, look);
            // A 5×5 grid at a 0.21 spacing. All four draws for a cell happen before the distance
            // check, so dropping a cell never shifts the random sequence for the cells after it.
            for (int row = -2; row <= 2; row++)
            {
                for (int col = -2; col <= 2; col++)
                {
                    float x = row * 0.21f + rng.Range(-0.03f, 0.03f);
                    // Odd rows are shifted half a step (0.105) to stagger the grid. In C#, `row %
                    // 2` for row −1 is −1, not 1, but that is still non-zero, so negative odd rows
                    // shift too.
                    float z = col * 0.21f + (row % 2 == 0 ? 0f : 0.105f) + rng.Range(-0.03f, 0.03f);
                    Vector3 euler = new Vector3(rng.Range(-15f, 15f), rng.Range(0f, 360f), rng.Range(-15f, 15f));
                    float sz = rng.Range(0.26f, 0.32f);
                    // Radial distance from the centre, in box fractions.
                    float d = Mathf.Sqrt(x * x + z * z);
                    // Cells farther out than 0.38 are dropped. For example, row 2, col 0 has x of
                    // at least 0.42 − 0.03 = 0.39 and is always dropped, while row 0, col 1 at
                    // about 0.21 is always kept.
                    if (d > BedSpots)
                    {
                        continue;
                    }
                    // The bed rocks stay on the floor: pulled in so the mesh's
                    // outermost bulge clears the floor edge.
                    if (d + reach * sz > FloorEdge && d > 1e-5f)
                    {
                        // Scales the spot inward so the rock's scaled reach ends at FloorEdge. For
                        // example, with reach 0.6, sz 0.3 and d 0.35, back = (0.45 − 0.18) / 0.35
                        // ≈ 0.77. `Max(0)` stops a very large rock from being flipped through the
                        // centre. The check on d above keeps the division away from zero.
                        float back = Mathf.Max(0f, FloorEdge - reach * sz) / d;
                        x *= back;
                        z *= back;
                    }
                    // Bed rocks sit at y = 0. Their scale is sz times the shorter side.
                    Place(asset, t, new Vector3(x * size.x, 0f, z * size.z), euler, sz * unit);
                }
            }
            // Each mound's radius is cut so `Reach` of its rock clears the
            // wall edge, and a mound stops once its rocks would top the height.
            foreach ((float centre, float radius, int ringCount, float low, float high, float tilt) in RockLayers)
            {
                // Each mound starts its ring at a random angle; 6.2832 is a full turn in radians.
                float phase = rng.Range(0f, 6.2832f);
                for (int ring = 0; ring < ringCount; ring++)
                {
                    float scale = rng.Range(low, high);
                    // Stops this mound once a rock's top, its centre plus 0.7 of its scale, would
                    // pass the box height. For example, with unit 1 and height 0.3, centre 0.13
                    // plus 0.7 × 0.27 gives 0.319, so the mound stops. The scale draw is already
                    // spent and the later draws are skipped, so the mounds after it take different
                    // random values.
                    if ((centre + 0.7f * scale) * unit > size.y)
                    {
                        break;
                    }
                    // Rings are spread evenly around the turn, with ±0.25 radians of jitter.
                    float bearing = phase + ring * 6.2832f / ringCount + rng.Range(-0.25f, 0.25f);
                    // The ring distance is capped so the rock's reach stays inside WallEdge. For
                    // example, with reach 0.6 and scale 0.25 the cap is 0.49 − 0.15 = 0.34, so a
                    // 0.25 radius (at most 0.2875) is not cut.
                    float distance = Mathf.Min(radius * rng.Range(0.8f, 1.15f), Mathf.Max(0f, WallEdge - reach * scale));
                    Vector3 euler = new Vector3(rng.Range(-tilt, tilt), rng.Range(0f, 360f), rng.Range(-tilt, tilt));
                    Place(asset, t, new Vector3(
                        Mathf.Cos(bearing) * distance * size.x,
                        centre * unit,
                        Mathf.Sin(bearing) * distance * size.z), euler, scale * unit);
                }
            }
        }

        private const string ModelledSuffix = "_Modelled";
        /// <summary>
        /// These are fractions of the box from its centre. FloorEdge limits the bed rocks' outer
        /// bulge, BedSpots drops grid cells and WallEdge limits the mound rocks.
        /// </summary>
        private const float FloorEdge = 0.45f;
        private const float BedSpots = 0.38f;
        private const float WallEdge = 0.49f;
        /// <summary>
        /// Reach per look. Nothing in this class removes entries, so the first value measured for a
        /// look is kept.
        /// </summary>
        private static readonly Dictionary<DrugLook, float> Reaches = new Dictionary<DrugLook, float>();

        // The farthest a mesh's actual geometry reaches from its pivot, in unit-mesh
        // metres. Read from the vertex data; falls back to a constant if the mesh
        // is not readable.
        private static float Reach(ModelAsset asset, DrugLook look)
        {
            // Returns the cached value when there is one, so the mesh vertices are read at most
            // once per look.
            if (Reaches.TryGetValue(look, out float cached)) return cached;
            // 0.6 is used when the mesh is missing or unreadable, or has no horizontal extent.
            float reach = 0.6f;
            Mesh mesh = asset.PartMesh("Drug");
            if (mesh != null && mesh.isReadable)
            {
                float max = 0f;
                // Only the horizontal radius (x and z) counts; height is ignored. Squared lengths
                // are compared, and a single square root is taken at the end.
                foreach (Vector3 v in mesh.vertices)
                {
                    max = Mathf.Max(max, v.x * v.x + v.z * v.z);
                }
                // If every vertex lies on the vertical axis, the fallback of 0.6 is kept.
                if (max > 1e-6f) reach = Mathf.Sqrt(max);
            }
            Reaches[look] = reach;
            return reach;
        }

        // Stacked tablets: each layer is an offset hex grid inside a shrinking
        // ellipse, tilted more above the first layer.
        private static void TabletLayers(ModelAsset asset, Transform t, Vector3 size, bool oblong)
        {
            // Same seeds as `PillLayers` (511/512) and the same order of draws, so modelled and
            // primitive layers put tablets in the same spots. Only the tablet scale and the base
            // height differ.
            Rng rng = new Rng(oblong ? (uint)512 : (uint)511);
            float unit = Mathf.Min(size.x, size.z);
            // The tablet radius is a twelfth of the shorter side. For example, a box of (0.6, 0.3,
            // 0.4) gives a radius of about 0.0333.
            float radius = unit / 12f;
            float pitch = radius * (oblong ? 2.7f : 2.2f);
            // Half extents are shrunk by one radius, or 1.6 radii for oblong tablets, so tablet
            // edges stay inside the box.
            float halfWidth = size.x / 2f - radius * (oblong ? 1.6f : 1f);
            float halfDepth = size.z / 2f - radius * (oblong ? 1.6f : 1f);
            float rise = radius * 0.62f;
            // The number of layers comes from the usable height over the rise, clamped to 1–4. For
            // the box above: (0.21 − 0.0133) / 0.0207 ≈ 9.5, floored to 9, plus 1 gives 10,
            // clamped to 4. A very shallow box still gets one layer.
            int rows = Mathf.Clamp(Mathf.FloorToInt((size.y * 0.7f - 0.4f * radius) / rise) + 1, 1, 4);
            float scale = radius * (oblong ? 3.5f : 2f);
            for (int row = 0; row < rows; row++)
            {
                // Each layer's ellipse shrinks by 20%: factors of 1, 0.8, 0.6 and 0.4.
                float fall = 1f - 0.2f * row;
                float y = row * rise;
                // Each layer's grid is shifted by half a pitch in x and a third in z. The `%
                // pitch` keeps the shift under one pitch, so layer 2's x shift of one full pitch
                // wraps back to about 0.
                float offsetX = row * pitch * 0.5f;
                float offsetZ = row * pitch * 0.33f;
                // Enough grid rows and columns to cover the half extents, plus one. The 0.866 row
                // spacing makes a hex grid.
                int ringRows = Mathf.CeilToInt(halfDepth / (pitch * 0.866f)) + 1;
                int ringCols = Mathf.CeilToInt(halfWidth / pitch) + 1;
                for (int row2 = -ringRows; row2 <= ringRows; row2++)
                {
                    for (int col = -ringCols; col <= ringCols; col++)
                    {
                        // Odd grid rows shift half a pitch, and every spot gets ±0.25 radius of
                        // jitter. Both jitter draws happen before the ellipse test.
                        float x = col * pitch + (row2 % 2 == 0 ? 0f : pitch * 0.5f) + (offsetX % pitch) + rng.Range(-0.25f, 0.25f) * radius;
                        float z = row2 * pitch * 0.866f + (offsetZ % pitch) + rng.Range(-0.25f, 0.25f) * radius;
                        // Normalised against the layer's shrunken ellipse. Spots outside it are
                        // skipped, after their jitter draws are spent.
                        float nx = x / (halfWidth * fall), nz = z / (halfDepth * fall);
                        if (nx * nx + nz * nz > 1f)
                        {
                            continue;
                        }
                        // The first layer lies almost flat (±6°). Upper layers tumble up to ±22°.
                        float tilt = row == 0 ? 6f : 22f;
                        Place(asset, t,
                            new Vector3(x, y, z),
                            new Vector3(rng.Range(-tilt, tilt), rng.Range(0f, 360f), rng.Range(-tilt, tilt)), scale);
                    }
                }
            }
        }

        // --- Morphine: one cream mound, smaller clumps and loose chunks -----

        private static void Morphine(Transform t, float w, float h, float d, bool loose)
        {
            Material cream = VisualKit.Solid(MorphineCream, 0.12f);
            Material clump = VisualKit.Solid(MorphineClump, 0.10f);
            // The mound covers 42% of the width and depth for a loose piece and 45% for a fill.
            float baseX = w * (loose ? 0.42f : 0.45f), baseZ = d * (loose ? 0.42f : 0.45f);
            // A loose piece has a fixed height of 0.5; a fill takes 85% of the box height.
            float height = loose ? 0.5f : h * 0.85f;

            HeapShape head = new HeapShape(101, rim: 0.10f, sigma: 0.12f, rimRadius: 0f);
            Heap(t, "morphine", head, cream, Vector3.zero, baseX, height, baseZ, 0f);
            HeapShape spur = new HeapShape(102, rim: 0.20f, sigma: 0.2f, rimRadius: 0f);
            // Small mound and chunk sizes use the shorter side, so they don't stretch in a long
            // box.
            float reach = Mathf.Min(w, d);
            // All three small mounds use the same key and shape. They differ only in position,
            // size, yaw and material.
            Heap(t, "morphine_small", spur, clump, new Vector3(0.42f * w, 0f, 0.20f * d), 0.14f * reach, height * 0.24f, 0.13f * reach, 30f);
            Heap(t, "morphine_small", spur, clump, new Vector3(-0.36f * w, 0f, 0.30f * d), 0.11f * reach, height * 0.18f, 0.10f * reach, 140f);
            Heap(t, "morphine_small", spur, cream, new Vector3(0.04f * w, 0f, -0.44f * d), 0.09f * reach, height * 0.14f, 0.09f * reach, 250f);

            // Loose chunks around the foot of the mound.
            Rng rng = new Rng(103);
            // Eight chunks cycle through rock seeds 5, 6 and 7. Each is placed at a random angle,
            // 0.38–0.5 of the way out on each axis.
            for (int i = 0; i < 8; i++)
            {
                float angle = rng.Range(0f, Mathf.PI * 2f);
                float distance = rng.Range(0.38f, 0.5f);
                // The chunk size is a fraction of the shorter side. Its height is 0.8 of that, so
                // chunks sit flatter than wide.
                float bit = rng.Range(0.022f, 0.035f) * reach;
                Chunk(t, (uint)(5 + i % 3), clump,
                    new Vector3(Mathf.Cos(angle) * distance * w, 0f, Mathf.Sin(angle) * distance * d),
                    new Vector3(bit, bit * 0.8f, bit),
                    new Vector3(rng.Range(-20f, 20f), rng.Range(0f, 360f), rng.Range(-20f, 20f)));
            }
        }

        // --- Fentanyl: a flat white bed, a spill and glinting grains --------

        private static void Fentanyl(Transform t, float w, float h, float d, bool loose)
        {
            Material white = VisualKit.Solid(FentanylWhite, 0.35f);
            Material glint = VisualKit.Solid(Glint, 0.95f);
            // The bed covers 46% of the width and depth.
            float baseX = w * 0.46f, baseZ = d * 0.46f;
            // A loose piece has a fixed height of 0.2; a fill takes 55% of the box height.
            float height = loose ? 0.2f : h * 0.55f;

            HeapShape bed = new HeapShape(301, rim: 0.05f, sigma: 0.06f, rimRadius: 0.35f);
            Heap(t, "fentanyl", bed, white, Vector3.zero, baseX, height, baseZ, 0f);
            // A smaller spill off to one side.
            HeapShape flow = new HeapShape(302, rim: 0.18f, sigma: 0.1f, rimRadius: 0.2f);
            // The spill is offset to one side, 0.3 of the width out, and is at most 0.6 of the
            // bed's height.
            Vector3 spillAt = new Vector3(0.3f * w, 0f, -0.2f * d);
            float spillX = 0.2f * w, spillZ = 0.17f * d, spillHeight = height * 0.6f;
            Heap(t, "fentanyl_spill", flow, white, spillAt, spillX, spillHeight, spillZ, 25f);

            // Grains sit on whichever of the two heaps is higher at their spot.
            Rng rng = new Rng(303);
            // 24 grains on a loose piece and 40 in a fill.
            int count = loose ? 24 : 40;
            float reach = Mathf.Min(w, d);
            for (int i = 0; i < count; i++)
            {
                float angle = rng.Range(0f, Mathf.PI * 2f);
                // The square root of a uniform draw spreads grains evenly by area over a disc of
                // radius 0.5, instead of crowding them at the centre.
                float distance = Mathf.Sqrt(rng.Next()) * 0.5f;
                float px = Mathf.Cos(angle) * distance * w, pz = Mathf.Sin(angle) * distance * d;
                // Each heap's surface is sampled with coordinates normalised by that heap's own
                // radii and then scaled by its height. The higher of the two is taken.
                float top = Mathf.Max(
                    bed.SurfaceAt(px / baseX, pz / baseZ) * height,
                    flow.SurfaceAt((px - spillAt.x) / spillX, (pz - spillAt.z) / spillZ) * spillHeight);
                float grain = rng.Range(0.022f, 0.045f) * reach;
                // Grains are raised by 15% of their size so they sit on the surface rather than
                // inside it.
                VisualKit.Part(t, PrimitiveType.Cube, glint,
                    new Vector3(px, top + grain * 0.15f, pz),
                    new Vector3(grain, grain * 0.7f, grain),
                    new Vector3(rng.Range(0f, 360f), rng.Range(0f, 360f), rng.Range(0f, 360f)));
            }
        }

        // --- Heroin, plain and cut: rough angular chunks --------------------

        private static readonly ChunkSpot[] HeroinSpots =
        {
            new ChunkSpot(0f, 0.02f, 0.17f, 1),
            new ChunkSpot(0.25f, 0.14f, 0.10f, 0),
            new ChunkSpot(-0.24f, 0.12f, 0.11f, 2),
            new ChunkSpot(-0.05f, -0.26f, 0.09f, 0),
            new ChunkSpot(0.24f, -0.20f, 0.065f, 2),
            new ChunkSpot(-0.33f, -0.14f, 0.05f, 1),
            new ChunkSpot(0.08f, 0.33f, 0.045f, 2),
        };

        /// <summary>
        /// Fixed chunk layouts for loose pieces. The largest chunk sits near the centre, and the
        /// Shade values pick dark, mid or light.
        /// </summary>
        private static readonly ChunkSpot[] LacedSpots =
        {
            new ChunkSpot(-0.04f, 0.04f, 0.16f, 1),
            new ChunkSpot(0.22f, 0.18f, 0.095f, 2),
            new ChunkSpot(-0.27f, 0.08f, 0.10f, 0),
            new ChunkSpot(0.06f, -0.25f, 0.10f, 0),
            new ChunkSpot(-0.2f, -0.24f, 0.06f, 2),
            new ChunkSpot(0.32f, -0.04f, 0.05f, 1),
        };

        // A powder bed with rough chunks on it; cut heroin adds a white
        // streak and glinting grains on the bed and the chunks.
        private static void Chunks(Transform t, bool laced, float w, float d, bool loose, float height = 1f)
        {
            // Plain and cut heroin share one build path and differ only in their colours, seeds
            // and the extras added when laced.
            Material powder = VisualKit.Solid(laced ? LacedPowder : HeroinPowder, 0.15f);
            // Indexed by ChunkSpot.Shade: dark, mid and light.
            Material[] shades =
            {
                VisualKit.Solid(laced ? LacedDark : HeroinDark, 0.28f),
                VisualKit.Solid(laced ? LacedMid : HeroinMid, 0.25f),
                VisualKit.Solid(laced ? LacedLight : HeroinLight, 0.22f),
            };
            // The streak on cut heroin uses the fentanyl white.
            Material lump = VisualKit.Solid(FentanylWhite, 0.35f);
            Material glint = VisualKit.Solid(Glint, 0.95f);

            // The bed is slightly narrower in depth (43%) than in width (46%).
            float baseX = w * 0.46f, baseZ = d * 0.43f;
            // A loose piece uses a fixed 0.13, so the default `height` of 1 matters only for
            // fills.
            float heapHeight = loose ? 0.13f : height * 0.42f;

            HeapShape bedShape = new HeapShape(laced ? 401u : 201u, rim: 0.16f, sigma: 0.25f, rimRadius: 0f);
            Heap(t, laced ? "laced_bed" : "heroin_bed", bedShape, powder,
                Vector3.zero, baseX, heapHeight, baseZ, 0f);

            // For laced heroin, the streak's grains draw from this generator before the chunks do.
            // The chunk jitter therefore differs from plain heroin's even where the layouts match.
            Rng rng = new Rng(laced ? (uint)402 : (uint)202);
            float reach = Mathf.Min(w, d);

            if (laced)
            {
                HeapShape lumpShape = new HeapShape(403, rim: 0.2f, sigma: 0.15f, rimRadius: 0.25f);
                Heap(t, "laced_streak", lumpShape, lump,
                    new Vector3(0.27f * w, 0f, -0.24f * d), 0.2f * w, heapHeight * 0.55f, 0.13f * d, 35f);

                int grains = loose ? 10 : 22;
                for (int i = 0; i < grains; i++)
                {
                    float angle = rng.Range(0f, Mathf.PI * 2f);
                    // Spread evenly by area within 85% of the bed ellipse. Each grain rests
                    // exactly on the bed surface.
                    float distance = Mathf.Sqrt(rng.Next()) * 0.85f;
                    float px = Mathf.Cos(angle) * distance * baseX, pz = Mathf.Sin(angle) * distance * baseZ;
                    float g = rng.Range(0.015f, 0.026f) * reach;
                    VisualKit.Part(t, PrimitiveType.Cube, glint,
                        new Vector3(px, bedShape.SurfaceAt(px / baseX, pz / baseZ) * heapHeight, pz),
                        Vector3.one * g,
                        new Vector3(rng.Range(0f, 360f), rng.Range(0f, 360f), rng.Range(0f, 360f)));
                }
            }

            // Loose pieces use the fixed layouts. Fills build a scattered grid with a fixed seed,
            // so every fill of one look has the same layout.
            ChunkSpot[] crop = loose
                ? (laced ? LacedSpots : HeroinSpots)
                : FillSpots((uint)(laced ? 404 : 204));
            for (int i = 0; i < crop.Length; i++)
            {
                ChunkSpot spot = crop[i];
                float px = spot.X * w, pz = spot.Z * d;
                float size = spot.Size * reach;
                // The resting height is 65% of the bed's surface height at that spot, so chunks
                // sit partly below the powder surface.
                float bedTop = bedShape.SurfaceAt(px / baseX, pz / baseZ) * heapHeight * 0.65f;
                // Rock seeds cycle through 1–6 for plain heroin and 11–16 for laced. For example,
                // chunk 7 gets 1 + 1 = 2.
                uint seed = (uint)((laced ? 11 : 1) + i % 6);
                // The chunk is flattened to 70–90% in height and 85–105% in depth.
                Vector3 scale = new Vector3(size, size * rng.Range(0.7f, 0.9f), size * rng.Range(0.85f, 1.05f));
                Vector3 euler = new Vector3(rng.Range(-15f, 15f), rng.Range(0f, 360f), rng.Range(-15f, 15f));
                // `Chunk` returns the pivot it used, so the glints below can be placed against the
                // same point.
                Vector3 centre = Chunk(t, seed, shades[spot.Shade], new Vector3(px, bedTop, pz), scale, euler);
                if (laced)
                {
                    RockShape shape = Shapes.Rock(seed);
                    Quaternion tilt = Quaternion.Euler(euler);
                    int placedF = 0;
                    // Places up to four glints per chunk. The loop can end with fewer if there are
                    // not enough upper points.
                    for (int r = 0; r < shape.Points.Length && placedF < 4; r++)
                    {
                        // Steps through the rock's points with a stride of 7, offset by the chunk
                        // index, so neighbouring chunks start at different points. Points low on
                        // the rock (y < 0.15) are skipped.
                        Vector3 p = shape.Points[(r * 7 + i * 3) % shape.Points.Length];
                        if (p.y < 0.15f) continue;

                        float f = size * rng.Range(0.12f, 0.20f);
                        // Each rock point is scaled like the chunk, rotated by its tilt and pulled
                        // in 4%, so the glint sits on the chunk's surface.
                        Vector3 at = centre + tilt * Vector3.Scale(p, scale) * 0.96f;
                        VisualKit.Part(t, PrimitiveType.Cube, glint, at, Vector3.one * f,
                            new Vector3(rng.Range(0f, 360f), rng.Range(0f, 360f), rng.Range(0f, 360f)));
                        placedF++;
                    }
                }
            }
        }

        /// <summary>
        /// A 5×5 grid at a 0.17 spacing, with odd rows shifted 0.085 and ±0.04 jitter. Spots
        /// outside radius 0.36 are dropped. The size is drawn only for kept spots, so a dropped
        /// cell spends two draws instead of three.
        /// </summary>
        private static ChunkSpot[] FillSpots(uint seed)
        {
            Rng rng = new Rng(seed);
            List<ChunkSpot> spots = new List<ChunkSpot>();
            for (int row = -2; row <= 2; row++)
            {
                for (int col = -2; col <= 2; col++)
                {
                    float x = row * 0.17f + rng.Range(-0.04f, 0.04f);
                    float z = col * 0.17f + (row % 2 == 0 ? 0f : 0.085f) + rng.Range(-0.04f, 0.04f);
                    if (x * x + z * z > 0.36f * 0.36f)
                    {
                        continue;
                    }
                    // `+ 6` keeps the shade index non-negative, since row + col is never below −4.
                    // For example, (−2, −2) gives 2 and (0, 1) gives 1.
                    spots.Add(new ChunkSpot(x, z, rng.Range(0.07f, 0.11f), (row + col + 6) % 3));
                }
            }
            return spots.ToArray();
        }

        // --- Oxycodone / Percocet: tablets ----------------------------------

        // One tablet with a score line across its top.
        private static void Tablet(Transform parent, Material body, Material score,
            Vector3 centre, float radius, bool oblong, Vector3 euler)
        {
            // Body and score hang under one root, so the tilt and yaw turn them together.
            GameObject tablet = new GameObject("Tablet");
            tablet.transform.SetParent(parent, false);
            tablet.transform.localPosition = centre;
            tablet.transform.localEulerAngles = euler;

            // Oblong tablets are stretched 1.75 times along x. Round ones stay uniform.
            Vector3 scale = oblong ? new Vector3(radius * 1.75f, radius, radius) : Vector3.one * radius;
            VisualKit.MeshPart(tablet.transform, Shapes.Tablet(), body, Vector3.zero, scale, default(Vector3));
            // The score line is raised to the top face, using the tablet's half thickness times
            // its y scale.
            float bevel = Shapes.TabletHalfThickness * scale.y;
            // The score crosses the short axis: along z for oblong tablets, whose long axis is x,
            // and along x for round ones.
            Vector3 scoreSize = oblong ? new Vector3(0.07f * radius, 0.08f * radius, 1.15f * radius)
                                       : new Vector3(1.15f * radius, 0.08f * radius, 0.07f * radius);
            VisualKit.Part(tablet.transform, PrimitiveType.Cube, score, new Vector3(0f, bevel, 0f), scoreSize, default(Vector3));
        }

        private static (Material, Material) TabletMaterials(bool oblong)
        {
            Color colour = oblong ? PercWhite : OxyBlue;
            // The score colour is the body colour times 0.72, so the line reads darker.
            return (VisualKit.Solid(colour, 0.45f), VisualKit.Solid(colour * 0.72f, 0.3f));
        }

        private static void OnePill(Transform t, bool oblong)
        {
            (Material body, Material score) = TabletMaterials(oblong);
            // The single tablet sits at the floor height of the first heap spot (0.032), with the
            // same yaw as the modelled single pill.
            Tablet(t, body, score, new Vector3(0f, HeapSpots[0].Y, 0f), 0.16f, oblong,
                new Vector3(0f, oblong ? 30f : 20f, 0f));
        }

        private static void PillHeap(Transform t, bool oblong)
        {
            (Material body, Material score) = TabletMaterials(oblong);
            // Same seeds as the modelled heap, so both heaps yaw their tablets alike.
            Rng rng = new Rng(oblong ? (uint)502 : (uint)501);
            float spread = oblong ? 1.2f : 1f;
            foreach (PillSpot spot in HeapSpots)
            {
                // Unlike the modelled heap, Y is used as given, so the floor ring sits at 0.032.
                Tablet(t, body, score, new Vector3(spot.X * spread, spot.Y, spot.Z * spread), 0.16f, oblong,
                    new Vector3(spot.TiltX, rng.Range(0f, 360f), spot.TiltZ));
            }
        }

        // Layers of primitive tablets on the same grid as the modelled ones,
        // lifted by a fifth of the radius so the first layer sits on the floor.
        private static void PillLayers(Transform t, Vector3 size, bool oblong)
        {
            (Material body, Material score) = TabletMaterials(oblong);
            // Shares seeds, grid and draw order with `TabletLayers`, so both fills place tablets
            // at the same x and z.
            Rng rng = new Rng(oblong ? (uint)512 : (uint)511);
            float radius = Mathf.Min(size.x, size.z) / 12f;
            float pitch = radius * (oblong ? 2.7f : 2.2f);
            float halfWidth = size.x / 2f - radius * (oblong ? 1.6f : 1f);
            float halfDepth = size.z / 2f - radius * (oblong ? 1.6f : 1f);
            float rise = radius * 0.62f;
            int rows = Mathf.Clamp(Mathf.FloorToInt((size.y * 0.7f - 0.4f * radius) / rise) + 1, 1, 4);
            for (int row = 0; row < rows; row++)
            {
                float fall = 1f - 0.2f * row;
                // The lift comes from the tablet mesh's half thickness times the radius, with each
                // layer adding one rise on top.
                float y = Shapes.TabletHalfThickness * radius + row * rise;
                float offsetX = row * pitch * 0.5f;
                float offsetZ = row * pitch * 0.33f;
                int ringRows = Mathf.CeilToInt(halfDepth / (pitch * 0.866f)) + 1;
                int ringCols = Mathf.CeilToInt(halfWidth / pitch) + 1;
                for (int row2 = -ringRows; row2 <= ringRows; row2++)
                {
                    for (int col = -ringCols; col <= ringCols; col++)
                    {
                        float x = col * pitch + (row2 % 2 == 0 ? 0f : pitch * 0.5f) + (offsetX % pitch) + rng.Range(-0.25f, 0.25f) * radius;
                        float z = row2 * pitch * 0.866f + (offsetZ % pitch) + rng.Range(-0.25f, 0.25f) * radius;
                        float nx = x / (halfWidth * fall), nz = z / (halfDepth * fall);
                        if (nx * nx + nz * nz > 1f)
                        {
                            continue;
                        }
                        float tilt = row == 0 ? 6f : 22f;
                        // The tablet radius is passed straight in, where the modelled path scales
                        // its mesh by 2 or 3.5 radii.
                        Tablet(t, body, score, new Vector3(x, y, z), radius, oblong,
                            new Vector3(rng.Range(-tilt, tilt), rng.Range(0f, 360f), rng.Range(-tilt, tilt)));
                    }
                }
            }
        }

        private static void Heap(Transform parent, string key, HeapShape shape, Material material,
            Vector3 at, float radiusX, float height, float radiusZ, float yaw = 0f)
        {
            // The heap mesh is scaled so its unit shape spans radiusX and radiusZ and reaches
            // `height`. Only yaw is applied.
            VisualKit.MeshPart(parent, Shapes.Heap(key, shape), material,
                at, new Vector3(radiusX, height, radiusZ), new Vector3(0f, yaw, 0f));
        }

        // A rock chunk resting on `rest`; returns where its centre was placed.
        private static Vector3 Chunk(Transform parent, uint seed, Material material,
            Vector3 rest, Vector3 scale, Vector3 euler)
        {
            RockShape shape = Shapes.Rock(seed);
            // Offsets the pivot by the shape's Bottom times its y scale, so the base of the scaled
            // rock lands on `rest`. For example, a Bottom of −0.4 with a y scale of 0.1 puts the
            // pivot 0.04 above `rest`.
            Vector3 at = rest - new Vector3(0f, shape.Bottom * scale.y, 0f);
            VisualKit.MeshPart(parent, shape.Mesh, material, at, scale, euler);
            return at;
        }

        // Tablet spots for a heap: a ring on the floor and three on top.
        private static readonly PillSpot[] HeapSpots =
        {
            new PillSpot(0.00f, 0.032f, 0.00f, 2f, -3f),
            new PillSpot(0.34f, 0.032f, 0.08f, -3f, 2f),
            new PillSpot(-0.31f, 0.032f, 0.14f, 4f, 3f),
            new PillSpot(0.10f, 0.032f, -0.32f, -2f, -4f),
            new PillSpot(-0.22f, 0.032f, -0.25f, 3f, 0f),
            new PillSpot(0.27f, 0.032f, -0.27f, 0f, 5f),
            new PillSpot(-0.05f, 0.032f, 0.33f, -4f, -2f),
            new PillSpot(0.14f, 0.110f, 0.02f, 14f, 8f),
            new PillSpot(-0.16f, 0.100f, -0.08f, -10f, -12f),
            new PillSpot(-0.01f, 0.180f, 0.10f, 22f, -6f),
        };
    }
}
