// Stand-in for the game's loading and saving (Il2CppScheduleOne.Persistence): a save is a folder; loading builds the world and reads the game's file from it, saving writes that file back.
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using UnityEngine;
using Grid = Il2CppScheduleOne.Tiles.Grid;

namespace Il2CppScheduleOne.Persistence
{
    /// <summary>
    /// Opens a save. <see cref="LoadGame"/> builds the world (the base items once per session, the
    /// scene each time), raises <see cref="OnPreLoad"/>, reads the save folder's game file if there
    /// is one, then raises <see cref="OnLoadComplete"/>.
    /// </summary>
    public static class LoadManager
    {
        /// <summary>The game's own file in a save folder.</summary>
        public const string GameFileName = "Game.json";

        /// <summary>
        /// Raised once the world stands (Registry with the base items, managers, player, customers,
        /// shops, the chemistry-station screen) and before the save's content is read: content a
        /// modding library registers here exists when the save's stations and items are made.
        /// </summary>
        public static event Action OnPreLoad;

        /// <summary>Raised when the save is read and the game is ready to play.</summary>
        public static event Action OnLoadComplete;

        public static bool IsLoading { get; private set; }
        public static bool IsGameLoaded { get; private set; }

        /// <summary>Not the game's: the frame the last save finished loading on; the screen draws again from the next one.</summary>
        public static int LoadedAtFrame { get; private set; }

        /// <summary>The folder of the save open now, or null.</summary>
        public static string LoadedGameFolderPath { get; private set; }

        /// <summary>
        /// Opens the save in the folder, new (no game file yet) or existing; a save already open is
        /// closed first. The folder is only written by a save.
        /// </summary>
        public static void LoadGame(string folderPath)
        {
            if (IsLoading)
            {
                throw new InvalidOperationException("A save is already loading.");
            }

            IsLoading = true;
            try
            {
                if (IsGameLoaded)
                {
                    World.UnloadScene();
                    IsGameLoaded = false;
                }

                LoadedGameFolderPath = Path.GetFullPath(folderPath);
                World.EnsurePersistent();
                World.BuildScene();
                OnPreLoad?.Invoke();
                var file = Path.Combine(LoadedGameFolderPath, GameFileName);
                if (File.Exists(file))
                {
                    var data = JsonSerializer.Deserialize<GameData>(File.ReadAllText(file), GameData.Options);
                    GameData.Apply(data);
                }

                IsGameLoaded = true;
            }
            finally
            {
                IsLoading = false;
                LoadedAtFrame = UnityEngine.Time.frameCount;
            }

            OnLoadComplete?.Invoke();
        }
    }

    /// <summary>
    /// Saves the open game: raises <see cref="OnSaveStart"/>, writes the game file into the save
    /// folder, then raises <see cref="OnSaveComplete"/>. Others' files in the folder are left alone.
    /// </summary>
    public static class SaveManager
    {
        /// <summary>Raised before the game writes its file; a modding library writes its own data here.</summary>
        public static event Action OnSaveStart;

        /// <summary>Raised once the game's file is written.</summary>
        public static event Action OnSaveComplete;

        public static bool IsSaving { get; private set; }

        /// <summary>The folder saves go to: the open save's.</summary>
        public static string SaveFolderPath => LoadManager.LoadedGameFolderPath;

        /// <summary>Saves into the open save's folder.</summary>
        public static void SaveGame() => SaveGame(SaveFolderPath);

        /// <summary>Saves into the folder (which becomes the open save's folder).</summary>
        public static void SaveGame(string folderPath)
        {
            if (!LoadManager.IsGameLoaded)
            {
                throw new InvalidOperationException("No game is loaded, so there is nothing to save.");
            }

            IsSaving = true;
            try
            {
                OnSaveStart?.Invoke();
                Directory.CreateDirectory(folderPath);
                File.WriteAllText(Path.Combine(folderPath, LoadManager.GameFileName), JsonSerializer.Serialize(GameData.Capture(), GameData.Options));
            }
            finally
            {
                IsSaving = false;
            }

            OnSaveComplete?.Invoke();
        }
    }

    /// <summary>
    /// What the game keeps in its file: the clock, cash and rank, the products made and listed, the
    /// hotbar, the customers' addiction and standing, and the placed stations with their slots and
    /// running cooks.
    /// </summary>
    internal sealed class GameData
    {
        public static readonly JsonSerializerOptions Options = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        public int Version { get; set; } = 1;
        public int ElapsedDays { get; set; }
        public int MinutesOfDay { get; set; }
        public float Cash { get; set; }
        public int Rank { get; set; }
        public int Tier { get; set; } = 1;
        public int XP { get; set; }
        public List<string> DiscoveredProducts { get; set; } = new();
        public List<string> ListedProducts { get; set; } = new();
        public List<ItemData> Hotbar { get; set; } = new();
        public List<CustomerRecord> Customers { get; set; } = new();
        public List<StationData> Stations { get; set; } = new();

        public sealed class ItemData
        {
            public string ID { get; set; }
            public int Quantity { get; set; }
            public int? Quality { get; set; }
            public string Packaging { get; set; }

            public static ItemData From(ItemInstance item) => item == null ? null : new ItemData
            {
                ID = item.ID,
                Quantity = item.Quantity,
                Quality = item is QualityItemInstance q ? (int)q.Quality : null,
                Packaging = (item as ProductItemInstance)?.PackagingID,
            };

            /// <summary>The stack again, or null when its item isn't registered any more.</summary>
            public ItemInstance Make()
            {
                var made = Registry.GetItem(ID)?.GetDefaultInstance(Quantity);
                if (made is QualityItemInstance q && Quality.HasValue)
                {
                    q.Quality = (EQuality)Quality.Value;
                }

                if (made is ProductItemInstance p && Packaging != null)
                {
                    p.SetPackaging(Registry.GetItem(Packaging) as PackagingDefinition);
                }

                return made;
            }
        }

        public sealed class CustomerRecord
        {
            public string ID { get; set; }
            public float Addiction { get; set; }
            public float Relationship { get; set; }
            public bool Unlocked { get; set; }
        }

        public sealed class OperationData
        {
            public string RecipeID { get; set; }
            public int Quality { get; set; }
            public int CurrentTime { get; set; }
            public float[] LiquidColor { get; set; }
            public float LiquidLevel { get; set; }
        }

        public sealed class StationData
        {
            public string ItemID { get; set; }
            public string GUID { get; set; }
            public float[] Origin { get; set; }
            public int Rotation { get; set; }
            public List<ItemData> Ingredients { get; set; } = new();
            public ItemData Output { get; set; }
            public OperationData Operation { get; set; }
        }

        public static GameData Capture()
        {
            var data = new GameData();
            var clock = NetworkSingleton<TimeManager>.Instance;
            if (clock != null)
            {
                data.ElapsedDays = clock.ElapsedDays;
                data.MinutesOfDay = clock.MinutesOfDay;
            }

            data.Cash = NetworkSingleton<MoneyManager>.Instance?.cashBalance ?? 0f;
            var levels = NetworkSingleton<LevelManager>.Instance;
            if (levels != null)
            {
                data.Rank = (int)levels.Rank;
                data.Tier = levels.Tier;
                data.XP = levels.XP;
            }

            data.DiscoveredProducts.AddRange(ProductManager.DiscoveredProducts.Select(p => p.ID));
            data.ListedProducts.AddRange(ProductManager.ListedProducts.Select(p => p.ID));
            var inventory = PlayerSingleton<PlayerInventory>.Instance;
            if (inventory != null)
            {
                data.Hotbar.AddRange(inventory.hotbarSlots.Select(s => ItemData.From(s.ItemInstance)));
            }

            foreach (var customer in Customer.UnlockedCustomers.Concat(Customer.LockedCustomers).Where(c => c != null && c.NPC != null))
            {
                data.Customers.Add(new CustomerRecord
                {
                    ID = customer.NPC.ID,
                    Addiction = customer.CurrentAddiction,
                    Relationship = customer.NPC.RelationData.RelationDelta,
                    Unlocked = Customer.UnlockedCustomers.Contains(customer),
                });
            }

            foreach (var station in Object.FindObjectsOfType<ChemistryStation>().Where(s => s.Initialized && s.ItemInstance != null))
            {
                var operation = station.CurrentCookOperation;
                data.Stations.Add(new StationData
                {
                    ItemID = station.ItemInstance.ID,
                    GUID = station.GUID,
                    Origin = new[] { station.OriginCoordinate.x, station.OriginCoordinate.y },
                    Rotation = station.Rotation,
                    Ingredients = station.IngredientSlots.Select(s => ItemData.From(s?.ItemInstance)).ToList(),
                    Output = ItemData.From(station.OutputSlot?.ItemInstance),
                    Operation = operation == null ? null : new OperationData
                    {
                        RecipeID = operation.RecipeID,
                        Quality = (int)operation.ProductQuality,
                        CurrentTime = operation.CurrentTime,
                        LiquidColor = new[] { operation.StartLiquidColor.r, operation.StartLiquidColor.g, operation.StartLiquidColor.b, operation.StartLiquidColor.a },
                        LiquidLevel = operation.LiquidLevel,
                    },
                });
            }

            return data;
        }

        /// <summary>Puts the save's state into the freshly built world. A station or item whose
        /// definition isn't registered any more is left out. A running cook comes back by its
        /// recipe's ID only, as the game's own load hands it over.</summary>
        public static void Apply(GameData data)
        {
            var clock = NetworkSingleton<TimeManager>.Instance;
            clock.ElapsedDays = data.ElapsedDays;
            clock.MinutesOfDay = data.MinutesOfDay;
            NetworkSingleton<MoneyManager>.Instance.cashBalance = data.Cash;
            NetworkSingleton<LevelManager>.Instance.SetRank(new FullRank((ERank)data.Rank, data.Tier), data.XP);
            var products = NetworkSingleton<ProductManager>.Instance;
            foreach (var id in data.DiscoveredProducts)
            {
                if (Registry.GetItem(id) is ProductDefinition product && !ProductManager.DiscoveredProducts.Contains(product))
                {
                    ProductManager.DiscoveredProducts.Add(product);
                    PlayerSingleton<Il2CppScheduleOne.UI.Phone.ProductManagerApp.ProductManagerApp>.Instance?.CreateEntry(product);
                }
            }

            foreach (var id in data.ListedProducts)
            {
                products.SetProductListed(id, true);
            }

            var inventory = PlayerSingleton<PlayerInventory>.Instance;
            for (int i = 0; i < data.Hotbar.Count && i < inventory.hotbarSlots.Count; i++)
            {
                var item = data.Hotbar[i]?.Make();
                if (item != null)
                {
                    inventory.hotbarSlots[i].SetStoredItem(item);
                }
            }

            foreach (var record in data.Customers)
            {
                var customer = NPCManager.GetNPC(record.ID)?.GetComponent<Customer>();
                if (customer == null)
                {
                    continue;
                }

                customer.CurrentAddiction = record.Addiction;
                customer.NPC.RelationData.RelationDelta = record.Relationship;
                customer.NPC.RelationData.Unlocked = record.Unlocked;
                if (record.Unlocked && Customer.LockedCustomers.Remove(customer))
                {
                    Customer.UnlockedCustomers.Add(customer);
                }
            }

            var grid = Object.FindObjectOfType<Grid>();
            foreach (var saved in data.Stations)
            {
                var item = Registry.GetItem(saved.ItemID)?.GetDefaultInstance(1);
                if (item == null)
                {
                    continue;
                }

                var origin = saved.Origin?.Length == 2 ? new Vector2(saved.Origin[0], saved.Origin[1]) : Vector2.zero;
                if (Singleton<BuildManager>.Instance.CreateGridItem(item, grid, origin, saved.Rotation, saved.GUID) is not ChemistryStation station)
                {
                    continue;
                }

                for (int i = 0; i < saved.Ingredients.Count && i < station.IngredientSlots.Length; i++)
                {
                    var held = saved.Ingredients[i]?.Make();
                    if (held != null)
                    {
                        station.IngredientSlots[i].SetStoredItem(held);
                    }
                }

                var output = saved.Output?.Make();
                if (output != null)
                {
                    station.OutputSlot.SetStoredItem(output);
                }

                if (saved.Operation != null)
                {
                    var c = saved.Operation.LiquidColor ?? new[] { 1f, 1f, 1f, 1f };
                    var operation = new ChemistryCookOperation(saved.Operation.RecipeID, (EQuality)saved.Operation.Quality,
                        new Color(c[0], c[1], c[2], c[3]), saved.Operation.LiquidLevel, saved.Operation.CurrentTime);
                    station.SetCookOperation(null, operation, false);
                }
            }
        }
    }
}
