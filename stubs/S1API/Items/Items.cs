// Stand-in for S1API.Items: item definitions as views of the game's registry entries, the lookup by id, item categories and the held-item builder.
using UnityEngine;
using GameItems = Il2CppScheduleOne.ItemFramework;
using GameProduct = Il2CppScheduleOne.Product;

namespace S1API.Items
{
    /// <summary>The game's item categories, in the game's order.</summary>
    public enum ItemCategory
    {
        Product,
        Packaging,
        Growing,
        Tools,
        Furniture,
        Lighting,
        Cash,
        Consumable,
        Equipment,
        Ingredient,
        Decoration,
        Clothing,
    }

    /// <summary>An item definition registered with the game: a view of the game's own definition.</summary>
    public class ItemDefinition
    {
        internal ItemDefinition(GameItems.ItemDefinition native)
        {
            Native = native ?? throw new ArgumentNullException(nameof(native));
        }

        internal GameItems.ItemDefinition Native { get; }

        public string ID => Native.ID;

        public string Name => Native.Name;

        /// <summary>How many fit in one slot.</summary>
        public int StackLimit
        {
            get => Native.StackLimit;
            set => Native.StackLimit = value;
        }

        /// <summary>The library's view of a game definition: a product, a packaging or a plain item.</summary>
        internal static ItemDefinition For(GameItems.ItemDefinition native)
        {
            if (native == null)
            {
                return null;
            }

            var product = native.TryCast<GameProduct.ProductDefinition>();
            if (product != null)
            {
                return new ProductDefinition(product);
            }

            var packaging = native.TryCast<Il2CppScheduleOne.Packaging.PackagingDefinition>();
            return packaging != null ? new PackagingDefinition(packaging) : new ItemDefinition(native);
        }
    }

    /// <summary>A product (a drug) registered with the game.</summary>
    public class ProductDefinition : ItemDefinition
    {
        internal ProductDefinition(GameProduct.ProductDefinition native)
            : base(native)
        {
        }

        internal new GameProduct.ProductDefinition Native => (GameProduct.ProductDefinition)base.Native;
    }

    /// <summary>A packaging (baggie, jar, brick…) registered with the game.</summary>
    public sealed class PackagingDefinition : ItemDefinition
    {
        internal PackagingDefinition(Il2CppScheduleOne.Packaging.PackagingDefinition native)
            : base(native)
        {
        }

        internal new Il2CppScheduleOne.Packaging.PackagingDefinition Native => (Il2CppScheduleOne.Packaging.PackagingDefinition)base.Native;
    }

    /// <summary>Looks items up in the game's registry.</summary>
    public static class ItemManager
    {
        /// <summary>The item registered as <paramref name="itemId"/>, or null when there is none.</summary>
        public static ItemDefinition GetDefinition(string itemId)
            => string.IsNullOrEmpty(itemId) ? null : ItemDefinition.For(Il2CppScheduleOne.Registry.GetItem(itemId));
    }

    /// <summary>Builds the object a held item shows in the player's hands.</summary>
    public sealed class EquippableBuilder
    {
        private GameObject root;
        private Il2CppScheduleOne.Equipping.Equippable equippable;

        /// <summary>Starts a held item in first-person view, its object named <paramref name="name"/>.</summary>
        public EquippableBuilder CreateViewmodelEquippable(string name)
        {
            root = new GameObject(name);
            root.SetActive(false);
            root.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(root);
            equippable = root.AddComponent<Il2CppScheduleOne.Equipping.Equippable>();
            return this;
        }

        /// <summary>Where the item sits in view: position, rotation as Euler angles, and scale.</summary>
        public EquippableBuilder WithViewmodelTransform(Vector3 position, Vector3 eulerAngles, Vector3 scale)
        {
            Require();
            root.transform.localPosition = position;
            root.transform.localEulerAngles = eulerAngles;
            root.transform.localScale = scale;
            return this;
        }

        /// <summary>
        /// Whether the player can still interact, and pick things up, while holding it. The game's
        /// held items here have no such switches, so the answer is only kept with the builder.
        /// </summary>
        public EquippableBuilder WithInteraction(bool canInteract, bool canPickUp)
        {
            Require();
            CanInteract = canInteract;
            CanPickUp = canPickUp;
            return this;
        }

        internal bool CanInteract { get; private set; } = true;

        internal bool CanPickUp { get; private set; } = true;

        /// <summary>The finished held item, ready for an item builder's WithEquippable.</summary>
        public Il2CppScheduleOne.Equipping.Equippable Build()
        {
            Require();
            return equippable;
        }

        private void Require()
        {
            if (equippable == null)
            {
                throw new InvalidOperationException("CreateViewmodelEquippable comes first.");
            }
        }
    }
}
