// Stand-in for the game's trade (Il2CppScheduleOne.Economy, .Quests, .GameTime, .Money, and the product list): customers' tastes, orders, offers and counteroffers, suppliers, contracts, the clock and the player's cash.
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using EDayList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.GameTime.EDay>;

namespace Il2CppScheduleOne.GameTime
{
    public enum EDay
    {
        Monday = 0,
        Tuesday = 1,
        Wednesday = 2,
        Thursday = 3,
        Friday = 4,
        Saturday = 5,
        Sunday = 6,
    }

    /// <summary>
    /// The game clock: one game minute passes each real second while frames run (its Update). The
    /// day starts at 07:00; CurrentTime is the 24-hour time as hhmm.
    /// </summary>
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        public const int DayStartMinutes = 7 * 60;

        private float secondsIntoMinute;

        /// <summary>Minutes since midnight.</summary>
        public int MinutesOfDay { get; set; } = DayStartMinutes;
        public int ElapsedDays { get; set; }
        public float MinutesPerSecond { get; set; } = 1f;

        public int CurrentTime => MinutesOfDay / 60 * 100 + MinutesOfDay % 60;
        public EDay CurrentDay => (EDay)(ElapsedDays % 7);

        /// <summary>Called each game minute, then at each new day.</summary>
        public event Action onMinutePass;
        public event Action onDayPass;

        private void Update()
        {
            secondsIntoMinute += Time.deltaTime * MinutesPerSecond;
            while (secondsIntoMinute >= 1f)
            {
                secondsIntoMinute -= 1f;
                MinutesOfDay++;
                if (MinutesOfDay >= 24 * 60)
                {
                    MinutesOfDay = 0;
                    ElapsedDays++;
                    onDayPass?.Invoke();
                }

                onMinutePass?.Invoke();
            }
        }
    }
}

namespace Il2CppScheduleOne.Money
{
    /// <summary>The player's cash.</summary>
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float cashBalance { get; set; }

        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false)
            => cashBalance = Mathf.Max(0f, cashBalance + change);
    }
}

namespace Il2CppScheduleOne.Quests
{
    /// <summary>What a customer orders: the products, the payment and the deadline.</summary>
    public class ContractInfo : Il2CppSystem.Object
    {
        public float Payment { get; set; }
        public ProductList Products { get; set; } = new();
    }

    /// <summary>An accepted order the player is to deliver.</summary>
    public class Contract : MonoBehaviour
    {
        public ContractInfo Info { get; set; }
        public Customer Customer { get; set; }
    }
}

namespace Il2CppScheduleOne.Product
{
    /// <summary>The products the player has made (discovered) and offers to customers (listed).</summary>
    public class ProductManager : NetworkSingleton<ProductManager>
    {
        public static Il2CppSystem.Collections.Generic.List<ProductDefinition> DiscoveredProducts { get; } = new();
        public static Il2CppSystem.Collections.Generic.List<ProductDefinition> ListedProducts { get; } = new();

        /// <summary>Adds the registered product to the discovered ones, and lists it for sale.</summary>
        public void DiscoverProduct(string productID)
        {
            var product = Registry.GetItem(productID) as ProductDefinition;
            if (product == null || DiscoveredProducts.Contains(product))
            {
                return;
            }

            DiscoveredProducts.Add(product);
            SetProductListed(productID, true);
            PlayerSingleton<Il2CppScheduleOne.UI.Phone.ProductManagerApp.ProductManagerApp>.Instance?.CreateEntry(product);
        }

        public void SetProductListed(string productID, bool listed)
        {
            var product = Registry.GetItem(productID) as ProductDefinition;
            if (product == null)
            {
                return;
            }

            if (listed && !ListedProducts.Contains(product))
            {
                ListedProducts.Add(product);
            }
            else if (!listed)
            {
                ListedProducts.Remove(product);
            }
        }
    }
}

namespace Il2CppScheduleOne.Economy
{
    public class ProductTypeAffinity : Il2CppSystem.Object
    {
        public EDrugType DrugType { get; set; }

        /// <summary>From -1 (hates it) to 1 (loves it).</summary>
        public float Affinity { get; set; }
    }

    public class CustomerAffinityData : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<ProductTypeAffinity> ProductAffinities { get; set; } = new();

        public float GetAffinity(EDrugType type) => ProductAffinities?.FirstOrDefault(a => a != null && a.DrugType == type)?.Affinity ?? 0f;
    }

    /// <summary>A customer's fixed traits: tastes, budget, order days and addiction.</summary>
    public class CustomerData : ScriptableObject
    {
        private Il2CppSystem.Collections.Generic.List<Effect> _preferredProperties;
        private IntPtr _preferredPropertiesOwner;

        public Il2CppSystem.Collections.Generic.List<Effect> PreferredProperties
        {
            get => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _preferredProperties, ref _preferredPropertiesOwner);
            set => Il2CppSystem.Collections.Generic.OwnedList.Set(this, ref _preferredProperties, ref _preferredPropertiesOwner, value);
        }
        public CustomerAffinityData DefaultAffinityData { get; set; } = new();
        public EDay PreferredOrderDay { get; set; } = EDay.Monday;
        public int OrderTime { get; set; } = 900;
        public float MinWeeklySpend { get; set; } = 200f;
        public float MaxWeeklySpend { get; set; } = 500f;
        public int MinOrdersPerWeek { get; set; } = 1;
        public int MaxOrdersPerWeek { get; set; } = 3;
        public float BaseAddiction { get; set; }

        /// <summary>
        /// Fills <paramref name="days"/> with the days the customer orders on: the preferred day,
        /// then more spread over the week, as many as dependence brings (from the minimum to the
        /// maximum orders a week). Returns the same list.
        /// </summary>
        public EDayList GetOrderDays(float dependence, float normalizedRelationship, EDayList days)
        {
            int count = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(MinOrdersPerWeek, MaxOrdersPerWeek, Mathf.Clamp01(dependence))), 1, 7);
            for (int i = 0; i < count; i++)
            {
                var day = (EDay)(((int)PreferredOrderDay + i * 7 / count) % 7);
                if (!days.Contains(day))
                {
                    days.Add(day);
                }
            }

            return days;
        }

        /// <summary>The customer's spend a week, higher the better they get on with the player.</summary>
        public float GetAdjustedWeeklySpend(float normalizedRelationship)
            => Mathf.Lerp(MinWeeklySpend, MaxWeeklySpend, Mathf.Clamp01(normalizedRelationship));
    }

    /// <summary>
    /// A character who buys: what they think of a product, whether they take an offer, and the
    /// orders they place. Sits beside its NPC on the same object.
    /// </summary>
    public class Customer : MonoBehaviour
    {
        /// <summary>The most that liked effects add to a product's enjoyment.</summary>
        public const float PROPERTY_MAX_EFFECT = 0.3f;

        public static Il2CppSystem.Collections.Generic.List<Customer> UnlockedCustomers { get; } = new();
        public static Il2CppSystem.Collections.Generic.List<Customer> LockedCustomers { get; } = new();

        public CustomerData customerData;
        public CustomerAffinityData currentAffinityData;

        public CustomerData CustomerData => customerData;
        public NPC NPC => GetComponent<NPC>();
        public float CurrentAddiction { get; set; }
        public Contract CurrentContract { get; set; }
        public ContractInfo OfferedContractInfo { get; set; }
        public bool IsAwaitingDelivery { get; set; }

        /// <summary>Not the game's: whether the last offer in person was taken.</summary>
        public bool? LastOfferAccepted { get; private set; }

        private int lastOrderDay = -1;
        private int lastCheckedMinute = -1;

        /// <summary>An unlocked customer orders once on each order day, at their order time, unless an
        /// order is pending; checked once a game minute.</summary>
        private void Update()
        {
            var clock = NetworkSingleton<TimeManager>.Instance;
            if (clock == null || clock.MinutesOfDay == lastCheckedMinute)
            {
                return;
            }

            lastCheckedMinute = clock.MinutesOfDay;
            if (lastOrderDay == clock.ElapsedDays || !UnlockedCustomers.Contains(this)
                || OfferedContractInfo != null || CurrentContract != null || !IsDealTime())
            {
                return;
            }

            lastOrderDay = clock.ElapsedDays;
            TryGenerateContract(null);
        }

        /// <summary>Not the game's (its customers come from prefabs): sets the customer up on an NPC's object, locked or unlocked, with its own affinities copied from the data's.</summary>
        public static Customer Attach(NPC npc, CustomerData data, bool unlocked)
        {
            var customer = npc.gameObject.AddComponent<Customer>();
            customer.customerData = data;
            customer.currentAffinityData = new CustomerAffinityData();
            foreach (var a in data.DefaultAffinityData.ProductAffinities)
            {
                customer.currentAffinityData.ProductAffinities.Add(new ProductTypeAffinity { DrugType = a.DrugType, Affinity = a.Affinity });
            }

            customer.CurrentAddiction = data.BaseAddiction;
            (unlocked ? UnlockedCustomers : LockedCustomers).Add(customer);
            npc.RelationData.Unlocked = unlocked;
            return customer;
        }

        private float Relationship => NPC?.RelationData?.NormalizedRelationDelta ?? 0.5f;

        /// <summary>How much the customer likes the product at that quality, from 0 to 1.</summary>
        public float GetProductEnjoyment(ProductDefinition product, EQuality quality) => Enjoyment(product, quality);

        /// <summary>How much the customer likes the product at its default quality.</summary>
        public float GetProductEnjoyment(ProductDefinition product) => Enjoyment(product, product?.DefaultQuality ?? EQuality.Standard);

        /// <summary>Half-way to start with, plus their liking for the drug type, plus a share of
        /// PROPERTY_MAX_EFFECT for each liked effect, plus a little for each quality step over Standard.</summary>
        private float Enjoyment(ProductDefinition product, EQuality quality)
        {
            if (product == null)
            {
                return 0f;
            }

            float affinity = currentAffinityData?.GetAffinity(product.DrugType) ?? 0f;
            var liked = customerData?.PreferredProperties;
            int hits = liked == null ? 0 : product.Properties.Count(p => p != null && liked.Any(l => l != null && l.ID == p.ID));
            float likedShare = liked == null || liked.Count == 0 ? 0f : (float)hits / liked.Count;
            return Mathf.Clamp01(0.5f + 0.3f * affinity + PROPERTY_MAX_EFFECT * likedShare + 0.05f * ((int)quality - (int)EQuality.Standard));
        }

        /// <summary>The drug types the customer buys, the best liked first.</summary>
        public Il2CppSystem.Collections.Generic.List<EDrugType> GetOrderedDrugTypes()
            => new(currentAffinityData.ProductAffinities.Where(a => a != null).OrderByDescending(a => a.Affinity).Select(a => a.DrugType));

        /// <summary>The listed products the customer would order (through the dealer, or from the player when null), the best liked first.</summary>
        public Il2CppSystem.Collections.Generic.List<ProductDefinition> GetOrderableProducts(Dealer dealer)
        {
            var source = dealer != null ? dealer.Products : ProductManager.ListedProducts;
            return new(source.Where(p => p != null && (currentAffinityData?.GetAffinity(p.DrugType) ?? 0f) > -0.5f)
                .OrderByDescending(p => GetProductEnjoyment(p)));
        }

        /// <summary>Each orderable product with the amount a day's budget buys (at least one).</summary>
        public Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<ProductDefinition, int>> GetOrderableProductsWithQuantities(Dealer dealer)
        {
            var days = customerData.GetOrderDays(CurrentAddiction, Relationship, new EDayList());
            float budget = customerData.GetAdjustedWeeklySpend(Relationship) / Math.Max(1, days.Count);
            var list = new Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<ProductDefinition, int>>();
            foreach (var product in GetOrderableProducts(dealer))
            {
                list.Add(new Il2CppSystem.Tuple<ProductDefinition, int>(product, Math.Max(1, Mathf.RoundToInt(budget / Math.Max(1f, product.Price)))));
            }

            return list;
        }

        /// <summary>Whether the customer orders now: today is an order day and their order time has come.</summary>
        public bool IsDealTime()
        {
            var clock = NetworkSingleton<TimeManager>.Instance;
            if (clock == null)
            {
                return false;
            }

            var days = customerData.GetOrderDays(CurrentAddiction, Relationship, new EDayList());
            return days.Contains(clock.CurrentDay) && clock.CurrentTime >= customerData.OrderTime;
        }

        /// <summary>
        /// Builds an order: the first orderable product, as many as a day's budget (the weekly spend
        /// over the order days) buys at its price, paid at that price. Null when nothing is orderable.
        /// </summary>
        public ContractInfo TryGenerateContract(Dealer dealer)
        {
            var products = GetOrderableProductsWithQuantities(dealer);
            var days = customerData.GetOrderDays(CurrentAddiction, Relationship, new EDayList());
            float weekly = customerData.GetAdjustedWeeklySpend(Relationship);
            if (products.Count == 0 || products[0] == null)
            {
                return null;
            }

            var product = products[0].Item1;
            int quantity = Math.Max(1, Mathf.RoundToInt(weekly / Math.Max(1, days.Count) / Math.Max(1f, product.Price)));
            var info = new ContractInfo { Payment = MathF.Round(quantity * product.Price) };
            info.Products.entries.Add(new ProductList.Entry { ProductID = product.ID, Quality = EQuality.Standard, Quantity = quantity });
            OfferedContractInfo = info;
            return info;
        }

        /// <summary>The chance the customer takes the items for the price: how much they like the
        /// products times what the products are worth at their prices, over the price asked.</summary>
        public float GetOfferSuccessChance(Il2CppSystem.Collections.Generic.List<ItemInstance> items, float askingPrice)
        {
            float worth = 0f, liking = 0f;
            int products = 0;
            foreach (var item in items)
            {
                if (item is ProductItemInstance product && product.Definition is ProductDefinition definition)
                {
                    worth += definition.Price * product.Amount * product.Quantity;
                    liking += GetProductEnjoyment(definition, product.Quality);
                    products++;
                }
            }

            if (products == 0)
            {
                return 0f;
            }

            return askingPrice <= 0f ? 1f : Mathf.Clamp01(liking / products * worth / askingPrice);
        }

        /// <summary>Takes the counteroffer when the price is at most the product's worth to them
        /// (its price, up to doubled by how much they like it).</summary>
        public bool EvaluateCounteroffer(ProductDefinition product, int quantity, float price)
            => product != null && price <= quantity * product.Price * (1f + GetProductEnjoyment(product));

        /// <summary>
        /// The game's callback for an offer made in person (named as the interop names it): the
        /// customer takes it by chance (GetOfferSuccessChance), pays the price and uses one of the
        /// products, or turns it down and the handover screen gives the items back.
        /// </summary>
        public void Method_Private_Void_List_1_ItemInstance_Single_0(Il2CppSystem.Collections.Generic.List<ItemInstance> items, float askingPrice)
        {
            float chance = GetOfferSuccessChance(items, askingPrice);
            LastOfferAccepted = UnityEngine.Random.value < chance;
            if (LastOfferAccepted == true)
            {
                NetworkSingleton<MoneyManager>.Instance?.ChangeCashBalance(askingPrice);
                var first = items.FirstOrDefault(i => i is ProductItemInstance);
                if (first != null)
                {
                    ConsumeProduct(first.GetCopy(1));
                }
            }
            else
            {
                NPC?.ShowWorldSpaceDialogue("Nah, not for that.", 3f);
                Singleton<Il2CppScheduleOne.UI.Handover.HandoverScreen>.Instance?.ReturnCustomerItems();
            }
        }

        /// <summary>Has the customer text an order now, unless one is already offered or running.</summary>
        public void ForceDealOffer()
        {
            if (OfferedContractInfo == null && CurrentContract == null)
            {
                TryGenerateContract(null);
            }
        }

        /// <summary>Sends the customer to the player to ask for product in person.</summary>
        public void RequestProduct(Il2CppScheduleOne.PlayerScripts.Player target)
        {
            var request = NPC?.Behaviour?.RequestProductBehaviour;
            if (request == null || target == null)
            {
                return;
            }

            request.AssignTarget(target);
            request.Enable();
            NPC.Movement?.SetDestination(target.transform.position);
        }

        /// <summary>Uses the product: the NPC plays its use routine (which applies the effects), and
        /// the product's addictiveness adds to the customer's addiction.</summary>
        public void ConsumeProduct(ItemInstance item)
        {
            if (item is not ProductItemInstance product)
            {
                return;
            }

            NPC?.Behaviour?.ConsumeProductBehaviour?.SendProduct(product);
            if (product.Definition is ProductDefinition definition)
            {
                CurrentAddiction = Mathf.Clamp01(CurrentAddiction + definition.Properties.Where(p => p != null).Sum(p => p.Addictiveness));
            }
        }
    }

    /// <summary>A place where customers meet the player for a deal.</summary>
    public class DeliveryLocation : MonoBehaviour
    {
        public string LocationName { get; set; } = "";

        /// <summary>Where the customer stands.</summary>
        public Transform CustomerStandPoint { get; set; }
    }

    /// <summary>A hiding place in the world where a supplier leaves orders: its slots hold what was left, for the player to take.</summary>
    public class DeadDrop : MonoBehaviour
    {
        public string DeadDropName { get; set; } = "";

        public List<ItemSlot> ItemSlots { get; } = Enumerable.Range(0, 8).Select(_ => new ItemSlot()).ToList();

        /// <summary>Puts the stack in: onto stacks of the same item first, then into empty slots; what doesn't fit is left out.</summary>
        public void InsertItem(ItemInstance item)
        {
            var left = item.Quantity;
            foreach (var slot in ItemSlots.OrderBy(s => s.ItemInstance == null))
            {
                var amount = Math.Min(left, slot.GetCapacityForItem(item));
                if (amount > 0)
                {
                    slot.AddItem(item.GetCopy(amount));
                    left -= amount;
                }
            }
        }
    }

    /// <summary>Sells on the player's behalf from its own stock.</summary>
    public class Dealer : NPC
    {
        private Il2CppSystem.Collections.Generic.List<ProductDefinition> _products;
        private IntPtr _productsOwner;

        public Il2CppSystem.Collections.Generic.List<ProductDefinition> Products => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _products, ref _productsOwner);
    }

    /// <summary>A character who sells supplies on credit, through a shop.</summary>
    public class Supplier : NPC
    {
        public float _debt { get; set; }
        public float Debt => _debt;
        public ShopInterface Shop { get; set; }

        /// <summary>The networked setter FishNet generates for the debt.</summary>
        public void sync___set_value__debt(float value, bool asServer) => _debt = value;

        public void ChangeDebt(float amount) => _debt = Mathf.Max(0f, _debt + amount);

        /// <summary>The smallest and largest order the supplier takes, in dollars.</summary>
        public float MinOrderLimit { get; set; }
        public float MaxOrderLimit { get; set; } = float.MaxValue;

        /// <summary>Game minutes from an order until it is in the stash.</summary>
        public int DeliveryMinutes { get; set; } = 60;

        /// <summary>The dead drop the supplier leaves orders in.</summary>
        public DeadDrop StashDeadDrop { get; set; }

        private readonly List<(List<ItemInstance> Items, int Due, DeliveryInstance Delivery)> orders = new();

        private static int Now()
        {
            var time = NetworkSingleton<TimeManager>.Instance;
            return time.ElapsedDays * 24 * 60 + time.MinutesOfDay;
        }

        /// <summary>Takes an order on credit: the total is added to the debt, the Deliveries app shows
        /// its card, and the items go to the stash once the delivery time has passed.</summary>
        public void PlaceOrder(List<ItemInstance> items, float total)
        {
            ChangeDebt(total);
            var delivery = new DeliveryInstance { StoreName = Shop?.ShopName ?? "" };
            orders.Add((items, Now() + DeliveryMinutes, delivery));
            PlayerSingleton<DeliveryApp>.Instance?.ShowDelivery(delivery);
        }

        private void Update()
        {
            if (orders.Count == 0 || StashDeadDrop == null || !NetworkSingleton<TimeManager>.InstanceExists)
            {
                return;
            }

            var now = Now();
            foreach (var order in orders.Where(o => o.Due <= now).ToList())
            {
                orders.Remove(order);
                order.Items.ForEach(StashDeadDrop.InsertItem);
                PlayerSingleton<DeliveryApp>.Instance?.DeliveryArrived(order.Delivery);
            }
        }
    }
}
