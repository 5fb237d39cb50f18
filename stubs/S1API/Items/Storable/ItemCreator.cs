// Stand-in for S1API.Items.Storable: new storable items made as copies of the game's own.
using S1API.Leveling;
using GameItems = Il2CppScheduleOne.ItemFramework;

namespace S1API.Items.Storable
{
    /// <summary>Makes storable items.</summary>
    public static class ItemCreator
    {
        /// <summary>Starts a new item as a copy of the registered item <paramref name="itemId"/>.</summary>
        public static StorableItemDefinitionBuilder CloneFrom(string itemId) => new(itemId);
    }

    /// <summary>Changes a copied item; Build registers it with the game.</summary>
    public sealed class StorableItemDefinitionBuilder
    {
        private readonly ItemClone<GameItems.StorableItemDefinition> clone;

        internal StorableItemDefinitionBuilder(string templateId)
        {
            clone = new ItemClone<GameItems.StorableItemDefinition>(templateId, item => item);
        }

        public StorableItemDefinitionBuilder WithBasicInfo(string id, string name, string description, ItemCategory category)
        {
            clone.BasicInfo(id, name, description, category);
            return this;
        }

        /// <summary>The shop price, and the share of it a sale gets back.</summary>
        public StorableItemDefinitionBuilder WithPricing(float basePurchasePrice, float resellMultiplier)
        {
            clone.Pricing(basePurchasePrice, resellMultiplier);
            return this;
        }

        /// <summary>The rank needed to buy it; null for none.</summary>
        public StorableItemDefinitionBuilder WithRequiredRank(FullRank? rank)
        {
            clone.RequiredRank(rank);
            return this;
        }

        public StorableItemDefinitionBuilder WithStackLimit(int limit)
        {
            clone.Item.StackLimit = limit;
            return this;
        }

        /// <summary>What the player holds when the item is equipped.</summary>
        public StorableItemDefinitionBuilder WithEquippable(Il2CppScheduleOne.Equipping.Equippable equippable)
        {
            clone.Item.Equippable = equippable;
            return this;
        }

        /// <summary>Registers the item with the game.</summary>
        public ItemDefinition Build() => ItemDefinition.For(clone.Register());
    }
}
