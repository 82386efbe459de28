using UnityEngine;

public static partial class MathUtil
{
	/// <summary>
	/// Distance of point p from the segment a-b; nearest gets the segment's point closest to p.
	/// </summary>
	public static float distanceFromLineSegment(Vector2 a, Vector2 b, Vector2 p, ref Vector2 nearest)
	{
		Vector2 ab = b - a;
		float lengthSqr = ab.sqrMagnitude;
		float t = lengthSqr > 0 ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / lengthSqr) : 0;
		nearest = a + ab * t;
		return (p - nearest).magnitude;
	}
}
