using System.Collections.Generic;
using HarmonyLib;
using OpioidMod.Visuals;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Tiles;
using UnityEngine;

namespace OpioidMod.Machines;

// Stops a machine being put down where its footprint overlaps another placed item.
//
// A machine's footprint is the bounds of its model (under the holder object) together with its
// footprint tiles, worked out in the machine's own space and turned into a square in the world.
// Other items count by their tile squares. Items the game lets share a tile are let through, and
// anything on another floor is ignored. A refused spot is marked invalid and its tiles painted.
internal static partial class PlacementClearance
{
    // How much two footprints may overlap and still count as only touching.
    private const float Tolerance = 0.05f;
    private const string HolderName = "OpioidMod_MachineModel";

    /// <summary>
    /// Model-space footprints of placed machines, keyed by native pointer, measured once and reused
    /// each frame.
    /// </summary>
    private static readonly Dictionary<nint, Rect> placedShapes = new();
    // The footprint tiles of each item, looked up once per session.
    private static readonly Dictionary<nint, FootprintTile[]> tilesOf = new();
    private static int lastFrame = -1;

    // One reused list for asking the game whether two items may share a tile.
    private static readonly Il2CppSystem.Collections.Generic.List<GridItem> one = new();
    /// <summary>
    /// Items already tested in this pass, so an item reached twice is checked only once.
    /// </summary>
    private static readonly HashSet<nint> seen = new();
    private static float Half
    {
        get
        {
            float size = 0.5f;
            try { size = Il2CppScheduleOne.Tiles.Grid.TileSize; } catch { }
            // The game's tile size is used when it reads between 0.05 and 4; otherwise half of 0.5
            // (0.25) is used.
            return float.IsFinite(size) && size > 0.05f && size < 4f ? size / 2f : 0.25f;
        }
    }
    private static nint ghostPtr;
    private static Rect? ghostShape;
    private static nint session;
    private static nint lastHandler;
    private static UnityEngine.Vector3 lastPos;
    private static UnityEngine.Quaternion lastRot;
    private static string lastBlocker;
    private static readonly HashSet<string> logged = new();
    private static bool warned;

    /// <summary>
    /// Pointer-keyed caches must be emptied between sessions, as native pointers may be reused for
    /// other objects.
    /// </summary>
    public static void Reset()
    {
        session = IntPtr.Zero;
        ghostPtr = IntPtr.Zero;
        ghostShape = null;
        placedShapes.Clear();
        tilesOf.Clear();
        lastFrame = -1;
        lastBlocker = null;
        logged.Clear();
    }

    private static void Block(BuildUpdate_Grid handler, GridItem item)
    {
        handler._validPosition = false;
        // A failure painting one tile doesn't stop the others from being painted.
        foreach (FootprintTile tile in Tiles(item))
            try { tile.tileAppearance?.SetColor(ETileColor.Red); } catch { }
    }

    /// <summary>
    /// Items more than 1.5 units above or below count as on another floor and are ignored.
    /// </summary>
    private const float FloorGap = 1.5f;   // half a floor, each way
    private const float Reach = 6f;

    // Says once per item and blocker what a spot was refused for, in the frame it was refused.
    internal static void Note(BuildUpdate_Grid handler)
    {
        // Only a refusal from this frame is reported, and logging stops after 40 distinct item and
        // blocker pairs.
        if (lastBlocker == null || lastFrame != UnityEngine.Time.frameCount || logged.Count > 40) return;
        string item = handler.ItemInstance?.Definition?.Name ?? "an item";
        if (logged.Add(item + "|" + lastBlocker))
            Log.Msg($"Placement: refused a spot for {item}: it would go into {lastBlocker}.");
    }

    private static string Check(GridItem item, Transform root, Vector2[] mine, GridItem other)
    {
        // A collected wrapper is skipped, and seen.Add makes a repeat of the same item return at
        // once.
        if (other == null || other.WasCollected || !seen.Add(other.Pointer)) return null;
        if (UnityEngine.Mathf.Abs(other.transform.position.y - root.position.y) > FloorGap) return null;
        // Overlapping items the game lets share a tile are allowed through.
        if (!AnyOverlap(TileSquares(other), mine) || CanShare(item, other)) return null;
        return Name(other);
    }

    // The game's own rule for items that may share a tile.
    private static bool CanShare(GridItem building, GridItem other)
    {
        // The list is cleared before and after use, so it never keeps a reference to an item
        // between calls.
        one.Clear();
        one.Add(other);
        try { return building.CanShareTileWith(one); }
        finally { one.Clear(); }
    }

    private static string Name(GridItem item)
    {
        try { return item.ItemInstance?.Definition?.Name ?? item.name; } catch { return "something"; }
    }

    private static Transform FindHolder(Transform under)
    {
        foreach (Transform t in under.GetComponentsInChildren<Transform>(true))
            if (t.name == HolderName) return t;
        return null;
    }

    // The machine's footprint in its own space, x and z: its model's bounds and its footprint tiles.
    private static Rect? MachineShape(Transform root, Transform holder)
    {
        bool any = false;
        float minX = 0, maxX = 0, minZ = 0, maxZ = 0;
        void Add(float x0, float x1, float z0, float z1)
        {
            if (!any) { minX = x0; maxX = x1; minZ = z0; maxZ = z1; any = true; }
            else
            {
                minX = UnityEngine.Mathf.Min(minX, x0); maxX = UnityEngine.Mathf.Max(maxX, x1);
                minZ = UnityEngine.Mathf.Min(minZ, z0); maxZ = UnityEngine.Mathf.Max(maxZ, z1);
            }
        }
        // The model's bounds are measured in the root's space, so the rectangle turns along with
        // the machine.
        if (holder != null && VisualKit.MeshBounds(holder, root, _ => false, out UnityEngine.Bounds c))
            Add(c.min.x, c.max.x, c.min.z, c.max.z);
        float h = Half;
        foreach (FootprintTile tile in root.GetComponentsInChildren<FootprintTile>(true))
        {
            UnityEngine.Vector3 p = root.InverseTransformPoint(tile.transform.position);
            // Each tile adds a square of side 2·Half about its centre; with 0.5 tiles, a tile at
            // x=1 spans 0.75 to 1.25.
            Add(p.x - h, p.x + h, p.z - h, p.z + h);
        }
        // Null when there is neither a model nor a tile, so an unmeasured machine blocks nothing.
        return any ? UnityEngine.Rect.MinMaxRect(minX, minZ, maxX, maxZ) : (Rect?)null;
    }

    // The footprint of a placed machine where it stands. Null while nothing of it can be measured.
    private static Vector2[] PlacedShape(MachineView view)
    {
        GridItem item = view.Station;
        var root = item.transform;
        nint key = item.Pointer;
        Rect r;
        if (!placedShapes.TryGetValue(key, out r))
        {
            Rect? s = MachineShape(root, view.Holder);
            // Nothing is cached until the shape can be measured, so a model that loads later is
            // still picked up.
            if (s == null) return null;
            r = s.Value;
            placedShapes[key] = r;
        }
        return World(root, r);
    }

    /// <summary>
    /// The corners go round in order, so adjacent corners give the rectangle's two edge directions
    /// in Apart.
    /// </summary>
    private static Vector2[] World(Transform root, Rect r) => new[]
    {
        Flat(root.TransformPoint(new UnityEngine.Vector3(r.xMin, 0, r.yMin))),
        Flat(root.TransformPoint(new UnityEngine.Vector3(r.xMax, 0, r.yMin))),
        Flat(root.TransformPoint(new UnityEngine.Vector3(r.xMax, 0, r.yMax))),
        Flat(root.TransformPoint(new UnityEngine.Vector3(r.xMin, 0, r.yMax)))
    };

    private static FootprintTile[] Tiles(GridItem item)
    {
        FootprintTile[] array;
        if (!tilesOf.TryGetValue(item.Pointer, out array))
        {
            array = item.GetComponentsInChildren<FootprintTile>(true);
            tilesOf[item.Pointer] = array;
        }
        return array;
    }

    // One square per footprint tile, centred on the tile and turned with the item.
    private static List<Vector2[]> TileSquares(GridItem item)
    {
        var list = new List<Vector2[]>();
        UnityEngine.Transform iTransform = item.transform;
        // Half-extents follow the item's own axes, so a rotated item gets rotated squares.
        Vector2 right = Flat(iTransform.right).normalized * Half;
        Vector2 forward = Flat(iTransform.forward).normalized * Half;
        foreach (FootprintTile tile in Tiles(item))
        {
            if (tile == null) continue;
            Vector2 c = Flat(tile.transform.position);
            list.Add(new[] { c - right - forward, c + right - forward, c + right + forward, c - right + forward });
        }
        return list;
    }

    private static Vector2 Flat(UnityEngine.Vector3 v) => new(v.x, v.z);

    private static bool AnyOverlap(List<Vector2[]> shapes, Vector2[] other)
    {
        foreach (Vector2[] s in shapes) if (Overlap(s, other)) return true;
        return false;
    }

    /// <summary>
    /// Separating-axis test: two rectangles are apart when some edge normal of either one separates
    /// them.
    /// </summary>
    private static bool Overlap(Vector2[] a, Vector2[] b) => !Apart(a, b, a) && !Apart(a, b, b);

    private static bool Apart(Vector2[] a, Vector2[] b, Vector2[] edges)
    {
        for (int i = 0; i < 2; i++)   // adjacent sides cover both normals of the rectangle
        {
            Vector2 axis = edges[i + 1] - edges[i];
            // A degenerate edge gives no usable axis and is skipped.
            if (axis.sqrMagnitude < 1e-8f) continue;
            axis.Normalize();
            Project(a, axis, out float minA, out float maxA);
            Project(b, axis, out float minB, out float maxB);
            // An overlap of 0.05 or less counts as separated, so footprints that just touch stay
            // allowed.
            if (UnityEngine.Mathf.Min(maxA, maxB) - UnityEngine.Mathf.Max(minA, minB) <= Tolerance) return true;
        }
        return false;
    }

    private static void Project(Vector2[] corners, Vector2 axis, out float min, out float max)
    {
        min = max = UnityEngine.Vector2.Dot(corners[0], axis);
        for (int i = 1; i < corners.Length; i++)
        {
            float d = UnityEngine.Vector2.Dot(corners[i], axis);
            if (d < min) min = d;
            if (d > max) max = d;
        }
    }

    /// <summary>
    /// Refuses the spot a machine's ghost is at when its footprint runs into another placed item within
    /// reach on the same floor: placed machines by their whole footprint, other items by their tiles.
    /// The verdict is worked out again only once the ghost has moved or turned.
    /// </summary>
    internal static void Apply(BuildUpdate_Grid handler)
    {
        try
        {
            if (handler == null || !Machines.IsMachine(handler.ItemInstance?.Definition?.ID)) return;
            GridItem item = handler.BuildableItemClass;
            if (item == null) return;
            var root = item.transform;
            nint handlerPtr = handler.Pointer;
            nint itemPtr = item.Pointer;

            // A new handler starts a new round of building; tiles and shapes noted before may belong to
            // items removed since, whose pointers can come back for other objects.
            if (handlerPtr != session)
            {
                session = handlerPtr;
                tilesOf.Clear();
                placedShapes.Clear();
                lastHandler = IntPtr.Zero;
            }

            if (handlerPtr != lastHandler || root.position != lastPos || root.rotation != lastRot)
            {
                lastHandler = handlerPtr;
                lastPos = root.position;
                lastRot = root.rotation;
                lastBlocker = null;

                // The ghost's own shape is measured once; a ghost with neither model nor tiles blocks
                // nothing and is measured again next time.
                if (ghostPtr != itemPtr || ghostShape == null)
                {
                    ghostPtr = itemPtr;
                    ghostShape = MachineShape(root, FindHolder(root));
                }

                if (ghostShape != null)
                {
                    Vector2[] mine = World(root, ghostShape.Value);
                    seen.Clear();
                    // The ghost never counts against itself.
                    seen.Add(itemPtr);

                    foreach (MachineView view in Machines.Placed)
                    {
                        GridItem other = view.Station;
                        if (other == null || other.WasCollected) continue;
                        var at = other.transform.position;
                        if ((at - root.position).sqrMagnitude > Reach * Reach ||
                            UnityEngine.Mathf.Abs(at.y - root.position.y) > FloorGap) continue;
                        Vector2[] theirs = PlacedShape(view);
                        // A machine that can't be measured yet is left to the tile check below.
                        if (theirs == null) continue;
                        seen.Add(other.Pointer);
                        if (Overlap(theirs, mine) && !CanShare(item, other))
                        {
                            lastBlocker = Name(other);
                            break;
                        }
                    }

                    // An item with several colliders is reached once per collider; Check tests it once.
                    if (lastBlocker == null)
                    {
                        foreach (UnityEngine.Collider collider in UnityEngine.Physics.OverlapSphere(root.position, Reach, -1,
                            UnityEngine.QueryTriggerInteraction.Collide))
                        {
                            GridItem other = collider != null ? collider.GetComponentInParent<GridItem>() : null;
                            lastBlocker = Check(item, root, mine, other);
                            if (lastBlocker != null) break;
                        }
                    }
                }
            }

            if (lastBlocker == null) return;
            Block(handler, item);
            lastFrame = UnityEngine.Time.frameCount;
        }
        catch (System.Exception e)
        {
            if (!warned)
            {
                warned = true;
                Log.Warning("Placement: couldn't check a machine's clearance (" + e.Message + "); only the game's own check applies.");
            }
        }
    }
}

[HarmonyPatch(typeof(BuildUpdate_Grid), nameof(BuildUpdate_Grid.CheckIntersections))]
internal static class Patch_ClearanceAfterCheck
{
    /// <summary>
    /// The clearance is applied after the game's own intersection check, so a spot the game accepts
    /// can still be refused.
    /// </summary>
    private static void Postfix(BuildUpdate_Grid __instance) => PlacementClearance.Apply(__instance);
}

[HarmonyPatch(typeof(BuildUpdate_Grid), nameof(BuildUpdate_Grid.UpdateMaterials))]
internal static class Patch_ClearanceBeforeColour
{
    /// <summary>
    /// Low priority lets other prefixes run first, and the valid flag is settled before the game
    /// picks the ghost's colour.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    private static void Prefix(BuildUpdate_Grid __instance)
    {
        PlacementClearance.Apply(__instance);
        try { PlacementClearance.Note(__instance); } catch { }
    }
}
