// Stand-in for Unity's UnityEngine.RectTransform (stubs/UnityEngine/Core): anchors, pivot and size; rect and corners computed as Unity.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public Rect rect
        {
            get
            {
                var parentRect = m_parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
                float width = sizeDelta.x + parentRect.width * (anchorMax.x - anchorMin.x);
                float height = sizeDelta.y + parentRect.height * (anchorMax.y - anchorMin.y);
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        Vector2 anchorReference
        {
            get
            {
                if (!(m_parent is RectTransform p)) return new Vector2(0f, 0f);
                var r = p.rect;
                return new Vector2(r.x + r.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                                   r.y + r.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }

        public Vector2 anchoredPosition
        {
            get { var reference = anchorReference; return new Vector2(localPosition.x - reference.x, localPosition.y - reference.y); }
            set { var reference = anchorReference; localPosition = new Vector3(reference.x + value.x, reference.y + value.y, localPosition.z); }
        }

        public Vector2 offsetMax => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));

        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            corners[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            corners[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            corners[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }
    }
}
