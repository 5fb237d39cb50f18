// Stand-in for the game's item framework (Il2CppScheduleOne.Core.Items.Framework and Il2CppScheduleOne.ItemFramework): definitions as assets, instances as stacks, the slots that hold them and the player's filters on slots.
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Items;
using UnityEngine;

namespace Il2CppScheduleOne.Core.Items.Framework
{
    /// <summary>What an item is: an asset the Registry keeps by ID.</summary>
    public class BaseItemDefinition : ScriptableObject
    {
        public string ID { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public Sprite Icon { get; set; }
        public int StackLimit { get; set; } = 10;
    }

    /// <summary>A stack of one item: its definition and how many.</summary>
    public class BaseItemInstance : Il2CppSystem.Object
    {
        private protected BaseItemDefinition definition;

        public int Quantity { get; set; } = 1;
        public string ID => definition?.ID;
        public string Name => definition?.Name;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    using Il2CppScheduleOne.Core.Items.Framework;

    public enum EQuality
    {
        Trash = 0,
        Poor = 1,
        Standard = 2,
        Premium = 3,
        Heavenly = 4,
    }

    public enum ELegalStatus
    {
        Legal = 0,
        ControlledSubstance = 1,
        LowSeverityDrug = 2,
        HighSeverityDrug = 3,
    }

    public class ItemDefinition : BaseItemDefinition
    {
        public ELegalStatus legalStatus { get; set; }

        /// <summary>A new stack of this item; storable and quality items make their own kinds.</summary>
        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }

    /// <summary>An item that goes in inventories, shelves and shops.</summary>
    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice { get; set; } = 10f;
        public float ResellMultiplier { get; set; } = 0.5f;
        public bool RequiresLevelToPurchase { get; set; }
        public FullRank RequiredRank { get; set; }
        public StoredItem StoredItem { get; set; }
        public Equippable Equippable { get; set; }
        public StationItem StationItem { get; set; }
        public ItemUI CustomItemUI { get; set; }

        public override ItemInstance GetDefaultInstance(int quantity = 1) => new StorableItemInstance(this, quantity);
    }

    public class QualityItemDefinition : StorableItemDefinition
    {
        public EQuality DefaultQuality { get; set; } = EQuality.Standard;

        public override ItemInstance GetDefaultInstance(int quantity = 1) => new QualityItemInstance(this, quantity, DefaultQuality);
    }

    /// <summary>Something the player places in a property; BuiltItem is the prefab placed.</summary>
    public class BuildableItemDefinition : StorableItemDefinition
    {
        public BuildableItem BuiltItem { get; set; }
    }

    public class ItemInstance : BaseItemInstance
    {
        public ItemInstance()
        {
        }

        public ItemInstance(ItemDefinition definition, int quantity)
        {
            this.definition = definition;
            Quantity = quantity;
        }

        public ItemDefinition Definition => definition as ItemDefinition;
        public int StackLimit => Definition?.StackLimit ?? 0;
        public Sprite Icon => Definition?.Icon;

        /// <summary>A copy of this stack, with another quantity when one is given.</summary>
        public virtual ItemInstance GetCopy(int overrideQuantity = -1) => new ItemInstance(Definition, CopyQuantity(overrideQuantity));

        /// <summary>Whether the other stack is the same kind of item and could merge with this one.</summary>
        public virtual bool CanStackWith(ItemInstance other) => other != null && other.ID == ID;

        public void ChangeQuantity(int change) => Quantity = Math.Max(0, Quantity + change);

        public void SetQuantity(int quantity) => Quantity = Math.Max(0, quantity);

        protected int CopyQuantity(int overrideQuantity) => overrideQuantity >= 0 ? overrideQuantity : Quantity;
    }

    public class StorableItemInstance : ItemInstance
    {
        public StorableItemInstance()
        {
        }

        public StorableItemInstance(ItemDefinition definition, int quantity) : base(definition, quantity)
        {
        }

        public override ItemInstance GetCopy(int overrideQuantity = -1) => new StorableItemInstance(Definition, CopyQuantity(overrideQuantity));
    }

    public class QualityItemInstance : StorableItemInstance
    {
        public QualityItemInstance()
        {
        }

        public QualityItemInstance(ItemDefinition definition, int quantity, EQuality quality) : base(definition, quantity)
        {
            Quality = quality;
        }

        public EQuality Quality { get; set; } = EQuality.Standard;

        public override ItemInstance GetCopy(int overrideQuantity = -1) => new QualityItemInstance(Definition, CopyQuantity(overrideQuantity), Quality);

        public override bool CanStackWith(ItemInstance other)
            => base.CanStackWith(other) && other is QualityItemInstance q && q.Quality == Quality;
    }

    /// <summary>A test a slot puts an item to before taking it.</summary>
    public class ItemFilter : Il2CppSystem.Object
    {
        public virtual bool DoesItemMatchFilter(ItemInstance instance) => true;
    }

    /// <summary>Takes what the drying rack can dry.</summary>
    public class ItemFilter_Dryable : ItemFilter
    {
        /// <summary>The IDs of the crops the base game dries (the world fills it).</summary>
        public static readonly HashSet<string> DryableIds = new(StringComparer.Ordinal);

        /// <summary>A crop the game dries, not yet at the top quality.</summary>
        public static bool IsItemDryable(ItemInstance instance)
            => instance is QualityItemInstance q && q.Quality < EQuality.Heavenly && DryableIds.Contains(instance.ID);

        public override bool DoesItemMatchFilter(ItemInstance instance) => IsItemDryable(instance);
    }

    /// <summary>Takes what a chemistry station cooks with: anything but a product.</summary>
    public class ItemFilter_StationIngredient : ItemFilter
    {
        public override bool DoesItemMatchFilter(ItemInstance instance) => instance is not Il2CppScheduleOne.Product.ProductItemInstance;
    }

    /// <summary>One place for one stack: in an inventory, a station or a shelf.</summary>
    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemSlot()
        {
        }

        public ItemSlot(Il2CppSystem.Object owner)
        {
            SlotOwner = owner;
        }

        public ItemInstance ItemInstance { get; private set; }
        public int Quantity => ItemInstance?.Quantity ?? 0;

        /// <summary>What the slot belongs to (the game's IItemSlotOwner): a station, a rack, an inventory.</summary>
        public Il2CppSystem.Object SlotOwner { get; set; }

        public Il2CppSystem.Collections.Generic.List<ItemFilter> HardFilters { get; } = new();
        public SlotFilter PlayerFilter { get; set; } = new();

        /// <summary>Raised when the slot's stack is put in, changed or taken out.</summary>
        public Action onItemDataChanged;

        /// <summary>Puts the stack in the slot, replacing what was there.</summary>
        public void SetStoredItem(ItemInstance instance, bool _internal = false)
        {
            ItemInstance = instance;
            onItemDataChanged?.Invoke();
        }

        public void ClearStoredInstance(bool _internal = false) => SetStoredItem(null);

        /// <summary>Adds or takes items; an emptied slot lets its stack go.</summary>
        public void ChangeQuantity(int change, bool _internal = false)
        {
            if (ItemInstance == null)
            {
                return;
            }

            ItemInstance.ChangeQuantity(change);
            if (ItemInstance.Quantity <= 0)
            {
                ItemInstance = null;
            }

            onItemDataChanged?.Invoke();
        }

        /// <summary>Adds the stack here: into an empty slot, or onto a stack of the same item.</summary>
        public void AddItem(ItemInstance item, bool _internal = false)
        {
            if (ItemInstance == null)
            {
                SetStoredItem(item.GetCopy());
            }
            else if (ItemInstance.CanStackWith(item))
            {
                ChangeQuantity(item.Quantity);
            }
        }

        /// <summary>How many of the item this slot can still take.</summary>
        public int GetCapacityForItem(ItemInstance item)
        {
            if (item == null || !DoesItemMatchHardFilters(item))
            {
                return 0;
            }

            if (ItemInstance == null)
            {
                return item.StackLimit;
            }

            return ItemInstance.CanStackWith(item) ? Math.Max(0, ItemInstance.StackLimit - ItemInstance.Quantity) : 0;
        }

        /// <summary>Whether every hard filter of the slot takes the item.</summary>
        public bool DoesItemMatchHardFilters(ItemInstance item)
        {
            foreach (var filter in HardFilters)
            {
                if (!filter.DoesItemMatchFilter(item))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>The player's own filter on a slot: which items it takes.</summary>
    public class SlotFilter : Il2CppSystem.Object
    {
        public enum EType
        {
            None = 0,
            Whitelist = 1,
            Blacklist = 2,
        }

        public EType Type { get; set; }
        public Il2CppSystem.Collections.Generic.List<string> ItemIDs { get; set; } = new();

        public bool DoesItemMatchFilter(ItemInstance instance) => Type switch
        {
            EType.Whitelist => instance != null && ItemIDs.Contains(instance.ID),
            EType.Blacklist => instance == null || !ItemIDs.Contains(instance.ID),
            _ => true,
        };
    }
}
