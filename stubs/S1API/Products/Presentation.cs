// Stand-in for S1API.Products' presentation profiles: a product's own loose model and icon, and its contents in each packaging, kept under the library's presentation cache.
using MelonLoader;
using S1API.Rendering;
using UnityEngine;
using GameProduct = Il2CppScheduleOne.Product;

namespace S1API.Products
{
    /// <summary>How a product looks loose: the model, and whether its icon is drawn from that model.</summary>
    public sealed class ProductPresentationProfile
    {
        internal Func<GameObject> LooseVisual { get; init; }
        internal bool GenerateIcon { get; init; }
        internal int IconSize { get; init; }
        internal bool IconTransparent { get; init; }
        internal float IconPadding { get; init; }
    }

    /// <summary>Builds a <see cref="ProductPresentationProfile"/>.</summary>
    public sealed class ProductPresentationProfileBuilder
    {
        private Func<GameObject> looseVisual;
        private bool generateIcon;
        private int iconSize = 512;
        private bool iconTransparent = true;
        private float iconPadding = 0.8f;

        /// <summary>The factory of the product's loose model.</summary>
        public ProductPresentationProfileBuilder WithLooseVisual(Func<GameObject> looseVisual)
        {
            this.looseVisual = looseVisual;
            return this;
        }

        /// <summary>Draws the product's icon from its loose model: <paramref name="size"/> pixels square, transparent or not, the model filling <paramref name="fill"/> of it.</summary>
        public ProductPresentationProfileBuilder WithGeneratedIconFromLooseVisual(int size, bool transparent, float fill)
        {
            generateIcon = true;
            iconSize = size;
            iconTransparent = transparent;
            iconPadding = fill;
            return this;
        }

        public ProductPresentationProfile Build() => new()
        {
            LooseVisual = looseVisual,
            GenerateIcon = generateIcon,
            IconSize = iconSize,
            IconTransparent = iconTransparent,
            IconPadding = iconPadding,
        };
    }

    /// <summary>
    /// The loose look of each product. A profile registered before its product exists is applied as
    /// the product is built; one registered later is applied at once. Applying makes the loose model,
    /// keeps it under the cache root <c>S1API_ProductPresentationCache</c> (hidden, kept across
    /// scenes) and, when asked, draws the product's icon from it.
    /// </summary>
    public static class ProductPresentationProfileRegistry
    {
        internal const string CacheRootName = "S1API_ProductPresentationCache";

        private static readonly Dictionary<string, (string Owner, ProductPresentationProfile Profile)> profiles = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, GameObject> looseVisuals = new(StringComparer.OrdinalIgnoreCase);
        private static GameObject cacheRoot;

        /// <summary>Registers the loose look of <paramref name="productId"/> for the mod <paramref name="owner"/>.</summary>
        public static void RegisterForProduct(string owner, string productId, ProductPresentationProfile profile)
        {
            profiles[productId] = (owner, profile ?? throw new ArgumentNullException(nameof(profile)));
            var product = Il2CppScheduleOne.Registry.GetItem(productId)?.TryCast<GameProduct.ProductDefinition>();
            if (product != null)
            {
                ApplyTo(product);
            }
        }

        /// <summary>The hidden root the library keeps presentation models under.</summary>
        internal static Transform CacheRoot
        {
            get
            {
                if (cacheRoot == null)
                {
                    cacheRoot = new GameObject(CacheRootName);
                    cacheRoot.hideFlags = HideFlags.HideAndDontSave;
                    UnityEngine.Object.DontDestroyOnLoad(cacheRoot);
                }

                return cacheRoot.transform;
            }
        }

        /// <summary>Puts a product's registered loose look on it, if it has one.</summary>
        internal static void ApplyTo(GameProduct.ProductDefinition product)
        {
            if (product == null || !profiles.TryGetValue(product.ID, out var entry) || entry.Profile.LooseVisual == null)
            {
                return;
            }

            try
            {
                var visual = entry.Profile.LooseVisual();
                if (visual == null)
                {
                    return;
                }

                visual.transform.SetParent(CacheRoot, true);
                looseVisuals[product.ID] = visual;
                if (entry.Profile.GenerateIcon && !DrawIcon(product))
                {
                    // drawn on a later frame, once the game can draw
                    var drawer = CacheRoot.GetComponent<IconDrawer>() ?? CacheRoot.gameObject.AddComponent<IconDrawer>();
                    drawer.Waiting.Add(product);
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"[S1API] {entry.Owner}: couldn't build the loose look of {product.ID}: {e.Message}");
            }
        }

        /// <summary>Draws the product's icon from its loose model; false while nothing could be drawn.</summary>
        internal static bool DrawIcon(GameProduct.ProductDefinition product)
        {
            var profile = profiles[product.ID].Profile;
            var icon = IconFactory.GenerateIconSprite(looseVisuals[product.ID].transform, profile.IconSize, false, profile.IconTransparent, profile.IconPadding);
            if (icon != null)
            {
                product.Icon = icon;
            }

            return icon != null;
        }
    }

    /// <summary>Draws the icon of each product whose loose look came while the game couldn't draw, on the first frame it can.</summary>
    internal sealed class IconDrawer : MonoBehaviour
    {
        internal List<GameProduct.ProductDefinition> Waiting { get; } = new();

        private void Update() => Waiting.RemoveAll(ProductPresentationProfileRegistry.DrawIcon);
    }

    /// <summary>Which of the game's filled-packaging models a content profile starts from.</summary>
    public enum ProductPackagingVisualTemplate
    {
        /// <summary>The packaging as it shows the product the new one borrows its looks from.</summary>
        SelectedProduct,
    }

    /// <summary>How a product looks inside one packaging.</summary>
    public sealed class ProductPackagingContentProfile
    {
        internal ProductPackagingVisualTemplate Template { get; init; }
        internal Action<GameObject> Fill { get; init; }
    }

    /// <summary>Builds a <see cref="ProductPackagingContentProfile"/>.</summary>
    public sealed class ProductPackagingContentProfileBuilder
    {
        private ProductPackagingVisualTemplate template;
        private Action<GameObject> fill;

        /// <summary>Starts from a copy of the game's filled packaging, which <paramref name="fill"/> then changes.</summary>
        public ProductPackagingContentProfileBuilder WithNativeFilledVisualScaffold(ProductPackagingVisualTemplate template, Action<GameObject> fill)
        {
            this.template = template;
            this.fill = fill;
            return this;
        }

        public ProductPackagingContentProfile Build() => new() { Template = template, Fill = fill };
    }

    /// <summary>
    /// A product's contents per packaging. Registering builds the packaging's filled model under the
    /// presentation cache, named <c>&lt;product&gt;_&lt;packaging&gt;_Filled</c>: the packaging's
    /// "Body" beside the layer <c>Contents/Product</c>, which holds a copy of the packaging's own
    /// model (its shelf model, as it shows the borrowed product) that goes to the profile's fill.
    /// </summary>
    public static class ProductPackagingContentProfileRegistry
    {
        private static readonly Dictionary<(string Product, string Packaging), GameObject> filled = new();

        /// <summary>Registers how <paramref name="productId"/> looks inside <paramref name="packagingId"/> for the mod <paramref name="owner"/>.</summary>
        public static void Register(string owner, string productId, string packagingId, ProductPackagingContentProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            var packaging = Il2CppScheduleOne.Registry.GetItem(packagingId)?.TryCast<Il2CppScheduleOne.Packaging.PackagingDefinition>()
                ?? throw new InvalidOperationException($"There is no packaging \"{packagingId}\".");
            var source = packaging.StoredItem != null ? packaging.StoredItem.gameObject : packaging.Equippable?.gameObject;
            if (source == null)
            {
                throw new InvalidOperationException($"The packaging \"{packagingId}\" has no model to copy.");
            }

            var key = (productId.ToLowerInvariant(), packagingId.ToLowerInvariant());
            if (filled.TryGetValue(key, out var old) && old != null)
            {
                UnityEngine.Object.Destroy(old);
            }

            // The game's filled model: the packaging's glass beside the contents' layer, whose
            // borrowed contents sit two levels down and go to the fill.
            var model = new GameObject($"{productId}_{packagingId}_Filled");
            model.transform.SetParent(ProductPresentationProfileRegistry.CacheRoot, false);
            var glass = packaging.FunctionalPackaging != null ? packaging.FunctionalPackaging.transform.Find("Body") : null;
            if (glass != null)
            {
                UnityEngine.Object.Instantiate(glass.gameObject, model.transform, false).name = glass.name;
            }

            var layer = new GameObject("Contents");
            layer.transform.SetParent(model.transform, false);
            var holder = new GameObject("Product");
            holder.transform.SetParent(layer.transform, false);
            filled[key] = model;
            profile.Fill?.Invoke(UnityEngine.Object.Instantiate(source, holder.transform, false));
        }
    }
}
