// Stand-in for UnityEngine.GameObject, Component, Behaviour and LayerMask: objects holding real components in a real hierarchy.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
    }

    public sealed class GameObject : Object
    {
        /// <summary>The Transform first, then the rest in the order they were added.</summary>
        internal List<Component> components = new();
        private bool active = true;
        internal bool keptAcrossLoads;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];
        /// <summary>
        /// Any int is kept as the layer here, whereas Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is kept as the tag here, whereas Unity throws for a tag that is not defined
        /// in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new(transform.root.gameObject.keptAcrossLoads ? -1 : 1);

        /// <summary>
        /// Only the flag changes here, whereas Unity also runs the enable or disable callbacks of
        /// the scripts on objects whose active state changes.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            if (component.NeedsRectTransform && transform is not RectTransform)
            {
                transform.BecomeRectTransform();
            }

            Attach(component);
            return component;
        }

        private void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        /// <summary>Swaps the Transform for another in place (a RectTransform for a UI object).</summary>
        internal void ReplaceTransform(Transform replacement)
        {
            var old = components[0];
            replacement.owner = this;
            components[0] = replacement;
            old.DestroyNow();
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Il2CppArrayBase<T> GetComponents<T>() => Il2CppArrayBase<T>.Wrap(components.OfType<T>().ToArray());

        /// <summary>The first T here or below, depth first, on active objects unless inactive ones are asked for.</summary>
        public T GetComponentInChildren<T>(bool includeInactive = false) => InChildren<T>(includeInactive).FirstOrDefault();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false)
            => Il2CppArrayBase<T>.Wrap(InChildren<T>(includeInactive).ToArray());

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t is not null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var found = t.gameObject.GetComponent<T>();
                    if (found is not null)
                    {
                        return found;
                    }
                }
            }

            return default;
        }

        private IEnumerable<T> InChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                yield break;
            }

            foreach (var component in components.OfType<T>().ToList())
            {
                yield return component;
            }

            foreach (var child in transform.children.ToList())
            {
                foreach (var component in child.gameObject.InChildren<T>(includeInactive))
                {
                    yield return component;
                }
            }
        }

        /// <summary>An object with a mesh filter holding the shape's mesh, a mesh renderer and the matching collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.MeshFor(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                default:
                    go.AddComponent<CapsuleCollider>();
                    break;
            }

            return go;
        }

        /// <summary>Copies this object, its components and its children into <paramref name="map"/>
        /// (original to copy); the copy's root has no parent yet.</summary>
        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)ShallowCopy();
            copy.keptAcrossLoads = false;
            copy.components = new List<Component>();
            map[this] = copy;
            foreach (var component in components)
            {
                var componentCopy = (Component)component.ShallowCopy();
                copy.Attach(componentCopy);
                map[component] = componentCopy;
            }

            var copyTransform = copy.transform;
            copyTransform.ResetHierarchy();
            foreach (var child in transform.children)
            {
                copyTransform.AdoptCopy(child.gameObject.CopyTree(map).transform);
            }

            return copy;
        }

        /// <summary>Destroys the children first, then the components, then the object, and leaves the parent.</summary>
        internal override void DestroyNow()
        {
            // Marked first, so that the Transform lets itself go with the object.
            destroyed = true;
            foreach (var child in transform.children.ToList())
            {
                child.gameObject.DestroyNow();
            }

            transform.Detach();
            foreach (var component in components.ToList())
            {
                component.DestroyNow();
            }

            components.Clear();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;

        /// <summary>Whether the component only lives on a RectTransform, as UI components do.</summary>
        internal virtual bool NeedsRectTransform => false;

        private protected override string GetName() => owner is null ? base.GetName() : owner.name;

        private protected override void SetName(string value)
        {
            if (owner is null)
            {
                base.SetName(value);
            }
            else
            {
                owner.name = value;
            }
        }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);

        /// <summary>Leaves its GameObject; a Transform goes only with its GameObject.</summary>
        internal override void DestroyNow()
        {
            if (this is Transform && owner is not null && !IsNull(owner) && owner.components.Count > 0 && owner.components[0] == this)
            {
                return;
            }

            if (owner is not null)
            {
                RemoveReference(owner.components, this);
            }
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public static class LayerMask
    {
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };
        private static readonly Dictionary<int, string> projectLayers = new();

        /// <summary>The layer's index, or -1 when no layer has the name.</summary>
        public static int NameToLayer(string layerName)
        {
            int builtIn = Array.IndexOf(names, layerName);
            if (builtIn >= 0 && layerName.Length > 0)
            {
                return builtIn;
            }

            foreach (var (layer, name) in projectLayers)
            {
                if (name == layerName)
                {
                    return layer;
                }
            }

            return -1;
        }

        /// <summary>Not Unity's: the game world names one of its own layers (8 to 31), as a project's settings do.</summary>
        public static void NameLayer(int layer, string layerName)
        {
            if (layer < 8 || layer > 31)
            {
                throw new ArgumentOutOfRangeException(nameof(layer), "Layers 0-7 are the engine's own.");
            }

            projectLayers[layer] = layerName;
        }
    }
}
