// Stand-in for Unity's Transform and RectTransform: a plain hierarchy with local and world position, rotation, scale.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTrs;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal void CopyTo(Transform t)
        {
            t.go = go;
            t.parentTrs = parentTrs;
            t.children.AddRange(children);
            t.localPosition = localPosition;
            t.localRotation = localRotation;
            t.localScale = localScale;
            if (parentTrs != null)
            {
                parentTrs.children[parentTrs.children.IndexOf(this)] = t;
            }
            foreach (var c in children)
            {
                c.parentTrs = t;
            }
        }

        public Transform parent
        {
            get => parentTrs;
            set => SetParent(value);
        }

        public Transform root => parentTrs == null ? this : parentTrs.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 lossyScale => parentTrs == null ? localScale : Vector3.Scale(parentTrs.lossyScale, localScale);

        public Quaternion rotation
        {
            get => parentTrs == null ? localRotation : parentTrs.rotation * localRotation;
            set => localRotation = parentTrs == null ? value : Quaternion.Inverse(parentTrs.rotation) * value;
        }

        public Vector3 position
        {
            get => parentTrs == null ? localPosition : parentTrs.TransformPoint(localPosition);
            set => localPosition = parentTrs == null ? value : parentTrs.InverseTransformPoint(value);
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var v = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void LookAt(Vector3 worldPosition)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(d);
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentTrs) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            Engine.ChangeHierarchy(go, () =>
            {
                parentTrs?.children.Remove(this);
                parentTrs = p;
                p?.children.Add(this);
            });
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }

        /// <summary>
        /// A Transform without a parent reports 0 here, while Unity gives its index among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentTrs == null ? 0 : parentTrs.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentTrs == null) return;
            parentTrs.children.Remove(this);
            parentTrs.children.Insert(Mathf.Clamp(index, 0, parentTrs.children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform t)
        {
            for (var c = this; c != null; c = c.parentTrs)
            {
                if (c == t) return true;
            }
            return false;
        }

        /// <summary>
        /// Only direct children are matched by exact name, whereas Unity's Find also accepts
        /// slash-separated paths to deeper descendants.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in children.ToArray())
            {
                foreach (var d in c.SelfAndDescendants())
                {
                    yield return d;
                }
            }
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        /// <summary>
        /// Size comes from sizeDelta alone and ignores the anchors, and SetSizeWithCurrentAnchors
        /// below writes sizeDelta directly. In Unity, stretched anchors add a share of the parent's
        /// size.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal) sizeDelta.x = size;
            else sizeDelta.y = size;
        }
    }
}
