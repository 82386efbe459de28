/*
 * Stores a graph node's position, optional normal, neighbour indices and path costs (fCost = g +
 * h), and orders nodes for a priority queue.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PathNode:IPriorityQueueElem<PathNode>
{
    public PathNode(Vector2 pos)
    {
        m_pos = pos;
    }

    public PathNode(Vector2 pos, Vector2 normal)
    {
        m_pos = pos;
        m_normal = normal;
    }

    public Vector2 m_pos;
    public Vector2 m_normal;
    public List<int> m_links = new List<int>(); // Indices of other nodes.
    public float m_gCost = 1;
    public float m_hCost;
    public PathNode m_parent;
    private int m_index;

    public float fCost => m_gCost + m_hCost;

    public int index
    {
        get { return m_index; }
        set { m_index = value; }
    }

    public int CompareTo(PathNode other)
    {
        var result = fCost.CompareTo(other.fCost);
        if (result == 0)
            result = m_hCost.CompareTo(other.m_hCost);

        // Negated so a lower fCost compares greater, with ties going to the lower hCost; e.g.
        // fCost 5 against 7 yields 1.
        return -(result);
    }
}
