/*
 * Static 2D and 3D geometry helpers for Unity: magnitude, normalization and square root built on a
 * reciprocal-square-root estimate read through a float/int overlay struct, segment and polygon
 * tests, nearest-point and distance queries, circle collision checks, angle and direction
 * conversions, projectile aiming, and plane, oblique-projection and reflection matrix builders.
 * Polygon routines treat the point array as a closed loop, using a modulo index to join the last
 * point back to the first. Several methods build on each other: point-in-polygon counts crossings
 * through segmentsCross, and the polygon distance and nearest-point queries run a per-edge segment
 * query and keep the smallest result. No state is shared between calls, though some methods write
 * back through ref parameters or into the array passed in.
 */
using UnityEngine;
using System.Runtime.InteropServices;

public static partial class MathUtil
{

	/// <summary>
	/// Approximation of Mathf.Sqrt(float) using very fast computation.
	/// </summary>
	/// <param name="x">The float value to take a square root of</param>
	public static float FastSqrt(float x)
	{

		// The overlay exposes the float's IEEE bit pattern as an int without unsafe code, because
		// both fields share the same four bytes.
		var union = new FloatIntUnion();

		union.i = 0;
		union.f = x;
		float xhalf = 0.5f * x;
		// Shifting the bit pattern right by one roughly halves the exponent, and subtracting it
		// from the fixed constant gives a rough first estimate of 1/sqrt(x).
		union.i = 1597463174 - (union.i >> 1);
		// One Newton-Raphson step, y * (1.5 - 0.5 * x * y * y), refines the estimate of 1/sqrt(x).
		union.f = union.f * (1.5f - (xhalf * union.f * union.f));
		// Multiplying x by 1/sqrt(x) gives sqrt(x); for x = 4 the estimate is close to 0.5, so the
		// result is close to 2.
		return union.f * x;
	}

	/// <summary>
	/// Returns the inverse magnitude of the vector using a very fast magnitude algorithm.
	/// </summary>
	/// <param name="vector">The vector whose magnitude we are to calculate</param>
	public static float FastInvMagnitude(this Vector3 vector)
	{
		// The squared length is summed by hand, and the same estimate-and-refine steps as FastSqrt
		// follow.
		float sqrMagnitude = ((vector.x * vector.x) + (vector.y * vector.y)) + (vector.z * vector.z);

		var union = new FloatIntUnion();

		union.i = 0;
		union.f = sqrMagnitude;
		float xhalf = 0.5f * sqrMagnitude;
		union.i = 1597463174 - (union.i >> 1);
		union.f = union.f * (1.5f - (xhalf * union.f * union.f));
		// Returns the refined 1/|v| directly, with no multiply back.
		return union.f;
	}


	/// <summary>
	/// Returns the magnitude of the vector using a very fast magnitude algorithm.
	/// </summary>
	/// <param name="vector">The vector whose magnitude we are to calculate</param>
	public static float FastMagnitude(this Vector3 vector)
	{
		float sqrMagnitude = ((vector.x * vector.x) + (vector.y * vector.y)) + (vector.z * vector.z);

		var union = new FloatIntUnion();

		union.i = 0;
		union.f = sqrMagnitude;
		float xhalf = 0.5f * sqrMagnitude;
		union.i = 1597463174 - (union.i >> 1);
		union.f = union.f * (1.5f - (xhalf * union.f * union.f));
		// |v|^2 * (1/|v|) = |v|; for (3, 4, 0) sqrMagnitude is 25, the estimate is about 0.2, and
		// the result is about 5.
		return union.f * sqrMagnitude;
	}

	/// <summary>
	/// Returns the normalized vector using a very fast normalization algorithm.
	/// May be (VERY) slightly inaccurate, but visually insignificant
	/// </summary>
	/// <param name="vector">The vector to normalize</param>
	public static Vector3 FastNormalized(this Vector3 vector){

		// Vector3 is a struct, so the parameter is a copy; scaling its components does not change
		// the caller's vector.
		float sqrMagnitude = ((vector.x * vector.x) + (vector.y * vector.y)) + (vector.z * vector.z);

		var union = new FloatIntUnion();

		union.i = 0;
		union.f = sqrMagnitude;
		float xhalf = 0.5f * sqrMagnitude;
		union.i = 1597463174 - (union.i >> 1);
		union.f = union.f * (1.5f - (xhalf * union.f * union.f));
		// Each component is scaled by the estimated 1/|v|, with the product formed in double and
		// then cast back to float.
		vector.x = (float)(((double)vector.x) * union.f);
		vector.y = (float)(((double)vector.y) * union.f);
		vector.z = (float)(((double)vector.z) * union.f);

		return vector;
	}

	/// <summary>
	/// Fast pseudo arccos function with absolute deviation less than 0.018 radians.
	/// Result in radians.
	/// </summary>
	/// <param name="x">value in range from -1 tp 1</param>
	public static float fastPseudoAcos(float x){
		// The cubic is odd in x around pi/2, and its two coefficients sum to pi/2, so x = 1 gives
		// 0, x = 0 gives pi/2 and x = -1 gives pi.
		return (-0.69813170079773212f * x * x - 0.87266462599716477f) * x
			+ kHalfPi;
	}

	public  const float kDoublePi = 2*Mathf.PI;
	public  const float kInvDoublePi = 1/(2*Mathf.PI);
	public  const float kHalfPi = 0.5f * Mathf.PI;

	public  const float kDeg2Rad = 0.017453294f ;

	/// <summary>
	///   <para>Returns the cross product of vectors a and b.</para>
	/// </summary>
	public static float crossProduct2(Vector2 a, Vector2 b)
	{
		// This is the z component of the 3D cross product of (a, 0) and (b, 0); (1,0) x (0,1) = 1,
		// which is positive because b lies counterclockwise of a.
		return a.x * b.y - a.y * b.x;
		
	}

	/// <summary>
	/// Returns true only when the two cross products have strictly opposite signs; if either is
	/// zero the result is false.
	/// </summary>
	public static bool rayVsRayIntersection2(Vector2 p1, Vector2 v1, Vector2 p2, Vector2 v2)
	{
		float side1 = crossProduct2(v1, p1 - p2);
		float side2 = crossProduct2(v2, p2 - p1);

		return side1 * side2 < 0;
	}

	/// <summary>
	/// r is the position along a-&gt;b and s the position along c-&gt;d, both scaled by the shared
	/// denominator; a zero denominator means parallel or collinear segments, which return false.
	/// </summary>
	public static bool segmentsCross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
	{
		float denominator = ((b.x - a.x) * (d.y - c.y)) - ((b.y - a.y) * (d.x - c.x));
		if(denominator == 0)
			return false;

		float numerator1 = ((a.y - c.y) * (d.x - c.x)) - ((a.x - c.x) * (d.y - c.y));
		float numerator2 = ((a.y - c.y) * (b.x - a.x)) - ((a.x - c.x) * (b.y - a.y));
		// A zero numerator puts the meeting point exactly on an endpoint, and the strict bounds
		// below also leave out endpoints, so touching does not count; for a(0,0) b(2,0) c(1,-1)
		// d(1,1) the denominator is 4, both numerators are 2, r = s = 0.5, and the result is true.
		if(numerator1 == 0 || numerator2 == 0)
			return false;

		float r = numerator1 / denominator;
		float s = numerator2 / denominator;

		return (r > 0 && r < 1) && (s > 0 && s < 1);
	}

	/// <summary>
	/// Each vertex moves by dist along the bisector of its two edge directions, with the sign
	/// chosen by isConcave; a new array is returned and the input is left unchanged.
	/// </summary>
	public static Vector2[] extrudePolygon(Vector2[] points, float dist)
	{
		Vector2[] newVec = new Vector2[points.Length];
		for(int pointIdx = 0; pointIdx < points.Length; pointIdx++) {
			Vector2 normal = (points[(pointIdx + 1) % points.Length] - points[pointIdx]).normalized;
			Vector2 normalNeighb = (points[pointIdx == 0 ? points.Length - 1 : pointIdx - 1] - points[pointIdx]).normalized;

			// If the two edges are collinear the unit vectors cancel, normalized returns the zero
			// vector, and that vertex keeps its place.
			Vector2 normalVec = (normal + normalNeighb).normalized;

			normalVec *= (isConcave(points, pointIdx)) ? dist : -dist;

			newVec[pointIdx] = points[pointIdx] + normalVec;
		}

		return newVec;
	}

	/// <summary>
	/// Same steps as the array overload, over a List.
	/// </summary>
	public static Vector2[] extrudePolygon(System.Collections.Generic.List<Vector2> points, float dist)
	{
		Vector2[] newVec = new Vector2[points.Count];
		for(int pointIdx = 0; pointIdx < points.Count; pointIdx++) {
			Vector2 normal = (points[(pointIdx + 1) % points.Count] - points[pointIdx]).normalized;
			Vector2 normalNeighb = (points[pointIdx == 0 ? points.Count - 1 : pointIdx - 1] - points[pointIdx]).normalized;
			
			Vector2 normalVec = (normal + normalNeighb).normalized;
			
			normalVec *= (isConcave(points, pointIdx)) ? dist : -dist;
			
			newVec[pointIdx] = points[pointIdx] + normalVec;
		}


		return newVec;
	}

	// true if the pointIdx makes the polygon point inwards ("concave point")
	public static bool isConcave(Vector2[] points, int point)
	{
		Vector2 now = points [point];
		Vector2 next = points [(point + 1) % points.Length];
		Vector2 prev = points [point == 0 ? points.Length - 1 : point - 1];

		Vector2 prevToNow = new Vector2(now.x - prev.x, now.y - prev.y);
		Vector2 nowToNext = new Vector2(next.x - now.x, next.y - now.y);

		float isDotConcave = prevToNow.x * nowToNext.y - prevToNow.y * nowToNext.x;

		return isDotConcave > 0;
	}

	/// <summary>
	/// Same test as the array overload, over a List.
	/// </summary>
	public static bool isConcave(System.Collections.Generic.List<Vector2> points, int point)
	{
		Vector2 now = points [point];
		Vector2 next = points [(point + 1) % points.Count];
		Vector2 prev = points [point == 0 ? points.Count - 1 : point - 1];
		
		Vector2 prevToNow = new Vector2(now.x - prev.x, now.y - prev.y);
		Vector2 nowToNext = new Vector2(next.x - now.x, next.y - now.y);
		
		float isDotConcave = prevToNow.x * nowToNext.y - prevToNow.y * nowToNext.x;
		
		return isDotConcave > 0;
	}

	/// <summary>
	/// determines whether the point is inside the polygon
	/// </summary>
	public static bool isPointInPoly(Vector2[] polyPoints, Vector2 point)
	{
		// begin far to the left, propably outside the polygon
		float minX = 0;
		// minX starts at 0, so the ray start is never to the right of x = -0.1, even when every
		// vertex has a larger x.
		for(int i = 0; i < polyPoints.Length; i++)
		{
			minX = Mathf.Min(minX, polyPoints[i].x);
		}
		// A horizontal segment runs from left of the polygon to the point; an odd number of edge
		// crossings means the point is inside.
		Vector2 lineStart = new Vector2 (minX - 0.1f, point.y);

		int crossCount = 0;
		for(int i = 0; i < polyPoints.Length; i++)
		{
			// iterating over all edges of the polygon
			Vector2 a = polyPoints[i];
			Vector2 b = polyPoints[(i+1) % polyPoints.Length];

			// segmentsCross counts no parallel edges and no touches at endpoints, so horizontal
			// edges and crossings exactly at a vertex add nothing to the count.
			if(segmentsCross(lineStart, point, a, b))
				crossCount++;
		}

		// return true if the crossCount is uneven
		return ((crossCount & 1) == 1);
	}

	/// <summary>
	/// Same crossing count as the array overload, over a List.
	/// </summary>
	public static bool isPointInPoly(System.Collections.Generic.List<Vector2> polyPoints, Vector2 point)
	{
		// begin far to the left, propably outside the polygon
		float minX = 0;
		for(int i = 0; i < polyPoints.Count; i++)
		{
			minX = Mathf.Min(minX, polyPoints[i].x);
		}
		Vector2 lineStart = new Vector2 (minX - 0.1f, point.y);
		
		int crossCount = 0;
		for(int i = 0; i < polyPoints.Count; i++)
		{
			// iterating over all edges of the polygon
			Vector2 a = polyPoints[i];
			Vector2 b = polyPoints[(i+1) % polyPoints.Count];
			
			if(segmentsCross(lineStart, point, a, b))
				crossCount++;
		}
		
		// return true if the crossCount is uneven
		return ((crossCount & 1) == 1);
	}

	/// <summary>
	/// Returns false as soon as the point lies strictly on the negative cross side of an edge, so
	/// the point has to be on or to the right of every edge; points on an edge count as inside, and
	/// an empty array returns true.
	/// </summary>
	public static bool isPointInConvexPoly(Vector2[] polyPoints, Vector2 point)
	{
		for(int i = 0; i < polyPoints.Length; i++)
		{
			// iterating over all edges of the polygon
			Vector2 a = polyPoints[(i+1) % polyPoints.Length] - polyPoints[i];
			Vector2 b = point - polyPoints[i];

			float cross = b.x * a.y - b.y * a.x;

			if(cross < 0)
				return false;
		}

		return true;
	}

	/// <summary>
	/// The all-in-one method, uses bool to determine whether the segment are intersect
	/// and uses out parameters to give the intersection point
	/// </summary>
	/// <param name="p0">First point of the first segment</param>
	/// <param name="p1">Second point of the first segment</param>
	/// <param name="p2">First point of the second segment</param>
	/// <param name="p3">Second point of the second segment</param>
	/// <param name="intersection">The intersection point of this two segment</param>
	/// <returns>There is an intersection?</returns>
	public static bool lineVsLineIntersection(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, out Vector2 intersection)
	{
		// d is the cross product of the two directions; the range checks below compare the
		// unscaled numerators s and t with d by sign, so no division happens until a hit is known.
		Vector2 s1 = new Vector2(p1.x - p0.x, p1.y - p0.y);
		Vector2 s2 = new Vector2(p3.x - p2.x, p3.y - p2.y);
		// The out value is the zero vector on every false return.
		intersection = new Vector2();

		float s, t;
		float sx, sy, tx, ty;

		sx = p1.x - p0.x;
		sy = p1.y - p0.y;
		tx = p3.x - p2.x;
		ty = p3.y - p2.y;

		var d = sx * ty - tx * sy;

		//Here checking for collinearity
		if (d == 0)
			return false;

		bool dPositive = d > 0;

		//Here checking that we are within borders
		float wx = p0.x - p2.x;
		float wy = p0.y - p2.y;
		
		s = sx * wy - sy * wx;
		if ((s < 0) == dPositive)
			return false;
		
		t = tx * wy - ty * wx;
		if ((t < 0) == dPositive)
			return false;
		
		// Together with the sign checks, this keeps both parameters between 0 and d, meaning
		// inside both segments.
		if ((s > d) == dPositive ||(t > d) == dPositive)
			return false;

		//Intersection found, calculation of the exact intersection point

		t = t / d;

		// For p0(0,0) p1(2,0) p2(1,-1) p3(1,1): d = 4, s = 2, t = 2, t/d = 0.5, and the
		// intersection is (1,0).
		float intersectionX = p0.x + (t * sx);
		float intersectionY = p0.y + (t * sy);
		intersection.Set(intersectionX, intersectionY);

		return true;
	}

	/// <summary>
	/// Tests every edge and keeps the hit closest to a by squared distance; with no hit it returns
	/// false and closestIntersection stays zero.
	/// </summary>
	public static bool polyVsLineIntersection(Vector2[] polyPoints, Vector2 a, Vector2 b, out Vector2 closestIntersection)
	{
		float minDistSqr = float.PositiveInfinity;
		Vector2 inters;
		closestIntersection = new Vector2();

		for(int i = 0; i < polyPoints.Length; i++) {
			if( lineVsLineIntersection(a, b, polyPoints[i], polyPoints[(i + 1) % polyPoints.Length], out inters) ) {
				float distSqr = (a - inters).sqrMagnitude;
				if(minDistSqr > distSqr) {
					minDistSqr = distSqr;
					closestIntersection = inters;
				}
			}

		}

		return !float.IsPositiveInfinity(minDistSqr);
	}

	public static void Vector3ToEuler(Vector3 v, ref float pitch, ref float yaw)
	{
		// Yaw runs from +z toward +x and pitch comes from y, both in radians; near the poles yaw
		// is undefined, so it is set to 0 and pitch to plus or minus pi/2.
		if (Mathf.Abs (v.y) < 0.9999f) {
			yaw = Mathf.Atan2(v.x, v.z);
			pitch = Mathf.Asin(v.y);
		} else {
			yaw = 0;
			pitch = kHalfPi * Mathf.Sign(v.y);
		}
	}

	/// <summary>
	/// Project initial point onto target, slow down projected point if it clips outside collider
	/// </summary>
	/// <param name="polyPoints"></param> Collider polygon
	/// <param name="start"></param> initial position
	/// <param name="target"></param> desired target position
	/// <returns>closest to target, valid point</returns>
	public static Vector2 projectMotionOnPoly(Vector2[] polyPoints, Vector2 start, Vector2 target){
		// A target inside the polygon is returned unchanged.
		if(isPointInPoly(polyPoints, target))
			return target;

		if(!isPointInPoly(polyPoints, start)) {
			start = nearestPointOnPolygon(polyPoints, start 
			                              - ((target - start).normalized * 0.01f));
		}

		start -= ((target - start).normalized * 0.01f);

		float minDistSqr = float.PositiveInfinity;
		Vector2 ret = target;
		// Otherwise the result is the boundary point nearest to target over all edges.
		for(int i = 0; i < polyPoints.Length; i++) {
			Vector2 a = polyPoints[i];
			Vector2 b = polyPoints[(i + 1) % polyPoints.Length];

			var p = nearestPointOnLineSegment(a, b, target);
			float distSqr = (target - p).SqrMagnitude();
			if(minDistSqr > distSqr) {
				minDistSqr = distSqr;
				ret = p;
			}
		}

		return ret;
	}

	public static Vector2 nearestPointOnLineSegment(Vector2 a, Vector2 b, Vector2 point)
	{
		Vector2 res = new Vector2 ();
		Vector2 ab = b - a;
		Vector2 pa = point - a;
		
		// The projection of the point onto ab, as a fraction of its length, is clamped to [0,1];
		// for a(0,0) b(4,0) the point (1,3) gives 0.25 -> (1,0), and (6,1) gives 1.5, clamped to 1
		// -> (4,0).
		float absPA = Vector3.Dot(pa, ab) / (ab.sqrMagnitude);
		absPA = Mathf.Clamp (absPA, 0, 1);

		res = a + ab * absPA;

		return res;
	}

	/// <summary>
	/// Nearest point on the polygon's boundary, kept by squared distance per edge; an empty array
	/// returns the zero vector.
	/// </summary>
	public static Vector2 nearestPointOnPolygon(Vector2[] polyPoints, Vector2 point){
		float minDistSqr = float.PositiveInfinity;
		Vector2 ret = new Vector2();
		for(int i = 0; i < polyPoints.Length; i++) {
			Vector2 a = polyPoints[i];
			Vector2 b = polyPoints[(i + 1) % polyPoints.Length];
			
			Vector2 temp = new Vector2();
			temp = nearestPointOnLineSegment(a, b, point);
			float distSqr = (temp - point).SqrMagnitude();
			if(minDistSqr > distSqr) {
				minDistSqr = distSqr;
				ret = temp;
			}
		}

		return ret;
	}

	public static float distanceCircleFromLineSegment(Vector2 p1, Vector2 p2, Vector2 circlePos, float circleRadius)
	{
		Vector2 nearest = new Vector2();
		float dist = distanceFromLineSegment(p1, p2, circlePos, ref nearest);
		dist -= circleRadius;
		// Overlap gives a negative gap, which is clamped to 0.
		dist = Mathf.Max(0, dist);
		return dist;
	}

	/// <summary>
	/// Ray of the c2 vs c1 circle, gets the distance travelled by c2 until the first collision
	/// </summary>
	public static bool circleMovingCircleCollision(Vector2 c1, float r1,
	                                     Vector2 c2start, Vector2 c2end, float r2,
	                                     ref float time)
	{
		// Treats the moving circle as a ray against a circle of radius r1 + r2; the time it writes
		// is a distance along the path, not a fraction of it.
		Vector2 v2 = c2end - c2start;
		Vector2 c1sc2sT = c1 - c2start;
		float c1sc2sDist = c1sc2sT.magnitude;

		float rSum = r1+r2;

		float v2len = v2.magnitude;


		Vector2 v2Norm= v2.normalized;
		// Early out: the gap between the circles is longer than the whole move.
		if((c1sc2sDist - rSum) > v2len)
		{
			// return no collision happening
			return false;
		}

		float c1sc2sLen = Vector2.Dot(v2Norm, c1sc2sT);

		if(c1sc2sLen <= 0)
		{
			// tests downward c1 circle
			return false;
		}

		// p2 is the squared perpendicular distance from c1 to the path line, by Pythagoras.
		float p2 = (c1sc2sDist * c1sc2sDist) - (c1sc2sLen * c1sc2sLen);

		if(p2 > (rSum * rSum))
		{
			return false;
		}

		float delta = (rSum * rSum) - p2;
		// Stepping back by sqrt(rSum^2 - p2) moves from the closest approach to first contact; c1
		// (10,0) r1 1, start (0,0), end (20,0), r2 1 gives a projection of 10, delta 4, and time
		// 8.
		c1sc2sLen -= Mathf.Sqrt (delta);

		if(v2len < c1sc2sLen)
		{
			// no collision
			return false;
			
		}
		
		time = c1sc2sLen;
		return true;
	}

	public static float distanceFromPolygon(Vector2[] polyPoints, Vector2 point, ref Vector2 closest)
	{
		// closest is written only when an edge beats the current minimum; an empty array returns
		// +infinity and leaves closest untouched.
		float minDist = float.PositiveInfinity;
		Vector2 temp = new Vector2();
		for(int i = 0; i < polyPoints.Length; i++)
		{
			
			Vector2 a = polyPoints[i];
			Vector2 b = polyPoints[(i+1) % polyPoints.Length];
			
			float dist = distanceFromLineSegment(a, b, point, ref temp);
			if(dist < minDist){
				minDist = dist;
				closest = temp;
			}
		}

		return minDist;
	}

	/// <summary>
	/// Same minimum over edges, without giving back the nearest point.
	/// </summary>
	public static float distanceFromPolygon(Vector2[] polyPoints, Vector2 point)
	{
		float minDist = float.PositiveInfinity;
		for(int i = 0; i < polyPoints.Length; i++)
		{
			
			Vector2 a = polyPoints[i];
			Vector2 b = polyPoints[(i+1) % polyPoints.Length];
			Vector2 temp = new Vector2();
			float dist = distanceFromLineSegment(a, b, point, ref temp);
			if(dist < minDist){
				minDist = dist;
			}
		}
		
		return minDist;
	}

	/// <summary>
	/// Plain origin and direction pair; the direction is not normalized here.
	/// </summary>
	public struct Ray {
		public Vector3 Origin;
		public Vector3 Direction;

		public Ray(Vector3 origin, Vector3 direction) {
			Origin = origin;
			Direction = direction;
		}
	}

	public struct Plane {
		public Vector3 Normal;
		public float Distance;

		/// <summary>
		/// Distance is chosen so that Normal . x + Distance = 0 for every point x on the plane.
		/// </summary>
		public Plane(Vector3 normal, Vector3 point) {
			Normal = normal;
			Distance = -(normal.x * point.x) - (normal.y * point.y) - (normal.z * point.z);
		}

		public bool Raycast(ref MathUtil.Ray ray, out float enter) {
			float vdot = (ray.Direction.x * Normal.x) + (ray.Direction.y * Normal.y) + (ray.Direction.z * Normal.z);
			// enter = -(n . origin + Distance) / (n . direction), counted in multiples of the
			// direction's length; normal (0,1,0) through the origin and a ray from (0,5,0) along
			// (0,-1,0) give vdot -1, ndot -5, and enter 5.
			float ndot = -(ray.Origin.x * Normal.x) - (ray.Origin.y * Normal.y) - (ray.Origin.z * Normal.z) - Distance;
			// A direction nearly parallel to the plane reports a miss with enter 0; hits at or
			// behind the origin also return false.
			if (vdot < 1e-05f && vdot > -1e-05f)
			{
				enter = 0f;
				return false;
			}
			enter = ndot / vdot;
			return enter > 0;
		}
	}

	/// <summary>
	/// Both fields sit at offset 0, so writing one reinterprets the same bits as the other.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct FloatIntUnion {
		[FieldOffset(0)]
		public float f;
		[FieldOffset(0)]
		public int i;
	}

	public static Vector2 rotate(float angle, ref Vector2 v)
	{
		// Rotate in 2D around Y axis.
		Vector3 tmp = new Vector3 (v.x, 0, v.y);

		// The 2D vector is laid on the XZ plane and rotated by angle degrees around world up; the
		// ref argument is overwritten and also returned.
		tmp = Quaternion.AngleAxis (angle, Vector3.up) * tmp;

		v.Set (tmp.x, tmp.z);
		return v;
	}

	/// <summary>
	/// Points are overwritten in place and the same array is returned; each goes in with z = 0 and
	/// comes back with z dropped.
	/// </summary>
	public static Vector2[] transformPointsXY(Vector2[] points, Transform t)
	{
		for(int i = 0; i < points.Length; i++)
		{
			points[i] = t.TransformPoint(points[i]);
		}

		return points;
	}

	/// <summary>
	/// The while loops wrap a by whole turns toward [min, max]; if the range is narrower than 360
	/// and a lands in the gap, it snaps to max or min by distance from the midpoint; min 0, max 90,
	/// a 200 stays 200 after wrapping, and 200 - 45 &lt; 180 returns 90.
	/// </summary>
	public static float clampAngle(float a, float min = 0, float max = 360)
	{
		while(max < min) max += 360;
		while(a > max) a -= 360;
		while(a < min) a += 360;

		if(a > max)
		{
			if((a - ((max + min) * 0.5)) < 180)
				return max;
			else
				return min;
		}

		return a;
	}

	/// <summary>
	/// Closest approach of two infinite lines: dist1 and dist2 are parameters along d1 and d2, in
	/// multiples of their lengths, and the return value is the gap between the two closest points;
	/// parallel directions make denom zero.
	/// </summary>
	public static float closestPointRayVsRay(Vector3 o1, Vector3 d1, Vector3 o2, Vector3 d2, out float dist1, out float dist2)
	{
		Vector3 w0 = o2 - o1;
		float a = Vector3.Dot(d1, d2);
		float b = Vector3.Dot(d1, w0);
		float c = Vector3.Dot(d2, w0);
		float d = d1.sqrMagnitude;
		float e = d2.sqrMagnitude;
		float denom = (d * e) - (a * a);
		dist1 = (-a * c + b * e) / denom;
		dist2 = (a * b - c * d) / denom;
		Vector3 C1 = o1 + d1 * dist1; 
		Vector3 C2 = o2 + d2 * dist2; 

		return (C1 - C2).magnitude;
	}

	public static float closestPointRayVsSegment(Vector3 ro, Vector3 rd, Vector3 s1, Vector3 s2, out float dist)
	{
		float closestPointDistRay;
		float closestPointDistSeg;
		Vector3 seg = s2 - s1;
		// The segment is treated as the line s1 + seg * t, so its parameter is 0 at s1 and 1 at
		// s2.
		float ret = MathUtil.closestPointRayVsRay(ro, rd, s1, seg, out closestPointDistRay, out closestPointDistSeg);

		if(closestPointDistSeg < 0) {
			dist = 0;
		} else {
			if(closestPointDistSeg > 1f) {
				dist = 1;
			} else {
				dist = closestPointDistSeg;
			}
		}

		// When the segment parameter was clamped, the distance is recomputed from the clamped
		// endpoint to the ray's line as |rd x (p - ro)| / |rd|.
		if(dist != closestPointDistSeg)
			ret = Vector3.Cross(rd, s1 + seg * dist - ro).magnitude / rd.magnitude;

		return ret;
	}

	public static Vector3 euler2DirVec(Vector3 euler)
	{
		// euler.y sets elevation and euler.z sets heading, and euler.x is ignored; y = 0, z = 90
		// gives (1,0,0).
		float a = Mathf.Deg2Rad * euler.y;
		float b = Mathf.Deg2Rad * euler.z;
		return new Vector3(Mathf.Cos(a) * Mathf.Sin(b), Mathf.Sin(a), Mathf.Cos(a) * Mathf.Cos(b));
	}

	public static Vector2 angle2DirVec(float angle)
	{
		angle *= Mathf.Deg2Rad;
		// Degrees to (cos, -sin), so 90 gives (0,-1) and angles run clockwise in y-up space.
		return new Vector2(Mathf.Cos(angle), -Mathf.Sin(angle));
	}

	public static float getLookAtRot2D(Vector2 a, Vector2 b, float maxDiff)
	{

		Vector2 vec = (b - a);

		// Degrees counterclockwise from +x; a (0,0), b (0,1) gives 90.
		return Mathf.Atan2(vec.y, vec.x) * Mathf.Rad2Deg;
	}

	public static bool calcProjectileBearing (Vector3 startPos, Vector3 targetPosition, float initialVelocity, out Quaternion bearing, bool highTrajectory = false, float gravity = -9.81f)
    {
		bearing = new Quaternion();

		Vector3 vector = targetPosition - startPos;
        float horizontalDist = Mathf.Sqrt(Mathf.Pow(vector.x, 2f) + Mathf.Pow(vector.z, 2f));
        float heightDrop = -vector.y;

        // Launch-angle formula tan = (v^2 +/- sqrt(v^4 - g(g x^2 + 2 y v^2))) / (g x), written
        // with negative gravity and with the height drop in place of the rise.
        float frac = (gravity * (gravity * Mathf.Pow(horizontalDist, 2f) + (2f * heightDrop * Mathf.Pow(initialVelocity, 2f))));
        float square2 = Mathf.Sqrt(Mathf.Pow(initialVelocity, 4f) - frac);

        // A negative discriminant makes Mathf.Sqrt return NaN, meaning the target is out of reach
        // at this speed; a message is logged, identity is returned, and the result is false.
        if (float.IsNaN(square2))
        {
            Debug.Log("Kicsi az initial velocity a celpont elerehez!!!");
            bearing = Quaternion.identity;
            return false;
        }

        // With negative gravity the denominator is negative, so an upward shot gives a negative
        // pitch, which matches Unity's eulerAngles.x, where negative x looks up.
        float velTarg = (Mathf.Pow(initialVelocity, 2f) + (square2 * ((!highTrajectory) ? -1f : 1f))) / (gravity * horizontalDist);
		float pitchDeg = Mathf.Rad2Deg * Mathf.Atan(velTarg);

		// LookRotation gives the heading toward the target, and then only its pitch is replaced by
		// the trajectory angle.
		bearing = Quaternion.LookRotation(vector);
		Vector3 angles = bearing.eulerAngles;
		angles.x = pitchDeg;
		bearing.eulerAngles = angles;

        return true;
    }

    public static float sgn0(float a)
    {
        // Unlike Mathf.Sign, which returns 1 for 0, this returns 0 for 0.
        if (a > 0.0f)
        {
            return 1.0f;
        }
        if (a < 0.0f)
        {
            return -1.0f;
        }
        return 0.0f;
    }

	public static Vector4 calcPlaneVec(Vector3 normal, Vector3 position, float offset)
	{
		// w places the plane through position, shifted by offset along the normal (by exactly
		// offset when the normal is unit length), so n . x + w = 0 on the plane.
		float w = -Vector3.Dot(normal, position) - offset;
		
		return new Vector4(normal.x, normal.y, normal.z, w);
	}

	public static float getSideOnPlane(Vector3 normal, Vector3 position, float offset, Vector3 testPos)
	{
		Vector4 plane = calcPlaneVec(normal, position, offset);

		// Signed value: positive on the normal side and equal to the distance when the normal is
		// unit length.
		return plane.x * testPos.x + plane.y * testPos.y + plane.z * testPos.z + plane.w;
	}

	//Modify the projection matrix to use an oblique near clip plane
	public static void setObliqueMatrix(ref Matrix4x4 proj, Vector4 plane)
	{
		// q is the frustum corner opposite the plane in the direction of the plane's signs, found
		// by unprojecting the clip-space point (sign x, sign y, 1, 1); the plane is therefore
		// expected in camera space.
		Vector4 q = proj.inverse * new Vector4(
			Mathf.Sign(plane.x), 
			Mathf.Sign(plane.y),
			1.0f,
			1.0f
			);
		// Scaling by 2 / (plane . q) puts corner q on the far clip boundary once the third row is
		// replaced; Matrix4x4's single index is column-major, so 2, 6, 10 and 14 are that row.
		Vector4 c = plane * (2.0f / (Vector4.Dot (plane, q)));
		
		// third row = clip plane - fourth row
		proj[2] = c.x - proj[3];
		proj[6] = c.y - proj[7];
		proj[10] = c.z - proj[11];
		proj[14] = c.w - proj[15];
	}

	public static void setReflectionMatrix(ref Matrix4x4 mtx, Vector4 plane)
	{
		// Builds I - 2nn^T with translation -2wn from a plane (n, w), which needs a unit normal;
		// every entry is overwritten, and plane (0,1,0,0) flips y.
		mtx.m00 = (1F - 2F * plane[0] * plane[0]);
		mtx.m01 = (-2F * plane[0] * plane[1]);
		mtx.m02 = (-2F * plane[0] * plane[2]);
		mtx.m03 = (-2F * plane[3] * plane[0]);
		
		mtx.m10 = (-2F * plane[1] * plane[0]);
		mtx.m11 = (1F - 2F * plane[1] * plane[1]);
		mtx.m12 = (-2F * plane[1] * plane[2]);
		mtx.m13 = (-2F * plane[3] * plane[1]);
		
		mtx.m20 = (-2F * plane[2] * plane[0]);
		mtx.m21 = (-2F * plane[2] * plane[1]);
		mtx.m22 = (1F - 2F * plane[2] * plane[2]);
		mtx.m23 = (-2F * plane[3] * plane[2]);

		mtx.m30 = (0);
		mtx.m31 = (0);
		mtx.m32 = (0);
		mtx.m33 = (1);
		
	}


	public static Vector3 getHermitePos(Vector3 p0, Vector3 p1, Vector3 c0, Vector3 c1, float t)
	{
		// B(t) = (1-t)^3 * P0 + 3 * (1-t)^2 * t * C1 + 3 * (1-t) * t^2 * C2 + t^3 * P1
		float a = (1.0f - t);

		float a3 = a * a * a;
		float t3 = t * t * t;

		// Cubic Bezier weights; c1 takes the 3a^2t weight, which counts most near t = 0, and c0
		// the one near t = 1; at t = 0.5 the weights are 0.125, 0.375, 0.375, 0.125.
		return a3 * p0 + 3 * a * a * t * c1 + 3 * a * t * t * c0 + t3 * p1;
	}

	public static Vector3 getHermiteRot(Vector3 p0, Vector3 p1, Vector3 c0, Vector3 c1, float t)
	{
		float a = (1.0f - t);

		// This is the derivative of the curve in getHermitePos divided by 3, so it gives the
		// tangent direction at one third of its length.
		return (-a * a * p0) + (a * (a - 2 * t) * c1) + (t * (2 * a - t) * c0) + (t * t * p1);
	}

	/// <summary>
	/// Returns whether the circle (center point defines intersection) intersects the
	/// rectangle (dimensions are the lenght of it's sides)
	/// </summary>
	public static bool circleVsRectIntersection(Vector2 circlePos, float circleRad, Vector2 rectPos, Vector2 rectDim)
	{
		// rectPos is the rectangle's center, and abs folds every quadrant into one; the first
		// tests reject beyond half-extent plus radius.
		Vector2 diff = new Vector2(Mathf.Abs(circlePos.x - rectPos.x), Mathf.Abs(circlePos.y - rectPos.y));

		if(diff.x > ((rectDim.x) / 2 + circleRad))
			return false;

		if(diff.y > ((rectDim.y) / 2 + circleRad))
			return false;
		
		// A center inside the strip of either axis already overlaps, given the checks above.
		if(diff.x <= ((rectDim.x) / 2))
			return true;
		
		if(diff.y <= ((rectDim.y) / 2))
			return true;

		float cornerDist = diff.y - rectDim.y / 2 ;
		
		cornerDist *= cornerDist;
		
		float cornerDistX = diff.x - rectDim.x / 2;
		// Otherwise only the nearest corner can touch; rect at (0,0) size (2,2) and circle at
		// (2,2) r 1 gives a corner distance squared of 2 > 1, so false.
		cornerDist = cornerDistX * cornerDistX + cornerDist;
		
		return (cornerDist <= (circleRad * circleRad));
	}

	public static bool circlevsAABBIntersection(Vector2 rectLT, Vector2 rectRB, Vector2 circlePos, float circleRad)
	{
		// Clamping the center to the box gives the box's nearest point; rectLT needs the smaller x
		// and y.
		Vector2 closestPoint = new Vector2 ();
		closestPoint = circlePos;

		if(closestPoint.x > rectRB.x)
			closestPoint.x = rectRB.x;
		if(closestPoint.x < rectLT.x)
			closestPoint.x = rectLT.x;
		if(closestPoint.y > rectRB.y)
			closestPoint.y = rectRB.y;
		if(closestPoint.y < rectLT.y)
			closestPoint.y = rectLT.y;

		float dist = (circleRad * circleRad);
		float distCurr = (closestPoint - circlePos).sqrMagnitude;

		// Strict comparison, so a circle only touching the box returns false.
		if(distCurr < dist)
			return true;
		else
			return false;
	}
}
