// Stand-in for Unity's colliders and Physics.Raycast (stubs/UnityEngine): rays are tested for real against the enabled sphere colliders of active objects; no simulation.
namespace UnityEngine
{
    public struct RaycastHit
    {
        internal Collider m_collider;

        public Transform transform => m_collider != null ? m_collider.transform : null;
    }

    public abstract class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }

        public abstract Bounds bounds { get; }

        internal abstract bool raycast(Ray ray, out float distance);
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;

        private float worldRadius
        {
            get { Vector3 scale = transform.lossyScale; return m_Radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z))); }
        }

        public override Bounds bounds => new Bounds(transform.TransformPoint(m_Center), Vector3.one * (2f * worldRadius));

        internal override bool raycast(Ray ray, out float distance)
        {
            Vector3 toCenter = transform.TransformPoint(m_Center) - ray.origin;
            float along = Vector3.Dot(toCenter, ray.direction.normalized);
            float missSquared = toCenter.sqrMagnitude - along * along, radius = worldRadius;
            float halfChord = Mathf.Sqrt(Mathf.Max(0f, radius * radius - missSquared));
            // A ray that starts inside the sphere hits its far side here, whereas Unity's Raycast
            // does not detect a collider that the ray starts inside.
            distance = along - halfChord < 0f ? along + halfChord : along - halfChord;
            return missSquared <= radius * radius && distance >= 0f;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit();
            float nearest = maxDistance;
            // Only sphere colliders are tested, and the hit holds only the collider; Unity's
            // RaycastHit also gives point, normal and distance.
            foreach (SphereCollider collider in Object.FindObjectsOfType<SphereCollider>())
            {
                float distance;
                if (collider.enabled && collider.gameObject.activeInHierarchy && (layerMask & (1 << collider.gameObject.layer)) != 0
                    && collider.raycast(ray, out distance) && distance <= nearest)
                {
                    nearest = distance;
                    hitInfo.m_collider = collider;
                }
            }
            return hitInfo.m_collider != null;
        }
    }

    public class Collider2D : Behaviour
    {
    }

    public class BoxCollider2D : Collider2D
    {
        [SerializeField] private Vector2 m_Offset;
        [SerializeField] private Vector2 m_Size = Vector2.one;

        public Vector2 offset { get { return m_Offset; } set { m_Offset = value; } }

        public Vector2 size { get { return m_Size; } set { m_Size = value; } }
    }
}
