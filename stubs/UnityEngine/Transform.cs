// Stand-in for the Unity engine: Transform hierarchy (position and rotation) and RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;

        internal Transform()
        {
        }

        public Vector3 localPosition
        {
            get => localPositionValue;
            set => localPositionValue = value;
        }

        public Vector3 position
        {
            // With no scale in this stub, parents only move and turn their children; in Unity each
            // parent's scale also stretches the child's offset.
            get => parentTransform == null ? localPositionValue : parentTransform.position + parentTransform.rotation * localPositionValue;
            set => localPositionValue = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotationValue : parentTransform.rotation * localRotationValue;
            set => localRotationValue = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public int childCount => children.Count;

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Reparent(parent, worldPositionStays);
            if (gameObject.activeInHierarchy)
            {
                Engine.AwakeHierarchy(gameObject);
            }
        }

        internal void Reparent(Transform parent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Transform GetChild(int index) => children[index];

        public Transform Find(string n)
        {
            var found = this;
            foreach (var part in n.Split('/'))
            {
                found = found.children.FirstOrDefault(c => c.gameObject.name == part);
                if (found == null)
                {
                    return null;
                }
            }
            return found;
        }

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null)
            {
                return;
            }
            var siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Math.Max(0, Math.Min(index, siblings.Count)), this);
        }

        // a snapshot, so children may be destroyed or moved inside a foreach
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal virtual void CopyFrom(Transform original)
        {
            localPositionValue = original.localPositionValue;
            localRotationValue = original.localRotationValue;
        }
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 sizeDeltaValue;

        public enum Axis
        {
            Horizontal
        }

        /// <summary>
        /// Taken as the local x and y here; Unity measures it from the anchors' reference point
        /// instead.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Vector2 sizeDelta
        {
            get => sizeDeltaValue;
            set => sizeDeltaValue = value;
        }

        public Rect rect => new Rect(sizeDeltaValue.x, sizeDeltaValue.y);

        /// <summary>
        /// The axis is ignored and sizeDelta.x is set outright; Unity changes sizeDelta through the
        /// anchors so the rect ends up with that width or height.
        /// </summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            sizeDeltaValue.x = size;
        }

        internal override void CopyFrom(Transform original)
        {
            base.CopyFrom(original);
            if (original is RectTransform rect)
            {
                sizeDeltaValue = rect.sizeDeltaValue;
            }
        }
    }
}
