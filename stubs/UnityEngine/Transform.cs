// Stand-in for the Unity engine: Transform and RectTransform. Positions are kept without rotation; a
// RectTransform works out its rect and place from its anchors, pivot and parent, and a root canvas
// covers the screen, so world positions of UI objects are screen positions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform ParentTransform;
        internal List<Transform> Children = new List<Transform>();
        Vector3 _localPosition;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => ParentTransform; set => SetParent(value, true); }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public Transform root => ParentTransform == null ? this : ParentTransform.root;
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Vector3 position
        {
            get => ParentTransform == null ? localPosition : ParentTransform.TransformPoint(localPosition);
            set => localPosition = ParentTransform == null ? value : ParentTransform.InverseTransformPoint(value);
        }
        /// <summary>
        /// Rotation and local rotation are stored apart from each other and from positions, so
        /// setting one changes neither the other nor any position; in Unity each is derived from
        /// the other, and rotation turns child positions.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * new Vector3(0, 0, 1);
        public Vector3 lossyScale => ParentTransform == null ? localScale : Vector3.Scale(ParentTransform.lossyScale, localScale);
        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, d = p - position;
            return new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == ParentTransform) return;
            Vector3 world = position, scale = lossyScale;
            bool was = gameObject.activeInHierarchy;
            Detach();
            if (p != null) { ParentTransform = p; p.Children.Add(this); }
            if (worldPositionStays)
            {
                position = world;
                Vector3 over = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(over.x == 0 ? scale.x : scale.x / over.x, over.y == 0 ? scale.y : scale.y / over.y, over.z == 0 ? scale.z : scale.z / over.z);
            }
            if (was != gameObject.activeInHierarchy) Activated(!was);
        }

        internal void Detach()
        {
            ParentTransform?.Children.Remove(this);
            ParentTransform = null;
        }

        /// <summary>Gives this transform's place in the tree to its replacement (a Transform turning into a RectTransform).</summary>
        internal void MoveTo(Transform to)
        {
            to.ParentTransform = ParentTransform;
            if (ParentTransform != null) ParentTransform.Children[ParentTransform.Children.IndexOf(this)] = to;
            to.Children.AddRange(Children);
            foreach (Transform c in Children) c.ParentTransform = to;
            to.localScale = localScale;
            to.localPosition = localPosition;
        }

        internal void Activated(bool on)
        {
            gameObject.ActivateOwn(on);
            foreach (Transform c in Children.ToArray())
                if (c.gameObject.activeSelf && !c.Destroyed) c.Activated(on);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetSiblingIndex(int index)
        {
            // A root transform is left where it is in this stub; Unity reorders root objects
            // within their scene.
            if (ParentTransform == null) return;
            var list = ParentTransform.Children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }
        /// <summary>This transform is <paramref name="parent"/> or lies under it.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.ParentTransform) if (t == parent) return true;
            return false;
        }
        /// <summary>
        /// A root transform gives 0 here; Unity gives its index among its scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => ParentTransform == null ? 0 : ParentTransform.Children.IndexOf(this);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public new T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public new T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Walk(this, includeInactive, found);
            return found.ToArray();
        }

        static void Walk<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform c in t.Children) Walk(c, includeInactive, found);
        }

        public new T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = this; t != null; t = t.ParentTransform)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && !o)) return c;
            }
            return default;
        }

    }

    public sealed class RectTransform : Transform
    {

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        float _z;

        /// <summary>A canvas with no canvas above it: it takes the screen's size, wherever it hangs.</summary>
        bool RootCanvas => GetComponent<Canvas>() != null && (ParentTransform == null || ParentTransform.GetComponentInParent<Canvas>(true) == null);

        /// <summary>The parent's rect, in the parent's own space.</summary>
        Rect Outer => ParentTransform is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        public Rect rect
        {
            get
            {
                Vector2 size = RootCanvas ? new Vector2(Screen.width, Screen.height) : Vector2.Scale(Outer.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorPoint
        {
            get
            {
                Rect o = Outer;
                Vector2 a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return o.min + Vector2.Scale(o.size, a);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector3 screen = new Vector3(Screen.width * pivot.x, Screen.height * pivot.y, 0);
                if (RootCanvas) return ParentTransform == null ? screen : ParentTransform.InverseTransformPoint(screen);
                Vector2 p = AnchorPoint + anchoredPosition;
                return new Vector3(p.x, p.y, _z);
            }
            set
            {
                anchoredPosition = (Vector2)value - AnchorPoint;
                _z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        /// <summary>Bottom left, top left, top right, bottom right, in world (screen) space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }

    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (!rect) return false;
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera is ignored and the result is always true in this stub; Unity, given a
            // camera, projects the point onto the rect's plane and returns false when the ray
            // misses it.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }

    }
}
