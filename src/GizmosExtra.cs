/*
 * Draws a circle of line segments around a normal.
 */
using UnityEngine;

/**
 * Gizmo shapes that UnityEngine.Gizmos lacks.
 */
public static class GizmosExtra {

	public static void GizmosDrawCircle(Vector3 center, Vector3 normal, float radius, int segments = 32) {
		Vector3 axis = normal.normalized;
		// Crossing with right, or with up when the normal lies near the x axis, keeps u from
		// vanishing; u and v span the circle's plane.
		Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.x) < 0.9f ? Vector3.right : Vector3.up).normalized * radius;
		Vector3 v = Vector3.Cross(axis, u);
		Vector3 previous = center + u;
		for (int i = 1; i <= segments; i++) {
			float angle = i * 2 * Mathf.PI / segments;
			Vector3 point = center + u * Mathf.Cos(angle) + v * Mathf.Sin(angle);
			Gizmos.DrawLine(previous, point);
			previous = point;
		}
	}
}
