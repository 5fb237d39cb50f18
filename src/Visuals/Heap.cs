using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace OpioidMod.Visuals;

/// <summary>
/// The outline and top-side heights of a grains heap, pure data kept apart
/// from mesh assembly.
/// </summary>
internal sealed class HeapShape
{
    private readonly float lump;
    private readonly float rough;
    // Where the top starts descending; 0 means the whole height falls out.
    private readonly float plateau;
    /// <summary>
    /// One phase per sine term: three for the outline, two for the height wander.
    /// </summary>
    private readonly float[] phase = new float[5];

    public HeapShape(uint seed, float rim, float sigma, float rimRadius = 0)
    {
        // The same seed always gives the same phases, and so the same heap.
        Rng rng = new(seed);
        for (int k = 0; k < phase.Length; k++)
        {
            phase[k] = rng.Range(0, Mathf.PI * 2);
        }

        lump = rim;
        rough = sigma;
        plateau = rimRadius;
    }

    /// <summary>
    /// Returns a radius multiplier. The weights 0.5, 0.3 and 0.2 sum to 1, so the result stays
    /// within 1 ± lump; a lump above 1 can make the radius negative.
    /// </summary>
    public float Outline(float angle)
    {
        return 1 + lump * (
            0.5f * Mathf.Sin(3 * angle + phase[0])
            + 0.3f * Mathf.Sin(5 * angle + phase[1])
            + 0.2f * Mathf.Sin(2 * angle + phase[2]));
    }

    public float Height(float angle, float radial)
    {
        // Inside the plateau, reach clamps to 0 and the top stays flat. With plateau 0.4 and
        // radial 0.7, reach is (0.7 - 0.4) / 0.6 = 0.5.
        float reach = plateau > 0 ? Mathf.Clamp01((radial - plateau) / (1 - plateau)) : radial;
        // Falls from 1 at reach 0 to 0 at reach 1. The Max keeps Pow away from a negative base.
        float sag = Mathf.Pow(Mathf.Max(0, 1 - Mathf.Pow(reach, 1.5f)), 1.3f);

        // Scaled by radial, so the centre gets no roughness and the apex height is exactly the
        // sag.
        float wander = 1 + rough * radial * (
            0.55f * Mathf.Sin(4 * angle + phase[3] + 3 * radial)
            + 0.45f * Mathf.Sin(7 * angle + phase[4] - 2 * radial));

        return sag * wander;
    }

    /// <summary>Surface height at the given point, or 0 outside the heap.</summary>
    public float SurfaceAt(float x, float z)
    {
        float angle = Mathf.Atan2(z, x);
        // Dividing by the outline makes reach 1 the edge in every direction, however lumpy the
        // outline is.
        float reach = Mathf.Sqrt(x * x + z * z) / Outline(angle);
        return reach >= 1 ? 0 : Height(angle, reach);
    }
}

/// <summary>One seeded rock pile: its mesh and the hull it is measured by.</summary>
internal sealed class RockShape
{
    public Mesh Mesh;
    public Vector3[] Points = System.Array.Empty<Vector3>();
    public float Bottom;
}

/// <summary>
/// Meshes that have outgrown live in code rather than in the asset pack:
/// convex hulls from a few points mean no rebuilt Unity model, no reimport,
/// and every piece comes out of one line of geometry.
/// </summary>
internal static class Shapes
{
    public const float TabletHalfThickness = 0.2f;

    private sealed class Builder
    {
        public readonly List<Vector3> Vertices = new();
        private readonly List<int> triangles = new();

        public int Add(Vector3 v)
        {
            Vertices.Add(v);
            // Index of the new vertex, for use in Tri.
            return Vertices.Count - 1;
        }

        /// <summary>
        /// inside must be a point the triangle faces away from; swapping b and c reverses the
        /// winding so the face points outward.
        /// </summary>
        public void Tri(int a, int b, int c, Vector3 inside)
        {
            Vector3 p = Vertices[a];
            Vector3 q = Vertices[b];
            Vector3 r = Vertices[c];
            Vector3 normal = Vector3.Cross(q - p, r - p);
            Vector3 centre = (p + q + r) / 3f;

            // Outward, whatever order the caller listed them in.
            if (Vector3.Dot(normal, centre - inside) < 0)
            {
                (b, c) = (c, b);
            }

            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }

        /// <summary>
        /// Each facet gets its own three vertices, so RecalculateNormals does not blend across
        /// facets and every face shades flat.
        /// </summary>
        public void Facet(Vector3 a, Vector3 b, Vector3 c, Vector3 inside)
        {
            Tri(Add(a), Add(b), Add(c), inside);
        }

        public Mesh Build(string name)
        {
            Mesh mesh = new() { name = name };
            mesh.vertices = new Il2CppStructArray<Vector3>(Vertices.ToArray());
            mesh.triangles = new Il2CppStructArray<int>(triangles.ToArray());
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // The mesh outlives any scene object using it because the static cache holds it; this
            // keeps an unused-asset unload from destroying it.
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return mesh;
        }
    }

    private static readonly Dictionary<string, Mesh> meshes = new();
    private static readonly Dictionary<uint, RockShape> rocks = new();

    /// <summary>Loose grains: flat-topped, thin at the edge, irregular outline.</summary>
    public static Mesh Heap(string key, HeapShape shape)
    {
        // A destroyed Unity mesh compares equal to null, so a cached mesh that has been destroyed
        // is rebuilt instead of returned.
        if (meshes.TryGetValue(key, out Mesh made) && made != null)
        {
            return made;
        }

        Builder b = new();
        // Height(0, 0) is sag 1 times wander 1, so the apex sits at height 1.
        int apex = b.Add(new Vector3(0, shape.Height(0, 0), 0));

        const int rings = 9;
        const int sides = 28;
        // Ring r is stored at index r - 1, because the loop counts rings from 1.
        int[,] ring = new int[rings, sides];
        for (int r = 1; r <= rings; r++)
        {
            float radial = r / (float)rings;
            for (int s = 0; s < sides; s++)
            {
                float angle = s * Mathf.PI * 2 / sides;
                float radius = radial * shape.Outline(angle);
                // The outer ring is the bottom edge and does not get the
                // top height, or the heap would hang off a ledge.
                float y = r == rings ? 0 : shape.Height(angle, radial);
                ring[r - 1, s] = b.Add(new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius));
            }
        }

        // A surface has two sides, and the camera passes through this one,
        // so the underside is built rather than trusted to culling.
        Vector3 below = new(0, -0.5f, 0);
        for (int s = 0; s < sides; s++)
        {
            int u = (s + 1) % sides;
            // Oriented away from the point below, so the top surface faces up.
            b.Tri(apex, ring[0, s], ring[0, u], below);
            for (int r = 0; r < rings - 1; r++)
            {
                b.Tri(ring[r, s], ring[r, u], ring[r + 1, s], below);
                b.Tri(ring[r, u], ring[r + 1, u], ring[r + 1, s], below);
            }
        }

        // The rim vertices are copied rather than shared, so the base normals do not blend with
        // the sloping top. Using an inside point above makes the base face down.
        int low = b.Add(Vector3.zero);
        int[] rim = new int[sides];
        for (int s = 0; s < sides; s++)
        {
            rim[s] = b.Add(b.Vertices[ring[rings - 1, s]]);
        }
        Vector3 up = new(0, 0.5f, 0);
        for (int s = 0; s < sides; s++)
        {
            b.Tri(low, rim[s], rim[(s + 1) % sides], up);
        }

        Mesh mesh = b.Build("OpioidMod_Heap_" + key);
        meshes[key] = mesh;
        return mesh;
    }

    // Side profile of the tablet before it is spun: radius, height. Top and
    // bottom meet in a close bevel, the side is the cut.
    private static readonly Vector2[] TabletProfile =
    {
        new(0.60f, 0.20f), new(0.82f, 0.18f), new(0.95f, 0.13f), new(1.00f, 0.06f),
        new(1.00f, -0.06f), new(0.95f, -0.13f), new(0.82f, -0.18f), new(0.60f, -0.20f),
    };

    /// <summary>
    /// One tablet, lying flat: a bevelled disc spun from its side profile.
    /// </summary>
    public static Mesh Tablet()
    {
        if (meshes.TryGetValue("tablet", out Mesh made) && made != null)
        {
            return made;
        }

        Builder b = new();
        const int sides = 20;
        // The centre caps sit at ±0.20, which matches the first and last profile heights, so the
        // top and bottom come out flat.
        int top = b.Add(new Vector3(0, TabletHalfThickness, 0));
        int bottom = b.Add(new Vector3(0, -TabletHalfThickness, 0));
        int span = TabletProfile.Length;
        int[,] ring = new int[span, sides];
        for (int i = 0; i < span; i++)
        {
            for (int s = 0; s < sides; s++)
            {
                float angle = s * Mathf.PI * 2 / sides;
                Vector2 point = TabletProfile[i];
                ring[i, s] = b.Add(new Vector3(Mathf.Cos(angle) * point.x, point.y, Mathf.Sin(angle) * point.x));
            }
        }

        // The origin lies inside this convex solid of revolution, so it orients every face
        // outward.
        Vector3 inside = Vector3.zero;
        int last = span - 1;
        for (int s = 0; s < sides; s++)
        {
            int u = (s + 1) % sides;
            b.Tri(top, ring[0, s], ring[0, u], inside);
            for (int i = 0; i < last; i++)
            {
                b.Tri(ring[i, s], ring[i, u], ring[i + 1, s], inside);
                b.Tri(ring[i, u], ring[i + 1, u], ring[i + 1, s], inside);
            }
            b.Tri(bottom, ring[last, s], ring[last, u], inside);
        }

        Mesh mesh = b.Build("OpioidMod_Tablet");
        meshes["tablet"] = mesh;
        return mesh;
    }

    /// <summary>
    /// A lump of rock: a seeded hull drawn from a sphere, which leaves every
    /// rock a different set of faces and keeps its centre of mass low.
    /// </summary>
    public static RockShape Rock(uint seed)
    {
        // Cached per seed; a destroyed mesh triggers a rebuild, as in Heap.
        if (rocks.TryGetValue(seed, out RockShape made) && made.Mesh != null)
        {
            return made;
        }

        // Mixes the seed before use. uint arithmetic wraps on overflow, since C# does not check it
        // by default.
        Rng rng = new(seed * 7919u + 17u);

        // An outline that traces back on itself over a sphere does not
        // triangulate, so every ring is built round one axis.
        Vector3[][] rings = new Vector3[3][];
        for (int r = 0; r < 3; r++)
        {
            // Polar angles are π/4, π/2 and 3π/4: an upper ring, the equator and a lower ring.
            float polar = Mathf.PI * (r + 1) / 4;
            rings[r] = new Vector3[6];
            for (int s = 0; s < 6; s++)
            {
                // Odd rings are turned by 30°, so the facets between rings zigzag. The jitter is
                // up to ±0.25 radians.
                float angle = s * Mathf.PI * 2 / 6 + (r % 2) * Mathf.PI / 6 + rng.Range(-0.25f, 0.25f);
                float radius = rng.Range(0.78f, 1.12f);
                rings[r][s] = new Vector3(
                    Mathf.Sin(polar) * Mathf.Cos(angle) * radius,
                    Mathf.Cos(polar) * radius * 0.8f,
                    Mathf.Sin(polar) * Mathf.Sin(angle) * radius);
            }
        }
        Vector3 top = new(rng.Range(-0.15f, 0.15f), rng.Range(0.62f, 0.82f), rng.Range(-0.15f, 0.15f));
        Vector3 bottom = new(0, -rng.Range(0.52f, 0.62f), 0);

        Builder b = new();
        Vector3 centre = Vector3.zero;
        for (int s = 0; s < 6; s++)
        {
            int u = (s + 1) % 6;
            b.Facet(top, rings[0][s], rings[0][u], centre);
            for (int r = 0; r < 2; r++)
            {
                b.Facet(rings[r][s], rings[r][u], rings[r + 1][s], centre);
                b.Facet(rings[r][u], rings[r + 1][u], rings[r + 1][s], centre);
            }
            b.Facet(bottom, rings[2][s], rings[2][u], centre);
        }

        // 20 points in all: 18 from the rings, plus the top and the bottom.
        List<Vector3> hull = new() { top, bottom };
        float low = bottom.y;
        foreach (Vector3[] ringList in rings)
        {
            foreach (Vector3 point in ringList)
            {
                hull.Add(point);
                // The lower ring can sit below the bottom point. With radius 1.12, its y is
                // cos(3π/4) × 1.12 × 0.8 ≈ -0.63, lower than the deepest possible bottom of -0.62.
                low = Mathf.Min(low, point.y);
            }
        }

        RockShape rock = new()
        {
            Mesh = b.Build($"OpioidMod_Rock_{seed}"),
            Points = hull.ToArray(),
            Bottom = low,
        };
        rocks[seed] = rock;
        return rock;
    }
}
