// Stand-in for the Unity engine's Transform and RectTransform: the hierarchy, local and world
// position, rotation and scale, and the point and direction conversions between them.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Stores local position, rotation and scale with parent and child links, and works out every
    /// world value by walking up the parent chain on each read, so nothing is cached. Setting a
    /// parent either keeps or drops the world pose, then moves the object into the parent's scene.
    /// RectTransform adds anchor, pivot and size fields on top.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        internal void CopyFrom(Transform t)
        {
            _localPosition = t._localPosition;
            _localRotation = t._localRotation;
            _localScale = t._localScale;
            if (this is RectTransform r && t is RectTransform s) r.CopyRect(s);
        }

        /// <summary>AddComponent&lt;RectTransform&gt; swaps this transform for a RectTransform in place.</summary>
        internal void TakePlaceOf(Transform old)
        {
            CopyFrom(old);
            _parent = old._parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(old)] = this;
            _children.AddRange(old._children);
            foreach (Transform c in _children) c._parent = this;
        }

        public Transform parent
        {
            get { return _parent; }
        }

        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) { return _children[index]; }
        public IEnumerator GetEnumerator() { return new List<Transform>(_children).GetEnumerator(); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            GameObject go = gameObject;
            if (p != null && go.SceneHandle != p.gameObject.SceneHandle) go.AssignScene(p.gameObject.SceneHandle);
            go.RefreshActive();
        }

        /// <summary>Moves this transform under another without keeping its world pose or sending messages.</summary>
        internal void SetParentRaw(Transform p)
        {
            if (_parent != null) _parent._children.Remove(this);
            _parent = p;
            if (p != null) p._children.Add(this);
        }

        /// <summary>
        /// A root transform gives 0 here, while Unity gives its index among its scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() { return _parent != null ? _parent._children.IndexOf(this) : 0; }

        public void SetSiblingIndex(int index)
        {
            // A root transform is left unmoved here, while Unity reorders it among its scene's
            // root objects.
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Mathf.Clamp(index, 0, _parent._children.Count), this);
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == p) return true;
            return false;
        }

        /// <summary>A direct child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in cur._children)
                    if (c.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        public Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; } }
        public Quaternion localRotation { get { return _localRotation; } set { _localRotation = value.normalized; } }
        public Vector3 localScale { get { return _localScale; } set { _localScale = value; } }

        public Vector3 position
        {
            get { return _parent != null ? _parent.TransformPoint(_localPosition) : _localPosition; }
            set { _localPosition = _parent != null ? _parent.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return _parent != null ? _parent.rotation * _localRotation : _localRotation; }
            set { _localRotation = (_parent != null ? Quaternion.Inverse(_parent.rotation) * value : value).normalized; }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } }
        public Vector3 lossyScale => _parent != null ? Vector3.Scale(_parent.lossyScale, _localScale) : _localScale;

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent != null ? _parent.TransformPoint(v) : v;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = _parent != null ? _parent.InverseTransformPoint(p) : p;
            v = Quaternion.Inverse(_localRotation) * (v - _localPosition);
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }

        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }

        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1E-10f) rotation = Quaternion.LookRotation(d, worldUp);
        }
        private static float Div(float a, float b) { return Mathf.Abs(b) < 1E-12f ? 0f : a / b; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        internal void CopyRect(RectTransform s)
        {
            anchorMin = s.anchorMin;
            anchorMax = s.anchorMax;
            pivot = s.pivot;
            sizeDelta = s.sizeDelta;
            anchoredPosition = s.anchoredPosition;
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Scale(sizeDelta, pivot); }
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Scale(d, pivot);
            }
        }

        /// <summary>The size from sizeDelta and the stretch of the anchors over the parent (or screen).</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = _parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
                Vector2 size = sizeDelta + Scale(anchorMax - anchorMin, parentSize);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
    }
}
