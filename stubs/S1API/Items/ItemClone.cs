// Stand-in for S1API's item cloning: copies a registered game item under a new id, changes it, and registers the copy with the game.
using S1API.Leveling;
using UnityEngine;
using GameItems = Il2CppScheduleOne.ItemFramework;

namespace S1API.Items
{
    /// <summary>
    /// A copy of a registered game item (its models, held item and station item come along) that the
    /// item builders change and then add to the game's registry.
    /// </summary>
    internal sealed class ItemClone<T> where T : GameItems.StorableItemDefinition
    {
        internal ItemClone(string templateId, Func<GameItems.StorableItemDefinition, T> convert)
        {
            var template = Il2CppScheduleOne.Registry.GetItem(templateId)?.TryCast<GameItems.StorableItemDefinition>()
                ?? throw new InvalidOperationException($"There is no registered item \"{templateId}\" to clone.");
            Item = convert(UnityEngine.Object.Instantiate(template));
            Item.hideFlags = HideFlags.HideAndDontSave;
        }

        internal T Item { get; }

        /// <summary>The item's category; the game's definitions here don't keep one.</summary>
        internal ItemCategory Category { get; private set; }

        internal void BasicInfo(string id, string name, string description, ItemCategory category)
        {
            Item.ID = id;
            Item.name = id;
            Item.Name = name;
            Item.Description = description;
            Category = category;
        }

        internal void Pricing(float basePurchasePrice, float resellMultiplier)
        {
            Item.BasePurchasePrice = basePurchasePrice;
            Item.ResellMultiplier = resellMultiplier;
        }

        internal void RequiredRank(FullRank? rank)
        {
            Item.RequiresLevelToPurchase = rank.HasValue;
            if (rank.HasValue)
            {
                Item.RequiredRank = rank.Value.ToGame();
            }
        }

        /// <summary>Registers the copy with the game; an id already registered is refused.</summary>
        internal T Register()
        {
            if (string.IsNullOrEmpty(Item.ID))
            {
                throw new InvalidOperationException("An item needs WithBasicInfo before Build.");
            }

            if (Il2CppScheduleOne.Registry.ItemExists(Item.ID))
            {
                throw new InvalidOperationException($"An item \"{Item.ID}\" is already registered.");
            }

            S1API.Internal.Registered.Add(Item);
            return Item;
        }
    }
}
