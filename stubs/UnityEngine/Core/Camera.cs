// Stand-in for Unity's UnityEngine.Camera (stubs/UnityEngine/Core): a perspective camera; screen/world maths from its transform and Screen.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        /// <summary>
        /// Fixed near plane; Unity's camera exposes it as the settable nearClipPlane, default 0.3.
        /// </summary>
        const float NearClipPlane = 0.3f;

        public float fieldOfView { get; set; } = 60f;

        public static Camera main => Engine.FindLive(typeof(Camera)).Cast<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");

        float tanHalfFieldOfView => (float)Math.Tan(fieldOfView * Math.PI / 360.0);
        /// <summary>
        /// Taken from the whole Screen; Unity's Camera.aspect follows the camera's own viewport
        /// rectangle.
        /// </summary>
        float aspect => (float)Screen.width / Screen.height;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var t = transform;
            var local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float halfHeight = local.z * tanHalfFieldOfView;
            return new Vector3(0.5f + 0.5f * local.x / (halfHeight * aspect), 0.5f + 0.5f * local.y / halfHeight, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var viewport = WorldToViewportPoint(position);
            return new Vector3(viewport.x * Screen.width, viewport.y * Screen.height, viewport.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            var t = transform;
            var local = new Vector3((position.x / Screen.width * 2f - 1f) * tanHalfFieldOfView * aspect, (position.y / Screen.height * 2f - 1f) * tanHalfFieldOfView, 1f);
            var direction = t.rotation * local;
            return new Ray(t.position + direction * NearClipPlane, direction.normalized);
        }
    }
}
