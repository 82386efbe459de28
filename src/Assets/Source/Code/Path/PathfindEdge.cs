/*
 * Pairs two node indices as one edge, with an integer disabled field.
 */
using UnityEngine;

public class PathfindEdge
{

    public int node1;
    public int node2;
    public int disabled;

    public PathfindEdge()
    {

    }
}
