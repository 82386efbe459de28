/*
 * Marks an object as a pathfinding obstacle. On Awake it finds the CWPolygon collider in its
 * hierarchy and clears its edge lists. When disabled, it removes itself from Pathfinder.instance.
 */
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Pathfinder/Obstacle")]
public class PathfinderObstacle : MonoBehaviourExt
{
    public enum ShapeType { Polygon, Box }

    public int firstnodeindex;
    public int nodecount;

    public List<int> crossededges;
    public List<int> ownedges;

    public float m_extraExtrusion;

    [HideInInspector]
    public CWPolygon m_obstacleCollider;

    public bool m_isEditorOnlyObstacle;

    void Awake()
    {
        m_obstacleCollider = this.getComponentInHierarchy<CWPolygon>();

        // Editor-only obstacles return here unless the player is peeking, so their crossededges
        // and ownedges keep whatever they already held.
        if (m_isEditorOnlyObstacle && !PlayfieldPlayerController.instance.isPeeking())
            return;

        m_obstacleCollider = this.getComponentInHierarchy<CWPolygon>();
        crossededges.Clear();
        ownedges.Clear();
    }

    protected virtual void OnEnable()
    {

    }

    protected virtual void OnDisable()
    {
        // Removal is skipped when no PlayfieldDataController exists, or for editor-only obstacles
        // outside Editor mode.
        if (PlayfieldDataController.instance == null || (m_isEditorOnlyObstacle && PlayfieldPlayerController.instance.mode != PlayfieldPlayerController.Mode.Editor))
            return;

        Pathfinder.instance.removeObstacle(this);
    }
}
