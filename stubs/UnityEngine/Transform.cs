// Stand-in for UnityEngine.Transform: a real hierarchy with local and world position, rotation and scale.
namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1,
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new();
        private Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;

        internal Transform()
        {
        }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (t.parentTransform is not null)
                {
                    t = t.parentTransform;
                }

                return t;
            }
        }

        public int childCount => children.Count;

        public Vector3 localPosition
        {
            get => localPositionValue;
            set => localPositionValue = value;
        }

        public Quaternion localRotation
        {
            get => localRotationValue;
            set => localRotationValue = Quaternion.Normalize(value);
        }

        public Vector3 localScale
        {
            get => localScaleValue;
            set => localScaleValue = value;
        }

        public Vector3 localEulerAngles
        {
            get => localRotationValue.eulerAngles;
            set => localRotationValue = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => parentTransform is null ? localPositionValue : parentTransform.TransformPoint(localPositionValue);
            set => localPositionValue = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotationValue : parentTransform.rotation * localRotationValue;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        /// <summary>The world scale along the object's own axes, as Unity approximates it when a
        /// rotated parent scales unevenly.</summary>
        public Vector3 lossyScale
        {
            get
            {
                var m = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * localToWorldMatrix;
                return new Vector3(m.m00, m.m11, m.m22);
            }
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parentTransform is null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            var turn = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self)
            {
                localRotation = localRotationValue * turn;
            }
            else
            {
                rotation = turn * rotation;
            }
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>Moves under a new parent (last among its children), keeping either the world
        /// position, rotation and scale or the local ones.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentTransform))
            {
                return;
            }

            for (var t = parent; t is not null; t = t.parentTransform)
            {
                if (ReferenceEquals(t, this))
                {
                    throw new InvalidOperationException("A transform can't be parented under itself or its own children.");
                }
            }

            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            Detach();
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var parentScale = parent is null ? Vector3.one : parent.lossyScale;
                localScaleValue = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
        }

        private static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count)
            {
                throw new UnityException("Transform child out of bounds");
            }

            return children[index];
        }

        /// <summary>
        /// For a root, Unity gives its place among the scene's roots; this stub always gives 0.
        /// </summary>
        public int GetSiblingIndex() => parentTransform is null ? 0 : IndexOfReference(parentTransform.children, this);

        public void SetSiblingIndex(int index)
        {
            // For a root, Unity reorders the scene's roots; this stub does nothing.
            if (parentTransform is null)
            {
                return;
            }

            var siblings = parentTransform.children;
            RemoveReference(siblings, this);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
        }

        /// <summary>The descendant at a slash-separated path of names, or null.</summary>
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                current = current?.children.FirstOrDefault(c => c.name == part);
            }

            return current;
        }

        /// <summary>True for the parent itself and for anything below it.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t is not null; t = t.parentTransform)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }

            return false;
        }

        internal void Detach()
        {
            if (parentTransform is not null)
            {
                RemoveReference(parentTransform.children, this);
            }

            parentTransform = null;
        }

        internal void ResetHierarchy()
        {
            parentTransform = null;
            children = new List<Transform>();
        }

        internal void AdoptCopy(Transform child)
        {
            child.parentTransform = this;
            children.Add(child);
        }

        internal void SetWorldAsRoot(Vector3 worldPosition, Quaternion worldRotation, Vector3 scale)
        {
            localPositionValue = worldPosition;
            localRotation = worldRotation;
            localScaleValue = scale;
        }

        /// <summary>Turns this Transform into a RectTransform in place, as adding a UI component does.</summary>
        internal void BecomeRectTransform()
        {
            var rect = new RectTransform
            {
                localPositionValue = localPositionValue,
                localRotationValue = localRotationValue,
                localScaleValue = localScaleValue,
                parentTransform = parentTransform,
                children = children,
            };
            if (parentTransform is not null)
            {
                parentTransform.children[IndexOfReference(parentTransform.children, this)] = rect;
            }

            foreach (var child in children)
            {
                child.parentTransform = rect;
            }

            parentTransform = null;
            children = new List<Transform>();
            owner.ReplaceTransform(rect);
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }
}
