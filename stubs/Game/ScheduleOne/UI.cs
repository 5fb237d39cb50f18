// Stand-in for the game's screens (Il2CppScheduleOne.UI and below, .Messaging, .Delivery): HUD text, notifications, slot filter screens, shops, the phone's apps and the handover screen, holding their data and drawing nothing.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Shop;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.Messaging
{
    /// <summary>A phone conversation with a character, and its entry in the contacts list.</summary>
    public class MSGConversation : Il2CppSystem.Object
    {
        public string contactName;

        public MSGConversation(NPC sender, string contactName)
        {
            this.sender = sender;
            this.contactName = contactName;
            // Findable by pointer, as the mod writes contactName through the native field.
            Il2CppInterop.Runtime.IL2CPP.RegisterObject(this);
            // Its entry in the contacts list: the name over a preview of the last message.
            var go = new GameObject(contactName + " Entry");
            entry = Il2CppScheduleOne.UI.UiParts.UiRect(go);
            var name = new GameObject("Name");
            name.transform.SetParent(entry, false);
            name.AddComponent<Text>().text = contactName;
            var preview = new GameObject("Preview");
            preview.transform.SetParent(entry, false);
            entryPreviewText = preview.AddComponent<Text>();
        }

        public NPC sender { get; }
        public RectTransform entry { get; set; }
        public Text entryPreviewText { get; set; }
        public List<string> messageHistory { get; } = new();

        public void SendMessage(string text)
        {
            messageHistory.Add(text);
            if (entryPreviewText != null)
            {
                entryPreviewText.text = text;
            }
        }
    }
}

namespace Il2CppScheduleOne.Delivery
{
    /// <summary>An order from a shop on its way.</summary>
    public class DeliveryInstance : Il2CppSystem.Object
    {
        public string StoreName { get; set; } = "";
    }

    /// <summary>A past order, as the phone lists it.</summary>
    public class DeliveryReceipt : Il2CppSystem.Object
    {
        public string StoreName { get; set; } = "";
    }
}

namespace Il2CppScheduleOne.UI
{
    internal static class UiParts
    {
        /// <summary>Makes the object a UI object with a RectTransform. The engine stand-in turns an
        /// object's Transform into a RectTransform when a UI component is added, so each part gets an
        /// Image (a blank backdrop, as most UI parts have).</summary>
        public static RectTransform UiRect(this GameObject go)
        {
            if (go.transform is not RectTransform)
            {
                go.AddComponent<Image>();
            }

            return (RectTransform)go.transform;
        }
    }

    /// <summary>The heads-up display: the text at the top of the screen.</summary>
    public class HUD : Singleton<HUD>
    {
        public TextMeshProUGUI topScreenText { get; set; }
        public Image topScreenText_Background { get; set; }

        public void ShowTopScreenText(string t)
        {
            topScreenText.text = t;
            topScreenText_Background.gameObject.SetActive(true);
        }

        public void HideTopScreenText() => topScreenText_Background.gameObject.SetActive(false);

        internal static HUD Build()
        {
            var go = new GameObject("HUD");
            go.AddComponent<Canvas>();
            var hud = go.AddComponent<HUD>();
            var background = new GameObject("TopScreenText");
            background.transform.SetParent(go.transform, false);
            hud.topScreenText_Background = background.AddComponent<Image>();
            var text = new GameObject("Text");
            text.transform.SetParent(background.transform, false);
            hud.topScreenText = text.AddComponent<TextMeshProUGUI>();
            background.SetActive(false);
            return hud;
        }
    }

    public class NotificationsManager : Singleton<NotificationsManager>
    {
        /// <summary>The notifications shown, oldest first.</summary>
        public List<(string Title, string Subtitle)> Shown { get; } = new();

        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true)
            => Shown.Add((title, subtitle));
    }

    /// <summary>The box where a character's line shows while talking to the player.</summary>
    public class DialogueCanvas : Singleton<DialogueCanvas>
    {
        public string CurrentText { get; private set; }

        public void DisplayDialogueNode(DialogueHandler diag, string dialogueText)
            => CurrentText = dialogueText;

        /// <summary>The choices shown under the line, and who hears which one the player clicks.</summary>
        public List<string> Choices { get; } = new();
        public Action<int> ChoiceClicked { get; set; }

        /// <summary>Not the game's: the player clicks the choice at <paramref name="index"/>; the choices go.</summary>
        public void Click(int index)
        {
            var heard = ChoiceClicked;
            Choices.Clear();
            ChoiceClicked = null;
            heard?.Invoke(index);
        }
    }

    /// <summary>A slot shown on screen: its stack's icon, made anew for each item that comes in, and its filter button.</summary>
    public class ItemSlotUI : MonoBehaviour
    {
        private Items.ItemUI itemUI;
        private Items.ItemSlotFilterButton filterButton;

        public ItemSlot assignedSlot { get; private set; }

        public void AssignSlot(ItemSlot s)
        {
            if (assignedSlot != null)
            {
                assignedSlot.onItemDataChanged -= UpdateUI;
            }

            assignedSlot = s;
            if (s != null)
            {
                s.onItemDataChanged += UpdateUI;
            }

            filterButton ??= new GameObject("FilterButton").AddComponent<Items.ItemSlotFilterButton>();
            filterButton.transform.SetParent(transform, false);
            filterButton.AssignSlot(s);
            UpdateUI();
        }

        private void UpdateUI()
        {
            var item = assignedSlot?.ItemInstance;
            if (itemUI != null && itemUI.itemInstance?.ID == item?.ID)
            {
                return;
            }

            itemUI?.Destroy();
            itemUI = null;
            if (item == null)
            {
                return;
            }

            var ui = new GameObject(item.ID + "_ItemUI");
            ui.transform.SetParent(transform, false);
            var icon = new GameObject("Icon");
            icon.transform.SetParent(ui.transform, false);
            itemUI = ui.AddComponent<Items.ItemUI>();
            itemUI.IconImg = icon.AddComponent<Image>();
            itemUI.Setup(item);
        }
    }
}

namespace Il2CppScheduleOne.UI.Items
{
    /// <summary>An item's icon on screen.</summary>
    public class ItemUI : MonoBehaviour
    {
        public ItemInstance itemInstance { get; private set; }
        public Image IconImg { get; set; }
        public bool Destroyed { get; private set; }

        public virtual void Setup(ItemInstance item)
        {
            itemInstance = item;
            if (IconImg != null)
            {
                IconImg.sprite = item?.Icon;
            }
        }

        public void Destroy()
        {
            Destroyed = true;
            Object.Destroy(gameObject);
        }
    }

    public class QualityItemUI : ItemUI
    {
    }

    /// <summary>A slot's filter button; its look follows the slot's filter.</summary>
    public class ItemSlotFilterButton : MonoBehaviour
    {
        public ItemSlot AssignedSlot { get; private set; }
        public bool ShowsFilter { get; private set; }

        public void AssignSlot(ItemSlot slot)
        {
            AssignedSlot = slot;
            RefreshAppearance();
        }

        public void RefreshAppearance() => ShowsFilter = AssignedSlot?.PlayerFilter != null && AssignedSlot.PlayerFilter.Type != SlotFilter.EType.None;
    }

    /// <summary>The screen for editing a slot's filter, with its item search.</summary>
    public class FilterConfigPanel : MonoBehaviour
    {
        public ItemSlot OpenSlot { get; private set; }
        private Il2CppSystem.Collections.Generic.List<SearchCategory> _searchCategories;
        private IntPtr _searchCategoriesOwner;

        public Il2CppSystem.Collections.Generic.List<SearchCategory> searchCategories => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _searchCategories, ref _searchCategoriesOwner);

        public class SearchCategory : Il2CppSystem.Object
        {
            public string Name { get; set; } = "";
            public Il2CppSystem.Collections.Generic.List<SearchEntry> Items { get; } = new();
        }

        public class SearchEntry : Il2CppSystem.Object
        {
            public ItemDefinition ItemDefinition { get; set; }
            public RectTransform Entry { get; set; }
        }

        public void Open(ItemSlotUI ui)
        {
            OpenSlot = ui?.assignedSlot;
            gameObject.SetActive(true);
            RefreshDisplay();
        }

        public void Close()
        {
            OpenSlot = null;
            gameObject.SetActive(false);
        }

        public void RefreshDisplay() => UpdateSearch(string.Empty);

        /// <summary>The sprite of the entry template that each search entry is drawn from.</summary>
        private Sprite templateIcon;

        /// <summary>Lists the registered items whose names hold the text, each drawn with the entry
        /// template's sprite rather than its item's icon.</summary>
        public void UpdateSearch(string search)
        {
            foreach (var category in searchCategories)
            {
                foreach (var entry in category.Items)
                {
                    Object.Destroy(entry.Entry?.gameObject);
                }
            }

            searchCategories.Clear();
            var registry = Registry.Instance;
            if (registry == null)
            {
                return;
            }

            var all = new SearchCategory { Name = "Items" };
            foreach (var item in registry.AllItems.Where(i => string.IsNullOrEmpty(search) || i.Name.Contains(search, StringComparison.OrdinalIgnoreCase)))
            {
                var row = new GameObject(item.Name);
                var rect = row.UiRect();
                row.transform.SetParent(transform, false);
                var icon = new GameObject("Icon");
                icon.transform.SetParent(row.transform, false);
                icon.AddComponent<Image>().sprite = templateIcon ??= Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
                all.Items.Add(new SearchEntry { ItemDefinition = item, Entry = rect });
            }

            searchCategories.Add(all);
        }
    }

    /// <summary>The tooltip body of a product: its effects, under its drug type's name.</summary>
    public class ProductItemInfoContent : MonoBehaviour
    {
        public string DrugTypeName { get; private set; }
        public List<string> EffectLines { get; } = new();

        public void Initialize(ItemInstance instance) => Initialize(instance?.Definition);

        /// <summary>Names the drug type (from the property utility's table, "Property" when it has none) and lists the effects.</summary>
        public void Initialize(ItemDefinition definition)
        {
            EffectLines.Clear();
            DrugTypeName = null;
            if (definition is not ProductDefinition product)
            {
                return;
            }

            var data = Singleton<PropertyUtility>.Instance?.DrugTypeDatas?.FirstOrDefault(d => d != null && d.DrugType == product.DrugType);
            DrugTypeName = data?.Name;
            foreach (var effect in product.Properties)
            {
                EffectLines.Add(data == null ? "Property" : effect.Name);
            }
        }
    }
}

namespace Il2CppScheduleOne.UI.Shop
{
    /// <summary>One item a shop sells.</summary>
    public class ShopListing : Il2CppSystem.Object
    {
        public string name;
        public StorableItemDefinition Item;
        public bool OverridePrice;
        public float OverriddenPrice;
        public bool LimitedStock;
        public float RestockRate = 1f;
        public bool CanBeDelivered = true;
        public bool UseIconTint;

        public ShopInterface Shop { get; private set; }
        public float Price => OverridePrice ? OverriddenPrice : Item?.BasePurchasePrice ?? 0f;

        public void Initialize(ShopInterface shop) => Shop = shop;
    }

    /// <summary>A listing's row in the shop's window.</summary>
    public class ListingUI : MonoBehaviour
    {
        public ShopListing Listing { get; private set; }

        /// <summary>How many the player has chosen to order.</summary>
        public int SelectedQuantity { get; set; }

        public void Initialize(ShopListing listing) => Listing = listing;
    }

    /// <summary>A shop's window: its listings, and a row for each once it has started.</summary>
    public class ShopInterface : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<ShopInterface> AllShops { get; } = new();

        public string ShopName { get; set; } = "";
        public TextMeshProUGUI StoreNameLabel { get; set; }
        private Il2CppSystem.Collections.Generic.List<ShopListing> _listings;
        private IntPtr _listingsOwner;

        public Il2CppSystem.Collections.Generic.List<ShopListing> Listings
        {
            get => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _listings, ref _listingsOwner);
            set => Il2CppSystem.Collections.Generic.OwnedList.Set(this, ref _listings, ref _listingsOwner, value);
        }
        private Il2CppSystem.Collections.Generic.List<ListingUI> _listingUI;
        private IntPtr _listingUIOwner;

        public Il2CppSystem.Collections.Generic.List<ListingUI> listingUI => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _listingUI, ref _listingUIOwner);
        public ListingUI ListingUIPrefab { get; set; }
        public RectTransform ListingContainer { get; set; }

        private void Awake()
        {
            if (!AllShops.Contains(this))
            {
                AllShops.Add(this);
            }
        }

        /// <summary>Gets each listing ready and makes its row (one a listing).</summary>
        public void Start()
        {
            foreach (var listing in Listings)
            {
                listing.Initialize(this);
                if (!listingUI.Any(row => row != null && ReferenceEquals(row.Listing, listing)))
                {
                    CreateListingUI(listing);
                }
            }
        }

        public void CreateListingUI(ShopListing listing)
        {
            var row = ListingUIPrefab != null
                ? Object.Instantiate(ListingUIPrefab.gameObject, ListingContainer, false)
                : new GameObject(listing.name);
            if (ListingUIPrefab == null)
            {
                row.transform.SetParent(ListingContainer, false);
            }

            row.SetActive(true);
            var ui = row.GetComponent<ListingUI>() ?? row.AddComponent<ListingUI>();
            ui.Initialize(listing);
            listingUI.Add(ui);
        }

        /// <summary>
        /// The player buys the listing: refused when the item needs a higher rank than the player's,
        /// when their cash is short of the price, or when no hotbar slot takes the item; else the
        /// price comes out of their cash and the item goes into their inventory.
        /// </summary>
        public bool Buy(ShopListing listing, int quantity = 1)
        {
            var item = listing?.Item;
            var money = NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance;
            var inventory = PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
            if (item == null || !Listings.Contains(listing) || money == null || inventory == null)
            {
                return false;
            }

            var levels = NetworkSingleton<Il2CppScheduleOne.Levelling.LevelManager>.Instance;
            if (item.RequiresLevelToPurchase && (levels == null || levels.GetFullRank().CompareTo(item.RequiredRank) < 0))
            {
                return false;
            }

            float total = listing.Price * quantity;
            var bought = item.GetDefaultInstance(quantity);
            if (money.cashBalance < total || !inventory.hotbarSlots.Any(s => s.ItemInstance == null || s.ItemInstance.CanStackWith(bought)))
            {
                return false;
            }

            money.ChangeCashBalance(-total);
            inventory.AddItemToInventory(bought);
            return true;
        }

        /// <summary>Not the game's (its shops come from the scene): builds a shop's window (rows go under its listing container) and lists it among the shops.</summary>
        public static ShopInterface Build(string shopName)
        {
            var go = new GameObject(shopName);
            go.AddComponent<Canvas>();
            var shop = go.AddComponent<ShopInterface>();
            shop.ShopName = shopName;
            var label = new GameObject("StoreName");
            label.transform.SetParent(go.transform, false);
            shop.StoreNameLabel = label.AddComponent<TextMeshProUGUI>();
            shop.StoreNameLabel.text = shopName;
            var container = new GameObject("Listings");
            shop.ListingContainer = container.UiRect();
            container.transform.SetParent(go.transform, false);
            var prefab = new GameObject("ListingUI");
            prefab.UiRect();
            prefab.AddComponent<ListingUI>();
            prefab.transform.SetParent(go.transform, false);
            prefab.SetActive(false);
            shop.ListingUIPrefab = prefab.GetComponent<ListingUI>();
            AllShops.Add(shop);
            return shop;
        }
    }
}

namespace Il2CppScheduleOne.UI.Handover
{
    /// <summary>The screen where the player hands items to a customer.</summary>
    public class HandoverScreen : Singleton<HandoverScreen>
    {
        private Il2CppSystem.Collections.Generic.List<ItemInstance> _customerItems;
        private IntPtr _customerItemsOwner;

        public Il2CppSystem.Collections.Generic.List<ItemInstance> CustomerItems => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _customerItems, ref _customerItemsOwner);

        /// <summary>Gives the items the customer was offered back to the player.</summary>
        public void ReturnCustomerItems()
        {
            var inventory = PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
            foreach (var item in CustomerItems)
            {
                inventory?.AddItemToInventory(item);
            }

            CustomerItems.Clear();
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    /// <summary>The phone's order screen for a supplier: rows of items under a title and subtitle.</summary>
    public class PhoneShopInterface : MonoBehaviour
    {
        public bool IsOpen { get; private set; }
        public Text TitleLabel { get; set; }
        public Text SubtitleLabel { get; set; }
        public RectTransform ItemContainer { get; set; }
        private Il2CppSystem.Collections.Generic.List<ShopListing> _listings;
        private IntPtr _listingsOwner;

        public Il2CppSystem.Collections.Generic.List<ShopListing> Listings => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _listings, ref _listingsOwner);

        /// <summary>Opens the screen with the supplier's items, one row each.</summary>
        public void Open(string title, string subtitle, Il2CppSystem.Collections.Generic.List<ShopListing> listings)
        {
            IsOpen = true;
            gameObject.SetActive(true);
            if (TitleLabel != null)
            {
                TitleLabel.text = title;
            }

            if (SubtitleLabel != null)
            {
                SubtitleLabel.text = subtitle;
            }

            Listings.Clear();
            Listings.AddRange(listings);
            for (int i = ItemContainer.childCount - 1; i >= 0; i--)
            {
                Object.Destroy(ItemContainer.GetChild(i).gameObject);
            }

            foreach (var listing in listings)
            {
                var row = new GameObject(listing.name);
                row.UiRect().sizeDelta = new Vector2(400f, 70f);
                row.transform.SetParent(ItemContainer, false);
            }
        }

        public void Close()
        {
            IsOpen = false;
            gameObject.SetActive(false);
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone.Messages
{
    /// <summary>The phone's messages: the open conversation and its header.</summary>
    public class MessagesApp : PlayerSingleton<MessagesApp>
    {
        public MSGConversation currentConversation { get; private set; }
        public Text dialoguePageNameText { get; set; }

        public void SetCurrentConversation(MSGConversation conversation)
        {
            currentConversation = conversation;
            if (dialoguePageNameText != null && conversation != null)
            {
                dialoguePageNameText.text = conversation.contactName;
            }
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone.ProductManagerApp
{
    /// <summary>The phone app's section for one drug type.</summary>
    public class ProductTypeContainer : MonoBehaviour
    {
        public EDrugType _drugType { get; set; }
        public EDrugType DrugType => _drugType;
        public RectTransform Enteries { get; set; }
        public RectTransform _noneDisplay { get; set; }

        /// <summary>Shows "none" when the section has no products.</summary>
        public void RefreshNoneDisplay()
        {
            if (_noneDisplay == null || Enteries == null)
            {
                return;
            }

            bool any = false;
            for (int i = 0; i < Enteries.childCount; i++)
            {
                var child = Enteries.GetChild(i).gameObject;
                any |= child != _noneDisplay.gameObject && child.activeSelf;
            }

            _noneDisplay.gameObject.SetActive(!any);
        }
    }

    /// <summary>The phone app listing the player's products by drug type.</summary>
    public class ProductManagerApp : PlayerSingleton<ProductManagerApp>
    {
        private Il2CppSystem.Collections.Generic.List<ProductTypeContainer> _productTypeContainers;
        private IntPtr _productTypeContainersOwner;

        public Il2CppSystem.Collections.Generic.List<ProductTypeContainer> ProductTypeContainers => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _productTypeContainers, ref _productTypeContainersOwner);

        /// <summary>Adds the product's row to its drug type's section.</summary>
        public void CreateEntry(ProductDefinition definition)
        {
            var container = ProductTypeContainers.FirstOrDefault(c => c != null && c.DrugType == definition.DrugType);
            if (container?.Enteries == null)
            {
                return;
            }

            var row = new GameObject(definition.Name);
            row.UiRect();
            row.transform.SetParent(container.Enteries, false);
            container.RefreshNoneDisplay();
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone.Delivery
{
    using Il2CppScheduleOne.Delivery;

    /// <summary>One shop in the deliveries app.</summary>
    public class DeliveryShop : MonoBehaviour
    {
        public ShopInterface MatchingShop { get; private set; }
        public string MatchingShopInterfaceName { get; set; } = "";
        public Il2CppSystem.Action<DeliveryShop> OnSelect { get; set; }
        private Il2CppSystem.Collections.Generic.List<RectTransform> _panels;
        private IntPtr _panelsOwner;

        public Il2CppSystem.Collections.Generic.List<RectTransform> Panels => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _panels, ref _panelsOwner);
        private Il2CppSystem.Collections.Generic.List<ListingUI> _listingEntries;
        private IntPtr _listingEntriesOwner;

        public Il2CppSystem.Collections.Generic.List<ListingUI> listingEntries => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _listingEntries, ref _listingEntriesOwner);

        /// <summary>Finds its shop by name and makes an entry for each listing that can be delivered.</summary>
        public void Initialize()
        {
            MatchingShop = ShopInterface.AllShops.FirstOrDefault(s => s != null && s.ShopName == MatchingShopInterfaceName);
            listingEntries.Clear();
            if (MatchingShop == null)
            {
                return;
            }

            foreach (var listing in MatchingShop.Listings.Where(l => l.CanBeDelivered))
            {
                var row = new GameObject(listing.name);
                row.transform.SetParent(transform, false);
                var ui = row.AddComponent<ListingUI>();
                ui.Initialize(listing);
                listingEntries.Add(ui);
            }
        }

        public void Select() => OnSelect?.Invoke(this);

        /// <summary>The order's price: each entry's chosen quantity at its listing's price.</summary>
        public float GetOrderTotal() => listingEntries.Sum(e => e.SelectedQuantity * e.Listing.Price);

        /// <summary>
        /// Sends the chosen quantities to the supplier whose shop this is, when the total is within
        /// the supplier's order limits, and clears them; false when no order was placed.
        /// </summary>
        public bool OrderPressed()
        {
            var supplier = MatchingShop != null ? MatchingShop.GetComponentInParent<Il2CppScheduleOne.Economy.Supplier>() : null;
            var total = GetOrderTotal();
            if (supplier == null || total <= 0f || total < supplier.MinOrderLimit || total > supplier.MaxOrderLimit)
            {
                return false;
            }

            var chosen = listingEntries.Where(e => e.SelectedQuantity > 0).ToList();
            supplier.PlaceOrder(chosen.Select(e => e.Listing.Item.GetDefaultInstance(e.SelectedQuantity)).ToList(), total);
            chosen.ForEach(e => e.SelectedQuantity = 0);
            return true;
        }
    }

    /// <summary>The app's screen that holds each shop's panels.</summary>
    public class DeliveryScreen : MonoBehaviour
    {
        private Il2CppSystem.Collections.Generic.List<RectTransform> _panels;
        private IntPtr _panelsOwner;

        public Il2CppSystem.Collections.Generic.List<RectTransform> Panels => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _panels, ref _panelsOwner);

        public void AddPanel(RectTransform panel) => Panels.Add(panel);
    }

    /// <summary>The card of a delivery on its way.</summary>
    public class DeliveryStatusDisplay : MonoBehaviour
    {
        public Text ShopLabel { get; set; }
        public DeliveryInstance DeliveryInstance { get; private set; }

        public void AssignDelivery(DeliveryInstance instance)
        {
            DeliveryInstance = instance;
            if (ShopLabel != null)
            {
                ShopLabel.text = instance?.StoreName ?? "";
            }
        }
    }

    /// <summary>The card of a past delivery.</summary>
    public class DeliveryReceiptDisplay : MonoBehaviour
    {
        public Text _shopLabel { get; set; }

        public void Set(DeliveryReceipt receipt)
        {
            if (_shopLabel != null)
            {
                _shopLabel.text = receipt?.StoreName ?? "";
            }
        }
    }

    /// <summary>The phone's deliveries app: an entry per shop, the open shop, and past deliveries.</summary>
    public class DeliveryApp : PlayerSingleton<DeliveryApp>
    {
        private Il2CppSystem.Collections.Generic.List<DeliveryShopElement> _shopElementsField;
        private IntPtr _shopElementsFieldOwner;

        public Il2CppSystem.Collections.Generic.List<DeliveryShopElement> _shopElements => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _shopElementsField, ref _shopElementsFieldOwner);
        public DeliveryScreen _deliveryScreen { get; set; }
        public DeliveryShop OpenedShop { get; private set; }
        private Il2CppSystem.Collections.Generic.List<DeliveryReceipt> _pastDeliveries;
        private IntPtr _pastDeliveriesOwner;

        public Il2CppSystem.Collections.Generic.List<DeliveryReceipt> PastDeliveries => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _pastDeliveries, ref _pastDeliveriesOwner);
        private Il2CppSystem.Collections.Generic.List<DeliveryReceiptDisplay> _pastDeliveryDisplays;
        private IntPtr _pastDeliveryDisplaysOwner;

        public Il2CppSystem.Collections.Generic.List<DeliveryReceiptDisplay> PastDeliveryDisplays => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _pastDeliveryDisplays, ref _pastDeliveryDisplaysOwner);

        /// <summary>A shop's entry: the shop and the button that opens it.</summary>
        public class DeliveryShopElement : Il2CppSystem.Object
        {
            public DeliveryShop Shop { get; set; }
            public Button Button { get; set; }
        }

        public void OpenShop(DeliveryShop shop) => OpenedShop = shop;

        public void CloseShop(DeliveryShop shop)
        {
            if (ReferenceEquals(OpenedShop, shop))
            {
                OpenedShop = null;
            }
        }

        /// <summary>Shows a card for each past delivery.</summary>
        public void UpdatePastDeliveries()
        {
            foreach (var display in PastDeliveryDisplays)
            {
                Object.Destroy(display.gameObject);
            }

            PastDeliveryDisplays.Clear();
            foreach (var receipt in PastDeliveries)
            {
                var (card, label) = Card("Receipt");
                var display = card.AddComponent<DeliveryReceiptDisplay>();
                display._shopLabel = label;
                display.Set(receipt);
                PastDeliveryDisplays.Add(display);
            }
        }

        /// <summary>Shows the status card of an order on its way.</summary>
        public void ShowDelivery(DeliveryInstance delivery)
        {
            var (card, label) = Card("Delivery");
            var display = card.AddComponent<DeliveryStatusDisplay>();
            display.ShopLabel = label;
            display.AssignDelivery(delivery);
        }

        /// <summary>An order has arrived: its status card goes and its receipt joins the past deliveries.</summary>
        public void DeliveryArrived(DeliveryInstance delivery)
        {
            foreach (var display in GetComponentsInChildren<DeliveryStatusDisplay>(true).Where(d => d.DeliveryInstance == delivery))
            {
                Object.Destroy(display.gameObject);
            }

            PastDeliveries.Add(new DeliveryReceipt { StoreName = delivery.StoreName });
            UpdatePastDeliveries();
        }

        /// <summary>A card in the app with its shop label.</summary>
        private (GameObject Card, Text Label) Card(string name)
        {
            var card = new GameObject(name);
            card.transform.SetParent(transform, false);
            var label = new GameObject("Shop");
            label.transform.SetParent(card.transform, false);
            return (card, label.AddComponent<Text>());
        }
    }
}
