// Stand-in for the game's placed objects and stations (Il2CppScheduleOne.EntityFramework, .Tiles, .Building, .ObjectScripts, .StationFramework, .UI.Stations, .PlayerTasks, .Storage): placing on the grid, the chemistry station's cook cycle and its screen.
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Tiles;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using ItemInstanceList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemInstance>;

namespace Il2CppScheduleOne.Management
{
    /// <summary>
    /// Something employees carry items to and from (the game's ITransitEntity interface; the
    /// interop shows interfaces as classes, so here it sits under every placed object).
    /// </summary>
    public class ITransitEntity : NetworkBehaviour
    {
        private Il2CppSystem.Collections.Generic.List<ItemSlot> _inputSlots;
        private IntPtr _inputSlotsOwner;

        public Il2CppSystem.Collections.Generic.List<ItemSlot> InputSlots => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _inputSlots, ref _inputSlotsOwner);
        private Il2CppSystem.Collections.Generic.List<ItemSlot> _outputSlots;
        private IntPtr _outputSlotsOwner;

        public Il2CppSystem.Collections.Generic.List<ItemSlot> OutputSlots => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _outputSlots, ref _outputSlotsOwner);
        public virtual string Name => name;
    }
}

namespace Il2CppScheduleOne.Tiles
{
    public enum ETileColor
    {
        White = 0,
        Blue = 1,
        Red = 2,
        Green = 3,
    }

    public class TileAppearance : MonoBehaviour
    {
        public ETileColor Color { get; private set; } = ETileColor.White;

        public void SetColor(ETileColor col) => Color = col;
    }

    /// <summary>One tile of a placed object's footprint.</summary>
    public class FootprintTile : MonoBehaviour
    {
        public TileAppearance tileAppearance { get; set; }
    }

    /// <summary>A property's building grid.</summary>
    public class Grid : MonoBehaviour
    {
        /// <summary>The side of a tile, in metres.</summary>
        public static float TileSize { get; set; } = 0.5f;
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    /// <summary>An object the player bought and placed.</summary>
    public class BuildableItem : ITransitEntity
    {
        public ItemInstance ItemInstance { get; set; }
        public string GUID { get; set; } = Guid.NewGuid().ToString();
        public bool Initialized { get; protected set; }
    }

    /// <summary>A placed object that takes up grid tiles.</summary>
    public class GridItem : BuildableItem
    {
        public Grid OwnerGrid { get; private set; }
        public Vector2 OriginCoordinate { get; private set; }
        public int Rotation { get; private set; }

        /// <summary>Places the item on the grid: its instance, tile, rotation and identity.</summary>
        public virtual void InitializeGridItem(ItemInstance instance, Grid grid, Vector2 originCoordinate, int rotation, string GUID)
        {
            ItemInstance = instance;
            OwnerGrid = grid;
            OriginCoordinate = originCoordinate;
            Rotation = rotation;
            if (!string.IsNullOrEmpty(GUID))
            {
                this.GUID = GUID;
            }

            transform.position = new Vector3(originCoordinate.x * Grid.TileSize, transform.position.y, originCoordinate.y * Grid.TileSize);
            transform.rotation = Quaternion.Euler(0f, rotation, 0f);
            Initialized = true;
        }

        /// <summary>Whether this item may share tiles with all of those (the base game lets nothing share).</summary>
        public virtual bool CanShareTileWith(Il2CppSystem.Collections.Generic.List<GridItem> obstacles) => obstacles == null || obstacles.Count == 0;
    }
}

namespace Il2CppScheduleOne.Building
{
    using Il2CppScheduleOne.EntityFramework;

    /// <summary>The ghost of an item being placed on a grid, and whether where it stands is free.</summary>
    public class BuildUpdate_Grid : MonoBehaviour
    {
        public ItemInstance ItemInstance { get; set; }
        public GridItem BuildableItemClass { get; set; }
        public bool _validPosition { get; set; } = true;

        /// <summary>Free unless one of the ghost's tiles lies on another placed item's tile that it can't share.</summary>
        public void CheckIntersections()
        {
            _validPosition = true;
            if (BuildableItemClass == null)
            {
                return;
            }

            float near = Grid.TileSize * 0.5f;
            var mine = BuildableItemClass.GetComponentsInChildren<FootprintTile>(true);
            foreach (var other in FindObjectsOfType<GridItem>())
            {
                if (ReferenceEquals(other, BuildableItemClass))
                {
                    continue;
                }

                bool overlaps = other.GetComponentsInChildren<FootprintTile>(true)
                    .Any(t => mine.Any(m => (m.transform.position - t.transform.position).sqrMagnitude < near * near));
                if (overlaps && !BuildableItemClass.CanShareTileWith(new Il2CppSystem.Collections.Generic.List<GridItem>(new[] { other })))
                {
                    _validPosition = false;
                    return;
                }
            }
        }

        /// <summary>Tints the ghost's tiles: red where it can't go, white where it can.</summary>
        public void UpdateMaterials()
        {
            if (BuildableItemClass == null)
            {
                return;
            }

            foreach (var tile in BuildableItemClass.GetComponentsInChildren<FootprintTile>(true))
            {
                tile.tileAppearance?.SetColor(_validPosition ? ETileColor.White : ETileColor.Red);
            }
        }

        private void Update()
        {
            CheckIntersections();
            UpdateMaterials();
        }
    }
}

namespace Il2CppScheduleOne.Storage
{
    /// <summary>The model of an item standing on a shelf.</summary>
    public class StoredItem : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.StationFramework
{
    /// <summary>The model of an ingredient at a station.</summary>
    public class StationItem : MonoBehaviour
    {
    }

    /// <summary>A recipe of the chemistry station: what goes in, what comes out, and how long it cooks.</summary>
    public class StationRecipe : ScriptableObject
    {
        public string RecipeID { get; set; } = "";
        public string RecipeTitle { get; set; } = "";
        public bool Unlocked { get; set; } = true;
        public int CookTime_Mins { get; set; } = 60;
        public Color FinalLiquidColor { get; set; } = Color.white;
        private Il2CppSystem.Collections.Generic.List<IngredientQuantity> _ingredients;
        private IntPtr _ingredientsOwner;

        public Il2CppSystem.Collections.Generic.List<IngredientQuantity> Ingredients
        {
            get => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _ingredients, ref _ingredientsOwner);
            set => Il2CppSystem.Collections.Generic.OwnedList.Set(this, ref _ingredients, ref _ingredientsOwner, value);
        }
        public ItemQuantity Product { get; set; }

        /// <summary>The batch's quality: the average of the quality ingredients' (Standard when none has one).</summary>
        public EQuality CalculateQuality(ItemInstanceList ingredients)
        {
            var qualities = ingredients?.OfType<QualityItemInstance>().Select(q => (int)q.Quality).ToList();
            return qualities == null || qualities.Count == 0
                ? EQuality.Standard
                : (EQuality)Mathf.RoundToInt((float)qualities.Average());
        }

        public class IngredientQuantity : Il2CppSystem.Object
        {
            public Il2CppSystem.Collections.Generic.List<ItemDefinition> Items { get; set; } = new();
            public int Quantity { get; set; } = 1;
            public ItemDefinition Item => Items.Count > 0 ? Items[0] : null;
        }

        public class ItemQuantity : Il2CppSystem.Object
        {
            public ItemDefinition Item { get; set; }
            public int Quantity { get; set; } = 1;
        }
    }
}

namespace Il2CppScheduleOne.PlayerTasks
{
    /// <summary>A hands-on task the player is doing (with its instruction on screen).</summary>
    public class Task : Il2CppSystem.Object
    {
        public static Task Current { get; private set; }

        public Task()
        {
            TaskActive = true;
            Current = this;
        }

        public bool TaskActive { get; private set; }
        public bool ClickDetectionEnabled { get; set; } = true;
        public string CurrentInstruction { get; set; } = "";
        public bool Succeeded { get; private set; }

        public virtual void Success()
        {
            Succeeded = true;
            StopTask();
        }

        public virtual void StopTask()
        {
            TaskActive = false;
            if (ReferenceEquals(Current, this))
            {
                Current = null;
            }
        }
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    /// <summary>A running cook: its recipe, the quality it will come out at, and the minutes done.</summary>
    public class ChemistryCookOperation : Il2CppSystem.Object
    {
        public StationRecipe recipe;

        public ChemistryCookOperation(StationRecipe recipe, EQuality productQuality, Color startLiquidColor, float liquidLevel, int currentTime = 0)
        {
            this.recipe = recipe;
            RecipeID = recipe?.RecipeID;
            ProductQuality = productQuality;
            StartLiquidColor = startLiquidColor;
            LiquidLevel = liquidLevel;
            CurrentTime = currentTime;
        }

        /// <summary>An operation known only by its recipe's ID (as a save or the network brings it).</summary>
        public ChemistryCookOperation(string recipeID, EQuality productQuality, Color startLiquidColor, float liquidLevel, int currentTime = 0)
            : this((StationRecipe)null, productQuality, startLiquidColor, liquidLevel, currentTime)
        {
            RecipeID = recipeID;
        }

        public string RecipeID { get; set; }
        public EQuality ProductQuality { get; set; }
        public Color StartLiquidColor { get; set; }
        public float LiquidLevel { get; set; }
        public int CurrentTime { get; set; }

        /// <summary>The recipe. An operation known only by its ID has none: the game looks an ID up
        /// among its own recipes only, and this world cooks none of its own.</summary>
        public StationRecipe Recipe => recipe;

        public void Progress(int mins) => CurrentTime += mins;

        public bool IsComplete() => Recipe != null && CurrentTime >= Recipe.CookTime_Mins;
    }

    /// <summary>
    /// The chemistry station: ingredients go in its slots, a recipe cooks for its minutes of game
    /// time, and the product comes out in the output slot.
    /// </summary>
    public class ChemistryStation : GridItem
    {
        public const int IngredientSlotCount = 3;

        private int lastMinute = -1;

        public Il2CppReferenceArray<ItemSlot> IngredientSlots { get; set; } = new(0);
        public ItemSlot OutputSlot { get; set; }
        public ChemistryCookOperation CurrentCookOperation { get; private set; }
        public ChemistryStationConfiguration stationConfiguration { get; set; }
        public Transform CameraPosition_Default { get; set; }
        public Il2CppReferenceArray<Transform> AccessPoints { get; set; } = new(0);
        public NetworkObject PlayerUserObject { get; private set; }
        public NetworkObject NPCUserObject { get; private set; }

        /// <summary>Places the station and gives it its slots and its configuration.</summary>
        public override void InitializeGridItem(ItemInstance instance, Grid grid, Vector2 originCoordinate, int rotation, string GUID)
        {
            base.InitializeGridItem(instance, grid, originCoordinate, rotation, GUID);
            if (IngredientSlots.Length == 0)
            {
                var slots = new ItemSlot[IngredientSlotCount];
                for (int i = 0; i < slots.Length; i++)
                {
                    slots[i] = new ItemSlot(this);
                    slots[i].HardFilters.Add(new ItemFilter_StationIngredient());
                    InputSlots.Add(slots[i]);
                }

                IngredientSlots = new Il2CppReferenceArray<ItemSlot>(slots);
                OutputSlot = new ItemSlot(this);
                OutputSlots.Add(OutputSlot);
            }

            stationConfiguration ??= new ChemistryStationConfiguration(this);
        }

        /// <summary>The stacks in the ingredient slots.</summary>
        public ItemInstanceList GetIngredients()
            => new(IngredientSlots.Where(s => s?.ItemInstance != null).Select(s => s.ItemInstance));

        /// <summary>Whether the ingredient slots hold enough of each ingredient.</summary>
        public bool HasIngredientsForRecipe(StationRecipe recipe)
        {
            foreach (var ingredient in recipe.Ingredients)
            {
                int have = IngredientSlots
                    .Where(s => s?.ItemInstance != null && ingredient.Items.Any(i => i != null && i.ID == s.ItemInstance.ID))
                    .Sum(s => s.Quantity);
                if (have < ingredient.Quantity)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Whether the output slot can take the recipe's whole batch.</summary>
        public bool DoesOutputHaveSpace(StationRecipe recipe)
        {
            var product = recipe?.Product;
            if (product?.Item == null || OutputSlot == null)
            {
                return false;
            }

            return OutputSlot.GetCapacityForItem(product.Item.GetDefaultInstance(product.Quantity)) >= product.Quantity;
        }

        /// <summary>Starts the operation for everyone (the client's call to the server).</summary>
        public void SendCookOperation(ChemistryCookOperation op) => SetCookOperation(null, op, true);

        /// <summary>The server's side of starting an operation: it goes to every client.</summary>
        public void SetCookOperation(NetworkConnection conn, ChemistryCookOperation operation, bool playerAction)
            => RpcLogic___SetCookOperation_1024887225(conn, operation, playerAction);

        /// <summary>The body FishNet generates for the operation's RPC: the station takes the operation.</summary>
        public void RpcLogic___SetCookOperation_1024887225(NetworkConnection conn, ChemistryCookOperation operation, bool playerAction)
        {
            CurrentCookOperation = operation;
            lastMinute = -1;
        }

        /// <summary>Ends the cook: the recipe's product, at the operation's quality, goes into the output slot.</summary>
        public void FinalizeOperation()
        {
            var operation = CurrentCookOperation;
            var product = operation?.Recipe?.Product;
            if (product?.Item != null)
            {
                var made = product.Item.GetDefaultInstance(product.Quantity);
                if (made is QualityItemInstance quality)
                {
                    quality.Quality = operation.ProductQuality;
                }

                if (OutputSlot.ItemInstance == null)
                {
                    OutputSlot.SetStoredItem(made);
                }
                else if (OutputSlot.ItemInstance.CanStackWith(made))
                {
                    OutputSlot.ChangeQuantity(made.Quantity);
                }
            }

            CurrentCookOperation = null;
        }

        public void SetNPCUser(NetworkObject npcObject) => NPCUserObject = npcObject;

        public void SetPlayerUser(NetworkObject playerObject) => PlayerUserObject = playerObject;

        /// <summary>Counts the cook's game minutes; the server ends it when its time is up.</summary>
        private void Update()
        {
            var clock = NetworkSingleton<TimeManager>.Instance;
            if (CurrentCookOperation == null || clock == null)
            {
                return;
            }

            int minute = clock.ElapsedDays * 24 * 60 + clock.MinutesOfDay;
            if (lastMinute >= 0 && minute > lastMinute)
            {
                CurrentCookOperation.Progress(minute - lastMinute);
            }

            lastMinute = minute;
            if (InstanceFinder.IsServer && CurrentCookOperation.IsComplete())
            {
                FinalizeOperation();
            }
        }
    }

    /// <summary>Mixes a product with an ingredient.</summary>
    public class MixingStation : GridItem
    {
        private ItemSlot productSlot;
        private ItemSlot mixerSlot;
        private IntPtr slotsOwner;

        /// <summary>The slot for the product to mix (each station its own, a copy included).</summary>
        public ItemSlot ProductSlot => OwnSlots().productSlot;
        public ItemSlot MixerSlot => OwnSlots().mixerSlot;

        private MixingStation OwnSlots()
        {
            if (slotsOwner != Pointer)
            {
                productSlot = new ItemSlot(this);
                mixerSlot = new ItemSlot(this);
                slotsOwner = Pointer;
            }

            return this;
        }

        /// <summary>Whether a mix can start: a product and a mixer are loaded.</summary>
        public bool CanStartMix() => ProductSlot?.ItemInstance is Il2CppScheduleOne.Product.ProductItemInstance && MixerSlot?.ItemInstance != null;
    }

    /// <summary>Where the player puts loose product into packaging.</summary>
    public class PackagingStation : GridItem
    {
    }

    /// <summary>A pot a plant grows in; each game minute the plant grows at the pot's temperature factor.</summary>
    public class Pot : GridItem
    {
        private int lastMinute = -1;

        public Plant Plant { get; set; }

        /// <summary>Sows the seed: its plant starts growing in the pot.</summary>
        public Plant PlantSeed(SeedDefinition seed)
        {
            if (seed?.PlantPrefab == null || Plant != null)
            {
                return Plant;
            }

            var grown = Object.Instantiate(seed.PlantPrefab.gameObject, transform, false);
            Plant = grown.GetComponent<Plant>();
            Plant.SeedDefinition = seed;
            Plant.MinPass(0);
            return Plant;
        }

        private void Update()
        {
            var clock = NetworkSingleton<TimeManager>.Instance;
            if (Plant == null || clock == null)
            {
                return;
            }

            int minute = clock.ElapsedDays * 24 * 60 + clock.MinutesOfDay;
            if (lastMinute >= 0 && minute > lastMinute)
            {
                Plant.MinPass(minute - lastMinute, GetTemperatureGrowthMultiplier());
            }

            lastMinute = minute;
        }

        /// <summary>Not the game's: the temperature (°C) at the pot's tiles, as the world's air conditioning sets it.</summary>
        public float TileTemperature { get; set; } = 20f;

        public float GetAverageTileTemperature() => TileTemperature;

        /// <summary>The base game's growth factor for temperature: 1 at 10-30 °C, less outside.</summary>
        public float GetTemperatureGrowthMultiplier()
        {
            float t = GetAverageTileTemperature();
            return t < 10f ? Mathf.Max(0.25f, 1f - (10f - t) * 0.05f) : t > 30f ? Mathf.Max(0.25f, 1f - (t - 30f) * 0.05f) : 1f;
        }
    }

    /// <summary>A rack items hang on to dry.</summary>
    public class DryingRack : GridItem
    {
        private ItemSlot inputSlot;
        private IntPtr inputSlotOwner;

        /// <summary>The rack's slot, which takes only what can be dried (each rack its own, a copy included).</summary>
        public ItemSlot InputSlot
        {
            get
            {
                if (inputSlotOwner != Pointer)
                {
                    inputSlot = new ItemSlot(this);
                    inputSlot.HardFilters.Add(new ItemFilter_Dryable());
                    inputSlotOwner = Pointer;
                }

                return inputSlot;
            }
        }
        private Il2CppSystem.Collections.Generic.List<Transform> _hangingVisuals;
        private IntPtr _hangingVisualsOwner;

        public Il2CppSystem.Collections.Generic.List<Transform> HangingVisuals => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _hangingVisuals, ref _hangingVisualsOwner);

        private ItemInstance shown;

        /// <summary>Redraws the hanging items when what is on the rack changes.</summary>
        private void Update()
        {
            if (!ReferenceEquals(shown, InputSlot?.ItemInstance))
            {
                shown = InputSlot?.ItemInstance;
                RefreshHangingVisuals();
            }
        }

        /// <summary>Shows one hanging model for each stack on the rack (under the rack's own object).</summary>
        public void RefreshHangingVisuals()
        {
            foreach (var visual in HangingVisuals)
            {
                Object.Destroy(visual.gameObject);
            }

            HangingVisuals.Clear();
            var held = InputSlot?.ItemInstance?.Definition as StorableItemDefinition;
            if (held?.StoredItem != null)
            {
                var copy = Object.Instantiate(held.StoredItem.gameObject, transform, false);
                HangingVisuals.Add(copy.transform);
            }
        }
    }
}

namespace Il2CppScheduleOne.UI.Stations
{
    using Il2CppScheduleOne.ObjectScripts;

    /// <summary>One recipe's row on the station screen.</summary>
    public class StationRecipeEntry : MonoBehaviour
    {
        public StationRecipe Recipe { get; set; }
        public bool IsValid { get; set; }
    }

    /// <summary>
    /// The chemistry station's screen: a row for each recipe, the selected one, and the Begin button
    /// with its error and instruction labels.
    /// </summary>
    public class ChemistryStationInterface : Singleton<ChemistryStationInterface>
    {
        private Il2CppSystem.Collections.Generic.List<StationRecipe> _recipes;
        private IntPtr _recipesOwner;

        public Il2CppSystem.Collections.Generic.List<StationRecipe> Recipes
        {
            get => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _recipes, ref _recipesOwner);
            set => Il2CppSystem.Collections.Generic.OwnedList.Set(this, ref _recipes, ref _recipesOwner, value);
        }
        private Il2CppSystem.Collections.Generic.List<StationRecipeEntry> _recipeEntries;
        private IntPtr _recipeEntriesOwner;

        public Il2CppSystem.Collections.Generic.List<StationRecipeEntry> recipeEntries => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _recipeEntries, ref _recipeEntriesOwner);
        public StationRecipeEntry selectedRecipe { get; private set; }
        public ChemistryStation ChemistryStation { get; private set; }
        public RectTransform RecipeContainer { get; set; }
        public TextMeshProUGUI ErrorLabel { get; set; }
        public TextMeshProUGUI InstructionLabel { get; set; }
        public Button BeginButton { get; set; }
        public bool IsOpen { get; private set; }

        /// <summary>Shows the screen for the station: a row per recipe, sorted, with the first selected.</summary>
        public void Open(ChemistryStation station)
        {
            ChemistryStation = station;
            IsOpen = true;
            gameObject.SetActive(true);
            foreach (var entry in recipeEntries)
            {
                Object.Destroy(entry.gameObject);
            }

            recipeEntries.Clear();
            foreach (var recipe in Recipes)
            {
                var row = new GameObject(recipe.RecipeTitle);
                row.UiRect().sizeDelta = new Vector2(300f, 40f);
                row.transform.SetParent(RecipeContainer, false);
                var entry = row.AddComponent<StationRecipeEntry>();
                entry.Recipe = recipe;
                recipeEntries.Add(entry);
            }

            selectedRecipe = null;
            SortRecipes();
            if (recipeEntries.Count > 0)
            {
                SetSelectedRecipe(recipeEntries[0]);
            }

            UpdateUI();
        }

        public void Close()
        {
            IsOpen = false;
            ChemistryStation = null;
            gameObject.SetActive(false);
        }

        /// <summary>Puts the rows whose ingredients are loaded first.</summary>
        public void SortRecipes()
        {
            foreach (var entry in recipeEntries)
            {
                entry.IsValid = ChemistryStation != null && entry.Recipe != null && ChemistryStation.HasIngredientsForRecipe(entry.Recipe);
            }

            var sorted = recipeEntries.OrderByDescending(e => e.IsValid).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                sorted[i].transform.SetSiblingIndex(i);
            }
        }

        public void SetSelectedRecipe(StationRecipeEntry entry)
        {
            selectedRecipe = entry;
            UpdateUI();
        }

        /// <summary>Enables Begin when the selected recipe can start, and says why not when it can't.</summary>
        public void UpdateUI()
        {
            string error = null;
            var recipe = selectedRecipe?.Recipe;
            if (ChemistryStation == null || recipe == null)
            {
                error = "Select a recipe.";
            }
            else if (ChemistryStation.CurrentCookOperation != null)
            {
                error = "The station is busy.";
            }
            else if (!ChemistryStation.HasIngredientsForRecipe(recipe))
            {
                error = "Missing ingredients.";
            }
            else if (!ChemistryStation.DoesOutputHaveSpace(recipe))
            {
                error = "Output slot is full.";
            }

            if (ErrorLabel != null)
            {
                ErrorLabel.text = error ?? "";
                ErrorLabel.enabled = error != null;
            }

            if (InstructionLabel != null)
            {
                InstructionLabel.enabled = error == null;
            }

            if (BeginButton != null)
            {
                BeginButton.interactable = error == null;
            }
        }

        /// <summary>Begin: takes the ingredients, starts the cook at the quality they make, and closes the screen.</summary>
        public void BeginTask()
        {
            var station = ChemistryStation;
            var recipe = selectedRecipe?.Recipe;
            if (station == null || recipe == null || station.CurrentCookOperation != null || !station.HasIngredientsForRecipe(recipe))
            {
                return;
            }

            var quality = recipe.CalculateQuality(station.GetIngredients());
            foreach (var ingredient in recipe.Ingredients)
            {
                int left = ingredient.Quantity;
                foreach (var slot in station.IngredientSlots)
                {
                    if (left > 0 && slot?.ItemInstance != null && ingredient.Items.Any(i => i != null && i.ID == slot.ItemInstance.ID))
                    {
                        int take = Math.Min(left, slot.Quantity);
                        slot.ChangeQuantity(-take);
                        left -= take;
                    }
                }
            }

            station.SendCookOperation(new ChemistryCookOperation(recipe, quality, recipe.FinalLiquidColor, 1f, 0));
            Close();
        }

        /// <summary>Not the game's (its screens come from the scene): builds the screen: the title, the recipe list in a scroll view, Begin and its labels. Closed at first.</summary>
        public static ChemistryStationInterface Build()
        {
            var root = new GameObject("ChemistryStationInterface");
            root.AddComponent<Canvas>();
            var ui = root.AddComponent<ChemistryStationInterface>();
            RectTransform Part(string name, Transform parent)
            {
                var go = new GameObject(name);
                var rect = go.UiRect();
                go.transform.SetParent(parent, false);
                return rect;
            }

            var container = Part("Container", root.transform);
            var top = Part("Top", container);
            Part("Title", top).gameObject.AddComponent<TextMeshProUGUI>().text = "Chemistry Station";
            var scroll = Part("Scroll View", container);
            var scrollRect = scroll.gameObject.AddComponent<ScrollRect>();
            scrollRect.viewport = Part("Viewport", scroll);
            ui.RecipeContainer = Part("Content", scrollRect.viewport);
            ui.RecipeContainer.gameObject.AddComponent<VerticalLayoutGroup>();
            ui.BeginButton = Part("Begin", container).gameObject.AddComponent<Button>();
            ui.ErrorLabel = Part("Error", container).gameObject.AddComponent<TextMeshProUGUI>();
            ui.InstructionLabel = Part("Instruction", container).gameObject.AddComponent<TextMeshProUGUI>();
            ui.InstructionLabel.text = "Press Begin to start.";
            root.SetActive(false);
            return ui;
        }
    }
}
