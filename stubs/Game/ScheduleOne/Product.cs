// Stand-in for the game's products (Il2CppScheduleOne.Product, Il2CppScheduleOne.Effects, Il2CppScheduleOne.Packaging): drugs, their effects and drug types, packaging, and the loose product the packaging station handles.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne.Effects
{
    /// <summary>One effect a product has (sedating, euphoric, …).</summary>
    public class Effect : ScriptableObject
    {
        public string ID { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public int Tier { get; set; } = 1;
        public float Addictiveness { get; set; }
        public float ValueChange { get; set; }
        public float ValueMultiplier { get; set; } = 1f;
        public Color LabelColor { get; set; } = Color.white;

        /// <summary>Starts the effect on the NPC: it is listed among the NPC's active effects.</summary>
        public virtual void ApplyToNPC(NPC npc) => npc?.ActiveEffects.Add(this);

        public virtual void ClearFromNPC(NPC npc) => npc?.ActiveEffects.Remove(this);

        /// <summary>Starts the effect on the player: it is listed among the player's active effects.</summary>
        public virtual void ApplyToPlayer(Player player) => player?.ActiveEffects.Add(this);

        public virtual void ClearFromPlayer(Player player) => player?.ActiveEffects.Remove(this);
    }
}

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType
    {
        Marijuana = 0,
        Methamphetamine = 1,
        Cocaine = 2,
        MDMA = 3,
        Shrooms = 4,
        Heroin = 5,
        Opioid = 5,
    }

    public class DrugTypeContainer : Il2CppSystem.Object
    {
        public EDrugType DrugType { get; set; }
    }

    /// <summary>The animation the player's avatar plays to use a product.</summary>
    public class ProductConsumeAnimation : MonoBehaviour
    {
        public GameObject _thirdPersonEquippable { get; set; }
    }

    /// <summary>A drug: its effects, drug types, price and how it is used.</summary>
    public class ProductDefinition : QualityItemDefinition
    {
        private Il2CppSystem.Collections.Generic.List<Effect> _properties;
        private IntPtr _propertiesOwner;

        public Il2CppSystem.Collections.Generic.List<Effect> Properties
        {
            get => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _properties, ref _propertiesOwner);
            set => Il2CppSystem.Collections.Generic.OwnedList.Set(this, ref _properties, ref _propertiesOwner, value);
        }
        private Il2CppSystem.Collections.Generic.List<DrugTypeContainer> _drugTypes;
        private IntPtr _drugTypesOwner;

        public Il2CppSystem.Collections.Generic.List<DrugTypeContainer> DrugTypes
        {
            get => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _drugTypes, ref _drugTypesOwner);
            set => Il2CppSystem.Collections.Generic.OwnedList.Set(this, ref _drugTypes, ref _drugTypesOwner, value);
        }
        private Il2CppSystem.Collections.Generic.List<PackagingDefinition> _validPackaging;
        private IntPtr _validPackagingOwner;

        public Il2CppSystem.Collections.Generic.List<PackagingDefinition> ValidPackaging
        {
            get => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _validPackaging, ref _validPackagingOwner);
            set => Il2CppSystem.Collections.Generic.OwnedList.Set(this, ref _validPackaging, ref _validPackagingOwner, value);
        }
        public float Price { get; set; } = 10f;
        public float MarketValue { get; set; } = 10f;
        public int PlayerEffectDuration { get; set; } = 180;
        public int NPCEffectDuration { get; set; } = 180;
        public ProductConsumeAnimation ConsumeAnimation { get; set; }

        public EDrugType DrugType => DrugTypes != null && DrugTypes.Count > 0 ? DrugTypes[0].DrugType : EDrugType.Marijuana;

        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ProductItemInstance(this, quantity, DefaultQuality, null);
    }

    /// <summary>A stack of a product, loose or in packaging.</summary>
    public class ProductItemInstance : QualityItemInstance
    {
        public ProductItemInstance()
        {
        }

        public ProductItemInstance(ItemDefinition definition, int quantity, EQuality quality, PackagingDefinition packaging)
            : base(definition, quantity, quality)
        {
            AppliedPackaging = packaging;
        }

        public PackagingDefinition AppliedPackaging { get; private set; }
        public string PackagingID => AppliedPackaging?.ID;

        /// <summary>Units of product in the stack: a package holds its packaging's count.</summary>
        public int Amount => AppliedPackaging != null ? AppliedPackaging.Quantity : 1;

        public void SetPackaging(PackagingDefinition def) => AppliedPackaging = def;

        public override ItemInstance GetCopy(int overrideQuantity = -1)
            => new ProductItemInstance(Definition, CopyQuantity(overrideQuantity), Quality, AppliedPackaging);

        public override bool CanStackWith(ItemInstance other)
            => base.CanStackWith(other) && other is ProductItemInstance p && p.PackagingID == PackagingID;

        private IEnumerable<Effect> Effects()
            => (Definition as ProductDefinition)?.Properties?.Where(e => e != null).ToList() ?? Enumerable.Empty<Effect>();

        public void ApplyEffectsToNPC(NPC npc)
        {
            foreach (var effect in Effects())
            {
                effect.ApplyToNPC(npc);
            }
        }

        public void ClearEffectsFromNPC(NPC npc)
        {
            foreach (var effect in Effects())
            {
                effect.ClearFromNPC(npc);
            }
        }

        public void ApplyEffectsToPlayer(Player player)
        {
            foreach (var effect in Effects())
            {
                effect.ApplyToPlayer(player);
            }
        }

        public void ClearEffectsFromPlayer(Player player)
        {
            foreach (var effect in Effects())
            {
                effect.ClearFromPlayer(player);
            }
        }
    }

    /// <summary>A contract's list of products and amounts.</summary>
    public class ProductList : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<Entry> entries = new();

        public class Entry : Il2CppSystem.Object
        {
            public string ProductID;
            public EQuality Quality;
            public int Quantity;

            public Entry()
            {
                // Findable by pointer, as the mod writes ProductID through the native field.
                Il2CppInterop.Runtime.IL2CPP.RegisterObject(this);
            }
        }
    }

    /// <summary>The game's tables of effects and drug types.</summary>
    public class PropertyUtility : Singleton<PropertyUtility>
    {
        private Il2CppSystem.Collections.Generic.List<Effect> _allProperties;
        private IntPtr _allPropertiesOwner;

        public Il2CppSystem.Collections.Generic.List<Effect> AllProperties
        {
            get => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _allProperties, ref _allPropertiesOwner);
            set => Il2CppSystem.Collections.Generic.OwnedList.Set(this, ref _allProperties, ref _allPropertiesOwner, value);
        }
        private Il2CppSystem.Collections.Generic.List<DrugTypeData> _drugTypeDatas;
        private IntPtr _drugTypeDatasOwner;

        public Il2CppSystem.Collections.Generic.List<DrugTypeData> DrugTypeDatas
        {
            get => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _drugTypeDatas, ref _drugTypeDatasOwner);
            set => Il2CppSystem.Collections.Generic.OwnedList.Set(this, ref _drugTypeDatas, ref _drugTypeDatasOwner, value);
        }

        public class DrugTypeData : Il2CppSystem.Object
        {
            public EDrugType DrugType { get; set; }
            public string Name { get; set; } = "";
            public Color Color { get; set; } = Color.white;
        }
    }

    /// <summary>Shows a product's look; VisualsContainer holds the model.</summary>
    public class ProductVisualsSetter : MonoBehaviour
    {
        public Transform VisualsContainer { get; set; }
    }

    public class CocaineVisualsSetter : ProductVisualsSetter
    {
    }

    /// <summary>Loose product the player handles at a packaging station.</summary>
    public class FunctionalProduct : MonoBehaviour
    {
        public ProductVisualsSetter Visuals { get; set; }
        public Rigidbody Rb { get; set; }
        public ItemInstance Item { get; private set; }
        public PackagingStation Station { get; private set; }

        /// <summary>Finds its visuals and its rigidbody on its own object.</summary>
        public void Awake()
        {
            Visuals ??= GetComponentInChildren<ProductVisualsSetter>(true);
            Rb ??= GetComponent<Rigidbody>();
        }

        public void Initialize(PackagingStation station, ItemInstance item, Transform alignment, bool attachToAlignment = true)
        {
            Station = station;
            Initialize(item);
            if (alignment != null)
            {
                transform.position = alignment.position;
                transform.rotation = alignment.rotation;
                if (attachToAlignment)
                {
                    transform.SetParent(alignment, true);
                }
            }
        }

        public void Initialize(ItemInstance item) => Item = item;
    }
}

namespace Il2CppScheduleOne.Packaging
{
    using Il2CppScheduleOne.Product;

    /// <summary>A package (baggie, jar, brick): how many units it holds.</summary>
    public class PackagingDefinition : StorableItemDefinition
    {
        public int Quantity { get; set; } = 1;
        public FunctionalPackaging FunctionalPackaging { get; set; }
    }

    /// <summary>A package being filled at the packaging station.</summary>
    public class FunctionalPackaging : MonoBehaviour
    {
        public PackagingDefinition Definition { get; set; }
        private Il2CppSystem.Collections.Generic.List<FunctionalProduct> _packedProducts;
        private IntPtr _packedProductsOwner;

        public Il2CppSystem.Collections.Generic.List<FunctionalProduct> PackedProducts => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _packedProducts, ref _packedProductsOwner);
        public bool IsSealed { get; set; }
        public float ProductContactMaxVelocity { get; set; } = 0.3f;

        public bool IsFull => Definition != null && PackedProducts.Count >= Definition.Quantity;

        /// <summary>Takes the product in: it is parented to the package and counted.</summary>
        public void PackProduct(FunctionalProduct product)
        {
            if (product == null || IsFull || IsSealed)
            {
                return;
            }

            PackedProducts.Add(product);
            product.transform.SetParent(transform, true);
        }
    }
}
