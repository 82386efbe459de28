/*
 * Builds a visibility graph over a flat XZ map and answers path queries on it. initialize gathers
 * the obstacles and the walkable area, then generatemap2 turns their inflated outlines into
 * PathNode corners (collectnodes) and line-of-sight links between them (collectedges). Requests
 * are queued and run one at a time: tryNextFindPath adds temporary start and end nodes and runs
 * AStarPath.calculate as a coroutine. requestDone removes those nodes and stores the result, which
 * callers receive only when processPendingPathCallbacks runs. removeObstacle updates links in
 * place from per-edge blocker counts instead of rebuilding the graph.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


[System.Serializable]
public class Pathfinder : BasicSingleton<Pathfinder>
{
    /// <summary>
    /// Returns its argument unchanged, so the pathfinder is active exactly when the planet is
    /// shown.
    /// </summary>
    public bool shouldBeActive(bool whenShowingPlanet)
    {
        return whenShowingPlanet;
    }

    public event Action<StateEvent> m_onEventAction;
    public enum StateEvent
    {
        OnStarted,
        OnInvalid,
        OnChanged
    }

    /// <summary>
    /// A finished result held until processPendingPathCallbacks delivers it; m_unitindex stays -1
    /// unless set.
    /// </summary>
    private class PathCallback
    {
        public Action<Vector2[], bool> m_callback;
        public Vector2[] m_path;
        public bool m_success;
		public int m_unitindex = -1;

        public void process()
        {
            m_callback(m_path, m_success);
        }
    }

    /// <summary>
    /// Polygons built from points alone have null m_normals, and the offset checkLOS then falls
    /// back to the plain test; removeObstacle clears enabled so the polygon stops blocking.
    /// </summary>
    class Polygon
    {
        public Vector2[] m_points;
        public Vector2[] m_normals;
        public bool enabled;

        public Polygon(Vector2[] points)
        {
            m_points = points;
            enabled = true;
        }
        public Polygon(Vector2[] points, Vector2[] normals)
        {
            m_points = points;
            m_normals = normals;
            enabled = true;
        }

        public Polygon()
        {
            enabled = true;
        }
    }

    /// <summary>
    /// Only one request is in flight at a time: tryNextFindPath sets m_isProcessingPath and
    /// requestDone clears it.
    /// </summary>
    private PathRequest m_currentRequest;
    private bool m_isProcessingPath;
    //障碍物膨胀量
    [SerializeField]
    private float m_obstacleExtrusion = 0.1f;
    //是否显示hit boxes（一个矩形障碍物是通过这个绘制一个矩形）
    public bool m_showColliders = true;
    /// <summary>
    /// Every candidate link found by collectedges, addressed by list index. disabled is the number
    /// of other obstacles blocking it: 0 means the link is live in m_nodes, and -1 means its own
    /// obstacle was removed.
    /// </summary>
    public List<PathfindEdge> edgelist = new List<PathfindEdge>();
    public List<PathfinderObstacle> m_obstacles = new List<PathfinderObstacle>();

    private PathNode m_startNode;
    private PathNode m_endNode;
    /// <summary>
    /// Each obstacle's nodes form a block starting at its firstnodeindex, and walkable-area nodes
    /// follow all blocks. While a request runs, its start and end nodes sit at the end of the list.
    /// </summary>
    public List<PathNode> m_nodes = new List<PathNode>();
    private Queue<PathRequest> m_pathRequests = new Queue<PathRequest>();
    private List<PathCallback> m_pendingPathCallbacks = new List<PathCallback>();
    private PathfinderWalkable m_walkable;
    private CWPolygon m_WalkableCollider;
    /// <summary>
    /// Obstacle polygons in m_obstacles order come first, then the walkable polygon at index
    /// obstaclepolygoncount.
    /// </summary>
    private List<Polygon> polygonlist = new List<Polygon>();
    private int obstaclepolygoncount;    

    public float obstacleExtrusion { get { return m_obstacleExtrusion; } set { m_obstacleExtrusion = value; } }

    /// <summary>
    /// polygonlist and obstaclepolygoncount are left as they are, so checkLOS and isPointValid keep
    /// using the last generated polygons until initialize runs again.
    /// </summary>
    public void cleanUp()
    {
        m_isProcessingPath = false;
        m_currentRequest = null;

        m_obstacles.Clear();
        edgelist.Clear();

        m_pathRequests.Clear();
        m_nodes.Clear();
    }


    /// <summary>
    /// The path array is cloned, and Vector2 is a struct, so the stored copy does not change if the
    /// caller's array is reused.
    /// </summary>
    private void addPathCallback(Action<Vector2[], bool> callback, Vector2[] path, bool success, int unitindex)
    {
        PathCallback cb = new PathCallback();
        cb.m_callback = callback;
        cb.m_path = (Vector2[])path.Clone();
        cb.m_success = success;
		cb.m_unitindex = unitindex;

        m_pendingPathCallbacks.Add(cb);
    }

    /// <summary>
    /// Each callback runs before its path is recorded with GameController's gcp under the request's
    /// unit index; the list is emptied after all have run.
    /// </summary>
    public void processPendingPathCallbacks()
    {
        foreach (PathCallback cb in m_pendingPathCallbacks)
        {
            cb.process();
			Singleton<GameController>.instance.gcp.AddPath(cb.m_path,cb.m_unitindex);
        }
        m_pendingPathCallbacks.Clear();
    }

    public void replayPathCallbacks()
    {
        int path = Singleton<GameController>.instance.gcp.PC;
    }

    public int nPathNodes { get { return m_nodes.Count; } }
    public PathfinderWalkable walkable { get { return m_walkable; } }

    public int nNodes { get { return m_nodes.Count; } }
    public bool pendingRequest { get { return m_isProcessingPath; } }

    /// <summary>
    /// Obstacles and the walkable area must be registered before generatemap2, since collectnodes
    /// reads both.
    /// </summary>
    public void initialize()
    {
        PathfinderObstacle[] obstacles = FindObjectsOfType<PathfinderObstacle>();
        foreach (PathfinderObstacle obstacle in obstacles)
        {
            if (obstacle != null)
            {
                addObstacle(obstacle);
            }
            else
            {
                Debug.LogErrorFormat("Pathfinder.initialize found a PathfinderObstacle that is null!");
            }
        }
        PathfinderWalkable _walkable = FindObjectOfType<PathfinderWalkable>();
        setWalkable(_walkable);

        generatemap2();
    }

    /// <summary>
    /// A null walkable is ignored and the previous one is kept.
    /// </summary>
    public void setWalkable(PathfinderWalkable walkable)
    {
        if (walkable != null)
        {
            m_walkable = walkable;
            m_WalkableCollider = m_walkable.GetComponent<CWPolygon>();
        }
    }

    /// <summary>
    /// Duplicates are ignored, and a new obstacle affects the graph only after the next
    /// generatemap2.
    /// </summary>
    public void addObstacle(PathfinderObstacle obstacle)
    {
        if (!m_obstacles.Contains(obstacle))
        {
            m_obstacles.Add(obstacle);
        }
    }

    /// <summary>
    /// In Editor mode the obstacle is only dropped from the list. Otherwise the graph is patched in
    /// place, so m_obstacles keeps its order and polygonlist stays aligned with it.
    /// </summary>
    public void removeObstacle(PathfinderObstacle obstacle)
    {
        if (!m_obstacles.Contains(obstacle)) return;
        if (BasicSingleton<PlayfieldPlayerController>.instance.mode == PlayfieldPlayerController.Mode.Editor)
        {
            m_obstacles.Remove(obstacle);
            return;
        }
        // The index lines up because collectnodes added one polygon per obstacle in m_obstacles
        // order.
        polygonlist[m_obstacles.IndexOf(obstacle)].enabled = false;
        PathfinderObstacle _obs = obstacle;
        for (int i = 0; i < _obs.crossededges.Count; i++)
        {
            int edgeindex = _obs.crossededges[i];
            PathfindEdge edge = edgelist[edgeindex];
            // Example: an edge blocked by two obstacles starts at 2; removing one leaves 1 and no
            // link, and removing the second reaches 0 and relinks both ends.
            edge.disabled--;
            if (edge.disabled == 0)
            {
                m_nodes[edge.node1].m_links.Add(edge.node2);
                m_nodes[edge.node2].m_links.Add(edge.node1);
            }
        }
        // Edges ending on this obstacle's nodes are unlinked if live and set to -1, so later
        // decrements give -2, -3 and never reach 0 again.
        for (int i = 0; i < _obs.ownedges.Count; i++)
        {
            int edgeindex = _obs.ownedges[i];
            PathfindEdge edge = edgelist[edgeindex];
            if (edge.disabled == 0)
            {
                m_nodes[edge.node1].m_links.Remove(edge.node2);
                m_nodes[edge.node2].m_links.Remove(edge.node1);
            }
            edge.disabled = -1;
        }
    }

    /// <summary>
    /// Rebuilds m_nodes and polygonlist from scratch; collectedges depends on the firstnodeindex
    /// and nodecount values set here.
    /// </summary>
    void collectnodes()
    {
        m_nodes.Clear();
        polygonlist.Clear();
        obstaclepolygoncount = m_obstacles.Count;
        for (int i = 0; i < m_obstacles.Count; i++)
        {
            PathfinderObstacle obstacle = m_obstacles[i];
            obstacle.firstnodeindex = m_nodes.Count;
            obstacle.nodecount = obstacle.m_obstacleCollider.m_Points.Count;
            Vector2[] trpoints = transformPointsXZ(obstacle.m_obstacleCollider.m_Points.ToArray(), obstacle.m_obstacleCollider.transform);
            // Obstacles are inflated by the global plus per-obstacle amount, at least 0.01, with
            // the sign opposite to the one used for the walkable outline below.
            Vector2[] extrudedpoints = extrudePolygon(trpoints, -Mathf.Max(0.01f, m_obstacleExtrusion + obstacle.m_extraExtrusion));
            Vector2[] extrudedpointsex;
            Vector2[] normals;
            // Nodes sit a further 0.05 beyond the polygon kept in polygonlist, so a node is not on
            // the very outline that checkLOS tests segments against.
            extrudePolygon(extrudedpoints, -0.05f, out extrudedpointsex, out normals);
            for (int j = 0; j < extrudedpoints.Length; j++)
            {
                m_nodes.Add(new PathNode(extrudedpointsex[j],normals[j]));
            }
            // The stored polygon is the once-extruded outline, with the normals from that second
            // extrusion.
            polygonlist.Add(new Polygon(extrudedpoints, normals));
        }

        CWPolygon col = m_WalkableCollider;
        // Without a walkable collider no polygon lands at index obstaclepolygoncount, which the
        // walkable queries below index into.
        if (col != null)
        {
            Vector2[] _points = transformPointsXZ(col.m_Points.ToArray(), col.transform);
			Vector2[] enpoints = extrudePolygon(_points,  Mathf.Max(0.01f, m_obstacleExtrusion));
			Vector2[] extrudedpointsex;
			Vector2[] normals;
			extrudePolygon(enpoints, 0.05f, out extrudedpointsex, out normals);
            for (int i = 0; i < enpoints.Length; i++)
            {
                // Only corners that isConcave reports false for become nodes, so the walkable area
                // can have fewer nodes than outline points.
                if (!isConcave(extrudedpointsex, i))
                    m_nodes.Add(new PathNode(extrudedpointsex[i]));
            }
			polygonlist.Add(new Polygon(enpoints,normals));
        }
    }

    /// <summary>
    /// A link is skipped outright when its own endpoints' obstacles or the walkable outline block
    /// it. If only other obstacles block it, it is stored disabled and registered with them so
    /// removeObstacle can enable it later.
    /// </summary>
    void collectedges()
    {
        List<int> _crossedobstacles = new List<int>();
        for (int i = 0; i < m_obstacles.Count; i++)
        {
            PathfinderObstacle _obstacle = m_obstacles[i];
            // j starts at i, so links inside one obstacle are included and each pair of obstacles
            // is visited once.
            for (int j = i; j < m_obstacles.Count; j++)
            {
                PathfinderObstacle _obstacle2 = m_obstacles[j];
                for (int k = _obstacle.firstnodeindex; k < _obstacle.firstnodeindex + _obstacle.nodecount; k++)
                {
                    for (int l = _obstacle2.firstnodeindex; l < _obstacle2.firstnodeindex + _obstacle2.nodecount; l++)
                    {
                        _crossedobstacles.Clear();
                        bool skip = false;
                        for (int m = 0; m < polygonlist.Count; m++)
                        {
                            if (checkLOS(m_nodes[k].m_pos, m_nodes[l].m_pos, polygonlist[m])) continue;
                            // Index i or j means the segment passes through an endpoint's own
                            // obstacle, and m >= m_obstacles.Count is the walkable outline;
                            // neither can be cleared by removing an obstacle.
                            if (m == i || m == j || m >= m_obstacles.Count)
                            {
                                skip = true;
                                break;
                            }
                            _crossedobstacles.Add(m);
                        }
                        if (skip) continue;
                        PathfindEdge _edge = new PathfindEdge();
                        _edge.node1 = k;
                        _edge.node2 = l;
                        _edge.disabled = _crossedobstacles.Count;
                        int _index = edgelist.Count;
                        edgelist.Add(_edge);
                        if (_edge.disabled == 0)
                        {
                            m_nodes[k].m_links.Add(l);
                            m_nodes[l].m_links.Add(k);
                        }
                        for (int m = 0; m < _crossedobstacles.Count; m++)
                        {
                            m_obstacles[_crossedobstacles[m]].crossededges.Add(_index);
                        }
                        // The edge is owned by both endpoint obstacles, but only once when both
                        // ends are on the same obstacle.
                        m_obstacles[j].ownedges.Add(_index);
                        if (j != i)
                            m_obstacles[i].ownedges.Add(_index);
                    }
                }
            }
            // This is the first index after all obstacle nodes; the enclosing loop ensures
            // m_obstacles is not empty.
            int _obstaclenodecount = m_obstacles[m_obstacles.Count - 1].firstnodeindex + m_obstacles[m_obstacles.Count - 1].nodecount;
            int _currentnodecount = m_nodes.Count;
            for (int k = _obstacle.firstnodeindex; k < _obstacle.firstnodeindex + _obstacle.nodecount; k++)
            {
                for (int l = _obstaclenodecount; l < _currentnodecount; l++)
                {
                    _crossedobstacles.Clear();
                    bool skip = false;
                    for (int m = 0; m < polygonlist.Count; m++)
                    {
                        if (checkLOS(m_nodes[k].m_pos, m_nodes[l].m_pos, polygonlist[m])) continue;
                        // Against a walkable node only the obstacle node's own polygon (i) and the
                        // walkable outline make the link impossible.
                        if (m == i || m >= m_obstacles.Count)
                        {
                            skip = true;
                            break;
                        }
                        _crossedobstacles.Add(m);
                    }
                    if (skip) continue;
                    PathfindEdge _edge = new PathfindEdge();
                    _edge.node1 = k;
                    _edge.node2 = l;
                    _edge.disabled = _crossedobstacles.Count;
                    int _index = edgelist.Count;
                    edgelist.Add(_edge);
                    if (_edge.disabled == 0)
                    {
                        m_nodes[k].m_links.Add(l);
                        m_nodes[l].m_links.Add(k);
                    }
                    for (int m = 0; m < _crossedobstacles.Count; m++)
                    {
                        m_obstacles[_crossedobstacles[m]].crossededges.Add(_index);
                    }
                    m_obstacles[i].ownedges.Add(_index);
                }
            }
        }

        // With no obstacles the walkable nodes start at index 0.
        int _obstaclenodecountf = m_obstacles.Count > 0 ? m_obstacles[m_obstacles.Count - 1].firstnodeindex + m_obstacles[m_obstacles.Count - 1].nodecount : 0;
        int _currentnodecountf = m_nodes.Count;
        for (int k = _obstaclenodecountf; k < _currentnodecountf; k++)
        {
            // Links each walkable node to the next, wrapping into a ring. Example: with walkable
            // nodes 10 to 13, k = 13 gives (13 + 1 - 10) % 4 + 10 = 10. When there are no walkable
            // nodes the loop never runs, so the modulo never divides by zero.
            int l = ((k + 1 - _obstaclenodecountf) % (_currentnodecountf - _obstaclenodecountf)) + _obstaclenodecountf;
            PathfindEdge _edge = new PathfindEdge();
            _edge.node1 = k;
            _edge.node2 = l;
            _edge.disabled = 0;
            int _index = edgelist.Count;
            edgelist.Add(_edge);
            m_nodes[k].m_links.Add(l);
            m_nodes[l].m_links.Add(k);
        }
    }

    /// <summary>
    /// Nodes must exist before edges, since edges store indices into m_nodes; the logged time is in
    /// Stopwatch ticks.
    /// </summary>
    void generatemap2()
    {
        long _gen = System.Diagnostics.Stopwatch.GetTimestamp();
        collectnodes();
        collectedges();
        long _fin = System.Diagnostics.Stopwatch.GetTimestamp() - _gen;
        Debug.Log("map generated: "+_fin+" ticks");
    }

    /// <summary>
    /// A clear straight line calls back at once with a two-point path, bypassing the pending list
    /// and AddPath. In Replay mode a blocked request is dropped without any callback.
    /// </summary>
    public virtual void findPath(Vector2 start, Vector2 end, Action<Vector2[], bool> callback, int unitindex)
    {
        if (checkLOS(start, end))
        {
            callback(new[]{start,end}, true);
            return;
        } 
        if (Singleton<GameController>.instance.m_playMode == GameCommandProcessor.Mode.Replay) return;

        m_pathRequests.Enqueue(new PathRequest(start, end, callback, unitindex));
        tryNextFindPath();
    }

    /// <summary>
    /// The straight-line test uses polygons shifted by offset along their normals, and the offset
    /// is passed on to AStarPath.calculate.
    /// </summary>
    public virtual void findPath(Vector2 start, Vector2 end, Action<Vector2[], bool> callback, float offset, int unitindex)
    {
        if (checkLOS(start, end, offset))
        {
            callback(new[] { start, end }, true);
            return;
        }

		if (Singleton<GameController>.instance.m_playMode == GameCommandProcessor.Mode.Replay)
            return;

        m_pathRequests.Enqueue(new PathRequest(start, end, callback, unitindex,offset));
        tryNextFindPath();
    }

    /// <summary>
    /// Does nothing while a request is running; requestDone calls it again to start the next queued
    /// request.
    /// </summary>
    private void tryNextFindPath()
    {
        if (m_isProcessingPath)
            return;
        if (m_pathRequests.Count <= 0)
            return;

        m_currentRequest = m_pathRequests.Dequeue();
        m_isProcessingPath = true;
        // A start outside the walkable area or inside an obstacle is moved to a nearby valid point
        // near an outline.
        if (!isPointValid(m_currentRequest.m_start))
        {
            m_currentRequest.m_start = getCloserEdgePoint(m_currentRequest.m_start);
        }
        m_startNode = new PathNode(m_currentRequest.m_start);
        m_endNode = new PathNode(m_currentRequest.m_end);
        // The order matters: linkStart skips the last node, the start itself, and linkEnd skips
        // the last two. The start gets a one-way link out, while the end is linked both ways so
        // the search can reach it from the graph.
        m_nodes.Add(m_startNode);
        linkStart(m_startNode, m_nodes);
        m_nodes.Add(m_endNode);
        linkEnd(m_endNode, m_nodes);
        // AStarPath gets an array snapshot of the nodes, including the temporary ones.
        StartCoroutine(AStarPath.calculate(m_startNode, m_endNode, m_nodes.ToArray(), requestDone,m_currentRequest.m_offset));
    }

    /// <summary>
    /// Links back to the end node are removed while it is still in m_nodes, because its index comes
    /// from IndexOf. The start node needs no such step, since nothing links to it.
    /// </summary>
    void requestDone(Vector2[] path, bool success)
    {
        try
        {
            for (int i = 0; i < m_endNode.m_links.Count; i++)
            {
                m_nodes[m_endNode.m_links[i]].m_links.Remove(m_nodes.IndexOf(m_endNode));
            }
            m_nodes.Remove(m_endNode);
            m_nodes.Remove(m_startNode);
        }
        catch { }
        m_isProcessingPath = false;
        addPathCallback(m_currentRequest.m_callback, path, success, m_currentRequest.m_unitindex);
        tryNextFindPath();
    }

    /// <summary>
    /// Works on the passed array in place and moves the transform to (x, z, 0) only while
    /// converting, then restores its position.
    /// </summary>
    Vector2[] transformPoints(Vector2[] points, Transform t)
    {       
		Vector3 oldpos;
		oldpos = new Vector3();
		oldpos = t.position;
		t.position=new Vector3(t.position.x,t.position.z,0);
        for (int i = 0; i < points.Length; i++)
        {
            points[i] = (Vector2)t.TransformPoint(points[i]);
        }
		t.position=oldpos;
        return points;
    }

    /// <summary>
    /// Maps each local (x, y) to local (x, 0, y), transforms it to world space and keeps world x
    /// and z. It writes into the passed array, so callers pass ToArray copies.
    /// </summary>
    Vector2[] transformPointsXZ(Vector2[] points, Transform t)
    {
        for (int i = 0; i < points.Length; i++)
        {
            Vector3 Position = t.TransformPoint(new Vector3(points[i].x, 0, points[i].y));
            points[i].x = Position.x;
            points[i].y = Position.z;
        }
        return points;
    }

    /// <summary>
    /// Picks the node nearest by squared distance among nodes that have at least one link, without
    /// a line-of-sight check. If there is none, the start stays unlinked.
    /// </summary>
    void linkStart(PathNode start, List<PathNode> toNodes)
    {
        Vector2 startPos = start.m_pos;
        float closestDist = float.MaxValue;
        int closestNodeIndex = -1;
        for (int i = 0; i < toNodes.Count - 1; i++)//pass endnode
        {
            PathNode n = toNodes[i];
            if (n.m_links.Count == 0)
            {
                continue;
            }
            Vector2 diff = startPos - n.m_pos;
            float d = diff.x * diff.x + diff.y * diff.y;

            if (d < closestDist)
            {
                closestNodeIndex = i;
                closestDist = d;
            }
        }

        if (closestNodeIndex < 0)
        {
            return;
        }
        start.m_links.Add(closestNodeIndex);
    }

    /// <summary>
    /// Same nearest-node rule as linkStart, but it also adds the reverse link using the end node's
    /// index.
    /// </summary>
    void linkEnd(PathNode end, List<PathNode> toNodes)
    {       
        Vector2 endPos = end.m_pos;
        float closestDist = float.MaxValue;
        int closestNodeIndex = -1;
        for (int i = 0; i < toNodes.Count - 2; i++)//pass endnode and startnode
        {
            PathNode n = toNodes[i];
            if (n.m_links.Count == 0)
            {
                continue;
            }
            Vector2 diff = endPos - n.m_pos;
            float d = diff.x * diff.x + diff.y * diff.y;
            if (d < closestDist)
            {
                closestNodeIndex = i;
                closestDist = d;
            }
        }
        if (closestNodeIndex < 0)
        {
            return;
        }
        end.m_links.Add(closestNodeIndex);
        toNodes[closestNodeIndex].m_links.Add(toNodes.IndexOf(end));
    }

    /// <summary>
    /// Tests the segment against every edge, including the closing edge from the last point back to
    /// the first.
    /// </summary>
    bool checkLOS(Vector2 posA, Vector2 posB, Polygon poly)
    {
        for(int i = 0; i < poly.m_points.Length; i++)
        {
            if(MathUtil.segmentsCross(posA,posB,poly.m_points[i],poly.m_points[(i+1)%poly.m_points.Length]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Moves each vertex by offset along its stored normal before testing; a negative offset moves
    /// it against the normal.
    /// </summary>
    bool checkLOS(Vector2 posA, Vector2 posB, Polygon poly, float offset)
    {
		if (poly.m_normals == null) {
			return checkLOS (posA, posB, poly);
		}

        for (int i = 0; i < poly.m_points.Length; i++)
        {
            if (MathUtil.segmentsCross(posA, posB, poly.m_points[i]+poly.m_normals[i]*offset, poly.m_points[(i + 1) % poly.m_points.Length] + poly.m_normals[(i + 1) % poly.m_points.Length] * offset))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Segments of near-zero length always count as clear, and disabled polygons are ignored.
    /// </summary>
    public bool checkLOS(Vector2 posA, Vector2 posB)
    {
        float dist = (posA - posB).sqrMagnitude;
        if (dist < Mathf.Epsilon) return true;
        for (int i = 0; i < polygonlist.Count; i++)
        {
            Polygon _poly = polygonlist[i];
            if (_poly.enabled)
            {
                if (!checkLOS(posA, posB, _poly))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// The offset is negated before being passed to the per-polygon test.
    /// </summary>
    public bool checkLOS(Vector2 posA, Vector2 posB, float offset)
    {
        float dist = (posA - posB).sqrMagnitude;
        if (dist < Mathf.Epsilon) return true;
        for (int i = 0; i < polygonlist.Count; i++)
        {
            Polygon _poly = polygonlist[i];
            if (_poly.enabled)
            {
                if (!checkLOS(posA, posB, _poly,-offset))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the point unchanged if it lies inside the walkable outline extruded by extrusion,
    /// otherwise the nearest point on that outline.
    /// </summary>
    public Vector2 forcePointToWalkable(Vector2 point, float extrusion)
    {
        Vector2[] _points = MathUtil.extrudePolygon(polygonlist[obstaclepolygoncount].m_points, extrusion);
        if(MathUtil.isPointInPoly(_points, point))
        {
            return point;
        }
        return MathUtil.nearestPointOnPolygon(_points, point);
    }

    /// <summary>
    /// Example: a point 0.2 outside with tolerance 0.3 is moved onto the walkable outline and
    /// returns true. At 0.4 it returns false and the point is left as it was.
    /// </summary>
    public bool tryForcePointToWalkable(ref Vector2 point,float tolerance)
    {
        if (MathUtil.isPointInPoly(polygonlist[obstaclepolygoncount].m_points, point))
        {
            return true;
        }
        float _dist = MathUtil.distanceFromPolygon(polygonlist[obstaclepolygoncount].m_points, point);        
        if (_dist <= tolerance)
        {
            point = MathUtil.nearestPointOnPolygon(polygonlist[obstaclepolygoncount].m_points, point);
            return true;
        }
        return false;
    }

    public bool isPointInWalkable(Vector2 point,float extrusion)
    {
        Vector2[] _points = MathUtil.extrudePolygon(polygonlist[obstaclepolygoncount].m_points, extrusion);
        return MathUtil.isPointInPoly(_points, point);
    }

	/// <summary>
	/// Besides being inside the walkable outline and outside every enabled obstacle, the point must
	/// be at least radius away from each enabled obstacle outline.
	/// </summary>
	public bool isPointValid(Vector2 point,float radius)
	{
		// An empty polygon list means nothing has been generated, so no point is valid.
		if (polygonlist.Count == 0) {// not in a planet
			return false;
		}
		if (obstaclepolygoncount > polygonlist.Count)
		{
			obstaclepolygoncount = polygonlist.Count;
		}
		if (!MathUtil.isPointInPoly(polygonlist[obstaclepolygoncount].m_points,point))
		{
			return false;
		}
		for (int i = 0; i < obstaclepolygoncount; i++)
		{
			if (polygonlist[i].enabled)
			{
				bool isin = MathUtil.isPointInPoly(polygonlist[i].m_points, point);
				if (isin)
				{
					return false;
				}
			}
		}
		for (int i = 0; i < obstaclepolygoncount; i++)
		{
			if (polygonlist[i].enabled)
			{
				float distt = MathUtil.distanceFromPolygon(polygonlist[i].m_points, point);
				if (distt < radius)
				{
					return false;
				}
			}
		}        
		// Polygons after the walkable index also exclude points inside them.
		for (int i = obstaclepolygoncount + 1; i < polygonlist.Count; i++)
		{
			if (polygonlist[i].enabled)
			{
				if (MathUtil.isPointInPoly(polygonlist[i].m_points, point))
				{
					return false;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// With ignoreObstacles only the walkable-outline test applies.
	/// </summary>
	public bool isPointValid(Vector2 point, bool ignoreObstacles = false)
    {
        if (polygonlist.Count == 0)
        {
            return false;
        }
        if (obstaclepolygoncount > polygonlist.Count)
        {
            obstaclepolygoncount = polygonlist.Count;
        }
        if (!MathUtil.isPointInPoly(polygonlist[obstaclepolygoncount].m_points, point))
        {
            return false;
        }
        if (ignoreObstacles)
        {
            return true;
        }
        for (int i = 0; i < obstaclepolygoncount; i++)
        {
            if (polygonlist[i].enabled)
            {
                bool isin = MathUtil.isPointInPoly(polygonlist[i].m_points, point);
                if (isin)
                {
                    return false;
                }
            }
        }
        for (int i = obstaclepolygoncount + 1; i < polygonlist.Count; i++)
        {
            if (polygonlist[i].enabled)
            {
                if (MathUtil.isPointInPoly(polygonlist[i].m_points, point))
                {
                    return false;
                }
            }
        }
        return true;
    }
    
    /// <summary>
    /// Each vertex moves along the normalized sum of its unit edge directions, the corner bisector,
    /// and the sign is flipped for convex corners so one dist moves every vertex to the same side
    /// of the outline. Example: at a straight-through vertex the two directions cancel,
    /// Vector2.Normalize leaves a zero vector, and the vertex does not move.
    /// </summary>
    public static Vector2[] extrudePolygon(Vector2[] points,float dist)
    {
        Vector2[] _newPoints = new Vector2[points.Length];
        for (int i = 0; i < points.Length; i++)
        {
            Vector2 v1 = (points[(i + 1) % points.Length] - points[i]);
            v1.Normalize();
            Vector2 v2 = (points[(i == 0 ? points.Length - 1 : i - 1)] - points[i]);
            v2.Normalize();
            Vector2 normal = v1 + v2;
            normal.Normalize();
            if (!isConcave(points, i))
                normal *= -dist;
            else
                normal *= dist;
            _newPoints[i] = points[i] + normal;
        }
        return _newPoints;
    }
	/// <summary>
	/// Same math as the overload above, but normals receives each unscaled bisector before the
	/// convex/concave sign flip.
	/// </summary>
	public static void extrudePolygon(Vector2[] points, float dist, out Vector2[] extrudedPoints, out Vector2[] normals)
	{
		extrudedPoints = new Vector2[points.Length];
		normals = new Vector2[points.Length];
		for (int i = 0; i < points.Length; i++)
		{
			Vector2 v1 = (points[(i + 1) % points.Length] - points[i]);
			v1.Normalize();
			Vector2 v2 = (points[(i == 0 ? points.Length - 1 : i - 1)] - points[i]);
			v2.Normalize();
			Vector2 normal = v1 + v2;
			normal.Normalize();
			normals[i] = normal;
			if (!isConcave(points, i))
				normal *= -dist;
			else
				normal *= dist;
			extrudedPoints[i] = points[i] + normal;
		}		
	}

    /// <summary>
    /// Example: for (0,0), (1,0), (1,1) at index 1, v1 = (1,0), v2 = (0,1) and the cross product 1
    /// &gt; 0, so a left turn counts as concave.
    /// </summary>
    public static bool isConcave(Vector2[] points,int point)
    {
        Vector2 a = points[point];
        Vector2 b = points[(point + 1) % points.Length];
        Vector2 c = points[(point == 0 ? points.Length - 1 : point - 1)];
        Vector2 v1 = new Vector2(a.x - c.x, a.y - c.y);
        Vector2 v2 = new Vector2(b.x - a.x, b.y - a.y);
        float _result = v1.x * v2.y - v1.y * v2.x;
        return (_result > 0);
    }

    /// <summary>
    /// Candidates are points projected onto outlines pushed out by 0.1 and the nearest valid
    /// pushed-out corner; the candidate nearest the input wins.
    /// </summary>
    public Vector2 getCloserEdgePoint(Vector2 point)
    {
        List<Vector2> extraOptions = new List<Vector2>();
        Vector2 closestNodeFound = Vector2.zero;
        float _distance = Mathf.Infinity;
        Polygon _polygon = null;
        Vector2[] _extrudedPoints = null;
        for (int i = 0; i < polygonlist.Count; i++)
        {
            _polygon = polygonlist[i];
            if (!_polygon.enabled) continue;
            _extrudedPoints = extrudePolygon(_polygon.m_points, 0.1f);
            for (int j = 0; j < _extrudedPoints.Length; j++)
            {
                Vector2 sp = _extrudedPoints[j];
                Vector2 biggersp = _extrudedPoints[(j + 1) % _extrudedPoints.Length];
                Vector2 p1 = _polygon.m_points[j];
                Vector2 p2 = _polygon.m_points[(j + 1) % _polygon.m_points.Length];
                // The projection is onto the whole line through the extruded edge, not clamped to
                // the segment. It counts only if the path to it crosses the original edge and the
                // projected point is valid.
                Vector2 ep = (Vector2)Vector3.Project(point - sp, biggersp - sp) + sp;
                if (MathUtil.segmentsCross(point, ep, p1, p2) && isPointValid(ep))
                {
                    extraOptions.Add(ep);
                }
                float selfdist = (point - _extrudedPoints[j]).sqrMagnitude;
                if (selfdist < _distance && isPointValid(_extrudedPoints[j]))
                {
                    _distance = selfdist;
                    closestNodeFound = _extrudedPoints[j];
                }
            }
        }
        // If no valid corner was found, closestNodeFound is still Vector2.zero and competes as a
        // candidate.
        extraOptions.Add(closestNodeFound);
        float dist = Mathf.Infinity;
        int index = 0;
        for (int i = 0; i < extraOptions.Count; i++)
        {
            float _dist = (point - extraOptions[i]).sqrMagnitude;
            if (_dist < dist)
            {
                dist = _dist;
                index = i;
            }
        }
        return extraOptions[index];
    }

    /// <summary>
    /// The offset defaults to 0, which the first findPath overload relies on.
    /// </summary>
    private class PathRequest
    {
        public Vector2 m_start;
        public Vector2 m_end;
        public float m_offset;
		public int m_unitindex;
        public Action<Vector2[], bool> m_callback;
        public PathRequest(Vector2 start, Vector2 end, Action<Vector2[], bool> callback, int unitindex, float offset = 0f)
        {
            m_start = start;
            m_end = end;
            m_callback = callback;
            m_offset = offset;
			m_unitindex = unitindex;
        }
    }
}
