using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Dalek
{
    // Reading the level's navigation grid: the same one the vanilla monsters walk. All his
    // routes go through it.
    internal static class Nav
    {
        const float ResolveReach = 2f;      // snapped onto the grid this far out, and no further
        const float GoalSnap = 3f;          // a goal, snapped wider
        const float Complete = 1.5f;        // a partial route can end this far short of the goal and still count
        static readonly NavMeshPath scratch = new NavMeshPath();
        static int? agentType;              // found once, the first time a shape works
        static List<int> candidates;        // the shapes to try until then

        // A level's grid is its own, so each new one is looked up again.
        internal static void Forget()
        {
            agentType = null;
            candidates = null;
        }

        static NavMeshQueryFilter Filter(int type) => new NavMeshQueryFilter { agentTypeID = type, areaMask = NavMesh.AllAreas };

        // The agent shapes to try: the one that worked, once known; else every shape at hand.
        static IEnumerable<int> Candidates()
        {
            if (agentType.HasValue) return new[] { agentType.Value };
            // Built once per level and kept until Forget clears it.
            candidates ??= Collect();
            return candidates;
        }

        // Every agent shape the scene's agents use, then every shape in the grid's settings.
        static List<int> Collect()
        {
            var found = new List<int>();
            // Shapes used by the scene's live agents are tried before the rest from the settings;
            // each shape appears once.
            foreach (var agent in Object.FindObjectsOfType<NavMeshAgent>())
                if (!found.Contains(agent.agentTypeID)) found.Add(agent.agentTypeID);
            for (int i = 0; i < NavMesh.GetSettingsCount(); i++)
            {
                int t = NavMesh.GetSettingsByIndex(i).agentTypeID;
                if (!found.Contains(t)) found.Add(t);
            }
            return found;
        }

        // Onto his grid, within range of where he was set. The first shape that works is his
        // from then on.
        internal static bool Sample(Vector3 position, float range, out Vector3 onMesh)
        {
            foreach (int type in Candidates())
            {
                if (NavMesh.SamplePosition(position, out NavMeshHit hit, range, Filter(type)))
                {
                    // Only the first success fixes the shape; later calls try that one alone.
                    agentType ??= type;
                    onMesh = hit.position;
                    return true;
                }
            }
            onMesh = position;
            return false;
        }

        // A way between two points: both ends snapped onto the grid first, the whole polyline
        // of the route -- or null.
        internal static Vector3[] Path(Vector3 start, Vector3 end)
        {
            foreach (int type in Candidates())
            {
                var filter = Filter(type);
                if (!NavMesh.SamplePosition(start, out var from, ResolveReach, filter)) continue;
                if (!NavMesh.SamplePosition(end, out var goal, GoalSnap, filter)) continue;
                if (!NavMesh.CalculatePath(from.position, goal.position, filter, scratch)) continue;
                // An invalid route, or one with fewer than two corners, moves on to the next
                // shape. A partial route ending more than 1.5 m short of the goal, say 2 m, ends
                // the search with null instead.
                if (scratch.status == NavMeshPathStatus.PathInvalid || scratch.corners.Length < 2) continue;
                // A partial route counts only if it ends near the goal.
                if (scratch.status == NavMeshPathStatus.PathPartial
                    && Vector3.Distance(scratch.corners[scratch.corners.Length - 1], goal.position) > Complete)
                    return null;
                // A usable route fixes the shape, the same way Sample does.
                if (!agentType.HasValue)
                {
                    agentType = type;
                    Plugin.Debug($"navmesh agent type {type}");
                }
                return scratch.corners;
            }
            return null;
        }

        // Whether a complete route leads from a to b, judged by the first shape on which both
        // ends lie on the grid.
        internal static bool Connected(Vector3 a, Vector3 b)
        {
            foreach (int type in Candidates())
            {
                var filter = Filter(type);
                if (!NavMesh.SamplePosition(a, out var fromNode, ResolveReach, filter)) continue;
                if (!NavMesh.SamplePosition(b, out var toNode, ResolveReach, filter)) continue;
                // Decided on the first shape where both ends sample; later shapes are not tried,
                // and a partial route counts as unconnected.
                return NavMesh.CalculatePath(fromNode.position, toNode.position, filter, scratch)
                    && scratch.status == NavMeshPathStatus.PathComplete;
            }
            return false;
        }

        internal static float Length(Vector3[] corners)
        {
            // No route reads as infinitely long, so it loses any shortest-route comparison.
            if (corners == null) return float.PositiveInfinity;
            float total = 0f;
            // The sum of the straight legs: corners 3 m then 4 m apart give 7, and a single corner
            // gives 0.
            for (int i = 1; i < corners.Length; i++) total += Vector3.Distance(corners[i - 1], corners[i]);
            return total;
        }
    }
}
