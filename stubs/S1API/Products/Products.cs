// Stand-in for S1API.Products: drug types, legal status, product kinds, custom products registered with the game, packaging lookup and the discovered-products list.
using S1API.Items;
using S1API.Properties.Interfaces;
using UnityEngine;
using GameItems = Il2CppScheduleOne.ItemFramework;
using GameProduct = Il2CppScheduleOne.Product;

namespace S1API.Products
{
    /// <summary>The game's drug categories.</summary>
    public enum DrugType
    {
        Marijuana,
        Methamphetamine,
        Cocaine,
        MDMA,
        Shrooms,
        Heroin,
    }

    /// <summary>How illegal a product is, mildest first.</summary>
    public enum LegalStatus
    {
        Legal,
        ControlledSubstance,
        LowSeverityDrug,
        HighSeverityDrug,
    }

    /// <summary>A kind of product a mod adds, and the game drug category it counts as.</summary>
    public sealed class ProductKind
    {
        internal ProductKind(string id, DrugType compatibilityDrugType)
        {
            Id = id;
            CompatibilityDrugType = compatibilityDrugType;
        }

        internal string Id { get; }

        /// <summary>The game category the kind's products are sold, ordered and consumed as.</summary>
        internal DrugType CompatibilityDrugType { get; }
    }

    /// <summary>Builds a <see cref="ProductKind"/>.</summary>
    public sealed class ProductKindBuilder
    {
        private readonly string id;
        private DrugType drugType = DrugType.Marijuana;

        public ProductKindBuilder(string id)
        {
            this.id = id;
        }

        public ProductKindBuilder WithCompatibilityDrugType(DrugType drugType)
        {
            this.drugType = drugType;
            return this;
        }

        public ProductKind Build() => new(id, drugType);
    }

    /// <summary>The game's packagings, by id.</summary>
    public static class ProductPopulator
    {
        /// <summary>The registered packaging <paramref name="id"/>, or null when there is none.</summary>
        public static PackagingDefinition GetPackaging(string id)
            => ItemManager.GetDefinition(id) as PackagingDefinition;
    }

    /// <summary>A product a mod made and registered with the game.</summary>
    public sealed class CustomProductDefinition : ProductDefinition
    {
        internal CustomProductDefinition(GameProduct.ProductDefinition native, float baseAddictiveness)
            : base(native)
        {
            BaseAddictiveness = baseAddictiveness;
        }

        /// <summary>How addictive the product is before its effects add theirs; the game's products here don't keep it.</summary>
        internal float BaseAddictiveness { get; }

        /// <summary>Marks the product discovered in the game's product manager (host side); <paramref name="notify"/> tells the player.</summary>
        public void Discover(bool notify)
        {
            var manager = ProductManager.Game ?? throw new InvalidOperationException("The game's product manager doesn't exist yet.");
            manager.DiscoverProduct(ID);
        }
    }

    /// <summary>Makes custom products.</summary>
    public static class CustomProductItemCreator
    {
        /// <summary>Starts a product <paramref name="id"/> of the kind <paramref name="kind"/>.</summary>
        public static CustomProductDefinitionBuilder CreateBuilder(string id, ProductKind kind) => new(id, kind);
    }

    /// <summary>Sets a custom product up; Build registers it with the game.</summary>
    public sealed class CustomProductDefinitionBuilder
    {
        private readonly string id;
        private readonly ProductKind kind;
        private string name;
        private string description = string.Empty;
        private float price = 1f;
        private PropertyBase[] properties = Array.Empty<PropertyBase>();
        private LegalStatus legalStatus = LegalStatus.ControlledSubstance;
        private float addictiveness;
        private Items.Quality.Quality quality = Items.Quality.Quality.Standard;
        private PackagingDefinition[] packaging = Array.Empty<PackagingDefinition>();
        private ProductDefinition representations;
        private (int Player, int Npc)? durations;

        internal CustomProductDefinitionBuilder(string id, ProductKind kind)
        {
            this.id = id;
            this.kind = kind ?? throw new ArgumentNullException(nameof(kind));
            name = id;
        }

        public CustomProductDefinitionBuilder WithName(string name)
        {
            this.name = name;
            return this;
        }

        public CustomProductDefinitionBuilder WithDescription(string description)
        {
            this.description = description;
            return this;
        }

        /// <summary>What a unit sells for.</summary>
        public CustomProductDefinitionBuilder WithProductPrice(float price)
        {
            this.price = price;
            return this;
        }

        /// <summary>The effects the product carries.</summary>
        public CustomProductDefinitionBuilder WithProperties(PropertyBase[] properties)
        {
            this.properties = properties ?? Array.Empty<PropertyBase>();
            return this;
        }

        public CustomProductDefinitionBuilder WithLegalStatus(LegalStatus status)
        {
            legalStatus = status;
            return this;
        }

        /// <summary>How addictive the product is before its effects add theirs, 0 to 1.</summary>
        public CustomProductDefinitionBuilder WithBaseAddictiveness(float addictiveness)
        {
            this.addictiveness = Mathf.Clamp01(addictiveness);
            return this;
        }

        public CustomProductDefinitionBuilder WithDefaultQuality(Items.Quality.Quality quality)
        {
            this.quality = quality;
            return this;
        }

        /// <summary>The packagings the product can be packed in.</summary>
        public CustomProductDefinitionBuilder WithValidPackaging(PackagingDefinition[] packaging)
        {
            this.packaging = packaging ?? Array.Empty<PackagingDefinition>();
            return this;
        }

        /// <summary>Borrows another product's models (shelf, held, station and icon) as the new product's own.</summary>
        public CustomProductDefinitionBuilder WithRepresentationsFrom(ProductDefinition template)
        {
            representations = template;
            return this;
        }

        /// <summary>How long the effects last on the player and on an NPC, in seconds.</summary>
        public CustomProductDefinitionBuilder WithEffectDurations(int playerSeconds, int npcSeconds)
        {
            durations = (playerSeconds, npcSeconds);
            return this;
        }

        /// <summary>Makes the game's product (a copy of the borrowed product when there is one) and registers it.</summary>
        public CustomProductDefinition Build()
        {
            if (Il2CppScheduleOne.Registry.ItemExists(id))
            {
                throw new InvalidOperationException($"An item \"{id}\" is already registered.");
            }

            var product = representations != null
                ? UnityEngine.Object.Instantiate(representations.Native)
                : new GameProduct.ProductDefinition();
            product.hideFlags = HideFlags.HideAndDontSave;
            product.ID = id;
            product.name = id;
            product.Name = name;
            product.Description = description;
            product.Price = price;
            product.MarketValue = price;
            product.BasePurchasePrice = price;
            product.legalStatus = Enum.Parse<GameItems.ELegalStatus>(legalStatus.ToString());
            product.DefaultQuality = (GameItems.EQuality)(int)quality;

            product.Properties = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect>();
            foreach (var property in properties)
            {
                if (property?.Native != null)
                {
                    product.Properties.Add(property.Native);
                }
            }

            product.ValidPackaging = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Packaging.PackagingDefinition>();
            foreach (var pack in packaging)
            {
                if (pack != null)
                {
                    product.ValidPackaging.Add(pack.Native);
                }
            }

            product.DrugTypes = new Il2CppSystem.Collections.Generic.List<GameProduct.DrugTypeContainer>();
            product.DrugTypes.Add(new GameProduct.DrugTypeContainer { DrugType = Enum.Parse<GameProduct.EDrugType>(kind.CompatibilityDrugType.ToString()) });

            if (durations.HasValue)
            {
                product.PlayerEffectDuration = durations.Value.Player;
                product.NPCEffectDuration = durations.Value.Npc;
            }

            S1API.Internal.Registered.Add(product);
            ProductPresentationProfileRegistry.ApplyTo(product);
            return new CustomProductDefinition(product, addictiveness);
        }
    }

    /// <summary>The game's product manager, as mods read it.</summary>
    public static class ProductManager
    {
        /// <summary>The products the player has discovered, as the game's product manager lists them.</summary>
        public static IReadOnlyList<ProductDefinition> DiscoveredProducts
        {
            get
            {
                var list = new List<ProductDefinition>();
                var discovered = GameProduct.ProductManager.DiscoveredProducts;
                if (discovered == null)
                {
                    return list;
                }

                for (var i = 0; i < discovered.Count; i++)
                {
                    if (discovered[i] != null)
                    {
                        list.Add(new ProductDefinition(discovered[i]));
                    }
                }

                return list;
            }
        }

        internal static GameProduct.ProductManager Game
            => Il2CppScheduleOne.DevUtilities.NetworkSingleton<GameProduct.ProductManager>.InstanceExists
                ? Il2CppScheduleOne.DevUtilities.NetworkSingleton<GameProduct.ProductManager>.Instance
                : null;
    }
}
