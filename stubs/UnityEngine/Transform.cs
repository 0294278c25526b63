// Stand-in for the Unity engine's Transform: parent/children, local and world position/rotation/scale and the matrices.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentT;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp; Quaternion lr = Quaternion.identity; Vector3 ls = Vector3.one;
        internal Transform() { }
        public bool hasChanged { get; set; }

        public Vector3 localPosition { get => lp; set { lp = value; hasChanged = true; } }
        public Quaternion localRotation { get => lr; set { lr = Quaternion.Normalize(value); hasChanged = true; } }
        public Vector3 localScale { get => ls; set { ls = value; hasChanged = true; } }

        public Vector3 position
        {
            get => parentT == null ? lp : parentT.TransformPoint(lp);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? lr : parentT.rotation * lr;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        /// <summary>
        /// This multiplies the scales axis by axis and ignores rotation. Unity derives lossyScale
        /// from the world matrix, so under a rotated parent with non-uniform scale the two can
        /// differ.
        /// </summary>
        public Vector3 lossyScale => parentT == null ? ls : Vector3.Scale(parentT.lossyScale, ls);
        public Matrix4x4 localToWorldMatrix => parentT == null ? Matrix4x4.TRS(lp, lr, ls) : parentT.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            for (var t = this; t != null; t = t.parentT) p = t.lr * Vector3.Scale(p, t.ls) + t.lp;
            return p;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentT != null) p = parentT.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(lr) * (p - lp), ls);
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x != 0 ? a.x / b.x : 0, b.y != 0 ? a.y / b.y : 0, b.z != 0 ? a.z / b.z : 0);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT || destroyed) return;
            if (p != null && (p == this || p.IsChildOf(this))) { Debug.LogError("SetParent: cannot parent a transform under itself"); return; }
            Vector3 wp = position; Quaternion wr = rotation; Vector3 wsc = lossyScale;
            SetParentInternal(p);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                localScale = p == null ? wsc : Div(wsc, p.lossyScale);
            }
            World.Refresh(go);
        }
        internal void SetParentInternal(Transform p) { Detach(); AttachTo(p); }
        internal void Detach()
        {
            if (parentT != null) { parentT.children.Remove(this); parentT = null; }
            else World.roots.Remove(go);
        }
        internal void AttachTo(Transform p)
        {
            if (p == null)
            {
                parentT = null; go.asset = World.assetScope > 0;
                if (!go.asset && !World.roots.Contains(go)) World.roots.Add(go);
            }
            else
            {
                if (parentT == null) World.roots.Remove(go);
                parentT = p; p.children.Add(this);
            }
        }

        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in cur.children) if (c.go.name == part && !c.destroyed) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }
        /// <summary>
        /// This enumerates a copy of the child list taken at the start, so reparenting during the
        /// loop skips nothing. Unity's enumerator reads the live children by index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
