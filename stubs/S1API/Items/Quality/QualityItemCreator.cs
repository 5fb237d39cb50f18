// Stand-in for S1API.Items.Quality: the quality tiers and new quality items (items whose stacks carry a quality) made as copies of the game's own.
using S1API.Leveling;
using GameItems = Il2CppScheduleOne.ItemFramework;

namespace S1API.Items.Quality
{
    /// <summary>The game's quality tiers, worst first.</summary>
    public enum Quality
    {
        Trash,
        Poor,
        Standard,
        Premium,
        Heavenly,
    }

    /// <summary>Makes quality items.</summary>
    public static class QualityItemCreator
    {
        /// <summary>Starts a new quality item as a copy of the registered item <paramref name="itemId"/>.</summary>
        public static QualityItemDefinitionBuilder CloneFrom(string itemId) => new(itemId);
    }

    /// <summary>Changes a copied quality item; Build registers it with the game.</summary>
    public sealed class QualityItemDefinitionBuilder
    {
        private readonly ItemClone<GameItems.QualityItemDefinition> clone;

        internal QualityItemDefinitionBuilder(string templateId)
        {
            clone = new ItemClone<GameItems.QualityItemDefinition>(templateId, AsQuality);
        }

        public QualityItemDefinitionBuilder WithBasicInfo(string id, string name, string description, ItemCategory category)
        {
            clone.BasicInfo(id, name, description, category);
            return this;
        }

        /// <summary>The shop price, and the share of it a sale gets back.</summary>
        public QualityItemDefinitionBuilder WithPricing(float basePurchasePrice, float resellMultiplier)
        {
            clone.Pricing(basePurchasePrice, resellMultiplier);
            return this;
        }

        /// <summary>The rank needed to buy it; null for none.</summary>
        public QualityItemDefinitionBuilder WithRequiredRank(FullRank? rank)
        {
            clone.RequiredRank(rank);
            return this;
        }

        /// <summary>Registers the item with the game.</summary>
        public ItemDefinition Build() => ItemDefinition.For(clone.Register());

        /// <summary>The copy as a quality item: a quality template stays as it is; any other one has its looks moved onto a new quality item.</summary>
        private static GameItems.QualityItemDefinition AsQuality(GameItems.StorableItemDefinition copy)
        {
            var quality = copy.TryCast<GameItems.QualityItemDefinition>();
            if (quality != null)
            {
                return quality;
            }

            quality = UnityEngine.ScriptableObject.CreateInstance<GameItems.QualityItemDefinition>();
            quality.StoredItem = copy.StoredItem;
            quality.Equippable = copy.Equippable;
            quality.StationItem = copy.StationItem;
            quality.CustomItemUI = copy.CustomItemUI;
            quality.Icon = copy.Icon;
            quality.StackLimit = copy.StackLimit;
            UnityEngine.Object.Destroy(copy);
            return quality;
        }
    }
}
