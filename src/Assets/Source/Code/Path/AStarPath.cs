/*
 * Runs an A* search over PathNode objects whose links are indices into the nodes array, then
 * rebuilds the route by following parent links back from the goal. The route goes to the callback
 * as an array of points. The whole search runs inside one step of the coroutine, which yields once
 * before reporting. An unreachable goal gives an empty array and false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class AStarPath
{
    public static IEnumerator calculate(PathNode startNode, PathNode endNode, PathNode[] nodes,
        Action<Vector2[], bool> callback, float offset = 0f)
    {
        var openList = new PriorityQueue<PathNode>(nodes.Length);
        var closedList = new HashSet<PathNode>();
        var success = false;

        openList.add(startNode);
        while (openList.count > 0)
        {
            var currentNode = openList.removeFirst();
            closedList.Add(currentNode);

            if (currentNode == endNode)
            {
                success = true;
                break;
            }

            // Each link index is looked up in the same nodes array passed in, so indices must be
            // valid for it.
            foreach (var neighbour in currentNode.m_links.Select(index => nodes[index]))
            {
                if (closedList.Contains(neighbour)) continue;

                var costToNeighbour = currentNode.m_gCost + getDistance(currentNode, neighbour);
                // A queued neighbour keeps its costs unless the new route is strictly shorter; an
                // unqueued neighbour always takes the new costs, whatever gCost it already holds.
                if (costToNeighbour >= neighbour.m_gCost && openList.contains(neighbour)) continue;

                neighbour.m_gCost = costToNeighbour;
                neighbour.m_hCost = getDistance(neighbour, endNode);
                neighbour.m_parent = currentNode;

                if (!openList.contains(neighbour))
                    openList.add(neighbour);

                openList.updateItem(neighbour);
            }
        }

        yield return null;

        if (success)
            callback(retrace(startNode, endNode, offset), true);
        else
            callback(new Vector2[0], false);
    }

    private static Vector2[] retrace(PathNode startNode, PathNode endNode, float offset = 0f)
    {
        var path = new List<Vector2>();
        // Walks parent links from the goal back to the start; every point except the start is
        // pulled back along its node's normal by offset.
        for (var node = endNode; node != startNode; node = node.m_parent)
            path.Add(node.m_pos - node.m_normal*offset);

        path.Add(startNode.m_pos);
        path.Reverse();

        return path.ToArray();
    }

    /// <summary>
    /// Euclidean distance serves both as step cost and as heuristic.
    /// </summary>
    private static float getDistance(PathNode a, PathNode b) => (a.m_pos - b.m_pos).magnitude;
}
