// Stand-in for UnityEngine.Mesh, MeshFilter and the built-in primitive shapes: meshes keep their vertex data and compute their bounds and normals.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] vertexData = Array.Empty<Vector3>();
        private Vector3[] normalData = Array.Empty<Vector3>();
        private Vector4[] tangentData = Array.Empty<Vector4>();
        private Vector2[] uvData = Array.Empty<Vector2>();
        private List<int[]> subMeshes = new() { Array.Empty<int>() };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; private set; }

        /// <summary>False once the CPU copy was let go by UploadMeshData; the data then reads back empty.</summary>
        public bool isReadable { get; private set; } = true;

        public Il2CppStructArray<Vector3> vertices
        {
            get => Read(vertexData);
            set => vertexData = (Vector3[])value ?? Array.Empty<Vector3>();
        }

        public Il2CppStructArray<Vector3> normals
        {
            get => Read(normalData);
            set => normalData = (Vector3[])value ?? Array.Empty<Vector3>();
        }

        public Il2CppStructArray<Vector4> tangents
        {
            get => Read(tangentData);
            set => tangentData = (Vector4[])value ?? Array.Empty<Vector4>();
        }

        public Il2CppStructArray<Vector2> uv
        {
            get => Read(uvData);
            set => uvData = (Vector2[])value ?? Array.Empty<Vector2>();
        }

        /// <summary>Every submesh's triangles in turn; setting them makes one submesh and recomputes the bounds.</summary>
        public Il2CppStructArray<int> triangles
        {
            get => Read(subMeshes.SelectMany(s => s).ToArray());
            set
            {
                subMeshes = new List<int[]> { CheckedIndices(value) };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count > Math.Max(1, value))
                {
                    subMeshes.RemoveAt(subMeshes.Count - 1);
                }

                while (subMeshes.Count < value)
                {
                    subMeshes.Add(Array.Empty<int>());
                }
            }
        }

        /// <summary>
        /// When the mesh is no longer readable, this stub silently hands back an empty array. Unity
        /// instead logs an error about accessing data on a non-readable mesh before returning
        /// nothing.
        /// </summary>
        private Il2CppStructArray<T> Read<T>(T[] data) where T : unmanaged
            => isReadable ? new Il2CppStructArray<T>(data) : new Il2CppStructArray<T>(0);

        private int[] CheckedIndices(int[] indices)
        {
            // Bad indices throw here, from both the triangles setter and SetTriangles. For
            // example, a count of 7, or an index equal to the vertex count, throws. Unity logs an
            // error and leaves the mesh's triangles unchanged instead of throwing.
            if (indices.Length % 3 != 0 || indices.Any(i => i < 0 || i >= vertexData.Length))
            {
                throw new ArgumentException("Triangles must come in threes and index existing vertices.");
            }

            return indices;
        }

        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh, bool calculateBounds)
        {
            // An out-of-range submesh throws here. Unity reports this with a logged error rather
            // than an exception.
            if (submesh < 0 || submesh >= subMeshes.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(submesh));
            }

            subMeshes[submesh] = CheckedIndices(triangles);
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        /// <summary>The box around every vertex.</summary>
        public void RecalculateBounds()
        {
            if (vertexData.Length == 0)
            {
                bounds = default;
                return;
            }

            var b = new Bounds(vertexData[0], Vector3.zero);
            foreach (var v in vertexData)
            {
                b.Encapsulate(v);
            }

            bounds = b;
        }

        /// <summary>Each vertex's normal is the area-weighted sum of the faces that use it.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertexData.Length];
            foreach (var indices in subMeshes)
            {
                for (int t = 0; t + 2 < indices.Length; t += 3)
                {
                    int a = indices[t], b = indices[t + 1], c = indices[t + 2];
                    var face = Vector3.Cross(vertexData[b] - vertexData[a], vertexData[c] - vertexData[a]);
                    sums[a] += face;
                    sums[b] += face;
                    sums[c] += face;
                }
            }

            normalData = sums.Select(n => n.normalized).ToArray();
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable)
            {
                isReadable = false;
                vertexData = Array.Empty<Vector3>();
                normalData = Array.Empty<Vector3>();
                tangentData = Array.Empty<Vector4>();
                uvData = Array.Empty<Vector2>();
                subMeshes = subMeshes.Select(_ => Array.Empty<int>()).ToList();
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>The shapes GameObject.CreatePrimitive makes, one shared mesh each, sized as Unity's.</summary>
    internal static class Primitives
    {
        /// <summary>
        /// With 24 steps around and 12 from pole to pole, this stub's sphere has 13 × 25 = 325
        /// vertices and its cylinder has 24 × 10 = 240. These counts are fewer and differently laid
        /// out than Unity's built-in meshes, though the overall sizes match.
        /// </summary>
        private const int Segments = 24;
        private static readonly Dictionary<PrimitiveType, Mesh> meshes = new();
        private static Material defaultMaterial;

        /// <summary>The render pipeline's default lit material, which new primitives start with.</summary>
        internal static Material DefaultMaterial
        {
            get
            {
                if (defaultMaterial == null)
                {
                    defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
                }

                return defaultMaterial;
            }
        }

        internal static Mesh MeshFor(PrimitiveType type)
        {
            if (!meshes.TryGetValue(type, out var mesh) || mesh == null)
            {
                var builder = new Builder();
                switch (type)
                {
                    case PrimitiveType.Cube:
                        builder.Box();
                        break;
                    case PrimitiveType.Sphere:
                        builder.Rings(Enumerable.Range(0, Segments / 2 + 1).Select(i => (MathF.PI * i / (Segments / 2), 0f)));
                        break;
                    case PrimitiveType.Capsule:
                        var upper = Enumerable.Range(0, Segments / 4 + 1).Select(i => (MathF.PI / 2f * i / (Segments / 4), 0.5f));
                        var lower = Enumerable.Range(0, Segments / 4 + 1).Select(i => (MathF.PI / 2f * (1f + (float)i / (Segments / 4)), -0.5f));
                        builder.Rings(upper.Concat(lower));
                        break;
                    // Every type other than the three named above builds the cylinder. A flat
                    // shape such as Unity's Plane or Quad would therefore come out as a cylinder
                    // in this stub.
                    default:
                        builder.Cylinder();
                        break;
                }

                mesh = builder.Finish(type.ToString());
                meshes[type] = mesh;
            }

            return mesh;
        }

        private sealed class Builder
        {
            private readonly List<Vector3> v = new();
            private readonly List<Vector3> n = new();
            private readonly List<Vector2> uv = new();
            private readonly List<int> t = new();

            private int Add(Vector3 position, Vector3 normal, Vector2 texture)
            {
                v.Add(position);
                n.Add(normal);
                uv.Add(texture);
                return v.Count - 1;
            }

            /// <summary>Adds a triangle wound so that its face points the way its normals do.</summary>
            private void Triangle(int a, int b, int c)
            {
                var face = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                bool flip = Vector3.Dot(face, n[a] + n[b] + n[c]) < 0f;
                t.Add(a);
                t.Add(flip ? c : b);
                t.Add(flip ? b : c);
            }

            private void Quad(int a, int b, int c, int d)
            {
                Triangle(a, b, c);
                Triangle(a, c, d);
            }

            /// <summary>A unit cube about the origin.</summary>
            internal void Box()
            {
                Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
                for (int i = 0; i < 3; i++)
                {
                    for (int sign = -1; sign <= 1; sign += 2)
                    {
                        var normal = axes[i] * sign;
                        var u = axes[(i + 1) % 3] * 0.5f;
                        var w = axes[(i + 2) % 3] * 0.5f;
                        var centre = normal * 0.5f;
                        Quad(
                            Add(centre - u - w, normal, new Vector2(0f, 0f)),
                            Add(centre + u - w, normal, new Vector2(1f, 0f)),
                            Add(centre + u + w, normal, new Vector2(1f, 1f)),
                            Add(centre - u + w, normal, new Vector2(0f, 1f)));
                    }
                }
            }

            /// <summary>Rings of a 0.5 radius sphere from top (angle 0) to bottom (angle pi), each
            /// moved up or down by its offset; capsules split the sphere this way.</summary>
            internal void Rings(IEnumerable<(float Angle, float Offset)> rings)
            {
                var list = rings.ToList();
                for (int i = 0; i < list.Count; i++)
                {
                    var (angle, offset) = list[i];
                    for (int j = 0; j <= Segments; j++)
                    {
                        float around = 2f * MathF.PI * j / Segments;
                        var normal = new Vector3(MathF.Sin(angle) * MathF.Cos(around), MathF.Cos(angle), MathF.Sin(angle) * MathF.Sin(around));
                        Add(normal * 0.5f + new Vector3(0f, offset, 0f), normal, new Vector2((float)j / Segments, 1f - (float)i / (list.Count - 1)));
                    }
                }

                for (int i = 0; i + 1 < list.Count; i++)
                {
                    for (int j = 0; j < Segments; j++)
                    {
                        int a = i * (Segments + 1) + j, b = a + Segments + 1;
                        Quad(a, a + 1, b + 1, b);
                    }
                }
            }

            /// <summary>Radius 0.5, from y -1 to 1, with flat caps.</summary>
            internal void Cylinder()
            {
                for (int j = 0; j < Segments; j++)
                {
                    float a0 = 2f * MathF.PI * j / Segments, a1 = 2f * MathF.PI * (j + 1) / Segments;
                    var n0 = new Vector3(MathF.Cos(a0), 0f, MathF.Sin(a0));
                    var n1 = new Vector3(MathF.Cos(a1), 0f, MathF.Sin(a1));
                    float u0 = (float)j / Segments, u1 = (float)(j + 1) / Segments;
                    Quad(
                        Add(n0 * 0.5f + Vector3.down, n0, new Vector2(u0, 0f)),
                        Add(n1 * 0.5f + Vector3.down, n1, new Vector2(u1, 0f)),
                        Add(n1 * 0.5f + Vector3.up, n1, new Vector2(u1, 1f)),
                        Add(n0 * 0.5f + Vector3.up, n0, new Vector2(u0, 1f)));
                    for (int cap = -1; cap <= 1; cap += 2)
                    {
                        var up = Vector3.up * cap;
                        Triangle(
                            Add(up, up, new Vector2(0.5f, 0.5f)),
                            Add(n0 * 0.5f + up, up, new Vector2(0.5f + n0.x * 0.5f, 0.5f + n0.z * 0.5f)),
                            Add(n1 * 0.5f + up, up, new Vector2(0.5f + n1.x * 0.5f, 0.5f + n1.z * 0.5f)));
                    }
                }
            }

            internal Mesh Finish(string name)
            {
                var mesh = new Mesh
                {
                    name = name,
                    vertices = v.ToArray(),
                    normals = n.ToArray(),
                    uv = uv.ToArray(),
                    hideFlags = HideFlags.DontUnloadUnusedAsset,
                };
                mesh.triangles = t.ToArray();
                return mesh;
            }
        }
    }
}
