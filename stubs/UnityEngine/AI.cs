// Stand-in for UnityEngine.AI's navigation mesh: walkable areas the game world adds, nearest-point queries on them, and agents that know whether they stand on one.
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        private static readonly List<(int AgentTypeId, int Area, Bounds Box)> surfaces = new();

        /// <summary>Not Unity's: the game world adds a walkable box (a flat one for a floor) of an
        /// area (0 is Walkable) for one agent type, as baking a navigation mesh would.</summary>
        public static void AddSurface(int agentTypeID, int area, Bounds box) => surfaces.Add((agentTypeID, area, box));

        /// <summary>The nearest walkable point within reach for the filter's agent type and areas.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = default;
            float best = maxDistance * maxDistance;
            bool found = false;
            foreach (var (agentTypeId, area, box) in surfaces)
            {
                if (agentTypeId != filter.agentTypeID || (filter.areaMask & (1 << area)) == 0)
                {
                    continue;
                }

                var point = Vector3.Max(box.min, Vector3.Min(box.max, sourcePosition));
                float distance = (point - sourcePosition).sqrMagnitude;
                if (distance <= best)
                {
                    best = distance;
                    hit.position = point;
                    found = true;
                }
            }

            return found;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public int agentTypeID { get; set; }

        /// <summary>Whether the agent is enabled, active and standing on its agent type's mesh.</summary>
        public bool isOnNavMesh
            => enabled && gameObject.activeInHierarchy
            && NavMesh.SamplePosition(transform.position, out _, 0.1f, new NavMeshQueryFilter { agentTypeID = agentTypeID, areaMask = NavMesh.AllAreas });
    }
}
